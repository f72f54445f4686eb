/*
 * Checks when the director puts the Alter Mimic in its enemy pick and how the debug spawn key
 * places it, by running console scripts through Host.Run with optional config text. PickPatchTests
 * calls the pick patch's Prefix directly, checking that it hands back a filtered list instead of
 * editing the one it was given.
 */
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace IxreVia.Tests;

// J2: the director's pick, and J3: the debug spawn key.
public class DirectorTests
{
    [Fact]
    public void SoloRunKeepsTheMimicOutOfThePick()
    {
        // One player with default settings: the pick still runs, but the mimic must not spawn.
        var output = Host.Run("player You 5 5\nlevel\nwait 1\n");
        Assert.Contains("director picks", output);
        Assert.DoesNotContain("Alter Mimic: spawned at", output);
    }

    [Theory]
    [InlineData("multiplayer on\n", "")]
    [InlineData("", "[Debug]\nSoloTesting = true\n")]
    public void MultiplayerOrSoloTestingKeepsItInThePick(string first, string cfg)
    {
        // Each row turns on one switch: multiplayer in the script, or SoloTesting in the config.
        var output = Host.Run(first + "player You 5 5\nplayer Ann 25 5\nlevel\nwait 1\n", cfg);
        Assert.Matches("director picks:.*Alter Mimic", output);
        Assert.Contains("Alter Mimic: spawned at", output);
    }

    [Fact]
    public void SpawnWithNoLevelPointInReachFallsBackToThreeMetresAhead()
    {
        var output = Host.Run("player You 60 5\nlevel\nkey F8\n");
        // You at (60, 5) is beyond any level point, so the spawn lands at (60, 0, 8), 3 m along z
        // from you.
        Assert.Contains("debug spawn at (60.00, 0.00, 8.00): done", output);
    }

    [Fact]
    public void SpawnKeyWorksForTheHostInALevelOnly()
    {
        // The first F8 comes before any player or level and must be refused; the second, in the
        // level, must spawn.
        var output = Host.Run("key F8\nplayer You 5 5\nlevel\nkey F8\nwait 1\nstatus\n");
        Assert.Contains("Alter Mimic: the spawn key only works for the host, in a level.", output);
        var spawn = System.Text.RegularExpressions.Regex.Match(output, @"debug spawn at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\): done");
        Assert.True(spawn.Success, output);
        float dx = float.Parse(spawn.Groups[1].Value) - 5f, dz = float.Parse(spawn.Groups[3].Value) - 5f;
        var d = System.MathF.Sqrt(dx * dx + dz * dz);
        // Horizontal distance from You at (5, 5), ignoring height, must be between 3 and 15 m.
        Assert.InRange(d, 3f, 15f);
        Assert.Contains("Alter Mimic: spawned at", output);
    }

    [Fact]
    public void UnboundSpawnKeyDoesNothing()
    {
        // With the key set to None, neither F8 nor the None key may spawn or print the refusal.
        var output = Host.Run("player You 5 5\nlevel\nkey F8\nkey None\nwait 1\n", "[Debug]\nSpawn key = None\n");
        Assert.DoesNotContain("debug spawn", output);
        Assert.DoesNotContain("only works for the host", output);
    }
}

/// <summary>
/// Shares the engine collection so it never runs alongside those tests while it replaces the static
/// MimicBuilder.Setup.
/// </summary>
[Collection("engine")]
public class PickPatchTests
{
    [Fact]
    public void ThePickPrefixLeavesTheCallersListAlone()
    {
        Settings.Bind(new BepInEx.Configuration.ConfigFile(System.IO.Path.GetTempFileName(), true));
        MimicBuilder.Setup = UnityEngine.ScriptableObject.CreateInstance<EnemySetup>();
        var other = UnityEngine.ScriptableObject.CreateInstance<EnemySetup>();
        var callers = new List<EnemySetup> { other, MimicBuilder.Setup };
        // The list goes in through an args array because the parameter is by reference: Invoke
        // writes the new value back into args[0].
        var args = new object[] { callers };
        typeof(MimicPickPatch).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        Assert.Equal(new[] { other }, (List<EnemySetup>)args[0]);
        // The caller's own list still holds both setups, so the Prefix swapped the reference
        // instead of removing from the list.
        Assert.Equal(2, callers.Count);
    }
}
