// Stand-in for the game's SemiFunc, GameManager, GameDirector, camera shake, LevelPoint, RoomVolume, Module,
// StatsManager, LocalizationManager, AudioScare, ValuableDiscover, CameraZoom and PostProcessing
// (game stand-in, not the real game): what the mod calls, printing what a player would notice.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class SemiFunc
{
    public static string PlayerGetName(PlayerAvatar player) { return player.playerName; }

    public static List<PlayerAvatar> PlayerGetList() { return GameDirector.instance.PlayerList; }

    // You are always the host.
    public static bool IsMasterClientOrSingleplayer() { return true; }

    public static bool RunIsLevel() { return GameWorld.InLevel; }

    public static List<LevelPoint> LevelPointsGetAll()
    {
        GameWorld.LevelPoints.RemoveAll(p => p == null);
        return new List<LevelPoint>(GameWorld.LevelPoints);
    }

    public static List<LevelPoint> LevelPointGetWithinDistance(Vector3 pos, float minDistance, float maxDistance)
    {
        var result = new List<LevelPoint>();
        foreach (var p in LevelPointsGetAll())
        {
            float d = Vector3.Distance(pos, p.transform.position);
            if (d >= minDistance && d <= maxDistance) result.Add(p);
        }
        return result;
    }

    // A random level point within the distance band, or null.
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var points = LevelPointGetWithinDistance(position, minDistance, maxDistance);
        return points.Count > 0 ? points[UnityEngine.Random.Range(0, points.Count)] : null;
    }

    // What blocks sight: level geometry, objects, players and enemies (not triggers).
    public static LayerMask LayerMaskGetVisionObstruct()
    {
        return LayerMask.GetMask("Default", "Wall", "PhysGrabObject", "Player", "Enemy");
    }

    // In front of the main camera and inside the screen; the paddings are fractions of the screen
    // size taken off each edge (negative ones reach past the edge).
    public static bool OnScreen(Vector3 position, float paddWidth, float paddHeight)
    {
        Camera cam = Camera.main;
        if (cam == null) return false;
        Vector3 sp = cam.WorldToScreenPoint(position);
        if (sp.z <= 0f) return false;
        float px = paddWidth * Screen.width, py = paddHeight * Screen.height;
        return sp.x >= px && sp.x <= Screen.width - px && sp.y >= py && sp.y <= Screen.height - py;
    }

    // A held enemy overcharges its holders' grab: it builds up while held (faster for higher
    // tiers), fades when let go, and each quarter is reported.
    private static readonly Dictionary<PhysGrabObject, (float amount, float last)> overcharge = new Dictionary<PhysGrabObject, (float, float)>();

    public static void EnemyOvercharge(PhysGrabObject physGrabObject, EnemyParent.Difficulty difficulty, float multiplier)
    {
        if (physGrabObject == null) return;
        overcharge.TryGetValue(physGrabObject, out var state);
        float amount = Time.time - state.last > 0.5f ? 0f : state.amount;
        float next = Mathf.Min(100f, amount + ((int)difficulty + 1) * 10f * multiplier * Time.deltaTime);
        overcharge[physGrabObject] = (next, Time.time);
        if (Mathf.Floor(next / 25f) <= Mathf.Floor(amount / 25f)) return;
        var holders = new List<string>();
        foreach (var g in physGrabObject.playerGrabbing)
            if (g != null && g.playerAvatar != null) holders.Add(PlayerGetName(g.playerAvatar));
        Console.WriteLine($"[game] overcharge: {string.Join(", ", holders)} holding {physGrabObject.name}: {next:0}% ({difficulty}, x{multiplier:0.##})");
    }

    // Players near the spot would glance at it; the stand-in's eyes are not drawn, so nothing shows.
    public static void PlayerEyesOverrideSoft(Vector3 position, float time, GameObject obj, float radius) { }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    private void Awake() { instance = this; }
    public static bool Multiplayer() { return GameWorld.Multiplayer; }
}

// A timed screen effect (zoom, vignette, shake...). It prints when it starts and is kept for the
// console's `screen` while it lasts; a lower priority can't replace another owner's running one.
public class ScreenOverride
{
    public readonly string Name;
    public string Detail;
    public float Until = -1f;
    private GameObject owner;
    private int priority;

    public ScreenOverride(string name) { Name = name; }
    public bool Active { get { return Time.time < Until; } }

    public void Set(string detail, float time, GameObject by, int prio)
    {
        if (Active && by != owner && prio < priority) return;
        if (!Active) Console.WriteLine($"[game] {Name}: {detail}");
        Detail = detail;
        Until = Mathf.Max(Until, Time.time + time);
        owner = by;
        priority = prio;
    }
}

public class CameraShake : MonoBehaviour
{
    public string kind = "camera shake";
    [NonSerialized] public ScreenOverride State;

    public void Shake(float strength, float time)
    {
        State ??= new ScreenOverride(kind);
        State.Set($"strength {strength:0.##} for {time:0.##} s", time, null, 0);
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraImpact;
    public CameraShake CameraShake;

    private void Awake()
    {
        instance = this;
        CameraImpact = gameObject.AddComponent<CameraShake>();
        CameraImpact.kind = "camera shake (impact)";
        CameraShake = gameObject.AddComponent<CameraShake>();
    }
}

public class LevelPoint : MonoBehaviour { }

public class Module : MonoBehaviour { }

// A room's volume: a trigger box; the player's RoomVolumeCheck finds the ones around them.
public class RoomVolume : MonoBehaviour
{
    public bool Extraction;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    private void Awake() { instance = this; }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public string localeCode = "en-US";
    private void Awake() { instance = this; }
    private string TTSLocaleGetCode() { return localeCode; }
}

public class AudioScare : MonoBehaviour
{
    public static AudioScare instance;
    private void Awake() { instance = this; }

    public void PlayCustom(AudioClip sound, float volume, float cooldown)
    {
        Console.WriteLine($"[game] scare sound {(sound != null ? sound.name : "none")} (volume {volume:0.##})");
    }
}

public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover, Reminder, Bad }
}

public class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;
    private void Awake() { instance = this; }

    public void New(PhysGrabObject target, ValuableDiscoverGraphic.State state, Transform customTarget)
    {
        if (target == null) return;
        Vector3 at = customTarget != null ? customTarget.position : target.transform.position;
        Console.WriteLine($"[game] discover marker ({state}) on {target.name} at {GameWorld.Fmt(at)}");
    }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    [NonSerialized] public ScreenOverride Zoom = new ScreenOverride("camera zoom");
    private void Awake() { Instance = this; }

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        Zoom.Set($"field of view {zoom:0.#}", time, obj, priority);
    }
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    [NonSerialized] public ScreenOverride Vignette = new ScreenOverride("vignette");
    [NonSerialized] public ScreenOverride Saturation = new ScreenOverride("saturation");
    [NonSerialized] public ScreenOverride Contrast = new ScreenOverride("contrast");
    private void Awake() { Instance = this; }

    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject obj, int priority)
    {
        Vignette.Set($"intensity {intensity:0.##}, colour ({color.r:0.##}, {color.g:0.##}, {color.b:0.##})", time, obj, priority);
    }

    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority)
    {
        Saturation.Set($"{amount:0.#}", time, obj, priority);
    }

    public void ContrastOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority)
    {
        Contrast.Set($"{amount:0.#}", time, obj, priority);
    }
}
