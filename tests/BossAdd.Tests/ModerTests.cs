/*
 * Exercises the Dragon boss additions in a fresh test world. Each test first sets the Moder
 * settings it needs through Set, then spawns a Dragon in front of the player. It drives frames
 * with RunUntil or Host.Run and judges the outcome by four things: how much health the player
 * lost, how many named effect objects exist in the scene, whether the fear message is on the HUD,
 * and whether the player has the shock status effect. The Dragon helper switches off summons and
 * raises the player's maximum health, so losses can be counted in whole hits without helpers
 * interfering or the player dying.
 */
using System.Linq;
using bossadd;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    /// <summary>Moder (Dragon): air breath, ground breath, fear lightning, shockwave ring, ice shard cleanup.</summary>
    [Collection("game")]
    public class ModerTests : WorldTest
    {
        /// <summary>A Dragon 10 m in front of a sturdy player, without helper summons.</summary>
        private Character Dragon(float z = 10f)
        {
            // Both summon switches go through Set, so they return to their old values at Dispose.
            // Extra creatures could take or deal hits and spoil the exact damage counts the tests
            // make.
            Set(BossSummonConfig.All["Dragon"].Enabled, false);
            Set(BossSummonConfig.All["Dragon"].SpecialSummonEnabled, false);
            // A million maximum health keeps the player alive through the thousands of damage that
            // breath and ring tests deal on purpose.
            Player.SetMaxHealth(1000000f);
            // The Dragon is placed on the z axis, at distance z from the origin; D3 passes 70 m to
            // get a kited, far-off dragon.
            return Host.Spawn("Dragon", new Vector3(0f, 0f, z));
        }

        /// <summary>
        /// Matches names exactly, so spawned copies must be looked up with Unity's "(Clone)"
        /// suffix. FindObjectsOfType returns only active objects, so an effect that was destroyed
        /// or deactivated stops counting.
        /// </summary>
        private static int Count(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == name);

        /// <summary>
        /// The as-cast gives null when the effect is absent or is not an SE_Stats; the D3 tests
        /// treat null as "not shocked".
        /// </summary>
        private static SE_Stats Shock(Player p) => p.GetSEMan().GetStatusEffect("DragonFearShock".GetStableHashCode()) as SE_Stats;

        private static void Controls(Player p, Vector3 move, bool run = false, bool block = false, bool dodge = false)
        {
            // The block value fills both block arguments; run and dodge go to their own positions,
            // and every other input stays false, so each call replaces the previous frame's
            // controls.
            p.SetControls(move, false, false, false, false, block, block, false, false, run, false, dodge);
        }

        /// <summary>Whole hits of <paramref name="perHit"/> in what the player lost since <paramref name="before"/>.</summary>
        private int Hits(float before, float perHit) => (int)((before - Player.GetHealth()) / perHit);

        [Fact]
        public void D1_AirBreathHitsThePlayerInItsConeEveryTickWhileFlying()
        {
            // Strike and fear are off so that breath ticks are the only thing that takes health
            // away.
            Set(ModerConfig.StrikeEnabled, false);
            Set(ModerConfig.FearEnabled, false);
            Set(ModerConfig.AirBreathDamageFrost, 400f);
            Character dragon = Dragon();
            // 45 % is below the 50 % latch the next test relies on, so the breath is allowed from
            // the first flight.
            Host.HitDownTo(dragon, 45f);
            Assert.True(RunUntil(dragon.IsFlying, 25f));
            // Health is read before the first breath is seen, so the ticks that land while waiting
            // for it are counted too.
            float before = Player.GetHealth();
            Assert.True(RunUntil(() => Count("vfx_dragon_coldbreath(Clone)") > 0, 5f), "no cold breath on the first tick");
            Host.Run(3f);
            // Hits truncates, so it counts whole ticks of 410: a loss of 4250, for example, gives
            // 10.
            Assert.Equal(10, Hits(before, 410f));
            // Only one breath effect is alive after many ticks, so the ticks reuse one effect
            // instead of spawning one each.
            Assert.Equal(1, Count("vfx_dragon_coldbreath(Clone)"));
        }

        [Fact]
        public void D1_AirBreathNeedsTheHpLatchKeepsItsCooldownAndEndsOnLanding()
        {
            Set(ModerConfig.StrikeEnabled, false);
            Set(ModerConfig.FearEnabled, false);
            Set(ModerConfig.AirBreathDamageFrost, 500f);
            // With blunt at 0, each tick is worth exactly the 500 frost, and Hits divides by that
            // figure.
            Set(ModerConfig.AirBreathDamageBlunt, 0f);
            Character dragon = Dragon();

            // Full health: the flying dragon spits shards, but no breath.
            Assert.True(RunUntil(dragon.IsFlying, 25f));
            float before = Player.GetHealth();
            Assert.True(RunUntil(() => !dragon.IsFlying(), 15f));
            Assert.Equal(0, Hits(before, 500f));
            Assert.Equal(0, Count("vfx_dragon_coldbreath(Clone)"));

            // Once past 50 % the latch holds after a full heal.
            Host.HitDownTo(dragon, 45f);
            // One second of frames lets the hit take effect before the heal; the heal then shows
            // that the latch stays set once crossed.
            Host.Run(1f);
            dragon.SetHealth(dragon.GetMaxHealth());
            Assert.True(RunUntil(dragon.IsFlying, 25f));
            before = Player.GetHealth();
            Assert.True(RunUntil(() => !dragon.IsFlying(), 15f));
            // A full breath at the first shard, none at the shard 4 s later (8 s cooldown), a second one
            // after the cooldown that the landing cuts short.
            Assert.InRange(Hits(before, 500f), 11, 19);
        }

        [Fact]
        public void D2_GroundBreathReplacesVanillaDamageWithConeTicks()
        {
            Set(ModerConfig.GroundBreathDamageFrost, 300f);
            // Blunt at 0 makes each tick exactly 300, so ten ticks give the 3000 asserted below.
            Set(ModerConfig.GroundBreathDamageBlunt, 0f);
            Character dragon = Dragon();
            Assert.True(RunUntil(() => ((Humanoid)dragon).m_currentAttack?.m_attackAnimation == "attack_breath", 15f));
            float before = Player.GetHealth();
            // The start position is recorded to measure the knockback.
            Vector3 at = Player.transform.position;
            Host.Run(3.5f);
            // Ten ticks of 300 and nothing of the vanilla breath's 30 slash.
            Assert.Equal(3000f, before - Player.GetHealth(), 0.01f);
            // Pushed back by the first tick only.
            Assert.InRange(Vector3.Distance(Player.transform.position, at), 3f, 15f);
        }

        [Fact]
        public void D2_GroundBreathSwitchedOffLeavesTheVanillaBreath()
        {
            Set(ModerConfig.GroundBreathEnabled, false);
            Character dragon = Dragon();
            Assert.True(RunUntil(() => ((Humanoid)dragon).m_currentAttack?.m_attackAnimation == "attack_breath", 15f));
            float before = Player.GetHealth();
            Host.Run(3.5f);
            // This is the reference for D2: with the feature off, the loss is the vanilla breath's
            // 30 alone.
            Assert.Equal(30f, before - Player.GetHealth(), 0.01f);
        }

        [Fact]
        public void D3_TauntBelowThresholdCallsLightningThatShocksThePlayer()
        {
            Character dragon = Dragon();
            // 65 % puts the dragon below the fear threshold, which this test treats as the trigger
            // for the taunt.
            Host.HitDownTo(dragon, 65f);
            Assert.True(RunUntil(() => Host.Shown.Contains(ModerConfig.FearMessage.Value), 20f), "no fear message");
            // The message comes first, and the shock is not applied at that moment; the 0.6 s that
            // follow let the strike land.
            Assert.Null(Shock(Player));
            Host.Run(0.6f);
            SE_Stats shock = Shock(Player);
            Assert.NotNull(shock);
            Assert.Equal("Shocked", shock.m_name);
            Assert.Equal(-0.8f, shock.m_speedModifier, 0.001f);
        }

        [Fact]
        public void D3_KitedDragonForcesFearOnlyBelowThresholdAndALeavingPlayerEscapes()
        {
            // A 2 s fear delay is shorter than the 2.5 s run used below, so the strike is due
            // while the player is away.
            Set(ModerConfig.FearDelay, 2f);
            Character dragon = Dragon(70f);
            Host.Run(5f);
            // At full health, even a far-off dragon shows no fear message in 5 s.
            Assert.DoesNotContain(ModerConfig.FearMessage.Value, Host.Shown);

            Host.HitDownTo(dragon, 65f);
            Assert.True(RunUntil(() => Host.Shown.Contains(ModerConfig.FearMessage.Value), 5f), "no forced fear");
            // Running sideways for the whole delay takes the player out of the strike's reach, so
            // no shock is expected.
            Controls(Player, Vector3.right, run: true);
            Host.Run(2.5f);
            Assert.Null(Shock(Player));
        }

        [Fact]
        public void D3_BlockedLightningStillShocks()
        {
            // A 3 s delay leaves time to step aside for 0.5 s and then turn with the shield up
            // before the strike.
            Set(ModerConfig.FearDelay, 3f);
            Character dragon = Dragon(70f);
            Host.HitDownTo(dragon, 65f);
            Assert.True(RunUntil(() => Host.Shown.Contains(ModerConfig.FearMessage.Value), 5f), "no forced fear");
            float before = Player.GetHealth();
            // Step 1 m aside, then face the strike point with the shield up.
            Controls(Player, Vector3.right);
            Host.Run(0.5f);
            // A move vector scaled to 0.02 turns the player toward (-1, 0, 0.3) while barely
            // walking, and block is held.
            Controls(Player, new Vector3(-1f, 0f, 0.3f).normalized * 0.02f, block: true);
            Host.Run(3f);
            Assert.NotNull(Shock(Player));
            // 40 lightning + 20 pierce, less the fists' block power of 10.
            Assert.Equal(50f, before - Player.GetHealth(), 0.01f);
        }

        [Fact]
        public void D4_TakeOffAndLandingRingsHitThePlayerOnceEach()
        {
            Set(ModerConfig.StrikeDamageBlunt, 500f);
            // Push force is 0, yet the assertion below still expects the player to rise, so the
            // upward throw does not come from this setting.
            Set(ModerConfig.StrikePushForce, 0f);
            Character dragon = Dragon();
            Assert.True(RunUntil(dragon.IsFlying, 25f));
            float before = Player.GetHealth();
            Host.Run(0.1f);
            // One ring object exists 0.1 s after take-off.
            Assert.Equal(1, Count("ExpandingRingVFX"));
            Assert.True(RunUntil(() => Player.transform.position.y > 1f, 4f), "player not thrown up");
            // 4.5 s outlasts the ring's 4 s spread, after which it must be gone and must have hit
            // only once.
            Host.Run(4.5f);
            Assert.Equal(1, Hits(before, 500f));
            Assert.Equal(0, Count("ExpandingRingVFX"));

            Assert.True(RunUntil(() => !dragon.IsFlying(), 15f));
            // Waiting for IsOnGround as well as for the end of flight makes the landing ring fall
            // inside the measured window.
            Assert.True(RunUntil(dragon.IsOnGround, 5f));
            before = Player.GetHealth();
            Host.Run(0.1f);
            Assert.Equal(1, Count("ExpandingRingVFX"));
            Host.Run(4.5f);
            Assert.Equal(1, Hits(before, 500f));
        }

        [Fact]
        public void D4_TakeOffRingSwitchedOffAndADodgeSparesThePlayer()
        {
            Set(ModerConfig.StrikeTakeoffEnabled, false);
            Set(ModerConfig.StrikeDamageBlunt, 500f);
            Character dragon = Dragon();
            Assert.True(RunUntil(dragon.IsFlying, 25f));
            float before = Player.GetHealth();
            Host.Run(1f);
            // With take-off rings off, no ring appears in the first second of flight.
            Assert.Equal(0, Count("ExpandingRingVFX"));

            Assert.True(RunUntil(() => !dragon.IsFlying(), 15f));
            Assert.True(RunUntil(dragon.IsOnGround, 5f));
            Assert.Equal(0, Hits(before, 500f));
            Vector3 at = Player.transform.position;
            // The ring's edge reaches distance d after 4 s * sqrt(d / 50 m): roll just before it.
            float arrives = 4f * Mathf.Sqrt(Vector3.Distance(at, dragon.transform.position) / 50f);
            Host.Run(arrives - 0.3f);
            Controls(Player, Vector3.zero, dodge: true);
            Host.Run(1f);
            // A player who rolls in place stays within 1 m instead of being thrown.
            Assert.True(Vector3.Distance(Player.transform.position, at) < 1f, "dodging player thrown");
            Host.Run(3f);
            Assert.Equal(0, Hits(before, 500f));
        }

        [Fact]
        public void D5_IceShardLosesItsEikthyrSpawnAndImpactComponent()
        {
            // One short frame run before the prefab is read, so the plugin's changes to it have
            // run.
            Host.Run(0.1f);
            GameObject ice = ZNetScene.instance.GetPrefab("dragon_ice_projectile");
            // The prefab itself is checked, not a spawned copy, so every later shard inherits the
            // change.
            Assert.Null(ice.GetComponent<Projectile>().m_spawnOnHit);
            Assert.Null(ice.GetComponent<ImpactEffect>());
        }
    }
}
