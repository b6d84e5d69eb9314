/*
 * Checks that the config binding writes each entry's default to a fresh file and reads back a
 * value edited on disk. Also checks that booting registers the Pain survivor, states, skills,
 * families and buffs with valid catalog indices and logs a ready line.
 */
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.Skills;
using System.IO;
using Xunit;

namespace PainMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConfigWritesEveryEntryWithItsDefaultAndReadsAnEditedValue()
        {
            // A GUID in the directory name gives each run a fresh path, so the first bind must
            // write the defaults itself.
            string dir = Path.Combine(Path.GetTempPath(), "painmod-cfg-" + System.Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "fresh.cfg");
            Tuning.Bind(new ConfigFile(path, true));
            string text = File.ReadAllText(path);
            Assert.Contains("[Body]", text);
            Assert.Contains("Base health = 120", text);

            File.WriteAllText(path, text.Replace("Base health = 120", "Base health = 150"));
            // Binding a new ConfigFile on the edited file must pick up 150 instead of the default.
            Tuning.Bind(new ConfigFile(path, true));
            Assert.Equal(150f, Tuning.BaseHealth.Value);
            // Rebinds to the plugin's own config, or to another temp file, so later tests don't
            // keep reading the edited value.
            Tuning.Bind(Plugin.Instance ? Plugin.Instance.Config : new ConfigFile(Path.Combine(dir, "other.cfg"), true));
        }

        [Fact]
        public void LoadingRegistersPainAndLogsRealIndices()
        {
            Game.Boot();
            SurvivorDef survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("Pain"));
            Assert.NotNull(survivor);
            CharacterBody body = survivor.bodyPrefab.GetComponent<CharacterBody>();
            Assert.Equal(Tuning.BaseHealth.Value, body.baseMaxHealth);
            Assert.Equal(Tuning.MoveSpeed.Value, body.baseMoveSpeed);
            Assert.Equal(typeof(PainMain), EntityStateMachine.FindByCustomName(survivor.bodyPrefab, "Body").mainStateType.stateType);
            Assert.Equal(typeof(PainDeath), survivor.bodyPrefab.GetComponent<CharacterDeathBehavior>().deathState.stateType);
            // Each assertion message names the failing type, skill, family or buff.
            foreach (System.Type t in Plugin.StateTypes) Assert.True(EntityStateCatalog.GetStateIndex(t) >= 0, t.Name);
            foreach (SkillDef d in Plugin.Skills) Assert.True(d.skillIndex >= 0, d.skillName);
            Assert.True(Plugin.Skills.Count >= 6);
            foreach (SkillFamily f in Plugin.Families) Assert.True(f.catalogIndex >= 0, f.name);
            foreach (BuffDef b in Plugin.Buffs) Assert.NotEqual(BuffIndex.None, b.buffIndex);
            Assert.Matches(@"PAIN_READY body=\d+ skills=\d+ survivor=\d+", string.Join("\n", Game.BootLog));
            // Either a build line or a media line reporting P1 models satisfies this check.
            Assert.Contains(Game.BootLog, l => l.StartsWith("PAIN_BUILD") || l.StartsWith("PAIN_MEDIA models=P1"));
        }
    }
}
