/*
 * Tests the local player against Eikthyr's horn launch and phase-2 lightning, and against the
 * Elder's rock burst and root loop. Helpers step the engine in 0.02 s frames, track how high the
 * player gets, keep the player dodging, or count effect clones near a point. Log lines written by
 * the plugin mark when an attack starts. Tests bring a boss down to a health percentage and then
 * check height, damage, clone counts or logged skips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using bossadd;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    /// <summary>Eikthyr's horn launch and phase-2 lightning, the Elder's rock burst and root loop (E1-E4).</summary>
    [Collection("game")]
    public class EikthyrElderTests : WorldTest
    {
        /// <summary>Runs frames and returns the highest the player's feet got.</summary>
        private float MaxHeight(float seconds, Action eachFrame = null)
        {
            // eachFrame runs before each step, so input set there is in place for that frame.
            float max = Player.transform.position.y;
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                eachFrame?.Invoke();
                EngineLoop.Step(0.02f);
                max = Mathf.Max(max, Player.transform.position.y);
            }
            return max;
        }

        /// <summary>Runs until <paramref name="boss"/> has started and finished an attack with <paramref name="anim"/>; returns the player's highest point meanwhile.</summary>
        private float DuringAttack(Character boss, string anim, Action eachFrame = null)
        {
            var h = (Humanoid)boss;
            // Gives the attack up to 10 s to start.
            Assert.True(RunUntil(() => h.m_currentAttack?.m_attackAnimation == anim, 10f), anim + " never started");
            float max = Player.transform.position.y;
            while (h.m_currentAttack != null)
            {
                eachFrame?.Invoke();
                EngineLoop.Step(0.02f);
                max = Mathf.Max(max, Player.transform.position.y);
            }
            // Another 0.3 s is checked because the player can still be rising after the attack
            // ends.
            return Mathf.Max(max, MaxHeight(0.3f));
        }

        /// <summary>The local player keeps dodging (invincible to dodgeable hits).</summary>
        private static void Dodge() => Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, true);

        /// <summary>
        /// The predicate always returns false, so RunUntil runs for the full time and dodges every
        /// frame.
        /// </summary>
        private static void Dodging(float seconds) => RunUntil(() => { Dodge(); return false; }, seconds);

        /// <summary>Live clones of <paramref name="prefab"/> within <paramref name="radius"/> of <paramref name="at"/>.</summary>
        private static int Count(string prefab, Vector3 at, float radius = 1f) => UnityEngine.Object.FindObjectsOfType<GameObject>()
            .Count(g => g.name == prefab + "(Clone)" && Vector3.Distance(g.transform.position, at) <= radius);

        /// <summary>Eikthyr 3 m from the local player, below the lightning threshold, and a second player 20 m away.</summary>
        private (Character Boss, Character Far) LightningFight()
        {
            Character boss = Host.Spawn("Eikthyr", Player.transform.position + Vector3.forward * 3f);
            // The second player, 20 m behind, stands outside the safe zone; the local player, 3 m
            // from the boss, stands inside it.
            Character far = Host.Spawn("Player", Player.transform.position + Vector3.forward * -20f);
            Host.HitDownTo(boss, 40f, Player);
            return (boss, far);
        }

        [Fact]
        public void E1_HornLaunchThrowsPlayerUp()
        {
            Character boss = Host.Spawn("Eikthyr", Player.transform.position + Vector3.forward * 3f);
            Host.HitDownTo(boss, 60f, Player);
            float health = Player.GetHealth();
            // At 60 % the horn launch throws the player more than 5 m up and hurts them.
            Assert.True(MaxHeight(2f) > 5f, "player not thrown up");
            Assert.True(Player.GetHealth() < health, "horn attack did not hit");
        }

        [Fact]
        public void E1_HornLaunchSparesAboveThresholdBlockingAndDodging()
        {
            Character boss = Host.Spawn("Eikthyr", Player.transform.position + Vector3.forward * 3f);
            // At full health the player stays below 0.5 m.
            Assert.True(DuringAttack(boss, "attack1") < 0.5f, "launched above the threshold");

            Host.HitDownTo(boss, 60f, Player);
            // Blocking is only spared while this is off; the log line confirms the block was the
            // reason.
            Set(EikthyrSummonConfig.HornLaunchAffectsBlocking, false);
            Action block = () => Player.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false, false);
            Assert.True(DuringAttack(boss, "attack1", block) < 0.5f, "blocking player launched");
            Assert.True(Host.Logged("블록/패링 중 — 발사 스킵"));

            int frame = 0;
            // The dodge starts on the 5th frame, after the attack has begun.
            Assert.True(DuringAttack(boss, "attack1", () => { if (++frame == 5) Dodge(); }) < 0.5f, "dodging player launched");
            Assert.True(Host.Logged("구르기 무적 중 — 발사 스킵"));
        }

        [Fact]
        public void E2_StompCallsLightningOnPlayersOutsideSafeZone()
        {
            var (boss, far) = LightningFight();
            Assert.True(RunUntil(() => Host.Logged("[Phase2] 번개 #1/1"), 10f), "no strike after the stomp");
            Vector3 struck = far.transform.position, near = Player.transform.position;
            EngineLoop.Step(0.02f);
            // One strike lands where the far player stood and none at the local player, costing
            // the far player 30–38 HP.
            Assert.Equal(1, Count("lightningAOE", struck));
            Assert.Equal(0, Count("lightningAOE", near));
            Assert.InRange(far.GetMaxHealth() - far.GetHealth(), 30f, 38f);
        }

        [Fact]
        public void E2_LightningCancelledByLocalDeathOrNewLocalPlayer()
        {
            var (boss, far) = LightningFight();
            Assert.True(RunUntil(() => Host.Logged("[Phase2] 번개 공격 발동"), 10f));
            // A new local player appears while the lightning is winding up, and the far player
            // takes no damage.
            GameWorld.Respawn();
            Host.Run(1.5f);
            Assert.Equal(far.GetMaxHealth(), far.GetHealth());

            // Clearing the log lets the wait below find a new start line.
            lock (Host.Log) Host.Log.Clear();
            Assert.True(RunUntil(() => Host.Logged("[Phase2] 번개 공격 발동"), 10f));
            // The local player's death also cancels the strike, so no effect spawns.
            Host.Hit(Player.m_localPlayer, 1000f, boss);
            Host.Run(1.5f);
            Assert.Equal(far.GetMaxHealth(), far.GetHealth());
            Assert.Equal(0, Count("lightningAOE", far.transform.position));
        }

        [Fact]
        public void E3_RockBurstThrowsRocksThatSplash()
        {
            Set(TheElderConfig.TreeSpawnEnabled, false);
            // With a flat arc, the player is hit by both the rock and the splash, for at least 30
            // HP.
            Set(TheElderConfig.RockThrowArcHeight, 0f);
            Character elder = Host.Spawn("gd_king", Player.transform.position + Vector3.forward * 10f);
            Host.HitDownTo(elder, 45f, Player);
            var rocks = new HashSet<int>();
            // Instance IDs are collected every frame, so each rock is counted once however long it
            // lasts.
            Action watch = () => rocks.UnionWith(UnityEngine.Object.FindObjectsOfType<Projectile>().Select(r => r.GetInstanceID()));
            Assert.True(RunUntil(() => { watch(); return Host.Logged("버스트 시작"); }, 20f), "no burst");
            float health = Player.GetHealth();
            Assert.True(RunUntil(() => { watch(); return Host.Logged("[Elder:스플래시] 착탄"); }, 2f), "no splash");
            Vector3 landed = Player.transform.position;
            Assert.True(health - Player.GetHealth() >= 30f, "rock and splash did not both hurt");
            for (int i = 0; i < 100; i++) { watch(); EngineLoop.Step(0.02f); }
            Assert.Equal(1, Count("vfx_gdking_stomp", landed, 4f));
            // The burst throws 6 rocks in total and leaves one stomp effect within 4 m of the
            // player.
            Assert.Equal(6, rocks.Count);
        }

        [Fact]
        public void E3_BurstOnlyBelowThresholdAndStopsWhenLocalPlayerDies()
        {
            Set(TheElderConfig.TreeSpawnEnabled, false);
            Character elder = Host.Spawn("gd_king", Player.transform.position + Vector3.forward * 10f);
            Character other = Host.Spawn("Player", Player.transform.position + Vector3.right * 3f);
            var rocks = new HashSet<int>();
            Func<bool> watch = () =>
            {
                Dodge();
                rocks.UnionWith(UnityEngine.Object.FindObjectsOfType<Projectile>().Select(r => r.GetInstanceID()));
                return false;
            };
            // At full health the Elder shoots, but no burst starts within the next 2 s.
            Assert.True(RunUntil(() => watch() || rocks.Count > 0, 20f), "no shot");
            RunUntil(watch, 2f);
            Assert.False(Host.Logged("버스트 시작"));

            Host.HitDownTo(elder, 45f, Player);
            Assert.True(RunUntil(() => watch() || Host.Logged("버스트 시작"), 15f), "no burst");
            int before = rocks.Count;
            RunUntil(watch, 0.15f);
            // The local player dies 0.15 s into the burst.
            Host.Hit(Player, 1000f, elder);
            RunUntil(watch, 2f);
            Assert.True(Player.IsDead() && !other.IsDead());
            // After the death only 1 or 2 more rocks come, and the other player is unharmed.
            Assert.InRange(rocks.Count - before, 1, 2);
        }

        [Fact]
        public void E4_RootsSpawnAroundPlayerAgainEachInterval()
        {
            Set(TheElderConfig.TreeSpawnInterval, 5f);
            Character elder = Host.Spawn("gd_king", Player.transform.position + Vector3.forward * 10f);
            Host.HitDownTo(elder, 75f, Player);
            Vector3 at = Player.transform.position;
            Assert.Equal(6, Host.Alive("TentaRoot"));
            // Six roots ring the player at 2 ± 0.1 m.
            Assert.All(Character.GetAllCharacters().Where(c => c.name == "TentaRoot(Clone)"),
                c => Assert.InRange(Vector3.Distance(c.transform.position, at), 1.9f, 2.1f));
            Host.Hit(elder, 10f, Player);
            // Another hit during the loop adds no roots; the next ring comes after the 5 s
            // interval.
            Assert.Equal(6, Host.Alive("TentaRoot"));
            Dodging(5.1f);
            Assert.Equal(12, Host.Alive("TentaRoot"));
        }

        [Fact]
        public void E4_RootLoopEndsOnHealAndDeathsAndRestartsOnNewDamage()
        {
            Set(TheElderConfig.TreeSpawnInterval, 5f);
            Character elder = Host.Spawn("gd_king", Player.transform.position + Vector3.forward * 10f);
            Host.HitDownTo(elder, 75f, Player);
            // Healing to full ends the loop, so no new ring comes.
            elder.Heal(elder.GetMaxHealth());
            Dodging(5.1f);
            Assert.Equal(6, Host.Alive("TentaRoot"));

            Host.HitDownTo(elder, 75f, Player);
            // New damage starts the loop again with a new ring.
            Assert.Equal(12, Host.Alive("TentaRoot"));
            Host.Hit(Player, 1000f, elder);
            Host.Run(0.1f);
            Player fresh = GameWorld.Respawn();
            fresh.transform.position += Vector3.right * 20f;
            Dodging(5.1f);
            // After the local player dies and respawns 20 m away, no new ring comes.
            Assert.Equal(12, Host.Alive("TentaRoot"));

            Host.Hit(elder, 10f, fresh);
            Assert.Equal(18, Host.Alive("TentaRoot"));
            // A hit from the new player adds a ring of 6 around them.
            Assert.Equal(6, Character.GetAllCharacters().Count(c => c.name == "TentaRoot(Clone)" && Vector3.Distance(c.transform.position, fresh.transform.position) < 2.1f));
            Host.Hit(elder, 1e6f, fresh);
            Dodging(5.1f);
            // Once the Elder is dead, no more rings come.
            Assert.Equal(18, Host.Alive("TentaRoot"));
        }
    }
}
