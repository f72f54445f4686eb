/*
 * Player and enemy readers built on reflected private fields of the game's types, plus thin
 * wrappers over game calls for names, the player list and host status, and a log gated by the
 * debug setting. A null object or an unresolved field reads as false, null, -1 or 0, never as an
 * exception from the lookup itself. Tumbling and Eyes choose where a player's body really is,
 * depending on whether it is tumbling.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxreVia
{
    // The shared toolbox: fields into the game's private state, plus small readers. Fields are looked up
    // once each; where one resolves to null the reader falls back to a default.
    internal static class R
    {
        // ---- fields and calls ----
        private static readonly FieldInfo Disabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo Dead = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo DeathHead = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
        private static readonly FieldInfo PlayerName = AccessTools.Field(typeof(PlayerAvatar), "playerName");
        private static readonly FieldInfo ParentSpawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo HealthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static readonly FieldInfo HealthDead = AccessTools.Field(typeof(EnemyHealth), "dead");
        private static readonly FieldInfo HealthDeadImpulse = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
        private static readonly FieldInfo TumbleOf = AccessTools.Field(typeof(PlayerAvatar), "tumble");
        private static readonly FieldInfo IsTumbling = AccessTools.Field(typeof(PlayerTumble), "isTumbling");

        /// <summary>
        /// A null field or object gives false, so every reader built on Flag defaults to false; the
        /// unboxing cast throws if the field does not hold a bool.
        /// </summary>
        internal static bool Flag(FieldInfo f, object o) { return f != null && o != null && (bool)f.GetValue(o); }

        // ---- players ----
        internal static bool Alive(PlayerAvatar p) { return p != null && p.gameObject.activeInHierarchy && p.playerHealth != null && !Flag(Disabled, p) && !Flag(Dead, p); }
        /// <summary>
        /// Not simply the opposite of Alive: a null or inactive player, or one without
        /// playerHealth, is neither alive nor dead here.
        /// </summary>
        internal static bool IsDead(PlayerAvatar p) { return p != null && (Flag(Dead, p) || Flag(Disabled, p)); }
        internal static PlayerDeathHead HeadOf(PlayerAvatar p)
        {
            return p != null && DeathHead != null ? DeathHead.GetValue(p) as PlayerDeathHead : null;
        }
        internal static string Name(PlayerAvatar p)
        {
            if (p == null) return "nobody";
            // The game's own name lookup is tried first; if it throws, the private playerName
            // field is used, and then the GameObject name.
            try { return SemiFunc.PlayerGetName(p); }
            catch { return PlayerName != null ? PlayerName.GetValue(p) as string ?? p.name : p.name; }
        }
        internal static int ViewId(PlayerAvatar p)
        {
            // -1 marks a missing player or photon view, and MimicVoice.Mute ignores negative ids.
            return p != null && p.photonView != null ? p.photonView.ViewID : -1;
        }
        internal static PlayerAvatar PlayerByView(int id)
        {
            // A linear scan that returns null when no player has the id; asking for -1 matches the
            // first player without a photon view.
            foreach (var pl in SemiFunc.PlayerGetList()) if (ViewId(pl) == id) return pl;
            return null;
        }

        // ---- enemies ----
        internal static bool Spawned(EnemyParent ep) { return Flag(ParentSpawned, ep); }
        internal static void SetHealth(EnemyHealth h, int hp)
        {
            // Writes the private current health directly, with no range check; does nothing when
            // the field did not resolve.
            if (h != null && HealthCurrent != null) HealthCurrent.SetValue(h, hp);
        }
        internal static bool EnemyDead(EnemyHealth h) { return Flag(HealthDead, h); }
        internal static bool EnemyDying(EnemyHealth h) { return Flag(HealthDeadImpulse, h); }
        internal static int GetHealth(EnemyHealth h)
        {
            // 0 is returned both for a missing component or field and for real zero health, so
            // callers can't tell these apart.
            return h != null && HealthCurrent != null ? (int)HealthCurrent.GetValue(h) : 0;
        }

        // ---- where the player's body is: in the tumble it is somewhere else ----
        internal static bool Tumbling(PlayerAvatar p, out Vector3 at)
        {
            // Zeroed first so the out value is defined when false is returned.
            at = Vector3.zero;
            var t = p != null && TumbleOf != null ? TumbleOf.GetValue(p) as PlayerTumble : null;
            if (t == null || !Flag(IsTumbling, t)) return false;
            // While tumbling, the body is at the tumble object's transform, not at the avatar's.
            at = t.transform.position; return true;
        }
        internal static Vector3 Eyes(PlayerAvatar p)
        {
            // A tumbling body gives a point 0.25 above the tumble position; otherwise the vision
            // transform, else 1.5 above the root, so an avatar at (0,0,0) without one gives
            // (0,1.5,0).
            if (Tumbling(p, out Vector3 tp)) return tp + Vector3.up * 0.25f;
            var eye = p.PlayerVisionTarget != null ? p.PlayerVisionTarget.VisionTransform : null;
            return eye != null ? eye.position : p.transform.position + Vector3.up * 1.5f;
        }

        // ---- network ----
        internal static bool Multiplayer { get { return GameManager.Multiplayer(); } }
        /// <summary>
        /// Also true in singleplayer, so host-only logic runs offline too.
        /// </summary>
        internal static bool IsHost { get { return SemiFunc.IsMasterClientOrSingleplayer(); } }

        // ---- logging: the debug toggle decides whether this reaches the console ----
        internal static void Info(string message)
        {
            if (Settings.DebugLog.Value) Plugin.Log.LogInfo(message);
        }
    }
}
