// Stand-in for BepInEx (the mod loader): the plug-in attributes, BaseUnityPlugin, PluginInfo and a chainloader
// that loads every plug-in under a plugins folder the way BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public class Logger { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // Each DLL under the folder is loaded and its plug-ins started. A folder without a DLL is an installed
        // mod of its own, named by its GUID: it is listed, and the mod's stand-in in stubs/ starts if there is one.
        public static void Start(string pluginsFolder)
        {
            var found = new List<(Type type, string location)>();
            foreach (string dll in Directory.GetFiles(pluginsFolder, "*.dll", SearchOption.AllDirectories))
            {
                foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(dll)).GetTypes())
                    if (type.GetCustomAttribute<BepInPlugin>() != null) found.Add((type, Path.GetFullPath(dll)));
            }
            foreach (string folder in Directory.GetDirectories(pluginsFolder))
            {
                if (Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).Length > 0) continue;
                string guid = Path.GetFileName(folder);
                string location = Path.Combine(Path.GetFullPath(folder), guid + ".dll");
                Type standIn = typeof(Chainloader).Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>()?.GUID == guid);
                if (standIn != null) found.Add((standIn, location));
                else PluginInfos[guid] = new PluginInfo { Location = location };
            }
            foreach (var (type, location) in found)
                PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Location = location };

            var manager = new GameObject("BepInEx_Manager");
            foreach (var (type, location) in found)
                PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID].Instance = (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}
