using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Photon.Pun;

namespace IxreVia
{
    /// <summary>
    /// A player-shaped constellation: a dummy PlayerAvatar with disabled stand-ins, a copy of the player's
    /// avatar visuals, a tumble ball, the game's PlayerEyes (talkers without voice chat let go of),
    /// the grabber's own hold fields (grab point + puller + beam) and the player's flashlight.
    ///
    /// The copy is fixed up to the body in LateUpdate.
    /// </summary>
    class SemibotRig : MonoBehaviour
    {
        /// <summary>
        /// Registry of built rigs: Build adds a rig once its visuals and materials are set up, and
        /// OnDestroy removes it, including when Create destroys a rig whose later build steps
        /// threw.
        /// </summary>
        internal static readonly List<SemibotRig> All = new List<SemibotRig>();

        /// <summary>
        /// World position of the body's base, written by the controls and by EndTumble; Push places
        /// the rig, the eye and the puppet's client position from it, and CanGrab and FindGrabbable
        /// measure reach from it.
        /// </summary>
        internal Vector3 Feet;
        /// <summary>
        /// Look angles in degrees; the eye's rotation is Euler(LookPitch, LookYaw, 0), so under
        /// Unity's convention a positive pitch tilts the view down.
        /// </summary>
        internal float LookYaw, LookPitch;
        /// <summary>
        /// Fed to the puppet's rbVelocity fields while walking; while tumbling Push uses the ball's
        /// velocity instead.
        /// </summary>
        internal Vector3 Velocity;
        /// <summary>
        /// Push reports isMoving only when Moving is set and the horizontal speed is above 0.1 m/s
        /// (squared 0.01), and isSprinting only with both Sprinting and Moving; both are reported
        /// false while tumbling.
        /// </summary>
        internal bool Moving, Sprinting;
        /// <summary>
        /// Push reports the puppet as grounded whenever tumbling, whatever this holds.
        /// </summary>
        internal bool Grounded = true;
        /// <summary>
        /// Stick strength handed to the puppet's InputAnalogAmount, raised to at least 0.1 there.
        /// </summary>
        internal float Analog = 1f;
        /// <summary>
        /// Fallback eye height; Build replaces it with the player's measured vision height, clamped
        /// to 0.8–2 m.
        /// </summary>
        float eyeHeight = 1.45f;

        /// The body's facing (the same angle as LookYaw).
        internal float Yaw { get { return LookYaw; } set { LookYaw = value; } }

        // ---- the copy: a PlayerAvatar-shaped puppet + the game's visuals and grab beam ----
        internal PlayerAvatarVisuals Visuals { get; private set; }
        /// <summary>
        /// Cached animator of the copied visuals; the getter fetches it on first use and fetches
        /// again whenever the cache is null or destroyed, returning null while there are no
        /// visuals.
        /// </summary>
        Animator anim;
        Animator Anim {
            get { return anim != null ? anim : (anim = Visuals != null ? Visuals.GetComponent<Animator>() : null); }
        }
        internal Animator BodyAnimator { get { return Anim; } }
        /// <summary>
        /// The copy's right arm, found anywhere under the copied visuals; its grab pose override is
        /// cleared on release and its orb starts the beam.
        /// </summary>
        internal PlayerAvatarRightArm RightArm { get; private set; }
        internal PlayerAvatar Source { get; private set; }                  // the player the body stands in for
        GameObject holder;                       // disabled stand-ins: PlayerAvatar, tumble, grabber, camera
        GameObject visualsRoot;                  // the copy's visuals, lifted out of the holder
        /// <summary>
        /// The dummy PlayerAvatar on the inactive holder; the copied scripts' PlayerAvatar fields
        /// point at it, and Push rewrites its private client fields every frame.
        /// </summary>
        PlayerAvatar puppet;
        PlayerTumble tumble;
        PhysGrabObject tumblePgo;
        PhysGrabber grabber;
        PhysGrabBeam beamFake;
        internal PlayerAvatar Puppet { get { return puppet; } }
        /// <summary>
        /// Set by StartTumble and cleared by EndTumble; it covers both the curl (launchAt still
        /// set) and the roll after launch.
        /// </summary>
        bool tumbling;
        internal bool Tumbling { get { return tumbling; } }
        /// <summary>
        /// The ball's rigidbody; its GameObject is active only from StartTumble to EndTumble and
        /// has no parent, so OnDestroy destroys it explicitly.
        /// </summary>
        Rigidbody tumbleRb;
        internal Rigidbody TumbleBody { get { return tumbleRb; } }
        internal Collider TumbleCollider { get { return tumbleRb != null ? tumbleRb.GetComponent<Collider>() : null; } }
        Transform eye, grabPoint, pullerPoint, tumbleFollow, camT;
        internal Transform Eye { get { return eye; } }
        internal float EyeHeight { get { return eyeHeight; } }
        LineRenderer beam;
        Material beamMat;
        readonly List<Material> ownMaterials = new List<Material>(); // the copy's own materials (never the players'; Destroy() them)
        /// <summary>
        /// Taken from the source player in Build; any of them may be null, which PlaySound skips.
        /// </summary>
        Sound jumpSound, landSound, tumbleStartSound, tumbleStopSound;
        /// The game's look-at-nearby-players head turn, run on the copy.
        internal PlayerEyes Eyes { get; private set; }
        /// <summary>
        /// One-shot flags: PlayerEyes.Start is invoked once, and the missing-voice-chat warning is
        /// logged once per rig.
        /// </summary>
        bool eyesStarted, talkerWarned;
        /// <summary>
        /// Counts exceptions from the invoked PlayerEyes methods; it keeps counting after logging
        /// stops.
        /// </summary>
        int eyesErrors;
        /// <summary>
        /// Reflection handles resolved once per type load; each is null when the game lacks that
        /// member, and every use below checks for null before calling through it.
        /// </summary>
        static readonly FieldInfo TumbleFollowLerp = AccessTools.Field(typeof(PlayerAvatarVisuals), "visualTumbleFollowLerp");
        static readonly MethodInfo EyesStart = AccessTools.Method(typeof(PlayerEyes), "Start");
        static readonly MethodInfo EyesUpdate = AccessTools.Method(typeof(PlayerEyes), "Update");
        static readonly FieldInfo EyesTalker = AccessTools.Field(typeof(PlayerEyes), "currentTalker");
        static readonly FieldInfo VoiceChatField = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        static readonly FieldInfo GrabberOverrideTimer = AccessTools.Field(typeof(PlayerAvatarRightArm), "grabberPoseOverrideTimer");
        static readonly FieldInfo ArmPoseNew = AccessTools.Field(typeof(PlayerAvatarRightArm), "poseNew");
        /// The copy's flashlight: the one in the copied visuals, or, when they have none, a copy of the player's.
        internal FlashlightController Flashlight { get; private set; }
        /// <summary>
        /// Animator state hash of a settled idle pose, 0 until LateUpdate records one; it is only
        /// compared against in the jump log.
        /// </summary>
        int idleHash;
        /// <summary>
        /// Time Build finished; idle capture waits 0.5 s past it so the animator has settled.
        /// </summary>
        float builtAt;
        /// How long the body curls up before the ball is launched: at least CurlMin, at most CurlMax.
        const float CurlMin = 0.25f;
        const float CurlMax = 0.9f;
        /// <summary>
        /// Time the current curl began, -1 before the first tumble; CurledUp and the launch log
        /// measure from it.
        /// </summary>
        float curlStart = -1f;
        /// <summary>
        /// Animator state at the start of the curl; CurledUp treats leaving this state as reaching
        /// the curled pose.
        /// </summary>
        int curlFromState;
        /// <summary>
        /// Held from StartTumble until FixedUpdate hands them to the ball at launch.
        /// </summary>
        Vector3 launchVelocity, launchSpin;

        // ---- the controls' interface ---------------------------------------------------------
        internal void Jump() { JumpPending = true; jumpAt = Time.time; jumpLogAt = Time.time + 0.15f; }
        internal bool JumpPending { get; private set; }
        /// <summary>
        /// Each timer holds -1 when nothing is scheduled; a positive launchAt also marks the curl
        /// phase for Curling and FixedUpdate.
        /// </summary>
        float jumpAt = -1f, launchAt = -1f, jumpLogAt = -1f, armLogAt = -1f;
        /// <summary>
        /// Plays the landing sound at the feet and passes the eye position to the game's soft eye
        /// override with the rig's GameObject as its source; anything it throws is swallowed.
        /// </summary>
        internal void Land() { PlaySound(landSound, Feet); try { SemiFunc.PlayerEyesOverrideSoft(eye.position, 2f, gameObject, 5f); } catch { } }

        // The game's PlayerEyes, run on the copy: each frame it looks at the nearest visible
        // player. A talker without voice chat is let go of.
        void DriveEyes()
        {
            // Nothing to drive when the copy has no PlayerEyes or the game lacks its Update.
            if (Eyes == null || EyesUpdate == null) return;
            try
            {
                if (!eyesStarted)
                {
                    // Set before Start is invoked, so a Start that throws is not retried every
                    // frame.
                    eyesStarted = true;
                    // Started once by hand, with no talker.
                    EyesTalker?.SetValue(Eyes, null);
                    // Invoked by hand because Build disables the component before the copy goes
                    // live, and Unity does not call Start on a disabled component.
                    EyesStart?.Invoke(Eyes, null);
                }
                // A talker without voice chat is let go of before the game's Update runs.
                if (EyesTalker?.GetValue(Eyes) is PlayerAvatar talker && talker != null
                    && !(VoiceChatField?.GetValue(talker) is UnityEngine.Object vc && vc != null))
                {
                    if (!talkerWarned)
                    {
                        talkerWarned = true;
                        Plugin.Log.LogWarning("Semibot: its eyes' talker '" + talker.name + "' (" + R.Name(talker) + ") has no voice chat; let go.");
                    }
                    // Cleared on every frame such a talker is found; only the first occurrence is
                    // logged.
                    EyesTalker.SetValue(Eyes, null);
                }
                // A talker that Update picks this frame is checked at the start of the next call.
                // Exceptions thrown inside Start or Update arrive wrapped in
                // TargetInvocationException: errors one to three are logged with the player list,
                // the fourth logs a final notice, and from the fifth on they are only counted.
                EyesUpdate.Invoke(Eyes, null);
            }
            catch (TargetInvocationException e)
            {
                // Logged a few times, then once more to say it keeps failing.
                if (eyesErrors++ < 3)
                    Plugin.Log.LogWarning("Semibot: the game's PlayerEyes failed on the copy (" + eyesErrors + "): " + e.InnerException + "\n  players: " + PlayersInfo());
                else if (eyesErrors == 4)
                    Plugin.Log.LogWarning("Semibot: PlayerEyes keeps failing on the copy; not logging it again.");
            }
        }

        /// How many times the game's PlayerEyes threw on the copy so far.
        internal int EyesErrors { get { return eyesErrors; } }
        /// <summary>
        /// Diagnostic line for the eyes error log: one entry per player-list slot with its object
        /// name, its display name and whether its private voiceChat field holds a live object.
        /// </summary>
        static string PlayersInfo()
        {
            if (GameDirector.instance == null) return "no GameDirector";
            var parts = new List<string>();
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (p == null) { parts.Add("(null)"); continue; }
                var v = VoiceChatField?.GetValue(p);
                parts.Add("'" + p.name + "' " + R.Name(p) + " voice " + (v is UnityEngine.Object o && o != null ? "yes" : "NO"));
            }
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Reads a bool parameter for the logs, answering "-" when the animator has no parameter of
        /// that name instead of calling GetBool on it.
        /// </summary>
        static string Bool(Animator a, string name)
        {
            foreach (var ap in a.parameters) if (ap.name == name) return a.GetBool(name) ? "on" : "off";
            return "-";
        }
        /// <summary>
        /// Plays a sound at a point; a null sound is skipped and a failing Play is logged and
        /// swallowed, so a bad sound never stops the frame.
        /// </summary>
        static void PlaySound(Sound s, Vector3 at)
        {
            if (s == null) return;
            try { s.Play(at, 1f, 1f, 1f, 1f); } catch (Exception e) { Plugin.Log.LogWarning("Semibot: a sound failed: " + e.Message); }
        }

        // ---- the tumble ball -----------------------------------------------------------------
        /// Hold the ball still while the animator tweens to the curled pose; then launch.
        internal void StartTumble(Vector3 velocity, Vector3 spin)
        {
            // Does nothing before Build has made the ball.
            if (tumbleRb == null) return;
            tumbleRb.gameObject.SetActive(true);
            tumbleRb.isKinematic = true;                    // the ball holds still while its visual bends
            // 0.4 m up equals the sphere's radius, so the ball's bottom rests at the feet.
            tumbleRb.position = Feet + Vector3.up * 0.4f;
            tumbleRb.rotation = Quaternion.Euler(0f, Yaw, 0f);
            // The transform is set as well as the rigidbody, so the kinematic ball sits in place
            // this frame rather than after the next physics step.
            tumbleRb.transform.SetPositionAndRotation(tumbleRb.position, tumbleRb.rotation);
            launchVelocity = velocity; launchSpin = spin;
            curlStart = Time.time;
            // FixedUpdate won't launch before CurlMin even if the animator reaches the curl
            // sooner.
            launchAt = Time.time + CurlMin;
            var a = Anim;
            // With no animator the hash is 0; CurledUp then answers true at once.
            curlFromState = a != null ? a.GetCurrentAnimatorStateInfo(0).fullPathHash : 0;
            tumbling = true;
            if (Visuals != null && TumbleFollowLerp != null) TumbleFollowLerp.SetValue(Visuals, 1f);  // the visual follows the ball at once
            PlaySound(tumbleStartSound, Feet);
        }

        /// The animator reached the ball's pose (or gave up waiting for it).
        bool CurledUp()
        {
            // Gives up waiting after CurlMax. For example, if the animator never changes state the
            // ball launches 0.9 s in; if it changes state at 0.1 s, the launch waits for the first
            // physics tick after 0.25 s.
            if (Time.time - curlStart >= CurlMax) return true;
            var a = Anim;
            if (a == null) return true;
            // A blend in progress counts as not yet curled, even when it is leaving the starting
            // state.
            if (a.IsInTransition(0)) return false;
            return a.GetCurrentAnimatorStateInfo(0).fullPathHash != curlFromState;
        }

        /// <summary>
        /// True from StartTumble until the launch; false while rolling and when not tumbling.
        /// </summary>
        internal bool Curling { get { return tumbling && launchAt > 0f; } }

        internal void EndTumble()
        {
            // A no-op when not tumbling. Ending during the curl clears launchAt, so the stored
            // launch is dropped and the ball never gets its velocity.
            if (!tumbling) return;
            tumbling = false;
            launchAt = -1f;
            tumbleRb.isKinematic = false;
            PlaySound(tumbleStopSound, tumbleRb.position);
            // The body goes back to where the ball was, snapped to the navmesh or the ground below.
            var at = tumbleRb.position;
            // Snaps to the navmesh within 2 m; failing that, to vision-blocking ground up to 3 m
            // below; failing both, the ball's own position is kept.
            if (NavMesh.SamplePosition(at, out var nav, 2f, NavMesh.AllAreas)) at = nav.position;
            else if (Physics.Raycast(at, Vector3.down, out var hit, 3f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)) at = hit.point;
            Feet = at;
            var v = tumbleRb.linearVelocity; v.y = 0f;
            // Turns the body to face the roll only above 0.2 m/s horizontal speed (squared 0.04);
            // slower, the previous yaw stays.
            if (v.sqrMagnitude > 0.04f) Yaw = Quaternion.LookRotation(v).eulerAngles.y;
            tumbleRb.gameObject.SetActive(false);           // back to the body
        }

        // ---- grabbing: the game's own hold protocol, the avatar's eye as the aim --------------
        internal const float GrabReach = 1f;

        /// <summary>
        /// Returns the valuable whose nearest collider point is closest to the body, among those
        /// CanGrab accepts, or null when none qualify; it searches the whole scene on each call.
        /// </summary>
        internal PhysGrabObject FindGrabbable()
        {
            PhysGrabObject best = null;
            var bestDist = float.MaxValue;
            foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (v == null || !v.gameObject.activeInHierarchy) continue;
                var obj = v.GetComponent<PhysGrabObject>();
                if (obj == null) continue;
                // Cheap pre-filter: pivots more than 5 m from the feet (squared 25) are skipped
                // before the collider work in CanGrab.
                if ((v.transform.position - Feet).sqrMagnitude > 25f) continue;
                if (!CanGrab(obj, out var d)) continue;
                if (d < bestDist) { bestDist = d; best = obj; }
            }
            return best;
        }

        /// Whether the item is within reach of the body (feet to eye) and in sight from the eye;
        /// distance is the closest gap found.
        internal bool CanGrab(PhysGrabObject obj, out float distance)
        {
            // Stays at float.MaxValue when the object has no enabled solid collider, which fails
            // the reach test below.
            distance = float.MaxValue;
            if (obj == null) return false;
            var eyePos = Feet + Vector3.up * eyeHeight;
            var best = obj.transform.position;
            foreach (var c in obj.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                // Two-step nearest gap: the point on the feet-to-eye segment nearest the
                // collider's bounds centre, then the collider's surface point nearest that, then
                // that point's distance back to the segment.
                var p0 = ClosestOnSegment(Feet, Feet + Vector3.up * eyeHeight, c.bounds.center);
                var p = c.ClosestPoint(p0);
                // For example, with feet at the origin, eye height 1.45 and a box whose near face
                // is at x = 0.6 around y = 1, the segment point is (0,1,0), the surface point
                // (0.6,1,0) and the gap 0.6 m, within the 1 m reach.
                var d = Vector3.Distance(p, ClosestOnSegment(Feet, Feet + Vector3.up * eyeHeight, p));
                if (d < distance) { distance = d; best = p; }
            }
            if (distance > GrabReach) return false;
            var from = Feet + Vector3.up * eyeHeight;
            var to = best - from;
            var len = to.magnitude;
            // A target within 5 cm of the eye needs no sight check.
            if (len < 0.05f) return true;
            // The ray stops 2 cm short of the target point; hits on the item itself, on the ball
            // and on any player avatar are ignored, and any other vision-blocking hit refuses the
            // grab.
            foreach (var hit in Physics.RaycastAll(from, to / len, len - 0.02f, SemiFunc.LayerMaskGetVisionObstruct(),
                                                   QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.transform.IsChildOf(obj.transform)) continue;
                if (tumbleRb != null && hit.collider.transform.IsChildOf(tumbleRb.transform)) continue;
                if (hit.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clamps the projection of p onto a–b to the segment; the 1e-6 floor keeps a zero-length
        /// segment from dividing by zero, giving t = 0 and returning a.
        /// </summary>
        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            var t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return a + ab * t;
        }

        PhysGrabObject held;
        internal PhysGrabObject Held { get { return held; } }
        /// <summary>
        /// True while either a physics object or a plain transform is held; Push only moves the
        /// grab and puller points while this holds.
        /// </summary>
        internal bool BeamOn { get { return held != null || prop != null; } }
        /// <summary>
        /// Distance ahead of the eye at which the puller rides; set by each Grab and by HoldProp
        /// when it takes a transform.
        /// </summary>
        float holdDistance = 1.5f;
        Transform prop;                                        // a held transform (no physics object)
        internal Transform Prop { get { return prop; } }

        /// Pick a physics object up (null lets go), through the grabber's own hold fields.
        internal bool Grab(PhysGrabObject obj, float holdDistance, bool force = false)
        {
            // This runs before the reach check, so even a refused grab drops a held transform.
            if (obj != null && prop != null) HoldProp(null, 0f);   // one hand's worth
            // Releases (null) and forced grabs skip the reach and sight test.
            if (obj != null && !force && !CanGrab(obj, out float d))
            {
                // A gap beyond the reach is reported as too far, otherwise as out of sight; an
                // object with no usable collider reports float.MaxValue as its distance.
                R.Info("Semibot: won't grab " + obj.name + ": " + (d > GrabReach ? d.ToString("0.##") + " m away (reach " + GrabReach + " m)" : "not in sight") + ".");
                return false;
            }
            // A real release only when something was held; Grab(null) with nothing held just
            // clears the grabber fields.
            bool releasing = obj == null && held != null;
            // On the host the released object gets OverrideIndestructible(1f), longer than the 0.3
            // FixedUpdate renews each tick while holding; failures are swallowed.
            if (releasing && R.IsHost)
                try { held.OverrideIndestructible(1f); } catch { }
            held = obj;
            Set(grabber, "physGrabBeamActive", obj != null);
            Set(grabber, "grabbedPhysGrabObject", obj);
            grabber.grabbedObjectTransform = obj != null ? obj.transform : null;
            Set(grabber, "pullerDistance", holdDistance);
            this.holdDistance = holdDistance;
            if (beam != null) beam.enabled = obj != null;
            // A new grab, or a release with nothing held, ends here; only a real release resets
            // the arm and animator.
            if (!releasing) return true;
            // Let go like a player: the arm's grab pose override and the animator's Grabbing flag are cleared.
            if (RightArm != null && GrabberOverrideTimer != null) GrabberOverrideTimer.SetValue(RightArm, 0f);
            var a = Anim;
            if (a != null) a.SetBool("Grabbing", false);
            // Schedules the arm-state log 0.6 s after letting go.
            armLogAt = Time.time + 0.6f;
            return true;
        }

        /// <summary>
        /// Holds a plain transform: no reach or sight check and no physics pull, since FixedUpdate
        /// acts only on held; the beam is simply drawn to it.
        /// </summary>
        internal void HoldProp(Transform p, float holdDistance)
        {
            // A physics object already held is let go first, keeping one hold at a time.
            if (p != null && held != null) Grab(null, 0f);
            bool releasing = p == null && prop != null;
            prop = p;
            Set(grabber, "physGrabBeamActive", p != null);
            // The grabber's grabbed-object field is always cleared here, since a transform hold
            // has no physics object.
            Set(grabber, "grabbedPhysGrabObject", null);
            grabber.grabbedObjectTransform = p;
            Set(grabber, "pullerDistance", holdDistance);
            // On release the last hold distance is kept.
            if (p != null) this.holdDistance = holdDistance;
            if (beam != null) beam.enabled = p != null;
            if (!releasing) return;
            if (RightArm != null && GrabberOverrideTimer != null) GrabberOverrideTimer.SetValue(RightArm, 0f);
            var a = Anim;
            if (a != null) a.SetBool("Grabbing", false);
        }

        // Where it holds: ahead of the eye, moving with the body (tumbling: with the ball).
        internal Vector3 HoldPoint(float distance)
        { return (tumbling && tumbleRb != null ? tumbleRb.position : Feet) + Vector3.up * eyeHeight + Quaternion.Euler(LookPitch, LookYaw, 0) * Vector3.forward * distance; }

        Color flashColor = Color.white;
        float flashStart = -1f;
        /// <summary>
        /// A flash restarts any running one; the 0.05 s floor keeps FlashTick from dividing by
        /// zero.
        /// </summary>
        internal void Flash(Color c, float seconds) { flashColor = c; flashStart = Time.time; flashLength = Mathf.Max(0.05f, seconds); }
        float flashLength;
        /// <summary>
        /// Eases the overlay out as 1 - t²: in a 2 s flash, at 1 s t = 0.5 and strength 0.75; at or
        /// past 2 s strength is 0, written once more, and the flash ends. It touches only the rig's
        /// own materials that have the overlay properties.
        /// </summary>
        void FlashTick()
        {
            if (flashStart < 0f) return;
            var t = (Time.time - flashStart) / flashLength;
            var strength = t >= 1f ? 0f : 1f - t * t;       // full at the hit, eased back out
            foreach (var m in ownMaterials)
            {
                if (m == null) continue;
                if (m.HasProperty("_ColorOverlay")) m.SetColor("_ColorOverlay", flashColor);
                if (m.HasProperty("_ColorOverlayAmount")) m.SetFloat("_ColorOverlayAmount", strength);
            }
            if (t >= 1f) flashStart = -1f;
        }

        // ---- per frame: the copy tracks the body, the beam tracks the hold ---------------------
        void LateUpdate()
        {
            // A rig whose Build threw before making the holder or puppet does nothing here.
            if (holder == null || puppet == null) return;
            FlashTick();
            var a = Anim;
            // Captured once, 0.5 s after building, while the body stands still, isn't tumbling and
            // the animator is not blending; after that idleHash stays as recorded.
            if (idleHash == 0 && a != null && Time.time - builtAt > 0.5f && !Moving && !tumbling && !a.IsInTransition(0))
            {
                idleHash = a.GetCurrentAnimatorStateInfo(0).fullPathHash;   // a good idle pose to remember
                R.Info("Semibot: idle pose = animator state " + idleHash + ".");
            }
            // jumpAt is set at Jump time, so this fires on the first LateUpdate after the call.
            if (JumpPending && Time.time >= jumpAt)
            {
                JumpPending = false;
                if (Visuals != null) Visuals.JumpImpulse();
                PlaySound(jumpSound, Feet);
            }
            // Push runs before DriveEyes, so the eyes' Update sees this frame's eye and puppet
            // fields.
            Push(Time.deltaTime);
            DriveEyes();
            if (armLogAt > 0f && Time.time >= armLogAt && RightArm != null)
            {
                armLogAt = -1f;
                var pose = ArmPoseNew != null ? ArmPoseNew.GetValue(RightArm) : null;
                // Resting means the arm's private poseNew equals its base pose; a value equal to
                // the grabber pose is reported as still grabbing.
                bool relaxed = pose is Vector3 p && p == RightArm.basePose;
                R.Info("Semibot: 0.6 s after letting go: arm pose " + (relaxed ? "resting" : pose is Vector3 g ? (g == RightArm.grabberPose ? "STILL GRABBING" : g.ToString()) : "?")
                       + ", beam " + (Get<object>(grabber, "physGrabBeamActive") is bool on && on ? "ON" : "off")
                       + ", 'Grabbing' " + (a != null ? Bool(a, "Grabbing") : "?") + ", override timer " + (GrabberOverrideTimer != null ? GrabberOverrideTimer.GetValue(RightArm) : "?") + ".");
            }
            // One-off animator snapshot 0.15 s after a jump, labelled idle when it matches the
            // captured idle state.
            if (jumpLogAt > 0f && Time.time >= jumpLogAt && a != null)
            {
                jumpLogAt = -1f;
                var st = a.GetCurrentAnimatorStateInfo(0);
                R.Info("Semibot: 0.15 s into a jump: state " + st.fullPathHash + (st.fullPathHash == idleHash ? " (idle)" : "")
                       + ", in transition " + a.IsInTransition(0) + ", speed " + a.speed.ToString("0.##")
                       + ", Jumping " + Bool(a, "Jumping") + ", Falling " + Bool(a, "Falling") + ", Moving " + Bool(a, "Moving")
                       + ", Sprinting " + Bool(a, "Sprinting") + ".");
            }
        }

        // Per physics tick: launch the curled-up ball, and on the host pull the held item toward the puller point.
        void FixedUpdate()
        {
            // Launches on the first physics tick that is past CurlMin and finds the animator
            // curled, or past CurlMax.
            if (tumbling && launchAt > 0f && Time.time >= launchAt && tumbleRb != null && CurledUp())
            {
                R.Info("Semibot: curled up in " + (Time.time - curlStart).ToString("0.##") + " s; launched.");
                launchAt = -1f;
                tumbleRb.isKinematic = false;
                tumbleRb.linearVelocity = launchVelocity;
                tumbleRb.angularVelocity = launchSpin;
                // Set again at launch, so the visual follows the moving ball immediately.
                if (Visuals != null && TumbleFollowLerp != null) TumbleFollowLerp.SetValue(Visuals, 1f);
            }
            // Clients neither pull nor renew the indestructible override; the hold there is only
            // the beam drawing.
            if (held == null || !R.IsHost) return;      // only the level's host runs physics
            var body = held.GetComponent<Rigidbody>();
            if (body == null) return;
            try { held.OverrideIndestructible(0.3f); } catch { }    // kept from breaking while held
            // Target velocity is six times the offset to the puller, capped at 3.5 m/s: an object
            // 0.5 m away is pulled at 3 m/s, one 1 m away at the 3.5 m/s cap.
            var want = Vector3.ClampMagnitude((pullerPoint.position - body.worldCenterOfMass) * 6f, 3.5f);
            // Blends a quarter of the way toward the target each tick and keeps 85% of the spin,
            // so the object settles rather than snapping.
            body.linearVelocity = Vector3.Lerp(body.linearVelocity, want, 0.25f);
            body.angularVelocity = body.angularVelocity * 0.85f;
        }

        /// <summary>
        /// Writes the body state into the rig's transforms, the puppet's fields and the beam; dt is
        /// not read, and Build calls it once with 0 before the copy goes live.
        /// </summary>
        void Push(float dt)
        {
            var yawRot = Quaternion.Euler(0f, Yaw, 0f);
            var standPos = Feet;
            // While tumbling the rig's transform follows the ball rather than the feet.
            if (tumbling && tumbleRb != null) standPos = tumbleRb.position;
            transform.SetPositionAndRotation(standPos, yawRot);
            // While tumbling the eye sits eye height above the ball's centre.
            eye.SetPositionAndRotation((tumbling ? standPos : Feet) + Vector3.up * eyeHeight, Quaternion.Euler(LookPitch, LookYaw, 0f));
            // The camera stand-in follows the eye.
            if (camT != null) camT.SetPositionAndRotation(eye.position, eye.rotation);

            var bodyVelocity = tumbling && tumbleRb != null ? tumbleRb.linearVelocity : Velocity;
            var horizontal = new Vector3(bodyVelocity.x, 0f, bodyVelocity.z);
            // The client position fields always get Feet, even while the ball rolls elsewhere.
            Set(puppet, "clientPosition", Feet);
            Set(puppet, "clientPositionCurrent", Feet);
            Set(puppet, "clientRotationCurrent", yawRot);
            Set(puppet, "isMoving", !tumbling && Moving && horizontal.sqrMagnitude > 0.01f);
            Set(puppet, "isSprinting", !tumbling && Sprinting && Moving);
            Set(puppet, "isGrounded", tumbling || Grounded);
            Set(puppet, "isTumbling", tumbling);
            Set(puppet, "InputAnalogAmount", Mathf.Max(0.1f, Analog));
            // rbVelocity is in the body's own frame: with yaw 90° a world velocity of (1,0,0)
            // becomes (0,0,1), straight ahead; rbVelocityRaw keeps the world value.
            Set(puppet, "rbVelocity", Quaternion.Inverse(yawRot) * bodyVelocity);
            Set(puppet, "rbVelocityRaw", bodyVelocity);
            Set(tumble, "isTumbling", tumbling);
            if (tumbling && tumbleRb != null) { Set(tumblePgo, "rbVelocity", tumbleRb.linearVelocity); Set(tumblePgo, "rbAngularVelocity", tumbleRb.angularVelocity); }

            if (held != null || prop != null)
            {
                // The puller rides the eye at the hold distance, the grab point sits on the held item.
                pullerPoint.position = eye.position + eye.forward * holdDistance;
                var body = held != null ? held.GetComponent<Rigidbody>() : null;
                // The grab point sits on the rigidbody's centre of mass, else the object's pivot,
                // else the held transform.
                grabPoint.position = body != null ? body.worldCenterOfMass : held != null ? held.transform.position : prop.position;
                if (beam != null)
                {
                    // The beam starts at the right arm's orb when there is one, else at the eye.
                    var start = RightArm != null && RightArm.grabberOrb != null ? RightArm.grabberOrb.position : eye.position;
                    var mid = pullerPoint.position;
                    var end = grabPoint.position;
                    // Quadratic Bézier over the 16 points BuildBeam sets: it starts at the orb,
                    // ends on the grab point and bends toward the puller point without passing
                    // through it unless the three are in line.
                    for (int i = 0; i < beam.positionCount; i++)
                    {
                        var t = i / (float)(beam.positionCount - 1);
                        beam.SetPosition(i, (1 - t) * (1 - t) * start + 2f * (1 - t) * t * mid + t * t * end);
                    }
                    // The offset grows with time, so the texture scrolls at beamScroll units per
                    // second on the rig's own beam material.
                    if (beamMat != null && beamMat.HasProperty("_MainTex"))
                        beamMat.mainTextureOffset = Time.time * beamScroll;   // the beam's flow
                }
            }
        }
        /// <summary>
        /// Default scroll, replaced in BuildBeam by the player's beam scroll speed when that is
        /// nonzero.
        /// </summary>
        Vector2 beamScroll = new Vector2(-2f, 0f);

        /// <summary>
        /// Holds are released first, so a held object is let go like a player's; the visuals root
        /// and the ball have no parent and materials are not destroyed with their objects, so each
        /// is destroyed here, while the holder, eye and beam go with the rig's GameObject.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            if (held != null) Grab(null, 0f);
            if (prop != null) HoldProp(null, 0f);
            if (visualsRoot != null) UnityEngine.Object.Destroy(visualsRoot);
            if (tumbleRb != null) UnityEngine.Object.Destroy(tumbleRb.gameObject);
            if (beamMat != null) UnityEngine.Object.Destroy(beamMat);
            foreach (var m in ownMaterials) if (m != null) UnityEngine.Object.Destroy(m);
        }

        // ---- construction ------------------------------------------------------------------------
        /// Copies the player's visuals onto a disabled dummy PlayerAvatar and its stand-ins;
        /// null when there is no body to copy or the build fails.
        internal static SemibotRig Create(PlayerAvatar source, Vector3 feet, float yaw)
        {
            // Needs a player with visuals to copy; otherwise nothing is created.
            if (source == null || source.playerAvatarVisuals == null)
            {
                Plugin.Log.LogWarning("Semibot: no player body to copy.");
                return null;
            }
            var host = new GameObject("Semibot Rig");
            var rig = host.AddComponent<SemibotRig>();
            rig.Feet = feet; rig.Yaw = rig.LookYaw = yaw;
            // Any exception in Build destroys the half-built rig, whose OnDestroy cleans up what
            // was made, and Create returns null.
            try { rig.Build(source); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Semibot: building the rig failed: " + e);
                UnityEngine.Object.Destroy(host);
                return null;
            }
            return rig;
        }

        void Build(PlayerAvatar source)
        {
            Source = source;
            transform.position = Feet;
            eye = new GameObject("Semibot Eye").transform;
            eye.SetParent(transform, false);
            // Eye height is the player's vision point above its root: 1.6 m stays 1.6, 2.4 m is
            // clamped to 2 and 0.5 m raised to 0.8.
            var sourceEye = source.PlayerVisionTarget != null ? source.PlayerVisionTarget.VisionTransform : null;
            if (sourceEye != null)
                eyeHeight = Mathf.Clamp(sourceEye.position.y - source.transform.position.y, 0.8f, 2f);

            grabPoint = new GameObject("Semibot Grab Point").transform;
            grabPoint.SetParent(transform, false);
            pullerPoint = new GameObject("Semibot Puller Point").transform;
            pullerPoint.SetParent(transform, false);

            // ---- the stand-ins: one object per PlayerAvatar reference --------------------
            holder = new GameObject("Semibot Stand-ins");
            holder.SetActive(false);                 // Awake/Start never run
            holder.transform.SetParent(transform, false);
            // Components added to the inactive holder get no Awake, so each field they would set
            // up is filled by hand below.
            puppet = holder.AddComponent<PlayerAvatar>();
            tumble = Child<PlayerTumble>("Tumble");
            tumblePgo = tumble.gameObject.AddComponent<PhysGrabObject>();
            Set(tumblePgo, "impactDetector", tumble.gameObject.GetComponent<PhysGrabObjectImpactDetector>()
                         ?? tumble.gameObject.AddComponent<PhysGrabObjectImpactDetector>());
            grabber = Child<PhysGrabber>("Grabber");
            beamFake = Child<PhysGrabBeam>("Beam");
            var cam = Child<PlayerLocalCamera>("Camera");
            camT = cam.transform;
            var vision = Child<PlayerVisionTarget>("Vision");
            // PlayerHealth sits on the holder itself, beside the puppet.
            var health = holder.AddComponent<PlayerHealth>();
            var mapTool = Child<MapToolController>("MapTool");
            var flash = Child<FlashlightController>("Flashlight");
            var dummy = new GameObject("Dummy").transform;       // nothing follows it
            dummy.SetParent(holder.transform, false);
            var healthGrab = Child<PlayerHealthGrab>("HealthGrab");
            var hgStatic = healthGrab.gameObject.GetComponent<StaticGrabObject>() ?? healthGrab.gameObject.AddComponent<StaticGrabObject>();
            if (hgStatic.playerGrabbing == null) hgStatic.playerGrabbing = new List<PhysGrabber>();
            Set(healthGrab, "staticGrabObject", hgStatic);
            healthGrab.playerAvatar = puppet;
            puppet.healthGrab = healthGrab;

            // Created without a parent here and moved under the ball once the ball exists.
            tumbleFollow = new GameObject("Semibot Tumble Follow").transform;   // where the curled body is
            var prefabTumble = Get<PlayerTumble>(source, "tumble");      // its offset on the player, for placement
            var followLocal = Vector3.zero;
            var followRot = Quaternion.identity;
            if (prefabTumble != null && prefabTumble.followPosition != null)
            {
                // The follow point's offset and turn relative to the player's own tumble object,
                // reused under the ball so the curled copy sits as the player's would.
                followLocal = prefabTumble.transform.InverseTransformPoint(prefabTumble.followPosition.position);
                followRot = Quaternion.Inverse(prefabTumble.transform.rotation) * prefabTumble.followPosition.rotation;
            }

            // ---- wire the puppet and its stand-ins ---------------------------------------
            vision.VisionTransform = eye;
            Set(cam, "playerAvatar", puppet);
            Set(health, "playerAvatar", puppet);
            Set(mapTool, "Active", false);
            mapTool.VisualTransform = dummy;
            mapTool.PlayerLookTarget = dummy;
            tumble.playerAvatar = puppet;
            tumble.followPosition = tumbleFollow;
            Set(tumble, "physGrabObject", tumblePgo);
            if (tumblePgo.playerGrabbing == null) tumblePgo.playerGrabbing = new List<PhysGrabber>();
            grabber.playerAvatar = puppet;
            grabber.physGrabBeam = beamFake.gameObject;
            grabber.physGrabBeamComponent = beamFake;
            grabber.physGrabPoint = grabPoint;
            beamFake.PhysGrabPoint = grabPoint;
            beamFake.PhysGrabPointPuller = pullerPoint;
            beamFake.PhysGrabPointOrigin = beamFake.PhysGrabPointOriginClient = beamFake.PhysGrabPointOriginLocal = dummy;
            // The puppet gets a PhotonView on the holder, reusing one if present.
            puppet.photonView = holder.GetComponent<PhotonView>() ?? holder.AddComponent<PhotonView>();
            puppet.physGrabber = grabber;
            puppet.playerHealth = health;
            puppet.mapToolController = mapTool;
            puppet.flashlightController = flash;
            puppet.localCamera = cam;
            puppet.PlayerVisionTarget = vision;
            puppet.MaterialTrigger = new Materials.MaterialTrigger();
            Set(puppet, "tumble", tumble);
            // Marks the puppet as a remote, active player.
            Set(puppet, "isLocal", false);
            Set(puppet, "isDisabled", false);
            // Copies the source's private steamID, or an empty string when it has none.
            Set(puppet, "steamID", Get<string>(source, "steamID") ?? "");
            Set(puppet, "investigateTimer", 999f);

            // ---- the visuals, copied and adapted -----------------------------------------
            var sourceVisuals = source.playerAvatarVisuals;
            var staging = new GameObject("Semibot (building)");    // inactive: the copy's Awake waits
            staging.SetActive(false);
            // The copy is instantiated under the inactive staging object and stays inactive while
            // components are stripped and fields rebound.
            visualsRoot = UnityEngine.Object.Instantiate(sourceVisuals.gameObject, staging.transform);
            visualsRoot.name = "Semibot Visuals";
            // Tags the copy with a back-reference to this rig.
            visualsRoot.AddComponent<SemibotTag>().Rig = this;

            var stripped = new List<string>();
            foreach (var c in visualsRoot.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                var type = c.GetType();
                var name = type.Name;
                // Strips every collider, rigidbody and component whose type name starts with
                // Photon, plus the named voice, listener, map-tool, beam and cosmetic-block
                // components.
                bool strip = c is Collider || c is Rigidbody || name.StartsWith("Photon") ||
                             name == "MapToolController" || name == "PhysGrabBeam" ||
                             name == "PlayerVoiceChat" || name == "AudioListener" ||
                             name == "CosmeticBlocked";
                if (!strip) continue;
                stripped.Add(name);
                UnityEngine.Object.DestroyImmediate(c);              // immediate: gone before the copy's own Awake
            }

            // The copy's flashlight: the one in the copied visuals, or else a copy of the player's.
            var bodyFlash = visualsRoot.GetComponentInChildren<FlashlightController>(true);
            var flashSource = "the body";
            // Falls back to copying the player's own flashlight under the copy when the visuals
            // carry none.
            if (bodyFlash == null && source.flashlightController != null)
            {
                var fc = UnityEngine.Object.Instantiate(source.flashlightController.gameObject, visualsRoot.transform);
                fc.name = "Semibot Flashlight";
                bodyFlash = fc.GetComponent<FlashlightController>();
                if (bodyFlash != null) bodyFlash.mirrorClient = false;
                flashSource = "the player (copied)";
            }
            if (bodyFlash == null) flashSource = "none";
            Flashlight = bodyFlash;
            if (bodyFlash != null) puppet.flashlightController = bodyFlash;

            // Runtime references the copy lacks are copied from the player's scripts, pointed at
            // the copy's twins, before the remaining refs are rebound to the stand-ins.
            int copiedRuntimeRefs = CopyRuntimeFields(sourceVisuals.transform, visualsRoot.transform, source.transform);

            int redirected = 0;
            Transform bodyRoot = source.transform;
            var anyBinding = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (var c in visualsRoot.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c == null) continue;
                for (var type = c.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (var f in type.GetFields(anyBinding))
                    {
                        object repl;
                        if (f.FieldType == typeof(PlayerAvatar)) repl = puppet;
                        else if (f.FieldType == typeof(PhysGrabber)) repl = grabber;
                        else if (f.FieldType == typeof(PhysGrabBeam)) repl = beamFake;
                        else if (f.FieldType == typeof(PlayerTumble)) repl = tumble;
                        else if (f.FieldType == typeof(MapToolController)) repl = mapTool;
                        else if (f.FieldType == typeof(FlashlightController)) repl = bodyFlash != null ? bodyFlash : (object)flash;
                        else if (f.FieldType == typeof(PlayerHealth)) repl = health;
                        else if (f.FieldType == typeof(PlayerHealthGrab)) repl = healthGrab;
                        else if (f.FieldType == typeof(PlayerLocalCamera)) repl = cam;
                        else if (f.FieldType == typeof(PlayerVisionTarget)) repl = vision;
                        else repl = null;
                        if (repl != null) { f.SetValue(c, repl); redirected++; continue; }

                        // A transform under the player's visuals: its twin under the copy.
                        if (f.FieldType == typeof(Transform)
                            && f.GetValue(c) is Transform t && t != null && t.IsChildOf(sourceVisuals.transform) && !t.IsChildOf(visualsRoot.transform)
                            && PathIn(sourceVisuals.transform, t) is string tp
                            && (tp.Length == 0 ? visualsRoot.transform : visualsRoot.transform.Find(tp)) is Transform rt)
                        { f.SetValue(c, rt); redirected++; continue; }
                        // A transform elsewhere on the player: a stand-in riding the copy at the same offset.
                        if (f.FieldType == typeof(Transform)
                            && f.GetValue(c) is Transform onPlayer && onPlayer != null && !onPlayer.IsChildOf(visualsRoot.transform) && onPlayer.IsChildOf(bodyRoot))
                        {
                            // A new rider is made for each such field, even when two fields point
                            // at the same transform; as a child of the rig it moves with Push. A
                            // player-side transform 1.2 m above the player's root gets a rider 1.2
                            // m above the rig.
                            var rider = new GameObject("Semibot (" + onPlayer.name + ")").transform;
                            rider.SetParent(transform, false);
                            rider.localPosition = bodyRoot.InverseTransformPoint(onPlayer.position);
                            rider.localRotation = Quaternion.Inverse(bodyRoot.rotation) * onPlayer.rotation;
                            f.SetValue(c, rider);
                            redirected++;
                        }
                    }
            }

            // Deactivated before leaving staging, so destroying staging doesn't take it along and
            // it still doesn't wake early.
            visualsRoot.SetActive(false);
            // Parenting with worldPositionStays false keeps local values, so position and rotation
            // are set explicitly afterward.
            visualsRoot.transform.SetParent(null, false);
            visualsRoot.transform.position = Feet;
            visualsRoot.transform.rotation = Quaternion.Euler(0f, Yaw, 0f);
            UnityEngine.Object.Destroy(staging);

            // Every renderer's materials become the copy's own instances. The players' own
            // materials are never touched: the flash drives these copies' overlay alone.
            int layer = LayerMask.NameToLayer("Default");
            // One owned copy per distinct source material, shared by every renderer that used it.
            var copies = new Dictionary<Material, Material>();
            foreach (var t in visualsRoot.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            foreach (var r in visualsRoot.GetComponentsInChildren<Renderer>(true))
            {
                // Each renderer is forced visible and shadow-casting.
                r.enabled = true;
                r.forceRenderingOff = false;
                r.shadowCastingMode = ShadowCastingMode.On;
                var ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    var src = ms[i];
                    if (src == null) continue;
                    if (!copies.TryGetValue(src, out var own))
                    {
                        own = new Material(src);
                        // The overlay starts at zero so only Flash shows it.
                        if (own.HasProperty("_ColorOverlayAmount")) own.SetFloat("_ColorOverlayAmount", 0f);
                        copies[src] = own;
                        ownMaterials.Add(own);
                    }
                    ms[i] = own;
                }
                // sharedMaterials returns a copy of the array, so the edited array must be written
                // back.
                r.sharedMaterials = ms;
            }
            // A material reference copied from the player's own scripts is the player's own
            // instance: point it at the copy's, or strip it where there's nothing to copy.
            int remapped = RemapMaterials(visualsRoot.transform, copies);
            // RemapMaterials then re-points copied script fields at these owned materials.
            if (remapped > 0) R.Info("Semibot: " + remapped + " material reference(s) in the copy's scripts pointed at its own materials.");
            Visuals = visualsRoot.GetComponent<PlayerAvatarVisuals>();
            RightArm = visualsRoot.GetComponentInChildren<PlayerAvatarRightArm>(true);
            // The rig joins All only after its visuals and materials are in place.
            All.Add(this);
            // Cleared so the visuals don't treat the copy as a menu avatar.
            if (Visuals != null) Visuals.isMenuAvatar = false;
            puppet.playerAvatarVisuals = Visuals;
            // Place the copy and feed the puppet once before it goes live.
            Push(0f);

            // The game's eyes: look at the nearby players' heads.
            Eyes = visualsRoot.GetComponentInChildren<PlayerEyes>(true);
            if (Eyes != null) Eyes.enabled = false;              // driven by DriveEyes, not its own frame order
            // Activation runs the copy's Awake with all stripping and rebinding already done.
            visualsRoot.SetActive(true);                         // live from here

            // ---- the tumble ball: a sphere the curled body follows -------------------------
            var ball = new GameObject("Semibot Tumble Ball");
            // The ball shares the visuals' Default layer.
            ball.layer = layer;
            ball.SetActive(false);                               // the ball only exists while tumbling
            // A 0.4 m sphere weighing 2 kg with mild damping and continuous collision detection,
            // interpolated for smooth following.
            ball.AddComponent<SphereCollider>().radius = 0.4f;
            tumbleRb = ball.AddComponent<Rigidbody>();
            tumbleRb.mass = 2f;
            tumbleRb.angularDamping = 0.6f;
            tumbleRb.linearDamping = 0.2f;
            tumbleRb.interpolation = RigidbodyInterpolation.Interpolate;
            tumbleRb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            // tumbleFollow takes the offset measured from the player's tumble object.
            tumbleFollow.SetParent(ball.transform, false);
            tumbleFollow.localPosition = followLocal;
            tumbleFollow.localRotation = followRot;

            // The game's grab beam, copied from the player's own.
            BuildBeam(source);

            // The player's jump, land and tumble sounds.
            jumpSound = source.jumpSound;
            landSound = source.landSound;
            tumbleStartSound = source.tumbleStartSound;
            tumbleStopSound = source.tumbleStopSound;

            // Starts the 0.5 s wait before idle capture.
            builtAt = Time.time;
            // What got copied, for the log.
            var kept = new List<string>();
            // Every script left on the copy is listed in the build log with the stripped names and
            // counts.
            foreach (var mb in visualsRoot.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null) kept.Add(mb.GetType().Name);
            R.Info("Semibot: copied " + R.Name(source) + "'s body; kept [" + string.Join(", ", kept) + "]; removed [" + string.Join(", ", stripped)
                   + "]; " + redirected + " reference(s) pointed at the stand-ins; " + copiedRuntimeRefs + " runtime field(s) copied from the player's scripts; eye height " + eyeHeight.ToString("0.##") + " m; tumble follow " + followLocal
                   + "; flashlight from " + flashSource + (bodyFlash != null && bodyFlash.FollowTransformClient != null
                        ? ", follows '" + bodyFlash.FollowTransformClient.name + "'" + (bodyFlash.FollowTransformClient.IsChildOf(visualsRoot.transform) ? " (on the copy)" : " (NOT on the copy)")
                        : "") + ".");
        }

        // ---- exact copy helpers ----------------------------------------------------------------
        /// Reference fields Instantiate left empty on the copy (not serialized) get the player's
        /// values: objects under the source root become their twins under the copy, other objects
        /// on the player are skipped, list items are mapped one by one, cosmetic parents by index.
        static int CopyRuntimeFields(Transform srcRoot, Transform copyRoot, Transform avatarRoot)
        {
            // Fills only non-serialized reference fields that are empty on the copy, from the
            // player's live scripts, and returns how many were set.
            int copied = 0;
            // Both cosmetics components are needed to map cosmetic parents by index; without
            // either such fields are left empty.
            var srcCosmetics = srcRoot.GetComponentInChildren<PlayerCosmetics>(true);
            var copyCosmetics = copyRoot.GetComponentInChildren<PlayerCosmetics>(true);
            foreach (var src in srcRoot.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (src == null) continue;
                // Scripts whose twin can't be found, such as stripped ones, are skipped.
                var dst = Twin(src, srcRoot, copyRoot) as MonoBehaviour;
                if (dst == null) continue;
                for (var type = src.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (var f in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        // Value types, constants and readonly fields are never copied.
                        if (f.FieldType.IsValueType || f.IsLiteral || f.IsInitOnly) continue;
                        // Public non-NonSerialized fields and [SerializeField] ones were already
                        // copied by Instantiate.
                        if ((f.IsPublic && !f.IsNotSerialized) || f.GetCustomAttribute<SerializeField>() != null) continue;   // Instantiate copied those
                        object have, from;
                        // Fields that can't be read are skipped.
                        try { have = f.GetValue(dst); from = f.GetValue(src); } catch { continue; }
                        // The Unity null check also catches destroyed objects that compare
                        // non-null in plain C#.
                        if (from == null || (from is UnityEngine.Object fromObj && fromObj == null)) continue;
                        // The copy's field counts as filled when it holds a live object or a
                        // non-empty collection; only empty ones are overwritten.
                        if (have != null && !(have is UnityEngine.Object haveObj && haveObj == null)
                            && !(have is ICollection haveList && haveList.Count == 0)) continue;
                        object value = null;
                        if (from is UnityEngine.Object unityObj)
                        {
                            var t = (unityObj as Component)?.transform ?? (unityObj as GameObject)?.transform;
                            // Objects under the player's visuals become their twins, which may be
                            // null and then skipped; objects elsewhere on the player are skipped;
                            // objects outside the player are shared as they are.
                            if (t != null && t.IsChildOf(srcRoot)) value = Twin(unityObj, srcRoot, copyRoot);
                            else if (t != null && t.IsChildOf(avatarRoot)) continue;
                            else value = unityObj;
                        }
                        else if (from is IList list && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                        {
                            // A fresh list of the field's own type, so the copy never shares the
                            // player's list object.
                            var copy = (IList)Activator.CreateInstance(f.FieldType);
                            foreach (var item in list)
                            {
                                if (item is UnityEngine.Object itemObj && itemObj != null)
                                {
                                    var it = (itemObj as Component)?.transform ?? (itemObj as GameObject)?.transform;
                                    // Unlike single fields, list items elsewhere on the player are
                                    // kept as they are rather than dropped; only those under the
                                    // visuals are mapped.
                                    copy.Add(it != null && it.IsChildOf(srcRoot) ? Twin(itemObj, srcRoot, copyRoot) : itemObj);
                                }
                                else copy.Add(item);
                            }
                            value = copy;
                        }
                        else if (from is PlayerCosmetics.CosmeticParent parent && srcCosmetics != null && copyCosmetics != null)
                        {
                            // A cosmetic parent maps to the copy's entry at the same index, when
                            // that index exists.
                            int index = srcCosmetics.cosmeticParents.IndexOf(parent);
                            if (index >= 0 && index < copyCosmetics.cosmeticParents.Count) value = copyCosmetics.cosmeticParents[index];
                        }
                        if (value == null) continue;
                        // A failing write is swallowed and not counted.
                        try { f.SetValue(dst, value); copied++; } catch { }
                    }
            }
            return copied;
        }

        /// The runtime twin of an object under the source root (null when it isn't one).
        static UnityEngine.Object Twin(UnityEngine.Object o, Transform srcRoot, Transform copyRoot)
        {
            // Finds an object's twin by its path under the source root and, for components, by its
            // position among same-type components there: the second AudioSource on Body/Head maps
            // to the second on the copy's Body/Head. Transform.Find takes the first child with a
            // matching name.
            var t = (o as Component)?.transform ?? (o as GameObject)?.transform;
            if (t == null) return null;
            var p = PathIn(srcRoot, t);
            if (p == null) return null;
            var u = p.Length == 0 ? copyRoot : copyRoot.Find(p);
            if (u == null) return null;
            if (o is GameObject) return u.gameObject;
            if (o is Transform) return u;
            var src = t.GetComponents(o.GetType()); var dst = u.GetComponents(o.GetType());
            var index = Array.IndexOf(src, o);
            // Null when the copy has fewer components of that type, as after stripping.
            return (index >= 0 && index < dst.Length) ? dst[index] : null;
        }

        /// The path of a transform below a root, '/'-joined; "" when it is the root itself.
        static string PathIn(Transform root, Transform t)
        {
            // Walks up from t building "Body/Head" style paths; reaching null instead of root
            // means t lies outside root and the answer is null.
            var parts = new List<string>();
            while (t != null && t != root) { parts.Insert(0, t.name); t = t.parent; }
            return t == root ? string.Join("/", parts) : null;
        }

        /// <summary>
        /// Adds a new GameObject with component T under the inactive holder, so T gets no Awake.
        /// </summary>
        T Child<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go.AddComponent<T>();
        }

        /// The game's grab beam: the player's PhysGrabBeam line renderer settings on a line of our own,
        /// drawn along the same arc the grabber's beam computes.
        void BuildBeam(PlayerAvatar source)
        {
            // With no source grabber or beam line, the fallback branch below styles the beam
            // instead.
            var srcBeam = source.physGrabber != null ? source.physGrabber.physGrabBeamComponent : null;
            var srcLine = srcBeam != null ? srcBeam.lineRenderer : null;
            if (srcBeam != null && srcBeam.scrollSpeed.sqrMagnitude > 0f) beamScroll = srcBeam.scrollSpeed;
            var go = new GameObject("Semibot Grab Beam");
            go.transform.SetParent(transform, false);
            beam = go.AddComponent<LineRenderer>();
            beam.useWorldSpace = true;
            // Sixteen points, matching the curve Push computes.
            beam.positionCount = 16;
            beam.shadowCastingMode = ShadowCastingMode.Off;
            beam.receiveShadows = false;
            if (srcLine != null && srcLine.sharedMaterial != null)
            {
                // The material is copied so the scrolling offset Push writes never touches the
                // player's beam material.
                beamMat = new Material(srcLine.sharedMaterial);
                beam.widthCurve = srcLine.widthCurve;
                beam.widthMultiplier = srcLine.widthMultiplier;
                beam.colorGradient = srcLine.colorGradient;
                beam.textureMode = srcLine.textureMode;
                beam.alignment = srcLine.alignment;
            }
            else
            {
                // Fallback look: the built-in Sprites/Default shader, 3 cm wide, light blue and
                // partly transparent.
                beamMat = new Material(Shader.Find("Sprites/Default"));
                beam.widthMultiplier = 0.03f;
                beam.startColor = beam.endColor = new Color(0.55f, 0.85f, 1f, 0.8f);
            }
            beam.material = beamMat;
            // Hidden until a grab or held transform turns it on.
            beam.enabled = false;
            // The fake PhysGrabBeam draws through the rig's own line.
            beamFake.lineRenderer = beam;
        }

        /// Material references copied from the player's own scripts belong to the copy now: their
        /// copy from the map, or nothing at all in a PlayerMaterial when there is nothing to copy.
        static int RemapMaterials(Transform root, Dictionary<Material, Material> map)
        {
            // Walks every declared field of every script in the copy: single Material fields map
            // through the dictionary, and unmapped ones in a PlayerMaterial are cleared; Material
            // lists and arrays are rebuilt with mapped entries.
            int remapped = 0;
            var any = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (var c in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c == null) continue;
                for (var type = c.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (var f in type.GetFields(any))
                    {
                        // Constants and readonly fields are left alone, and unreadable fields are
                        // skipped.
                        if (f.IsLiteral || f.IsInitOnly) continue;
                        object v; try { v = f.GetValue(c); } catch { continue; }
                        if (f.FieldType == typeof(Material))
                        {
                            // Materials not in the map stay as they are outside PlayerMaterial.
                            if (!(v is Material m) || m == null) continue;
                            if (map.TryGetValue(m, out var own)) { f.SetValue(c, own); remapped++; }
                            else if (c is PlayerMaterial) { f.SetValue(c, null); remapped++; }
                        }
                        else if (f.FieldType == typeof(List<Material>))
                        {
                            if (!(v is List<Material> list) || list.Count == 0) continue;
                            // The field gets a new list rather than an edit in place, and it is
                            // counted even when no entry changed; arrays below are handled the
                            // same way.
                            var ns = new List<Material>(list.Count);
                            foreach (var m in list) ns.Add(m != null && map.TryGetValue(m, out var own) ? own : m);
                            f.SetValue(c, ns); remapped++;
                        }
                        else if (f.FieldType == typeof(Material[]))
                        {
                            if (!(v is Material[] arr) || arr.Length == 0) continue;
                            var ns = new Material[arr.Length];
                            for (int i = 0; i < arr.Length; i++)
                                ns[i] = arr[i] != null && map.TryGetValue(arr[i], out var own) ? own : arr[i];
                            f.SetValue(c, ns); remapped++;
                        }
                    }
            }
            return remapped;
        }

        // ---- reflection, the way the game's own scripts reach each other's privates ------------
        static readonly Dictionary<(Type, string), FieldInfo> fields = new Dictionary<(Type, string), FieldInfo>();
        /// <summary>
        /// Type-and-field names already warned about, so each missing or failing field is logged
        /// once.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Caches the lookup per type and name, including null results, so a field the game lacks
        /// is never searched for twice.
        /// </summary>
        static FieldInfo Field(Type t, string name)
        {
            if (!fields.TryGetValue((t, name), out var f)) fields[(t, name)] = f = AccessTools.Field(t, name);
            return f;
        }
        /// <summary>
        /// Looks the field up on the object's runtime type; a null object is ignored silently, and
        /// a missing field or a failing write is logged once and otherwise skipped.
        /// </summary>
        internal static void Set(object o, string name, object value)
        {
            if (o == null) return;
            var f = Field(o.GetType(), name);
            if (f == null) { if (warned.Add(o.GetType().Name + "." + name)) Plugin.Log.LogWarning("Semibot: the game has no field " + o.GetType().Name + "." + name + "."); return; }
            try { f.SetValue(o, value); }
            catch (Exception e) { if (warned.Add(o.GetType().Name + "." + name)) Plugin.Log.LogWarning("Semibot: setting " + o.GetType().Name + "." + name + " failed: " + e.Message); }
        }
        /// <summary>
        /// Null for a null object, a missing field or a value that isn't a T; an exception from the
        /// read itself propagates.
        /// </summary>
        internal static T Get<T>(object o, string name) where T : class
        {
            if (o == null) return null;
            var f = Field(o.GetType(), name);
            return f != null ? f.GetValue(o) as T : null;
        }
    }
}
