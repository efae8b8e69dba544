// Stand-in for the optional TooManyEmotes mod: a player's emote controller and the list of emotes
// it can perform. Its own assembly, found by the plugin's scan only once the host has used it.
using System.Collections.Generic;
using UnityEngine;

namespace TooManyEmotes
{
    public class UnlockableEmote
    {
        public string emoteName;
        public bool isPose, requiresHeldProp;
    }

    public static class EmotesManager
    {
        public static List<UnlockableEmote> allUnlockableEmotes = new List<UnlockableEmote>();
    }

    public class EmoteControllerPlayer : MonoBehaviour
    {
        public UnlockableEmote performingEmote;

        public bool PerformEmote(UnlockableEmote emote, int variant = -1, bool fromNetwork = false)
        {
            if (emote == null) return false;
            performingEmote = emote;
            return true;
        }

        public void StopPerformingEmote() { performingEmote = null; }
    }
}
