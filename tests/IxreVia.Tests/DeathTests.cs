/*
 * Checks how the Alter Mimic dies and leaves the level, in two ways. DeathTests feed a command
 * script of players, waits, hits, status and voice dumps to Host.Run with a config, then check the
 * printed lines with Host.InOrder, so the order of events matters as much as their presence.
 * DeathEngineTests instead build an enemy by hand inside the test process. They drive the engine
 * clock, AlterMimic's private methods and its fields through reflection. Because those tests share
 * static engine, settings and log state, each one rebuilds that state first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace IxreVia.Tests;

// J10: the mimic dies as a head or as a semibot. You stand at (25, 8); Ann, alone at (2, 2), is the victim.
public class DeathTests
{
    /// <summary>
    /// Shared script prefix, also used by DiagnosticsTests: a fixed seed, multiplayer on so the
    /// director keeps the mimic in its pick, and both players placed before the level starts.
    /// </summary>
    internal const string Start = "seed 3\nmultiplayer on\nplayer You 25 8\nplayer Ann 2 2\nlevel\n";

    /// <summary>
    /// Config text with detail logging on and the form the mimic must take, for example Cfg("Head")
    /// gives a [Debug] section with Mimic form = Head.
    /// </summary>
    private static string Cfg(string form) => $"[Debug]\nLog = true\nMimic form = {form}\n";

    [Fact]
    public void AHeadDespawnsAFifthOfASecondAfterDeathWithThePuffAndASoulOrb()
    {
        // The hit's last number is the damage: 10 is far above the head's 1 HP (the probe in
        // DiagnosticsTests prints 1 max), so one hit kills it, and wait 11 lets the mimic latch on
        // to Ann first.
        var output = Host.Run(Start + "wait 11\nvoices\nhit 15 0.2 5 10\nstatus\nwait 0.1\nstatus\nvoices\n", Cfg("Head"));
        Host.InOrder(output, "appears as their dead head", "Ann: volume 0.00", "[game] enemy Alter Mimic killed",
            "Alter Mimic: spawned, ", // 0.2 s after the hit: dead, still there
            "Alter Mimic: died; despawning (soul orb) at (15.00, 0.18, 5.00).",
            "[photon] RPC MimicDeathFxRPC((15.00, 0.18, 5.00)) to all",
            "[game] soul orb dropped at (15.00, 0.18, 5.00)", "[game] enemy Alter Mimic despawned",
            "despawned; Ann can be heard again.", "Alter Mimic: despawned, ", "Ann: volume 1.00");
        // Exactly one despawn and one death effect: a second pass through the death path would log
        // each of them twice.
        Assert.Single(Regex.Matches(output, "enemy Alter Mimic despawned"));
        Assert.Single(Regex.Matches(output, "MimicDeathFxRPC"));
    }

    [Fact]
    public void ASemibotFallsOverDespawnsAfterASecondAndAFifthAndGetsItsHpBack()
    {
        // 100 damage against the semibot's 60 HP kills it; the status after 0.9 s must still show
        // it, and the 20 s wait gives the respawn time to appear.
        var output = Host.Run(Start + "wait 15\nvoices\nhit 22.6 1 7.3 100\nwait 0.9\nstatus\nwait 0.2\nstatus\nvoices\nwait 20\nstatus\n",
            Cfg("Semibot"));
        Host.InOrder(output, "appears as their semibot", "Ann: volume 0.00", "[game] enemy Alter Mimic killed",
            "[game] sound player tumble start", "semibot: Dead: died.",
            "Alter Mimic: spawned, ", // 1.1 s after the hit: still there
            "Alter Mimic: died; despawning", "[game] enemy Alter Mimic despawned", "despawned; Ann can be heard again.",
            "Alter Mimic: despawned, ", "Ann: volume 1.00", "respawned at",
            "health 100/100"); // the Hidden's own HP, not BotHealth's 60
        // The agent was moved to where the semibot fell: the puff and the game's orb are there.
        var at = Regex.Match(output, @"died; despawning \(soul orb\) at (\(.*?\))\.").Groups[1].Value;
        // at keeps its parentheses, so the puff RPC and the orb must carry exactly the coordinates
        // printed in the despawn line; either one left at the spawn point would fail here.
        Assert.Contains($"[photon] RPC MimicDeathFxRPC({at}) to all", output);
        Assert.Contains($"[game] soul orb dropped at {at}", output);
        Assert.Single(Regex.Matches(output, "enemy Alter Mimic despawned"));
    }
}

// The rules the console cannot reach, on an enemy put together as the game has it.
[Collection("engine")]
public class DeathEngineTests
{
    /// <summary>
    /// Covers private and static members alike, since the fields and methods these tests drive on
    /// AlterMimic and EnemyHealth are not public.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// GetMethod by name alone throws on overloaded names, and Invoke wraps any exception from the
    /// method in TargetInvocationException.
    /// </summary>
    private static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Any).Invoke(o, args);
    private static object Get(object o, string name) => AccessTools.Field(o.GetType(), name).GetValue(o);
    private static void Set(object o, string name, object value) => AccessTools.Field(o.GetType(), name).SetValue(o, value);

    /// <summary>
    /// Builds the smallest enemy the mimic needs: a spawned EnemyParent root with a child
    /// controller carrying EnemyHealth and AlterMimic. The settings are bound to a fresh temp file
    /// so no earlier test's values leak in, and the engine, game world and plugin log are reset
    /// because every test in the engine collection shares them.
    /// </summary>
    private static AlterMimic Mimic(out EnemyParent parent, out EnemyHealth health)
    {
        UnityEngine.Engine.Reset();
        GameWorld.Boot();
        Settings.Bind(new BepInEx.Configuration.ConfigFile(Path.GetTempFileName(), true));
        typeof(Plugin).GetProperty("Log", Any).SetValue(null, new BepInEx.Logging.ManualLogSource("IxreVia"));
        parent = new GameObject("Enemy - Test").AddComponent<EnemyParent>();
        parent.enemyName = "Test";
        parent.Spawned = true;
        var controller = new GameObject("Controller");
        // false keeps the controller at its parent's origin instead of converting its world
        // position.
        controller.transform.SetParent(parent.transform, false);
        health = controller.AddComponent<EnemyHealth>();
        return controller.AddComponent<AlterMimic>();
    }

    [Fact]
    public void ThreeSecondsOfDyingWithoutDeadStillDespawnItOnce()
    {
        Mimic(out var parent, out var health);
        health.enabled = false; // the game's own Update would turn dying into dead a frame later
        health.spawnValuable = true;
        // Puts the health component into the dying state by hand; with Update off, only the
        // mimic's own time limit can end it.
        Set(health, "deadImpulse", true);
        // Console is redirected to catch the game's log lines and restored in finally, since a
        // failed assert would otherwise leave later tests writing into this StringWriter.
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            // 2.9 s is still short of three seconds and 4.4 s in total is past them, so the
            // despawn must fall between the two runs.
            UnityEngine.Engine.Run(2.9f);
            Assert.True(parent.Spawned);
            UnityEngine.Engine.Run(1.5f);
        }
        finally { Console.SetOut(old); }
        Assert.False(parent.Spawned);
        // Single also proves the fallback does not fire again on the later frames of the second
        // run.
        Assert.Single(Regex.Matches(log.ToString(), "enemy Test despawned"));
        Assert.Single(Regex.Matches(log.ToString(), "soul orb dropped"));
    }

    [Fact]
    public void UnlatchingRestoresTheHpAndResistanceCapturedBeforeTheFirstDisguise()
    {
        var mimic = Mimic(out _, out var health);
        UnityEngine.Engine.Frame();
        // Two disguises in a row: if the second SetupHealth captured the originals again, it would
        // store the head's 1 HP, and unlatching would restore 1 instead of 100.
        Call(mimic, "SetupHealth", 1, 0, 0, 1); // a head first
        Call(mimic, "SetupHealth", 60, 0, 0, 0); // then a semibot
        // Called twice for the same reason: the second call must not record 0 as the resistance to
        // restore.
        Call(mimic, "SetResistance", 0f);
        Call(mimic, "SetResistance", 0f);
        Assert.Equal(60, R.GetHealth(health));
        // mode is a private enum, so its value is built by name from the field's own type.
        var mode = AccessTools.Field(typeof(AlterMimic), "mode");
        mode.SetValue(mimic, Enum.Parse(mode.FieldType, "Semibot"));
        UnityEngine.Engine.Frame(); // a semibot with no target unlatches
        Assert.Equal("Roam", mode.GetValue(mimic).ToString());
        // 100 HP and 0.5 resistance are what EnemyHealth held before the first SetupHealth, and
        // both the field and R.GetHealth must report them.
        Assert.Equal(100, health.health);
        Assert.Equal(100, R.GetHealth(health));
        Assert.Equal(0.5f, (float)Get(health, "damageResistance"));
    }

    [Fact]
    public void AGameDespawnWhileLatchedUnmutesTheVictim()
    {
        var mimic = Mimic(out var parent, out _);
        var ann = PlayerFactory.Create("Ann", new Vector3(2f, 0f, 2f), false);
        UnityEngine.Engine.Frame();
        // Latches directly through the RPC method, using Ann's view ID and the head form.
        Call(mimic, "MimicLatchRPC", ann.photonView.ViewID, AlterMimic.FormHead, Vector3.zero, 0f);
        Assert.True(MimicVoice.IsMuted(ann));
        // The game's own despawn, not the mimic's death path, must still run the unlatch cleanup.
        parent.Despawn();
        UnityEngine.Engine.Frame();
        Assert.False(MimicVoice.IsMuted(ann));
        // -1 marks that no player is latched.
        Assert.Equal(-1, (int)Get(mimic, "latchedView"));
    }
}
