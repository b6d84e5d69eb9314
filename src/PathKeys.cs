/*
 * Turns direct Path keys into Path deployments. Each frame Tick reads the configured shortcuts and
 * calls Press with the key index. Press clamps the index to a PathId, asks Blocked for a reason to
 * refuse, checks that Path's cooldown and suppression, then points the selection at that Path and
 * fires the C slot (extraSecond) through ExecuteIfReady. If the slot refuses, the previous
 * selection is restored, so a failed press changes nothing. Every refusal is logged with its
 * reason and returns false.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;

namespace PainMod
{
    public static class PathKeys
    {
        static void Log(string s) { Plugin.Log.LogInfo("PAIN_PATHKEY " + s); }

        // Component (update) tick. A Path key only fires while no ordinary C skill is bound to the
        // same key; otherwise the ordinary binding wins. The decision uses Rewired's own keyboard map.
        public static void Tick()
        {
            // Any of the config entries may be missing, and then no key does anything; the loop
            // below also needs PathKey to hold at least five entries.
            if (Tuning.PathKeysOn == null || !Tuning.PathKeysOn.Value || Tuning.PathKey == null) return;
            for (int i = 0; i < 5; i++)
            {
                var entry = Tuning.PathKey[i];
                if (entry == null || entry.Value.MainKey == KeyCode.None) continue;
                // IsDown reports the press only on the frame the shortcut goes down, so a held key
                // deploys once rather than every frame.
                if (entry.Value.IsDown()) Press(i, true);
            }
        }

        public static bool Press(int i, bool fromKey)
        {
            // A key press also checks window focus and key ownership; a call with fromKey false
            // skips both.
            return Press(i, fromKey, fromKey);
        }

        public static bool Press(int i, bool fromKey, bool checkFocus)
        {
            // Out-of-range indices are clamped, so 7 acts as Naraka (4) and -1 as Asura (0), while
            // the log label still shows the raw index plus one.
            PathId p = (PathId)Mathf.Clamp(i, 0, 4);
            string n = (i + 1) + "=" + p;
            ExtraSkillLocator exl;
            CharacterBody body;
            // Only a null result guarantees that both body and exl were filled in.
            string why = Blocked(p, fromKey, checkFocus, out body, out exl);
            if (why != null) { Log("ignored " + n + " (" + why + ")"); return false; }
            var sp = SixPaths.For(body);
            PathId before = sp.Selected;
            if (!sp.Ready(p))
            {
                Log("ignored " + n + " (" + (sp.Suppressed
                    ? "Paths suppressed " + (sp.suppressedUntil - Time.time).ToString("0.0") + " s"
                    : "on cooldown " + sp.Remaining(p).ToString("0.0") + " s") + "; selection stays " + sp.Selected + ")");
                return false;
            }
            // The selection must point at p before the slot executes, because the deploy state
            // reads Selected when it enters.
            sp.Selected = p;
            if (!exl.extraSecond.ExecuteIfReady())
            {
                // busy slot: the selection goes back to what it was
                sp.Selected = before;
                Log("ignored " + n + " (C slot busy: one Path per 0.35 s or the Paths machine is not ready)");
                return false;
            }
            Log("deploy " + n + (fromKey ? (checkFocus ? "" : " (key path, QA)") : " (QA call)") +
                " selected before=" + before + " now=" + sp.Selected);
            return true;
        }

        static string Blocked(PathId p, bool fromKey, bool checkFocus, out CharacterBody body,
            out ExtraSkillLocator exl)
        {
            body = null;
            exl = null;
            if (checkFocus && !Application.isFocused) return "window unfocused";
            var lu = LocalUserManager.GetFirstLocalUser();
            if (lu == null) return "no local player";
            body = lu.cachedBody;
            if (!body) return "no body";
            if (!Plugin.Body || body.bodyIndex != BodyCatalog.FindBodyIndex(Plugin.Body)) return "not Pain";
            if (!body.hasEffectiveAuthority) return "not the local player";
            if (!body.healthComponent || !body.healthComponent.alive) return "dead";
            if (PauseManager.isPaused || RoR2.UI.PauseScreenController.instancesList.Count > 0 || Time.timeScale <= 0f)
                return "paused";
            if (RoR2.UI.ConsoleWindow.instance) return "console open";
            if (lu.isUIFocused) return "typing (chat)";
            if (lu.eventSystem && lu.eventSystem.isCursorVisible) return "menu open";
            // the vanilla gate for game input
            if (!canSendLooked)
            {
                canSendLooked = true;
                // The lookup happens once: canSendLooked stays true even when reflection finds
                // nothing, and the gate is then skipped instead of searched for again on every
                // press.
                canSend = typeof(PlayerCharacterMasterController).GetMethod("CanSendBodyInput",
                    BindingFlags.Static | BindingFlags.NonPublic);
            }
            if (canSend != null && lu.currentNetworkUser)
            {
                // Invoke writes the reflected method's out arguments back into this array, which
                // is how the fifth entry is read after the call.
                object[] parameters = { lu.currentNetworkUser, null, null, null, false };
                // A failure inside the reflected check is logged and ignored, so the press goes on
                // as if input were allowed.
                try
                {
                    if (!(bool)canSend.Invoke(null, parameters)) return "game input blocked";
                    if ((bool)parameters[4]) return "movement-only input";
                }
                catch (Exception e) { Log("input check skipped: " + e.Message); }
            }
            exl = body.GetComponent<ExtraSkillLocator>();
            if (!exl || !exl.extraSecond) return "no C slot";
            // from the key: the ordinary key binding keeps priority
            if (fromKey)
            {
                // Only key presses yield to an ordinary binding; a call with fromKey false deploys
                // regardless.
                string owner = BoundElsewhere(lu, Tuning.PathKey[(int)p].Value.MainKey, exl);
                if (owner != null)
                    return "key " + Tuning.PathKey[(int)p].Value.MainKey + " is bound to " + owner +
                        " (that binding wins)";
            }
            return null;
        }

        // the keyboard map decides whether a C body skill owns this key: the third/fourth extra
        // skill actions only exist under an enabled slot, so an enabled map entry for one of them
        // is exactly an ordinary C binding
        static string BoundElsewhere(LocalUser lu, KeyCode key, ExtraSkillLocator exl)
        {
            // Without a profile or keyboard map no binding can own the key, so the Path key goes
            // ahead.
            var map = lu.userProfile != null ? lu.userProfile.keyboardMap : null;
            if (map == null) return null;
            // SafeId turns a failing action lookup into -999 instead of an exception, so the scan
            // still runs.
            int third = SafeId(() => RewiredAction.ThirdExtraSkill.ActionId);
            int fourth = SafeId(() => RewiredAction.FourthExtraSkill.ActionId);
            foreach (var am in map.AllMaps)
            {
                // Entries with no key or a different key are skipped; the Rewired key code is cast
                // straight to Unity's KeyCode for the comparison.
                if (am.keyboardKeyCode == Rewired.KeyboardKeyCode.None || (KeyCode)am.keyboardKeyCode != key) continue;
                // An entry only counts when the slot it drives exists on this body, so a binding
                // for an absent slot does not block the Path key.
                bool owns = (am.actionId == third && exl.extraThird) || (am.actionId == fourth && exl.extraFourth);
                if (!owns) continue;
                var ia = Rewired.ReInput.mapping != null ? Rewired.ReInput.mapping.GetAction(am.actionId) : null;
                // The first owning entry wins, and its action name is appended when Rewired can
                // resolve it.
                return "action " + am.actionId + (ia != null ? " (" + ia.name + ")" : "");
            }
            return null;
        }

        static int SafeId(Func<int> f)
        {
            try { return f(); } catch { return -999; }
        }

        static MethodInfo canSend;
        static bool canSendLooked;
    }
}
