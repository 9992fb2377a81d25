// The host's part: starts the stand-in game, loads the plugin as BepInEx does and plays one boss fight.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Game-time limit in seconds: the loop below stops here even if the boss is still alive.
    /// </summary>
    private const float TimeLimit = 600f;

    private static int Main(string[] args)
    {
        // The first argument that does not start with "--" names the boss prefab, and Eikthyr is
        // used when there is none.
        string bossName = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "Eikthyr";
        string language = Option(args, "--language");
        string command = Option(args, "--command");

        // Set before the plugin component is added, so the plugin finds its config folder under
        // the working directory.
        BepInEx.Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        if (language != null) PlayerPrefs.SetString("language", language);
        new GameObject("BepInEx_Manager").AddComponent<bossadd.Plugin>();

        Player player = GameWorld.Start();
        if (command != null) Console.WriteLine("> " + command + " : " + Terminal.RunCommand(command));
        GameObject prefab = ZNetScene.instance.GetPrefab(bossName);
        if (prefab == null)
        {
            Console.WriteLine("Unknown boss prefab: " + bossName);
            return 1;
        }
        Vector3 spawnPos = player.transform.position + Vector3.forward * 10f;
        Character boss = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity).GetComponent<Character>();
        Console.WriteLine($"Spawned {bossName} ({boss.GetHealth():0}/{boss.GetMaxHealth():0} HP) 10 m from the player.");

        // A nextHit of 0 makes the first hit land on the first pass, and a respawnAt of -1 means
        // no respawn is pending.
        float nextHit = 0f;
        float respawnAt = -1f;
        while (Time.time < TimeLimit && boss != null && !boss.IsDead())
        {
            // Read again on every pass, because a respawn puts a new body into
            // Player.m_localPlayer.
            player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // The game's respawn: a new body takes over a few seconds after death.
                if (respawnAt < 0f) respawnAt = Time.time + 5f;
                else if (Time.time >= respawnAt) { respawnAt = -1f; GameWorld.Respawn(); Console.WriteLine($"Player respawned at {Time.time:0.0} s."); }
            }
            if (Time.time >= nextHit && player != null && !player.IsDead())
            {
                nextHit = Time.time + 1f;
                HitData hit = new HitData();
                // One fortieth of max health per hit, one hit a second, so before any resistance
                // or healing a 500 HP boss takes 12.5 per hit and falls in about 40 s.
                hit.m_damage.m_slash = boss.GetMaxHealth() / 40f;
                hit.m_point = boss.transform.position;
                hit.m_dir = (boss.transform.position - player.transform.position).normalized;
                hit.SetAttacker(player);
                boss.Damage(hit);
            }
            // Each pass advances 0.02 s of game time, which is 50 passes per game second.
            EngineLoop.Step(0.02f);
        }

        Console.WriteLine($"Fight over at {Time.time:0.0} s.");
        // A few more seconds, so what follows a boss's death (its helpers leaving) plays out.
        EngineLoop.Run(10f);
        // A destroyed Unity object compares equal to null, so a boss removed after death prints as
        // removed.
        Console.WriteLine("Boss health: " + (boss != null ? boss.GetHealth().ToString("0") : "dead (removed)"));
        Console.WriteLine("Player health: " + (Player.m_localPlayer != null ? Player.m_localPlayer.GetHealth().ToString("0") : "none"));
        // Stripping "(Clone)" groups spawned copies under their prefab name, so each kind is
        // counted together.
        foreach (var group in Character.GetAllCharacters().GroupBy(c => c.name.Replace("(Clone)", "")).OrderBy(g => g.Key))
            Console.WriteLine($"  alive: {group.Key} x{group.Count()}");
        GameWorld.Leave();
        return 0;
    }

    private static string Option(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // Returns the argument after the flag, or null when the flag is absent or is the last
        // argument.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
