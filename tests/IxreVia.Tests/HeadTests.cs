/*
 * Drives the game host with a text script and an INI-style config, then reads the console log it
 * returns to check the head form: its appearance, being seen, possession, and the trap in the cart
 * with its explosion. Most cases start from the shared Latch script and Cfg, so the head always
 * appears in the same place. The At helper turns each expected line into an index, so line order
 * is checked by comparing indices. The engine class boots the world directly and uses reflection
 * on private members to check physics state that the log does not print.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace IxreVia.Tests;

// J6: the head form, its possession and the dead-teammate effect; J7: the head trap.
// With seed 3 the mimic latches on to You at (2, 2) and appears as their head at (15, 0, 5), 10 m from Ann.
public class HeadTests
{
    /// <summary>
    /// Shared prefix for the cases: multiplayer and a fixed seed make the latch repeat exactly. Ann
    /// starts far off in another room, and the 25 s wait gives the hunt time to latch on to You
    /// before each case adds its own commands.
    /// </summary>
    private const string Latch = "multiplayer on\nseed 3\nplayer You 2 2\nplayer Ann 25 8\nlevel\nwait 25\n";
    /// <summary>
    /// Debug logging prints the lines the assertions search for. Forcing the head form removes the
    /// random choice of form, which is the default.
    /// </summary>
    private const string Cfg = "[Debug]\nLog = true\nMimic form = Head\n";
    // You carries the head from the middle room into the cart and holds it over the cart's floor.
    private const string ToCart = "move You 11 5\nwait 4\ngrab You mimic\nmove You 4 8\nwait 3\nlook You 3 0.5 8\n";

    /// <summary>
    /// Returns the ordinal index of the first occurrence, or fails and prints the whole log. A
    /// caller can therefore both require a line and compare its position with another. Only the
    /// first match counts, so later repeats never move the index.
    /// </summary>
    private static int At(string output, string text)
    {
        int i = output.IndexOf(text, System.StringComparison.Ordinal);
        Assert.True(i >= 0, $"missing: {text}\n{output}");
        return i;
    }

    [Fact]
    public void HeadIsSeenThenPossessedTalksAndGoesStill()
    {
        var output = Host.Run(Latch + "move Ann 19 5\nmove You 11 5\nwait 12\n", Cfg);
        At(output, "appears as their dead head");
        At(output, "head copied from You's death head: 7 renderer(s), 2 eye(s), 2 pupil(s), 2 leg(s)");
        At(output, "the body is plain physics now");
        // You see it: the dead-teammate effect, once.
        At(output, "[game] scare sound death head seen");
        // Each effect must come after the appearance line. Because At takes the first occurrence,
        // a copy logged before the appearance would fail the check.
        foreach (var line in new[] { "[game] camera shake (impact): strength 2", "[game] discover marker (Bad) on Rigidbody",
                     "you saw the head: the dead-teammate effect plays.", "[game] camera zoom: field of view 75",
                     "[game] vignette: intensity 0.4", "[game] saturation: -50", "[game] contrast: 5" })
            Assert.True(At(output, line) > At(output, "appears as their dead head"));
        // Assert.Single fails if the dead-teammate effect is logged a second time.
        Assert.Single(Regex.Matches(output, "you saw the head"));
        // Ann watches it: possessed, it talks in You's voice with the words above it, then goes still.
        int possessed = At(output, "possessed (first; Ann sees it from");
        Assert.True(At(output, "[game] sound death head spectated start") > possessed);
        // Collects the quoted text of every spoken line. With the default config the first
        // possession yields exactly three of them.
        var says = Regex.Matches(output, "says \"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(3, says.Count);
        foreach (var line in says)
        {
            // Every spoken line must reach text-to-speech on voice 0 and also appear verbatim as
            // the words shown above the head.
            Assert.Contains($"[game] TTS (voice 0): \"{line}\"", output);
            Assert.Matches($"\\[game\\] words above \\([^)]*\\): \"{line}\"", output);
        }
        // The spectated sound stops only after the head goes still. The 20 s wait until the next
        // episode is read from the log.
        Assert.True(At(output, "[game] sound death head spectated stop") > At(output, "goes still (next time in 20 s"));
    }

    [Fact]
    public void AGlimpseStartsNothingButSteadySightDoes()
    {
        // Ann comes into sight for about 3 s (of the 4.5 s needed), leaves, comes back: the timer starts again.
        var output = Host.Run(Latch + "move Ann 19 5\nwait 3.5\nmove Ann 25 8\nwait 5\nmove Ann 19 5\nwait 4\nstatus\nwait 4\n",
            Cfg + "[Head]\nHeadNoticeSeconds = 4.5\n");
        // Trace: Ann is in sight 3.5 s, away 5 s, then in sight 4 s before the last status and 4 s
        // after it. If the first 3.5 s had counted, 3.5 + 1 would pass 4.5 before status.
        // Possession must therefore be logged after the last "players:" line.
        Assert.True(At(output, "possessed (first; Ann sees it") > output.LastIndexOf("players:"));
    }

    [Fact]
    public void LaterEpisodesTakeMinToMaxActionsAndNoLineRepeats()
    {
        // A short notice time, one first action and a 1 s possess wait let many episodes fit into
        // 40 s. Jump chance 0 leaves only speaking actions, so each action must produce one "says"
        // line.
        var output = Host.Run(Latch + "move Ann 19 5\nwait 40\n",
            Cfg + "[Head]\nHeadNoticeSeconds = 0.5\nHeadFirstActions = 1\nHeadPossessWait = 1\nHeadLaterActionsMin = 1\nHeadLaterActionsMax = 2\nHeadJumpChance = 0\n");
        // Each match spans one later episode, from its stated action count to the next "goes
        // still". The lazy body stops episodes from merging into one match.
        var episodes = Regex.Matches(output, @"possessed \(again[^)]*\): (\d+) action\(s\)\.([\s\S]*?)goes still");
        Assert.True(episodes.Count >= 4, output);
        foreach (Match e in episodes)
            Assert.Equal(int.Parse(e.Groups[1].Value), Regex.Matches(e.Groups[2].Value, "says \"").Count);
        // The set of counts seen must be exactly {1, 2}: both ends of the min–max range occur, and
        // nothing outside it.
        var counts = episodes.Select(e => int.Parse(e.Groups[1].Value)).Distinct().OrderBy(n => n);
        Assert.Equal(new[] { 1, 2 }, counts);
        var says = Regex.Matches(output, "says \"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        // No line may be said twice in a row, checked across the whole log, so a repeat across an
        // episode boundary also fails.
        for (int i = 1; i < says.Count; i++) Assert.NotEqual(says[i - 1], says[i]);
    }

    [Fact]
    public void EmptyLinesMakeSilentActionsThatStillCount()
    {
        // Empty HeadLines and SharedLines leave nothing to say. The first possession must still
        // log 3 actions at 5.4 m from Ann and still end by going still, without any "says" or TTS
        // output.
        var output = Host.Run(Latch + "move Ann 19 5\nwait 10\n",
            Cfg + "[Head]\nHeadNoticeSeconds = 0.5\nHeadJumpChance = 0\nHeadLines =\nSharedLines =\n");
        Assert.True(At(output, "goes still") > At(output, "possessed (first; Ann sees it from 5.4 m): 3 action(s)."));
        Assert.DoesNotContain("says \"", output);
        Assert.DoesNotContain("[game] TTS", output);
    }

    [Fact]
    public void AnAirborneHeadWaitsInsteadOfHopping()
    {
        // Held up in You's hands while Ann watches, it can't push off; dropped, it hops.
        var output = Host.Run(Latch + "move You 11 5\nwait 4\ngrab You mimic\nmove Ann 19 5\nwait 8\nstatus\nrelease You\nwait 3\n",
            Cfg + "[Head]\nHeadNoticeSeconds = 0.5\nHeadJumpChance = 1\n");
        // The last status comes just before the release, so its index marks the drop. Possession
        // happens while the head is held, but with JumpChance 1 the charge sound and the jump come
        // only after release.
        int dropped = output.LastIndexOf("players:");
        Assert.True(At(output, "possessed (first; Ann sees it") < dropped);
        Assert.True(At(output, "[game] sound death head charge") > dropped);
        Assert.True(At(output, "jumps after a") > dropped);
    }

    [Fact]
    public void HeadInACartArmsPulsesAndExplodesWhenGrabbed()
    {
        // Held in the cart for 6 s it doesn't arm; let go, it arms after 5 s, pulses, and grabbed again counts down.
        var output = Host.Run(Latch + ToCart + "wait 6\nstatus\nrelease You\nwait 11\ngrab You mimic\nwait 4\nstatus\n", Cfg);
        // The release divides the log. At finds only first occurrences, so finding the arming
        // lines after it proves none were logged during the 6 s held in the cart.
        int released = At(output, "[game] You lets go of Rigidbody");
        Assert.True(At(output, "left in a cart; arms in 5 s") > released);
        Assert.True(At(output, "armed in a cart") > released);
        Assert.Matches(@"overcharge: You holding Rigidbody: \d+%", output);
        // Exactly two pulses occur while the head lies armed in the cart; each pulse logs a
        // shockwave line and plays the shockwave sound once.
        Assert.Equal(2, Regex.Matches(output, @"shockwave \(3 m, force 8\)").Count);
        Assert.Equal(2, Regex.Matches(output, @"\[game\] sound orb_shockwave\.pcm at").Count);
        // At matches plain text, so the log line must contain the word list literally, parentheses
        // and bars included.
        int counting = At(output, "grabbed while armed; counting down (three|two|one)");
        int three = At(output, "[game] TTS (voice 0): \"three\""), two = At(output, "[game] TTS (voice 0): \"two\"");
        int one = At(output, "[game] TTS (voice 0): \"one\""), boom = At(output, "grabbed; exploding at");
        // The chain must run in order: countdown start, each word spoken, then the explosion.
        Assert.True(counting < three && three < two && two < one && one < boom);
        Assert.Contains("[game] words above", output);
        Assert.True(At(output, "[game] explosion at") > boom);
        Assert.True(At(output, "[game] sound explosion") > boom);
        // You, who holds the head, takes the 50 HP blast. Ann is far away and is never hit.
        Assert.True(At(output, "[game] You hurt: 50 HP") > boom);
        Assert.True(At(output, "[game] enemy Alter Mimic despawned") > At(output, "unlatches (exploded)"));
        Assert.DoesNotContain("the blast hits Ann", output);
    }

    [Fact]
    public void LeavingTheCartStopsThePulsesButItStaysArmed()
    {
        // Armed in the cart, the cart is lifted away: the head drops out, no more pulses; grabbed outside, it still counts down.
        var output = Host.Run(Latch + ToCart + "release You\nwait 7\ngrab You Cart\nwait 9\nstatus\nrelease You\ngrab You mimic\nwait 1\n", Cfg);
        // Grabbing the cart lifts it. After that, the head must never be reported in the cart, and
        // only the one pulse from before the lift may exist.
        int lifted = At(output, "[game] You grabs Cart");
        Assert.True(At(output, "armed in a cart") < lifted);
        Assert.Single(Regex.Matches(output, @"shockwave \("));
        // Slicing from the lift checks only the status lines after it; earlier ones may still show
        // the head in the cart.
        Assert.DoesNotMatch(@"Alter Mimic body: at [^\n]*in cart", output[lifted..]);
        Assert.True(At(output, "grabbed while armed; counting down") > lifted);
    }

    [Fact]
    public void EmptyCountdownExplodesAtOnceAndMissesAPlayerJustOutside()
    {
        // ArmSeconds 1 arms the head well within the 8 s wait. With no countdown words, the grab
        // explodes it at once, and Ann is placed next to the cart.
        var output = Host.Run(Latch + ToCart + "move Ann 3.29 3.85\nrelease You\nwait 8\ngrab You mimic\nwait 0.1\nstatus\n",
            Cfg + "[Head]\nHeadJumpChance = 0\n[Trap]\nArmSeconds = 1\nCountdownWords =\n");
        int counting = At(output, "grabbed while armed; counting down");
        var boom = Regex.Match(output, @"exploding at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) \(50 damage within 4 m\)");
        Assert.True(boom.Success && boom.Index > counting, output);
        Assert.DoesNotContain("[game] TTS", output);
        var ann = Regex.Match(output[boom.Index..], @"Ann: at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)[^\n]*health 100");
        Assert.True(ann.Success, output);
        // Parses with the invariant culture so that the dot decimals in the log read the same
        // under any locale.
        float F(Match m, int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        // Ann's logged position is raised by 0.9 in y before measuring. The distance to the blast
        // centre must fall between 4 and 4.3 m, just outside the logged 4 m radius, so Ann keeps
        // 100 health.
        var d = Vector3.Distance(new Vector3(F(ann, 1), F(ann, 2) + 0.9f, F(ann, 3)), new Vector3(F(boom, 1), F(boom, 2), F(boom, 3)));
        Assert.InRange(d, 4f, 4.3f);
        Assert.Contains("the blast hits You.", output);
        Assert.DoesNotContain("the blast hits Ann", output);
        Assert.DoesNotContain("[game] Ann hurt", output);
    }
}

// The rules the console can't see: the head's hold on the body, and who the shockwave moves.
[Collection("engine")]
public class HeadEngineTests
{
    /// <summary>
    /// Covers instance and static, public and private members, so that private fields, methods and
    /// properties can all be reached.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Resets the engine and world, binds settings to a fresh temporary config file, and sets
    /// Plugin's private Log property. Each case then starts from the same state; the engine
    /// collection stops xUnit from running these cases in parallel.
    /// </summary>
    private static void Boot()
    {
        Engine.Reset();
        GameWorld.Boot();
        Settings.Bind(new BepInEx.Configuration.ConfigFile(Path.GetTempFileName(), true));
        typeof(Plugin).GetProperty("Log", Any).SetValue(null, new BepInEx.Logging.ManualLogSource("IxreVia"));
    }

    [Fact]
    public void TheHeadTakesTheBallAndBodyAndGivesThemBack()
    {
        Boot();
        var you = PlayerFactory.Create("You", new Vector3(2f, 0f, 2f), true);
        var body = new GameObject("Body");
        body.transform.position = new Vector3(5f, 0.3f, 5f);
        var rb = body.AddComponent<Rigidbody>();
        rb.mass = 1f; rb.linearDamping = 0.1f; rb.angularDamping = 0.05f; rb.constraints = RigidbodyConstraints.FreezeRotation;
        var ball = body.AddComponent<SphereCollider>();
        ball.radius = 0.25f; ball.center = new Vector3(0f, 0.1f, 0f);
        body.AddComponent<PhysGrabObject>();

        // Creating the head changes the body: the ball takes the head's radius and a physics
        // material, and the rigidbody takes a new mass, free rotation and higher angular damping.
        var head = MimicHead.Create(body.transform, you, ball);
        Assert.Equal(head.Radius, ball.radius, 3);
        Assert.NotEqual(0.25f, ball.radius);
        Assert.NotNull(ball.sharedMaterial);
        Assert.Equal(0.6f, rb.mass);                       // the death head's weight
        Assert.Equal(RigidbodyConstraints.None, rb.constraints);
        Assert.Equal(2.5f, rb.angularDamping);

        // The values are checked only after Engine.Frame runs. Every changed value must then
        // return to exactly what was set above, including the collider centre and the null
        // material.
        Object.Destroy(head.gameObject);
        Engine.Frame();
        Assert.Equal(0.25f, ball.radius);
        Assert.Equal(new Vector3(0f, 0.1f, 0f), ball.center);
        Assert.Null(ball.sharedMaterial);
        Assert.Equal((1f, 0.1f, 0.05f), (rb.mass, rb.linearDamping, rb.angularDamping));
        Assert.Equal(RigidbodyConstraints.FreezeRotation, rb.constraints);
    }

    [Fact]
    public void TheShockwaveSkipsCartsPlayersAndEnemiesAndPushesEachObjectOnce()
    {
        Boot();
        var centre = new Vector3(5f, 0.3f, 5f);
        var vase = Props.CreateValuable("Vase", new Vector3(6f, 0f, 5f));   // 2 kg, two colliders
        var second = new GameObject("Handle");
        second.transform.SetParent(vase.transform, false);
        second.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
        var own = Props.CreateValuable("Own", new Vector3(4.5f, 0f, 5f));  // stands for the head itself
        var cart = Props.CreateCart(new Vector3(4f, 0f, 6f));
        // The cart and the tumble body are made non-kinematic, so a zero velocity afterwards shows
        // the shockwave skipped them rather than being unable to move them.
        cart.GetComponent<Rigidbody>().isKinematic = false;
        var ann = PlayerFactory.Create("Ann", new Vector3(5f, 0f, 4f), true);
        var tumbleGo = ann.GetComponentInChildren<PlayerTumble>().gameObject;
        var tumble = tumbleGo.GetComponent<Rigidbody>();
        tumble.isKinematic = false;
        tumbleGo.AddComponent<SphereCollider>().radius = 0.3f;
        var enemy = new GameObject("Enemy Body");
        enemy.transform.position = new Vector3(6f, 0.3f, 6f);
        var enemyRb = enemy.AddComponent<Rigidbody>();
        enemy.AddComponent<EnemyRigidbody>();
        enemy.AddComponent<PhysGrabObject>();
        enemy.AddComponent<SphereCollider>().radius = 0.25f;

        var mimic = new GameObject("Mimic").AddComponent<AlterMimic>();
        // Setting the private grab field to own makes the shockwave treat that object as the head
        // and leave it alone.
        typeof(AlterMimic).GetField("grab", Any).SetValue(mimic, own);
        typeof(AlterMimic).GetMethod("Shockwave", Any).Invoke(mimic, new object[] { centre, 3f });

        Assert.Equal(4f, vase.GetComponent<Rigidbody>().linearVelocity.magnitude, 3);   // 8 / 2 kg, once
        Assert.True(vase.GetComponent<Rigidbody>().linearVelocity.y > 0f);
        foreach (var still in new[] { own.GetComponent<Rigidbody>(), cart.GetComponent<Rigidbody>(), tumble, enemyRb })
            Assert.Equal(Vector3.zero, still.linearVelocity);
    }
}
