// Stand-in for the BepInEx 5 plug-in loader, which cannot be had here: it loads a plug-in dll, adds
// each [BepInPlugin] class to a manager object kept across scene loads, and logs to the console.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string guid, string name, string version) { Name = name; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Location = Chainloader.loading };
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }

    public static class Chainloader
    {
        internal static string loading;
        private static GameObject manager;

        /// <summary>
        /// Loads the dll at the path and starts each plug-in class in it.
        /// </summary>
        public static void LoadPlugin(string path)
        {
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            loading = path;
            foreach (var type in Assembly.LoadFrom(path).GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))))
                manager.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info: " + SourceName + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error: " + SourceName + "] " + data); }
    }
}
