using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxreVia
{
    // Silences the voice chat of other players whose photon view id has been muted. The local player is
    // never touched, and while nobody is muted the patch changes nothing at all.
    [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    internal static class MimicVoice
    {
        // Photon view ids of the muted players, each with how many times it was muted.
        private static readonly Dictionary<int, int> muted = new Dictionary<int, int>();

        /// <summary>
        /// Each field is looked up once. A field that fails to resolve comes back null, and its
        /// step below is then skipped rather than throwing.
        /// </summary>
        private static readonly FieldInfo AvatarField = AccessTools.Field(typeof(PlayerVoiceChat), "playerAvatar");
        private static readonly FieldInfo SourceField = AccessTools.Field(typeof(PlayerVoiceChat), "audioSource");
        private static readonly FieldInfo LoudnessField = AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudness");
        private static readonly FieldInfo LoudnessNoTtsField = AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudnessNoTTS");
        private static readonly FieldInfo LoudnessTtsField = AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudnessTTS");
        private static readonly FieldInfo LowPassVolume = AccessTools.Field(typeof(AudioLowPassLogic), "Volume");

        private static bool warned;

        // Counted, so a view id muted twice needs two unmutes before its voice comes back.
        internal static void Mute(int viewId)
        {
            // ViewId gives -1 for a player with no photon view. Storing -1 would make every such
            // player count as muted at once.
            if (viewId < 0) return;
            muted.TryGetValue(viewId, out int count);
            muted[viewId] = count + 1;
        }

        // Does nothing for a view id that was never muted.
        internal static void Unmute(int viewId)
        {
            if (!muted.TryGetValue(viewId, out int count)) return;
            // The entry is removed only when mutes and unmutes balance, so IsMuted turns false
            // exactly then.
            if (count <= 1) muted.Remove(viewId);
            else muted[viewId] = count - 1;
        }

        internal static bool IsMuted(PlayerAvatar p)
        {
            return p != null && muted.ContainsKey(R.ViewId(p));
        }

        // Runs after PlayerVoiceChat has done its own work each frame, so it only ever holds values down.
        private static void Postfix(PlayerVoiceChat __instance)
        {
            if (muted.Count == 0 || __instance == null) return;
            try
            {
                PlayerAvatar who = AvatarField != null ? AvatarField.GetValue(__instance) as PlayerAvatar : null;
                if (who == null || who == PlayerAvatar.instance || !muted.ContainsKey(R.ViewId(who))) return;

                // The source the voice is played through.
                if (SourceField != null && SourceField.GetValue(__instance) is AudioSource src && src != null)
                    src.volume = 0f;

                // The muffling level, held at zero to match.
                if (__instance.lowPassLogic != null && LowPassVolume != null)
                    LowPassVolume.SetValue(__instance.lowPassLogic, 0f);

                // The loudness that drives the avatar's mouth: only the text-to-speech part is left.
                if (LoudnessNoTtsField != null) LoudnessNoTtsField.SetValue(__instance, 0f);
                // The total loudness is set from the text-to-speech share, so the mouth still
                // moves for text-to-speech while microphone input reads as silence.
                if (LoudnessField != null && LoudnessTtsField != null)
                    LoudnessField.SetValue(__instance, LoudnessTtsField.GetValue(__instance));
            }
            catch (Exception e)
            {
                // The postfix runs every frame for every voice chat, so a lasting failure is
                // logged once, not once per frame.
                if (!warned)
                {
                    warned = true;
                    Plugin.Log.LogWarning($"Alter Mimic: muting a voice failed: {e}");
                }
            }
        }
    }
}
