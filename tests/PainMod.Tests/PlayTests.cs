/*
 * Checks Pain's spawned model and his first strike. The first test walks the model: CharVisual's
 * Rig lies under its Presentation and the rig's skinned renderer is registered with
 * CharacterModel. Every ChildLocator entry points into the rig, the first skin is PainSkinDeva,
 * and item rules are the shared empty CharVisual.NoRules. The display prefab also has a rig. The
 * second test taps M1 at a beetle 2 m ahead.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace PainMod.Tests
{
    public class PlayTests
    {
        [Fact]
        public void PainSpawnsWithHisRigSkinAndEmptyItemRules()
        {
            CharacterBody pain = Game.Start();
            Transform model = pain.modelLocator.modelTransform;
            CharVisual visual = model.GetComponent<CharVisual>();
            Assert.True(visual && visual.Rig && visual.Rig.IsChildOf(visual.Presentation));
            Transform pelvis = visual.Bone("pelvis");
            Assert.True(pelvis);
            var smr = visual.Rig.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Assert.Contains(model.GetComponent<CharacterModel>().baseRendererInfos, i => i.renderer == smr);
            Assert.All(model.GetComponent<ChildLocator>().transformPairs, p => Assert.True(p.transform && p.transform.IsChildOf(visual.Rig), p.name));
            Assert.Equal("PainSkinDeva", model.GetComponent<ModelSkinController>().skins[0].name);
            ItemDisplayRuleSet rules = model.GetComponent<CharacterModel>().itemDisplayRuleSet;
            Assert.Same(CharVisual.NoRules, rules);
            Assert.All(rules.runtimeItemRuleGroups, g => Assert.Empty(g.rules));
            Assert.True(Plugin.Display.GetComponentInChildren<CharVisual>(true).Rig);
        }

        [Fact]
        public void TaijutsuStrikeDamagesAndPushesTheEnemyInFrontAndSlowsPain()
        {
            CharacterBody pain = Game.Start();
            CharacterBody beetle = Game.Beetle(new Vector3(0f, 0f, 2f));
            Game.Step(0.3f);
            float speed = pain.moveSpeed;
            Vector3 at = beetle.transform.position;
            Game.Press(KeyCode.Mouse0);
            Game.Step(0.1f);
            // While the strike is held, Pain moves slower than before it.
            Assert.True(pain.moveSpeed < speed);
            Game.Release(KeyCode.Mouse0);
            Game.Step(0.5f);
            Assert.Equal(Tuning.M1Hit1.Value * pain.damage, Game.DamageTo(beetle), 2);
            // The beetle is pushed along +z by more than 5 mm.
            Assert.True(beetle.transform.position.z > at.z + 0.005f, "moved " + (beetle.transform.position.z - at.z));
        }
    }
}
