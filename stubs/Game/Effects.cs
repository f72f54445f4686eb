// Stand-in for the game's effects (game stand-in, not the real game): Sound, ParticleScriptExplosion with its
// ExplosionPreset, ItemGun and SemiWorldText. Nothing is drawn or heard: what happens is printed.
using System;
using System.Collections.Generic;
using UnityEngine;

// A sound effect: one of its clips, played at a spot.
[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float VolumeRandom = 0.1f;
    public float Pitch = 1f;
    public float PitchRandom = 0.1f;

    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return;
        var clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        if (clip == null) return;
        Console.WriteLine($"[game] sound {clip.name} at {GameWorld.Fmt(position)}");
    }

    public static void CopySound(Sound from, Sound to)
    {
        if (from == null || to == null) return;
        to.Sounds = from.Sounds;
        to.Volume = from.Volume;
        to.VolumeRandom = from.VolumeRandom;
        to.Pitch = from.Pitch;
        to.PitchRandom = from.PitchRandom;
    }
}

public class ExplosionPreset : ScriptableObject
{
    public Sound explosionSound = new Sound();
}

// The game's explosion: the effect prefab at the spot, its sound, and a shake for a camera close enough.
public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPreset explosionPreset;
    [SerializeField] private GameObject explosionPrefab;

    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f, float shakeDistance = 10f)
    {
        Console.WriteLine($"[game] explosion at {GameWorld.Fmt(position)} size {size:0.##}");
        if (explosionPrefab != null)
        {
            var fx = Instantiate(explosionPrefab, position, Quaternion.identity);
            fx.transform.localScale = Vector3.one * size;
            Destroy(fx, 2f);
        }
        if (!disableSound && explosionPreset != null && explosionPreset.explosionSound != null)
            explosionPreset.explosionSound.Play(position);
        var cam = Camera.main;
        if (shakeMultiplier > 0f && cam != null && GameDirector.instance != null)
        {
            float d = Vector3.Distance(cam.transform.position, position);
            if (d < shakeDistance) GameDirector.instance.CameraImpact.Shake(shakeMultiplier * (1f - d / shakeDistance), 0.3f);
        }
    }
}

public class ItemGun : MonoBehaviour
{
    public Sound soundShoot = new Sound();
}

// Words floating above something for a while.
public class SemiWorldText : MonoBehaviour
{
    public static readonly List<SemiWorldText> All = new List<SemiWorldText>();
    internal string Text = "";
    internal float Until = -1f;

    internal bool Showing { get { return isActiveAndEnabled && Time.time < Until; } }

    public void ShowText(string text, float seconds)
    {
        Text = text ?? "";
        Until = Time.time + seconds;
        All.RemoveAll(w => w == null);
        if (!All.Contains(this)) All.Add(this);
        Console.WriteLine($"[game] words above {GameWorld.Fmt(transform.position)}: \"{Text}\"");
    }

    private void OnDestroy() { All.Remove(this); }
}
