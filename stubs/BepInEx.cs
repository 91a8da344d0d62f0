// Stand-in for the BepInEx 6 loader's API as a plug-in sees it (attributes, paths, logging and the
// IL2CPP plug-in base class), and for the one HarmonyX member that Lib.Harmony lacks. The real
// loader, which ships HarmonyX, replaces it.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { Name = name; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string processName) { }
    }

    public static class Paths
    {
        /// <summary>The loader's plugins folder; the host sets it.</summary>
        public static string PluginPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new BepInEx.Logging.ManualLogSource(meta?.Name ?? GetType().Name);
        }

        public BepInEx.Logging.ManualLogSource Log { get; }

        public abstract void Load();

        public virtual bool Unload() { return false; }

        /// <summary>Puts a T on a new game object that is kept across scenes.</summary>
        public T AddComponent<T>() where T : Component
        {
            var go = new GameObject(typeof(T).FullName) { KeptAcrossScenes = true };
            return go.AddComponent<T>();
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXStandIn
    {
        /// <summary>HarmonyX's UnpatchSelf: removes this instance's patches only.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
