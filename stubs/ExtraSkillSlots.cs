// Stand-in for the ExtraSkillSlots mod (namespace ExtraSkillSlots): four more skill slots on a
// body, their input bank and their Rewired actions (default keys 1 to 4). A plain stand-in written
// for this project from the plug-in's calls.
using Rewired;
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst;
        public GenericSkill extraSecond;
        public GenericSkill extraThird;
        public GenericSkill extraFourth;

        // The mod gives every body with extra skills its extra input bank.
        void Awake()
        {
            if (!GetComponent<ExtraInputBankTest>()) gameObject.AddComponent<ExtraInputBankTest>();
        }
    }

    // Filled each frame by the player's controller from the four extra actions.
    public class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1;
        public InputBankTest.ButtonState extraSkill2;
        public InputBankTest.ButtonState extraSkill3;
        public InputBankTest.ButtonState extraSkill4;
    }

    // The mod's Rewired actions, registered with ReInput.mapping when first used.
    public class RewiredAction
    {
        public static readonly RewiredAction FirstExtraSkill = new RewiredAction(100, "FirstExtraSkill", "Extra skill 1", KeyboardKeyCode.Alpha1);
        public static readonly RewiredAction SecondExtraSkill = new RewiredAction(101, "SecondExtraSkill", "Extra skill 2", KeyboardKeyCode.Alpha2);
        public static readonly RewiredAction ThirdExtraSkill = new RewiredAction(102, "ThirdExtraSkill", "Extra skill 3", KeyboardKeyCode.Alpha3);
        public static readonly RewiredAction FourthExtraSkill = new RewiredAction(103, "FourthExtraSkill", "Extra skill 4", KeyboardKeyCode.Alpha4);
        public static readonly RewiredAction[] All = { FirstExtraSkill, SecondExtraSkill, ThirdExtraSkill, FourthExtraSkill };

        public int ActionId { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public KeyboardKeyCode DefaultKeyboardKey { get; }
        public ActionElementMap DefaultKeyboardMap { get; }

        RewiredAction(int id, string name, string displayName, KeyboardKeyCode key)
        {
            ActionId = id;
            Name = name;
            DisplayName = displayName;
            DefaultKeyboardKey = key;
            var map = new KeyboardMap();
            map.CreateElementMap(id, Pole.Positive, (KeyCode)key, ModifierKeyFlags.None);
            DefaultKeyboardMap = map.GetElementMapsWithAction(id)[0];
            ReInput.mapping.AddAction(new InputAction(id, name, displayName));
        }
    }
}
