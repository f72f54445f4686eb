// Stand-in for the game's grabbing and hurting (game stand-in, not the real game): PhysGrabber, PhysGrabBeam,
// PhysGrabObject, PhysGrabObjectImpactDetector, PhysGrabCart, PhysGrabInCart, ValuableObject, ItemAttributes
// and HurtCollider.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A player's grab: what they hold is kept pullerDistance in front of their eyes.
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public GameObject physGrabBeam;
    public PhysGrabBeam physGrabBeamComponent;
    public Transform physGrabPoint;
    public Transform grabbedObjectTransform;
    private bool physGrabBeamActive;
    private PhysGrabObject grabbedPhysGrabObject;
    private float pullerDistance = 1f;

    internal bool BeamActive { get { return physGrabBeamActive; } }
    internal PhysGrabObject Grabbed { get { return grabbedPhysGrabObject; } }

    internal void StartGrab(PhysGrabObject obj)
    {
        grabbedPhysGrabObject = obj;
        grabbedObjectTransform = obj.transform;
        physGrabBeamActive = true;
        pullerDistance = 1f;
        if (!obj.playerGrabbing.Contains(this)) obj.playerGrabbing.Add(this);
        if (playerAvatar != null && playerAvatar.isLocal) obj.grabbedLocal = true;
        Hold();
    }

    internal void StopGrab()
    {
        var obj = grabbedPhysGrabObject;
        if (obj != null)
        {
            obj.playerGrabbing.Remove(this);
            if (playerAvatar != null && playerAvatar.isLocal) obj.grabbedLocal = false;
        }
        grabbedPhysGrabObject = null;
        grabbedObjectTransform = null;
        physGrabBeamActive = false;
        if (physGrabBeamComponent != null && physGrabBeamComponent.lineRenderer != null) physGrabBeamComponent.lineRenderer.enabled = false;
    }

    private Transform Eyes
    {
        get
        {
            var v = playerAvatar != null ? playerAvatar.PlayerVisionTarget : null;
            return v != null && v.VisionTransform != null ? v.VisionTransform : transform;
        }
    }

    internal void Hold()
    {
        var obj = grabbedPhysGrabObject;
        if (obj == null) return;
        var eyes = Eyes;
        Vector3 at = eyes.position + eyes.forward * pullerDistance;
        var rb = obj.rb != null ? obj.rb : obj.GetComponent<Rigidbody>();
        if (rb != null) { rb.position = at; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        else obj.transform.position = at;
        if (physGrabPoint != null) physGrabPoint.position = at;
        var beam = physGrabBeamComponent;
        if (beam != null)
        {
            if (beam.PhysGrabPointPuller != null) beam.PhysGrabPointPuller.position = at;
            if (beam.PhysGrabPoint != null) beam.PhysGrabPoint.position = at;
            if (beam.lineRenderer != null) beam.lineRenderer.enabled = true;
        }
    }

    private void FixedUpdate()
    {
        if (!physGrabBeamActive) return;
        // The held object was destroyed or switched off, its holder is out, or something took it more
        // than 3 m away from where it is held: the grab breaks.
        var obj = grabbedPhysGrabObject;
        if (obj == null || !obj.gameObject.activeInHierarchy || (playerAvatar != null && playerAvatar.isDisabled)
            || Vector3.Distance(obj.transform.position, Eyes.position + Eyes.forward * pullerDistance) > 3f)
        {
            if (playerAvatar != null) PlayerFactory.Release(playerAvatar);
            else StopGrab();
            return;
        }
        Hold();
    }
}

// The beam drawn from the hand through the puller point to the grabbed point.
public class PhysGrabBeam : MonoBehaviour
{
    public LineRenderer lineRenderer;
    public Vector2 scrollSpeed = new Vector2(-2.5f, 0f);
    public Transform PhysGrabPoint, PhysGrabPointPuller, PhysGrabPointOrigin, PhysGrabPointOriginClient, PhysGrabPointOriginLocal;

    private void LateUpdate()
    {
        if (lineRenderer == null || !lineRenderer.enabled || PhysGrabPoint == null) return;
        var origin = PhysGrabPointOrigin != null ? PhysGrabPointOrigin.position : transform.position;
        var mid = PhysGrabPointPuller != null ? PhysGrabPointPuller.position : PhysGrabPoint.position;
        int n = Mathf.Max(2, lineRenderer.positionCount);
        lineRenderer.positionCount = n;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)(n - 1);
            lineRenderer.SetPosition(i, (1 - t) * (1 - t) * origin + 2f * (1 - t) * t * mid + t * t * PhysGrabPoint.position);
        }
    }
}

// Anything that can be picked up.
public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbedLocal;
    public Rigidbody rb;
    private PhysGrabObjectImpactDetector impactDetector;
    private Vector3 rbVelocity, rbAngularVelocity;
    private float overrideIndestructibleTimer;

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (impactDetector == null) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    // Kept from breaking for a while.
    public void OverrideIndestructible(float time = 0.1f)
    {
        overrideIndestructibleTimer = Mathf.Max(overrideIndestructibleTimer, time);
    }

    private void Update()
    {
        if (rb != null) { rbVelocity = rb.linearVelocity; rbAngularVelocity = rb.angularVelocity; }
        OverrideTimersTick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OverrideTimersTick()
    {
        if (overrideIndestructibleTimer > 0f) overrideIndestructibleTimer -= Time.deltaTime;
        impactDetector.isIndestructible = overrideIndestructibleTimer > 0f;
    }
}

// Measures how hard its object hits things.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    private Rigidbody rb;
    [SerializeField] private float impactLevel1 = 10f, impactLevel2 = 30f, impactLevel3 = 60f;
    private Vector3 previousVelocityRaw, previousPreviousVelocityRaw;
    private float breakForce, impactForce;
    internal bool isIndestructible, inCart;
    public bool destroyDisable;

    private void Awake() { rb = GetComponent<Rigidbody>(); }

    // The velocities of the last two physics steps, kept so an impact is measured from before it.
    private void FixedUpdate()
    {
        if (rb == null) return;
        previousPreviousVelocityRaw = previousVelocityRaw;
        previousVelocityRaw = rb.linearVelocity;
    }

    // The energy of the hit (per the object's speed before it) and the force against what it hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision collision)
    {
        if (rb == null || collision == null) return;
        float speed = Mathf.Max(previousVelocityRaw.magnitude, previousPreviousVelocityRaw.magnitude);
        breakForce = 0.5f * rb.mass * speed * speed;
        impactForce = rb.mass * collision.relativeVelocity.magnitude;
    }
}

// A cart: its zone keeps the list of what lies in it.
public class PhysGrabCart : MonoBehaviour
{
    private List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    internal List<PhysGrabObject> Items { get { return itemsInCart; } }
}

// The inside of a cart: every object with a collider in its trigger box is in the cart.
public class PhysGrabInCart : MonoBehaviour
{
    public PhysGrabCart cart;

    private void Update()
    {
        if (cart == null) return;
        var items = cart.Items;
        foreach (var o in items) SetInCart(o, false);
        items.Clear();
        var zone = GetComponent<BoxCollider>();
        if (zone == null) return;
        var own = cart.GetComponent<PhysGrabObject>();
        var b = zone.bounds;
        foreach (var c in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
        {
            var o = c.GetComponentInParent<PhysGrabObject>();
            if (o == null || o == own || items.Contains(o)) continue;
            items.Add(o);
            SetInCart(o, true);
        }
    }

    private static void SetInCart(PhysGrabObject o, bool on)
    {
        var d = o != null ? o.GetComponent<PhysGrabObjectImpactDetector>() : null;
        if (d != null) d.inCart = on;
    }
}

/// <summary>
/// Empty in this stub: the game's ValuableObject holds a valuable's own data and logic, and none of
/// it is here, so only finding the component works.
/// </summary>
public class ValuableObject : MonoBehaviour { }

/// <summary>
/// Empty in this stub: the game's ItemAttributes holds an item's own details, and none of them are
/// here.
/// </summary>
public class ItemAttributes : MonoBehaviour { }

// A hurt zone: while enabled it hurts the players and enemies its collider overlaps, once per victim per
// cooldown.
public class HurtCollider : MonoBehaviour
{
    public int playerDamage;
    public float playerDamageCooldown = 0.25f;
    public bool enemyLogic;
    public int enemyDamage;
    public bool enemyKill;
    public float enemyDamageCooldown = 0.25f;
    private readonly Dictionary<UnityEngine.Object, float> nextHit = new Dictionary<UnityEngine.Object, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { nextHit.Clear(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }

    private void Update()
    {
        var zone = GetComponent<Collider>();
        if (zone == null || !zone.enabled) return;
        Collider[] found;
        if (zone is SphereCollider s)
        {
            var sc = transform.lossyScale;
            found = Physics.OverlapSphere(transform.TransformPoint(s.center), s.radius * Mathf.Max(Mathf.Abs(sc.x), Mathf.Abs(sc.y), Mathf.Abs(sc.z)), -1, QueryTriggerInteraction.Ignore);
        }
        else found = Physics.OverlapBox(zone.bounds.center, zone.bounds.extents, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
        Vector3 centre = zone.bounds.center;
        foreach (var c in found)
        {
            if (c == null || c.transform.IsChildOf(transform)) continue;
            var player = c.GetComponentInParent<PlayerAvatar>();
            if (player != null && playerDamage > 0 && player.playerHealth != null && Ready(player, playerDamageCooldown))
                player.playerHealth.Hurt(playerDamage, false);
            var body = c.GetComponentInParent<EnemyRigidbody>();
            if (body == null || body.enemy == null || !enemyLogic || (enemyDamage <= 0 && !enemyKill)) continue;
            var health = body.enemy.GetComponent<EnemyHealth>() ?? body.enemy.GetComponentInChildren<EnemyHealth>();
            if (health == null || !Ready(health, enemyDamageCooldown)) continue;
            Vector3 dir = body.transform.position - centre;
            health.Hurt(enemyKill ? 9999 : enemyDamage, dir.sqrMagnitude > 1e-6f ? dir.normalized : transform.forward);
        }
    }

    // A cooldown of zero or less hits a victim once while the zone stays enabled.
    private bool Ready(UnityEngine.Object victim, float cooldown)
    {
        if (nextHit.TryGetValue(victim, out float at) && Time.time < at) return false;
        nextHit[victim] = cooldown > 0f ? Time.time + cooldown : float.MaxValue;
        return true;
    }
}
