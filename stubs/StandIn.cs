// The stand-in's own driver (not a product's API): used by examples/Host and the tests to step
// frames of the stand-in engine and to press or release keys on its keyboard.
using UnityEngine;

namespace StandIn
{
    public static class Driver
    {
        public const float FrameTime = 1f / 60f;

        /// <summary>Runs one frame of the engine.</summary>
        public static void Frame() { Engine.Frame(FrameTime); }

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void Step(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Frame();
        }

        public static void Press(KeyCode key) { Input.Set(key, true); }
        public static void Release(KeyCode key) { Input.Set(key, false); }
    }
}
