/*
 * Registers one extra skill family per body, whose two skills never fire and serve only as a
 * language choice. It also hooks the loadout panel so that choice shows up as a row under the skin
 * row. Register creates the tokens, the family and a GenericSkill on the prefab, then records an
 * Entry; the first call installs three panel hooks. For resolves a body index to its Entry and
 * looks up the family's catalog slot, which Get and SlotIndex use to read the chosen variant.
 * During a panel rebuild, the row hooks record what they build in static fields, and Rebuild then
 * moves the voice row directly after the skin row.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace PainMod
{
    // Voice selection: one more loadout row, placed directly beneath the game's own skin row.
    // The row's only job is to write the one number the voice code reads: the chosen variant of
    // the registered family (0 Japanese, 1 English).
    public static class VoiceLoadout
    {
        public enum Lang { Japanese, English }

        public static GenericSkill Register(GameObject bodyPrefab, string tokenPrefix,
            Sprite japaneseIcon, Sprite englishIcon,
            Action<SkillFamily> addFamily, Action<SkillDef> addSkillDef)
        {
            // The prefix is upper-cased, so a tokenPrefix of "foo" gives tokens such as
            // "FOO_VOICELOADOUT_TITLE".
            string p = tokenPrefix.ToUpperInvariant() + "_VOICELOADOUT_";
            LanguageAPI.Add(p + "TITLE", "Voices");
            LanguageAPI.Add(p + "JP_NAME", "Japanese");
            LanguageAPI.Add(p + "JP_DESC", "Japanese voice lines (Storm 4).");
            LanguageAPI.Add(p + "EN_NAME", "English");
            LanguageAPI.Add(p + "EN_DESC", "English voice lines (Storm 4).");

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyPrefab.name + "VoiceLoadoutFamily";
            // Variant order is the contract: index 0 is Japanese and index 1 is English. Get maps
            // variant 1 to English and any other index to Japanese.
            family.variants = new[]
            {
                Variant(Def(bodyPrefab.name + "VoiceJapanese", p + "JP_NAME", p + "JP_DESC", japaneseIcon, addSkillDef)),
                Variant(Def(bodyPrefab.name + "VoiceEnglish", p + "EN_NAME", p + "EN_DESC", englishIcon, addSkillDef))
            };
            family.defaultVariantIndex = 0;
            // Registration goes through the caller's callbacks; Register itself touches no
            // catalog.
            addFamily(family);

            GenericSkill generic = bodyPrefab.AddComponent<GenericSkill>();
            generic.skillName = "VoiceLoadout";
            generic._skillFamily = family;
            // The skill is hidden from ordinary skill rows. If the panel builds no row for this
            // slot, Rebuild adds one itself.
            generic.hideInCharacterSelect = true;
            generic.loadoutTitleToken = p + "TITLE";

            // There is one Entry per call. If the same prefab is registered twice, For always
            // returns the earlier entry.
            entries.Add(new Entry { prefab = bodyPrefab, family = family, titleToken = p + "TITLE" });
            // The hooks are installed once and serve every registered body.
            if (!hooked)
            {
                hooked = true;
                On.RoR2.UI.LoadoutPanelController.Row.FromSkin += FromSkin;
                On.RoR2.UI.LoadoutPanelController.Row.FromSkillSlot += FromSkillSlot;
                On.RoR2.UI.LoadoutPanelController.Rebuild += Rebuild;
            }
            return generic;
        }

        static SkillFamily.Variant Variant(SkillDef d)
        {
            return new SkillFamily.Variant
            {
                skillDef = d,
                viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false, null)
            };
        }

        /// <summary>
        /// Builds a skill that can never activate: its required stock can never be reached, nothing
        /// is consumed and the activation state is Idle. Each definition is passed to the callback
        /// before it is returned.
        /// </summary>
        static SkillDef Def(string name, string nameToken, string descToken, Sprite icon, Action<SkillDef> add)
        {
            var d = ScriptableObject.CreateInstance<SkillDef>();
            d.skillName = name;
            d.name = name;
            d.skillNameToken = nameToken;
            d.skillDescriptionToken = descToken;
            d.icon = icon;
            d.activationState = new SerializableEntityStateType(typeof(EntityStates.Idle));
            d.activationStateMachineName = "Body";
            d.baseMaxStock = 1;
            d.rechargeStock = 0;
            d.baseRechargeInterval = 0f;
            d.requiredStock = 1000000; // unreachable -> inert; only the variant index matters
            d.stockToConsume = 0;
            d.isCombatSkill = false;
            d.canceledFromSprinting = false;
            d.cancelSprintingOnActivation = false;
            d.fullRestockOnAssign = false;
            d.dontAllowPastMaxStocks = true;
            d.mustKeyPress = true;
            d.beginSkillCooldownOnSkillEnd = false;
            d.interruptPriority = InterruptPriority.Any;
            add(d);
            return d;
        }

        /// <summary>
        /// Matches an entry by prefab reference or, failing that, by prefab name. The entry's slot
        /// is found on first use and cached. If several slots hold the family, the last one wins.
        /// If none does, slot stays -1 and the search repeats on the next call.
        /// </summary>
        static Entry For(BodyIndex bodyIndex)
        {
            // BodyIndex.None and bodies without a catalog prefab resolve to no entry.
            if (bodyIndex == BodyIndex.None) return null;
            GameObject prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            if (!prefab) return null;
            for (int i = 0; i < entries.Count; ++i)
            {
                var e = entries[i];
                if (e.prefab != prefab && prefab.name != e.prefab.name) continue;
                if (e.slot < 0)
                {
                    var slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
                    for (int s = 0; s < slots.Length; ++s)
                    {
                        if (slots[s] && slots[s].skillFamily == e.family) e.slot = s;
                    }
                }
                return e;
            }
            return null;
        }

        public static int SlotIndex(BodyIndex bodyIndex)
        {
            Entry e = For(bodyIndex);
            // Returns -1 when the body is not registered or its slot has not been found.
            return e != null ? e.slot : -1;
        }

        public static Lang Get(Loadout loadout, BodyIndex bodyIndex)
        {
            Entry e = For(bodyIndex);
            // Without an entry, a resolved slot or a loadout, the answer falls back to Japanese.
            if (e == null || e.slot < 0 || loadout == null) return Lang.Japanese;
            return loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, e.slot) == 1 ? Lang.English : Lang.Japanese;
        }

        /// <summary>
        /// Prefers the master's loadout when the slot is known. Otherwise it scans the body's
        /// GenericSkill components for the family and reports English only if its base skill is
        /// variant 1's definition.
        /// </summary>
        public static Lang Get(CharacterBody body)
        {
            if (!body) return Lang.Japanese;
            Entry e = For(body.bodyIndex);
            if (e == null) return Lang.Japanese;
            if (body.master && body.master.loadout != null && e.slot >= 0) return Get(body.master.loadout, body.bodyIndex);
            var skills = body.GetComponents<GenericSkill>();
            for (int i = 0; i < skills.Length; ++i)
            {
                if (skills[i].skillFamily != e.family) continue;
                return skills[i].baseSkill == e.family.variants[1].skillDef ? Lang.English : Lang.Japanese;
            }
            return Lang.Japanese;
        }

        /// <summary>
        /// Remembers the skin row most recently built, so Rebuild can place the voice row after it.
        /// </summary>
        static LoadoutPanelController.Row FromSkin(On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkin orig,
            LoadoutPanelController owner, BodyIndex bodyIndex)
        {
            return lastSkinRow = orig(owner, bodyIndex);
        }

        /// <summary>
        /// For each entry whose family fills this slot, the row is recorded and any title token
        /// starting with "LOADOUT_SKILL" is replaced with the entry's title token. Relabeling
        /// errors are swallowed, so the row is still returned.
        /// </summary>
        static LoadoutPanelController.Row FromSkillSlot(On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkillSlot orig,
            LoadoutPanelController owner, BodyIndex bodyIndex, int slotIndex, GenericSkill slot)
        {
            var row = orig(owner, bodyIndex, slotIndex, slot);
            for (int i = 0; i < entries.Count; ++i)
            {
                Entry e = entries[i];
                if (!slot || slot.skillFamily != e.family) continue;
                voiceRows.Add(row);
                try
                {
                    var texts = row.rowPanelTransform.GetComponentsInChildren<LanguageTextMeshController>(true);
                    for (int t = 0; t < texts.Length; ++t)
                    {
                        if (texts[t].token != null && texts[t].token.StartsWith("LOADOUT_SKILL"))
                            texts[t].token = e.titleToken;
                    }
                }
                catch { }
            }
            return row;
        }

        static void Rebuild(On.RoR2.UI.LoadoutPanelController.orig_Rebuild orig, LoadoutPanelController self)
        {
            // Both records are cleared before the original rebuild, so only rows built by this
            // rebuild are seen afterwards.
            lastSkinRow = null;
            voiceRows.Clear();
            orig(self);
            try
            {
                BodyIndex body = self.currentDisplayData.bodyIndex;
                Entry e = For(body);
                if (e == null || e.slot < 0) return;
                // If the original rebuild built no voice row, one is built here. The call passes
                // through the FromSkillSlot hook, which adds it to voiceRows; that is why
                // voiceRows is read again below.
                if (voiceRows.Count == 0)
                {
                    var slots = BodyCatalog.GetBodyPrefabSkillSlots(body);
                    var built = LoadoutPanelController.Row.FromSkillSlot(self, body, e.slot, slots[e.slot]);
                    self.rows.Add(built);
                }
                var row = voiceRows.Count > 0 ? voiceRows[voiceRows.Count - 1] : null;
                if (row == null) return;

                // skin slot, then the voice slot immediately beneath it
                if (lastSkinRow != null && self.rows.Contains(lastSkinRow))
                {
                    self.rows.Remove(row);
                    // This reorders the logical list; the sibling index below controls where the
                    // row is drawn.
                    self.rows.Insert(self.rows.IndexOf(lastSkinRow) + 1, row);
                    int skinIdx = lastSkinRow.rowPanelTransform.GetSiblingIndex();
                    int voiceIdx = row.rowPanelTransform.GetSiblingIndex();
                    // Example: with the voice row at sibling 2 and the skin row at 5, the voice
                    // row moves to 5 and the skin row shifts to 4. With the voice row at 8 and the
                    // skin row at 5, the voice row moves to 6. Either way it lands directly after
                    // the skin row.
                    row.rowPanelTransform.SetSiblingIndex(voiceIdx < skinIdx ? skinIdx : skinIdx + 1);
                }
                Plugin.Log.LogInfo("PAIN_VOICELOADOUT row placed sibling=" + row.rowPanelTransform.GetSiblingIndex()
                    + " skinSibling=" + (lastSkinRow != null ? lastSkinRow.rowPanelTransform.GetSiblingIndex() : -1)
                    + " rows=" + self.rows.Count);
            }
            catch (Exception e) { Plugin.Log.LogError("VoiceLoadout row: " + e); }
        }

        static bool hooked;
        /// <summary>
        /// These two are rebuilt on every panel rebuild, while entries persist for the whole
        /// session.
        /// </summary>
        static LoadoutPanelController.Row lastSkinRow;
        static readonly List<Entry> entries = new List<Entry>();
        static readonly List<LoadoutPanelController.Row> voiceRows = new List<LoadoutPanelController.Row>();

        /// <summary>
        /// slot stays -1 until For finds the family among the catalog's skill slots.
        /// </summary>
        sealed class Entry
        {
            public GameObject prefab;
            public SkillFamily family;
            public string titleToken;
            public int slot = -1;
        }
    }
}
