// Stand-in for the Rewired input library (namespace Rewired): actions, keyboard maps and their
// element maps. A plain stand-in written for this project from the plug-in's calls; it reads no
// device. Keyboard element ids: a key's element id is its key code minus 21 (X, 120, is element
// 99); the few keys below Space get ids 1 to 6. A binding's element id, not its shown key, is what
// fires (GetElementMapsFiredBy, Player).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    // Values are Unity's KeyCode values of the same keys.
    public enum KeyboardKeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
        KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319
    }

    public enum ModifierKey { None, Control, Alt, Shift, Command }

    [Flags]
    public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }

    public enum ControllerElementType { Axis = 0, Button = 1 }

    public enum Pole { Positive = 0, Negative = 1 }

    public class InputAction
    {
        public int id { get; }
        public string name { get; }
        public string descriptiveName { get; }
        public InputAction(int id, string name, string descriptiveName)
        {
            this.id = id;
            this.name = name;
            this.descriptiveName = descriptiveName;
        }
        public override string ToString() { return name; }
    }

    public static class ReInput
    {
        public static MappingHelper mapping { get; } = new MappingHelper();

        public sealed class MappingHelper
        {
            readonly List<InputAction> actions = new List<InputAction>();
            public InputAction GetAction(int actionId) { return actions.FirstOrDefault(a => a.id == actionId); }

            // Stand-in: the game's and the mods' actions are registered here at start.
            public void AddAction(InputAction action)
            {
                // A repeated id replaces the earlier action, so the last registration wins.
                actions.RemoveAll(a => a.id == action.id);
                actions.Add(action);
            }
        }
    }

    // A player reads the keyboard through its keyboard map (stand-in: one map, set by the game).
    public class Player
    {
        public KeyboardMap keyboardMap = new KeyboardMap();

        public bool GetButton(int actionId)
        {
            foreach (ActionElementMap m in Held(actionId)) return true;
            return false;
        }

        // Positive-pole keys count +1, negative-pole keys -1, clamped to -1..1.
        public float GetAxis(int actionId)
        {
            float v = 0f;
            foreach (ActionElementMap m in Held(actionId)) v += m.axisContribution == Pole.Positive ? 1f : -1f;
            return Mathf.Clamp(v, -1f, 1f);
        }

        IEnumerable<ActionElementMap> Held(int actionId)
        {
            if (keyboardMap == null) yield break;
            foreach (ActionElementMap m in keyboardMap.AllMaps)
                if (m.enabled && m.actionId == actionId && Input.GetKey(KeyboardMap.KeyOfElement(m.elementIdentifierId)) && ModifiersHeld(m))
                    yield return m;
        }

        static bool ModifiersHeld(ActionElementMap m)
        {
            foreach (ModifierKey k in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
            {
                bool held = k == ModifierKey.None
                    || k == ModifierKey.Control && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    || k == ModifierKey.Alt && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                    || k == ModifierKey.Shift && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    || k == ModifierKey.Command && (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand));
                if (!held) return false;
            }
            return true;
        }
    }

    public class ActionElementMap
    {
        public int id { get; internal set; }
        public int actionId { get; internal set; }
        public ControllerElementType elementType { get; internal set; } = ControllerElementType.Button;
        public int elementIdentifierId { get; internal set; } = -1;
        public string elementIdentifierName { get { return KeyboardMap.KeyOfElement(elementIdentifierId).ToString(); } }
        public KeyboardKeyCode keyboardKeyCode { get; internal set; }
        public KeyCode keyCode { get { return (KeyCode)keyboardKeyCode; } }
        public ModifierKey modifierKey1 { get; internal set; }
        public ModifierKey modifierKey2 { get; internal set; }
        public ModifierKey modifierKey3 { get; internal set; }
        public Pole axisContribution { get; internal set; }
        public bool enabled { get; set; } = true;

        public ModifierKeyFlags modifierKeyFlags
        {
            get
            {
                ModifierKeyFlags f = ModifierKeyFlags.None;
                foreach (ModifierKey k in new[] { modifierKey1, modifierKey2, modifierKey3 })
                    if (k != ModifierKey.None) f |= (ModifierKeyFlags)(1 << ((int)k - 1));
                return f;
            }
            internal set
            {
                var keys = new List<ModifierKey>();
                foreach (ModifierKey k in new[] { ModifierKey.Control, ModifierKey.Alt, ModifierKey.Shift, ModifierKey.Command })
                    if ((value & (ModifierKeyFlags)(1 << ((int)k - 1))) != 0) keys.Add(k);
                modifierKey1 = keys.Count > 0 ? keys[0] : ModifierKey.None;
                modifierKey2 = keys.Count > 1 ? keys[1] : ModifierKey.None;
                modifierKey3 = keys.Count > 2 ? keys[2] : ModifierKey.None;
            }
        }

        internal ActionElementMap Copy() { return (ActionElementMap)MemberwiseClone(); }
        public override string ToString() { return "action " + actionId + " key " + keyboardKeyCode + " element " + elementIdentifierId; }
    }

    // What ReplaceOrCreateElementMap applies. elementMapId <= 0 makes a new map; elementIdentifierId
    // <= 0 takes the key's own element.
    public struct ElementAssignment
    {
        public int elementMapId;
        public int elementIdentifierId;
        public KeyCode keyboardKey;
        public ModifierKeyFlags modifierKeyFlags;
        public int actionId;
        public Pole axisContribution;

        public ElementAssignment(KeyCode keyboardKey, ModifierKeyFlags modifierKeyFlags, int actionId, Pole axisContribution)
        {
            elementMapId = -1;
            elementIdentifierId = -1;
            this.keyboardKey = keyboardKey;
            this.modifierKeyFlags = modifierKeyFlags;
            this.actionId = actionId;
            this.axisContribution = axisContribution;
        }
    }

    public class KeyboardMap
    {
        static int nextMapId = 1;
        readonly List<ActionElementMap> maps = new List<ActionElementMap>();

        public KeyboardMap() { }
        public KeyboardMap(KeyboardMap source)
        {
            foreach (ActionElementMap m in source.maps) maps.Add(m.Copy());
        }

        public IEnumerable<ActionElementMap> AllMaps { get { return maps.ToArray(); } }
        public ActionElementMap[] GetElementMapsWithAction(int actionId) { return maps.Where(m => m.actionId == actionId).ToArray(); }

        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            return ReplaceOrCreateElementMap(new ElementAssignment(keyCode, modifierKeyFlags, actionId, axisContribution));
        }

        public bool ReplaceOrCreateElementMap(ElementAssignment a)
        {
            if (a.keyboardKey == KeyCode.None && a.elementIdentifierId <= 0) return false;
            ActionElementMap m = maps.FirstOrDefault(x => x.id == a.elementMapId && a.elementMapId > 0);
            if (m == null)
            {
                m = new ActionElementMap { id = nextMapId++ };
                maps.Add(m);
            }
            m.actionId = a.actionId;
            m.elementType = ControllerElementType.Button;
            m.axisContribution = a.axisContribution;
            m.modifierKeyFlags = a.modifierKeyFlags;
            m.elementIdentifierId = a.elementIdentifierId > 0 ? a.elementIdentifierId : ElementIdOf(a.keyboardKey);
            m.keyboardKeyCode = (KeyboardKeyCode)(a.keyboardKey != KeyCode.None ? a.keyboardKey : KeyOfElement(m.elementIdentifierId));
            return true;
        }

        public bool DeleteElementMap(int elementMapId) { return maps.RemoveAll(m => m.id == elementMapId) > 0; }
        public bool DeleteElementMapsWithAction(int actionId) { return maps.RemoveAll(m => m.actionId == actionId) > 0; }

        static readonly KeyCode[] lowKeys = { KeyCode.Backspace, KeyCode.Tab, KeyCode.Clear, KeyCode.Return, KeyCode.Pause, KeyCode.Escape };

        public static int ElementIdOf(KeyCode key)
        {
            if (key == KeyCode.None) return -1;
            if ((int)key >= 32) return (int)key - 21;
            int i = Array.IndexOf(lowKeys, key);
            return i >= 0 ? i + 1 : -1;
        }

        public static KeyCode KeyOfElement(int elementIdentifierId)
        {
            if (elementIdentifierId >= 11) return (KeyCode)(elementIdentifierId + 21);
            if (elementIdentifierId >= 1 && elementIdentifierId <= lowKeys.Length) return lowKeys[elementIdentifierId - 1];
            return KeyCode.None;
        }
    }
}
