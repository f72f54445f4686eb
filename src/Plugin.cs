/*
 * Runs once at load: stores the logger, binds the config, applies every Harmony patch in the
 * assembly, builds the mimic only when the config allows, then starts the remaining helpers.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace IxreVia
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "IxreVia";
        public const string Name = "IxreVia";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            // Must run before the Settings values are read just below.
            Settings.Bind(Config);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            if (Settings.MimicEnabled.Value)
            {
                // A failed build is logged and Awake carries on, so the helpers after it still
                // start.
                try { MimicBuilder.BuildAndRegister(); }
                catch (System.Exception e) { Log.LogError($"Building the Alter Mimic failed: {e}"); }
            }
            else Log.LogInfo("The Alter Mimic is switched off in the config.");
            MimicFx.Warm();
            MimicDebug.Create();
            SemibotAnimTest.Create();
            Log.LogInfo($"{Name} {Version} loaded.");
        }
    }
}
