/*
 * Holds every tuning value as a static field that other code reads through .Value. Bind must run
 * once, before any read, to fill the ConfigEntry fields from the config file; until then those
 * fields are null. The Fixed pairs are set when the type loads and never change. They are read
 * through the same .Value, so callers treat both kinds alike.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace IxreVia;

// The mod's settings, bound to BepInEx/config/IxreVia.cfg. Lines settings hold '|'-separated lines.
internal static class Settings
{
    internal static ConfigEntry<bool> MimicEnabled;

    internal static ConfigEntry<float> LoneSeconds;
    internal static ConfigEntry<float> HunterSpeed;
    internal static ConfigEntry<float> LatchDistance;
    /// <summary>
    /// Together these set the band around a player where the disguise appears, 4 to 12 m by
    /// default. Values are taken as written in the .cfg, since Bind is given no range for them.
    /// </summary>
    internal static ConfigEntry<float> TeleportMinDistance;
    internal static ConfigEntry<float> TeleportMaxDistance;
    /// <summary>
    /// A probability from 0 to 1: at 0.5 a semibot and a head are equally likely. By its
    /// description, DebugForceForm can set the form in place of this roll.
    /// </summary>
    internal static ConfigEntry<float> BotChance;

    internal static ConfigEntry<float> HeadSightRange;
    internal static ConfigEntry<float> HeadNoticeSeconds;
    /// <summary>
    /// By their descriptions, the first possession runs HeadFirstActions actions, and later ones
    /// take a count from HeadLaterActionsMin to HeadLaterActionsMax, 1 to 3 by default.
    /// </summary>
    internal static ConfigEntry<int> HeadFirstActions;
    internal static ConfigEntry<int> HeadLaterActionsMin;
    internal static ConfigEntry<int> HeadLaterActionsMax;
    internal static ConfigEntry<float> HeadPossessWait;
    /// <summary>
    /// Each action is a hop with this chance, else a spoken line: at 0.4, about two actions in five
    /// are hops.
    /// </summary>
    internal static ConfigEntry<float> HeadJumpChance;
    internal static ConfigEntry<float> ChargeMin;
    internal static ConfigEntry<float> ChargeMax;
    /// <summary>
    /// By their descriptions, a hop after c seconds of charge (between ChargeMin and ChargeMax)
    /// moves sideways at HopSpeedPerCharge × c and upward at HopUpward + HopUpwardPerCharge × c.
    /// With the defaults, a 0.9 s charge gives 3.6 sideways and 2 + 2.7 = 4.7 upward.
    /// </summary>
    internal static ConfigEntry<float> HopSpeedPerCharge;
    internal static ConfigEntry<float> HopUpward;
    internal static ConfigEntry<float> HopUpwardPerCharge;
    internal static ConfigEntry<string> HeadLines;
    internal static ConfigEntry<string> SharedLines;

    /// <summary>
    /// By their descriptions, a head lying in a cart or an extraction point arms after ArmSeconds.
    /// It then sends a shockwave every ShockwavePulseSeconds, wider in an extraction point (5 by
    /// default) than in a cart (3).
    /// </summary>
    internal static ConfigEntry<float> ArmSeconds;
    internal static ConfigEntry<float> ShockwavePulseSeconds;
    internal static ConfigEntry<float> ShockwaveRadiusCart;
    internal static ConfigEntry<float> ShockwaveRadiusExtraction;
    internal static ConfigEntry<float> ShockwaveForce;
    /// <summary>
    /// One word per CountdownGap seconds: the default three words with a 1 s gap take about three
    /// seconds before the explosion.
    /// </summary>
    internal static ConfigEntry<string> CountdownWords;
    internal static ConfigEntry<float> CountdownGap;
    internal static ConfigEntry<float> ExplosionRadius;
    internal static ConfigEntry<int> ExplosionDamage;

    internal static ConfigEntry<int> BotHealth;
    internal static ConfigEntry<float> BotGreetDistance;
    internal static ConfigEntry<string> BotGreetLines;
    internal static ConfigEntry<string> BotWarnLines;
    internal static ConfigEntry<string> BotHelpLines;
    internal static ConfigEntry<float> BotRoamSeconds;
    internal static ConfigEntry<float> BotRoamRadius;
    internal static ConfigEntry<float> BotSprintChance;
    /// <summary>
    /// By their descriptions, the semibot goes after players within BotChaseRange and walks up
    /// until it is BotChaseGap away. It fires BotShots shots before it runs.
    /// </summary>
    internal static ConfigEntry<float> BotChaseRange;
    internal static ConfigEntry<float> BotChaseGap;
    internal static ConfigEntry<int> BotShots;
    /// <summary>
    /// 0 leaves each pellet at the gun's own damage to players; any other value replaces it.
    /// </summary>
    internal static ConfigEntry<int> BotShotDamage;
    /// <summary>
    /// The error goes either way, so the default 3 lets a shot land up to 3 degrees off aim on each
    /// side, a 6-degree spread in all.
    /// </summary>
    internal static ConfigEntry<float> BotSpreadDegrees;

    // The semibot's timing pairs, not in the .cfg.
    internal static readonly Fixed<float> BotGreetIdleMin = new Fixed<float>(0.5f), BotGreetIdleMax = new Fixed<float>(1.5f);
    /// <summary>
    /// Like the pair above, each line is a Min and a Max forming one range, with Min below Max in
    /// every pair here. They change only in code, since the .cfg never holds them.
    /// </summary>
    internal static readonly Fixed<float> BotLookAroundMin = new Fixed<float>(2f), BotLookAroundMax = new Fixed<float>(4f);
    internal static readonly Fixed<float> BotSearchMin = new Fixed<float>(2f), BotSearchMax = new Fixed<float>(4f);
    internal static readonly Fixed<float> BotCarryMin = new Fixed<float>(5f), BotCarryMax = new Fixed<float>(10f);
    internal static readonly Fixed<float> BotShotGapMin = new Fixed<float>(0.8f), BotShotGapMax = new Fixed<float>(1.5f);

    internal static ConfigEntry<bool> DebugLog;
    internal static ConfigEntry<bool> DebugSolo;
    internal static ConfigEntry<string> DebugForceForm;
    /// <summary>
    /// Default F8. A shortcut whose main key is KeyCode.None is the off setting; SemibotAnimTest
    /// checks for that on its own key.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> DebugSpawnKey;
    internal static ConfigEntry<KeyboardShortcut> DebugAnimTestKey;

    /// <summary>
    /// Call this once with the plugin's ConfigFile, before any setting is read. Each section and
    /// key pair is the name used in the .cfg. Renaming one means a value saved under the old name
    /// is no longer read, and the default comes back. The Debug keys contain spaces and differ from
    /// their field names.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        MimicEnabled = config.Bind("General", "MimicEnabled", true, "Whether the Alter Mimic is built and can spawn.");

        LoneSeconds = config.Bind("Hunt", "LoneSeconds", 8f, "How long a player must stay alone in their room before the mimic hunts them.");
        HunterSpeed = config.Bind("Hunt", "HunterSpeed", 1.5f, "The invisible mimic's speed, as a multiple of the walking speed.");
        LatchDistance = config.Bind("Hunt", "LatchDistance", 2f, "How close the mimic gets to its target before it latches on.");
        TeleportMinDistance = config.Bind("Hunt", "TeleportMinDistance", 4f, "The nearest the disguise appears to the player it appears near.");
        TeleportMaxDistance = config.Bind("Hunt", "TeleportMaxDistance", 12f, "The farthest the disguise appears from the player it appears near.");
        BotChance = config.Bind("Hunt", "BotChance", 0.5f, "The chance (0-1) that the disguise is a semibot rather than a head.");

        HeadSightRange = config.Bind("Head", "HeadSightRange", 8f, "How far away a player can notice the head.");
        HeadNoticeSeconds = config.Bind("Head", "HeadNoticeSeconds", 2f, "How long the head must be seen before it is possessed the first time.");
        HeadFirstActions = config.Bind("Head", "HeadFirstActions", 3, "Actions in the first possession.");
        HeadLaterActionsMin = config.Bind("Head", "HeadLaterActionsMin", 1, "Fewest actions in a later possession.");
        HeadLaterActionsMax = config.Bind("Head", "HeadLaterActionsMax", 3, "Most actions in a later possession.");
        HeadPossessWait = config.Bind("Head", "HeadPossessWait", 20f, "Seconds of stillness before the head can be possessed again.");
        HeadJumpChance = config.Bind("Head", "HeadJumpChance", 0.4f, "The chance (0-1) that an action is a hop rather than a line.");
        ChargeMin = config.Bind("Head", "ChargeMin", 0.3f, "Shortest charge before a hop, in seconds.");
        ChargeMax = config.Bind("Head", "ChargeMax", 0.9f, "Longest charge before a hop, in seconds.");
        HopSpeedPerCharge = config.Bind("Head", "HopSpeedPerCharge", 4f, "Sideways hop speed per second of charge.");
        HopUpward = config.Bind("Head", "HopUpward", 2f, "Upward hop speed.");
        HopUpwardPerCharge = config.Bind("Head", "HopUpwardPerCharge", 3f, "Extra upward hop speed per second of charge.");
        HeadLines = config.Bind("Head", "HeadLines", "help me|I can't see anything|is anyone there", "Lines only the head says ('|'-separated).");
        SharedLines = config.Bind("Head", "SharedLines", "over here|come closer", "Lines the head says too ('|'-separated).");

        ArmSeconds = config.Bind("Trap", "ArmSeconds", 5f, "Seconds a head must lie in a cart or extraction point before it arms.");
        ShockwavePulseSeconds = config.Bind("Trap", "ShockwavePulseSeconds", 4f, "Seconds between the armed head's shockwaves.");
        ShockwaveRadiusCart = config.Bind("Trap", "ShockwaveRadiusCart", 3f, "Shockwave radius in a cart.");
        ShockwaveRadiusExtraction = config.Bind("Trap", "ShockwaveRadiusExtraction", 5f, "Shockwave radius in an extraction point.");
        ShockwaveForce = config.Bind("Trap", "ShockwaveForce", 8f, "The shockwave's push on loose objects.");
        CountdownWords = config.Bind("Trap", "CountdownWords", "three|two|one", "The countdown before the explosion ('|'-separated).");
        CountdownGap = config.Bind("Trap", "CountdownGap", 1f, "Seconds between countdown words.");
        ExplosionRadius = config.Bind("Trap", "ExplosionRadius", 4f, "The explosion's radius.");
        ExplosionDamage = config.Bind("Trap", "ExplosionDamage", 50, "The explosion's damage.");

        BotHealth = config.Bind("Semibot", "BotHealth", 60, "The semibot's health.");
        BotGreetDistance = config.Bind("Semibot", "BotGreetDistance", 2.5f, "How close the semibot walks up to the player it greets.");
        BotGreetLines = config.Bind("Semibot", "BotGreetLines", "hey|there you are", "Greetings ('|'-separated).");
        BotWarnLines = config.Bind("Semibot", "BotWarnLines", "something is following me|did you hear that", "Warnings ('|'-separated).");
        BotHelpLines = config.Bind("Semibot", "BotHelpLines", "help me carry this|follow me", "Requests for help ('|'-separated).");
        BotRoamSeconds = config.Bind("Semibot", "BotRoamSeconds", 30f, "How long the semibot roams the room.");
        BotRoamRadius = config.Bind("Semibot", "BotRoamRadius", 6f, "How far from where it started roaming the semibot wanders.");
        BotSprintChance = config.Bind("Semibot", "BotSprintChance", 0.3f, "The chance (0-1) that it sprints on a long walk.");
        BotChaseRange = config.Bind("Semibot", "BotChaseRange", 20f, "How far away a player can be for the semibot to go after them with the gun.");
        BotChaseGap = config.Bind("Semibot", "BotChaseGap", 5f, "How close it walks up before it stands and shoots.");
        BotShots = config.Bind("Semibot", "BotShots", 3, "Shots it fires before it runs.");
        BotShotDamage = config.Bind("Semibot", "BotShotDamage", 0, "Damage per pellet to players (0: the gun's own).");
        BotSpreadDegrees = config.Bind("Semibot", "BotSpreadDegrees", 3f, "Aim error in degrees either way.");

        DebugLog = config.Bind("Debug", "Log", false, "Log what the mimic does.");
        DebugSolo = config.Bind("Debug", "SoloTesting", false, "Lets the mimic spawn and act with one player, and shows where it is.");
        // By its description, the text Semibot or Head fixes the form. Any other text, including
        // the default Random, leaves the choice to BotChance.
        DebugForceForm = config.Bind("Debug", "Mimic form", "Random", "Semibot, Head, or anything else for BotChance.");
        DebugSpawnKey = config.Bind("Debug", "Spawn key", new KeyboardShortcut(KeyCode.F8), "Spawns the mimic near the host in a level (None turns it off).");
        DebugAnimTestKey = config.Bind("Debug", "Semibot test key", new KeyboardShortcut(KeyCode.None), "Builds a semibot copy of you and puts it through its controls (None turns it off).");
    }
}

// A setting that is not in the .cfg: a value read through Value.
internal class Fixed<T>
{
    /// <summary>
    /// Get-only and set once in the constructor, so unlike a ConfigEntry's Value it can't be
    /// changed while the game runs.
    /// </summary>
    internal T Value { get; }
    internal Fixed(T value) { Value = value; }
}
