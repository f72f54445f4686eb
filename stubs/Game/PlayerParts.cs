// Stand-in for the game's player parts (game stand-in, not the real game): PlayerVoiceChat, TTSVoice,
// AudioLowPassLogic, PlayerDeathHead, PlayerAvatarVisuals, PlayerAvatarRightArm, PlayerEyes,
// FlashlightController, PlayerCosmetics and PlayerMaterial.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

// A player's voice: the microphone through audioSource, and the text-to-speech voice ttsVoice.
public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public GameObject TTSprefab;
    public AudioMixerGroup mixerTTSSound;
    public TTSVoice ttsVoice;
    public AudioLowPassLogic lowPassLogic;
    internal PlayerAvatar playerAvatar;
    internal AudioSource audioSource;
    internal float clipLoudness, clipLoudnessNoTTS, clipLoudnessTTS;
    // How loud the player's microphone is while they talk.
    internal float micLevel = 0.3f;

    // Each frame the voice is played: full volume, unmuffled, loudness from the microphone and the TTS.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (audioSource != null) audioSource.volume = 1f;
        if (lowPassLogic != null) lowPassLogic.Volume = 1f;
        clipLoudnessNoTTS = micLevel;
        var tts = ttsVoice != null ? ttsVoice.GetComponent<AudioSource>() : null;
        clipLoudnessTTS = tts != null && tts.isPlaying ? 0.5f * tts.volume : 0f;
        clipLoudness = clipLoudnessNoTTS + clipLoudnessTTS;
    }
}

public class TTSVoice : MonoBehaviour
{
    [SerializeField] private int activeVoiceNum;
    [SerializeField] internal float voiceBaseFrequency = 200f;

    public void setVoice(int voice) { activeVoiceNum = voice; }

    // Speaks the text: about 0.07 s a character.
    public void TTSSpeakNow(string text, bool crouch, string locale)
    {
        if (string.IsNullOrEmpty(text)) return;
        Console.WriteLine($"[game] TTS (voice {activeVoiceNum}): \"{text}\"");
        var source = GetComponent<AudioSource>();
        if (source != null) source.PlayFor(0.07f * text.Length);
    }
}

// The muffling of a voice; Volume is how much of it gets through.
public class AudioLowPassLogic : MonoBehaviour
{
    [SerializeField] internal float Volume = 1f;
    [SerializeField] internal bool Fetch;

    public void Setup()
    {
        var source = GetComponent<AudioSource>();
        if (Fetch && source != null) Volume = source.volume;
    }
}

// The head a dead player leaves behind.
public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public GameObject meshParent;
    public MeshRenderer[] eyeRenderers = new MeshRenderer[0];
    public MeshRenderer[] pupilRenderers = new MeshRenderer[0];
    public Color spectatedColorEye, spectatedColorPupil;
    public Sound spectatedSoundStart, spectatedSoundStop, spectatedJumpShortSound, spectatedJumpLongSound, spectatedJumpChargeSound;
    public GameObject spectatedParticle;
    [SerializeField] private AudioClip seenSound;

    internal void SetSeenSound(AudioClip clip) { seenSound = clip; }
}

// The body the others see: placed where the avatar is (or on its tumble), animated from its state.
public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isMenuAvatar;
    public Animator animator;
    private float visualTumbleFollowLerp;
    private float jumpTimer;
    private Transform headTransform;

    private void Awake()
    {
        if (animator == null) animator = GetComponent<Animator>();
        headTransform = transform.Find("Head");
    }

    public void JumpImpulse() { jumpTimer = 0.4f; }

    private void LateUpdate()
    {
        jumpTimer = Mathf.Max(0f, jumpTimer - Time.deltaTime);
        var p = playerAvatar;
        if (p == null || isMenuAvatar) return;
        var tumble = p.tumble;
        if (p.isTumbling && tumble != null && tumble.followPosition != null)
        {
            visualTumbleFollowLerp = Mathf.Min(1f, visualTumbleFollowLerp + Time.deltaTime * 4f);
            transform.position = Vector3.Lerp(transform.position, tumble.followPosition.position, visualTumbleFollowLerp);
            transform.rotation = Quaternion.Slerp(transform.rotation, tumble.followPosition.rotation, visualTumbleFollowLerp);
        }
        else
        {
            visualTumbleFollowLerp = 0f;
            transform.SetPositionAndRotation(p.clientPositionCurrent, p.clientRotationCurrent);
        }
        // The head tilts with where the player looks.
        if (headTransform != null && p.localCamera != null)
        {
            float pitch = Mathf.DeltaAngle(0f, p.localCamera.transform.eulerAngles.x);
            headTransform.localRotation = Quaternion.Euler(Mathf.Clamp(pitch, -40f, 40f) * 0.5f, 0f, 0f);
        }
        if (animator == null) return;
        bool jumping = jumpTimer > 0f;
        animator.SetBool("Moving", p.isMoving);
        animator.SetBool("Sprinting", p.isSprinting);
        animator.SetBool("Tumbling", p.isTumbling);
        animator.SetBool("Jumping", jumping);
        animator.SetBool("Falling", !p.isGrounded && !jumping && !p.isTumbling);
        animator.SetBool("Grabbing", p.physGrabber != null && p.physGrabber.BeamActive);
    }
}

// The right arm: held out toward the grab while the beam is on, resting otherwise.
public class PlayerAvatarRightArm : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Vector3 basePose;
    public Vector3 grabberPose = new Vector3(-80f, 0f, 0f);
    public Transform grabberOrb;
    private Vector3 poseNew;
    private float grabberPoseOverrideTimer;

    private void Update()
    {
        bool grabbing = playerAvatar != null && playerAvatar.physGrabber != null && playerAvatar.physGrabber.BeamActive;
        if (grabbing) grabberPoseOverrideTimer = 0.2f;
        else grabberPoseOverrideTimer = Mathf.Max(0f, grabberPoseOverrideTimer - Time.deltaTime);
        poseNew = grabberPoseOverrideTimer > 0f ? grabberPose : basePose;
        transform.localRotation = Quaternion.Euler(poseNew);
    }
}

// The eyes turn to the nearest player who is talking.
public class PlayerEyes : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform eyeLeft, eyeRight;
    private PlayerAvatar currentTalker;

    private void Start()
    {
        currentTalker = null;
        if (eyeLeft == null) eyeLeft = transform.Find("Eye Left");
        if (eyeRight == null) eyeRight = transform.Find("Eye Right");
    }

    private void Update()
    {
        // A talker who went quiet or away is let go of.
        if (currentTalker != null && (currentTalker.voiceChat.clipLoudness < 0.05f
            || Vector3.Distance(currentTalker.transform.position, transform.position) > 6f))
            currentTalker = null;
        if (currentTalker == null && GameDirector.instance != null)
        {
            float best = 6f;
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (p == null || p == playerAvatar || p.isDisabled || p.voiceChat == null || p.voiceChat.clipLoudness < 0.05f) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < best) { best = d; currentTalker = p; }
            }
        }
        Vector3 look = transform.position + transform.forward;
        if (currentTalker != null)
            look = currentTalker.PlayerVisionTarget != null && currentTalker.PlayerVisionTarget.VisionTransform != null
                ? currentTalker.PlayerVisionTarget.VisionTransform.position : currentTalker.transform.position + Vector3.up * 1.5f;
        foreach (var eye in new[] { eyeLeft, eyeRight })
            if (eye != null && (look - eye.position).sqrMagnitude > 1e-6f) eye.rotation = Quaternion.LookRotation(look - eye.position);
    }
}

// The head lamp: it follows a point on the body and is on while its player is up.
public class FlashlightController : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool mirrorClient = true;
    public Transform FollowTransformClient;
    public Light spotlight;

    private void LateUpdate()
    {
        if (FollowTransformClient != null)
            transform.SetPositionAndRotation(FollowTransformClient.position, FollowTransformClient.rotation);
        if (mirrorClient && spotlight != null) spotlight.enabled = playerAvatar != null && !playerAvatar.isDisabled;
    }
}

// Where cosmetics sit on the body.
public class PlayerCosmetics : MonoBehaviour
{
    [Serializable]
    public class CosmeticParent
    {
        public string name;
        public Transform parent;
    }

    public List<CosmeticParent> cosmeticParents = new List<CosmeticParent>();
    private CosmeticParent hatParent;

    private void Awake() { hatParent = cosmeticParents.Find(c => c != null && c.name == "head"); }
}

// The body's own material: it flashes red when the player is hurt.
public class PlayerMaterial : MonoBehaviour
{
    public Renderer bodyRenderer;
    private Material material;
    private float hurtTimer;

    private void Awake() { if (bodyRenderer != null) material = bodyRenderer.sharedMaterial; }

    internal void Hurt() { hurtTimer = 0.3f; Overlay(1f); }

    private void Update()
    {
        if (hurtTimer <= 0f) return;
        hurtTimer -= Time.deltaTime;
        if (hurtTimer <= 0f) Overlay(0f);
    }

    private void Overlay(float amount)
    {
        if (material == null) return;
        material.SetColor("_ColorOverlay", Color.red);
        material.SetFloat("_ColorOverlayAmount", amount);
    }
}
