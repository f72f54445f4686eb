/*
 * Checks the hunt through the log: which player counts as alone, when the target is dropped, where
 * the mimic appears, and how the victim's voice is muted and restored. Scripts move players
 * between rooms and insert "voices" or "status" commands so the log can be split into phases and
 * searched piece by piece. The engine class boots the world directly and calls the mute API and
 * the PlayerVoiceChat postfix by reflection. It checks which players count as living, that mutes
 * are counted, and which audio values the postfix leaves.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace IxreVia.Tests;

// J4: the hunt and the latch, and J5: the victim's voice muted while the disguise lasts.
public class HuntTests
{
    private const string Log = "[Debug]\nLog = true\n";

    /// <summary>
    /// Parses with the invariant culture so the dot decimals in the log read the same under any
    /// locale.
    /// </summary>
    private static float F(Group g) => float.Parse(g.Value, CultureInfo.InvariantCulture);

    [Fact]
    public void HuntsTheLonePlayerLatchesAndAppearsOutOfSightNearTheOther()
    {
        var output = Host.Run("multiplayer on\nseed 3\nplayer You 2 2\nplayer Ann 25 8\nlevel\nwait 25\nstatus\n",
            Log + "[Hunt]\nBotChance = 0\n");
        Assert.Contains("[game] enemy Alter Mimic spawned at", output);
        Assert.Contains("Alter Mimic: invisible speed 4.5 m/s (1.5 x walking 3).", output);
        var hunted = Regex.Match(output, @"Alter Mimic: hunting (\w+) \(alone in their room\)\.");
        Assert.True(hunted.Success, output);
        var victim = hunted.Groups[1].Value;
        // Captures the victim, the form, the distance, the player it appears near, and the x, y
        // and z of the spot.
        var latch = Regex.Match(output, @"latched on to (\w+) \(muted\); appears as their (\w+ ?\w*) ([\d.]+) m from (\w+), at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        Assert.True(latch.Success, output);
        Assert.Equal(victim, latch.Groups[1].Value);
        Assert.Equal("dead head", latch.Groups[2].Value); // BotChance 0
        Assert.NotEqual(victim, latch.Groups[4].Value);
        // The reported distance from the other player must lie between 4 and 12 m.
        Assert.InRange(F(latch.Groups[3]), 4f, 12f);
        // the RPC to all ran here at once, and the agent was moved to the spot
        Assert.Contains($"(this game) latched on to {victim};", output);
        var agent = Regex.Match(output, @"Alter Mimic: spawned, agent \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        Assert.True(agent.Success, output);
        // The agent's x and z must match the latch spot to one decimal place, which shows the
        // agent was moved there.
        Assert.Equal(F(latch.Groups[5]), F(agent.Groups[1]), 1);
        Assert.Equal(F(latch.Groups[7]), F(agent.Groups[2]), 1);
    }

    [Fact]
    public void TheVictimIsSilencedForTheOthersUntilTheMimicDies()
    {
        // You and Bob keep company in A; Ann alone in C is the victim. The only level point 9.5-10.5 m
        // from You or Bob is (12, 0, 2), behind the wall: the head lies there.
        var output = Host.Run("multiplayer on\nplayer You 2 2\nplayer Bob 2 3\nplayer Ann 25 2\nlevel\nwait 30\nvoices\nhit 12 0.3 2 10\nwait 1\nvoices\n",
            Log + "Mimic form = Head\n[Hunt]\nTeleportMinDistance = 9.5\nTeleportMaxDistance = 10.5\n");
        // Two "voices" commands split the log into three parts: before the first, between the two
        // (after the latch), and after the hit that kills the mimic.
        var parts = output.Split("voices:");
        Assert.Equal(3, parts.Length);
        Assert.Contains("latched on to Ann (muted); appears as their dead head 10 m from", parts[0]);
        Assert.Contains("(this game) latched on to Ann; their voice is muted here.", parts[0]);
        // Ann's volumes and voice loudness are zero while You and Bob keep full values; in the
        // last part, after the kill, hers are back.
        Assert.Contains("Ann: volume 0.00, low-pass volume 0.00, loudness 0.00 (voice 0.00", parts[1]);
        Assert.Contains("You: volume 1.00, low-pass volume 1.00, loudness 0.30", parts[1]);
        Assert.Contains("Bob: volume 1.00, low-pass volume 1.00, loudness 0.30", parts[1]);
        Assert.Contains("[game] enemy Alter Mimic killed", parts[1]);
        Assert.Contains("(this game) despawned; Ann can be heard again.", parts[1]);
        Assert.Contains("Ann: volume 1.00, low-pass volume 1.00, loudness 0.30", parts[2]);
    }

    [Fact]
    public void CompanyIsTheSameModuleAndOnlyLastingCompanyDropsTheTarget()
    {
        // `voices` marks the phases: 0 Ann off the level (in no room), You and Bob together in A;
        // 1 Ann walks into B, next to Bob's module; 2 Bob visits her twice for ~2 s; 3 Bob stays.
        var output = Host.Run("multiplayer on\nplayer You 2 2\nplayer Bob 8 5\nplayer Ann 10.5 11\nlevel\nwait 3\nvoices\n"
            + "move Ann 12 5\nwait 4\nvoices\n"
            + "move Bob 11 5\nwait 2.5\nmove Bob 8 5\nwait 1\nmove Bob 11 5\nwait 2.5\nmove Bob 8 5\nwait 1\nvoices\n"
            + "move Bob 11 5\nwait 5\n",
            Log + "[Hunt]\nLoneSeconds = 1\nLatchDistance = -1\n");
        // Three "voices" commands split the log into four parts, one per phase listed above.
        var parts = output.Split("voices:");
        Assert.Equal(4, parts.Length);
        Assert.DoesNotContain("Alter Mimic: hunting", parts[0]);
        Assert.Contains("Alter Mimic: hunting Ann (alone in their room).", parts[1]);
        Assert.DoesNotContain("hunting You (", output);
        Assert.DoesNotContain("hunting Bob (", output);
        // Two visits of 2.5 s, each followed by 1 s away, must not drop the target. Only the final
        // 5 s stay logs that Ann isn't alone.
        Assert.DoesNotContain("isn't alone any more", parts[2]);
        Assert.Contains("Alter Mimic: Ann isn't alone any more; roaming again.", parts[3]);
    }

    [Fact]
    public void ALevelPointAPlayerCanSeeIsNeverChosen()
    {
        // 4-4.5 m from You or Bob there are only module A's corner points, all in their sight.
        var output = Host.Run("multiplayer on\nplayer You 5 5\nplayer Bob 5 5.2\nplayer Ann 25 8\nlevel\nwait 10\n",
            Log + "[Hunt]\nLoneSeconds = 1\nTeleportMinDistance = 4\nTeleportMaxDistance = 4.5\n");
        // Every candidate point is in a player's sight, so the hunt gives up and never latches.
        Assert.Matches(@"Alter Mimic: no spot out of sight near (You|Bob); roaming again\.", output);
        Assert.DoesNotContain("latched on", output);
    }

    [Fact]
    public void AloneItAppearsNearTheTargetOnlyWithSoloTesting()
    {
        // Without SoloTesting, a single player leaves nobody to appear near, so no latch happens.
        var off = Host.Run("multiplayer on\nplayer You 5 5\nlevel\nwait 10\n", Log + "[Hunt]\nLoneSeconds = 1\n");
        Assert.Contains("Alter Mimic: nobody else to appear near; roaming again.", off);
        Assert.DoesNotContain("latched on", off);

        var solo = Host.Run("player You 5 5\nlevel\nwait 10\nvoices\n", Log + "SoloTesting = true\n[Hunt]\nLoneSeconds = 1\n");
        Assert.Matches(@"latched on to You \(muted\); appears as their (dead head|semibot) [\d.]+ m from You", solo);
        Assert.Contains("(this game) latched on to You; their voice is muted here for the others (it's you).", solo);
        Assert.Contains("You: volume 1.00, low-pass volume 1.00, loudness 0.30", solo); // never the local player's
    }
}

[Collection("engine")]
public class HuntEngineTests
{
    /// <summary>
    /// Reads a field by name, private ones included, through Harmony's AccessTools and casts it to
    /// T.
    /// </summary>
    private static T Get<T>(object o, string field) => (T)AccessTools.Field(o.GetType(), field).GetValue(o);

    [Fact]
    public void StandInsAreNotCountedAsPlayers()
    {
        UnityEngine.Engine.Reset();
        GameWorld.Boot();
        PlayerFactory.Create("You", new UnityEngine.Vector3(2f, 0f, 2f), true);
        PlayerFactory.Create("Ally Dummy", new UnityEngine.Vector3(25f, 0f, 8f), false);
        PlayerFactory.Create("Fake", new UnityEngine.Vector3(15f, 0f, 8f), false).photonView.ViewID = 16000000;
        PlayerFactory.Create("Ann", new UnityEngine.Vector3(15f, 0f, 2f), false);
        // Only You and Ann are returned, in creation order. Ally Dummy and the player whose ViewID
        // was changed are left out.
        Assert.Equal(new[] { "You", "Ann" }, AlterMimic.Living().Select(SemiFunc.PlayerGetName));
    }

    [Fact]
    public void MutesAreCountedKeepTheTtsShareAndSkipYouAndMinusOne()
    {
        UnityEngine.Engine.Reset();
        GameWorld.Boot();
        var you = PlayerFactory.Create("You", new UnityEngine.Vector3(2f, 0f, 2f), true);
        var ann = PlayerFactory.Create("Ann", new UnityEngine.Vector3(25f, 0f, 8f), false);
        var noView = PlayerFactory.Create("Cy", new UnityEngine.Vector3(15f, 0f, 2f), false);
        noView.photonView = null;
        PlayerVoiceChat annVc = Get<PlayerVoiceChat>(ann, "voiceChat"), youVc = Get<PlayerVoiceChat>(you, "voiceChat");
        var postfix = typeof(MimicVoice).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
        int annView = ann.photonView.ViewID, youView = you.photonView.ViewID;
        try
        {
            // Ann is muted twice, You once, and -1 is passed too. The unmutes below show that
            // mutes are counted.
            MimicVoice.Mute(annView);
            MimicVoice.Mute(annView);
            MimicVoice.Mute(youView);
            MimicVoice.Mute(-1);
            // A player with a null photonView reports not muted instead of failing.
            Assert.False(MimicVoice.IsMuted(noView));

            annVc.ttsVoice.TTSSpeakNow("help me", false, "en");
            UnityEngine.Engine.Frame();
            // After one frame of TTS, runs the PlayerVoiceChat.Update postfix by hand on both
            // chats.
            foreach (var vc in new[] { annVc, youVc }) postfix.Invoke(null, new object[] { vc });
            Assert.Equal(0f, Get<UnityEngine.AudioSource>(annVc, "audioSource").volume);
            Assert.Equal(0f, Get<float>(annVc.lowPassLogic, "Volume"));
            Assert.Equal(0f, Get<float>(annVc, "clipLoudnessNoTTS"));
            // TTS loudness stays above zero and becomes the whole clip loudness, while the non-TTS
            // loudness and the volumes are zeroed.
            Assert.True(Get<float>(annVc, "clipLoudnessTTS") > 0f);
            Assert.Equal(Get<float>(annVc, "clipLoudnessTTS"), Get<float>(annVc, "clipLoudness"));
            // You was muted as well, yet keeps full volume.
            Assert.Equal(1f, Get<UnityEngine.AudioSource>(youVc, "audioSource").volume);

            // One Unmute after two Mutes leaves Ann muted; the second clears her.
            MimicVoice.Unmute(annView);
            Assert.True(MimicVoice.IsMuted(ann));
            MimicVoice.Unmute(annView);
            Assert.False(MimicVoice.IsMuted(ann));
        }
        finally
        {
            // Unmutes again, so counts left behind by a failed assertion don't carry into later
            // cases through the static mute state.
            MimicVoice.Unmute(annView);
            MimicVoice.Unmute(youView);
        }
    }
}
