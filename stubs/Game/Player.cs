// Stand-in for the game's player classes (game stand-in, not the real game): PlayerAvatar, PlayerHealth,
// PlayerController, PlayerVisionTarget, PlayerLocalCamera, PlayerTumble, RoomVolumeCheck, MapToolController,
// PlayerHealthGrab, StaticGrabObject and Materials.MaterialTrigger. PlayerFactory builds the players.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerLocalCamera localCamera;
    public MapToolController mapToolController;
    public FlashlightController flashlightController;
    public PlayerHealthGrab healthGrab;
    public Materials.MaterialTrigger MaterialTrigger;
    public Sound jumpSound, landSound, tumbleStartSound, tumbleStopSound;

    // The game keeps these to itself; the mod reaches them by name.
    internal string playerName;
    internal string steamID;
    internal bool isLocal, isDisabled, deadSet;
    internal PlayerVoiceChat voiceChat;
    internal PlayerDeathHead playerDeathHead;
    internal PlayerTumble tumble;
    private float investigateTimer;
    internal Vector3 clientPosition, clientPositionCurrent;
    internal Quaternion clientRotationCurrent = Quaternion.identity;
    internal bool isMoving, isSprinting, isGrounded = true, isTumbling;
    internal float InputAnalogAmount;
    internal Vector3 rbVelocity, rbVelocityRaw;

    [NonSerialized] internal bool walking;
    [NonSerialized] internal Vector3 walkTarget;
    [NonSerialized] private Vector3 lastPosition;
    [NonSerialized] private bool placed;

    private void Update()
    {
        Vector3 pos = transform.position;
        if (!placed) { placed = true; lastPosition = pos; }
        if (walking && !isDisabled)
        {
            float speed = PlayerController.instance != null ? PlayerController.instance.MoveSpeed : 3f;
            Vector3 to = walkTarget - pos;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to);
            pos = Vector3.MoveTowards(pos, walkTarget, speed * Time.deltaTime);
            transform.position = pos;
            if ((pos - walkTarget).sqrMagnitude < 0.0001f) walking = false;
        }
        Vector3 v = (pos - lastPosition) / Mathf.Max(Time.deltaTime, 1e-4f);
        lastPosition = pos;
        rbVelocityRaw = v;
        rbVelocity = Quaternion.Inverse(transform.rotation) * v;
        isMoving = new Vector3(v.x, 0f, v.z).sqrMagnitude > 0.01f;
        isSprinting = isMoving && PlayerController.instance != null && v.magnitude > PlayerController.instance.MoveSpeed + 0.5f;
        isGrounded = true;
        InputAnalogAmount = isMoving ? 1f : 0f;
        clientPosition = clientPositionCurrent = pos;
        clientRotationCurrent = transform.rotation;
    }

    // Health reached zero: the player is out, and their head lies where they fell.
    internal void Die()
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        walking = false;
        PlayerFactory.Release(this);
        Console.WriteLine($"[game] {playerName} died");
        var body = GetComponent<Collider>();
        if (body != null) body.enabled = false;
        if (playerAvatarVisuals != null) playerAvatarVisuals.gameObject.SetActive(false);
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position + Vector3.up * 0.4f;
            playerDeathHead.gameObject.SetActive(true);
        }
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    private PlayerAvatar playerAvatar;

    internal PlayerAvatar Avatar { get { return playerAvatar != null ? playerAvatar : GetComponent<PlayerAvatar>(); } }

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        var p = Avatar;
        if (damage <= 0 || health <= 0 || (p != null && p.deadSet)) return;
        health = Mathf.Max(0, health - damage);
        string who = p != null ? p.playerName : name;
        Console.WriteLine($"[game] {who} hurt: {health} HP");
        var look = p != null && p.playerAvatarVisuals != null ? p.playerAvatarVisuals.GetComponent<PlayerMaterial>() : null;
        if (look != null) look.Hurt();
        if (health == 0 && p != null) p.Die();
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool unused)
    {
        Hurt(damage, savingGrace, enemyIndex);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float MoveSpeed = 3f;
    public float SprintSpeed = 5f;
    public float SprintSpeedUpgrades;
    private float deathSeenTimer;

    private void Update()
    {
        if (deathSeenTimer > 0f) deathSeenTimer = Mathf.Max(0f, deathSeenTimer - Time.deltaTime);
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerLocalCamera : MonoBehaviour
{
    private PlayerAvatar playerAvatar;
}

// The body while it is tumbling; the curled-up visuals follow followPosition.
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform followPosition;
    private bool isTumbling;
    private PhysGrabObject physGrabObject;

    private void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); }
}

// The room volumes around the player, found again each frame.
public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

    private void Update()
    {
        CurrentRooms.Clear();
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (var rv in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.InstanceID))
        {
            var zone = rv.GetComponent<Collider>();
            if (zone != null && zone.enabled && zone.bounds.Contains(at)) CurrentRooms.Add(rv);
        }
    }
}

public class MapToolController : MonoBehaviour
{
    private bool Active;
    public Transform VisualTransform;
    public Transform PlayerLookTarget;
}

public class PlayerHealthGrab : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    private StaticGrabObject staticGrabObject;
}

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
}

namespace Materials
{
    // What the player stands on, for footstep sounds.
    [Serializable]
    public class MaterialTrigger { }
}
