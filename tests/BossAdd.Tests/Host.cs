// Test host: loads the plugin once per run the way the example does and captures its log.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BossAdd.Tests
{
    [CollectionDefinition("game")]
    public class GameCollection { }

    internal static class Host
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "bossadd-tests-" + System.Environment.ProcessId, "config");
        public static readonly List<string> Log = new List<string>();
        public static List<string> StartupLog;
        private static bool s_loaded;

        public static void EnsureLoaded()
        {
            if (s_loaded) return;
            s_loaded = true;
            Directory.CreateDirectory(ConfigDir);
            BepInEx.Paths.ConfigPath = ConfigDir;
            BepInEx.Logging.Logger.MessageLogged += (level, text) => { lock (Log) Log.Add(text); };
            new GameObject("BepInEx_Manager").AddComponent<bossadd.Plugin>();
            StartupLog = Log.ToList();
        }

        /// <summary>Loads the plugin if needed and starts a world with the local player.</summary>
        public static Player StartWorld()
        {
            EnsureLoaded();
            Log.Clear();
            return GameWorld.Start();
        }

        public static Character Spawn(string prefab, Vector3 pos)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity).GetComponent<Character>();
        }

        public static bool Logged(string part) => Log.Any(l => l.Contains(part));
    }
}
