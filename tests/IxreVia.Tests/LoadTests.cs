/*
 * Starts the host in a fresh directory and reads the load log: the Hidden enemy's parts are
 * removed, the mimic is registered as a tier 2 enemy, and each Harmony patch is reported. The
 * default config file is then read back from disk. A second case feeds a config with the mimic
 * switched off, a rebound key and an unparsable number, and checks which values take effect.
 */
using System.IO;
using Xunit;

namespace IxreVia.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsBuildsRegistersAndWritesTheConfig()
    {
        // A new temporary directory, so the config is written fresh and can be read back from
        // BepInEx/config inside it.
        var dir = Directory.CreateTempSubdirectory("ixrevia").FullName;
        var output = Host.Run("quit\n", dir: dir);
        Assert.Contains("Alter Mimic: the Hidden enemy's parts:", output);
        Assert.Matches("removed EnemyHidden\\w* on", output);
        Assert.Contains("Alter Mimic: registered as a tier 2 enemy (1 spawn object(s)).", output);
        Assert.Contains("IxreVia 1.0.0 loaded.", output);
        foreach (var patched in new[] { "EnemyDirector.PickEnemies", "PhysGrabObject.OverrideTimersTick", "PlayerVoiceChat.Update", "EnemyHealth.Hurt",
                     "EnemyHealth.HurtRPC", "EnemyHealth.DeathRPC", "HurtCollider.OnEnable", "HurtCollider.OnDisable", "PhysGrabObjectImpactDetector.OnCollisionStay" })
            Assert.Contains(patched + " patched by IxreVia", output);
        var cfg = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "IxreVia.cfg"));
        foreach (var key in new[] { "[Debug]", "SoloTesting = false", "Mimic form = Random", "Spawn key = F8", "HunterSpeed = 1.5", "CountdownWords = three|two|one" })
            Assert.Contains(key, cfg);
    }

    [Fact]
    public void EditedValuesAreReadBackAndBadOnesKeepTheDefault()
    {
        var output = Host.Run("player You 5 5\nlevel\nkey F8\nkey F9\nquit\n",
            "[General]\nMimicEnabled = false\n[Debug]\nSpawn key = F9\n[Hunt]\nHunterSpeed = fast\n");
        Assert.Contains("The Alter Mimic is switched off in the config.", output);
        // The unparsable HunterSpeed value is named in the log, and loading still completes.
        Assert.Contains("HunterSpeed", output);
        Assert.Contains("IxreVia 1.0.0 loaded.", output);
        Assert.DoesNotContain("registered as a tier 2 enemy", output);
        // The rebound key is read back: F9, not F8, reaches the debug spawn (which has no mimic to spawn).
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "only works for the host, in a level"));
    }
}
