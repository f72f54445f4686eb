/*
 * Checks the plugin's diagnostics: the Log setting that gates detail lines, the hit probe, the
 * on-screen debug marker and the semibot test key. DiagnosticsTests run console scripts through
 * Host.Run and read the printed screen boxes and log lines. DiagnosticsEngineTests call patched
 * game methods in-process while Console output is captured. Boot resets the shared static engine,
 * settings and log, and applies the Harmony patches that the error probe test depends on.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace IxreVia.Tests;

// J11: the [Debug] Log toggle and the hit probe, J12: the debug marker, J13: the semibot test bench.
public class DiagnosticsTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LogDecidesTheDetailLinesAndTheProbeLogsEachHitBeforeItLands(bool log)
    {
        // Same scene as the head death test, run once with detail logging on and once with it off;
        // screen prints what the marker draws.
        var output = Host.Run(DeathTests.Start + "wait 11\nhit 15 0.2 5 10\nscreen\n", $"[Debug]\nLog = {log}\nMimic form = Head\n");
        Assert.Contains("Alter Mimic: spawned at", output);
        Assert.Equal(log, output.Contains("latched on to Ann (muted)"));
        // The probe line must come before the game's own hurt line, so the hit is logged before
        // damage applies; 10 damage on 1 max HP leaves 0.
        if (log) Host.InOrder(output, "Alter Mimic: hit for 10 (1 max, dead False).", "[game] enemy Alter Mimic hurt: 0 HP");
        else Assert.DoesNotContain("hit for", output);
        Assert.Contains("[game] enemy Alter Mimic killed", output);
        Host.InOrder(output, "screen:\n  nothing special"); // no marker without SoloTesting
    }

    [Fact]
    public void TheMarkerShowsTheHeadAndIsMirroredAndPinnedWhenBehindYou()
    {
        // You move to (20, 5) and face the head at (15, 0.2, 5), 5 m away along x, then look at
        // (30, 1.5, 8), which puts the head behind you.
        var output = Host.Run(DeathTests.Start + "screen\nwait 11\nmove You 20 5\nwait 2\nlook You 15 0.2 5\nwait 3\nscreen\nlook You 30 1.5 8\nscreen\n",
            "[Debug]\nSoloTesting = true\nMimic form = Head\n");
        Host.InOrder(output, "360x32: \"mimic (roam)  14 m\"", "possessed", "360x32: \"MIMIC HEAD (possessed)  5 m\"");
        // Behind you, back and to the left: the mirrored point stays left of the centre, on the bottom edge.
        var behind = Regex.Match(output, @"box at \((-?\d+), 1034\) 360x32: ""MIMIC HEAD \(possessed\)  5 m""");
        // Passing the output as the message shows the whole run when the box is not found.
        Assert.True(behind.Success, output);
        // The box's left edge plus half its 360-pixel width gives its centre, which must land
        // between 600 and 900.
        Assert.InRange(int.Parse(behind.Groups[1].Value) + 180, 600, 900);
    }

    [Fact]
    public void TheMarkerShowsTheSemibotsStateAndHp()
    {
        var output = Host.Run(DeathTests.Start + "wait 15\nscreen\nhit 22.6 1 7.3 10\nscreen\n", "[Debug]\nSoloTesting = true\nMimic form = Semibot\n");
        // The hit of 10 on the 60 HP semibot must show on the next dump as 50 HP and the Tumble
        // state.
        Host.InOrder(output, "520x32: \"MIMIC SEMIBOT: LookAround  60 HP  3 m\"", "520x32: \"MIMIC SEMIBOT: Tumble  50 HP  3 m\"");
    }

    [Fact]
    public void TheSemibotTestKeyPutsTheCopyThroughEachControl()
    {
        // Eleven presses half a second apart, one per step: build, walk, sprint, stop, jump,
        // tumble, stand, grab, release, flash and removal.
        var presses = string.Concat(System.Linq.Enumerable.Repeat("key F7\nwait 0.5\n", 11));
        // The first F7 comes before any player or level, so it must be refused; the copy then
        // appears 3 m along z from You at (7, 3).
        var output = Host.Run("key F7\nplayer You 7 3\nlevel\n" + presses, "[Debug]\nSemibot test key = F7\n");
        Host.InOrder(output, "Semibot test: the key only works for the host, in a level.",
            "Semibot test: built a copy of You at (7.00, 0.00, 6.00)", "1 rig(s).",
            "after walk: animator state", "Moving True, Sprinting False", "after sprint:", "Moving True, Sprinting True",
            "after stop:", "Moving False, Sprinting False", "[game] sound player jump", "after jump:", "Jumping True",
            "[game] sound player land", "[game] sound player tumble start", "after tumble:", "Tumbling True",
            "[game] sound player tumble stop", "after stand:", "Tumbling False",
            "nearest valuable Vase; grab done.", "after grab:", "beam on, holding Vase",
            "after release:", "beam off, holding nothing", "Semibot test: flash.", "after flash:", "Semibot test: the copy is gone.");
    }
}

// GrabErrorProbe (no stand-in object lacks an impact detector) and the per-message Log switch, in-process.
[Collection("engine")]
public class DiagnosticsEngineTests
{
    /// <summary>
    /// Out and Error go to one writer so lines from both keep their order; finally restores them
    /// even when act throws.
    /// </summary>
    private static string Captured(Action act)
    {
        TextWriter oldOut = Console.Out, oldError = Console.Error;
        var log = new StringWriter();
        Console.SetOut(log);
        Console.SetError(log);
        try { act(); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
        return log.ToString();
    }

    private static void Boot()
    {
        UnityEngine.Engine.Reset();
        GameWorld.Boot();
        Settings.Bind(new BepInEx.Configuration.ConfigFile(Path.GetTempFileName(), true));
        typeof(Plugin).GetProperty("Log", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new BepInEx.Logging.ManualLogSource("IxreVia"));
        // Harmony patches stay in the process across tests, so they are applied only when none
        // exist yet under this id.
        if (!HarmonyLib.Harmony.HasAnyPatches("IxreVia.Tests")) new HarmonyLib.Harmony("IxreVia.Tests").PatchAll(typeof(Plugin).Assembly);
    }

    [Fact]
    public void AFailingTickIsDescribedOncePerObjectAndStillReachesTheCaller()
    {
        Boot();
        var crate = new GameObject("Crate").AddComponent<PhysGrabObject>();
        // The mimic object is told apart only through its root's enemyName, which must equal
        // MimicBuilder.DisplayName.
        var mimicRoot = new GameObject("Enemy - Alter Mimic").AddComponent<EnemyParent>();
        mimicRoot.enemyName = MimicBuilder.DisplayName;
        var body = new GameObject("Rigidbody");
        body.transform.SetParent(mimicRoot.transform, false);
        var mimic = body.AddComponent<PhysGrabObject>();
        var tick = typeof(PhysGrabObject).GetMethod("OverrideTimersTick", BindingFlags.Instance | BindingFlags.NonPublic);
        var log = Captured(() =>
        {
            // Two rounds over both objects: every call must still throw to the caller, wrapped by
            // reflection, while the log checks below allow only one description per object.
            for (int i = 0; i < 2; i++)
                foreach (var o in new[] { crate, mimic })
                    Assert.IsType<NullReferenceException>(Assert.Throws<TargetInvocationException>(() => tick.Invoke(o, null)).InnerException);
            UnityEngine.Engine.Frame(); // the game's own tick: the engine sees the exception
        });
        // 'Crate/Crate' and 'Enemy - Alter Mimic/Rigidbody' give the root's name, then the
        // object's name.
        Assert.Single(Regex.Matches(log, @"OverrideTimersTick failed on 'Crate/Crate' \(not the mimic\): .*PhysGrabObject\. NullReferenceException"));
        Assert.Single(Regex.Matches(log, @"OverrideTimersTick failed on 'Enemy - Alter Mimic/Rigidbody' \(the Alter Mimic\): .*PhysGrabObject\. NullReferenceException"));
        Assert.Contains("PhysGrabObject.Update threw: System.NullReferenceException", log);
    }

    [Fact]
    public void TheLogSwitchIsReadOnEachMessage()
    {
        Boot();
        var log = Captured(() =>
        {
            // The setting flips between two messages inside one capture; only the second, sent
            // with Log on, may appear.
            Settings.DebugLog.Value = false;
            R.Info("first");
            Settings.DebugLog.Value = true;
            R.Info("second");
        });
        // Exact match: nothing else, including a line for first, may reach the console.
        Assert.Equal("[Info   :IxreVia] second" + Environment.NewLine, log);
    }
}
