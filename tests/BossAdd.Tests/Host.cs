// Test host: loads the plugin once per run the way the example does, captures its log and gives each
// test a world of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BossAdd.Tests
{
    [CollectionDefinition("game")]
    public class GameCollection { }

    internal static class Host
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "bossadd-tests-" + Environment.ProcessId, "config");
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

        public static Character Spawn(string prefab, Vector3 pos)
        {
            return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity).GetComponent<Character>();
        }

        /// <summary>Runs the stand-in's frame loop for <paramref name="seconds"/> of game time.</summary>
        public static void Run(float seconds) => EngineLoop.Run(seconds);

        /// <summary>Hits <paramref name="target"/> the way the example's player does.</summary>
        public static void Hit(Character target, float slash, Character attacker = null)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_point = target.transform.position;
            hit.m_dir = Vector3.forward;
            if (attacker != null) hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        /// <summary>Hits <paramref name="target"/> until its health is at or below <paramref name="percent"/> of its maximum.</summary>
        public static void HitDownTo(Character target, float percent, Character attacker = null)
        {
            float goal = target.GetMaxHealth() * percent / 100f;
            float damage = target.GetHealth() - goal + 1f;
            Hit(target, damage, attacker);
        }

        public static bool Logged(string part) { lock (Log) return Log.Any(l => l.Contains(part)); }

        public static int CountLogged(string part) { lock (Log) return Log.Count(l => l.Contains(part)); }

        public static List<string> Shown => MessageHud.instance.m_shown;

        public static int Alive(string prefab) => Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && c.name.Replace("(Clone)", "") == prefab);
    }

    /// <summary>
    /// A test of a job in a world of its own: the constructor starts the world with the local player, Dispose
    /// leaves it (ZNetScene.OnDestroy) and puts back every setting the test changed through Set.
    /// </summary>
    public abstract class WorldTest : IDisposable
    {
        private readonly List<Action> _restore = new List<Action>();
        protected readonly Player Player;

        protected WorldTest()
        {
            Host.EnsureLoaded();
            lock (Host.Log) Host.Log.Clear();
            Player = GameWorld.Start();
        }

        /// <summary>Runs frames until <paramref name="done"/> holds or <paramref name="seconds"/> pass; returns whether it held.</summary>
        protected static bool RunUntil(Func<bool> done, float seconds, Action eachFrame = null)
        {
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                if (done()) return true;
                eachFrame?.Invoke();
                EngineLoop.Step(0.02f);
            }
            return done();
        }

        protected static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>Sets a setting for this test only.</summary>
        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            _restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        public virtual void Dispose()
        {
            GameWorld.Leave();
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
        }
    }
}
