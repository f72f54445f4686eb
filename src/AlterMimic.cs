/*
 * Runs a disguised enemy. On the host it roams, picks a player who has stayed alone in their room,
 * walks to them, then teleports to a spot near another player that no one can see, and turns into
 * either a head or a semibot. The host decides everything in Update through the Mode state machine
 * and sends each decision through Send. Send either broadcasts a PUN RPC to all clients or,
 * outside multiplayer, invokes the handler by reflection. The RPC handlers build and destroy the
 * MimicHead or MimicSemibot visuals, set the shared form field, and mute or unmute the latched
 * player through MimicVoice. Every client also runs LateUpdate collider syncing and
 * OverchargeTick. When it dies, the original health and resistance are restored and the parent is
 * despawned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace IxreVia
{
    public class AlterMimic : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles to non-public game fields. Each can be null if the field is not
        /// found, and every method that reads them checks for null first.
        /// </summary>
        private static readonly FieldInfo ResistanceField = AccessTools.Field(typeof(EnemyHealth), "damageResistance");
        private static readonly FieldInfo CartItemsField = AccessTools.Field(typeof(PhysGrabCart), "itemsInCart");
        private static readonly FieldInfo BodyOverchargeField = AccessTools.Field(typeof(EnemyRigidbody), "overchargeMultiplier");
        private static readonly FieldInfo ParentOverchargeField = AccessTools.Field(typeof(EnemyParent), "overrideOverchargeMultiplier");
        private static readonly FieldInfo HurtColorField = AccessTools.Field(typeof(EnemyHealth), "hurtColor");

        /// <summary>
        /// Host state machine: Roam becomes Hunt once a lone player is chosen. Latch then switches
        /// to Head or Semibot, and ResetHost always returns it to Roam.
        /// </summary>
        private enum Mode { Roam, Hunt, Head, Semibot } // host-only

        // what the disguise currently is, on every client
        internal const int FormNone = 0, FormHead = 1, FormSemibot = 2;

        /// <summary>
        /// Resolved once in Awake. Any of these may be null, so the methods below check the ones
        /// they use before touching them.
        /// </summary>
        private Enemy enemy;
        private EnemyParent parent;
        private EnemyNavMeshAgent nav;
        private EnemyRigidbody body;
        private EnemyHealth health;
        private PhotonView view;
        private Rigidbody rb;
        private PhysGrabObject grab;

        private Mode mode;
        /// <summary>
        /// The "since" fields use -1 to mean "not running". The "next" fields are Time.time
        /// deadlines, and their default of 0 means the first check is due at once.
        /// </summary>
        private PlayerAvatar target;     // host: who it's after
        private float loneSince = -1f;   // host: since when they've been alone
        /// <summary>
        /// The nearest lone player from the last check. Changing it restarts loneSince, so one
        /// player has to stay lone for the whole wait.
        /// </summary>
        private PlayerAvatar loneCandidate;
        private float nextLoneCheck;
        private float nextRoam;
        private float nextHuntPath;
        private float nextFollowFix;
        private float notLoneSince = -1f;
        /// <summary>
        /// Non-trigger colliders under the enemy rigidbody, gathered once in Awake. LateUpdate and
        /// MimicLatchRPC enable or disable them, and InsideKind and Shockwave use them to ignore
        /// the mimic's own parts.
        /// </summary>
        private readonly List<Collider> bodyColliders = new List<Collider>();
        private bool bodySolid = true;

        // disguise
        private bool possessed;
        /// <summary>
        /// Whether the current possession action is a spoken line or a hop. It is chosen once per
        /// action, guarded by actionChosen.
        /// </summary>
        private bool talking;
        private float nextInsideCheck;
        private float insideSince = -1f;
        private float nextPulse;
        private bool charging;
        private bool countdown;
        private float countdownNext;
        /// <summary>
        /// Cached result of InsideKind (0 open, 1 cart, 2 extraction), refreshed at most every 0.25
        /// s by InsideTick.
        /// </summary>
        private int insideKind;
        private bool vibrating;
        private int countdownIndex;
        /// <summary>
        /// Set once the head has sat in a cart or extraction point long enough. Only Latch clears
        /// it, so leaving the spot later does not disarm it.
        /// </summary>
        private bool armed;
        private float chargeTime;
        /// <summary>
        /// Stays at -1 until the first possession episode ends. After that it is the earliest time
        /// a new episode may begin.
        /// </summary>
        private float nextEpisode = -1f;
        private float episodeNext;
        private float seenSince = -1f;
        private int episodeLeft;
        private bool noticed;
        private bool actionChosen;
        private bool targetDeathLogged;
        /// <summary>
        /// Assigned only in MimicLatchRPC and cleared only in EndLocal, so every client holds the
        /// same value. LateUpdate, OverchargeTick and OnGUI all branch on it.
        /// </summary>
        private int form = FormNone;
        /// <summary>
        /// ViewID of the player whose voice is muted, or -1. EndLocal uses it to unmute.
        /// </summary>
        private int latchedView = -1;
        private bool possessedLocal;
        private MimicHead head;
        private MimicSemibot bot;
        private bool botDeathHandled;
        private string lastLine;

        // death
        private bool deathHandled;
        private float despawnAt = -1f;
        private float dyingSince = -1f;
        /// <summary>
        /// Captured only on the first SetupHealth or SetResistance call and never reset. Every
        /// later disguise therefore restores the values from before the first one.
        /// </summary>
        private int originalHp = -1;
        private float originalResistance = -1f;
        private float nextBotAgent;

        private bool wasSpawned;
        private Collider headCollider;
        private bool originalGravity;

        /// <summary>
        /// The rigidbody can drift away from the agent's transform. Head and semibot logic measure
        /// from BodyPos, while roaming and hunting measure from AgentPos.
        /// </summary>
        private Vector3 BodyPos
        {
            get { return rb != null ? rb.position : transform.position; }
        }

        internal EnemyHealth Health
        {
            get { return health; }
        }

        private Vector3 AgentPos
        {
            get { return transform.position; }
        }

        /// <summary>
        /// Gathers components from this object, its children and the parent's rigidbody child, then
        /// records the starting gravity and the solid colliders.
        /// </summary>
        private void Awake()
        {
            enemy = GetComponent<Enemy>();
            parent = GetComponentInParent<EnemyParent>();
            nav = GetComponent<EnemyNavMeshAgent>() ?? GetComponentInChildren<EnemyNavMeshAgent>(true);
            health = GetComponent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>(true);
            view = GetComponent<PhotonView>();
            body = parent != null ? parent.GetComponentInChildren<EnemyRigidbody>(true) : null;
            rb = body != null ? body.GetComponent<Rigidbody>() : null;
            grab = body != null ? body.GetComponent<PhysGrabObject>() : null;
            if (body != null)
            {
                originalGravity = body.gravity;
                foreach (Collider col in body.GetComponentsInChildren<Collider>(true))
                {
                    if (!col.isTrigger) bodyColliders.Add(col);
                }
                // the head collider: the first sphere, else capsule, else box
                foreach (Type type in new Type[] { typeof(SphereCollider), typeof(CapsuleCollider), typeof(BoxCollider) })
                {
                    // Leaves the outer loop once a match was found in an earlier type pass.
                    if (headCollider != null) break;
                    foreach (Collider col in bodyColliders)
                    {
                        if (type.IsInstanceOfType(col)) { headCollider = col; break; }
                    }
                }
            }
        }

        /// <summary>
        /// Diagnostics only: logs which components were found and lists every collider on the
        /// rigidbody. Nothing here changes state.
        /// </summary>
        private void Start()
        {
            R.Info("Alter Mimic: started (nav " + (nav != null ? "yes" : "NO") + ", rigidbody " + (body != null ? "yes" : "NO")
                   + ", health " + (health != null ? health.health.ToString() : "NO")
                   + ", view " + (view != null ? view.ViewID.ToString() : "NO") + ").");
            if (body != null)
            {
                List<string> names = new List<string>();
                foreach (Collider col in body.GetComponentsInChildren<Collider>(true))
                {
                    names.Add(col.GetType().Name + " '" + col.name + "' " + col.bounds.size + " layer "
                              + LayerMask.LayerToName(col.gameObject.layer) + (col.isTrigger ? " trigger" : ""));
                }
                R.Info("Alter Mimic: rigidbody colliders: " + string.Join("; ", names.ToArray()) + "; gravity " + body.gravity
                       + ", mass " + (rb != null ? rb.mass : 0f) + ", grabbable " + (grab != null) + ".");
            }
        }

        /// <summary>
        /// Clears the mute and the disguise objects even when Update never sees the despawn, for
        /// example when the object is switched off directly.
        /// </summary>
        private void OnDisable()
        {
            EndLocal("disabled (despawned or died)");
        }

        // the body follows the disguise: as a head it falls and only the head collider
        // is solid; otherwise nothing of it is solid
        private void LateUpdate()
        {
            // Runs on every client from the shared form. A head keeps only its head collider solid
            // and falls under gravity. A semibot or no disguise keeps every body collider off.
            bool solid = form == FormHead; // as a semibot the head isn't there - walk through it
            if (body != null) body.gravity = (form == FormHead); // a head falls; a semibot stands
            // Skips work only if the cached flag matches and no collider has been switched by
            // anything else since. AnyMismatch catches that drift.
            if (solid == bodySolid && !AnyMismatch(solid)) return;
            bodySolid = solid;
            foreach (Collider col in bodyColliders)
            {
                if (col != null) col.enabled = Wanted(col, solid);
            }
        }

        /// <summary>
        /// Example: when solid with a head collider found, only that collider is on. When solid
        /// with none found, all are on. When not solid, none are.
        /// </summary>
        private bool Wanted(Collider col, bool solid)
        {
            return solid && (headCollider == null || col == headCollider);
        }

        private bool AnyMismatch(bool solid)
        {
            foreach (Collider col in bodyColliders)
            {
                if (col != null && col.enabled != Wanted(col, solid)) return true;
            }
            return false;
        }

        // host: while a head, the enemy body script is off and the rigidbody is plain physics
        private bool bodyFreed;
        private bool oldUseGravity, oldKinematic;

        /// <summary>
        /// Host only. Freeing saves the rigidbody's gravity and kinematic flags before overriding
        /// them, and unfreeing puts them back. The bodyFreed check turns repeat calls with the same
        /// value into no-ops, so the saved flags are never overwritten by the freed ones.
        /// </summary>
        private void FreeBody(bool free)
        {
            if (body == null || rb == null || free == bodyFreed) return;
            bodyFreed = free;
            if (free)
            {
                oldUseGravity = rb.useGravity;
                oldKinematic = rb.isKinematic;
                body.enabled = false;
                rb.isKinematic = false;
                rb.useGravity = true;
            }
            else
            {
                rb.useGravity = oldUseGravity;
                rb.isKinematic = oldKinematic;
                body.enabled = true;
            }
            R.Info("Alter Mimic: the body is " + (free ? "plain physics now (the enemy body script is off)" : "back to normal") + ".");
        }

        private float nextHuntLog;

        private GUIStyle markerStyle;

        // solo testing only: where the mimic is and what it's doing
        private void OnGUI()
        {
            if (!Settings.DebugSolo.Value || !wasSpawned) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            bool isHead = form == FormHead && head != null;
            bool isBot = form == FormSemibot && bot != null && bot.Rig != null;
            Vector3 where = isHead ? head.transform.position
                : (isBot ? bot.Feet + Vector3.up * 2.1f : AgentPos);
            Vector3 sp = cam.WorldToScreenPoint(where + Vector3.up * 0.2f);
            // A point behind the camera has negative z. Its x is mirrored, and y is set to 0 so
            // the clamp below pins the box to the bottom edge.
            if (sp.z < 0f) { sp.x = Screen.width - sp.x; sp.y = 0f; }
            // Keeps the box centre at least 40 px from the sides and 30 px from the top and
            // bottom, so the marker is always on screen.
            float x = Mathf.Clamp(sp.x, 40f, Screen.width - 40f);
            float y = Mathf.Clamp(Screen.height - sp.y, 30f, Screen.height - 30f);
            if (markerStyle == null)
            {
                markerStyle = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
                };
                markerStyle.normal.textColor = Color.white;
            }
            float dist = PlayerAvatar.instance != null
                ? Vector3.Distance(PlayerAvatar.instance.transform.position, where) : 0f;
            string label = isHead
                ? "MIMIC HEAD" + (possessedLocal ? " (possessed)" : "") + "  " + dist.ToString("0") + " m"
                : (isBot ? "MIMIC SEMIBOT: " + bot.StateLabel + "  "
                    + (health != null ? R.GetHealth(health).ToString("0") + " HP  " : "") + dist.ToString("0") + " m"
                    : "mimic (" + (R.IsHost ? mode.ToString().ToLower() : "hidden") + ")  " + dist.ToString("0") + " m");
            Color old = GUI.color;
            GUI.color = (isHead || isBot) ? new Color(1f, 0.25f, 0.25f) : new Color(0.7f, 0.7f, 0.7f, 0.8f);
            float boxW = isBot ? 520f : 360f;
            GUI.Box(new Rect(x - boxW * 0.5f, y - 16f, boxW, 32f), label, markerStyle);
            GUI.color = old;
        }

        /// <summary>
        /// Spawn changes are detected by comparing with wasSpawned. Only the frame it stops being
        /// spawned runs EndLocal on each client and ResetHost on the host.
        /// </summary>
        private void Update()
        {
            bool spawned = parent != null && R.Spawned(parent);
            if (!spawned)
            {
                if (wasSpawned)
                {
                    EndLocal("despawned");
                    if (R.IsHost) ResetHost();
                }
                wasSpawned = false;
                return;
            }
            if (!wasSpawned)
            {
                wasSpawned = true;
                Plugin.Log.LogInfo(string.Format("Alter Mimic: spawned at {0}.", AgentPos));
            }

            // Runs before the host check, because only the client holding the head can overcharge
            // it.
            OverchargeTick(); // every client - the grab is local

            if (!R.IsHost) return;

            // While dying or dead, the host skips the mode logic and runs HostDeath every frame
            // until it despawns.
            if (health != null && (R.EnemyDead(health) || R.EnemyDying(health)))
            {
                HostDeath();
                return;
            }

            switch (mode)
            {
                case Mode.Roam: Roam(); break;
                case Mode.Hunt: Hunt(); break;
                case Mode.Head: HeadHost(); break;
                case Mode.Semibot: BotHost(); break;
            }
        }

        /// <summary>
        /// Resets host decision state only. The disguise objects and form are left alone, which is
        /// why Unlatch sends MimicUnlatchRPC before calling this. originalHp and originalResistance
        /// are kept on purpose.
        /// </summary>
        private void ResetHost()
        {
            deathHandled = false;
            despawnAt = dyingSince = -1f;
            mode = Mode.Roam;
            target = loneCandidate = null;
            loneSince = notLoneSince = -1f;
            possessed = false;
            targetDeathLogged = false;
        }

        private bool speedLogged;
        private float nextSpeedSet;
        private bool overchargeWarned;

        /// <summary>
        /// Sets the agent speed at most every 0.25 s. It uses this client's PlayerController move
        /// speed, or 2.5 when that is missing or at most 0.1, times HunterSpeed. Example: walk 2.5
        /// × 1.5 gives 3.75 m/s with acceleration max(15, 8) = 15.
        /// </summary>
        private void HunterSpeedTick()
        {
            if (nav == null) return;
            if (Time.time < nextSpeedSet) return;
            nextSpeedSet = Time.time + 0.25f;
            PlayerController pc = PlayerController.instance;
            float walk = pc != null && pc.MoveSpeed > 0.1f ? pc.MoveSpeed : 2.5f;
            float speed = walk * Settings.HunterSpeed.Value;
            try
            {
                nav.OverrideAgent(speed, Mathf.Max(speed * 4f, 8f), 0.5f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Alter Mimic: setting its speed failed: " + e.Message);
                // After one failure it never retries, because the deadline becomes unreachable.
                nextSpeedSet = float.MaxValue;
            }
            if (!speedLogged)
            {
                speedLogged = true;
                R.Info(string.Format("Alter Mimic: invisible speed {0:0.##} m/s ({1:0.##} x walking {2:0.##}).",
                                     speed, Settings.HunterSpeed.Value, walk));
            }
        }

        /// <summary>
        /// Every 0.5 s it looks for the nearest lone player, who must stay the nearest lone player
        /// for LoneSeconds. Example: LoneSeconds 10 and a player first lone at t=3 means the hunt
        /// starts at the first check at or after t=13.
        /// </summary>
        private void Roam()
        {
            HunterSpeedTick();
            // is someone alone anywhere? wander towards them, then latch on
            if (Time.time >= nextLoneCheck)
            {
                nextLoneCheck = Time.time + 0.5f;
                PlayerAvatar lone = FindLone();
                if (lone == null)
                {
                    // Nobody is lone now, so the next lone player found starts a fresh wait.
                    loneCandidate = null;
                }
                else
                {
                    if (lone != loneCandidate)
                    {
                        loneCandidate = lone;
                        loneSince = Time.time;
                    }
                    if (Time.time - loneSince >= Settings.LoneSeconds.Value)
                    {
                        target = lone;
                        mode = Mode.Hunt;
                        notLoneSince = -1f;
                        R.Info("Alter Mimic: hunting " + R.Name(target) + " (alone in their room).");
                        return;
                    }
                }
            }

            // otherwise roam to a new spot now and then
            if (Time.time >= nextRoam && nav != null)
            {
                // The next wander is 4 to 9 s away, towards a random level point, whether or not a
                // lone player is being timed.
                nextRoam = Time.time + UnityEngine.Random.Range(4f, 9f);
                List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
                if (points != null && points.Count > 0)
                {
                    LevelPoint pick = points[UnityEngine.Random.Range(0, points.Count)];
                    if (pick != null) nav.SetDestination(pick.transform.position);
                }
            }
        }

        /// <summary>
        /// Chases the target and refreshes the path every 0.3 s. It latches once the agent is
        /// within LatchDistance. The lone check shares nextLoneCheck with Roam.
        /// </summary>
        private void Hunt()
        {
            HunterSpeedTick();
            if (!R.Alive(target))
            {
                R.Info("Alter Mimic: its target is gone; roaming again.");
                ResetHost();
                return;
            }

            // lose interest in targets someone else has joined
            if (Time.time >= nextLoneCheck)
            {
                nextLoneCheck = Time.time + 0.5f;
                // Company gets a grace period. Example: not lone at t=20, checked again at 20.5,
                // 21 and so on, gives up at the first check after t=23 while still not lone. Any
                // lone check in between clears the timer.
                if (IsLone(target))
                {
                    notLoneSince = -1f;
                }
                else if (notLoneSince < 0f)
                {
                    notLoneSince = Time.time;
                }
                else if (Time.time - notLoneSince > 3f)
                {
                    R.Info("Alter Mimic: " + R.Name(target) + " isn't alone any more; roaming again.");
                    ResetHost();
                    return;
                }
            }
            if (Time.time >= nextHuntPath && nav != null)
            {
                nextHuntPath = Time.time + 0.3f;
                nav.SetDestination(target.transform.position);
            }
            float d = Vector3.Distance(AgentPos, target.transform.position);
            if (Time.time >= nextHuntLog)
            {
                nextHuntLog = Time.time + 2f;
                R.Info(string.Format("Alter Mimic: hunting {0}: {1:0.#} m away (agent at {2}, body at {3}).",
                                     R.Name(target), d, AgentPos, BodyPos));
            }
            if (d <= Settings.LatchDistance.Value)
            {
                Latch();
            }
        }

        private static bool Solo { get { return Settings.DebugSolo.Value && Living().Count <= 1; } }

        // real players only: stand-ins don't count
        internal static List<PlayerAvatar> Living()
        {
            List<PlayerAvatar> result = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (R.Alive(p) && !IsStandIn(p)) result.Add(p);
            }
            return result;
        }

        // every module (or, outside one, room volume) the player currently stands in
        private static HashSet<UnityEngine.Object> Rooms(PlayerAvatar p)
        {
            HashSet<UnityEngine.Object> spots = new HashSet<UnityEngine.Object>();
            if (p == null || p.RoomVolumeCheck == null || p.RoomVolumeCheck.CurrentRooms == null) return spots;
            foreach (RoomVolume rv in p.RoomVolumeCheck.CurrentRooms)
            {
                if (rv == null) continue;
                Module module = rv.GetComponentInParent<Module>();
                spots.Add(module != null ? (UnityEngine.Object)module : rv);
            }
            return spots;
        }

        /// <summary>
        /// Returns true only if the player stands in at least one known room and no other living
        /// player shares any of those rooms.
        /// </summary>
        private static bool IsLone(PlayerAvatar p)
        {
            // solo testing: alone anywhere, so it still works in the lobby
            if (Solo) return R.Alive(p);
            HashSet<UnityEngine.Object> mine = Rooms(p);
            if (mine.Count == 0) return false; // not standing in any known room: can't say who they're with
            foreach (PlayerAvatar other in Living())
            {
                if (other == p) continue;
                foreach (UnityEngine.Object spot in Rooms(other))
                {
                    if (mine.Contains(spot)) return false; // a player sharing a room counts as company
                }
            }
            return true;
        }

        /// <summary>
        /// The nearest lone player measured from the agent. On equal distances the first in Living
        /// order wins, and it returns null when nobody is lone.
        /// </summary>
        private PlayerAvatar FindLone()
        {
            PlayerAvatar best = null;
            float bestD = float.MaxValue;
            foreach (PlayerAvatar p in Living())
            {
                if (!IsLone(p)) continue;
                float d = Vector3.Distance(AgentPos, p.transform.position);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        // stand-ins are recognisable by name and by very high PhotonView ids
        private static bool IsStandIn(PlayerAvatar p)
        {
            // Either test alone is enough to exclude a player.
            return R.ViewId(p) >= 16000000 || R.Name(p) == "Ally Dummy";
        }

        // everyone it might appear near: the rest of the team, or for solo
        // testing the target itself
        private List<PlayerAvatar> Others()
        {
            List<PlayerAvatar> result = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in Living())
            {
                if (p != target) result.Add(p);
            }
            if (result.Count == 0 && Settings.DebugSolo.Value && R.Alive(target)) result.Add(target);
            return result;
        }

        /// <summary>
        /// Picks a random non-target player, finds a spot none of the living players can see, and
        /// teleports there before announcing the form so clients receive the final position. If
        /// anything is missing it logs why and resets to Roam.
        /// </summary>
        private void Latch()
        {
            List<PlayerAvatar> others = Others();
            if (others.Count == 0)
            {
                List<string> players = new List<string>();
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                {
                    players.Add(string.Format("{0} (view {1}, alive {2}, stand-in {3})", R.Name(p), R.ViewId(p), R.Alive(p), IsStandIn(p)));
                }
                R.Info("Alter Mimic: nobody else to appear near; roaming again. Players: "
                       + string.Join(", ", players.ToArray()) + "; [Debug] SoloTesting is "
                       + (Settings.DebugSolo.Value ? "on" : "OFF") + ".");
                ResetHost();
                return;
            }
            PlayerAvatar near = others[UnityEngine.Random.Range(0, others.Count)];

            // it only appears where nobody can see it
            if (!HiddenSpotNear(near, out Vector3 spot))
            {
                R.Info("Alter Mimic: no spot out of sight near " + R.Name(near) + "; roaming again.");
                ResetHost();
                return;
            }
            Teleport(spot);

            // the SEMIBOT, facing the player it appears near. [Debug] Mimic form can
            // force either kind for testing.
            string forced = Settings.DebugForceForm.Value;
            // "Semibot" forces the semibot and "Head" forbids it. Any other value uses BotChance,
            // so 0.3 gives a semibot on about 30% of latches.
            bool asBot = forced == "Semibot" || (forced != "Head" && UnityEngine.Random.value < Settings.BotChance.Value);
            if (asBot)
            {
                Vector3 look = near.transform.position - spot;
                look.y = 0f;
                // Yaw faces the chosen player on the horizontal plane. Within 0.1 m (sqrMagnitude
                // 0.01) the direction is undefined and 0 is used.
                float yaw = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look).eulerAngles.y : 0f;
                int hp = Settings.BotHealth.Value;
                // The semibot gets BotHealth, ignores impacts (all impact damage 0) and has
                // resistance 0.
                SetupHealth(hp, 0, 0, 0);
                SetResistance(0f);
                mode = Mode.Semibot;
                botDeathHandled = false;
                R.Info(string.Format("Alter Mimic: latched on to {0} (muted); appears as their semibot {1:0.#} m from {2}, at {3}.",
                                     R.Name(target), Vector3.Distance(spot, near.transform.position), R.Name(near), spot));
                Send("MimicLatchRPC", new object[] { R.ViewId(target), FormSemibot, spot, yaw });
                // bot is assigned in MimicLatchRPC, which Send has already run on this client, so
                // null here means the semibot was not created.
                if (bot != null) bot.StartHost(near);
                else
                {
                    R.Info("Alter Mimic: the semibot couldn't be built; unlatching.");
                    Unlatch("no semibot");
                    RestoreHidden();
                }
                return;
            }

            // the HEAD: 1 HP, only heavy impacts hurt it
            SetupHealth(1, 0, 0, 1);
            mode = Mode.Head;
            possessed = false;
            charging = false;
            countdown = false;
            armed = false;
            nextPulse = 0f;
            insideSince = -1f;
            insideKind = 0;
            vibrating = false;
            nextEpisode = -1f;
            seenSince = -1f;
            noticed = false;
            actionChosen = false;
            R.Info(string.Format("Alter Mimic: latched on to {0} (muted); appears as their dead head {1:0.#} m from {2}, at {3}.",
                                 R.Name(target), Vector3.Distance(spot, near.transform.position), R.Name(near), spot));
            Send("MimicLatchRPC", new object[] { R.ViewId(target), FormHead, spot, 0f });
        }

        // a level point within range of [near] that no living player can see
        private bool HiddenSpotNear(PlayerAvatar near, out Vector3 spot)
        {
            spot = Vector3.zero;
            List<LevelPoint> points = SemiFunc.LevelPointGetWithinDistance(near.transform.position,
                                                                           Settings.TeleportMinDistance.Value,
                                                                           Settings.TeleportMaxDistance.Value);
            if (points == null || points.Count == 0) return false;
            List<PlayerAvatar> others = Living();
            Vector3[] heights = new Vector3[] { Vector3.up * 0.3f, Vector3.up * 1f, Vector3.up * 1.7f };
            // Fisher–Yates shuffle: each slot swaps with a random slot at or after it.
            for (int i = 0; i < points.Count; i++) // shuffle, so the spot's always different
            {
                int j = UnityEngine.Random.Range(i, points.Count);
                LevelPoint tmp = points[i]; points[i] = points[j]; points[j] = tmp;
            }
            foreach (LevelPoint point in points)
            {
                if (point == null) continue;
                Vector3 testSpot = point.transform.position;
                bool seen = false;
                foreach (PlayerAvatar other in others)
                {
                    Vector3 eyes = R.Eyes(other);
                    for (int h = 0; h < heights.Length; h++)
                    {
                        if (Clear(eyes, testSpot + heights[h])) { seen = true; break; }
                    }
                    if (seen) break;
                }
                if (!seen) { spot = testSpot; return true; }
            }
            return false;
        }

        // the disguise's health and impact damage; it drops a soul orb when killed
        private void SetupHealth(int hp, int light, int medium, int heavy)
        {
            if (health == null) return;
            if (originalHp < 0) originalHp = health.health;
            health.health = hp;
            R.SetHealth(health, hp);
            health.impactHurt = true;
            health.impactLightDamage = light;
            health.impactMediumDamage = medium;
            health.impactHeavyDamage = heavy;
            health.objectHurt = true;
            health.spawnValuable = true;
            if (health.spawnValuableMax < 1) health.spawnValuableMax = 1;
            R.Info(string.Format("Alter Mimic: {0} HP; impacts hurt {1}/{2}/{3}; drops a soul orb.", hp, light, medium, heavy));
        }

        // back to what the enemy had before its disguise
        private void RestoreHidden()
        {
            if (health == null) return;
            if (originalHp > 0) { health.health = originalHp; R.SetHealth(health, originalHp); }
            if (originalResistance >= 0f) SetResistance(originalResistance);
        }

        /// <summary>
        /// The first call reads the current resistance as the original. Later calls only overwrite
        /// it.
        /// </summary>
        private void SetResistance(float value)
        {
            if (health == null || ResistanceField == null) return;
            if (originalResistance < 0f) originalResistance = (float)ResistanceField.GetValue(health);
            ResistanceField.SetValue(health, value);
        }

        /// <summary>
        /// Warps the agent, then puts the rigidbody and its transform 0.3 m above the spot with
        /// zero velocity so it doesn't carry momentum. Errors are logged, and the caller continues
        /// either way.
        /// </summary>
        private void Teleport(Vector3 pos)
        {
            try
            {
                if (nav != null) nav.Warp(pos, true);
                if (rb != null)
                {
                    rb.position = pos + Vector3.up * 0.3f;
                    body.transform.position = pos + Vector3.up * 0.3f;
                    rb.linearVelocity = Vector3.zero;
                }
                if (enemy != null) enemy.EnemyTeleported(pos);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Alter Mimic: teleport failed: " + e);
            }
        }

        // host, as a head: keeps the agent on the body, runs the countdown, the
        // arming and the possession episodes
        private void HeadHost()
        {
            if (target == null)
            {
                Unlatch("its target left");
                return;
            }
            if (!targetDeathLogged && R.IsDead(target))
            {
                targetDeathLogged = true;
                R.Info("Alter Mimic: " + R.Name(target) + " died (it stays a head).");
            }

            if (Time.time >= nextFollowFix && nav != null)
            {
                nextFollowFix = Time.time + 0.5f;
                try
                {
                    // Every 0.5 s the agent is stopped and warped onto the freely moving head, so
                    // the enemy's position follows the head.
                    nav.Stop(0.6f);
                    nav.Warp(BodyPos, true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Alter Mimic: moving the agent failed: " + e);
                    nextFollowFix = float.MaxValue;
                }
            }

            if (countdown)
            {
                // Example: words "three|two|one" with a 1 s gap are said at t, t+1 and t+2, and
                // the head explodes at t+3. An empty list explodes on the first tick.
                if (Time.time < countdownNext) return;
                string[] words = CountdownWordList();
                if (countdownIndex < words.Length)
                {
                    Send("MimicSayRPC", new object[] { words[countdownIndex] });
                    countdownIndex++;
                    countdownNext = Time.time + Settings.CountdownGap.Value;
                }
                else
                {
                    Explode();
                }
                return;
            }

            bool beingHeld = grab != null && grab.playerGrabbing != null && grab.playerGrabbing.Count > 0;
            // Grabbing after arming switches to the countdown. It also marks it possessed so
            // clients show it, and cancels any charge in progress.
            if (armed && beingHeld)
            {
                countdown = true;
                countdownIndex = 0;
                countdownNext = Time.time;
                if (!possessed)
                {
                    possessed = true;
                    Send("MimicPossessRPC", new object[] { true });
                }
                charging = false;
                R.Info("Alter Mimic: grabbed while armed; counting down ("
                       + Settings.CountdownWords.Value + ") before it explodes.");
                return;
            }

            InsideTick(); // armed in a cart or extraction point, driven by its position

            // possession: first once someone has seen it for a while, later again
            // after the wait, as soon as someone can see it
            PlayerAvatar witness = null;
            float bestD = float.MaxValue;
            foreach (PlayerAvatar p in Others())
            {
                float d = Vector3.Distance(BodyPos, R.Eyes(p));
                if (d > Settings.HeadSightRange.Value || d >= bestD) continue;
                if (!Clear(R.Eyes(p), BodyPos)) continue;
                bestD = d;
                witness = p;
            }
            if (witness == null) seenSince = -1f;
            else if (seenSince < 0f) seenSince = Time.time;

            if (!possessed)
            {
                if (!noticed)
                {
                    // first noticing: only after staying in sight a while (glimpses don't count)
                    if (seenSince < 0f || Time.time - seenSince < Settings.HeadNoticeSeconds.Value) return;
                    noticed = true;
                    StartPossession(Settings.HeadFirstActions.Value, witness, bestD, "first");
                }
                else if (Time.time >= nextEpisode && witness != null)
                {
                    int lo = Settings.HeadLaterActionsMin.Value;
                    int hi = Mathf.Max(lo, Settings.HeadLaterActionsMax.Value);
                    // Random.Range with ints excludes the maximum, so hi + 1 is needed. Min 1 and
                    // max 3 give 1, 2 or 3 actions.
                    StartPossession(UnityEngine.Random.Range(lo, hi + 1), witness, bestD, "again");
                }
                return;
            }

            // One action per deadline. When none are left, possession ends and the next episode
            // can start HeadPossessWait seconds later.
            if (Time.time < episodeNext) return;
            if (episodeLeft <= 0)
            {
                possessed = false;
                nextEpisode = Time.time + Settings.HeadPossessWait.Value;
                R.Info(string.Format("Alter Mimic: goes still (next time in {0:0} s, once someone can see it).",
                                     Settings.HeadPossessWait.Value));
                Send("MimicPossessRPC", new object[] { false });
                return;
            }

            if (!actionChosen)
            {
                actionChosen = true;
                // Example: HeadJumpChance 0.4 means about 60% of actions are spoken lines.
                talking = UnityEngine.Random.value >= Settings.HeadJumpChance.Value;
            }

            if (talking)
            {
                string line = PickLine();
                episodeLeft--;
                actionChosen = false;
                // The pause scales with word count: "where are you" gives 1.2 + 0.4 × 3 = 2.4 s.
                // An empty line still splits into one word, giving 1.6 s with nothing said.
                episodeNext = Time.time + 1.2f + 0.4f * line.Split(' ').Length;
                if (line.Length > 0)
                {
                    R.Info("Alter Mimic: says \"" + line + "\".");
                    Send("MimicSayRPC", new object[] { line });
                }
            }
            else
            {
                if (rb == null)
                {
                    episodeLeft = 0; // no rigidbody: can't hop
                    return;
                }
                // needs ground under it to push off
                if (!Physics.Raycast(BodyPos + Vector3.up * 0.1f, Vector3.down,
                                     1.2f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                {
                    episodeNext = Time.time + 0.3f; // airborne: wait
                    return;
                }
                // A hop takes two ticks. The first picks a charge time between ChargeMin and
                // ChargeMax and tells clients. The second, once that time has passed and ground is
                // found, applies the hop.
                if (!charging)
                {
                    chargeTime = UnityEngine.Random.Range(Settings.ChargeMin.Value, Mathf.Max(Settings.ChargeMin.Value, Settings.ChargeMax.Value));
                    charging = true;
                    episodeNext = Time.time + chargeTime;
                    Send("MimicChargeRPC", new object[] { chargeTime });
                }
                else
                {
                    charging = false;
                    episodeLeft--;
                    actionChosen = false;
                    episodeNext = Time.time + UnityEngine.Random.Range(0.6f, 1f);
                    Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
                    Vector3 forward = new Vector3(dir.x, 0f, dir.y);
                    // VelocityChange ignores mass. Example: charge 0.5, HopSpeedPerCharge 4,
                    // HopUpward 2 and HopUpwardPerCharge 3 give 2 m/s sideways and 3.5 m/s up.
                    rb.AddForce(forward * Settings.HopSpeedPerCharge.Value * chargeTime
                                + Vector3.up * (Settings.HopUpward.Value + Settings.HopUpwardPerCharge.Value * chargeTime),
                                ForceMode.VelocityChange);
                    // The cross product of up and the travel direction is a horizontal axis at
                    // right angles to travel, so it tumbles along its path. The spin is 3 + 4 ×
                    // charge.
                    Vector3 spin = Vector3.Cross(Vector3.up, forward);
                    rb.AddTorque(spin * (3f + 4f * chargeTime), ForceMode.VelocityChange);
                    R.Info(string.Format("Alter Mimic: jumps after a {0:0.##} s charge.", chargeTime));
                    Send("MimicHopRPC", new object[] { chargeTime >= 0.7f });
                }
            }
        }

        /// <summary>
        /// Rebuilt on each call from the setting. Pieces are trimmed and empty ones dropped, so "
        /// three | two ||one" gives three, two, one.
        /// </summary>
        private string[] CountdownWordList()
        {
            List<string> words = new List<string>();
            string all = Settings.CountdownWords.Value ?? "";
            foreach (string part in all.Split('|'))
            {
                string w = part.Trim();
                if (w.Length > 0) words.Add(w);
            }
            return words.ToArray();
        }

        // 0 open; 1 in a cart; 2 in an extraction point
        private int InsideKind(Vector3 at)
        {
            bool venue = false;
            foreach (Collider col in Physics.OverlapSphere(at, 0.05f, -1, QueryTriggerInteraction.Collide))
            {
                if (col == null || bodyColliders.Contains(col)) continue;
                if (col.GetComponentInParent<PhysGrabInCart>() != null) return 1;
                RoomVolume rv = col.GetComponentInParent<RoomVolume>();
                if (rv != null && rv.Extraction) venue = true;
            }
            // or counted among a cart's items
            if (CartItemsField != null && grab != null)
            {
                foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
                {
                    List<PhysGrabObject> loaded = CartItemsField.GetValue(cart) as List<PhysGrabObject>;
                    if (loaded != null && loaded.Contains(grab)) return 1;
                }
            }
            return venue ? 2 : 0;
        }

        /// <summary>
        /// Refreshes the cached spot every 0.25 s. Out in the open it resets the timer and stops
        /// any vibration. In a cart or extraction point, ArmSeconds of not being held arms it, and
        /// from then on it pulses.
        /// </summary>
        private void InsideTick()
        {
            if (Time.time >= nextInsideCheck)
            {
                nextInsideCheck = Time.time + 0.25f;
                insideKind = InsideKind(BodyPos);
            }
            if (insideKind == 0)
            {
                nextPulse = 0f;
                insideSince = -1f;
                if (vibrating)
                {
                    vibrating = false;
                    Send("MimicArmRPC", new object[] { false });
                }
                return;
            }
            if (!armed)
            {
                // while someone holds it, the arming timer doesn't run
                bool held = grab != null && grab.playerGrabbing != null && grab.playerGrabbing.Count > 0;
                // Being held restarts the arming wait, so the full ArmSeconds must pass untouched.
                if (held)
                {
                    insideSince = -1f;
                    return;
                }
                if (insideSince < 0f)
                {
                    insideSince = Time.time;
                    R.Info(string.Format("Alter Mimic: left in {0}; arms in {1:0.#} s if nobody picks it up.",
                                         insideKind == 1 ? "a cart" : "an extraction point", Settings.ArmSeconds.Value));
                }
                if (Time.time - insideSince < Settings.ArmSeconds.Value) return;
                armed = true;
                nextPulse = 0f;
                R.Info("Alter Mimic: armed in " + (insideKind == 1 ? "a cart" : "an extraction point")
                       + " (pulses; grabbing it now starts the countdown).");
            }

            // The first pulse comes 1 s after arming or re-entering. Vibration starts 1 s before
            // each pulse. Example: ShockwavePulseSeconds 4 and a pulse at t=10 mean vibration at
            // 13 and the next pulse at 14.
            if (nextPulse <= 0f) nextPulse = Time.time + 1f;
            if (!vibrating && Time.time >= nextPulse - 1f)
            {
                vibrating = true;
                Send("MimicArmRPC", new object[] { true });
            }
            if (Time.time >= nextPulse)
            {
                nextPulse = Time.time + Settings.ShockwavePulseSeconds.Value;
                float radius = insideKind == 1 ? Settings.ShockwaveRadiusCart.Value : Settings.ShockwaveRadiusExtraction.Value;
                Shockwave(BodyPos, radius);
                Send("MimicPulseRPC", new object[] { BodyPos, radius });
                vibrating = false;
                Send("MimicArmRPC", new object[] { false });
            }
        }

        /// <summary>
        /// Pushes each loose physics object once, skipping the head itself, carts, players,
        /// tumbling players, enemies and kinematic bodies. The impulse points away from the centre
        /// with an upward bias. Example: (1,0,0) becomes (1,0.5,0) normalized, about (0.89,0.45,0).
        /// </summary>
        private void Shockwave(Vector3 centre, float radius)
        {
            float force = Settings.ShockwaveForce.Value;
            HashSet<PhysGrabObject> pushed = new HashSet<PhysGrabObject>();
            int moved = 0;
            foreach (Collider col in Physics.OverlapSphere(centre, radius, -1, QueryTriggerInteraction.Ignore))
            {
                PhysGrabObject pgo = col != null ? col.GetComponentInParent<PhysGrabObject>() : null;
                if (pgo == null || pgo == grab || !pushed.Add(pgo)) continue;
                if (pgo.GetComponent<PhysGrabCart>() != null) continue; // carts stay put
                if (pgo.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (pgo.GetComponentInParent<PlayerTumble>() != null) continue;
                if (pgo.GetComponentInParent<EnemyRigidbody>() != null) continue; // enemies don't get tossed
                Rigidbody r = pgo.GetComponent<Rigidbody>();
                if (r == null || r.isKinematic) continue;
                Vector3 away = r.worldCenterOfMass - centre;
                away = away.sqrMagnitude > 0.0001f ? away.normalized : UnityEngine.Random.onUnitSphere;
                away = (away + Vector3.up * 0.5f).normalized; // lifted, then pushed out
                // Makes the object indestructible for 1.5, and the push goes ahead even if that
                // call throws.
                try { pgo.OverrideIndestructible(1.5f); } catch { } // don't let the shockwave break them
                r.AddForce(away * force, ForceMode.Impulse);
                r.AddTorque(UnityEngine.Random.insideUnitSphere * force * 0.05f, ForceMode.Impulse);
                moved++;
            }
            R.Info(string.Format("Alter Mimic: shockwave ({0:0.#} m, force {1:0}): pushed {2} object(s).",
                                 radius, force, moved));
        }

        // a head held by this client, with its body script off, is overcharged like a held enemy
        private void OverchargeTick()
        {
            if (form != FormHead || grab == null || !grab.grabbedLocal || body == null || body.enabled || parent == null) return;
            float multiplier = 1f;
            try
            {
                if (BodyOverchargeField != null) multiplier *= (float)BodyOverchargeField.GetValue(body);
                if (ParentOverchargeField != null) multiplier *= (float)ParentOverchargeField.GetValue(parent);
                SemiFunc.EnemyOvercharge(grab, parent.difficulty, multiplier);
            }
            catch (Exception e)
            {
                if (!overchargeWarned)
                {
                    overchargeWarned = true;
                    Plugin.Log.LogWarning("Alter Mimic: overcharge failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// At least one action is always queued, and the first one is due 0.8 s later.
        /// </summary>
        private void StartPossession(int actions, PlayerAvatar seer, float seerD, string which)
        {
            possessed = true;
            episodeLeft = Mathf.Max(1, actions);
            episodeNext = Time.time + 0.8f;
            actionChosen = false;
            charging = false;
            R.Info(string.Format("Alter Mimic: possessed ({0}; {1} sees it from {2:0.#} m): {3} action(s).",
                                 which, R.Name(seer), seerD, episodeLeft));
            Send("MimicPossessRPC", new object[] { true });
        }

        /// <summary>
        /// Only players strictly closer than range count, measured from their transform position
        /// with no line-of-sight test. It returns null if none are that close.
        /// </summary>
        internal static PlayerAvatar NearestPlayer(Vector3 from, float range)
        {
            PlayerAvatar best = null;
            float bestD = range;
            foreach (PlayerAvatar p in Living())
            {
                float d = Vector3.Distance(from, p.transform.position);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        internal static bool CanSee(Vector3 eye, PlayerAvatar p, float range)
        {
            if (!R.Alive(p)) return false;
            Vector3 eyes = R.Eyes(p);
            return Vector3.Distance(eye, eyes) <= range && Clear(eye, eyes);
        }

        // nothing that blocks vision in between; players and mimics don't count
        internal static bool Clear(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.01f) return true;
            foreach (RaycastHit hit in Physics.RaycastAll(from, delta / length, length,
                                                         SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                Collider col = hit.collider;
                if (col == null) continue;
                if (col.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (col.GetComponentInParent<PlayerController>() != null) continue;
                if (col.GetComponentInParent<MimicBotHitbox>() != null) continue;
                EnemyRigidbody erb = col.GetComponentInParent<EnemyRigidbody>();
                if (erb != null && erb.enemy != null && erb.enemy.GetComponent<AlterMimic>() != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Like NearestPlayer, but measured to the eyes with a clear line required. A player
        /// exactly at range still counts, and one player can be excluded.
        /// </summary>
        internal static PlayerAvatar NearestVisible(Vector3 eye, float range, PlayerAvatar exclude)
        {
            PlayerAvatar best = null;
            float bestD = range;
            foreach (PlayerAvatar p in Living())
            {
                if (p == exclude) continue;
                Vector3 eyes = R.Eyes(p);
                float d = Vector3.Distance(eye, eyes);
                if (d > bestD || !Clear(eye, eyes)) continue;
                bestD = d;
                best = p;
            }
            return best;
        }

        // a random line, not the same one twice in a row
        private string PickLine()
        {
            List<string> lines = new List<string>();
            foreach (string all in new string[] { Settings.HeadLines.Value, Settings.SharedLines.Value })
            {
                if (string.IsNullOrEmpty(all)) continue;
                foreach (string part in all.Split('|'))
                {
                    string line = part.Trim();
                    if (line.Length > 0) lines.Add(line);
                }
            }
            if (lines.Count == 0) return "";
            if (lines.Count > 1) lines.Remove(lastLine);
            lastLine = lines[UnityEngine.Random.Range(0, lines.Count)];
            return lastLine;
        }

        /// <summary>
        /// Called every frame while dying or dead. The first part waits up to 3 s for the dying
        /// state to become dead. It then schedules the despawn 1.2 s later for a semibot or 0.2 s
        /// for a head. At that time it moves the agent to the body, plays the death effect,
        /// restores stats and despawns.
        /// </summary>
        private void HostDeath()
        {
            if (mode == Mode.Semibot && bot != null && !botDeathHandled)
            {
                botDeathHandled = true;
                bot.HostDied();
            }
            if (deathHandled)
            {
                if (despawnAt > 0f && Time.time >= despawnAt)
                {
                    despawnAt = -1f;
                    Vector3 at = form == FormSemibot && bot != null ? bot.Chest : BodyPos;
                    try
                    {
                        if (nav != null) nav.Warp(at, true);
                    }
                    catch { }
                    R.Info(string.Format("Alter Mimic: died; despawning (soul orb) at {0}.", at));
                    Send("MimicDeathFxRPC", new object[] { at });
                    // The enemy comes back with the HP and resistance it had before its disguise.
                    RestoreHidden();
                    try
                    {
                        parent.Despawn();
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Alter Mimic: despawning failed: " + e);
                    }
                }
                return;
            }
            if (dyingSince < 0f) dyingSince = Time.time;
            // Example: dying from t=10 and still not dead is handled at t=13, and a head despawns
            // at 13.2.
            if (!R.EnemyDead(health) && Time.time - dyingSince < 3f) return;
            deathHandled = true;
            despawnAt = Time.time + (mode == Mode.Semibot ? 1.2f : 0.2f);
        }

        /// <summary>
        /// Flashes the semibot rig for 0.35 s in the health component's hurt colour. Without a
        /// semibot it does nothing.
        /// </summary>
        internal void HurtVisual()
        {
            if (bot != null && bot.Rig != null) bot.Rig.Flash(HurtColor(), 0.35f);
        }

        /// <summary>
        /// Falls back to white when the field is missing, unreadable or fully transparent.
        /// </summary>
        private Color HurtColor()
        {
            try
            {
                if (HurtColorField != null && health != null)
                {
                    Color c = (Color)HurtColorField.GetValue(health);
                    if (c.a > 0f) return c;
                }
            }
            catch { }
            return Color.white;
        }

        /// <summary>
        /// Runs on every client. A failure in the effect is logged and goes no further.
        /// </summary>
        [PunRPC]
        private void MimicDeathFxRPC(Vector3 at)
        {
            try
            {
                Blast.Spawn(at, 1.2f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Alter Mimic: death puff failed: " + e.Message);
            }
        }

        /// <summary>
        /// Every 0.3 s it stops the agent and warps it to the semibot's feet so the enemy stays
        /// where the semibot is. A missing target or semibot unlatches and restores the old stats.
        /// </summary>
        private void BotHost()
        {
            if (target == null)
            {
                Unlatch("its target left");
                RestoreHidden();
                return;
            }
            if (bot == null || bot.Rig == null)
            {
                Unlatch("the semibot is gone");
                RestoreHidden();
                return;
            }
            if (Time.time >= nextBotAgent && nav != null)
            {
                nextBotAgent = Time.time + 0.3f;
                try
                {
                    nav.Stop(0.6f);
                    nav.Warp(bot.Feet, true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Alter Mimic: moving the agent failed: " + e);
                    nextBotAgent = float.MaxValue;
                }
            }
        }

        /// <summary>
        /// Unlatches, restores the stats from before the disguise and despawns the enemy, in that
        /// order.
        /// </summary>
        internal void BotVanished()
        {
            Unlatch("the semibot ran off");
            RestoreHidden();
            R.Info("Alter Mimic: despawns after running off.");
            try
            {
                parent.Despawn();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Alter Mimic: despawning failed: " + e);
            }
        }

        /// <summary>
        /// Goes to MimicSayRPC on every client, where a head takes precedence over the semibot.
        /// </summary>
        internal void SayEverywhere(string line)
        {
            Send("MimicSayRPC", new object[] { line });
        }

        /// <summary>
        /// Unlike Send, this never calls locally, so outside multiplayer it does nothing.
        /// </summary>
        internal void SendOthers(string method, params object[] args)
        {
            if (R.Multiplayer && view != null) view.RPC(method, RpcTarget.Others, args);
        }

        /// <summary>
        /// Sends the explosion effect first. It then hurts every living player whose point 0.9 m
        /// above their position is within radius, and every other enemy with a collider in the
        /// sphere once each, with the same damage. Finally it unlatches and despawns.
        /// </summary>
        private void Explode()
        {
            Vector3 centre = BodyPos;
            int damage = Settings.ExplosionDamage.Value;
            float radius = Settings.ExplosionRadius.Value;
            R.Info(string.Format("Alter Mimic: grabbed; exploding at {0} ({1} damage within {2} m).", centre, damage, radius));
            Send("MimicExplodeRPC", new object[] { centre });
            foreach (PlayerAvatar p in Living())
            {
                if (Vector3.Distance(p.transform.position + Vector3.up * 0.9f, centre) > radius) continue;
                try
                {
                    p.playerHealth.HurtOther(damage, centre, false, -1, false);
                    R.Info("Alter Mimic: the blast hits " + R.Name(p) + ".");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(string.Format("Alter Mimic: hurting {0} failed: {1}", R.Name(p), e));
                }
            }
            HashSet<Enemy> hit = new HashSet<Enemy>();
            foreach (Collider col in Physics.OverlapSphere(centre, radius, -1, QueryTriggerInteraction.Ignore))
            {
                EnemyRigidbody erb = col.GetComponentInParent<EnemyRigidbody>();
                Enemy other = erb != null ? erb.enemy : null;
                if (other == null || other == enemy || !hit.Add(other)) continue;
                EnemyHealth otherHealth = other.GetComponent<EnemyHealth>() ?? other.GetComponentInChildren<EnemyHealth>();
                if (otherHealth == null) continue;
                try
                {
                    otherHealth.Hurt(damage, (other.transform.position - centre).normalized);
                    R.Info("Alter Mimic: the blast hits " + other.name + ".");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(string.Format("Alter Mimic: hurting {0} failed: {1}", other.name, e));
                }
            }
            Unlatch("exploded");
            try
            {
                parent.Despawn();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Alter Mimic: despawning failed: " + e);
            }
        }

        /// <summary>
        /// MimicUnlatchRPC drops the disguise on every client before the host state is reset.
        /// </summary>
        private void Unlatch(string why)
        {
            R.Info("Alter Mimic: unlatches (" + why + ").");
            Send("MimicUnlatchRPC");
            ResetHost();
        }

        // to every client, or straight to the method when playing alone
        private void Send(string method, params object[] args)
        {
            if (R.Multiplayer && view != null)
            {
                view.RPC(method, RpcTarget.All, args);
                return;
            }
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (m != null) m.Invoke(this, args);
        }

        /// <summary>
        /// Every client clears any earlier disguise, records and mutes the victim, and builds the
        /// visual for the new form. The head colliders are applied right away rather than on the
        /// next LateUpdate.
        /// </summary>
        [PunRPC]
        private void MimicLatchRPC(int targetView, int newForm, Vector3 at, float yaw)
        {
            EndLocal(null);
            latchedView = targetView;
            form = newForm;
            MimicVoice.Mute(targetView);
            PlayerAvatar who = R.PlayerByView(targetView);
            if (form == FormHead && body != null)
            {
                foreach (Collider col in bodyColliders)
                {
                    if (col != null) col.enabled = Wanted(col, true);
                }
                bodySolid = true;
                head = MimicHead.Create(body.transform, who, headCollider);
                // Only the host frees the rigidbody. On other clients the body script stays
                // enabled.
                if (R.IsHost) FreeBody(true);
                R.Info(string.Format("Alter Mimic: (this game) the head is at {0}{1}.", head.transform.position,
                                     PlayerAvatar.instance != null
                                         ? string.Format(", {0:0.#} m from you",
                                                         Vector3.Distance(head.transform.position, PlayerAvatar.instance.transform.position))
                                         : ""));
            }
            if (form == FormSemibot)
            {
                bot = MimicSemibot.Create(this, who, at, yaw);
            }
            R.Info("Alter Mimic: (this game) latched on to " + R.Name(who) + "; their voice is muted here"
                   + (who == PlayerAvatar.instance ? " for the others (it's you)" : "") + ".");
        }

        /// <summary>
        /// This and the handlers below are no-ops when the matching visual doesn't exist on this
        /// client.
        /// </summary>
        [PunRPC]
        private void MimicPossessRPC(bool on)
        {
            possessedLocal = on;
            if (head != null) head.SetPossessed(on);
        }

        [PunRPC]
        private void MimicSayRPC(string line)
        {
            if (head != null)
            {
                head.Say(line, R.PlayerByView(latchedView));
                return;
            }
            if (bot != null) bot.Speak(line);
        }

        [PunRPC]
        private void MimicBotStateRPC(Vector3 feet, float yaw, float pitch, int flags)
        {
            if (bot != null) bot.NetState(feet, yaw, pitch, flags);
        }

        [PunRPC]
        private void MimicBotTumbleRPC(Vector3 velocity, Vector3 spin)
        {
            if (bot != null) bot.TumbleLocal(velocity, spin);
        }

        [PunRPC]
        private void MimicBotStandRPC(Vector3 feet, float yaw)
        {
            if (bot != null) bot.StandLocal(feet, yaw);
        }

        [PunRPC]
        private void MimicBotGrabRPC(int viewId)
        {
            if (bot == null) return;
            // A negative id releases the semibot's grab by passing null.
            PhotonView pv = viewId >= 0 ? PhotonView.Find(viewId) : null;
            bot.GrabLocal(pv != null ? pv.GetComponent<PhysGrabObject>() : null);
        }

        [PunRPC]
        private void MimicBotGunRPC(bool on)
        {
            if (bot != null) bot.ShowGun(on);
        }

        [PunRPC]
        private void MimicBotShotRPC(Vector3 to, bool hit, bool surface, int damage, bool effects)
        {
            if (bot != null) bot.Fire(to, hit, surface, damage, effects);
        }

        [PunRPC]
        private void MimicArmRPC(bool on)
        {
            if (head != null) head.SetArmed(on);
        }

        [PunRPC]
        private void MimicPulseRPC(Vector3 at, float radius)
        {
            MimicFx.Pulse(at, radius);
        }

        [PunRPC]
        private void MimicChargeRPC(float seconds)
        {
            if (head != null) head.Charge(seconds);
        }

        [PunRPC]
        private void MimicHopRPC(bool longJump)
        {
            if (head != null) head.Hop(longJump);
        }

        [PunRPC]
        private void MimicExplodeRPC(Vector3 centre)
        {
            MimicFx.Explode(centre);
            EndLocal(null);
        }

        [PunRPC]
        private void MimicUnlatchRPC()
        {
            EndLocal("unlatched");
        }

        // this client: unmute the victim and drop the disguise
        private void EndLocal(string why)
        {
            if (latchedView >= 0)
            {
                MimicVoice.Unmute(latchedView);
                if (why != null)
                {
                    R.Info("Alter Mimic: (this game) " + why + "; " + R.Name(R.PlayerByView(latchedView)) + " can be heard again.");
                }
            }
            if (R.IsHost) FreeBody(false);
            latchedView = -1;
            form = FormNone;
            possessedLocal = false;
            if (head != null)
            {
                Destroy(head.gameObject);
                head = null;
            }
            if (bot != null)
            {
                Destroy(bot.gameObject);
                bot = null;
            }
        }
    }
}
