// Stand-in for the game's running world (game stand-in, not the real game): boot (resources and the
// managers), the level of STANDIN.md "The level", and players joining.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.AI;

public static class GameWorld
{
    public static bool Multiplayer;
    public static bool InLevel;
    public static readonly List<LevelPoint> LevelPoints = new List<LevelPoint>();

    // After Engine.Reset: the resources the game ships and its managers.
    public static void Boot()
    {
        Multiplayer = false;
        InLevel = false;
        LevelPoints.Clear();
        var prefabs = new GameObject("Game Prefabs");
        prefabs.SetActive(false);
        Props.RegisterResources();
        Resources.Register(HiddenPrefab.Path, HiddenPrefab.Build(prefabs.transform));

        var managers = new GameObject("Game Managers");
        managers.AddComponent<GameManager>();
        managers.AddComponent<GameDirector>();
        managers.AddComponent<EnemyDirector>();
        managers.AddComponent<StatsManager>();
        managers.AddComponent<LocalizationManager>();
        managers.AddComponent<AudioScare>();
        managers.AddComponent<ValuableDiscover>();
        managers.AddComponent<CameraZoom>();
        managers.AddComponent<PostProcessing>();
    }

    public static PlayerAvatar AddPlayer(string name, float x, float z)
    {
        bool local = GameDirector.instance.PlayerList.Count == 0;
        return PlayerFactory.Create(name, new Vector3(x, 0f, z), local);
    }

    // Floor y = 0 over x 0-30, z 0-10; modules A, B, C of 10 m each with their room volumes; walls 3 m
    // high round the outside and at x = 10 and 20 with a doorway at z 4-6; the extraction point in C;
    // level points; the cart and the valuables. Then the enemies.
    public static void StartLevel()
    {
        NavMesh.AddFloor(0f, 30f, 0f, 10f, 0f);
        Box("Floor", new Vector3(15f, -0.5f, 5f), new Vector3(30f, 1f, 10f), "Default", null, false);
        Wall("Wall South", 0f, 30f, 0f, 0f);
        Wall("Wall North", 0f, 30f, 10f, 10f);
        Wall("Wall West", 0f, 0f, 0f, 10f);
        Wall("Wall East", 30f, 30f, 0f, 10f);
        foreach (float x in new[] { 10f, 20f })
        {
            Wall("Wall " + x + " a", x, x, 0f, 4f);
            Wall("Wall " + x + " b", x, x, 6f, 10f);
        }

        string[] names = { "A", "B", "C" };
        for (int i = 0; i < 3; i++)
        {
            float x0 = i * 10f;
            var module = new GameObject("Module " + names[i]);
            module.transform.position = new Vector3(x0 + 5f, 0f, 5f);
            module.AddComponent<Module>();
            Box("Room Volume", new Vector3(x0 + 5f, 1.5f, 5f), new Vector3(10f, 3f, 10f), "Triggers", module.transform, true)
                .AddComponent<RoomVolume>();
            Point(module.transform, x0 + 5f, 5f);
            Point(module.transform, x0 + 2f, 2f);
            Point(module.transform, x0 + 8f, 2f);
            Point(module.transform, x0 + 2f, 8f);
            Point(module.transform, x0 + 8f, 8f);
            if (i == 2)
                Box("Extraction Point", new Vector3(28f, 1.5f, 5f), new Vector3(4f, 3f, 4f), "Triggers", module.transform, true)
                    .AddComponent<RoomVolume>().Extraction = true;
        }

        Props.CreateCart(new Vector3(3f, 0f, 8f));
        Props.CreateValuable("Vase", new Vector3(7f, 0f, 7f));
        Props.CreateValuable("Lamp", new Vector3(13f, 0f, 8f));
        Props.CreateValuable("Clock", new Vector3(15f, 0f, 2f));
        Props.CreateValuable("Statue", new Vector3(23f, 0f, 2f));
        InLevel = true;
        System.Console.WriteLine($"[game] level started: modules A, B, C, {LevelPoints.Count} level points");
        EnemyDirector.instance.LevelStart();
    }

    private static GameObject Box(string name, Vector3 centre, Vector3 size, string layer, Transform parent, bool trigger)
    {
        var go = new GameObject(name);
        go.layer = LayerMask.NameToLayer(layer);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = centre;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return go;
    }

    // A wall along a line, 0.2 m thick and 3 m high.
    private static void Wall(string name, float x0, float x1, float z0, float z1)
    {
        Box(name, new Vector3((x0 + x1) / 2f, 1.5f, (z0 + z1) / 2f),
            new Vector3(Mathf.Max(x1 - x0, 0.2f), 3f, Mathf.Max(z1 - z0, 0.2f)), "Wall", null, false);
    }

    private static void Point(Transform module, float x, float z)
    {
        var go = new GameObject("Level Point");
        go.transform.SetParent(module, false);
        go.transform.position = new Vector3(x, 0f, z);
        LevelPoints.Add(go.AddComponent<LevelPoint>());
    }

    public static string Fmt(Vector3 v)
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
    }
}
