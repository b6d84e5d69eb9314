/*
 * Builds the character's skills onto a body prefab. Make creates each SkillDef with shared
 * defaults, registers its name and description tokens, and adds it to Plugin.Skills. Build then
 * adjusts per-skill fields, adds four idle state machines, sets up the passive, and puts every def
 * into a standard or extra slot through a one-variant family. AddMachine and Assign reach
 * non-public fields by reflection. The four SkillDef subclasses at the end change icons and
 * readiness at runtime from Catastrophe, SixPaths and ChibakuEvent state.
 */
using System.Collections.Generic;
using System.Reflection;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using ExtraSkillSlots;

namespace PainMod
{
    public static class SkillSetup
    {
        /// <summary>
        /// Hold the defs from the latest Build call; each call creates new instances.
        /// </summary>
        public static SkillDef Taijutsu, Shinra, Cycle, Deploy, Bansho, Chibaku;

        /// <summary>
        /// Defaults to one stock, one used per activation, and the given cooldown. Example: key
        /// "m2" gives name "Pain_m2", token "PAIN_SKILL_M2" and description token
        /// "PAIN_SKILL_M2_DESC".
        /// </summary>
        static T Make<T>(string key, string title, string description, System.Type state,
            string machine, float cooldown, string icon) where T : SkillDef
        {
            var d = ScriptableObject.CreateInstance<T>();
            d.name = d.skillName = "Pain_" + key;
            d.skillNameToken = "PAIN_SKILL_" + key.ToUpperInvariant();
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = Media.Icon(icon);
            d.activationState = new EntityStates.SerializableEntityStateType(state);
            d.activationStateMachineName = machine;
            d.baseRechargeInterval = cooldown;
            d.baseMaxStock = 1;
            d.rechargeStock = 1;
            d.requiredStock = 1;
            d.stockToConsume = 1;
            // These three defaults keep stock from refilling on assignment and start the cooldown
            // on use; Shinra overrides the last one.
            d.fullRestockOnAssign = false;
            d.resetCooldownTimerOnUse = false;
            d.beginSkillCooldownOnSkillEnd = false;
            d.isCombatSkill = true;
            d.mustKeyPress = false;
            d.interruptPriority = EntityStates.InterruptPriority.Skill;
            d.cancelSprintingOnActivation = true;
            d.canceledFromSprinting = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            Plugin.Skills.Add(d);
            return d;
        }

        public static void Build(GameObject body)
        {
            // Descriptions are built from Tuning values when Build runs, so the text shows the
            // values current at that moment.
            Taijutsu = Make<HandsSkillDef>("m1", "Six Paths Taijutsu",
                "Strikes, a kick and black chakra receivers for <style=cIsDamage>" + Pct(Tuning.M1Hit1.Value) + "-" + Pct(Tuning.M1Hit5.Value) +
                "</style>; the last strike is a small <style=cIsUtility>repulsion</style> that launches the target; in the air it <style=cIsUtility>travels along your aim</style>. " +
                "Against an enemy held by <style=cIsUtility>Bansho Ten'in</style> the opener becomes a <style=cIsDamage>receiver impalement</style> for " + Pct(Tuning.M1Impale.Value) + ".",
                typeof(Taijutsu), "Weapon", 0f, "m1_taijutsu");
            Taijutsu.stockToConsume = 0;   // free, no cooldown
            Taijutsu.requiredStock = 0;
            Taijutsu.interruptPriority = EntityStates.InterruptPriority.Any;  // light state, re-castable
            Taijutsu.cancelSprintingOnActivation = true;

            Shinra = Make<ShinraSkillDef>("m2", "Shinra Tensei",
                "<style=cIsUtility>Tap</style>: push the enemy ahead away for <style=cIsDamage>" + Pct(Tuning.ShinraL1Damage.Value) + "</style>. " +
                "<style=cIsUtility>Hold</style>: a wide wave for <style=cIsDamage>" + Pct(Tuning.ShinraL2Damage.Value) + "</style>. " +
                "<style=cIsUtility>Full charge</style>: a wall of force for <style=cIsDamage>" + Pct(Tuning.ShinraL3Damage.Value) + "</style>. " +
                "Enemies <style=cIsDamage>slam into terrain and each other</style>. From <style=cIsUtility>" + Tuning.CataAltitude.Value.ToString("0") + " m</style> up, aiming down: " +
                "<style=cDeath>Catastrophic Shinra Tensei</style> (" + Tuning.CataCooldown.Value.ToString("0") + " s cooldown).",
                typeof(ShinraCharge), "Weapon", Tuning.ShinraCooldown.Value, "m2_shinra");
            Shinra.mustKeyPress = false;
            Shinra.cancelSprintingOnActivation = true;
            Shinra.interruptPriority = EntityStates.InterruptPriority.Skill;
            Shinra.beginSkillCooldownOnSkillEnd = true;                       // cooldown starts after the technique, not while charging

            // Creates the machines named by the defs below: "Paths" for Cycle and Deploy,
            // "Gravity" for Bansho and "Chibaku" for Chibaku. Flight passes false, so hurt states
            // do not idle it.
            AddMachine(body, "Gravity", true);
            AddMachine(body, "Paths", true);
            AddMachine(body, "Chibaku", true);
            AddMachine(body, "Flight", false);

            // Cycle is free, needs a fresh key press, is not a combat skill and keeps sprinting.
            Cycle = Make<CycleSkillDef>("shift", "Six Paths",
                "<style=cIsUtility>Select the next supporting Path</style>: Asura, Animal, Preta, Human, Naraka. " +
                "The selected Path is lit on the Path bar above your skills. <style=cIsUtility>C</style> deploys it; <style=cIsUtility>1-5</style> deploy a Path directly.",
                typeof(PathCycle), "Paths", 0f, "x_pathcycle");
            Cycle.requiredStock = 0; Cycle.stockToConsume = 0;
            Cycle.mustKeyPress = true;
            Cycle.isCombatSkill = false;
            Cycle.cancelSprintingOnActivation = false;
            Cycle.interruptPriority = EntityStates.InterruptPriority.Any;

            // The def has no stock cost; DeploySkillDef's checks against the selected Path's
            // cooldown gate it instead.
            Deploy = Make<DeploySkillDef>("r", "Summon Path",
                "<style=cIsUtility>Deploy the selected Path</style>; selection then moves to the next ready one. <style=cIsUtility>Keys 1-5</style> deploy Asura, Animal, Preta, Human or Naraka directly. " +
                "Every Path has its own cooldown, and several can fight at once. Asura bombards, Animal summons the giant dog, Preta absorbs projectiles, Human extracts souls, Naraka calls the King of Hell.",
                typeof(PathDeploy), "Paths", 0f, "path_asura");
            Deploy.requiredStock = 0; Deploy.stockToConsume = 0;
            Deploy.mustKeyPress = true;
            Deploy.cancelSprintingOnActivation = false;
            Deploy.interruptPriority = EntityStates.InterruptPriority.Any;

            // Keeps Make's defaults of one stock and BanshoCooldown.
            Bansho = Make<RoR2.Skills.SkillDef>("x", "Bansho Ten'in",
                "<style=cIsUtility>Tap</style>: tear the enemy under your crosshair toward you and <style=cIsUtility>suspend</style> it in front of your hand (works on flyers). " +
                "<style=cIsUtility>Hold</style> to charge like Shinra Tensei: at " + Tuning.ShinraL2Time.Value.ToString("0.#") + " s pull <style=cIsUtility>up to " + BanshoCharge.MidMax + " enemies within " + BanshoCharge.RadiusFor(2).ToString("0") + " m</style>, " +
                "at full charge (" + Tuning.ShinraL3Time.Value.ToString("0.#") + " s) <style=cIsUtility>every enemy within " + BanshoCharge.RadiusFor(3).ToString("0") + " m</style>, all around, in close and set them down for your follow-up. " +
                "Follow with M1 or M2.",
                typeof(BanshoCharge), "Gravity", Tuning.BanshoCooldown.Value, "x_bansho");
            Bansho.mustKeyPress = true;
            Bansho.interruptPriority = EntityStates.InterruptPriority.Any;
            Bansho.cancelSprintingOnActivation = false;

            Chibaku = Make<ChibakuSkillDef>("c", "Chibaku Tensei",
                "Launch a black core above the battlefield. It tears rock out of the earth into a <style=cIsUtility>growing satellite</style> and " +
                "draws enemies up into it while you keep fighting. <style=cIsUtility>Press R again</style> to compress it for <style=cIsDamage>" + Pct(Tuning.ChibakuCrushDamage.Value) + "</style> " +
                "(stronger the longer it grew); when complete it hangs in the sky as a prison and compresses by itself after " + (Tuning.ChibakuMaxTime.Value + Tuning.ChibakuHoldTime.Value).ToString("0") + " s.",
                typeof(ChibakuCast), "Chibaku", Tuning.ChibakuCooldown.Value, "c_chibaku");
            Chibaku.mustKeyPress = true;
            Chibaku.interruptPriority = EntityStates.InterruptPriority.Any; // light cast, re-castable
            Chibaku.cancelSprintingOnActivation = false;
            // With no stock cost in the def, the stock gate comes from ChibakuSkillDef, which lets
            // a live cage be recast at zero stock.
            Chibaku.requiredStock = 0; Chibaku.stockToConsume = 0;

            var loc = body.GetComponent<SkillLocator>();

            loc.passiveSkill.enabled = true;
            loc.passiveSkill.skillNameToken = "PAIN_PASSIVE";
            loc.passiveSkill.skillDescriptionToken = "PAIN_PASSIVE_DESC";
            loc.passiveSkill.icon = Media.Icon("passive_rinnegan");
            LanguageAPI.Add("PAIN_PASSIVE", "Rinnegan");
            LanguageAPI.Add("PAIN_PASSIVE_DESC",
                "<style=cIsUtility>Hold Space in the air</style> to levitate (or press Space with no jumps left; hold Space to rise, aim down and move to descend, double-tap Space to drop). " +
                "<style=cIsUtility>Shared Vision</style>: enemies the Paths see are marked with Rinnegan chakra points. " +
                "<style=cIsHealing>Nagato's contingency</style>: the first time Deva Path would die in a run, Naraka's King of Hell restores him.");
            Assign(loc.primary, Taijutsu, "Primary");
            Assign(loc.secondary, Shinra, "Secondary");
            Assign(loc.utility, Bansho, "Utility");
            Assign(loc.special, Chibaku, "Special");

            // The two extra slots get their own GenericSkill components. The slot labels "Bansho"
            // and "Chibaku" only name the families ("PainFamilyBansho"), keeping them distinct
            // from the four standard slots' family names.
            var extra = body.AddComponent<ExtraSkillLocator>();
            extra.extraFirst = body.AddComponent<GenericSkill>();
            extra.extraSecond = body.AddComponent<GenericSkill>();
            extra.extraFirst.skillName = "PainPathCycle";
            extra.extraSecond.skillName = "PainPathDeploy";
            Assign(extra.extraFirst, Cycle, "Bansho");
            Assign(extra.extraSecond, Deploy, "Chibaku");
            // The callbacks put the voice loadout's families and defs into the same plugin lists
            // the skills above use.
            VoiceLoadout.Register(body, "PAIN",
                Media.Icon("voice_jp"), Media.Icon("voice_en"),
                f => Plugin.Families.Add(f), d => Plugin.Skills.Add(d));
        }

        /// <summary>
        /// Example: 1.25 gives "125%"; the "0" format rounds to a whole percent.
        /// </summary>
        static string Pct(float v) { return (v * 100f).ToString("0") + "%"; }

        /// <summary>
        /// Adds an idle state machine and registers it with the NetworkStateMachine,
        /// the death behaviour's idle list and, if asked, the hurt behaviour's idle list.
        /// </summary>
        static void AddMachine(GameObject body, string name, bool hurtIdle)
        {
            var m = body.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
            m.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
            var nsm = body.GetComponent<NetworkStateMachine>();
            // Both public and non-public fields are searched. If the field or the component is
            // absent, only a warning is logged and the machine stays out of the networked list.
            var field = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (nsm && field != null)
            {
                // Copies the current array, appends, and writes a new array back; a null array
                // counts as empty.
                var list = new List<EntityStateMachine>((EntityStateMachine[])field.GetValue(nsm) ?? new EntityStateMachine[0]);
                list.Add(m);
                field.SetValue(nsm, list.ToArray());
            }
            else Plugin.Log.LogWarning("PAIN_SKILLS no NetworkStateMachine for " + name);
            var death = body.GetComponent<CharacterDeathBehavior>();
            if (death)
            {
                // Same copy-append-replace on the death behaviour's list, so the new machine is
                // idled on death along with the existing ones.
                var deathList = new List<EntityStateMachine>(death.idleStateMachine ?? new EntityStateMachine[0]);
                deathList.Add(m);
                death.idleStateMachine = deathList.ToArray();
            }
            if (hurtIdle)
            {
                var h = body.GetComponent<SetStateOnHurt>();
                if (h)
                {
                    // Idles the machine when the hurt behaviour puts the body into a hurt state.
                    var hurtList = new List<EntityStateMachine>(h.idleStateMachine ?? new EntityStateMachine[0]);
                    hurtList.Add(m);
                    h.idleStateMachine = hurtList.ToArray();
                }
            }
        }

        static void Assign(GenericSkill s, SkillDef d, string slot)
        {
            // A family makes PlayerCharacterMasterController keep this skill synced.
            var fam = ScriptableObject.CreateInstance<RoR2.Skills.SkillFamily>();
            fam.name = "PainFamily" + slot;
            // A single variant at index 0, so this def is the family's default and only choice.
            fam.variants = new RoR2.Skills.SkillFamily.Variant[]
            { new RoR2.Skills.SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillName, false, null) } };
            // Sets the private backing field directly, so the slot receives the family without
            // going through a public setter.
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(s, fam);
            Plugin.Families.Add(fam);
        }
    }

    /// <summary>Switches to the catastrophic icon when its conditions are met.</summary>
    public sealed class ShinraSkillDef : RoR2.Skills.SkillDef
    {
        public override Sprite GetCurrentIcon(GenericSkill s)
        {
            // Asked whenever the icon is drawn, so it follows Catastrophe.Conditions on every
            // call.
            if (s && s.characterBody && Catastrophe.Conditions(s.characterBody))
                return Media.Icon("m2_catastrophic");
            return base.GetCurrentIcon(s);
        }
    }
    public sealed class CycleSkillDef : RoR2.Skills.SkillDef
    {
        /// <summary>
        /// Adds a body-present check on top of the base stock and cooldown checks.
        /// </summary>
        public override bool CanExecute(GenericSkill s)
        { return s && s.characterBody && base.CanExecute(s); }
    }

    /// <summary>Its icon is the selected Path; not ready while that Path is on cooldown.</summary>
    public sealed class DeploySkillDef : RoR2.Skills.SkillDef
    {
        public override Sprite GetCurrentIcon(GenericSkill s)
        {
            if (!s || !s.characterBody) return base.GetCurrentIcon(s);
            // The icon always shows the Path that SixPaths has selected for this body.
            return Media.Icon(PathIcons.Icon(SixPaths.For(s.characterBody).Selected));
        }
        public override bool CanExecute(GenericSkill s)
        {
            // Also refuses activation within 0.35 s of the last deploy, by Time.time: a deploy at
            // 10.0 blocks the next until after 10.35. IsReady leaves out this spacing, so the icon
            // can read ready while activation still refuses.
            return base.CanExecute(s) && s.characterBody && SixPaths.For(s.characterBody).Ready(SixPaths.For(s.characterBody).Selected)
                && Time.time - SixPaths.For(s.characterBody).lastDeployAt > 0.35f;
        }
        public override bool IsReady(GenericSkill s)
        {
            return base.IsReady(s) && s.characterBody && SixPaths.For(s.characterBody).Ready(SixPaths.For(s.characterBody).Selected);
        }
    }

    /// <summary>
    /// A live cage can always be recast to compress it; a new cast needs stock
    /// and no live cage.
    /// </summary>
    public sealed class ChibakuSkillDef : RoR2.Skills.SkillDef
    {
        /// <summary>
        /// Two ways to activate: a recast on a live cage, which ignores stock and cooldown, or a
        /// fresh cast with at least one stock and no live cage.
        /// </summary>
        public override bool CanExecute(GenericSkill s)
        {
            if (!s || !s.characterBody) return false;
            return ChibakuEvent.CanRecast(s.characterBody)
                || (base.CanExecute(s) && s.stock >= 1 && !ChibakuEvent.ActiveFor(s.characterBody));
        }
        public override bool IsReady(GenericSkill s)
        {
            // Mirrors CanExecute without the base cooldown checks.
            return s && s.characterBody && (ChibakuEvent.CanRecast(s.characterBody)
                || (s.stock >= 1 && !ChibakuEvent.ActiveFor(s.characterBody)));
        }
        public override void OnFixedUpdate(GenericSkill s, float dt)
        {
            // Holding the stopwatch at zero means the cooldown counts only after the cage is gone.
            base.OnFixedUpdate(s, dt);
            // While a cage is live it is a recast window, not a cooldown.
            if (s && s.characterBody && s.stock < 1 && ChibakuEvent.ActiveFor(s.characterBody))
                s.rechargeStopwatch = 0f;
        }
        public override Sprite GetCurrentIcon(GenericSkill s)
        {
            if (!s || !s.characterBody) return base.GetCurrentIcon(s);
            // Shows the compress icon for as long as a cage is live for this body.
            return ChibakuEvent.ActiveFor(s.characterBody) ? Media.Icon("c_compress") : base.GetCurrentIcon(s);
        }
    }
}
