/*
 * Keeps a RoR2 profile's keyboard bindings for two extra skill actions consistent and remembers
 * their keys per profile in the BepInEx config. Each time a local user's profile bindings are
 * applied to its Rewired player, Check rebuilds bindings whose element no longer matches their
 * key. Once per profile file, it also fills still-unchosen slots from the saved value or, on a
 * first launch, with X and C. When bindings change, Remember writes the current keys back, but
 * only for profiles Check has handled, so an unrestored profile cannot overwrite its saved choice.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Rewired;
using RoR2;
using UnityEngine;

namespace PainMod
{
    public static class Inputs
    {
        private const string Section = "Extra skill keys (managed automatically)";
        /// <summary>
        /// Profile file names already restored in this process; Remember skips any profile not
        /// listed here.
        /// </summary>
        private static readonly HashSet<string> checkedProfiles = new HashSet<string>();
        /// <summary>
        /// Element id per key code, filled by ExpectedId; -1 means the probe found none.
        /// </summary>
        private static readonly Dictionary<int, int> expectedId = new Dictionary<int, int>();

        private static void Log(string text)
        {
            Plugin.Log.LogInfo("PAIN_KEYS " + text);
        }

        public static void Install()
        {
            // Check runs before the original so that repaired or restored bindings are already in
            // the map when it is applied; a failure is only logged and the original still runs.
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += (orig, self) =>
            {
                try
                {
                    Check(self.userProfile);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("PAIN_KEYS check skipped: " + e);
                }
                orig(self);
            };
            // This also fires after Check's own changes, saving the keys of every local user's
            // profile.
            InputBindingDisplayController.onBindingsChanged += () =>
            {
                try
                {
                    foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                        Remember(user.userProfile);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("PAIN_KEYS remember skipped: " + e);
                }
            };
        }

        private static int[] Slots
        {
            get
            {
                return new[]
                {
                    ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId,
                    ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId
                };
            }
        }

        /// <summary>
        /// Returns a new list, so callers may delete maps from the keyboard map while looping over
        /// it.
        /// </summary>
        private static List<ActionElementMap> Bindings(KeyboardMap map, int action)
        {
            List<ActionElementMap> found = new List<ActionElementMap>();
            foreach (ActionElementMap m in map.AllMaps)
                if (m.actionId == action)
                    found.Add(m);
            return found;
        }

        private static KeyCode Key(ActionElementMap m)
        {
            return (KeyCode)m.keyboardKeyCode;
        }

        /// <summary>
        /// Binds the key on a copy of the map, leaving the real one untouched, and reads back the
        /// element id Rewired gave the action's first map; Repair, Unchosen and Assign compare
        /// bindings against this id.
        /// </summary>
        private static int ExpectedId(KeyboardMap map, int action, KeyCode key)
        {
            int id;
            if (expectedId.TryGetValue((int)key, out id))
                return id;
            KeyboardMap probe = new KeyboardMap(map);
            probe.DeleteElementMapsWithAction(action);
            probe.CreateElementMap(action, Pole.Positive, key, ModifierKeyFlags.None);
            id = -1;
            foreach (ActionElementMap m in probe.AllMaps)
            {
                if (m.actionId == action)
                {
                    id = m.elementIdentifierId;
                    break;
                }
            }
            expectedId[(int)key] = id;
            return id;
        }

        private static ModifierKeyFlags Modifiers(ActionElementMap m)
        {
            ModifierKeyFlags flags = ModifierKeyFlags.None;
            foreach (ModifierKey k in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
            {
                switch (k)
                {
                    case ModifierKey.Control:
                        flags |= ModifierKeyFlags.Control;
                        break;
                    case ModifierKey.Alt:
                        flags |= ModifierKeyFlags.Alt;
                        break;
                    case ModifierKey.Shift:
                        flags |= ModifierKeyFlags.Shift;
                        break;
                    case ModifierKey.Command:
                        flags |= ModifierKeyFlags.Command;
                        break;
                }
            }
            return flags;
        }

        /// <summary>
        /// True when the slot has no binding, or when each binding sits on the default, digit-key
        /// or letter element; any other element counts as the player's own choice and is left
        /// alone.
        /// </summary>
        private static bool Unchosen(KeyboardMap map, int action, int slot)
        {
            List<ActionElementMap> bound = Bindings(map, action);
            if (bound.Count == 0)
                return true;
            int defaultElement = (slot == 0
                ? ExtraSkillSlots.RewiredAction.FirstExtraSkill
                : ExtraSkillSlots.RewiredAction.SecondExtraSkill).DefaultKeyboardMap.elementIdentifierId;
            int digitElement = ExpectedId(map, action, slot == 0 ? KeyCode.Alpha1 : KeyCode.Alpha2);
            // Derived from the key code by a fixed offset, e.g. KeyCode.C (99) gives 78.
            int letterElement = (int)(slot == 0 ? KeyCode.X : KeyCode.C) - 21;
            foreach (ActionElementMap m in bound)
            {
                int id = m.elementIdentifierId;
                if (id != defaultElement && id != digitElement && id != letterElement)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Recreates each keyboard button binding whose element id differs from ExpectedId's for
        /// its key, keeping its key, pole and modifiers. Keyless bindings and an expected id of -1
        /// are skipped. Returns true if anything was replaced.
        /// </summary>
        private static bool Repair(KeyboardMap map, int action)
        {
            bool changed = false;
            foreach (ActionElementMap m in Bindings(map, action))
            {
                if (m.elementType != ControllerElementType.Button || m.keyboardKeyCode == KeyboardKeyCode.None)
                    continue;
                KeyCode key = Key(m);
                int expected = ExpectedId(map, action, key);
                if (expected >= 0 && expected != m.elementIdentifierId)
                {
                    Log("repair action " + action + ": shown " + key + " but element " + m.elementIdentifierId +
                        " (" + m.elementIdentifierName + ") fired; rebound to " + key);
                    Pole pole = m.axisContribution;
                    ModifierKeyFlags mods = Modifiers(m);
                    map.DeleteElementMap(m.id);
                    map.CreateElementMap(action, pole, key, mods);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Uses the first binding only: the key name, plus a colon and the modifier flags as an
        /// integer when any are set. An unbound action gives an empty string.
        /// </summary>
        private static string Describe(KeyboardMap map, int action)
        {
            List<ActionElementMap> bound = Bindings(map, action);
            if (bound.Count == 0)
                return "";
            ActionElementMap first = bound[0];
            ModifierKeyFlags mods = Modifiers(first);
            return Key(first).ToString() + (mods == ModifierKeyFlags.None ? "" : ":" + (int)mods);
        }

        /// <summary>
        /// Reverses Describe; empty text, a parse error or KeyCode.None all return false, so an
        /// empty half of a saved value assigns nothing.
        /// </summary>
        private static bool TryParse(string text, out KeyCode key, out ModifierKeyFlags mods)
        {
            key = KeyCode.None;
            mods = ModifierKeyFlags.None;
            if (string.IsNullOrEmpty(text))
                return false;
            string[] parts = text.Split(':', StringSplitOptions.None);
            try
            {
                key = (KeyCode)Enum.Parse(typeof(KeyCode), parts[0]);
                if (parts.Length > 1)
                    mods = (ModifierKeyFlags)int.Parse(parts[1]);
                return key != KeyCode.None;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without changing anything when another action already uses this key and
        /// modifier set, or when the action already has exactly this one binding on the expected
        /// element. Otherwise all its bindings are replaced by one.
        /// </summary>
        private static bool Assign(KeyboardMap map, int action, KeyCode key, ModifierKeyFlags mods, string why)
        {
            foreach (ActionElementMap m in map.AllMaps)
            {
                if (m.actionId != action && Key(m) == key && Modifiers(m) == mods)
                {
                    Log("not assigning " + key + " to action " + action + " (" + why + "): already used by action " +
                        m.actionId + "; keeping " + Describe(map, action));
                    return false;
                }
            }
            List<ActionElementMap> bound = Bindings(map, action);
            if (bound.Count == 1 && Key(bound[0]) == key && Modifiers(bound[0]) == mods
                && ExpectedId(map, action, key) == bound[0].elementIdentifierId)
                return false;
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Pole.Positive, key, mods);
            Log("action " + action + " -> " + key + " (" + why + ")");
            return true;
        }

        private static ConfigEntry<string> Entry(UserProfile profile)
        {
            // The default is empty; the value holds both slots as Describe strings joined by a
            // comma, such as "X,C".
            return Plugin.Instance.Config.Bind<string>(Section, "Profile " + profile.fileName, "",
                "Extra skill 1 and 2 keys last chosen in this RoR2 profile (Madara restores them if they are lost). Delete the line to give this profile X and C again.");
        }

        private static void Check(UserProfile profile)
        {
            // The file name keys both checkedProfiles and the config line, so profiles without one
            // are skipped.
            if (profile == null || profile.keyboardMap == null || string.IsNullOrEmpty(profile.fileName))
                return;
            KeyboardMap map = profile.keyboardMap;
            int[] slots = Slots;
            bool changed = false;
            // Repair runs on every call; the restoring below runs once per profile file.
            foreach (int action in slots)
                changed |= Repair(map, action);
            if (checkedProfiles.Add(profile.fileName))
            {
                ConfigEntry<string> entry = Entry(profile);
                string[] saved = entry.Value.Split(',', StringSplitOptions.None);
                for (int i = 0; i < 2; i++)
                {
                    if (!Unchosen(map, slots[i], i))
                        continue;
                    KeyCode key;
                    ModifierKeyFlags mods;
                    // A saved value must split into exactly two parts. With "X," slot 0 gets X
                    // back, while slot 1 fails to parse and, since the value is not empty, keeps
                    // what it has. Only an empty value brings the X and C defaults.
                    if (saved.Length == 2 && TryParse(saved[i], out key, out mods))
                        changed |= Assign(map, slots[i], key, mods, "restoring this profile's own choice");
                    else if (entry.Value == "")
                        changed |= Assign(map, slots[i], i == 0 ? KeyCode.X : KeyCode.C, ModifierKeyFlags.None,
                            "first launch default");
                }
                entry.Value = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
                Log("profile " + profile.fileName + " extra skill 1=" + Describe(map, slots[0]) +
                    " 2=" + Describe(map, slots[1]));
            }
            if (changed)
            {
                // This runs only after a change; the raised event also makes Remember store the
                // new keys.
                profile.RequestEventualSave();
                InputBindingDisplayController.onBindingsChanged?.Invoke();
            }
        }

        private static void Remember(UserProfile profile)
        {
            if (profile == null || profile.keyboardMap == null || !checkedProfiles.Contains(profile.fileName))
                return;
            KeyboardMap map = profile.keyboardMap;
            int[] slots = Slots;
            // The non-short-circuit | repairs both slots even when the first one changed.
            if (Repair(map, slots[0]) | Repair(map, slots[1]))
                profile.RequestEventualSave();
            ConfigEntry<string> entry = Entry(profile);
            string keys = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
            if (entry.Value != keys)
            {
                entry.Value = keys;
                Log("remembered profile " + profile.fileName + " extra skill keys " + keys);
            }
        }
    }
}
