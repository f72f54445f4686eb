// Stand-in for the game's enemies: EnemyDirector, EnemySetup, PrefabRef, EnemyParent, Enemy, EnemyHealth,
// EnemyNavMeshAgent, EnemyRigidbody, the Hidden's behaviours and its prefab "Enemies/Enemy - Hidden"
// (game stand-in, not the real game).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class EnemySetup : ScriptableObject
{
    public enum Status { All, Disabled }
    public Status status;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

[Serializable]
public class PrefabRef
{
    public GameObject Prefab;
    public string PrefabName;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesRegistered = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private List<EnemySetup> enemyList = new List<EnemySetup>();

    private void Awake() { instance = this; }

    public void Register(EnemySetup setup)
    {
        if (setup != null && !enemiesRegistered.Contains(setup)) enemiesRegistered.Add(setup);
    }

    // The level's start: the registered setups go to PickEnemies, and what it keeps is spawned.
    public void LevelStart()
    {
        var list = new List<EnemySetup>();
        foreach (var s in enemiesRegistered)
            if (s != null && s.status != EnemySetup.Status.Disabled) list.Add(s);
        PickEnemies(list);
        foreach (var s in enemyList) Spawn(s, SpotAwayFromPlayers(), Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PickEnemies(List<EnemySetup> _enemiesList)
    {
        enemyList = new List<EnemySetup>(_enemiesList);
        var names = new List<string>();
        foreach (var s in enemyList) names.Add(s.name);
        Console.WriteLine("[game] director picks: " + (names.Count > 0 ? string.Join(", ", names) : "no enemies"));
    }

    public List<EnemyParent> Spawn(EnemySetup setup, Vector3 position, Quaternion rotation)
    {
        var result = new List<EnemyParent>();
        if (setup == null) return result;
        foreach (var r in setup.spawnObjects)
        {
            if (r == null || r.Prefab == null) continue;
            GameObject go = Instantiate(r.Prefab);
            go.name = r.Prefab.name;
            go.transform.rotation = rotation;
            var ep = go.GetComponentInChildren<EnemyParent>(true);
            if (ep == null) continue;
            enemiesSpawned.Add(ep);
            ep.Place(position);
            ep.Spawned = true;
            Console.WriteLine($"[game] enemy {ep.enemyName} spawned at {GameWorld.Fmt(position)}");
            result.Add(ep);
        }
        return result;
    }

    // A level point well away from the players (a random one at least 10 m from all of them, else the
    // farthest); the level's middle when there are no points.
    public static Vector3 SpotAwayFromPlayers()
    {
        var points = SemiFunc.LevelPointsGetAll();
        if (points.Count == 0) return new Vector3(15f, 0f, 5f);
        var far = new List<LevelPoint>();
        LevelPoint best = points[0];
        float bestD = -1f;
        foreach (var p in points)
        {
            float d = float.MaxValue;
            foreach (var pl in SemiFunc.PlayerGetList())
                if (pl != null) d = Mathf.Min(d, Vector3.Distance(pl.transform.position, p.transform.position));
            if (d >= 10f) far.Add(p);
            if (d > bestD) { bestD = d; best = p; }
        }
        if (far.Count > 0) best = far[UnityEngine.Random.Range(0, far.Count)];
        return best.transform.position;
    }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName = "Enemy";
    public Difficulty difficulty;
    public bool Spawned;
    public float SpawnedTimeMin = 300f, SpawnedTimeMax = 600f;
    public float DespawnedTimeMin = 10f, DespawnedTimeMax = 20f;
    public float overrideOverchargeMultiplier = 1f;
    [NonSerialized] private float respawnAt = -1f;

    internal Enemy Enemy { get { return GetComponentInChildren<Enemy>(true); } }
    internal EnemyRigidbody Body { get { return GetComponentInChildren<EnemyRigidbody>(true); } }

    // Puts the enemy, its agent and its body at a spot.
    internal void Place(Vector3 at)
    {
        transform.position = at;
        var enemy = Enemy;
        if (enemy != null)
        {
            var nav = enemy.GetComponent<EnemyNavMeshAgent>();
            if (nav != null) nav.Warp(at, false);
            else enemy.transform.position = at;
        }
        var body = Body;
        if (body != null)
        {
            body.transform.position = at + Vector3.up * EnemyRigidbody.Lift;
            var rb = body.GetComponent<Rigidbody>();
            if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }
    }

    // Out of play without switching anything off, so the enemy's scripts see Spawned go false; it
    // comes back after its despawn time. A dead enemy with spawnValuable leaves a soul orb.
    public void Despawn()
    {
        if (!Spawned) return;
        var enemy = Enemy;
        Vector3 at = enemy != null ? enemy.transform.position : transform.position;
        var health = GetComponentInChildren<EnemyHealth>(true);
        if (health != null && health.spawnValuable && (health.Dead || health.Dying))
        {
            Props.CreateValuable("Soul Orb", at + Vector3.up * 0.3f);
            Console.WriteLine($"[game] soul orb dropped at {GameWorld.Fmt(at)}");
        }
        Spawned = false;
        Console.WriteLine($"[game] enemy {enemyName} despawned");
        Place(new Vector3(-50f, -100f, -50f));
        respawnAt = Time.time + UnityEngine.Random.Range(DespawnedTimeMin, DespawnedTimeMax);
    }

    private void Update()
    {
        if (Spawned || respawnAt < 0f || Time.time < respawnAt) return;
        respawnAt = -1f;
        var health = GetComponentInChildren<EnemyHealth>(true);
        if (health != null) health.Restore();
        Vector3 at = EnemyDirector.SpotAwayFromPlayers();
        Place(at);
        Spawned = true;
        Console.WriteLine($"[game] enemy {enemyName} respawned at {GameWorld.Fmt(at)}");
    }
}

public class Enemy : MonoBehaviour
{
    // Told after the enemy was moved: its body catches up at once.
    public void EnemyTeleported(Vector3 teleportPosition)
    {
        var parent = GetComponentInParent<EnemyParent>();
        var body = parent != null ? parent.Body : null;
        if (body != null) body.Follow();
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    private int healthCurrent;
    private bool dead;
    private bool deadImpulse;
    [NonSerialized] private int deadImpulseFrame;
    [NonSerialized] private Vector3 deathDirection, bodyVelocity;
    [NonSerialized] private float nextImpact;
    [SerializeField] private float damageResistance = 0.5f;
    [SerializeField] private Color hurtColor = new Color(1f, 0.2f, 0.2f, 1f);
    public bool impactHurt;
    public int impactLightDamage, impactMediumDamage, impactHeavyDamage;
    public bool objectHurt;
    public bool spawnValuable;
    public int spawnValuableMax;

    internal int Current { get { return healthCurrent; } }
    internal bool Dead { get { return dead; } }
    internal bool Dying { get { return deadImpulse; } }

    private string EnemyName
    {
        get { var p = GetComponentInParent<EnemyParent>(); return p != null ? p.enemyName : name; }
    }

    private void Awake() { healthCurrent = health; }

    internal void Restore()
    {
        healthCurrent = health;
        dead = deadImpulse = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || deadImpulse || _damage <= 0) return;
        int taken = Mathf.Max(1, Mathf.RoundToInt(_damage * (1f - damageResistance)));
        healthCurrent = Mathf.Max(0, healthCurrent - taken);
        HurtRPC(taken, _hurtDirection);
        if (healthCurrent <= 0)
        {
            deadImpulse = true;
            deadImpulseFrame = Time.frameCount;
            deathDirection = _hurtDirection;
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtRPC(int _damage, Vector3 _hurtDirection)
    {
        Console.WriteLine($"[game] enemy {EnemyName} hurt: {healthCurrent} HP");
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathRPC(Vector3 _deathDirection)
    {
        Console.WriteLine($"[game] enemy {EnemyName} killed");
    }

    // With impactHurt, its body stopping hard (over 1 m/s lost in a step) hurts it: the speed before,
    // as energy per kg, over 10 / 30 / 60 is a light / medium / heavy impact (not while held).
    private void FixedUpdate()
    {
        var parent = GetComponentInParent<EnemyParent>();
        var body = parent != null ? parent.Body : null;
        var rb = body != null ? body.GetComponent<Rigidbody>() : null;
        if (rb == null) return;
        Vector3 v = rb.linearVelocity, before = bodyVelocity;
        bodyVelocity = v;
        var grab = body.GetComponent<PhysGrabObject>();
        if (!impactHurt || dead || deadImpulse || Time.time < nextImpact || (grab != null && grab.playerGrabbing.Count > 0)) return;
        if (v.magnitude > before.magnitude - 1f) return;
        float energy = 0.5f * before.sqrMagnitude;
        int damage = energy > 60f ? impactHeavyDamage : energy > 30f ? impactMediumDamage : energy > 10f ? impactLightDamage : 0;
        if (damage <= 0) return;
        nextImpact = Time.time + 0.5f;
        Hurt(damage, (before - v).normalized);
    }

    private void Update()
    {
        if (!deadImpulse || Time.frameCount <= deadImpulseFrame) return;
        deadImpulse = false;
        dead = true;
        DeathRPC(deathDirection);
    }
}

// Moves the enemy along NavMesh paths at its speed (an override lasts its time, else the default).
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2f;
    [NonSerialized] private Vector3[] corners;
    [NonSerialized] private int corner;
    [NonSerialized] private float overrideSpeed, overrideUntil = -1f, stopUntil = -1f;

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideUntil = Time.time + time;
    }

    public void SetDestination(Vector3 destination)
    {
        corners = null;
        Vector3 from = transform.position;
        if (NavMesh.SamplePosition(from, out NavMeshHit a, 2f, NavMesh.AllAreas)) from = a.position;
        if (NavMesh.SamplePosition(destination, out NavMeshHit b, 2f, NavMesh.AllAreas)) destination = b.position;
        var path = new NavMeshPath();
        if (!NavMesh.CalculatePath(from, destination, NavMesh.AllAreas, path) || path.status == NavMeshPathStatus.PathInvalid) return;
        corners = path.corners;
        corner = 0;
    }

    public void Warp(Vector3 position, bool immediate)
    {
        transform.position = position;
        corners = null;
    }

    public void Stop(float time)
    {
        stopUntil = Time.time + time;
        corners = null;
    }

    private void Update()
    {
        if (corners == null || Time.time < stopUntil) return;
        float step = (Time.time < overrideUntil ? overrideSpeed : DefaultSpeed) * Time.deltaTime;
        Vector3 pos = transform.position;
        while (step > 0f && corner < corners.Length)
        {
            Vector3 to = corners[corner] - pos;
            if (to.magnitude <= step) { pos = corners[corner]; step -= to.magnitude; corner++; continue; }
            pos += to.normalized * step;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to);
            step = 0f;
        }
        transform.position = pos;
        if (corner >= corners.Length) corners = null;
    }
}

// While enabled, the body (kinematic) stays with the enemy, a little up; disabled, physics has it.
public class EnemyRigidbody : MonoBehaviour
{
    internal const float Lift = 0.3f;
    public Enemy enemy;
    public bool gravity = true;
    public float overchargeMultiplier = 1f;

    internal void Follow()
    {
        if (!isActiveAndEnabled || enemy == null) return;
        var rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = true;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
        transform.position = enemy.transform.position + Vector3.up * Lift;
    }

    private void FixedUpdate() { Follow(); }
    private void LateUpdate() { Follow(); }
}

public class EnemyHidden : MonoBehaviour { }

public class EnemyHiddenAnim : MonoBehaviour { }

public static class HiddenPrefab
{
    public const string Path = "Enemies/Enemy - Hidden";

    // The Hidden as the game ships it, built under an inactive holder so it stays asleep.
    public static GameObject Build(Transform holder)
    {
        var root = new GameObject("Enemy - Hidden");
        root.transform.SetParent(holder, false);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Hidden";
        parent.difficulty = EnemyParent.Difficulty.Difficulty1;

        var enable = Child("Enable", root.transform);
        var controller = Child("Controller", enable.transform);
        var enemy = controller.AddComponent<Enemy>();
        var health = controller.AddComponent<EnemyHealth>();
        health.health = 100;
        health.spawnValuable = true;
        health.spawnValuableMax = 1;
        health.impactLightDamage = 5;
        health.impactMediumDamage = 15;
        health.impactHeavyDamage = 30;
        controller.AddComponent<EnemyNavMeshAgent>();
        controller.AddComponent<PhotonView>();
        controller.AddComponent<EnemyHidden>();
        controller.AddComponent<EnemyHiddenAnim>();

        var visuals = Child("Visuals", controller.transform);
        visuals.AddComponent<MeshFilter>();
        visuals.AddComponent<MeshRenderer>();
        var light = visuals.AddComponent<Light>();
        light.range = 3f;
        light.color = new Color(0.6f, 0.7f, 1f);
        var effects = Child("Breath", controller.transform);
        effects.AddComponent<ParticleSystem>();
        var audio = effects.AddComponent<AudioSource>();
        audio.clip = AudioClip.Create("hidden breath", 44100 * 2, 1, 44100, false);
        audio.loop = true;

        var body = Child("Rigidbody", root.transform);
        body.transform.localPosition = Vector3.up * EnemyRigidbody.Lift;
        body.layer = LayerMask.NameToLayer("Enemy");
        var rb = body.AddComponent<Rigidbody>();
        rb.mass = 1f;
        rb.isKinematic = true;
        var erb = body.AddComponent<EnemyRigidbody>();
        erb.enemy = enemy;
        body.AddComponent<PhysGrabObject>();
        body.AddComponent<PhysGrabObjectImpactDetector>();
        body.AddComponent<SphereCollider>().radius = 0.25f;
        var capsule = body.AddComponent<CapsuleCollider>();
        capsule.radius = 0.3f;
        capsule.height = 1.4f;
        capsule.center = new Vector3(0f, 0.5f, 0f);
        return root;
    }

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }
}
