// Stand-in for the game's UI (namespace RoR2.UI): the HUD with its skill icons and health bar,
// the loadout panel with its rows, and the small UI singletons the plug-in checks. A plain
// stand-in written for this project from the plug-in's calls; nothing is drawn.
using System;
using System.Collections.Generic;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    public class BoolConVar
    {
        public bool value;
        public BoolConVar(bool value) { this.value = value; }
    }

    public class InputBindingDisplayController : MonoBehaviour
    {
        public static Action onBindingsChanged;
    }
}

namespace RoR2.UI
{
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public Image iconImage;
        public TextMeshProUGUI cooldownText;
        public SkillSlot targetSkillSlot;
        void Update()
        {
            if (!iconImage) return;
            iconImage.enabled = targetSkill;
            if (targetSkill) iconImage.sprite = targetSkill.icon;
            if (cooldownText)
            {
                float cd = targetSkill ? targetSkill.cooldownRemaining : 0f;
                cooldownText.enabled = cd > 0f;
                cooldownText.text = Mathf.CeilToInt(cd).ToString();
            }
        }
    }

    public class HealthBar : MonoBehaviour
    {
        public HealthComponent source;
        public Image barImage;
    }

    /// <summary>The game's HUD for one local user: a main container with the health bar and a
    /// row of skill icons, each following the target body's skill slots.</summary>
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList { get { return instances; } }
        public static BoolConVar cvHudEnable = new BoolConVar(true);
        public GameObject mainContainer;
        public HealthBar healthBar;
        public SkillIcon[] skillIcons = new SkillIcon[0];
        public LocalUser localUserViewer;
        public GameObject targetBodyObject;
        public GameObject targetMaster;
        Canvas canvas;

        static GameObject Ui(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        void Awake()
        {
            canvas = gameObject.GetComponent<Canvas>() ?? gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            mainContainer = Ui("MainContainer", transform);
            GameObject bar = Ui("HealthBar", mainContainer.transform);
            healthBar = bar.AddComponent<HealthBar>();
            healthBar.barImage = bar.AddComponent<Image>();
            GameObject row = Ui("SkillIconRow", mainContainer.transform);
            var icons = new List<SkillIcon>();
            // Six icons are built in code, and the Math.Min clamp gives the fifth and sixth the
            // Special slot; the game's HUD comes from a prefab with four skill icons.
            for (int i = 0; i < 6; i++)
            {
                GameObject go = Ui("Skill" + (i + 1), row.transform);
                ((RectTransform)go.transform).sizeDelta = new Vector2(48f, 48f);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(56f * i, 0f);
                var icon = go.AddComponent<SkillIcon>();
                icon.iconImage = Ui("IconImage", go.transform).AddComponent<Image>();
                icon.cooldownText = Ui("CooldownText", go.transform).AddComponent<TextMeshProUGUI>();
                icon.targetSkillSlot = (SkillSlot)Math.Min(i, 3);
                icons.Add(icon);
            }
            skillIcons = icons.ToArray();
        }
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        void Update()
        {
            CharacterBody body = localUserViewer != null ? localUserViewer.cachedBody : null;
            targetBodyObject = body ? body.gameObject : null;
            targetMaster = body && body.master ? body.master.gameObject : null;
            if (healthBar) healthBar.source = body ? body.healthComponent : null;
            SkillLocator loc = body ? body.skillLocator : null;
            // Icons five and six follow the two extra skills of the ExtraSkillSlots component, a
            // link the game's HUD does not have.
            var extra = body ? body.GetComponent<ExtraSkillSlots.ExtraSkillLocator>() : null;
            for (int i = 0; i < skillIcons.Length; i++)
            {
                GenericSkill s = null;
                if (i < 4 && loc) s = loc.GetSkill((SkillSlot)i);
                else if (i == 4 && extra) s = extra.extraFirst;
                else if (i == 5 && extra) s = extra.extraSecond;
                skillIcons[i].targetSkill = s;
            }
        }
    }

    public class PauseScreenController : MonoBehaviour
    {
        public static readonly List<PauseScreenController> instancesList = new List<PauseScreenController>();
        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
    }

    public class ConsoleWindow : MonoBehaviour
    {
        public static ConsoleWindow instance;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
    }

    /// <summary>The character select loadout panel: a skin row, then a row for each of the
    /// body's skill slots not hidden in character select, rebuilt when the displayed body
    /// changes.</summary>
    public class LoadoutPanelController : MonoBehaviour
    {
        public struct DisplayData
        {
            public UserProfile userProfile;
            public BodyIndex bodyIndex;
        }
        public DisplayData currentDisplayData;
        public readonly List<Row> rows = new List<Row>();
        RectTransform rowContainer;

        void Awake() { rowContainer = (RectTransform)new GameObject("RowContainer", typeof(RectTransform)).transform; rowContainer.SetParent(transform, false); }

        public void SetDisplayData(DisplayData displayData)
        {
            currentDisplayData = displayData;
            Rebuild();
        }

        void Rebuild() { On.RoR2.UI.LoadoutPanelController.CallRebuild(this, RebuildCore); }

        void RebuildCore(LoadoutPanelController self)
        {
            foreach (Row r in rows) r.Dispose();
            rows.Clear();
            BodyIndex body = currentDisplayData.bodyIndex;
            if (body == BodyIndex.None) return;
            rows.Add(Row.FromSkin(this, body));
            GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(body);
            for (int i = 0; i < slots.Length; i++)
            {
                SkillFamily family = slots[i] ? slots[i].skillFamily : null;
                if (!family || slots[i].hideInCharacterSelect) continue;
                rows.Add(Row.FromSkillSlot(this, body, i, slots[i]));
            }
        }

        public class Row : IDisposable
        {
            public readonly LoadoutPanelController owner;
            public RectTransform rowPanelTransform;
            public readonly List<string> choices = new List<string>();

            Row(LoadoutPanelController owner, string titleToken)
            {
                this.owner = owner;
                rowPanelTransform = (RectTransform)new GameObject("Row", typeof(RectTransform)).transform;
                rowPanelTransform.SetParent(owner.rowContainer, false);
                var label = new GameObject("Label", typeof(RectTransform));
                label.transform.SetParent(rowPanelTransform, false);
                label.AddComponent<LanguageTextMeshController>().token = titleToken;
            }

            public void Dispose() { if (rowPanelTransform) Destroy(rowPanelTransform.gameObject); }

            public static Row FromSkin(LoadoutPanelController owner, BodyIndex bodyIndex)
            {
                return On.RoR2.UI.LoadoutPanelController.Row.CallFromSkin(owner, bodyIndex, FromSkinCore);
            }
            static Row FromSkinCore(LoadoutPanelController owner, BodyIndex bodyIndex)
            {
                var row = new Row(owner, "LOADOUT_SKIN");
                GameObject prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
                ModelLocator ml = prefab ? prefab.GetComponent<ModelLocator>() : null;
                ModelSkinController skins = ml && ml.modelTransform ? ml.modelTransform.GetComponent<ModelSkinController>() : null;
                if (skins) foreach (SkinDef s in skins.skins) row.choices.Add(s.nameToken);
                return row;
            }

            public static Row FromSkillSlot(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot)
            {
                return On.RoR2.UI.LoadoutPanelController.Row.CallFromSkillSlot(owner, bodyIndex, skillSlotIndex, skillSlot, FromSkillSlotCore);
            }
            static Row FromSkillSlotCore(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot)
            {
                var row = new Row(owner, "LOADOUT_SKILL_MISC");
                if (skillSlot && skillSlot.skillFamily)
                    foreach (SkillFamily.Variant v in skillSlot.skillFamily.variants) row.choices.Add(v.skillDef ? v.skillDef.skillNameToken : "");
                return row;
            }
        }
    }
}
