/*
 * Create makes a hidden object that survives scene loads and carries MimicDebug, whose Update
 * polls the configured key each frame and spawns the mimic through REPOLib only when R.IsHost and
 * SemiFunc.RunIsLevel hold, Setup is built and a player avatar exists.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace IxreVia;

internal class MimicDebug : MonoBehaviour
{
    internal static void Create()
    {
        var go = new GameObject("IxreVia.Debug");
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<MimicDebug>();
    }

    private void Update()
    {
        // A key of None switches the feature off without logging.
        if (Settings.DebugSpawnKey.Value.MainKey == KeyCode.None) return;
        if (!Settings.DebugSpawnKey.Value.IsDown()) return;
        if (!R.IsHost || !SemiFunc.RunIsLevel() || MimicBuilder.Setup == null || PlayerAvatar.instance == null)
        {
            Plugin.Log.LogInfo("Alter Mimic: the spawn key only works for the host, in a level.");
            return;
        }
        var hit = SemiFunc.LevelPointGet(PlayerAvatar.instance.transform.position, 3f, 15f);
        // Falls back to 3 units ahead of the player when no level point is found.
        var position = hit != null ? hit.transform.position : PlayerAvatar.instance.transform.position + PlayerAvatar.instance.transform.forward * 3f;
        var spawned = REPOLib.Modules.Enemies.SpawnEnemy(MimicBuilder.Setup, position, Quaternion.identity, false);
        Plugin.Log.LogInfo($"Alter Mimic: debug spawn at {position}: {(spawned is { Count: > 0 } ? "done" : "failed")}.");
    }
}
