// The host example: does BepInEx's part -- like its chainloader, it puts each plug-in of the mod's
// assembly on a kept GameObject -- then runs the game console on stdin.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

Engine.Reset();
GameWorld.Boot();
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
var plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "IxreVia.dll"));
foreach (var type in plugins.GetTypes())
{
    var info = type.GetCustomAttribute<BepInPlugin>();
    if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
    Console.WriteLine($"[Info   :BepInEx] Loading [{info.Name} {info.Version}]");
    manager.AddComponent(type);
}
// What the plug-ins patched, as BepInEx's Harmony logs it.
foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods())
    Console.WriteLine($"[Debug  :HarmonyX] {method.DeclaringType.Name}.{method.Name} patched by {string.Join(", ", HarmonyLib.Harmony.GetPatchInfo(method).Owners)}");
GameConsole.Run(Console.In);
