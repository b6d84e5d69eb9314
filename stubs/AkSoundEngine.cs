// Stand-in for Audiokinetic Wwise's Unity integration (AkSoundEngine, AkGameObj and their enums):
// nothing plays; each posted event is recorded, and a playing id's position is the game time since
// it was posted. A plain stand-in written for this project from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT { AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2, AK_InvalidID = 15 }

public enum AkCallbackType : uint
{
    AK_EndOfEvent = 0x1,
    AK_EnableGetSourcePlayPosition = 0x100000
}

public class AkCallbackInfo { }

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

public class AkGameObj : MonoBehaviour { }

public static class AkSoundEngine
{
    sealed class Playing
    {
        public string eventName;
        public GameObject gameObject;
        public float postedAt;
        public uint flags;
    }

    static uint nextId = 1;
    static readonly Dictionary<uint, Playing> playing = new Dictionary<uint, Playing>();

    // Every posted event name, in order (tests read and clear it).
    public static readonly List<string> Posted = new List<string>();

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        return PostEvent(in_pszEventName, in_gameObjectID, 0, null, null);
    }

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags,
        AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
    {
        Posted.Add(in_pszEventName);
        if (string.IsNullOrEmpty(in_pszEventName) || !in_gameObjectID) return 0;
        uint id = nextId++;
        playing[id] = new Playing { eventName = in_pszEventName, gameObject = in_gameObjectID, postedAt = Time.time, flags = in_uFlags };
        return id;
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration)
    {
        playing.Remove(in_playingID);
    }

    public static AKRESULT GetSourcePlayPosition(uint in_PlayingID, out int out_puPosition, bool in_bExtrapolate)
    {
        out_puPosition = 0;
        if (!playing.TryGetValue(in_PlayingID, out Playing p)) return AKRESULT.AK_Fail;
        if (!p.gameObject || (p.flags & (uint)AkCallbackType.AK_EnableGetSourcePlayPosition) == 0)
        {
            if (!p.gameObject) playing.Remove(in_PlayingID);
            return AKRESULT.AK_Fail;
        }
        out_puPosition = (int)((Time.time - p.postedAt) * 1000f);
        return AKRESULT.AK_Success;
    }
}
