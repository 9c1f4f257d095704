// Replacement of the maker's shared library (QuateLor.SharedLib), written from what the plug-in calls:
// a plug-in base that applies and removes the Harmony patches of its own assembly, and a log.
using System;
using BepInEx;
using HarmonyLib;

namespace QuateLor.SharedLib
{
    public abstract class QuateLorPlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        /// <summary>
        /// Applies every Harmony patch of the derived plug-in's assembly under the given id.
        /// </summary>
        protected ModLog InitializePlugin(string id)
        {
            harmony = new Harmony(id);
            harmony.PatchAll(GetType().Assembly);
            return new ModLog(id);
        }

        protected void ShutdownPlugin()
        {
            harmony?.UnpatchAll(harmony.Id);
            harmony = null;
        }
    }

    /// <summary>
    /// Writes each line to standard output with its level and source.
    /// </summary>
    public sealed class ModLog
    {
        private readonly string source;

        public ModLog(string source)
        {
            this.source = source;
        }

        public void LogInfo(object message) => Write("Info", message);

        public void LogDebug(object message) => Write("Debug", message);

        public void LogWarning(object message) => Write("Warning", message);

        private void Write(string level, object message)
        {
            Console.WriteLine($"[{level,-7}:{source}] {message}");
        }
    }
}
