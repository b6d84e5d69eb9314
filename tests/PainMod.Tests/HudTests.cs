/*
 * Checks what Pain adds to the HUD and the loadout: the path bar and charge ring, the per-profile
 * keys of the two extra skill actions, the voice loadout row and the sound events it selects, and
 * the prewarm logged at load. Tests use Game.Start for a stage and Pain. They then inspect scene
 * objects, the current user's Rewired keyboard map, the plug-in's config and the event names
 * recorded in AkSoundEngine.Posted. Settings that outlive a test, such as PauseManager.isPaused,
 * are reset in finally.
 */
using System.Linq;
using Rewired;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PainMod.Tests
{
    public class HudTests
    {
        const string KeysSection = "Extra skill keys (managed automatically)";

        /// <summary>
        /// Single fails if no Image, or more than one, has this name, so a duplicate part left in
        /// the scene also fails the test.
        /// </summary>
        static Image Part(string name) { return Object.FindObjectsOfType<Image>().Single(i => i.name == name); }

        static KeyCode Bound(ExtraSkillSlots.RewiredAction action)
        {
            // Single requires exactly one keyboard element bound to the action; its key code is
            // the bound key.
            return Game.User.userProfile.keyboardMap.GetElementMapsWithAction(action.ActionId).Single().keyCode;
        }

        /// <summary>The plug-in's cfg line holding a profile's extra skill keys.</summary>
        static BepInEx.Configuration.ConfigEntry<string> KeysEntry(string profile)
        {
            // Bind on an existing section and key returns the entry already bound, so Value reads
            // and writes the plug-in's stored keys; the empty string is only the default for a
            // profile with none.
            return Plugin.Instance.Config.Bind(KeysSection, "Profile " + profile, "");
        }

        [Fact]
        public void HudShowsThePathBarWithTheSelectionLargerAndTheChargeRingAtLevel2()
        {
            CharacterBody pain = Game.Start();
            Game.Hold(KeyCode.X, 0.1f);
            Game.Step(0.1f);
            HUD hud = HUD.readOnlyInstanceList.Single(h => h.targetBodyObject == pain.gameObject);
            // The search includes inactive children, so the bar is found even when hidden, and
            // activeInHierarchy then checks that it is shown.
            Transform bar = hud.GetComponentsInChildren<RectTransform>(true).Single(t => t.name == "PainPathBar");
            Assert.True(bar.gameObject.activeInHierarchy);
            // There are five frames, one per PathId from 0 to 4, each holding that path's icon in
            // its first child. Frame 0 is the reference size: the selected frame must be more than
            // 10% wider and every other frame the same size.
            Assert.Equal(5, bar.childCount);
            for (int i = 0; i < 5; i++)
            {
                var frame = (RectTransform)bar.GetChild(i);
                Assert.Same(Media.Icon(PathIcons.Icon((PathId)i)), frame.GetChild(0).GetComponent<Image>().sprite);
                // X moved the selection from Asura to Animal.
                if (i == (int)PathId.Animal) Assert.True(frame.sizeDelta.x > ((RectTransform)bar.GetChild(0)).sizeDelta.x * 1.1f);
                else Assert.Equal(((RectTransform)bar.GetChild(0)).sizeDelta, frame.sizeDelta);
            }

            // Mouse1 is pressed and left down; the cleanup in the next Game.Start releases keys
            // still held.
            Game.Press(KeyCode.Mouse1);
            Game.Step(Tuning.ShinraL2Time.Value + 0.3f);
            Image ring = Part("PainCharge");
            Assert.True(ring.enabled && Part("PainTick2").enabled);
            // Past level 2 the ring is partly filled, between 0.5 and 0.8, and the level 2 tick is
            // shown.
            Assert.InRange(ring.fillAmount, 0.5f, 0.8f);
            Assert.Equal(0.92f, ring.color.g, 2);

            // While the game is paused the bar and ring are hidden; finally unpauses so the pause
            // cannot carry into later tests.
            PauseManager.isPaused = true;
            try
            {
                Game.Step(0.05f);
                Assert.False(bar.gameObject.activeInHierarchy);
                Assert.False(ring.enabled);
            }
            finally { PauseManager.isPaused = false; }
        }

        [Fact]
        public void ExtraSkillKeysDefaultRestoreRepairAndAreRemembered()
        {
            var first = ExtraSkillSlots.RewiredAction.FirstExtraSkill;
            var second = ExtraSkillSlots.RewiredAction.SecondExtraSkill;
            Game.Start();
            // With no stored keys, the extra skills default to X and C.
            Assert.Equal(KeyCode.X, Bound(first));
            Assert.Equal(KeyCode.C, Bound(second));

            // Boot returns at once when the plug-in is already loaded; calling it makes sure
            // Plugin.Instance exists before its config is written.
            Game.Boot();
            // Keys are stored as a comma list, first then second, under the profile's file name,
            // and are read when Start adds that profile.
            KeysEntry("keys-fg").Value = "F,G";
            Game.Start(new UserProfile { fileName = "keys-fg" });
            Assert.Equal(KeyCode.F, Bound(first));
            Assert.Equal(KeyCode.G, Bound(second));

            // A binding that shows F but fires key 1's element is rebuilt on the next apply.
            KeyboardMap map = Game.User.userProfile.keyboardMap;
            ActionElementMap f = map.GetElementMapsWithAction(first.ActionId).Single();
            map.ReplaceOrCreateElementMap(new ElementAssignment(KeyCode.F, ModifierKeyFlags.None, first.ActionId, Pole.Positive)
                { elementMapId = f.id, elementIdentifierId = KeyboardMap.ElementIdOf(KeyCode.Alpha1) });
            Game.User.ApplyUserProfileBindingsToRewiredPlayer();
            Assert.Equal(KeyboardMap.ElementIdOf(KeyCode.F), map.GetElementMapsWithAction(first.ActionId).Single().elementIdentifierId);
            // After the repair, pressing F fires the first extra skill, which moves the selection
            // to the next path, Animal.
            Game.Hold(KeyCode.F, 0.1f);
            Assert.True(Game.Logged("PAIN_PATHS select Animal"));

            // Rebinding the second action to V and raising onBindingsChanged makes the plug-in
            // write the profile's keys back as F,V.
            map.DeleteElementMapsWithAction(second.ActionId);
            map.CreateElementMap(second.ActionId, Pole.Positive, KeyCode.V, ModifierKeyFlags.None);
            InputBindingDisplayController.onBindingsChanged();
            Assert.Equal("F,V", KeysEntry("keys-fg").Value);
        }

        [Fact]
        public void VoicesRowSitsUnderTheSkinRowAndTheChosenLanguageVoicesPain()
        {
            // Booting first lets BodyCatalog know Pain's body before his voice slot is looked up
            // and set on the profile.
            Game.Boot();
            BodyIndex painIndex = BodyCatalog.FindBodyIndex(Plugin.Body);
            int slot = VoiceLoadout.SlotIndex(painIndex);
            var profile = new UserProfile { fileName = "voices" };
            // Variant 1, the second choice of the voice row (the EN token), is set before Start so
            // that Pain spawns with it.
            profile.loadout.bodyLoadoutManager.SetSkillVariant(painIndex, slot, 1);
            Game.Start(profile);

            var panel = new GameObject("LoadoutPanel").AddComponent<LoadoutPanelController>();
            panel.SetDisplayData(new LoadoutPanelController.DisplayData { userProfile = profile, bodyIndex = painIndex });
            // Row 0 must be the skin row and row 1 the voice row, placed directly after it among
            // the panel's children.
            Assert.True(panel.rows.Count > 2);
            Assert.Contains("PAIN_SKIN_DEFAULT", panel.rows[0].choices);
            Assert.Equal(new[] { "PAIN_VOICELOADOUT_JP_NAME", "PAIN_VOICELOADOUT_EN_NAME" }, panel.rows[1].choices);
            Assert.Equal(panel.rows[0].rowPanelTransform.GetSiblingIndex() + 1, panel.rows[1].rowPanelTransform.GetSiblingIndex());
            Assert.Equal("PAIN_VOICELOADOUT_TITLE", panel.rows[1].rowPanelTransform.GetComponentInChildren<LanguageTextMeshController>().token);
            Assert.True(Game.Logged("PAIN_VOICELOADOUT row placed"));

            // Clearing first leaves only the events posted by this charge: with variant 1 only VE
            // events play, never a V_ event.
            AkSoundEngine.Posted.Clear();
            Game.Hold(KeyCode.Mouse1, Tuning.ShinraL2Time.Value + 0.3f);
            Assert.Contains("Play_Pain_VE_Shinra", AkSoundEngine.Posted);
            Assert.DoesNotContain(AkSoundEngine.Posted, e => e.StartsWith("Play_Pain_V_"));

            // With a pre-game controller and Pain as the body preference, the select line follows
            // the voice variant: VE with variant 1, then V_ once it is set back to 0.
            new GameObject("PreGame").AddComponent<PreGameController>();
            Game.User.currentNetworkUser.bodyIndexPreference = painIndex;
            Game.Step(0.2f);
            Assert.Contains("Play_Pain_VE_Select", AkSoundEngine.Posted);
            profile.loadout.bodyLoadoutManager.SetSkillVariant(painIndex, slot, 0);
            Game.Step(0.2f);
            Assert.Equal("Play_Pain_V_Select", AkSoundEngine.Posted.Last(e => e.Contains("Select")));
        }

        [Fact]
        public void OnLoadPrewarmsOnceAndLogsIt()
        {
            // Boot runs its body only once per test process, and BootLog is the log as it stood at
            // that moment, so the check holds whichever test booted first.
            Game.Boot();
            Assert.Single(Game.BootLog, l => l.StartsWith("PAIN_PREWARM"));
            // The single prewarm line carries a rig count and a time in milliseconds, both whole
            // numbers.
            Assert.Matches(@"^PAIN_PREWARM rigs=\d+ ms=\d+$", Game.BootLog.Single(l => l.StartsWith("PAIN_PREWARM")));
        }
    }
}
