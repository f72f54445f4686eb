// Stand-in for playing the game at the keyboard (game stand-in, not the real game): the console of
// STANDIN.md "The host example and the console", one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class GameConsole
{
    public static void Run(TextReader input)
    {
        string line;
        while ((line = input.ReadLine()) != null)
            if (!Execute(line)) break;
    }

    // Runs one command; false after `quit`.
    public static bool Execute(string line)
    {
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return true;
        try { return Do(a); }
        catch (ConsoleError e) { Console.WriteLine("[console] " + e.Message); }
        catch (Exception e) { Console.WriteLine($"[console] {a[0]} failed: {e}"); }
        return true;
    }

    private class ConsoleError : Exception { public ConsoleError(string m) : base(m) { } }

    private static readonly Dictionary<string, string> Usage = new Dictionary<string, string>
    {
        ["multiplayer"] = "multiplayer on|off", ["seed"] = "seed N", ["player"] = "player NAME X Z",
        ["move"] = "move NAME X Z", ["look"] = "look NAME X Y Z", ["key"] = "key KEY", ["wait"] = "wait SECONDS",
        ["grab"] = "grab NAME OBJECT", ["release"] = "release NAME", ["throw"] = "throw NAME X Y Z",
        ["hit"] = "hit X Y Z DAMAGE",
    };

    private static bool Do(string[] a)
    {
        string cmd = a[0].ToLowerInvariant();
        if (Usage.TryGetValue(cmd, out string usage) && a.Length != usage.Split(' ').Length)
            throw new ConsoleError("usage: " + usage);
        switch (cmd)
        {
            case "quit": return false;
            case "multiplayer":
                if (a[1] != "on" && a[1] != "off") throw new ConsoleError("usage: " + usage);
                if (GameWorld.InLevel) throw new ConsoleError("multiplayer is set before `level`");
                GameWorld.Multiplayer = a[1] == "on";
                return true;
            case "seed": UnityEngine.Random.InitState(Int(a[1])); return true;
            case "player":
                if (FindPlayer(a[1], false) != null) throw new ConsoleError($"there is already a player {a[1]}");
                GameWorld.AddPlayer(a[1], Num(a[2]), Num(a[3]));
                break;
            case "level":
                if (GameWorld.InLevel) throw new ConsoleError("the level has already started");
                GameWorld.StartLevel();
                break;
            case "move": PlayerFactory.Move(FindPlayer(a[1]), new Vector3(Num(a[2]), 0f, Num(a[3]))); break;
            case "look": PlayerFactory.Look(FindPlayer(a[1]), Vec(a, 2)); break;
            case "key":
                if (!Enum.TryParse(a[1], true, out KeyCode key) || int.TryParse(a[1], out _)) throw new ConsoleError($"no key {a[1]}");
                Input.Press(key);
                break;
            case "wait":
                float s = Num(a[1]);
                if (s < 0f) throw new ConsoleError("usage: " + usage);
                Engine.Run(s);
                return true;
            case "grab": PlayerFactory.Grab(FindPlayer(a[1]), FindObject(a[2])); break;
            case "release": PlayerFactory.Release(FindPlayer(a[1])); break;
            case "throw": PlayerFactory.Throw(FindPlayer(a[1]), Vec(a, 2)); break;
            case "hit": Hit(Vec(a, 1), Int(a[4])); return true;
            case "status": Status(); return true;
            case "voices": Voices(); return true;
            case "screen": ShowScreen(); return true;
            default: throw new ConsoleError($"unknown command: {a[0]}");
        }
        Engine.Frame();
        return true;
    }

    private static float Num(string s)
    {
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) throw new ConsoleError($"not a number: {s}");
        return f;
    }

    private static int Int(string s)
    {
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) throw new ConsoleError($"not a whole number: {s}");
        return i;
    }

    private static Vector3 Vec(string[] a, int i) { return new Vector3(Num(a[i]), Num(a[i + 1]), Num(a[i + 2])); }

    private static PlayerAvatar FindPlayer(string name, bool must = true)
    {
        foreach (var p in SemiFunc.PlayerGetList())
            if (p != null && string.Equals(SemiFunc.PlayerGetName(p), name, StringComparison.OrdinalIgnoreCase)) return p;
        if (must) throw new ConsoleError($"no player {name}");
        return null;
    }

    // `mimic` is the body of the first spawned enemy; anything else is a grabbable object by name.
    private static PhysGrabObject FindObject(string name)
    {
        if (name.Equals("mimic", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var ep in EnemyDirector.instance.enemiesSpawned)
            {
                var body = ep != null && ep.Spawned ? ep.Body : null;
                var grab = body != null ? body.GetComponent<PhysGrabObject>() : null;
                if (grab != null) return grab;
            }
            throw new ConsoleError("no mimic is spawned");
        }
        foreach (var o in Sorted(UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)))
            if (string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase)) return o;
        throw new ConsoleError($"no object {name}");
    }

    private static List<T> Sorted<T>(T[] found) where T : UnityEngine.Object
    {
        var list = new List<T>(found);
        list.Sort((x, y) => x.GetInstanceID().CompareTo(y.GetInstanceID()));
        return list;
    }

    // A weapon's hurt zone: a 0.5 m trigger sphere that hurts enemies for 0.2 s.
    private static void Hit(Vector3 at, int damage)
    {
        var go = new GameObject("Hurt Zone");
        go.SetActive(false);
        go.transform.position = at;
        var sphere = go.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = 0.5f;
        var hurt = go.AddComponent<HurtCollider>();
        hurt.enemyLogic = true;
        hurt.enemyDamage = damage;
        hurt.playerDamage = 0;
        Console.WriteLine($"[game] a weapon strikes at {GameWorld.Fmt(at)} ({damage} damage)");
        go.SetActive(true);
        Engine.Run(0.2f);
        UnityEngine.Object.Destroy(go);
        Engine.Frame();
    }

    private static PhysGrabObject Holding(PlayerAvatar p)
    {
        foreach (var o in Sorted(UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)))
            foreach (var g in o.playerGrabbing)
                if (g != null && g.playerAvatar == p) return o;
        return null;
    }

    private static bool InCart(PhysGrabObject o)
    {
        foreach (var cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
            if (cart.Items.Contains(o)) return true;
        return false;
    }

    private static string Rooms(PlayerAvatar p)
    {
        var names = new List<string>();
        var rooms = p.RoomVolumeCheck != null ? p.RoomVolumeCheck.CurrentRooms : null;
        if (rooms != null)
            foreach (var rv in rooms)
            {
                if (rv == null) continue;
                var module = rv.GetComponentInParent<Module>();
                string n = rv.Extraction ? "extraction" : module != null ? module.name : rv.name;
                if (!names.Contains(n)) names.Add(n);
            }
        return names.Count > 0 ? string.Join(" + ", names) : "none";
    }

    private static void Status()
    {
        Console.WriteLine("players:");
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p == null) continue;
            var held = Holding(p);
            bool alive = !p.deadSet && !p.isDisabled;
            Console.WriteLine($"  {SemiFunc.PlayerGetName(p)}{(p == PlayerAvatar.instance ? " (you)" : "")}: at {GameWorld.Fmt(p.transform.position)}, "
                              + $"room {Rooms(p)}, health {p.playerHealth.health}, {(alive ? "alive" : "dead")}, holding {(held != null ? held.name : "nothing")}");
        }
        Console.WriteLine("enemies:");
        foreach (var ep in EnemyDirector.instance.enemiesSpawned)
        {
            if (ep == null) continue;
            var enemy = ep.Enemy;
            var body = ep.Body;
            var health = ep.GetComponentInChildren<EnemyHealth>(true);
            Console.WriteLine($"  {ep.enemyName}: {(ep.Spawned ? "spawned" : "despawned")}, agent {(enemy != null ? GameWorld.Fmt(enemy.transform.position) : "none")}, "
                              + $"body {(body != null ? GameWorld.Fmt(body.transform.position) : "none")}, "
                              + (health != null ? $"health {health.Current}/{health.health}{(health.Dead ? " (dead)" : "")}" : "no health"));
        }
        Console.WriteLine("objects:");
        foreach (var v in Sorted(UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)))
        {
            var o = v.GetComponent<PhysGrabObject>();
            Console.WriteLine($"  {v.name}: at {GameWorld.Fmt(v.transform.position)}{(o != null && InCart(o) ? ", in cart" : "")}");
        }
        foreach (var ep in EnemyDirector.instance.enemiesSpawned)
        {
            var o = ep != null && ep.Spawned && ep.Body != null ? ep.Body.GetComponent<PhysGrabObject>() : null;
            if (o != null) Console.WriteLine($"  {ep.enemyName} body: at {GameWorld.Fmt(o.transform.position)}{(InCart(o) ? ", in cart" : "")}");
        }
    }

    private static void Voices()
    {
        Console.WriteLine("voices:");
        foreach (var p in SemiFunc.PlayerGetList())
        {
            var vc = p != null ? p.voiceChat : null;
            if (vc == null) continue;
            float volume = vc.audioSource != null ? vc.audioSource.volume : 0f;
            float muffle = vc.lowPassLogic != null ? vc.lowPassLogic.Volume : 0f;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "  {0}: volume {1:0.00}, low-pass volume {2:0.00}, loudness {3:0.00} (voice {4:0.00}, TTS {5:0.00})",
                SemiFunc.PlayerGetName(p), volume, muffle, vc.clipLoudness, vc.clipLoudnessNoTTS, vc.clipLoudnessTTS));
        }
    }

    private static void ShowScreen()
    {
        var lines = new List<string>();
        foreach (var (rect, text) in GUI.Drawn)
            lines.Add(string.Format(CultureInfo.InvariantCulture, "box at ({0:0}, {1:0}) {2:0}x{3:0}: \"{4}\"", rect.x, rect.y, rect.width, rect.height, text));
        foreach (var w in SemiWorldText.All)
            if (w != null && w.Showing) lines.Add($"words above {GameWorld.Fmt(w.transform.position)}: \"{w.Text}\"");
        var effects = new List<ScreenOverride>();
        if (CameraZoom.Instance != null) effects.Add(CameraZoom.Instance.Zoom);
        if (PostProcessing.Instance != null)
            effects.AddRange(new[] { PostProcessing.Instance.Vignette, PostProcessing.Instance.Saturation, PostProcessing.Instance.Contrast });
        if (GameDirector.instance != null)
            foreach (var shake in new[] { GameDirector.instance.CameraImpact, GameDirector.instance.CameraShake })
                if (shake != null && shake.State != null) effects.Add(shake.State);
        foreach (var e in effects)
            if (e.Active) lines.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1} ({2:0.0} s left)", e.Name, e.Detail, e.Until - Time.time));
        Console.WriteLine("screen:");
        if (lines.Count == 0) lines.Add("nothing special");
        foreach (var l in lines) Console.WriteLine("  " + l);
    }
}
