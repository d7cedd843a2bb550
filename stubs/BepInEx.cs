/*
 * Stand-in for the BepInEx mod loader: the plugin attributes, the plugin base class and its log
 * source, which writes one line per message to standard output.
 */
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string dependencyGuid, string minimumVersion) : Attribute
    {
        public string DependencyGUID { get; } = dependencyGuid;
        public string MinimumVersion { get; } = minimumVersion;
    }

    /// <summary>The loader adds a plugin to a game object; its log source is named after it.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Logger = new(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data) =>
            Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
    }
}
