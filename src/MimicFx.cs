/*
 * Effects lazily builds one persistent ParticleScriptExplosion, copying the explosive grenade's
 * preset and setting its private explosionPrefab by reflection; Warm builds it early and turns a
 * failure into a warning. Explode uses it for one main and five smaller game explosions, then adds
 * a Blast, and Pulse plays a cached sound and spawns a PulseFx, each step in its own try block so
 * one failure does not stop the rest.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxreVia;

// Explosion and pulse effects: the explosion borrows the explosive grenade's
// preset and the game's explosion prefab, with the mod's own Blast on top.
internal static class MimicFx
{
    private static ParticleScriptExplosion effects;
    /// <summary>
    /// Looked up once; it may be null, which Effects checks before use.
    /// </summary>
    private static readonly FieldInfo prefabField = AccessTools.Field(typeof(ParticleScriptExplosion), "explosionPrefab");

    internal static void Warm()
    {
        try { Effects(); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: preparing the explosion failed: {e.Message}"); }
    }

    private static ParticleScriptExplosion Effects()
    {
        if (effects != null) return effects;
        var holder = new GameObject("IxreVia.Explosions");
        Object.DontDestroyOnLoad(holder);
        holder.hideFlags = HideFlags.HideAndDontSave;
        var grenade = Resources.Load<GameObject>("Items/Item Grenade Explosive");
        var source = grenade != null ? grenade.GetComponentInChildren<ParticleScriptExplosion>(true) : null;
        // The component is added even without the grenade; its preset then stays unset and Explode
        // skips the game's effect.
        effects = holder.AddComponent<ParticleScriptExplosion>();
        if (source != null)
            effects.explosionPreset = source.explosionPreset;
        else
            Plugin.Log.LogWarning("Alter Mimic: the explosive grenade wasn't found; the explosion uses only its own effects.");

        var blastPrefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
        if (prefabField != null && blastPrefab != null)
        {
            prefabField.SetValue(effects, blastPrefab);
        }
        else
            Plugin.Log.LogWarning("Alter Mimic: the game's explosion prefab wasn't found; only the mod's own blast shows.");
        return effects;
    }

    internal static void Explode(Vector3 centre)
    {
        float radius = Settings.ExplosionRadius.Value;
        try
        {
            var ge = Effects();
            if (ge.explosionPreset != null)
            {
                // Main explosion size is 0.6 × radius kept within 1.5–5: radius 4 gives 2.4,
                // radius 10 gives 5.
                ge.Spawn(centre, Mathf.Clamp(radius * 0.6f, 1.5f, 5f),
                    0, 0, 0f, true, false, 5f, 15f);
                for (int i = 0; i < 5; i++)
                {
                    // Five angles 72° apart, each jittered by up to 0.3 rad, set satellites on a
                    // ring of radius × 0.3, raised 0.1–0.6 of that scale; radius 5 puts them about
                    // 1.5 units out and 0.15–0.9 up, each sized 1.5.
                    float a = i * Mathf.PI * 2f / 5f + Random.Range(-0.3f, 0.3f);
                    var side = new Vector3(Mathf.Cos(a), Random.Range(0.1f, 0.6f), Mathf.Sin(a)) * radius * 0.3f;
                    ge.Spawn(centre + side, Mathf.Clamp(radius * 0.3f, 0.8f, 2.5f), 0, 0, 0f, true, true, 0f, 0f);
                }
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: the game's explosion effect failed: {e}"); }
        // Blast runs even when the game's explosion was skipped or threw.
        try { Blast.Spawn(centre, radius); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: explosion effect failed: {e}"); }
    }

    // A pulse: the shotgun's shoot sound settings with the shockwave clip, plus
    // an expanding translucent sphere.
    internal static void Pulse(Vector3 at, float radius)
    {
        try
        {
            var sound = PulseSound();
            if (sound != null) sound.Play(at, 1f, 1f, 1f, 1f);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: pulse sound failed: {e.Message}"); }
        try { PulseFx.Spawn(at, radius); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: pulse effect failed: {e.Message}"); }
    }

    private static Sound pulseSound;
    private static bool pulseSoundTried;
    private static Sound PulseSound()
    {
        // The lookup runs once; a missing clip is cached as null and not tried again.
        if (pulseSoundTried) return pulseSound;
        pulseSoundTried = true;
        var clip = SoundLibrary.Get("orb_shockwave.pcm");
        if (clip == null) return null;
        // Without the shotgun the new Sound keeps its defaults; either way the clip, volume and
        // pitch are then overwritten and their randomness removed.
        var shoot = Resources.Load<GameObject>("Items/Item Gun Shotgun")?.GetComponent<ItemGun>()?.soundShoot;
        var sound = new Sound();
        if (shoot != null) Sound.CopySound(shoot, sound);
        sound.Sounds = new[] { clip };
        sound.Volume = 1f;
        sound.VolumeRandom = 0f;
        sound.Pitch = 1f;
        sound.PitchRandom = 0f;
        pulseSound = sound;
        return sound;
    }

    // Soft radial particle material, shared by every mod particle.
    internal static Material Soft
    {
        get
        {
            if (soft != null) return soft;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres map to -0.984..0.984; alpha is (1 − distance)² clamped at 0,
                    // so the centre is nearly opaque, half-way out gives 0.25 and the corners are
                    // clear.
                    float nx = (x + 0.5f) / 64f * 2f - 1f, ny = (y + 0.5f) / 64f * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                    t.SetPixel(x, y, new Color(1, 1, 1, a * a));
                }
            t.Apply();
            // DontUnloadUnusedAsset keeps the texture and material from being freed by an
            // unused-asset sweep while the cache still points at them.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            soft = new Material(Shader.Find("Sprites/Default")) { mainTexture = t, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return soft;
        }
    }
    private static Material soft;
}
