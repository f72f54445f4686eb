/*
 * A state machine on the host drives a player-shaped body, and the body on every other copy only
 * follows what it is sent. On the host, StartHost picks the first state. Each Update first checks
 * for lost health, then runs the current state's tick, which walks the body along NavMesh paths,
 * turns its gaze with timed flicks and pans, and changes state through SetState; position and look
 * then go out every 0.1 s. On a non-host copy, ClientTick only eases the body toward the last
 * values handed to NetState. Grabs, tumbles, standing up, the gun and each pellet are applied on
 * the host and repeated elsewhere through GrabLocal, TumbleLocal, StandLocal, ShowGun and Fire, so
 * both sides drive the same rig code.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace IxreVia
{
    // The semibot: a copy of a player's robot body that walks up to
    // someone, talks, roams the room and carries valuables off for a
    // while. Being hurt knocks it into tumble form; once it stands up
    // it draws a shotgun, fires a few shots and runs away until nobody
    // sees it.
    //
    // The host runs the brain and sends the body's position, yaw and
    // pitch ten times a second, plus what it does (grab, tumble, stand,
    // shoot). Every client runs its own copy of the body and eases
    // towards the received state.
    internal class MimicSemibot : MonoBehaviour
    {
        /// <summary>
        /// Owner's Health feeds TakeHit and HurtCheck, and its SendOthers carries each host action
        /// to the other clients.
        /// </summary>
        internal AlterMimic Owner;
        /// <summary>
        /// The body; nearly every method reads or writes its feet, yaw, look angles and movement
        /// flags, and most return early once it is null.
        /// </summary>
        internal SemibotRig Rig;
        internal PlayerAvatar LookOf;

        /// <summary>
        /// Speaks from the head; the Plead state polls its Speaking flag to wait out the warning
        /// line.
        /// </summary>
        private MimicSpeaker speaker;
        private MimicGun gun;
        /// <summary>
        /// True while the shotgun is out; ShowGun compares against it so a repeated call does
        /// nothing, and LateUpdate only places the gun while it is set.
        /// </summary>
        private bool gunOut;
        private const float GunHold = 0.9f;        // hand position, held in front
        /// <summary>
        /// The damage capsule; its collider is excluded from collisions with the curled-up body and
        /// carried objects, and from pellet and sight rays.
        /// </summary>
        private MimicBotHitbox hitbox;
        /// <summary>
        /// Defaults kept only when Speeds finds no PlayerController; otherwise both come from that
        /// controller.
        /// </summary>
        private float walkSpeed = 2.5f;
        private float sprintSpeed = 5f;

        // Client interpolation.
        private Vector3 netFeet;
        /// <summary>
        /// The previous received feet position; with netFeet it gives the velocity ClientTick
        /// extrapolates with.
        /// </summary>
        private Vector3 netPrevFeet;
        /// <summary>
        /// Seconds between the last two updates, clamped to 0.05-0.5; it starts at 0.1, the host's
        /// send interval.
        /// </summary>
        private float netGap = 0.1f;
        private float netYaw;
        private float netPitch;
        /// <summary>
        /// Time the last update arrived; 0 means none yet, so the first update leaves netGap at its
        /// default.
        /// </summary>
        private float netAt;
        /// <summary>
        /// Movement bits from the host, decoded in ClientTick.
        /// </summary>
        private int netFlags;

        // Brain.
        private bool host;
        /// <summary>
        /// Time SetState last ran; the tumble settle, plead wait, approach and flee timeouts all
        /// measure their age from it.
        /// </summary>
        private float stateStart;
        /// <summary>
        /// End time for the timed states Greet, LookAround, GunIdle and GunDraw.
        /// </summary>
        private float stateUntil;
        /// <summary>
        /// -1 until the warning line is judged over; after that, the time the help line is due.
        /// </summary>
        private float pleadGapUntil = -1f;
        private PlayerAvatar greet;
        /// <summary>
        /// Health seen on the last HurtCheck; -1 until the first reading, which is only recorded.
        /// </summary>
        private int lastHp = -1;
        /// <summary>
        /// Direction of the latest TakeHit; HurtCheck uses it to pick the throw and then zeroes it.
        /// </summary>
        private Vector3 lastHurtDir;
        private float nextNet;
        /// <summary>
        /// Next time a chasing state may replan; setting it to 0 forces a replan on the next tick.
        /// </summary>
        private float nextPath;
        /// <summary>
        /// Corners of the current NavMesh path; only a successful PathTo replaces them.
        /// </summary>
        private readonly List<Vector3> path = new List<Vector3>();
        private Step step;
        private float roamStart;
        /// <summary>
        /// Deadline of the current roam step: the give-up time for Move, the end of Search or
        /// Pause.
        /// </summary>
        private float stepUntil;
        private float carryUntil;
        /// <summary>
        /// Center for RandomSpot: where roaming began, or the feet when fleeing falls back to a
        /// random spot.
        /// </summary>
        private Vector3 roamAnchor;
        /// <summary>
        /// The valuable the current move heads for, or null for a plain random spot; it changes how
        /// short Follow stops and where the search glances first.
        /// </summary>
        private PhysGrabObject goalValuable;
        private bool moveSprint;
        private float nextLookCheck;
        private int shotsLeft;
        private float nextShot;
        /// <summary>
        /// Player the Shoot state last chased; a different nearest player forces a replan.
        /// </summary>
        private PlayerAvatar chaseTarget;
        /// <summary>
        /// -1 while any living player sees the chest, else the time that stopped.
        /// </summary>
        private float unseenSince;
        private float nextFleePick;
        private int fleeTries;
        /// <summary>
        /// Index of the corner being walked to; PathTo sets it to 1 because corner 0 is the start.
        /// </summary>
        private int corner;
        private NavMeshPath navPath;
        /// <summary>
        /// Feet position at the last stuck check in Follow; with progressCheck, less than 0.25 m of
        /// travel in 1.5 s counts as stuck.
        /// </summary>
        private Vector3 progressAt;
        private float progressCheck;
        /// <summary>
        /// Center of the random glances in Pan; SetState, Take and the start of a search set it to
        /// the body's yaw.
        /// </summary>
        private float homeYaw;

        // Look direction: glances to random spots, quick turns toward
        // something.
        private float watchThreshold;
        /// <summary>
        /// When Pan picks its next glance; 0 makes it glance at once.
        /// </summary>
        private float nextFlick;
        /// <summary>
        /// Start and end angles of the running look turn; Flick blends them over flickDur seconds
        /// from flickStart.
        /// </summary>
        private float flickFromYaw;
        private float flickToYaw;
        private float flickFromPitch;
        private float flickToPitch;
        private float flickStart;
        private float flickDur;

        /// <summary>
        /// Order matters: HurtCheck only tumbles the bot in states declared up to Roam, so a state
        /// inserted before Tumble would become knockable.
        /// </summary>
        internal enum State
        {
            Approach,
            Greet,
            LookAround,
            Plead,
            Roam,
            Tumble,
            GunIdle,
            GunDraw,
            Shoot,
            Flee,
            Gone,
            Dead
        }

        /// <summary>
        /// Sub-steps of Roam: Pick chooses a destination, Move follows the path, Search glances
        /// about for something to take, Pause waits before the next Pick.
        /// </summary>
        private enum Step
        {
            Pick,
            Move,
            Search,
            Pause
        }

        /// <summary>
        /// Builds the rig first and returns null with no component made when there is no player to
        /// copy or the rig can't be made; only then are the component, speaker, gun and hit box
        /// created.
        /// </summary>
        internal static MimicSemibot Create(AlterMimic owner, PlayerAvatar look, Vector3 feet, float yaw)
        {
            if (look == null) { Plugin.Log.LogWarning("Alter Mimic: no player to copy for the semibot."); return null; }
            // The spawn point is snapped to the NavMesh within 1.5 m, so the first path query
            // starts on it.
            feet = Ground(feet);
            SemibotRig rig = SemibotRig.Create(look, feet, yaw);
            if (rig == null) { return null; }

            MimicSemibot b = new GameObject("Alter Mimic Semibot").AddComponent<MimicSemibot>();
            b.Owner = owner;
            b.Rig = rig;
            b.LookOf = look;
            // The bot's words come from where its head is.
            b.speaker = MimicSpeaker.Create(rig.transform, Vector3.up * rig.EyeHeight, 0.45f, look);
            // May come back null; the log line says so, and the GunDraw state then flees instead
            // of shooting.
            b.gun = MimicGun.Create();
            // One damage collider that always matches the (lying-down or
            // upright) body.
            b.hitbox = MimicBotHitbox.Create(b, rig.EyeHeight + 0.25f);
            // Its curled-up form must not collide with its own hit box.
            Collider tumble = rig.TumbleCollider;
            if (tumble != null && b.hitbox.Capsule != null)
            {
                Physics.IgnoreCollision(tumble, b.hitbox.Capsule, true);
            }
            b.Speeds(look);
            // Seeding both received positions with the spawn point makes the first extrapolated
            // velocity zero.
            b.netFeet = b.netPrevFeet = feet;
            b.netYaw = yaw;
            R.Info($"Alter Mimic: the semibot ({R.Name(look)}'s look) is at {feet}; walk {b.walkSpeed:0.##} m/s, sprint {b.sprintSpeed:0.##} m/s; gun {(b.gun != null ? "ready" : "MISSING")}.");
            return b;
        }

        /// <summary>
        /// Walk speed is the controller's MoveSpeed; sprint is its SprintSpeed minus its
        /// SprintSpeedUpgrades plus the copied player's upgrade entry, found by steamID and floored
        /// at 0. Example: SprintSpeed 7, SprintSpeedUpgrades 2 and an entry of 1 give 6.
        /// </summary>
        private void Speeds(PlayerAvatar look)
        {
            PlayerController pc = PlayerController.instance;
            if (pc == null) { return; }
            walkSpeed = pc.MoveSpeed;
            int upgrade = 0;
            string steamId = SemibotRig.Get<string>(look, "steamID");
            if (!string.IsNullOrEmpty(steamId)
                && StatsManager.instance != null && StatsManager.instance.playerUpgradeSpeed != null)
            {
                StatsManager.instance.playerUpgradeSpeed.TryGetValue(steamId, out upgrade);
            }
            sprintSpeed = pc.SprintSpeed - pc.SprintSpeedUpgrades + Mathf.Max(0, upgrade);
        }

        /// <summary>
        /// The rig, gun and hit box were made as separate objects in Create, so they are destroyed
        /// here along with this component.
        /// </summary>
        private void OnDestroy()
        {
            if (Rig != null) { Destroy(Rig.gameObject); }
            if (gun != null) { Destroy(gun.gameObject); }
            if (hitbox != null) { Destroy(hitbox.gameObject); }
        }

        /// <summary>
        /// Falls back to this object's own position once the rig is gone.
        /// </summary>
        internal Vector3 Feet
        {
            get { return Rig != null ? Rig.Feet : transform.position; }
        }

        // Where it looks and shoots from: upright above the feet, lying
        // down above the body's center.
        private Vector3 EyePos
        {
            get
            {
                Vector3 at = Rig.Tumbling && Rig.TumbleBody != null ? Rig.TumbleBody.position : Rig.Feet;
                return at + Vector3.up * Rig.EyeHeight;
            }
        }

        // The middle of the body, upright or lying down.
        internal Vector3 Chest
        {
            get
            {
                return Rig.Tumbling && Rig.TumbleBody != null
                    ? Rig.TumbleBody.position
                    : Rig.Feet + Vector3.up * (Rig.EyeHeight * 0.7f);
            }
        }

        /// <summary>
        /// Unit vector of the current look; under Unity's Euler convention a positive pitch tilts
        /// it down, the same sign Pitch returns.
        /// </summary>
        private Vector3 LookDir
        {
            get { return Quaternion.Euler(Rig.LookPitch, Rig.LookYaw, 0f) * Vector3.forward; }
        }

        internal void Speak(string line)
        {
            if (speaker != null) { speaker.Say(line); }
        }

        // Whether the thing behind this impact detector is what the bot
        // holds.
        internal bool IsHolding(PhysGrabObjectImpactDetector d)
        {
            // A child test, so an impact detector on any part of the held object counts.
            return d != null && Rig != null && Rig.Held != null &&
                d.transform.IsChildOf(Rig.Held.transform);
        }

        /// <summary>
        /// Runs after every Update, so the hit box and gun follow wherever this frame's brain or
        /// interpolation put the body; the hit box height matches the one given in Create.
        /// </summary>
        private void LateUpdate()
        {
            if (Rig == null)
            {
                return;
            }
            if (hitbox != null)
            {
                hitbox.Place(Rig.Tumbling && Rig.TumbleBody != null ? Rig.TumbleBody.position : Rig.Feet,
                    Rig.Tumbling, Rig.EyeHeight + 0.25f);
            }
            if (gunOut && gun != null)
            {
                // Each frame the gun sits 0.08 m below the hold point and points along the look,
                // so it tilts with LookPitch as well as yaw.
                gun.Place(Rig.HoldPoint(GunHold) + Vector3.down * 0.08f, LookDir);
            }
        }

        // Shotgun in hand, or put away.
        internal void ShowGun(bool on)
        {
            // No effect when the gun is missing, the rig is gone or nothing would change, so the
            // host's call and a repeated one cannot double up the prop.
            if (gun == null || Rig == null || gunOut == on)
            {
                return;
            }
            gunOut = on;
            if (on)
            {
                gun.Place(Rig.HoldPoint(GunHold), LookDir);
                gun.Show(true);
                Rig.HoldProp(gun.transform, GunHold);
            }
            else
            {
                Rig.HoldProp(null, 0f);
                gun.Show(false);
            }
        }

        // Every client sees the shot from the host.
        internal void Fire(Vector3 to, bool hit, bool surface, int damage, bool effects)
        {
            // Pellet calls this on the host and sends the same arguments with MimicBotShotRPC.
            // Setting this shot's next allowed hit time to float.MaxValue means its collider is
            // never ready to hit the hit box.
            if (gun == null) { return; }
            HurtCollider shot = gun.Fire(to, hit, surface, damage, effects);
            if (shot != null && hitbox != null)
            {
                // Its own shot never hurts it.
                hitbox.NextHit[shot] = float.MaxValue;
            }
        }

        // The body's held grab, on every client (host decides, tells).
        internal void GrabLocal(PhysGrabObject obj)
        {
            // Null drops whatever is held; otherwise the colliders are set up as in Take before
            // the grab, so this copy carries the object as the host's does.
            if (Rig == null) { return; }
            if (obj == null) { Rig.Grab(null, 0f, false); return; }
            // The carried thing must not collide with the bot's hit box.
            if (hitbox != null && hitbox.Capsule != null)
            {
                Collider own = hitbox.Capsule;
                foreach (Collider c in obj.GetComponentsInChildren<Collider>())
                {
                    if (c != null) { Physics.IgnoreCollision(c, own, true); }
                }
            }
            Rig.Grab(obj, 1.6f, true);
        }

        // Any client (or the host for itself): drops what it holds and
        // falls over.
        internal void TumbleLocal(Vector3 velocity, Vector3 spin)
        {
            // Ignored while already tumbling, so a repeated tumble call does nothing; movement
            // flags and velocity are zeroed first, as in StopMoving.
            if (Rig == null || Rig.Tumbling) { return; }
            if (Rig.Held != null) { Rig.Grab(null, 0f, false); }
            Rig.Moving = Rig.Sprinting = false;
            Rig.Velocity = Vector3.zero;
            Rig.StartTumble(velocity, spin);
        }

        // Back on its feet.
        internal void StandLocal(Vector3 feet, float yaw)
        {
            // Also resets the interpolation target, so ClientTick does not pull the standing body
            // back to where it was before the tumble.
            if (Rig == null) { return; }
            if (Rig.Tumbling) { Rig.EndTumble(); }
            Rig.Feet = feet;
            Rig.Yaw = Rig.LookYaw = yaw;
            netFeet = feet;
            netYaw = yaw;
        }

        // Client: a new state from the host; the body eases towards it.
        internal void NetState(Vector3 feet, float yaw, float pitch, int flags)
        {
            // netGap is the real time between updates, for the velocity estimate: updates 0.1 s
            // apart give 0.1, a 2 s stall is clamped to 0.5 and a burst to 0.05, so one late or
            // bunched message can't produce a huge speed.
            netPrevFeet = netFeet;
            netFeet = feet;
            netYaw = yaw;
            netPitch = pitch;
            netFlags = flags;
            if (netAt > 0f) { netGap = Mathf.Clamp(Time.time - netAt, 0.05f, 0.5f); }
            netAt = Time.time;
        }

        // Client, every frame: ease towards the received state.
        private void ClientTick(float dt)
        {
            // No easing while tumbling; ClientTick resumes after StandLocal.
            if (Rig == null || Rig.Tumbling) { return; }
            // Example: 0.25 m moved between updates 0.1 s apart gives 2.5 m/s.
            Vector3 v = (netFeet - netPrevFeet) / netGap;       // m/s, for the steps
            // Run a little ahead of the last state; far off, snap.
            Vector3 aim = netFeet + v * Mathf.Min(Time.time - netAt, 0.2f);
            // Aim runs at most 0.2 s ahead, 0.5 m at 2.5 m/s; past 4 m it snaps. The factor 1 -
            // exp(-12 dt) closes the same share of the gap per second at any frame rate, about 18%
            // a frame at 60 fps; the look uses rate 15, and LerpAngle takes the short way across
            // 0/360.
            if (Vector3.Distance(Rig.Feet, aim) > 4f) { Rig.Feet = aim; }
            else { Rig.Feet = Vector3.Lerp(Rig.Feet, aim, 1f - Mathf.Exp(-12f * dt)); }
            Rig.LookYaw = Mathf.LerpAngle(Rig.LookYaw, netYaw, 1f - Mathf.Exp(-15f * dt));
            Rig.LookPitch = Mathf.Lerp(Rig.LookPitch, netPitch, 1f - Mathf.Exp(-15f * dt));
            Rig.Moving = (netFlags & 1) != 0;
            Rig.Sprinting = (netFlags & 2) != 0;
            Rig.Velocity = Rig.Moving ? new Vector3(v.x, 0f, v.z) : Vector3.zero;
        }

        /// <summary>
        /// Only the host sets it; elsewhere it keeps its default, Approach.
        /// </summary>
        internal State Current { get; private set; }

        // The state, with the roam step and time left while roaming.
        internal string StateLabel
        {
            // Example on the host while roaming: "Roam Move (42s left)".
            get
            {
                if (!host) { return "semibot"; }
                return Current + (Current == State.Roam
                    ? $" {step} ({Settings.BotRoamSeconds.Value - (Time.time - roamStart):0}s left)"
                    : "");
            }
        }

        // ================= Brain (host only) =================

        internal void StartHost(PlayerAvatar near)
        {
            // Makes this copy the brain; health is read now so the first HurtCheck already
            // compares against it.
            host = true;
            greet = near;
            lastHp = Owner != null && Owner.Health != null ? R.GetHealth(Owner.Health) : -1;
            SetState(State.Approach);
        }

        /// <summary>
        /// Every change restarts stateStart and sets homeYaw to the body's current yaw, so timers
        /// and glances start fresh; then the state's entry work runs. GunDraw and Flee also tell
        /// the other clients to show or hide the gun.
        /// </summary>
        private void SetState(State s)
        {
            Current = s;
            stateStart = Time.time;
            homeYaw = Rig.Yaw;
            string desc = "";
            switch (s)
            {
                case State.Approach:
                    desc = $"walks up to {R.Name(greet)}";
                    nextPath = 0f;
                    break;
                case State.Greet:
                    StopMoving();
                    watchThreshold = 0f;                // first look at whoever is there
                    stateUntil = Time.time + Range(Settings.BotGreetIdleMin, Settings.BotGreetIdleMax);
                    desc = $"stands in front of {R.Name(greet)}; first line in {stateUntil - Time.time:0.#} s";
                    break;
                case State.LookAround:
                    StopMoving();
                    nextFlick = 0f;
                    stateUntil = Time.time + Range(Settings.BotLookAroundMin, Settings.BotLookAroundMax);
                    desc = $"looks around for {stateUntil - Time.time:0.#} s";
                    break;
                case State.Plead:
                    pleadGapUntil = -1f;
                    desc = "waits for its warning line to finish, then asks for help";
                    break;
                case State.Roam:
                    roamStart = Time.time;
                    // Random spots are then chosen around where roaming began, not around where
                    // the bot later stands.
                    roamAnchor = Rig.Feet;
                    step = Step.Pick;
                    desc = $"roams the room for {Settings.BotRoamSeconds.Value:0} s";
                    break;
                case State.Tumble:
                    desc = "knocked into tumble form";
                    break;
                case State.GunIdle:
                    StopMoving();
                    // Drops any valuable still carried from roaming.
                    Release();
                    watchThreshold = 0f;
                    stateUntil = Time.time + 1.5f;
                    desc = "stands still";
                    break;
                case State.GunDraw:
                    StopMoving();
                    ShowGun(true);
                    Owner.SendOthers("MimicBotGunRPC", true);
                    stateUntil = Time.time + 0.8f;
                    desc = "takes out a shotgun";
                    break;
                case State.Shoot:
                    shotsLeft = Settings.BotShots.Value;
                    chaseTarget = null;
                    nextPath = 0f;
                    nextShot = Time.time + 0.3f;
                    desc = $"shoots ({shotsLeft} shots, {Settings.BotShotGapMin.Value:0.#}-{Settings.BotShotGapMax.Value:0.#} s apart)";
                    break;
                case State.Flee:
                    ShowGun(false);
                    Owner.SendOthers("MimicBotGunRPC", false);
                    unseenSince = -1f;
                    fleeTries = 0;
                    PickFleeSpot();
                    desc = "runs away";
                    break;
                case State.Gone:
                    StopMoving();
                    desc = "vanished (nobody could see it)";
                    break;
                case State.Dead:
                    StopMoving();
                    desc = "died";
                    break;
            }
            R.Info($"Alter Mimic semibot: {s}: {desc}.");
        }

        private void Update()
        {
            if (Rig == null) { return; }
            // Non-host copies only interpolate. On the host, Gone and Dead end all thinking and
            // sending. HurtCheck runs before the state tick, so a hit noticed this frame switches
            // to Tumble before the old state can move the body.
            if (!host)
            {
                ClientTick(Time.deltaTime);
                return;
            }
            if (Current == State.Gone || Current == State.Dead) { return; }
            float dt = Time.deltaTime;
            HurtCheck();

            switch (Current)
            {
                case State.Approach: Approach(dt); break;

                case State.Greet:
                    Watch(greet);
                    if (Time.time >= stateUntil)
                    {
                        Say(Settings.BotGreetLines.Value);
                        SetState(State.LookAround);
                    }
                    break;

                case State.LookAround:
                    // Glances up to 80 degrees either side of homeYaw, pitch from 35 up to 40
                    // down, a new one every 0.8-1.6 s.
                    Pan(80f, -35f, 40f, 0.8f, 1.6f);
                    if (Time.time >= stateUntil)
                    {
                        Say(Settings.BotWarnLines.Value);
                        SetState(State.Plead);
                    }
                    break;

                case State.Plead:
                    Pan(80f, -35f, 40f, 0.8f, 1.6f);
                    // Let the warning line be heard out (at most 8 s),
                    // then a short breath, then ask for help.
                    float pleading = Time.time - stateStart;
                    // Example: a line that finishes at 3 s starts the gap then and the help line
                    // comes at 3.4 s; one still playing at 8 s is not waited for. The
                    // pleadGapUntil < 0 test stops the gap from being pushed back every frame.
                    if ((pleading >= 8f || (pleading >= 1.5f && (speaker == null || !speaker.Speaking))) && pleadGapUntil < 0f)
                    {
                        pleadGapUntil = Time.time + 0.4f;
                    }
                    if (pleadGapUntil > 0f && Time.time >= pleadGapUntil)
                    {
                        Say(Settings.BotHelpLines.Value);
                        SetState(State.Roam);
                    }
                    break;

                case State.Roam: Roam(dt); break;

                case State.Tumble: TumbleTick(); break;

                case State.GunIdle:
                    {
                        // Stands for 1.5 s watching the nearest player within chase range, then
                        // draws; with nobody in range it flees at once.
                        PlayerAvatar near = AlterMimic.NearestPlayer(Rig.Feet, Settings.BotChaseRange.Value);
                        if (near == null)
                        {
                            // Nobody in reach: it would stand here forever.
                            R.Info($"Alter Mimic semibot: nobody within {Settings.BotChaseRange.Value:0} m; runs away.");
                            SetState(State.Flee);
                        }
                        else
                        {
                            Watch(near);
                            if (Time.time >= stateUntil) { SetState(State.GunDraw); }
                        }
                        break;
                    }

                case State.GunDraw:
                    if (gun == null)
                    {
                        R.Info("Alter Mimic semibot: no gun; runs away.");
                        SetState(State.Flee);
                    }
                    else
                    {
                        PlayerAvatar near = AlterMimic.NearestPlayer(Rig.Feet, Settings.BotChaseRange.Value);
                        if (near == null)
                        {
                            R.Info($"Alter Mimic semibot: nobody within {Settings.BotChaseRange.Value:0} m; runs away.");
                            SetState(State.Flee);
                        }
                        else
                        {
                            Aim(dt, near);
                            if (Time.time >= stateUntil) { SetState(State.Shoot); }
                        }
                    }
                    break;

                case State.Shoot:
                    Shoot(dt);
                    break;

                case State.Flee:
                    Flee(dt);
                    break;
            }

            // Ten times a second: where the body is now.
            if (R.Multiplayer && Time.time >= nextNet)
            {
                // Sent only in multiplayer, and only while thinking, since Gone and Dead returned
                // above.
                nextNet = Time.time + 0.1f;
                // Bit 1 moving, bit 2 sprinting.
                int flags = (Rig.Moving ? 1 : 0) | (Rig.Sprinting ? 2 : 0);
                Owner.SendOthers("MimicBotStateRPC", Rig.Feet, Rig.LookYaw, Rig.LookPitch, flags);
            }
        }

        // ---- Being hurt (host) ----

        internal void TakeHit(int damage, Vector3 dir, string what)
        {
            // Only the host's copy applies damage. It records the direction for HurtCheck, which
            // sees the lost health on the next Update and does the throw; an exception from Hurt
            // is logged, not rethrown.
            if (!host || Owner == null || Owner.Health == null || Current == State.Dead || Current == State.Gone) { return; }
            // Already dead: further hits change nothing.
            if (R.EnemyDead(Owner.Health)) { return; }
            lastHurtDir = dir;
            R.Info($"Alter Mimic semibot: hit by {what} for {damage}.");
            try { Owner.Health.Hurt(damage, dir); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Alter Mimic semibot: hurting it failed: {e}"); }
        }

        // Any drop in health while it is not yet fighting knocks it into
        // tumble form, thrown away from the hit (or the nearest player).
        private void HurtCheck()
        {
            // Compares health with the last reading; equal or higher is just stored. Any drop is
            // logged, but only Approach through Roam turn it into a tumble; from Tumble on, hits
            // only lower health.
            if (Owner == null || Owner.Health == null) { return; }
            int hp = R.GetHealth(Owner.Health);
            if (lastHp < 0) { lastHp = hp; return; }
            if (hp >= lastHp) { lastHp = hp; return; }
            lastHp = hp;
            R.Info($"Alter Mimic semibot: hurt ({hp} HP left) while {Current}.");
            if (Current > State.Roam) { return; }
            Vector3 dir = lastHurtDir;
            dir.y = 0f;
            // No usable hit direction: it is thrown away from the nearest player within 100 m, or
            // backwards from its facing when there is none.
            if (dir.sqrMagnitude < 0.01f)
            {
                PlayerAvatar near = AlterMimic.NearestPlayer(Rig.Feet, 100f);
                dir = near != null ? Rig.Feet - near.transform.position : -(Quaternion.Euler(0f, Rig.Yaw, 0f) * Vector3.forward);
                dir.y = 0f;
            }
            // Example: a hit along +x gives velocity (5, 2.5, 0); Cross(up, +x) is -z, a
            // horizontal spin axis that makes the top roll toward +x, at 6-10 plus a random wobble
            // of up to 2.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            Vector3 velocity = dir * 5f + Vector3.up * 2.5f;
            Vector3 spin = Vector3.Cross(Vector3.up, dir) * Random.Range(6f, 10f) + Random.insideUnitSphere * 2f;
            // Drop, stop, tumble here, tell the others, then clear the stored direction so an old
            // hit can't steer a later throw.
            Release();
            StopMoving();
            TumbleLocal(velocity, spin);
            Owner.SendOthers("MimicBotTumbleRPC", velocity, spin);
            lastHurtDir = Vector3.zero;
            SetState(State.Tumble);
        }

        // Tumbling: stands up when it has settled (or after six seconds).
        private void TumbleTick()
        {
            // Nothing happens while the rig reports it is curling. && binds tighter than ||: it
            // stands once older than 2.5 s and slower than 0.5 m/s, or after 6 s at any speed.
            // Standing always leads to GunIdle.
            float age = Time.time - stateStart;
            float speed = Rig.TumbleBody != null ? Rig.TumbleBody.linearVelocity.magnitude : 0f;
            if (Rig.Curling) { return; }
            if (age > 2.5f && speed < 0.5f || age > 6f)
            {
                Rig.EndTumble();
                Owner.SendOthers("MimicBotStandRPC", Rig.Feet, Rig.Yaw);
                R.Info($"Alter Mimic semibot: stands up after {age:0.#} s.");
                SetState(State.GunIdle);
            }
        }

        // The owner died: drop everything, put the gun away, fall over.
        internal void HostDied()
        {
            // Runs once; a Dead bot ignores it. Unlike a hit, the fall is a gentle upward pop with
            // random spin, and the gun is hidden on every copy first.
            if (Current == State.Dead) { return; }
            Release();
            if (gunOut)
            {
                ShowGun(false);
                Owner.SendOthers("MimicBotGunRPC", false);
            }
            Vector3 velocity = Vector3.up * 1.5f + Random.insideUnitSphere * 0.5f;
            Vector3 spin = Random.insideUnitSphere * 6f;
            TumbleLocal(velocity, spin);
            Owner.SendOthers("MimicBotTumbleRPC", velocity, spin);
            SetState(State.Dead);
        }

        // ---- Movement (host) ----

        // Walks up to the player it greets, then stops a short way off.
        private void Approach(float dt)
        {
            // When the greeted player is no longer alive it turns to the nearest one within 500 m,
            // or, with nobody, goes straight to Greet.
            if (!R.Alive(greet))
            {
                PlayerAvatar near = AlterMimic.NearestPlayer(Rig.Feet, 500f);
                if (near == null)
                {
                    R.Info("Alter Mimic semibot: nobody to walk up to.");
                    SetState(State.Greet);
                    return;
                }
                greet = near;
                R.Info($"Alter Mimic semibot: walks up to {R.Name(greet)} instead.");
            }
            Vector3 at = greet.transform.position;
            Vector3 want = at - Rig.Feet;
            float heightGap = Mathf.Abs(want.y);
            want.y = 0f;
            // Reached only when all three hold: within BotGreetDistance on the flat, under 1.6 m
            // of height apart, and a clear line eye to eye.
            if (want.magnitude <= Settings.BotGreetDistance.Value && heightGap < 1.6f && AlterMimic.Clear(EyePos, R.Eyes(greet)))
            {
                R.Info($"Alter Mimic semibot: reached {R.Name(greet)} ({want.magnitude:0.##} m) after {Time.time - stateStart:0.#} s.");
                SetState(State.Greet);
                return;
            }
            if (Time.time - stateStart > 60f)
            {
                R.Info("Alter Mimic semibot: couldn't reach them in 60 s; stops where it is.");
                SetState(State.Greet);
                return;
            }
            // Replans every 0.5 s toward the player's current spot; partial paths are allowed so
            // it still closes in on a player it can't fully reach. A failed plan leaves the
            // previous path in place.
            if (Time.time >= nextPath)
            {
                nextPath = Time.time + 0.5f;
                if (!PathTo(Ground(at), 9999f, true)) { StopMoving(); }
            }
            if (path.Count == 0) { Watch(greet); return; }      // unreachable target
            // Arrived or stuck: stand, watch, and replan within 0.2 s in case the player has
            // moved.
            if (Follow(dt, walkSpeed, false, 0.05f) != 0)
            {
                StopMoving();
                Watch(greet);
                nextPath = Mathf.Min(nextPath, Time.time + 0.2f);   // player walked on: replan soon
            }
        }

        // Walk somewhere, look around, carry things a while, for
        // Settings.BotRoamSeconds.
        private void Roam(float dt)
        {
            // CarryCheck runs first on each tick, so a valuable is set down when its time is up
            // whatever step is running; the whole roam ends in GunIdle after BotRoamSeconds.
            CarryCheck();
            if (Time.time - roamStart >= Settings.BotRoamSeconds.Value)
            {
                R.Info($"Alter Mimic semibot: {Settings.BotRoamSeconds.Value:0} s of roaming are up.");
                SetState(State.GunIdle);
                return;
            }
            switch (step)
            {
                case Step.Pick:
                    {
                        goalValuable = null;
                        moveSprint = false;
                        bool set = false;
                        // Half the time, with free hands, it tries the nearest visible valuable
                        // within 8 m that has a full path no longer than three roam radii;
                        // otherwise a random spot.
                        if (Rig.Held == null && Random.value < 0.5f)
                        {
                            PhysGrabObject v = SeenValuable(8f);
                            if (v != null && PathTo(NearValuable(v), Settings.BotRoamRadius.Value * 3f, false))
                            {
                                goalValuable = v;
                                set = true;
                                R.Info($"Alter Mimic semibot: heads for {v.name} ({Vector3.Distance(Rig.Feet, v.transform.position):0.#} m).");
                            }
                        }
                        if (!set) { set = RandomSpot(); }
                        if (!set) { step = Step.Pause; stepUntil = Time.time + 1f; break; }
                        // Example: a 6 m path at 2.5 m/s gets 6 / 2.5 × 2 + 3 = 7.8 s before Move
                        // gives up; sprinting is only rolled for paths over 4 m.
                        moveSprint = PathLength() > 4f && Random.value < Settings.BotSprintChance.Value;
                        step = Step.Move;
                        stepUntil = Time.time + PathLength() / (moveSprint ? sprintSpeed : walkSpeed) * 2f + 3f;
                        break;
                    }
                case Step.Move:
                    // Stops 0.6 m short of a valuable and 0.1 m short of a plain spot; arriving,
                    // getting stuck or running out of time all end the move.
                    if (Follow(dt, moveSprint ? sprintSpeed : walkSpeed, moveSprint, goalValuable != null ? 0.6f : 0.1f) != 0 || Time.time >= stepUntil)
                    {
                        StopMoving();
                        // Carrying something: just pause a moment; otherwise
                        // search the spot for something to take.
                        if (Rig.Held != null)
                        {
                            step = Step.Pause;
                            stepUntil = Time.time + Random.Range(1f, 2.5f);
                            nextFlick = 0f;
                        }
                        else
                        {
                            step = Step.Search;
                            stepUntil = Time.time + Range(Settings.BotSearchMin, Settings.BotSearchMax);
                            nextFlick = 0f;
                            nextLookCheck = 0f;
                            homeYaw = Rig.Yaw;
                            if (goalValuable != null)
                            {
                                // At a goal valuable the first glance goes straight to it and the
                                // random pan waits 0.8 s.
                                StartFlick(YawTo(goalValuable.transform.position), Pitch(EyePos, goalValuable.transform.position));
                                nextFlick = Time.time + 0.8f;
                            }
                        }
                    }
                    break;
                case Step.Search:
                    Pan(110f, -5f, 40f, 0.7f, 1.5f);
                    // Five checks a second: it takes what the rig offers only if no player holds
                    // it and it lies within the view cone.
                    if (Time.time >= nextLookCheck)
                    {
                        nextLookCheck = Time.time + 0.2f;
                        PhysGrabObject v = Rig.FindGrabbable();
                        if (v != null && FreeToTake(v) && InView(v.transform.position))
                        {
                            Take(v);
                            step = Step.Pause;
                            stepUntil = Time.time + 0.8f;
                            break;
                        }
                    }
                    if (Time.time >= stepUntil) { step = Step.Pick; }
                    break;
                case Step.Pause:
                    // Carrying, the gaze sways 25 degrees either side of homeYaw and between -2
                    // and 18 degrees of pitch on slow sines, instead of random glances.
                    if (Rig.Held != null)
                    {
                        // Carrying something: a steady, gently swaying gaze.
                        float a = Time.time - stateStart;
                        Rig.LookYaw = Mathf.MoveTowardsAngle(Rig.LookYaw, homeYaw + Mathf.Sin(a * 1.3f) * 25f, 90f * dt);
                        Rig.LookPitch = Mathf.MoveTowards(Rig.LookPitch, 8f + Mathf.Sin(a * 0.9f) * 10f, 40f * dt);
                    }
                    else
                    {
                        Pan(70f, -10f, 30f, 0.8f, 1.6f);
                    }
                    if (Time.time >= stepUntil) { step = Step.Pick; }
                    break;
            }
        }

        // Turn to the valuable and take it in the hands.
        private void Take(PhysGrabObject v)
        {
            // Faces the object with body and look, then tries the grab; if the rig refuses,
            // nothing else changes. Only a grab sets the carry time and sends the PhotonView id;
            // an object without a PhotonView is carried here but not sent.
            Rig.Yaw = Rig.LookYaw = YawTo(v.transform.position);
            homeYaw = Rig.Yaw;
            Rig.LookPitch = Pitch(EyePos, v.transform.position);
            if (!Rig.Grab(v, 1.6f, false)) { return; }
            // The carried thing must not collide with the bot's hit box.
            if (hitbox != null && hitbox.Capsule != null)
            {
                Collider own = hitbox.Capsule;
                foreach (Collider c in v.GetComponentsInChildren<Collider>())
                {
                    if (c != null)
                    {
                        Physics.IgnoreCollision(c, own, true);
                    }
                }
            }
            carryUntil = Time.time + Range(Settings.BotCarryMin, Settings.BotCarryMax);
            PhotonView t = v.GetComponent<PhotonView>();
            if (t != null) { Owner.SendOthers("MimicBotGrabRPC", t.ViewID); }
            R.Info($"Alter Mimic semibot: grabs {v.name}; carries it for {carryUntil - Time.time:0.#} s.");
        }

        // Carry time is up, or a player took the valuable itself:
        // set it down.
        private void CarryCheck()
        {
            // Sets the object down once carryUntil has passed or any player is in its grab list.
            PhysGrabObject v = Rig.Held;
            if (v == null) { return; }
            bool taken = v.playerGrabbing != null && v.playerGrabbing.Count > 0;
            if (Time.time < carryUntil && !taken) { return; }
            R.Info($"Alter Mimic semibot: {(taken ? "a player took" : "drops")} {v.name}.");
            Release();
        }

        /// <summary>
        /// Drops here and sends -1 so the other copies drop too; with empty hands nothing is sent,
        /// so several states can call it.
        /// </summary>
        private void Release()
        {
            if (Rig.Held == null) { return; }
            Rig.Grab(null, 0f, false);
            Owner.SendOthers("MimicBotGrabRPC", -1);
        }

        // No player is holding it.
        private static bool FreeToTake(PhysGrabObject v)
        {
            // Null counts as not free; a null grab list counts as free.
            return v != null && (v.playerGrabbing == null || v.playerGrabbing.Count == 0);
        }

        // The nearest seen valuable in reach (for it to carry off).
        private PhysGrabObject SeenValuable(float range)
        {
            // Keeps the nearest active, unheld valuable no farther than range, skipping any under
            // 0.3 m from the feet and any with no line of sight from the eyes.
            PhysGrabObject best = null;
            float bestD = range;
            Vector3 eye = EyePos;
            foreach (ValuableObject v in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (v == null || !v.gameObject.activeInHierarchy) { continue; }
                PhysGrabObject p = v.GetComponent<PhysGrabObject>();
                if (!FreeToTake(p)) { continue; }
                float d = Vector3.Distance(Rig.Feet, v.transform.position);
                if (d > bestD || d < 0.3f || !Sees(eye, v.transform.position, v.transform)) { continue; }
                bestD = d;
                best = p;
            }
            return best;
        }

        /// <summary>
        /// The valuable's spot snapped to the NavMesh, so the path ends on the floor near it.
        /// </summary>
        private static Vector3 NearValuable(PhysGrabObject v)
        {
            return Ground(v.transform.position);
        }

        // A random free spot near roamAnchor, with a path to it.
        private bool RandomSpot()
        {
            // Up to 12 tries: a random point within the roam radius of roamAnchor, snapped to the
            // NavMesh within 1.5 m, kept only within 1.5 m of the anchor's height, at least 1.5 m
            // from the feet, and with a full path no longer than 2.5 radii. Success leaves that
            // path for Follow.
            float radius = Settings.BotRoamRadius.Value;
            for (int tries = 0; tries < 12; tries++)
            {
                Vector2 c = Random.insideUnitCircle * radius;
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(roamAnchor + new Vector3(c.x, 0f, c.y), out hit, 1.5f, NavMesh.AllAreas) ||
                    Mathf.Abs(hit.position.y - roamAnchor.y) > 1.5f || Vector3.Distance(hit.position, Rig.Feet) < 1.5f)
                {
                    continue;
                }
                if (PathTo(hit.position, radius * 2.5f, false))
                {
                    return true;
                }
            }
            return false;
        }

        // ---- Fighting (host) ----

        private void Aim(float dt, PlayerAvatar p)
        {
            // Turns body and look together toward a point 0.35 m below the eyes, at up to 300
            // degrees of yaw and 200 of pitch a second.
            if (p == null) { return; }
            Vector3 at = R.Eyes(p) + Vector3.down * 0.35f;      // chest
            Rig.Yaw = Rig.LookYaw = Mathf.MoveTowardsAngle(Rig.LookYaw, YawTo(at), 300f * dt);
            Rig.LookPitch = Mathf.MoveTowards(Rig.LookPitch, Pitch(EyePos, at), 200f * dt);
        }

        /// <summary>
        /// After the last shot it waits out nextShot, then flees. Otherwise it chases the nearest
        /// player in range and fires only when it sees them, its gap has passed and it points
        /// within 8 degrees of their chest.
        /// </summary>
        private void Shoot(float dt)
        {
            if (shotsLeft <= 0)
            {
                if (Time.time >= nextShot) { SetState(State.Flee); }
                return;
            }
            PlayerAvatar p = AlterMimic.NearestPlayer(Rig.Feet, Settings.BotChaseRange.Value);
            if (p == null)
            {
                R.Info($"Alter Mimic semibot: nobody within {Settings.BotChaseRange.Value:0} m; runs away.");
                SetState(State.Flee);
                return;
            }
            if (p != chaseTarget)
            {
                chaseTarget = p;
                nextPath = 0f;
                R.Info($"Alter Mimic semibot: goes after {R.Name(p)}.");
            }

            // Walk up until close enough.
            Vector3 flat = p.transform.position - Rig.Feet;
            flat.y = 0f;
            // Chases until within BotChaseGap on the flat, replanning every 0.4 s; a failed plan
            // clears the path so it stands rather than follow an old one.
            if (flat.magnitude > Settings.BotChaseGap.Value)
            {
                if (Time.time >= nextPath)
                {
                    nextPath = Time.time + 0.4f;
                    if (!PathTo(Ground(p.transform.position), 9999f, true)) { path.Clear(); }
                }
                // While the target is in sight it keeps aiming at them
                // instead of facing the way it walks.
                bool visible = AlterMimic.CanSee(EyePos, p, 40f);
                if (path.Count >= 2)
                {
                    // face is false while the target is visible, so walking does not turn the body
                    // away; the Aim below keeps it on the target.
                    if (Follow(dt, walkSpeed, false, 0.05f, !visible) != 0) { StopMoving(); nextPath = 0f; }
                }
                else
                {
                    StopMoving();
                }
            }
            else
            {
                StopMoving();
            }
            if (!AlterMimic.CanSee(EyePos, p, 40f)) { return; }       // it spots the player first

            Aim(dt, p);
            Vector3 chest = R.Eyes(p) + Vector3.down * 0.35f;
            float off = Vector3.Angle(LookDir, chest - EyePos);
            // The first shot can come 0.3 s after entering Shoot; each later one waits a random
            // gap, and after the last it waits 0.8 s before fleeing.
            if (Time.time < nextShot || off > 8f || gun == null) { return; }

            Vector3 muzzle = gun.Muzzle;
            Vector3 dir = (chest - muzzle).normalized;
            float spread = Settings.BotSpreadDegrees.Value;     // aim error, degrees either way
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            if (side.sqrMagnitude < 0.0001f) { side = Vector3.right; }
            // Aim error: one random turn of up to spread degrees about the vertical and one about
            // the side axis, applied to the whole volley alike.
            dir = Quaternion.AngleAxis(Random.Range(-spread, spread), Vector3.up)
                * Quaternion.AngleAxis(Random.Range(-spread, spread), side.normalized)
                * dir;
            int damage = Settings.BotShotDamage.Value > 0 ? Settings.BotShotDamage.Value : MimicGun.PelletPlayerDamage;
            int pellets = MimicGun.Pellets;
            List<string> hits = new List<string>();
            for (int i = 0; i < pellets; i++)
            {
                // Each pellet scatters around the aim by its own angle.
                Vector3 pelletDir = dir;
                // Each pellet tilts off the aimed line by 0 to half of MimicGun.Spread, around an
                // axis turned a random amount about the aim, so the volley fills a cone about
                // Spread degrees across.
                float scatter = MimicGun.Spread;
                if (scatter > 0f)
                {
                    Vector3 axis = Quaternion.AngleAxis(Random.Range(0f, 360f), dir) * side.normalized;
                    pelletDir = Quaternion.AngleAxis(Random.Range(0f, scatter * 0.5f), axis) * dir;
                }
                // Effects on the first pellet only.
                hits.Add(Pellet(muzzle, pelletDir, damage, i == 0));
            }
            shotsLeft--;
            nextShot = Time.time + (shotsLeft > 0 ? Range(Settings.BotShotGapMin, Settings.BotShotGapMax) : 0.8f);
            R.Info($"Alter Mimic semibot: shoots at {R.Name(p)} ({pellets} pellets, {damage} each): {string.Join(", ", hits)} ({shotsLeft} left).");
        }

        // One pellet: it stops at the first thing it hits. Every client
        // sees the shot.
        private string Pellet(Vector3 from, Vector3 dir, int damage, bool effects)
        {
            // With no accepted hit the end stays at full range and hit is false.
            float range = MimicGun.Range;
            Vector3 end = from + dir * range;
            bool hit = false;
            bool surface = false;
            string what = "nothing";
            // Vision-blocking layers plus the Enemy layer, so enemies stop pellets as walls do.
            int mask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy");
            RaycastHit[] lines = Physics.RaycastAll(from, dir, range, mask, QueryTriggerInteraction.Ignore);
            // Nearest first.
            System.Array.Sort(lines, (a, b) => a.distance.CompareTo(b.distance));
            // Its own hit box and curled-up form never stop the pellet.
            Collider curled = Rig.TumbleCollider;
            foreach (RaycastHit h in lines)
            {
                if (h.collider == null || h.collider.GetComponentInParent<MimicBotHitbox>() != null || h.collider == curled) { continue; }
                // Nor what it carries.
                if (Rig.Held != null && h.collider.transform.IsChildOf(Rig.Held.transform)) { continue; }
                end = h.point;
                hit = true;

                PlayerAvatar player = h.collider.GetComponentInParent<PlayerAvatar>();
                bool enemy = h.collider.GetComponentInParent<EnemyRigidbody>() != null;
                // surface is true for anything that isn't a player, a player controller or an
                // enemy.
                surface = player == null && h.collider.GetComponentInParent<PlayerController>() == null && !enemy;
                what = player != null ? R.Name(player) : enemy ? "an enemy" : h.collider.name;
                break;
            }
            // Drawn here, then the same result is sent, so every copy shows an identical shot;
            // effects is true only for the first pellet of a volley.
            Fire(end, hit, surface, damage, effects);
            Owner.SendOthers("MimicBotShotRPC", end, hit, surface, damage, effects);
            return what;
        }

        /// <summary>
        /// Scores 24 random level points 8-40 m away by their distance to the nearest living player
        /// and keeps the best one with a full path of at most 80 m. Without one it falls back to a
        /// random spot around its feet; if that fails too, the path is emptied, which Flee reads as
        /// arrived.
        /// </summary>
        private void PickFleeSpot()
        {
            fleeTries++;
            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            Vector3 best = Vector3.zero;
            float bestScore = -1f;
            if (points != null && points.Count > 0)
            {
                // Of some random level points 8-40 m off, the one farthest
                // from every living player.
                for (int i = 0; i < 24; i++)
                {
                    LevelPoint p = points[Random.Range(0, points.Count)];
                    if (p == null) { continue; }
                    Vector3 at = p.transform.position;
                    float gap = Vector3.Distance(at, Rig.Feet);
                    if (gap < 8f || gap > 40f) { continue; }
                    float from = float.MaxValue;
                    foreach (PlayerAvatar living in AlterMimic.Living())
                    {
                        from = Mathf.Min(from, Vector3.Distance(living.transform.position, at));
                    }
                    // A point is only path-tested when it beats the current best, which saves
                    // NavMesh queries.
                    if (from <= bestScore || !PathTo(Ground(at), 80f, false)) { continue; }
                    bestScore = from;
                    best = Ground(at);
                }
            }
            // The final PathTo makes the stored path lead from the current feet to the chosen
            // spot.
            if (bestScore < 0f || !PathTo(best, 80f, false))
            {
                roamAnchor = Rig.Feet;
                if (!RandomSpot()) { path.Clear(); R.Info("Alter Mimic semibot: nowhere to run."); return; }
            }
            R.Info($"Alter Mimic semibot: runs {PathLength():0} m away (try {fleeTries}).");
        }

        // At a run, until out of everyone's sight; then or at 25 s: gone.
        private void Flee(float dt)
        {
            // Vanishes once nobody has seen it for 1.5 s after at least 1.5 s of fleeing, or after
            // 25 s; either way the owner is told through BotVanished.
            float age = Time.time - stateStart;
            if (AnyoneSees()) { unseenSince = -1f; }
            else if (unseenSince < 0f) { unseenSince = Time.time; }
            float hidden = unseenSince < 0f ? 0f : Time.time - unseenSince;
            if (age > 1.5f && hidden >= 1.5f || age > 25f)
            {
                R.Info($"Alter Mimic semibot: {(age > 25f ? "25 s up" : "out of everyone's sight")}; vanishes.");
                SetState(State.Gone);
                if (Owner != null) { Owner.BotVanished(); }
                return;
            }
            // An empty path counts as arrived. At the end or when stuck, 0.5 s unseen is enough to
            // vanish; otherwise it stands and picks a new spot, at most once a second.
            if ((path.Count > 0 ? Follow(dt, sprintSpeed, true, 0.3f) : 1) != 0)
            {
                StopMoving();
                if (hidden >= 0.5f)
                {
                    SetState(State.Gone);
                    if (Owner != null) { Owner.BotVanished(); }
                    return;
                }
                if (Time.time >= nextFleePick) { nextFleePick = Time.time + 1f; PickFleeSpot(); }
            }
        }

        /// <summary>
        /// True when any living player's eyes are within 40 m of the chest with a clear line to it;
        /// Chest follows the tumble body while curled.
        /// </summary>
        private bool AnyoneSees()
        {
            Vector3 at = Chest;
            foreach (PlayerAvatar p in AlterMimic.Living())
            {
                Vector3 eye = R.Eyes(p);
                if (Vector3.Distance(eye, at) <= 40f && AlterMimic.Clear(eye, at)) { return true; }
            }
            return false;
        }

        // ---- Path following (host) ----

        private bool PathTo(Vector3 dest, float maxLength, bool allowPartial)
        {
            // Reuses one NavMeshPath. Fails when there is no path, it is invalid, it is partial
            // without allowPartial, it has under two corners, or its corner-to-corner length
            // exceeds maxLength. Only success replaces path, resets corner to 1 and restarts the
            // stuck timer, so a failed call leaves the old path running.
            if (navPath == null) { navPath = new NavMeshPath(); }
            if (!NavMesh.CalculatePath(Ground(Rig.Feet), dest, NavMesh.AllAreas, navPath)) { return false; }
            if (navPath.status == NavMeshPathStatus.PathInvalid) { return false; }
            if (navPath.status == NavMeshPathStatus.PathPartial && !allowPartial) { return false; }
            Vector3[] c = navPath.corners;
            if (c == null || c.Length < 2) { return false; }
            float len = 0f;
            for (int i = 1; i < c.Length; i++) { len += Vector3.Distance(c[i - 1], c[i]); }
            if (len > maxLength) { return false; }
            path.Clear();
            path.AddRange(c);
            corner = 1;
            progressAt = Rig.Feet;
            progressCheck = Time.time + 1.5f;
            return true;
        }

        /// <summary>
        /// Remaining distance: feet to the next corner, then corner to corner to the end; 0 once
        /// the path is used up.
        /// </summary>
        private float PathLength()
        {
            float total = 0f;
            for (int i = Mathf.Max(1, corner); i < path.Count; i++) { total += Vector3.Distance(i == corner ? Rig.Feet : path[i - 1], path[i]); }
            return total;
        }

        // 0 still going, 1 arrived, 2 no path or stuck.
        private int Follow(float dt, float speed, bool sprint, float stopShort, bool face = true)
        {
            // Stops at the last corner once within stopShort on the flat and moves past any corner
            // within 0.12 m. With face set it turns first and stands still while more than 45
            // degrees off the walking direction.
            if (path.Count < 2 || corner >= path.Count) { StopMoving(); return path.Count >= 2 ? 1 : 2; }
            if (Flat(path[path.Count - 1] - Rig.Feet).magnitude <= stopShort && corner == path.Count - 1) { StopMoving(); return 1; }
            Vector3 to = Flat(path[corner] - Rig.Feet);
            if (to.magnitude < 0.12f)
            {
                corner++;
                if (corner >= path.Count) { StopMoving(); return 1; }
                to = Flat(path[corner] - Rig.Feet);
            }
            if (face)
            {
                float want = to.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(to).eulerAngles.y : Rig.Yaw;
                float turn = Mathf.Abs(Mathf.DeltaAngle(Rig.Yaw, want));
                Rig.Yaw = Rig.LookYaw = Mathf.MoveTowardsAngle(Rig.Yaw, want, (sprint ? 540f : 360f) * dt);
                Rig.LookPitch = Mathf.MoveTowards(Rig.LookPitch, 5f, 30f * dt);
                if (turn > 45f) { Rig.Moving = false; Rig.Velocity = Vector3.zero; return 0; }
            }
            // Face first, then step.
            {
                // The step never passes the corner; height moves toward the corner's in proportion
                // to the flat distance covered, then snaps to the NavMesh. Example: 0.05 m of a 1
                // m leg takes 5% of the height difference.
                Vector3 step = to.normalized * Mathf.Min(speed * dt, to.magnitude);
                Rig.Feet = Ground(Rig.Feet + step + Vector3.up * (path[corner].y - Rig.Feet.y)
                    * Mathf.Clamp01(step.magnitude / Mathf.Max(0.01f, to.magnitude)));
            }
            Rig.Velocity = to.normalized * speed;                       // steps with the stride
            Rig.Moving = true;
            Rig.Sprinting = sprint;
            // Every 1.5 s: under 0.25 m of travel since the last check ends the move with 2.
            if (Time.time >= progressCheck)
            {
                bool stuck = Vector3.Distance(progressAt, Rig.Feet) < 0.25f;
                progressAt = Rig.Feet;
                progressCheck = Time.time + 1.5f;
                if (stuck)
                {
                    R.Info("Alter Mimic semibot: stuck; gives up this move.");
                    StopMoving();
                    return 2;
                }
            }
            return 0;
        }

        private void StopMoving()
        {
            if (Rig == null) { return; }
            Rig.Moving = Rig.Sprinting = false;
            Rig.Velocity = Vector3.zero;
        }

        // ---- Looking ----

        // A glance to a random spot, rest, glance somewhere else.
        private void Pan(float yawRange, float pitchMin, float pitchMax, float gapMin, float gapMax)
        {
            // Offsets are from homeYaw, not the current look, so glances stay around one facing
            // instead of drifting.
            if (Time.time >= nextFlick)
            {
                nextFlick = Time.time + Random.Range(gapMin, gapMax);
                StartFlick(homeYaw + Random.Range(-yawRange, yawRange), Random.Range(pitchMin, pitchMax));
            }
            Flick();
        }

        // Keeps a player in view: a quick turn toward them whenever the
        // look strays past a threshold, which is then set to 30-45
        // degrees so it does not turn at every step they take.
        private void Watch(PlayerAvatar p)
        {
            // A threshold of 0 makes the next call turn to the player at once; a running turn is
            // finished before the angle is checked again.
            bool turning = Time.time - flickStart < flickDur;
            if (p != null && !turning)
            {
                Vector3 at = R.Eyes(p);
                if (Vector3.Angle(LookDir, at - EyePos) > watchThreshold)
                {
                    StartFlick(YawTo(at), Pitch(EyePos, at));
                    watchThreshold = Random.Range(30f, 45f);
                    turning = true;
                }
            }
            if (turning) { Flick(); }
        }

        /// <summary>
        /// flickToYaw is unwrapped the short way so a plain Lerp works. Duration grows with the
        /// turn, 0.12 + degrees / 450 kept within 0.15-0.5 s: 90 degrees takes 0.32 s, 180 is
        /// capped at 0.5. Pitch is held within 60 degrees either way.
        /// </summary>
        private void StartFlick(float yaw, float pitch)
        {
            flickFromYaw = Rig.LookYaw;
            flickToYaw = Rig.LookYaw + Mathf.DeltaAngle(Rig.LookYaw, yaw);      // the short way around
            flickFromPitch = Rig.LookPitch;
            flickToPitch = Mathf.Clamp(pitch, -60f, 60f);
            flickDur = Mathf.Clamp(0.12f + Mathf.Abs(flickToYaw - flickFromYaw) / 450f, 0.15f, 0.5f);
            flickStart = Time.time;
        }

        // Eases in and out: no snap, no frame-rate wobble.
        private void Flick()
        {
            // 6p^5 - 15p^4 + 10p^3 rises from 0 to 1 with zero slope at both ends; progress comes
            // from elapsed time, not frame count.
            float p = Mathf.Clamp01((Time.time - flickStart) / Mathf.Max(0.01f, flickDur));
            float e = p * p * p * (10f + p * (-15f + 6f * p));  // smootherstep
            Rig.LookYaw = Mathf.Lerp(flickFromYaw, flickToYaw, e);
            Rig.LookPitch = Mathf.Lerp(flickFromPitch, flickToPitch, e);
        }

        // Field of view: a 60 degree cone around where it looks.
        private bool InView(Vector3 at)
        {
            // Within 60 degrees of the look either way; a point at the eye counts as in view.
            Vector3 want = at - EyePos;
            return want.sqrMagnitude < 0.01f || Vector3.Angle(LookDir, want) <= 60f;
        }

        // Line of sight: players, its own hit box and the target itself
        // do not block it; triggers are ignored.
        private bool Sees(Vector3 eye, Vector3 at, Transform target)
        {
            // The ray ends 0.02 m short of the point. Hits on the target's children, on players
            // and on its hit box are ignored; any other hit on the vision layers blocks, whatever
            // its order.
            Vector3 d = at - eye;
            float gap = d.magnitude;
            if (gap < 0.05f) { return true; }
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            foreach (RaycastHit h in Physics.RaycastAll(eye, d / gap, gap - 0.02f, mask, QueryTriggerInteraction.Ignore))
            {
                Collider c = h.collider;
                if (c == null || (target != null && c.transform.IsChildOf(target))) { continue; }
                if (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<MimicBotHitbox>() != null)
                {
                    continue;
                }
                return false;                       // wall, floor: no line of sight
            }
            return true;
        }

        /// <summary>
        /// Measured from the feet on the flat, so height doesn't matter.
        /// </summary>
        private float YawTo(Vector3 at)
        {
            return Quaternion.LookRotation(Flat(at - Rig.Feet)).eulerAngles.y;
        }

        /// <summary>
        /// The upper bound is floored at the lower one: min 3 and max 1 always gives 3.
        /// </summary>
        private static float Range(Fixed<float> min, Fixed<float> max)
        {
            return Random.Range(min.Value, Mathf.Max(min.Value, max.Value));
        }

        /// <summary>
        /// A setting holds lines split by '|'; blanks are dropped and one is picked at random.
        /// Example: "Hi | | Hello" gives two choices; no lines means no speech.
        /// </summary>
        private void Say(string raw)
        {
            List<string> lines = new List<string>();
            if (!string.IsNullOrEmpty(raw))
            {
                foreach (string l in raw.Split('|'))
                {
                    string t = l.Trim();
                    if (t.Length > 0) { lines.Add(t); }
                }
            }
            if (lines.Count == 0) { return; }
            string line = lines[Random.Range(0, lines.Count)];
            R.Info($"Alter Mimic semibot: says \"{line}\".");
            Owner.SayEverywhere(line);          // every client hears it
        }

        /// <summary>
        /// Nearest NavMesh point within 1.5 m, or the input unchanged when there is none.
        /// </summary>
        internal static Vector3 Ground(Vector3 p)
        {
            NavMeshHit hit;
            return NavMesh.SamplePosition(p, out hit, 1.5f, NavMesh.AllAreas) ? hit.position : p;
        }

        /// <summary>
        /// A zero flat vector becomes a tiny forward one, so LookRotation and normalized get a
        /// usable direction.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v : Vector3.forward * 0.001f;
        }

        /// <summary>
        /// Negative is up, matching LookDir: a point 1 m up and 1 m away gives -45 degrees. The
        /// flat distance is floored at 0.01, so a point straight overhead gives close to -90, which
        /// StartFlick clamps.
        /// </summary>
        private static float Pitch(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            return -Mathf.Atan2(d.y, Mathf.Max(0.01f, new Vector2(d.x, d.z).magnitude)) * Mathf.Rad2Deg;
        }
    }
}
