/*
 * Decides when a held or re-pressed button queues another use, and blocks a skill until a per-body
 * ready time. M1Gate stores that time; HandsSkillDef's CanExecute adds it to the base SkillDef
 * checks. OneClick keeps one static press-start time, so a chained instance keeps timing an
 * earlier press.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace PainMod
{
    public sealed class OneClick
    {
        public static float HoldMin = 0.22f;
        private static float downSince;
        private bool released;
        /// <summary>
        /// Starts true so a button already down at creation counts as the same press.
        /// </summary>
        private bool wasDown = true;

        public OneClick(bool chained)
        {
            if (!chained) downSince = Time.fixedTime;
        }

        /// <summary>
        /// True after a release followed by a new press, or when pastBuffer and held at least
        /// HoldMin (0.22 s) since the press began.
        /// </summary>
        public bool Queue(InputBankTest.ButtonState b, bool pastBuffer)
        {
            if (!b.down) { released = true; wasDown = false; return false; }
            if (!wasDown) { wasDown = true; downSince = Time.fixedTime; }
            if (released) return true;                                   // old feel
            return pastBuffer && Time.fixedTime - downSince >= HoldMin;  // held past buffer
        }
    }

    public sealed class M1Gate : MonoBehaviour
    {
        public float readyAt;
        public static void Set(CharacterBody b, float fixedTime)
        {
            if (!b) return;
            (b.GetComponent<M1Gate>() ?? b.gameObject.AddComponent<M1Gate>()).readyAt = fixedTime;
        }
        public static bool Open(CharacterBody b)
        {
            M1Gate g = b ? b.GetComponent<M1Gate>() : null;
            // A body with no gate is always open.
            return !g || Time.fixedTime >= g.readyAt;
        }
    }

    public sealed class HandsSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot)
        {
            return base.CanExecute(skillSlot) && M1Gate.Open(skillSlot ? skillSlot.characterBody : null);
        }
    }
}
