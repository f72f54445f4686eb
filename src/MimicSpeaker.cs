using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxreVia
{
    // The mimic's own voice: the game's text-to-speech prefab, taken from a player's PlayerVoiceChat and
    // given that player's voice settings, with the spoken words shown above it by a SemiWorldText.
    internal class MimicSpeaker : MonoBehaviour
    {
        private static readonly FieldInfo VoiceChatField = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        private static readonly MethodInfo LocaleMethod = AccessTools.Method(typeof(LocalizationManager), "TTSLocaleGetCode");
        private static readonly FieldInfo VoiceNumField = AccessTools.Field(typeof(TTSVoice), "activeVoiceNum");
        private static readonly FieldInfo VoiceFreqField = AccessTools.Field(typeof(TTSVoice), "voiceBaseFrequency");
        private static readonly FieldInfo FetchField = AccessTools.Field(typeof(AudioLowPassLogic), "Fetch");

        private TTSVoice voice;
        private AudioSource source;
        private SemiWorldText words;

        /// <summary>
        /// With no audio source, this is always false, so a mimic that failed to get a voice never
        /// counts as talking.
        /// </summary>
        internal bool Speaking => source != null && source.isPlaying;

        internal static MimicSpeaker Create(Transform parent, Vector3 localPosition, float textHeight, PlayerAvatar who)
        {
            var go = new GameObject("Alter Mimic Speaker");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            var s = go.AddComponent<MimicSpeaker>();
            s.Make(who, textHeight);
            return s;
        }

        private void Make(PlayerAvatar who, float textHeight)
        {
            PlayerVoiceChat pvc = VoiceChatField != null && who != null
                ? VoiceChatField.GetValue(who) as PlayerVoiceChat : null;
            // When no player is given, or the player has no voice chat, the local player's voice
            // chat supplies both the prefab and the voice settings.
            if (pvc == null) pvc = PlayerVoiceChat.instance;

            // The game's TTS voice prefab, borrowed from the player's voice chat, or the local one.
            if (pvc != null && pvc.TTSprefab != null)
            {
                GameObject go = UnityEngine.Object.Instantiate(pvc.TTSprefab, transform);
                go.name = "Alter Mimic Voice";
                go.transform.localPosition = Vector3.zero;
                voice = go.GetComponent<TTSVoice>() ?? go.GetComponentInChildren<TTSVoice>();
                source = voice != null ? voice.GetComponent<AudioSource>() : null;
                if (source != null)
                {
                    // Fully 3D, so the voice comes from the mimic's position and fades with
                    // distance like a player's.
                    source.spatialBlend = 1f;
                    // The mixer group the players' TTS voices go through.
                    if (pvc.mixerTTSSound != null) source.outputAudioMixerGroup = pvc.mixerTTSSound;
                    // The low pass filter that muffles the voice, set up as the game does for a player.
                    AudioLowPassLogic lp = source.GetComponent<AudioLowPassLogic>();
                    if (lp != null)
                    {
                        try
                        {
                            FetchField?.SetValue(lp, true);
                            lp.Setup();
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogWarning($"Alter Mimic: voice muffling setup failed: {e}");
                        }
                    }
                }

                // A copy of the player's voice settings: which voice and its base frequency.
                TTSVoice src = pvc.ttsVoice;
                if (voice != null && src != null)
                {
                    try
                    {
                        // If the field is not an int, the cast throws and lands in the catch
                        // below, and the prefab keeps its default voice.
                        if (VoiceNumField != null) voice.setVoice((int)VoiceNumField.GetValue(src));
                        if (VoiceFreqField != null) VoiceFreqField.SetValue(voice, VoiceFreqField.GetValue(src));
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"Alter Mimic: copying the voice failed: {e}");
                    }
                }
            }
            else Plugin.Log.LogWarning("Alter Mimic: no TTS prefab found; it can't talk.");

            // Its own holder for the words, above the speaker.
            var holder = new GameObject("Alter Mimic Words");
            holder.transform.SetParent(transform, false);
            // The height is in the speaker's local space, so it scales with the parent.
            holder.transform.localPosition = Vector3.up * textHeight;
            words = holder.AddComponent<SemiWorldText>();
        }

        internal void Say(string line)
        {
            // A null or empty line is neither spoken nor shown.
            if (string.IsNullOrEmpty(line)) return;

            // How long to show the words for: a second plus 0.45 s per word, or 0.2 s per letter if longer.
            float show = Mathf.Max(1f + 0.45f * line.Split(' ').Length, 0.2f * line.Length);

            // The voice in the game's TTS locale, English if it cannot be read.
            try
            {
                string lang = "en-US";
                if (LocalizationManager.instance != null && LocaleMethod != null)
                    lang = LocaleMethod.Invoke(LocalizationManager.instance, null) as string ?? lang;
                if (voice != null) voice.TTSSpeakNow(line, false, lang);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Alter Mimic: speaking failed: {e}"); }

            // Speech and text are tried separately, so a voice failure still shows the words and
            // the reverse.
            try { if (words != null) words.ShowText(line, show); }
            catch (Exception e)
            {
                // After a failure the words holder is given up.
                Plugin.Log.LogWarning($"Alter Mimic: showing the words failed: {e}");
                // With words null, later lines are spoken only, and this warning is not repeated.
                words = null;
            }
        }
    }
}
