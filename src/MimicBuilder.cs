/*
 * BuildAndRegister loads the Hidden enemy prefab, clones it under an inactive holder, strips and
 * mutes the clone, renames it through its EnemyParent, adds AlterMimic beside its Enemy, and hands
 * it to REPOLib inside a new EnemySetup and EnemyContent. Any early return leaves Setup null,
 * which the debug spawn key and the pick patch both check for.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace IxreVia;

// Builds the Alter Mimic from the game's Hidden enemy: its own behaviours are
// removed, every renderer, light, particle system and audio source is switched
// off, and the result is registered with REPOLib.
internal static class MimicBuilder
{
    internal const string DisplayName = "Alter Mimic";
    private const string SourcePath = "Enemies/Enemy - Hidden";

    internal static EnemySetup Setup;

    private static GameObject holder;

    internal static void BuildAndRegister()
    {
        var source = Resources.Load<GameObject>(SourcePath);
        if (source == null)
        {
            Plugin.Log.LogError($"Alter Mimic: '{SourcePath}' not found; it will not spawn.");
            return;
        }

        // The holder is created once, kept inactive, persistent across scene loads and hidden;
        // clones under it stay inactive in the hierarchy, so their own Awake and Start do not run
        // here.
        if (holder == null)
        {
            holder = new GameObject("IxreVia.Prefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
        }

        // Only the clone is edited; the loaded Hidden prefab itself is left as it was.
        var mimic = Object.Instantiate(source, holder.transform);
        mimic.name = "Enemy - Alter Mimic";
        Plugin.Log.LogInfo($"Alter Mimic: the Hidden enemy's parts:\n{Describe(mimic.transform, 0)}");

        // Strip Hidden's own behaviours; the mimic's behaviour is AlterMimic.
        var removed = new List<string>();
        // Includes inactive objects and matches by type-name prefix; DestroyImmediate removes each
        // component now rather than at the end of the frame, before the clone is registered below.
        foreach (var mb in mimic.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            var type = mb.GetType().Name;
            if (type.StartsWith("EnemyHidden"))
            {
                removed.Add($"{type} on '{mb.name}'");
                Object.DestroyImmediate(mb);
            }
        }

        Plugin.Log.LogInfo($"Alter Mimic: removed {string.Join(", ", removed)}");

        // All visuals off.
        foreach (var r in mimic.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var light in mimic.GetComponentsInChildren<Light>(true)) light.enabled = false;
        // Emission is disabled as well as stopped, so a later Play still emits nothing.
        foreach (var ps in mimic.GetComponentsInChildren<ParticleSystem>(true))
        {
            var emission = ps.emission;
            emission.enabled = false;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        // And silence her.
        foreach (var source2 in mimic.GetComponentsInChildren<AudioSource>(true))
        {
            source2.volume = 0f;
            source2.mute = true;
        }

        // EnemyParent is looked for on the root first, then in children, inactive ones included.
        var parent = mimic.GetComponent<EnemyParent>() ?? mimic.GetComponentInChildren<EnemyParent>(true);
        var enemy = mimic.GetComponentInChildren<Enemy>(true);
        if (parent == null || enemy == null)
        {
            Plugin.Log.LogError("Alter Mimic: the Hidden enemy has no EnemyParent/Enemy; it will not spawn.");
            return;
        }

        parent.enemyName = DisplayName;
        parent.difficulty = EnemyParent.Difficulty.Difficulty2;
        enemy.gameObject.AddComponent<AlterMimic>();
        // The spawn and despawn times logged are Hidden's, as nothing here changes them.
        Plugin.Log.LogInfo(
            $"{DisplayName}: Hidden's spawn times {parent.SpawnedTimeMin}-{parent.SpawnedTimeMax} s, " +
            $"despawn {parent.DespawnedTimeMin}-{parent.DespawnedTimeMax} s; " +
            $"behaviour on '{enemy.gameObject.name}'; rigidbody '{mimic.GetComponentInChildren<EnemyRigidbody>(true)?.name}'.");

        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy - Alter Mimic";
        setup.status = EnemySetup.Status.All;
        // The logged count reads this list after RegisterEnemy, so it shows what the list holds
        // after registration.
        setup.spawnObjects = new List<PrefabRef>();
        Setup = setup;

        // Build the EnemyContent through its private fields.
        var content = ScriptableObject.CreateInstance<EnemyContent>();
        content.name = "Alter Mimic Content";
        // EnemyContent's private fields are set by name through reflection, so these names must
        // match the REPOLib type.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, setup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { mimic });
        Enemies.RegisterEnemy(content);
        Plugin.Log.LogInfo($"{DisplayName}: registered as a tier 2 enemy ({setup.spawnObjects.Count} spawn object(s)).");
    }

    /// <summary>
    /// Indents two spaces per level, tags inactive objects "(off)", lists every non-Transform
    /// component and recurses only above depth 6, so at most seven levels are printed.
    /// </summary>
    private static string Describe(Transform t, int depth)
    {
        var sb = new StringBuilder();
        sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)").Append(": ");
        var names = new List<string>();
        foreach (var c in t.GetComponents<Component>())
            if (c != null && !(c is Transform)) names.Add(c.GetType().Name);
        sb.Append(string.Join(", ", names)).Append('\n');
        if (depth < 6)
            foreach (Transform child in t)
                sb.Append(Describe(child, depth + 1));
        return sb.ToString();
    }
}
