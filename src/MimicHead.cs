using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxreVia
{
    // Alter Mimic's possession form: a copy of the possessed teammate's death head, with its legs, spectated eye colors,
    // particle, voice and sounds. The ball it rolls on is the follow object's own collider, reshaped to the head's size and
    // restored when the head is destroyed. Anything missing falls back to a primitive stand-in.
    internal class MimicHead : MonoBehaviour
    {
        private readonly List<Renderer> eyes = new List<Renderer>();
        private readonly List<Renderer> pupils = new List<Renderer>();
        private readonly List<GameObject> legs = new List<GameObject>();
        private GameObject particle;
        private Sound startSound;
        private Sound stopSound;
        private Sound jumpSound;
        private Sound longJumpSound;
        private Sound chargeSound;
        private Transform model;
        private Vector3 modelScale;
        private Vector3 modelPos;
        private Quaternion modelRot;
        private bool armed;               // form drawn: restless wobble rides on top of the roll
        private float chargeLeft;          // wind-up squash before a hop
        private float chargeTotal;
        private float stretch;
        private Rigidbody sourceBody;     // the death head's own body, whose weight and damping the ball takes
        private float oldMass;            // restored on destroy
        private float oldDrag;
        private float oldAngularDrag;
        private bool massTaken;
        private AudioClip seenSound;
        private Color eyeColor;
        private Color pupilColor;
        private bool possessed;
        private Rigidbody rb;
        private Collider shape;
        private PhysGrabObject grab;
        private RigidbodyConstraints oldConstraints;
        private Vector3 oldCenter;        // the original collider, restored on destroy
        private Vector3 oldSize;
        private float oldRadius;
        private float oldHeight;
        private int oldDirection;
        private PhysicsMaterial oldMaterial;
        private static PhysicsMaterial grippy;
        private bool seen;
        private float seenEffect;
        private TTSVoice voice;
        private SemiWorldText words;
        private bool voiceTried;
        private static readonly int OverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");
        private static readonly int OverlayColor = Shader.PropertyToID("_ColorOverlay");
        private static readonly FieldInfo VoiceChatField = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        private static readonly FieldInfo DeathSeenTimer = AccessTools.Field(typeof(PlayerController), "deathSeenTimer");
        private static readonly FieldInfo SeenSoundField = AccessTools.Field(typeof(PlayerDeathHead), "seenSound");
        private static readonly MethodInfo LocaleMethod = AccessTools.Method(typeof(LocalizationManager), "TTSLocaleGetCode");
        private static readonly FieldInfo VoiceNumField = AccessTools.Field(typeof(TTSVoice), "activeVoiceNum");
        private static readonly FieldInfo VoiceFreqField = AccessTools.Field(typeof(TTSVoice), "voiceBaseFrequency");
        private static readonly FieldInfo FetchField = AccessTools.Field(typeof(AudioLowPassLogic), "Fetch");

        internal void SetArmed(bool on)
        {
            armed = on;
            if (!on && model != null) { model.localPosition = modelPos; model.localRotation = modelRot; }
        }

        internal bool Speaking
        {
            get
            {
                // This is false until the first Say builds the voice.
                var a = voice != null ? voice.GetComponent<AudioSource>() : null;
                return a != null && a.isPlaying;
            }
        }

        internal bool Possessed => possessed;
        internal float Radius { get; private set; } = 0.18f;

        internal static MimicHead Create(Transform follow, PlayerAvatar target, Collider ball)
        {
            var go = new GameObject("Alter Mimic Head");
            go.transform.SetParent(follow, false);
            // cancel the follow object's world scale so the copied head keeps its own size
            var s = follow.lossyScale;
            // Worked example: a follow lossyScale of (2, 2, 2) gives a local scale of 0.5, so
            // children end up at world scale 1. A zero axis is clamped to 0.001, which gives 1000
            // instead of a division by zero.
            go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
            var head = go.AddComponent<MimicHead>();
            try { head.Build(follow, R.HeadOf(target)); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: building the head failed: {e}"); head.Fallback(); }
            // TakeBody runs even after a failed Build. In that case Radius keeps its 0.18 default
            // and there is no source body to copy.
            head.TakeBody(follow, ball);
            return head;
        }

        // --- building from the probed pieces ---

        private void Build(Transform follow, PlayerDeathHead src)
        {
            if (src == null || src.meshParent == null)
            {
                Plugin.Log.LogWarning("Alter Mimic: the target has no death head to copy; using a stand-in.");
                Fallback();
                return;
            }

            // Clone under an inactive parent so no copied script wakes up before it is stripped.
            var tempParent = new GameObject("Alter Mimic Head (building)");
            tempParent.SetActive(false);
            var copy = UnityEngine.Object.Instantiate(src.meshParent, tempParent.transform);
            StripToMeshes(copy);
            copy.transform.SetParent(transform, false);
            // Position and rotation are taken relative to the death head's root, so the copy sits
            // at the same offset from this object as the meshes did from the head.
            copy.transform.localPosition = src.transform.InverseTransformPoint(src.meshParent.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * src.meshParent.transform.rotation;
            copy.transform.localScale = src.meshParent.transform.lossyScale; // keep the death head's world size
            // Destroying the parent is deferred to the end of the frame. The copy was moved out of
            // it first, so only the empty holder goes.
            UnityEngine.Object.Destroy(tempParent);
            copy.SetActive(true);
            // Every copied renderer is forced on, whatever state it had on the death head. The
            // legs are hidden afterwards by deactivating their objects.
            foreach (var rend in copy.GetComponentsInChildren<Renderer>(true)) rend.enabled = true;

            // legs are held back until the head is possessed
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
                if (t.name == "mesh_head_leg_left" || t.name == "mesh_head_leg_right") { legs.Add(t.gameObject); t.gameObject.SetActive(false); }

            // eyes / pupils mapped by hierarchy path
            Map(src.meshParent.transform, copy.transform, src.eyeRenderers, eyes);
            Map(src.meshParent.transform, copy.transform, src.pupilRenderers, pupils);
            eyeColor = src.spectatedColorEye;
            pupilColor = src.spectatedColorPupil;

            // sounds
            startSound = src.spectatedSoundStart;
            stopSound = src.spectatedSoundStop;
            jumpSound = src.spectatedJumpShortSound;
            longJumpSound = src.spectatedJumpLongSound;
            chargeSound = src.spectatedJumpChargeSound;
            model = copy.transform;
            modelScale = copy.transform.localScale;
            modelPos = copy.transform.localPosition;
            modelRot = copy.transform.localRotation;
            sourceBody = src.GetComponent<Rigidbody>();            // whose weight and damping this head carries
            seenSound = SeenSoundField != null ? SeenSoundField.GetValue(src) as AudioClip : null;

            // particle (spectated FX), stripped of its scripts
            if (src.spectatedParticle != null)
            {
                var holder = new GameObject("Alter Mimic Head Particle (building)");
                holder.SetActive(false);
                particle = UnityEngine.Object.Instantiate(src.spectatedParticle, holder.transform);
                foreach (var c in particle.GetComponentsInChildren<Component>(true))
                    if (c is MonoBehaviour) UnityEngine.Object.Destroy(c);
                // The particle stays hidden until SetPossessed turns it on, so its scripts are gone before it wakes.
                particle.SetActive(false);
                particle.transform.SetParent(transform, false);
                particle.transform.localPosition = src.transform.InverseTransformPoint(src.spectatedParticle.transform.position);
                UnityEngine.Object.Destroy(holder);
            }

            // measure the visuals, center them on the follow point and size the ball from them
            var cb = new Bounds(Vector3.zero, Vector3.zero);
            var measured = false;
            // Only active renderers are measured, and the legs were deactivated above, so they
            // never count toward the size or the ball radius.
            foreach (var r in copy.GetComponentsInChildren<Renderer>(false))
            {
                if (!measured) { cb = r.bounds; measured = true; } else cb.Encapsulate(r.bounds);
            }
            if (measured)
            {
                // Renderer bounds are in world space, so this shift puts the visual center exactly
                // on the follow point.
                transform.position += follow.position - cb.center;
                // The radius is the mean of the three half-extents, clamped to 0.1–0.35 m. Extents
                // of (0.2, 0.15, 0.25) give 0.2.
                Radius = Mathf.Clamp((cb.extents.x + cb.extents.y + cb.extents.z) / 3f, 0.1f, 0.35f);
            }
            R.Info($"Alter Mimic: head copied from {R.Name(src.playerAvatar)}'s death head: {copy.GetComponentsInChildren<Renderer>(true).Length} renderer(s), {eyes.Count} eye(s), {pupils.Count} pupil(s), {legs.Count} leg(s); size {(measured ? cb.size.ToString() : "?")}, ball radius {Radius:0.###}.");
        }

        // The body is the follow object's own collider reshaped into a head-sized ball, nothing added.
        private void TakeBody(Transform follow, Collider ball)
        {
            rb = follow.GetComponent<Rigidbody>();
            grab = follow.GetComponent<PhysGrabObject>();
            shape = ball;
            if (rb != null)
            {
                oldConstraints = rb.constraints;
                rb.constraints = RigidbodyConstraints.None;
                // The originals are saved before the death head's values or the damping floors
                // below overwrite them, and massTaken gates their restore.
                oldMass = rb.mass; oldDrag = rb.linearDamping; oldAngularDrag = rb.angularDamping;
                massTaken = true;
                if (sourceBody != null)                              // weigh and resist like the death head
                {
                    rb.mass = sourceBody.mass;
                    rb.linearDamping = sourceBody.linearDamping;
                    rb.angularDamping = sourceBody.angularDamping;
                }
            }
            if (shape == null) { Plugin.Log.LogWarning("Alter Mimic: no collider to shape into the head."); return; }
            var anchor = shape.transform.InverseTransformPoint(follow.position);   // head center in the ball's own frame
            // Only the x scale is read, so the ball's transform is taken as uniformly scaled. A
            // 0.18 m radius under scale 2 becomes a local radius of 0.09.
            var invScale = 1f / Mathf.Max(0.001f, shape.transform.lossyScale.x);            // world radius → ball's local (uniform)
            var radius = Radius * invScale;
            switch (shape)
            {
                case SphereCollider s: oldCenter = s.center; oldRadius = s.radius; s.center = anchor; s.radius = radius; break;
                // A height of twice the radius turns the capsule into a sphere. Its direction is
                // saved and restored but never changed here.
                case CapsuleCollider cap: oldCenter = cap.center; oldRadius = cap.radius; oldHeight = cap.height; oldDirection = cap.direction; cap.center = anchor; cap.radius = radius; cap.height = 2f * radius; break;
                // The box side is 0.9 of the ball's diameter. With a radius of 0.18 the side is
                // 0.324.
                case BoxCollider box: oldCenter = box.center; oldSize = box.size; box.center = anchor; box.size = Vector3.one * (2f * radius * 0.9f); break; // fits the ball
                // shape is cleared, so OnDestroy leaves this collider and its material untouched.
                // The Rigidbody changes above still apply and are still restored.
                default: Plugin.Log.LogWarning($"Alter Mimic: the collider '{shape.name}' is a {shape.GetType().Name}; can't reshape it into the head."); shape = null; return;
            }
            oldMaterial = shape.sharedMaterial;
            // One material is shared by every head and created only once. Maximum friction combine
            // means the lower of the two frictions never wins against this material.
            if (grippy == null) grippy = new PhysicsMaterial("Alter Mimic Head") { dynamicFriction = 0.9f, staticFriction = 1.0f, bounciness = 0.15f, frictionCombine = PhysicsMaterialCombine.Maximum, bounceCombine = PhysicsMaterialCombine.Average };
            shape.sharedMaterial = grippy;                           // it rolls with the friction of a head
            if (rb != null)
            {
                // Reset first, so the automatic center reflects the reshaped collider before it is
                // overridden.
                rb.ResetCenterOfMass();
                // a low center of mass keeps the head upright while it rolls
                rb.centerOfMass = rb.transform.InverseTransformPoint(follow.position - follow.up * Radius * 0.45f);
                // These floors are applied after copying the death head's damping, so they
                // override lower values copied from it.
                rb.angularDamping = Mathf.Max(rb.angularDamping, 2.5f);
                rb.linearDamping = Mathf.Max(rb.linearDamping, 0.3f);
            }
            R.Info($"Alter Mimic: the head's ball is the {shape.GetType().Name} '{shape.name}' (radius {Radius:0.###} m), grippy, angular damping {(rb != null ? rb.angularDamping : 0f):0.#}.");
        }

        private void OnDestroy()
        {
            // hand back the collider and body as they were before the head took them
            if (rb != null) rb.constraints = oldConstraints;
            // Constraints, mass and damping are restored whenever a body was taken.
            if (rb != null && massTaken) { rb.mass = oldMass; rb.linearDamping = oldDrag; rb.angularDamping = oldAngularDrag; }
            if (shape != null) shape.sharedMaterial = oldMaterial;
            switch (shape)
            {
                case SphereCollider s: s.center = oldCenter; s.radius = oldRadius; break;
                case CapsuleCollider cap: cap.center = oldCenter; cap.radius = oldRadius; cap.height = oldHeight; cap.direction = oldDirection; break;
                case BoxCollider box: box.center = oldCenter; box.size = oldSize; break;
            }
            // The center of mass is reset only after the collider shape is restored, so it is
            // computed from the original shape.
            if (rb != null && shape != null) rb.ResetCenterOfMass();
        }

        // Strips a copied prefab subtree down to meshes + transforms: no scripts, no colliders, no rigidbodies. Repeats until a
        // pass removes nothing, so components that could only go after their dependents are removed too.
        internal static void StripToMeshes(GameObject root)
        {
            for (var pass = 0; pass < 4; pass++)
            {
                var any = false;
                foreach (var c in root.GetComponentsInChildren<Component>(true))
                    if (c != null && !(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer) && !(c is SkinnedMeshRenderer))
                    {
                        // DestroyImmediate is needed because a deferred Destroy would leave the
                        // components in place while the copy is measured and shown this frame. A
                        // removal Unity refuses is skipped and retried on the next pass, up to 4
                        // passes.
                        try { UnityEngine.Object.DestroyImmediate(c); any = true; } catch { }
                    }
                if (!any) break;
            }
        }

        private static string PathOf(Transform root, Transform t)
        {
            var parts = new List<string>();
            for (; t != null && t != root; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts);
        }

        private static void Map(Transform srcRoot, Transform copyRoot, MeshRenderer[] source, List<Renderer> into)
        {
            if (source == null) return;
            foreach (var r in source)
            {
                if (r == null) continue;
                // This only works because stripping keeps every Transform, so the names and
                // hierarchy paths are unchanged. Renderers not found in the copy are skipped.
                var found = copyRoot.Find(PathOf(srcRoot, r.transform));
                var copyR = found != null ? found.GetComponent<Renderer>() : null;
                if (copyR != null) into.Add(copyR);
            }
        }

        private void Fallback()
        {
            var s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(s.GetComponent<Collider>());
            s.transform.SetParent(transform, false);
            s.transform.localScale = Vector3.one * 0.3f;
        }

        // --- behaviour ---

        internal void SetPossessed(bool on)
        {
            // Repeating the same state is a no-op, so the start and stop sounds play only on an
            // actual change.
            if (on == possessed) return;
            possessed = on;
            foreach (var l in legs) if (l != null) l.SetActive(on);
            if (particle != null) particle.SetActive(on);
            Tint(eyes, eyeColor, on);
            Tint(pupils, pupilColor, on);
            var snd = on ? startSound : stopSound;
            if (snd != null) { try { snd.Play(transform.position, 1f, 1f, 1f, 1f); } catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: possession sound failed: {e}"); } }
        }

        internal void Charge(float seconds)
        {
            // The 0.05 s floor keeps chargeTotal above zero, because LateUpdate divides by it.
            chargeTotal = chargeLeft = Mathf.Max(0.05f, seconds);
            Play(chargeSound);
        }

        internal void Hop(bool longJump)
        {
            // A hop ends any charge still running. The stretch then decays at 5 per second, so it
            // lasts 0.2 s.
            chargeLeft = 0f;
            stretch = 1f;
            Play(longJump && longJumpSound != null ? longJumpSound : jumpSound);
        }

        private void Play(Sound s)
        {
            if (s == null) return;
            try { s.Play(transform.position, 1f, 1f, 1f, 1f); } catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: head sound failed: {e}"); }
        }

        // Squash-stretch on the copied meshes — a squeeze over the charge, a stretch after the hop — plus the restless
        // wobble while the form is armed.
        private void LateUpdate()
        {
            if (model == null) return;
            var sq = 0f;
            if (chargeLeft > 0f)
            {
                chargeLeft -= Time.deltaTime;
                var t = 1f - Mathf.Clamp01(chargeLeft / chargeTotal);   // 0 → 1 over the wind-up
                // The sine term adds a trembling that grows with the wind-up, up to ±0.015.
                sq = Mathf.SmoothStep(0f, 1f, t) * 0.3f + Mathf.Sin(Time.time * 60f) * 0.015f * t;
            }
            else if (stretch > 0f) { stretch = Mathf.Max(0f, stretch - Time.deltaTime * 5f); sq = -0.18f * stretch; }
            // A positive sq squashes: y shrinks by sq while x and z grow by half of it. At a full
            // charge (0.3) y is 0.7 and x/z are 1.15. Right after a hop (−0.18) y is 1.18 and x/z
            // are 0.91.
            model.localScale = new Vector3(modelScale.x * (1f + sq * 0.5f), modelScale.y * (1f - sq), modelScale.z * (1f + sq * 0.5f));
            // The jitter is re-randomized every frame, up to 15% of the radius and 12° per axis.
            // SetArmed(false) puts back the rest pose, which LateUpdate stops overwriting.
            if (armed)
                { model.localPosition = modelPos + Random.insideUnitSphere * (Radius * 0.15f); model.localRotation = modelRot * Quaternion.Euler(Random.insideUnitSphere * 12f); }
        }

        private void MakeVoice(PlayerAvatar who)
        {
            // The flag is set first, so a voice that fails to build is not retried on every line.
            voiceTried = true;
            var src = VoiceChatField != null && who != null ? VoiceChatField.GetValue(who) as PlayerVoiceChat : null;
            // If the target's own voice chat isn't reachable, the local player's is used.
            if (src == null) src = PlayerVoiceChat.instance;
            if (src == null || src.TTSprefab == null) { Plugin.Log.LogWarning("Alter Mimic: no TTS prefab found; the head can't talk."); return; }

            var go = UnityEngine.Object.Instantiate(src.TTSprefab, transform);
            go.name = "Alter Mimic Voice";
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            voice = go.GetComponent<TTSVoice>() ?? go.GetComponentInChildren<TTSVoice>();
            var au = voice != null ? voice.GetComponent<AudioSource>() : null;
            if (au != null)
            {
                au.spatialBlend = 1f;
                if (src.mixerTTSSound != null) au.outputAudioMixerGroup = src.mixerTTSSound;
                var low = au.GetComponent<AudioLowPassLogic>();
                if (low != null) { try { FetchField?.SetValue(low, true); low.Setup(); } catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: voice muffling setup failed: {e}"); } }
            }

            var tts = src.ttsVoice;
            if (voice != null && tts != null)
            {
                try
                {
                    // Copying the voice number and base frequency makes the head speak with the
                    // target's TTS voice. A type mismatch in the cast is caught below.
                    if (VoiceNumField != null) voice.setVoice((int)VoiceNumField.GetValue(tts));
                    if (VoiceFreqField != null) VoiceFreqField.SetValue(voice, VoiceFreqField.GetValue(tts));
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: copying the voice failed: {e}"); }
            }

            var w = new GameObject("Alter Mimic Words");
            w.transform.SetParent(transform, false);
            w.transform.localPosition = Vector3.up * (Radius + 0.25f);
            words = w.AddComponent<SemiWorldText>();
            R.Info($"Alter Mimic: the head has its own voice ({(voice != null ? "TTS ready" : "NO TTS")}, {(au != null ? "3D sound" : "no audio source")}) and floating text.");
        }

        internal void Say(string line, PlayerAvatar who)
        {
            if (string.IsNullOrEmpty(line)) return;
            if (!voiceTried) MakeVoice(who);
            // Worked example: "come over here" has 3 words and 14 characters, giving max(2.35,
            // 2.8) = 2.8 s on screen.
            var hold = Mathf.Max(1f + 0.45f * line.Split(' ').Length, 0.2f * line.Length);   // roughly talking speed
            try
            {
                var lang = "en-US";                                  // TTSSpeakNow needs a locale code
                // The locale falls back to en-US when the method is missing or returns null.
                if (LocalizationManager.instance != null && LocaleMethod != null) lang = LocaleMethod.Invoke(LocalizationManager.instance, null) as string ?? lang;
                if (voice != null) voice.TTSSpeakNow(line, false, lang);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: speaking failed: {e}"); }
            // the floating words have their own guard; on error they are dropped for good
            try { if (words != null) words.ShowText(line, hold); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: showing the words failed: {e}"); words = null; }
        }

        private static void Tint(List<Renderer> list, Color color, bool on)
        {
            var block = new MaterialPropertyBlock();
            foreach (var r in list)
            {
                if (r == null) continue;
                // Reading the existing block first keeps any other overrides already set on the
                // renderer.
                r.GetPropertyBlock(block);
                block.SetFloat(OverlayAmount, on ? 1f : 0f);
                block.SetColor(OverlayColor, color);
                r.SetPropertyBlock(block);
            }
        }

        // Being seen by a living local player: the death-head sighting with screen shake, scare sound and the "object seen"
        // marker, then the dead-teammate look for 2 s. deathSeenTimer is shared per player, so a running timer means someone
        // else is already handling it.
        private void Update()
        {
            // While the effect runs, detection is skipped entirely.
            if (seenEffect > 0f) { SeenEffectTick(); return; }
            // seen latches, so each head triggers the sighting at most once in its lifetime.
            if (seen || PlayerController.instance == null || !R.Alive(PlayerAvatar.instance)) return;
            var cam = Camera.main;
            if (cam == null) return;
            var at = transform.position;
            var from = cam.transform.position;
            if (Vector3.Distance(from, at) > 10f || !SemiFunc.OnScreen(at, -0.15f, -0.15f)) return;
            // anything in the way but the head's own body hides it
            if (Physics.Linecast(from, at, out var hit, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
                && (rb == null || hit.rigidbody != rb))
                return;
            seen = true;
            // seen is already latched at this point, so a sighting that loses to a running shared
            // timer is dropped for this head for good; it does not retry later.
            if (DeathSeenTimer != null && (float)DeathSeenTimer.GetValue(PlayerController.instance) > 0f) { return; }
            // This claims the per-player timer for 30 s, so other heads and the game's own
            // sighting stand down.
            DeathSeenTimer?.SetValue(PlayerController.instance, 30f);
            try
            {
                if (GameDirector.instance != null)
                {
                    GameDirector.instance.CameraImpact.Shake(2f, 0.5f);
                    GameDirector.instance.CameraShake.Shake(2f, 1f);
                }
                if (AudioScare.instance != null && seenSound != null) AudioScare.instance.PlayCustom(seenSound, 0.3f, 60f);
                if (ValuableDiscover.instance != null && grab != null) ValuableDiscover.instance.New(grab, ValuableDiscoverGraphic.State.Bad, null);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: the 'seen' effect failed: {e}"); }
            seenEffect = 2f;                                        // hold the dead-teammate look for 2 s
            R.Info("Alter Mimic: (this game) you saw the head: the dead-teammate effect plays.");
        }

        // The dead-teammate look, applied every frame while it lasts: zoom, vignette, desaturation, contrast and a light shake.
        private void SeenEffectTick()
        {
            // The overrides are re-applied every frame because each one only lasts briefly. An
            // exception ends the effect at once.
            seenEffect -= Time.deltaTime;
            try
            {
                if (CameraZoom.Instance != null) CameraZoom.Instance.OverrideZoomSet(75f, 0.1f, 0.25f, 0.25f, gameObject, 150);
                if (PostProcessing.Instance != null)
                {
                    PostProcessing.Instance.VignetteOverride(Color.black, 0.4f, 1f, 1f, 0.5f, 0.1f, gameObject, 999);
                    PostProcessing.Instance.SaturationOverride(-50f, 1f, 0.5f, 0.1f, gameObject, 999);
                    PostProcessing.Instance.ContrastOverride(5f, 1f, 0.5f, 0.1f, gameObject, 999);
                }
                if (GameDirector.instance != null)
                {
                    // The shake is scaled by deltaTime, so its total over the 2 s does not depend
                    // on frame rate.
                    GameDirector.instance.CameraImpact.Shake(10f * Time.deltaTime, 0.1f);
                    GameDirector.instance.CameraShake.Shake(10f * Time.deltaTime, 1f);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic: the 'seen' effect failed: {e}"); seenEffect = 0f; }
        }
    }

    // Logs the damage the mimic's EnemyHealth.Hurt receives.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    internal static class MimicHealthProbe
    {
        static void Prefix(EnemyHealth __instance, int _damage)
        {
            if (__instance == null || __instance.GetComponent<AlterMimic>() == null) return;
            // As a prefix, this logs the health before this hit is applied.
            R.Info($"Alter Mimic: hit for {_damage} ({__instance.health} max, dead {R.EnemyDead(__instance)}).");
        }
    }

    // Hit/death flinch on the possession form, applied on every client where the hurt and death RPCs run.
    [HarmonyPatch]
    internal static class MimicHurtVisuals
    {
        [HarmonyPostfix, HarmonyPatch(typeof(EnemyHealth), "HurtRPC")]
        static void Hurt(EnemyHealth __instance) { var m = __instance != null ? __instance.GetComponent<AlterMimic>() : null; if (m != null) m.HurtVisual(); }

        [HarmonyPostfix, HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
        static void Death(EnemyHealth __instance) { var m = __instance != null ? __instance.GetComponent<AlterMimic>() : null; if (m != null) m.HurtVisual(); }
    }
}
