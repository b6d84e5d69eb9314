/*
 * Active always reports false, Clip returns the same clip name for any velocity, and Capture, Tick
 * and Clear do nothing.
 */
using BepInEx;
using RoR2;
using UnityEngine;

namespace PainMod
{
    public sealed class RideRig
    {
        public bool Active { get { return false; } }

        public string Clip(Vector3 v)
        {
            return "nut0";
        }

        public void Capture(CharVisual v)
        {
        }

        public void Tick(CharVisual v)
        {
        }

        public void Clear()
        {
        }
    }
}
