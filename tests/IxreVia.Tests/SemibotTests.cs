using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace IxreVia.Tests;

// J8: the semibot form (walks up, greets, looks around, pleads, roams, carries valuables) and
// J9: the semibot fight (hurt, tumble, stand, gun, shoot, flee, vanish), through the console.
public class SemibotTests
{
    // You are alone in module A: the mimic latches on to you within ~10 s and appears as your semibot
    // near Ann, who stands in C; it reaches her at (22.61, 7.28) at ~13 s and starts roaming at ~21 s.
    private const string Start = "multiplayer on\nseed 3\nplayer You 2 2\nplayer Ann 25 8\nlevel\n";
    private const string Cfg = "[Debug]\nLog = true\nMimic form = Semibot\n";
    // Ann fetches the Statue (C's only valuable) before the mimic comes, and keeps it.
    private const string AnnHoldsStatue = "move Ann 24 4\nwait 2\ngrab Ann Statue\nmove Ann 25 8\n";

    [Fact]
    public void SemibotWalksUpTalksRoamsAndCarriesAValuableOff()
    {
        var output = Host.Run(Start + "wait 34\nstatus\n", Cfg + "[Semibot]\nBotRoamSeconds = 12\n");
        Host.InOrder(output, "appears as their semibot", "copied You's body", "Approach: walks up to Ann",
            "[photon] RPC MimicBotStateRPC(", "reached Ann", "Greet:", "semibot: says \"", "[game] TTS (voice 0): \"",
            "[game] words above", "LookAround:", "Plead:", "Roam: roams the room for 12 s",
            "heads for Statue", "[photon] RPC MimicBotGrabRPC(", "grabs Statue", "drops Statue",
            "12 s of roaming are up", "GunIdle:");
        Assert.Matches("says \"(hey|there you are)\"", output);
        Assert.Matches("says \"(something is following me|did you hear that)\"", output);
        Assert.Matches("says \"(help me carry this|follow me)\"", output);
        // Carried off with the grab beam: the Statue is no longer where the level put it.
        Assert.Matches(@"Statue: at \(", output);
        Assert.DoesNotContain("Statue: at (23.00, 0.20, 2.00)", output);
    }

    [Fact]
    public void ValuablesAPlayerHoldsAreNeverTakenAndTakingOneBackMakesItLetGo()
    {
        // Ann holds the Statue all through the greeting, lets it go once it roams, and takes it
        // back from the semibot's hands.
        var output = Host.Run(Start + AnnHoldsStatue + "wait 22\nrelease Ann\nwait 5.5\ngrab Ann Statue\nwait 8\n", Cfg);
        var released = output.IndexOf("Ann lets go of Statue");
        Assert.True(released > output.IndexOf("Roam:"), output);
        Assert.DoesNotContain("for Statue", output.Substring(0, released));
        Assert.DoesNotContain("grabs Statue;", output.Substring(0, released));
        Host.InOrder(output, "Ann lets go of Statue", "grabs Statue; carries it", "[game] Ann grabs Statue",
            "a player took Statue", "[photon] RPC MimicBotGrabRPC(-1)");
        var after = output.Substring(output.IndexOf("a player took Statue"));
        Assert.DoesNotContain("heads for Statue", after);
        Assert.DoesNotContain("grabs Statue", after);
    }

    [Fact]
    public void HurtSemibotTumblesStandsShootsTheNearestPlayerThenRunsOffAndVanishes()
    {
        // The zone's centre lies east of the body: it is thrown west, into the level.
        var output = Host.Run(Start + "wait 15\nhit 23.1 1 7.28 20\nwait 20\nstatus\n", Cfg);
        Host.InOrder(output, "semibot: hit by 'Hurt Zone' for 20", "[game] enemy Alter Mimic hurt: 40 HP",
            "hurt (40 HP left) while LookAround", "[game] sound player tumble start", "MimicBotTumbleRPC((-5.00, 2.50,",
            "Tumble: knocked into tumble form", "[game] sound player tumble stop", "MimicBotStandRPC(", "stands up after",
            "GunIdle:", "MimicBotGunRPC(True)", "GunDraw: takes out a shotgun", "Shoot: shoots (3 shots",
            "goes after Ann", "[game] sound shotgun shot", "shoots at Ann (6 pellets, 8 each)", "[game] Ann hurt: 92 HP",
            "(0 left)", "MimicBotGunRPC(False)", "Flee: runs away", "vanishes", "Gone:", "unlatches (the semibot ran off)",
            "despawns after running off", "[game] enemy Alter Mimic despawned");
        Assert.Equal(3, Regex.Matches(output, "semibot: shoots at").Count);
        // Its own pellets never hit it: the weapon was the only hit.
        Assert.Single(Regex.Matches(output, "semibot: hit by"));
    }

    [Fact]
    public void OnlyEnemyDamageInsideTheCapsuleHitsAndOnceFightingAHitOnlyLowersHp()
    {
        var output = Host.Run(Start + "wait 15\nhit 22.61 1 7.28 0\nhit 23.52 1 7.28 20\nwait 0.5\nstatus\n"
            + "hit 23.1 1 7.28 20\nwait 3.2\nhit 20.5 1 7.31 10\nwait 0.5\n", Cfg);
        // No enemy damage, or 0.91 m from the body's axis (radius 0.35 + 0.5): nothing.
        var before = output.Substring(0, output.IndexOf("strikes at (23.10"));
        Assert.DoesNotContain("hit by", before);
        Assert.Contains("health 60/60", before);
        // Standing up in GunIdle, the second hit lowers HP without knocking it over again.
        Host.InOrder(output, "hurt (40 HP left) while LookAround", "Tumble:", "GunIdle:", "hit by 'Hurt Zone' for 10",
            "hurt (30 HP left) while GunIdle", "GunDraw:");
        Assert.Single(Regex.Matches(output, "Tumble:"));
    }

    [Fact]
    public void AHeldObjectRestingOnItDealsNothingAndAThrownOneDealsByItsImpactLevel()
    {
        // Ann stands by the semibot with the Statue held against its body, then throws it (12 m/s,
        // 2 kg: level 3, 10 x 3 x 2 / 2 = 30).
        var output = Host.Run(Start + AnnHoldsStatue + "wait 13\nmove Ann 23.9 7.6\nwait 1\nlook Ann 22.61 1 7.28\nwait 1\n"
            + "throw Ann 22.61 1 7.28\nwait 0.5\n", Cfg);
        var thrown = output.IndexOf("Ann throws Statue");
        Assert.True(thrown > 0, output);
        Assert.DoesNotContain("hit by", output.Substring(0, thrown));
        Host.InOrder(output, "Ann throws Statue", "semibot: hit by a thrown Statue for 30", "[game] enemy Alter Mimic hurt: 30 HP",
            "Tumble:");
    }
}

// The rules the console cannot reach: path following, the reach of a grab, the runtime-field copy,
// and the early vanish on arrival.
[Collection("engine")]
public class SemibotEngineTests
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static PlayerAvatar Level()
    {
        UnityEngine.Engine.Reset();
        GameWorld.Boot();
        Settings.Bind(new BepInEx.Configuration.ConfigFile(Path.GetTempFileName(), true));
        typeof(Plugin).GetProperty("Log", Any).SetValue(null, new BepInEx.Logging.ManualLogSource("IxreVia"));
        var you = GameWorld.AddPlayer("You", 2, 2);
        GameWorld.StartLevel();
        return you;
    }

    private static MimicSemibot Bot(PlayerAvatar look, Vector3 feet, bool running)
    {
        var bot = new GameObject("Test Semibot").AddComponent<MimicSemibot>();
        bot.enabled = running;
        bot.Rig = SemibotRig.Create(look, feet, 90f);
        Assert.NotNull(bot.Rig);
        return bot;
    }

    private static void Set(object o, string name, object value) => o.GetType().GetField(name, Any).SetValue(o, value);

    private static void Walk(MimicSemibot bot, params Vector3[] corners)
    {
        var path = (List<Vector3>)typeof(MimicSemibot).GetField("path", Any).GetValue(bot);
        path.Clear();
        path.AddRange(corners);
        Set(bot, "corner", 1);
        Set(bot, "progressAt", bot.Rig.Feet);
        Set(bot, "progressCheck", Time.time + 1.5f);
    }

    private static int Follow(MimicSemibot bot, float speed, float stopShort)
        => (int)typeof(MimicSemibot).GetMethod("Follow", Any).Invoke(bot, new object[] { Time.deltaTime, speed, false, stopShort, true });

    [Fact]
    public void FollowArrivesOnlyOnTheLastLegAndGivesUpAfterSlowProgress()
    {
        var bot = Bot(Level(), new Vector3(5f, 0f, 5f), false);
        // The end lies 0.3 m from the start, but the path goes out to x = 8 first.
        Walk(bot, new Vector3(5f, 0f, 5f), new Vector3(8f, 0f, 5f), new Vector3(5.3f, 0f, 5f));
        int r;
        float farthest = 0f;
        do { UnityEngine.Engine.Frame(); r = Follow(bot, 3f, 0.6f); farthest = Mathf.Max(farthest, bot.Rig.Feet.x); }
        while (r == 0 && Time.time < 30f);
        Assert.Equal(1, r);
        Assert.InRange(farthest, 7.85f, 8.01f);
        Assert.InRange(bot.Rig.Feet.x, 5.3f, 5.95f);
        // 0.1 m/s gains 0.15 m in 1.5 s: stuck; 0.2 m/s gains 0.3 m: still going.
        foreach (var (speed, expected) in new[] { (0.1f, 2), (0.2f, 0) })
        {
            bot.Rig.Feet = new Vector3(5f, 0f, 5f);
            bot.Rig.Yaw = 90f;
            Walk(bot, bot.Rig.Feet, new Vector3(15f, 0f, 5f));
            float start = Time.time;
            do { UnityEngine.Engine.Frame(); r = Follow(bot, speed, 0.05f); } while (r == 0 && Time.time - start < 1.6f);
            Assert.Equal(expected, r);
        }
    }

    [Fact]
    public void CanGrabOnlyWithinOneMetreAndInSight()
    {
        var bot = Bot(Level(), new Vector3(9.5f, 0f, 2f), false);
        (bool, float) Can(string name, float x)
        {
            var v = Props.CreateValuable(name, new Vector3(x, 0.2f, 2f));
            return (bot.Rig.CanGrab(v, out float d), d);
        }
        var (near, dNear) = Can("Near", 8.6f);
        Assert.True(near);                                     // 0.7 m on its own side
        Assert.False(Can("Far", 8.1f).Item1);                  // 1.2 m
        var (behind, dBehind) = Can("Behind", 10.4f);
        Assert.False(behind);                                  // as near, but through the wall at x = 10
        Assert.Equal(dNear, dBehind, 2);
        Assert.False(bot.Rig.Grab(Props.CreateValuable("Far2", new Vector3(7.9f, 0.2f, 2f)), 1.6f));
        Assert.Null(bot.Rig.Held);
    }

    public class Probe : MonoBehaviour
    {
        internal Transform inside, onPlayer, outside, own;
        internal List<Transform> list;
    }

    [Fact]
    public void CopyRuntimeFieldsFillsOnlyEmptyFieldsAndNeverPointsAtTheLivePlayer()
    {
        UnityEngine.Engine.Reset();
        var avatar = new GameObject("Avatar").transform;
        var visuals = new GameObject("Visuals").transform;
        visuals.SetParent(avatar, false);
        var eye = new GameObject("Eye").transform;
        eye.SetParent(visuals, false);
        var body = new GameObject("Body").transform;
        body.SetParent(avatar, false);
        var scene = new GameObject("Scene").transform;
        var src = visuals.gameObject.AddComponent<Probe>();
        src.inside = src.own = eye;
        src.onPlayer = body;
        src.outside = scene;
        src.list = new List<Transform> { eye, scene };

        var copy = new GameObject("Copy").transform;
        var copyEye = new GameObject("Eye").transform;
        copyEye.SetParent(copy, false);
        var kept = new GameObject("Kept").transform;
        var dst = copy.gameObject.AddComponent<Probe>();
        dst.own = kept;

        int n = (int)typeof(SemibotRig).GetMethod("CopyRuntimeFields", Any).Invoke(null, new object[] { visuals, copy, avatar });
        Assert.Equal(3, n);
        Assert.Same(copyEye, dst.inside);     // the twin, not the live eye
        Assert.Null(dst.onPlayer);            // elsewhere on the player: skipped
        Assert.Same(scene, dst.outside);      // outside the player: shared
        Assert.Same(kept, dst.own);           // already set: left alone
        Assert.Equal(new[] { copyEye, scene }, dst.list);
    }

    [Fact]
    public void FleeVanishesEarlyWhenItArrivesUnseen()
    {
        // You stand in A; the semibot runs in C, behind two walls.
        var you = Level();
        foreach (var (length, goneBy) in new[] { (3f, true), (7f, false) })
        {
            var bot = Bot(you, new Vector3(22f, 0f, 2f), true);
            Set(bot, "host", true);
            typeof(MimicSemibot).GetProperty("Current", Any).SetValue(bot, MimicSemibot.State.Flee);
            Set(bot, "stateStart", Time.time);
            Set(bot, "unseenSince", -1f);
            Set(bot, "nextFleePick", float.MaxValue);
            Walk(bot, bot.Rig.Feet, bot.Rig.Feet + new Vector3(length, 0f, 0f));
            // At 5 m/s: 3 m is run in 0.6 s and it is gone long before the 1.5 s unseen rule; 7 m is not.
            UnityEngine.Engine.Run(1f);
            Assert.Equal(goneBy ? MimicSemibot.State.Gone : MimicSemibot.State.Flee, bot.Current);
            Object.Destroy(bot.gameObject);
            UnityEngine.Engine.Frame();
        }
    }
}
