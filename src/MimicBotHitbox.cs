/*
 * Gives the mimic semibot a host-side hitbox: a kinematic capsule moved to the model each frame,
 * whose hits go to the bot's TakeHit. Damage arrives by two paths. Harmony postfixes on
 * HurtCollider OnEnable/OnDisable keep a set of live hurt colliders, and each hitbox's LateUpdate
 * calls Scan to test them against its capsule. A postfix on the impact detector's OnCollisionStay
 * reads its private fields by reflection to turn thrown-object impacts into damage. Hitboxes must
 * come from Create so that they join the shared All registry, which OnDestroy keeps current.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxreVia
{
    // One capsule child on its own kinematic rigidbody, placed along with the
    // semibot's model every frame. Host-side: whatever hits it is forwarded to the
    // semibot's own health.
    internal class MimicBotHitbox : MonoBehaviour
    {
        /// <summary>
        /// The impact patch searches this registry to find which hitbox was struck, and HurtEnabled
        /// walks it to reset cooldowns.
        /// </summary>
        internal static readonly List<MimicBotHitbox> All = new List<MimicBotHitbox>();

        internal MimicSemibot Bot;
        internal CapsuleCollider Capsule;
        private Rigidbody rb;
        /// <summary>
        /// Maps each hurt collider to the time before which it cannot hit this hitbox again.
        /// float.MaxValue blocks the collider until HurtEnabled removes its entry.
        /// </summary>
        internal readonly Dictionary<HurtCollider, float> NextHit = new Dictionary<HurtCollider, float>();

        /// <summary>
        /// Height is clamped to at least 1.2 and the capsule is lifted by half its height so its
        /// base sits at the object's origin. For example, height 0.8 gives a 1.2 capsule centred at
        /// y 0.6.
        /// </summary>
        internal static MimicBotHitbox Create(MimicSemibot bot, float height)
        {
            var go = new GameObject("Alter Mimic Semibot Hitbox");
            // Touches queries layer mask 1, which matches only layer 0, so changing this layer
            // hides the hitbox from the hurt-collider scan.
            go.layer = 0; // Default
            var hb = go.AddComponent<MimicBotHitbox>();
            hb.Bot = bot;
            hb.rb = go.AddComponent<Rigidbody>();
            // Kinematic, so Place moves the body and physics never pushes it.
            hb.rb.isKinematic = true;
            hb.rb.useGravity = false;
            hb.rb.interpolation = RigidbodyInterpolation.Interpolate;
            hb.Capsule = go.AddComponent<CapsuleCollider>();
            hb.Capsule.direction = 1; // y
            hb.Capsule.radius = 0.35f;
            hb.Capsule.height = Mathf.Max(1.2f, height);
            hb.Capsule.center = new Vector3(0f, hb.Capsule.height * 0.5f, 0f);
            All.Add(hb);
            return hb;
        }

        internal void Place(Vector3 at, bool tumbling, float height)
        {
            if (Capsule == null) return;
            // Tumbling uses a shorter, wider capsule centred on the origin. Standing never equals
            // 0.9 because of the 1.2 floor, so a pose change always trips the height check and
            // swaps the radius too.
            float wanted = tumbling ? 0.9f : Mathf.Max(1.2f, height);
            if (!Mathf.Approximately(Capsule.height, wanted))
            {
                Capsule.height = wanted;
                Capsule.radius = tumbling ? 0.45f : 0.35f;
            }
            Capsule.center = tumbling ? Vector3.zero : new Vector3(0f, wanted * 0.5f, 0f);
            // Both the rigidbody and the transform are set so that the two agree on the new spot.
            rb.position = at;
            transform.position = at;
        }

        /// <summary>
        /// A null collider never counts as owned.
        /// </summary>
        internal bool Owns(Collider c) => c != null && c == Capsule;

        internal Vector3 ClosestPoint(Vector3 p)
            => Capsule != null ? Capsule.ClosestPoint(p) : transform.position;

        /// <summary>
        /// Without a capsule, a one-unit box at the transform stands in so that callers still get
        /// bounds.
        /// </summary>
        internal Bounds WorldBounds => Capsule != null ? Capsule.bounds
            : new Bounds(transform.position, Vector3.one);

        private void TargetDummyHit(float[] data)
        {
            // data[0] is the damage, rounded. Example: [12.6] gives 13 with a zero direction,
            // because a direction needs all of data[1..3].
            if (data == null || data.Length < 1 || !R.IsHost || Bot == null) return;
            Vector3 dir = data.Length >= 4 ? new Vector3(data[1], data[2], data[3]) : Vector3.zero;
            Bot.TakeHit(Mathf.RoundToInt(data[0]), dir, "a modded projectile");
        }

        private void LateUpdate()
        {
            // Only the host scans, matching the host-only damage in TakeHit callers here.
            if (R.IsHost && Bot != null) MimicHitWatch.Scan(this);
        }

        private void OnDestroy() { All.Remove(this); }
    }

    // Active HurtColliders are tracked through their OnEnable/OnDisable, and any
    // overlap with the body is forwarded to the semibot's own health. A cooldown per
    // hurt collider keeps a lingering one from hitting every frame.
    [HarmonyPatch]
    internal static class MimicHitWatch
    {
        private static readonly HashSet<HurtCollider> active = new HashSet<HurtCollider>();
        /// <summary>
        /// Scan iterates this copy so that it can remove destroyed entries from active mid-loop.
        /// </summary>
        private static readonly List<HurtCollider> scratch = new List<HurtCollider>();
        /// <summary>
        /// Shared, fixed buffer for the non-alloc overlap queries; hits past 64 are dropped.
        /// </summary>
        private static readonly Collider[] overlap = new Collider[64];
        /// <summary>
        /// -1 means the active set has never been filled from the scene.
        /// </summary>
        private static int primedFrame = -1;

        [HarmonyPostfix, HarmonyPatch(typeof(HurtCollider), "OnEnable")]
        private static void HurtEnabled(HurtCollider __instance)
        {
            active.Add(__instance);
            // A re-enabled hurt collider starts fresh on every hitbox, so a permanent MaxValue
            // block ends here.
            foreach (var hb in MimicBotHitbox.All) hb.NextHit.Remove(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(HurtCollider), "OnDisable")]
        private static void HurtDisabled(HurtCollider __instance) { active.Remove(__instance); }

        internal static void Scan(MimicBotHitbox hb)
        {
            // Fills the set from a full scene search on the first scan, and again when it has been
            // empty for over 600 frames since the last fill.
            if (primedFrame < 0 || (active.Count == 0 && Time.frameCount - primedFrame > 600))
            {
                foreach (var hurt in Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None))
                    if (hurt.isActiveAndEnabled) active.Add(hurt);
                primedFrame = Time.frameCount;
            }
            if (active.Count == 0) return;
            var bounds = hb.WorldBounds;
            // Expand grows the size, so each side moves out by 0.25.
            bounds.Expand(0.5f);
            scratch.Clear();
            scratch.AddRange(active);
            foreach (HurtCollider h in scratch)
            {
                // Destroyed Unity objects compare equal to null, so stale entries are dropped
                // here.
                if (h == null) { active.Remove(h); continue; }
                if (!h.isActiveAndEnabled || !h.enemyLogic) continue;
                // Only colliders that damage enemies, by a positive amount or by kill, are
                // considered.
                if (h.enemyDamage <= 0 && !h.enemyKill) continue;
                if (hb.NextHit.TryGetValue(h, out float until) && Time.time < until) continue;
                var zone = h.GetComponent<Collider>();
                if (zone == null) continue;
                // The cheap bounds test rejects most colliders before the physics query in
                // Touches.
                if (!ShapeBounds(zone).Intersects(bounds)) continue;
                if (!Touches(zone, hb)) continue;
                // Caps the map's growth by wiping it; cooldowns restart after a clear.
                if (hb.NextHit.Count > 512) hb.NextHit.Clear();
                // Example: a cooldown of 0.5 at time 10 allows the next hit at 10.5, while 0 means
                // one hit until the collider is re-enabled.
                hb.NextHit[h] = h.enemyDamageCooldown > 0f ? Time.time + h.enemyDamageCooldown : float.MaxValue;
                Vector3 fromPoint = ShapeBounds(zone).center;
                // Points from the zone's centre toward the capsule. When the centre sits on the
                // capsule this is near zero, so the collider's forward is used instead.
                Vector3 dir = hb.ClosestPoint(fromPoint) - fromPoint;
                if (dir.sqrMagnitude < 0.0001f) dir = h.transform.forward;
                // A kill collider sends 9999 rather than its damage value.
                int amount = h.enemyKill ? 9999 : h.enemyDamage;
                hb.Bot?.TakeHit(amount, dir.normalized, "'" + h.name + "'");
            }
        }

        // Generous world-space bounds for the collider's shape; other shapes use
        // the collider's own bounds.
        private static Bounds ShapeBounds(Collider zone)
        {
            // Each shape gets a cube wide enough to hold it at any rotation. Example: a box of
            // size (2,1,2) at scale 1 has a diagonal of 3, giving a cube with side 3.
            Transform t = zone.transform;
            Vector3 s = t.lossyScale;
            float sr = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            switch (zone)
            {
                case BoxCollider bc: return new Bounds(t.TransformPoint(bc.center), Vector3.one * (bc.size.magnitude * sr));
                case SphereCollider sc: return new Bounds(t.TransformPoint(sc.center), Vector3.one * (sc.radius * 2f * sr));
                case CapsuleCollider cc: return new Bounds(t.TransformPoint(cc.center), Vector3.one * (Mathf.Max(cc.height, cc.radius * 2f) * sr));
                default: return zone.bounds;
            }
        }

        /// <summary>
        /// Returns true when a physics query over the zone's shape reports this hitbox's capsule.
        /// Boxes use an oriented box, spheres use the largest scale axis, and capsules and other
        /// shapes fall back to the axis-aligned world bounds.
        /// </summary>
        private static bool Touches(Collider zone, MimicBotHitbox hb)
        {
            Transform t = zone.transform;
            int count;
            switch (zone)
            {
                case BoxCollider bc:
                    Vector3 half = Vector3.Scale(bc.size, t.lossyScale) * 0.5f;
                    // Absolute values keep the half extents positive under negative scale.
                    half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
                    count = Physics.OverlapBoxNonAlloc(t.TransformPoint(bc.center), half, overlap, t.rotation,
                        1, QueryTriggerInteraction.Ignore);
                    break;
                case SphereCollider sc:
                    Vector3 s = t.lossyScale;
                    float r = sc.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                    count = Physics.OverlapSphereNonAlloc(t.TransformPoint(sc.center), r, overlap,
                        1, QueryTriggerInteraction.Ignore);
                    break;
                default:
                    Bounds wb = zone.bounds;
                    count = Physics.OverlapBoxNonAlloc(wb.center, wb.extents, overlap,
                        Quaternion.identity, 1, QueryTriggerInteraction.Ignore);
                    break;
            }
            // Only the hitbox passed in counts; other bodies in the buffer are ignored.
            for (int i = 0; i < count; i++) if (hb.Owns(overlap[i])) return true;
            return false;
        }

        // Reads a float field, 0 when the field is missing.
        private static float ReadFloat(FieldInfo f, object o) { return f == null ? 0f : (float)f.GetValue(o); }

        // Thrown objects that strike the hitbox hard enough damage the semibot.
        private static readonly FieldInfo RbField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "rb");
        /// <summary>
        /// Any field not found stays null; ReadFloat then yields 0 and the other reads are guarded
        /// inline.
        /// </summary>
        private static readonly FieldInfo BreakForceField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "breakForce");
        private static readonly FieldInfo Level1Field = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "impactLevel1");
        private static readonly FieldInfo Level2Field = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "impactLevel2");
        private static readonly FieldInfo Level3Field = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "impactLevel3");
        private static readonly FieldInfo VelocityField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "previousPreviousVelocityRaw");
        private static readonly FieldInfo ImpactForceField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "impactForce");
        private static readonly FieldInfo IndestructibleField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "isIndestructible");
        private static readonly FieldInfo InCartField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "inCart");
        /// <summary>
        /// Per-object hit cooldown for thrown impacts, shared by all hitboxes.
        /// </summary>
        private static readonly Dictionary<PhysGrabObjectImpactDetector, float> impactCooldown
            = new Dictionary<PhysGrabObjectImpactDetector, float>();

        [HarmonyPostfix, HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
        private static void ObjectImpact(PhysGrabObjectImpactDetector __instance, Collision collision)
        {
            try
            {
                // Any exception, such as a cast on an unexpected field type, is logged at debug
                // level and the impact is ignored.
                if (MimicBotHitbox.All.Count == 0 || collision == null || !R.IsHost) return;
                MimicBotHitbox hit = null;
                foreach (var hb in MimicBotHitbox.All)
                    if (hb.Owns(collision.collider)) { hit = hb; break; }
                if (hit == null || hit.Bot == null) return;
                // Objects the bot is holding, objects in a cart, objects marked indestructible or
                // destroy-disabled, and anything under ItemAttributes never hurt it.
                if (hit.Bot.IsHolding(__instance)) return;
                if (InCartField != null && (bool)InCartField.GetValue(__instance)) return;
                if (__instance.destroyDisable || (IndestructibleField != null && (bool)IndestructibleField.GetValue(__instance)))
                    return;
                if (__instance.GetComponentInParent<ItemAttributes>() != null) return;
                if (impactCooldown.TryGetValue(__instance, out float until) && Time.time < until) return;
                Vector3 vel = VelocityField != null ? (Vector3)VelocityField.GetValue(__instance) : Vector3.zero;
                // The object must be moving faster than 2 units per second.
                if (vel.magnitude <= 2f) return;
                var body = RbField?.GetValue(__instance) as Rigidbody;
                float m = body != null ? body.mass : 1f;
                float kinetic = ReadFloat(BreakForceField, __instance);
                float denom = Mathf.Max(m, 1f);
                // breakForce is compared with each threshold times max(mass, 1). Example: mass 2,
                // breakForce 50, level-2 threshold 20 gives 40 and level-3 threshold 30 gives 60,
                // so the result is level 2.
                int level = kinetic > ReadFloat(Level3Field, __instance) * denom ? 3
                    : kinetic > ReadFloat(Level2Field, __instance) * denom ? 2
                    : kinetic > ReadFloat(Level1Field, __instance) * denom ? 1 : 0;
                // A level-0 impact still goes through when impactForce exceeds 20, and then deals
                // the minimum of 1.
                if (level == 0 && ReadFloat(ImpactForceField, __instance) <= 20f) return;
                // Example: level 2 and mass 2 give 10*2*2*0.5 = 20 damage.
                int amount = Mathf.Max(1, Mathf.RoundToInt(10f * level * m * 0.5f));
                impactCooldown[__instance] = Time.time + 0.5f;
                // Same growth cap as NextHit: clearing the map resets every object's cooldown.
                if (impactCooldown.Count > 256) impactCooldown.Clear();
                hit.Bot.TakeHit(amount, vel.normalized, "a thrown " + __instance.name);
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Alter Mimic: impact check failed: " + e.Message); }
        }
    }
}
