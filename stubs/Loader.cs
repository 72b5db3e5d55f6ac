// Stand-in for BepInEx (plugin attributes, BaseUnityPlugin, an in-memory ConfigFile and a console
// log), for the parts of Jötunn and Splatform that the mod names, and for the UnpatchSelf that the
// loader's Harmony has and Lib.Harmony 2.4.3 does not.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here; BepInEx's attribute keeps both as properties, and
        /// only Name is kept in this stub.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored here; BepInEx uses it to order plugin loading and to skip a plugin
        /// whose dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// A plain property here; BepInEx's entry clamps a value it is given to its acceptable
        /// values and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    // Kept in memory; binding a key again returns the entry already bound.
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!entries.TryGetValue((section, key), out object entry))
            {
                entry = new ConfigEntry<T>(defaultValue);
                entries[(section, key)] = entry;
            }

            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { ClientMustHaveMod = 1 }

    public enum VersionStrictness { Minor = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

// The mod imports these namespaces and uses nothing in them; a namespace exists only with a type.
namespace Jotunn.Extensions
{
    internal static class Marker
    {
    }
}

namespace Jotunn.Managers
{
    internal static class Marker
    {
    }
}

namespace Jotunn.Entities
{
    internal static class Marker
    {
    }
}

namespace Splatform
{
    internal static class Marker
    {
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch that this Harmony id made.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
