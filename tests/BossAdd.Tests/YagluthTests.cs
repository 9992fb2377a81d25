/*
 * Fights Yagluth (the GoblinKing prefab) in a test world to check the plugin's changes to its
 * beam, meteor storm, curse ring, forced taunt with a health floor, and four-head phase. Boss
 * places Yagluth near a player whose health pool is raised to 100000. NextBeam, NextMeteors,
 * NovaWithPlayerAt and HeadPhase advance the game until one attack or phase starts, then collect
 * what it produced. The checks read the boss's current attack, live projectiles, status effects,
 * shown messages, and the ZDO keys the plugin writes on the boss and its heads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using bossadd;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    /// <summary>Yagluth's beam, meteor storm, curse ring, forced taunt and head pattern (Y1-Y6).</summary>
    [Collection("game")]
    public class YagluthTests : WorldTest
    {
        /// <summary>
        /// Drops the height, so distances and angles are measured on the ground plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Spawned objects carry the prefab name plus "(Clone)", so a prefab name alone would match
        /// none.
        /// </summary>
        private static List<T> Live<T>(string prefab) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().Where(c => c.gameObject.name == prefab + "(Clone)").ToList();

        /// <summary>Spawns Yagluth <paramref name="distance"/> m in front of the player (facing it) and gives the player a large health pool.</summary>
        private Humanoid Boss(float distance = 10f, float percent = 100f)
        {
            // The huge pool keeps the player alive through every attack, and lets tests measure
            // health drops and snaps against it.
            Player.SetMaxHealth(100000f);
            Player.SetHealth(100000f);
            var boss = (Humanoid)Host.Spawn("GoblinKing", Player.transform.position - Vector3.forward * distance);
            // Below 100, the boss is hit down to that percentage of its health, with the player as
            // the attacker.
            if (percent < 100f) Host.HitDownTo(boss, percent, Player);
            return boss;
        }

        /// <summary>Runs the next beam attack of <paramref name="boss"/> to its end; returns it and the shots it fired.</summary>
        private static (Attack Beam, HashSet<Projectile> Shots) NextBeam(Humanoid boss, Action eachFrame = null)
        {
            // Waits up to 15 s for the boss to pick its beam attack.
            Assert.True(RunUntil(() => boss.m_currentAttack?.m_attackAnimation == "beam", 15f), "beam never started");
            Attack beam = boss.m_currentAttack;
            var shots = new HashSet<Projectile>();
            // Runs until the attack object changes, up to 6 s. Each frame adds the live beam
            // projectiles to the set, which keeps each shot once across frames.
            RunUntil(() => boss.m_currentAttack != beam, 6f, () => { eachFrame?.Invoke(); shots.UnionWith(Live<Projectile>("GoblinKing_Beam_projectile")); });
            return (beam, shots);
        }

        [Fact]
        public void Y1_BeamFiresFasterWithModDamageAndTracksPlayer()
        {
            // At 65% the boss is below the beam threshold, so the plugin's beam is used.
            Humanoid boss = Boss(10f, 65f);
            float maxAngle = 0f;
            var (beam, shots) = NextBeam(boss, () =>
            {
                // Only frames between the first burst and the twentieth are checked.
                if (boss.m_currentAttack.m_projectileBurstsFired is <= 0 or >= 20) return;
                // While it fires, the interval is 0.05 s, half of the 0.1 s the attack shows once
                // it has finished.
                Assert.Equal(0.05f, boss.m_currentAttack.m_burstInterval, 3);
                maxAngle = Mathf.Max(maxAngle, Vector3.Angle(boss.transform.forward, Flat(Player.transform.position - boss.transform.position)));
            });
            // Twenty shots: double the ten vanilla bursts, at half the interval.
            Assert.Equal(20, shots.Count);
            Assert.All(shots, p => Assert.Equal((8f, 5f, 0f), (p.m_damage.m_fire, p.m_damage.m_blunt, p.m_damage.m_slash)));
            // The largest angle between the boss's facing and the player stays between 2 and 6
            // degrees, so the boss keeps turning toward the player while it fires.
            Assert.InRange(maxAngle, 2f, 6f);
            // Afterwards the attack holds the vanilla values again, 10 bursts at 0.1 s.
            Assert.Equal((10, 0.1f), (beam.m_projectileBursts, beam.m_burstInterval));
        }

        [Fact]
        public void Y1_BeamVanillaAboveThresholdRestoredWhenStoppedFireKeptThroughBlock()
        {
            Humanoid boss = Boss(10f);
            // At full health the beam is vanilla: ten shots and no beam log line from the plugin.
            Assert.Equal(10, NextBeam(boss).Shots.Count);
            Assert.False(Host.Logged("[GoblinKing:빔]"));

            Host.HitDownTo(boss, 65f, Player);
            // A stagger at the fifth burst stops the attack early, so between 5 and 19 shots are
            // fired.
            var (beam, shots) = NextBeam(boss, () => { if (boss.m_currentAttack.m_projectileBurstsFired == 5) boss.Stagger(-Vector3.forward); });
            Assert.InRange(shots.Count, 5, 19);
            // Even after an early stop, the burst count and interval are put back.
            Assert.Equal((10, 0.1f), (beam.m_projectileBursts, beam.m_burstInterval));
            Assert.True(Host.Logged("Attack.Stop() 감지"));

            var drops = new List<float>();
            float last = float.NaN;
            Player.SetLookDir(-Vector3.forward);
            NextBeam(boss, () =>
            {
                // In Player.SetControls the sixth and seventh flags are block and blockHold, so
                // the player holds block every frame while facing the boss.
                Player.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false, false);
                // Each fall in health between frames is recorded as one hit.
                if (Player.GetHealth() < last) drops.Add(last - Player.GetHealth());
                last = Player.GetHealth();
            });
            Assert.Equal(20, drops.Count);
            // Twenty hits of 8 + 5 × 3/13 ≈ 9.15 each: the 8 fire counts in full while the 5 blunt
            // is cut to 3/13.
            Assert.All(drops, d => Assert.Equal(8f + 5f * 3f / 13f, d, 0.05f));
        }

        /// <summary>Runs until the next meteor storm falls; returns the meteors with their height drop over their first frame.</summary>
        private static List<(Vector3 Start, float Drop)> NextMeteors(float seconds = 12f)
        {
            // Waits up to 12 s for any meteor to exist.
            Assert.True(RunUntil(() => Live<Projectile>("GoblinKing_Meteor").Count > 0, seconds), "no meteors fell");
            // Start positions are taken before one 0.02 s step. Comparing after the step gives
            // each meteor's fall in that frame.
            var meteors = Live<Projectile>("GoblinKing_Meteor").Select(m => (m, m.transform.position)).ToList();
            EngineLoop.Step(0.02f);
            return meteors.Select(m => (m.position, m.position.y - m.m.transform.position.y)).ToList();
        }

        [Fact]
        public void Y2_MeteorStormDoubledAimedAtNearestLivingPlayerFallingFaster()
        {
            // At 15% the boss is below the meteor threshold.
            Humanoid boss = Boss(10f, 15f);
            Vector3 near = boss.transform.position + Vector3.right * 6f;
            var other = (Player)Host.Spawn("Player", near);
            // This player is nearer but at zero health. The storm must skip it and aim at the
            // living player 6 m away.
            Host.Spawn("Player", boss.transform.position - Vector3.right * 3f).SetHealth(0f);
            var meteors = NextMeteors();
            // Six to nine meteors, against three or four in the vanilla storm below.
            Assert.InRange(meteors.Count, 6, 9);
            Assert.All(meteors, m => Assert.InRange(Vector3.Distance(Flat(m.Start), near), 0f, 3.01f));
            // The fall in one 0.02 s frame is (40 + 4 × 9.81 × 0.02) × 0.02 ≈ 0.816 m, against (20
            // + 9.81 × 0.02) × 0.02 ≈ 0.404 m in vanilla.
            Assert.All(meteors, m => Assert.Equal((40f + 4f * 9.81f * 0.02f) * 0.02f, m.Drop, 0.01f));
            float health = Player.GetHealth();
            EngineLoop.Run(1f);
            Assert.True(other.GetHealth() < other.GetMaxHealth(), "meteors beside the player did no damage");
            // The local player, away from the aim point, loses no health.
            Assert.Equal(health, Player.GetHealth());
        }

        [Fact]
        public void Y2_MeteorsVanillaAboveThreshold()
        {
            Humanoid boss = Boss(10f);
            Host.Hit(boss, 1f, Player);
            Host.Spawn("Player", boss.transform.position + Vector3.right * 6f);
            var meteors = NextMeteors();
            Assert.InRange(meteors.Count, 3, 4);
            // Above the threshold, meteors land around the local player, who hit the boss, even
            // though the spawned player is nearer.
            Assert.All(meteors, m => Assert.InRange(Vector3.Distance(Flat(m.Start), Player.transform.position), 0f, 3.01f));
            Assert.All(meteors, m => Assert.Equal((20f + 9.81f * 0.02f) * 0.02f, m.Drop, 0.01f));
        }

        /// <summary>
        /// Status effects are looked up by the stable hash of their name.
        /// </summary>
        private static StatusEffect Effect(Character c, string name) => c.GetSEMan().GetStatusEffect(name.GetStableHashCode());

        /// <summary>
        /// Lets Yagluth (at <paramref name="percent"/>, aiming at a second player beside it) reach its nova, then
        /// places the local player <paramref name="distance"/> m away as the attack starts; returns the second player.
        /// </summary>
        private Player NovaWithPlayerAt(float distance, float percent = 75f)
        {
            Humanoid boss = Boss(10f, percent);
            var near = (Player)Host.Spawn("Player", boss.transform.position + Vector3.right * 4f);
            near.SetMaxHealth(100000f);
            near.SetHealth(100000f);
            // A hit from the second player before the wait, so the boss aims its nova at it.
            Host.Hit(boss, 1f, near);
            Assert.True(RunUntil(() => boss.m_currentAttack?.m_attackAnimation == "nova", 15f), "nova never started");
            // Both players are put back in place once the nova starts, so movement during the wait
            // cannot change the distances tested.
            near.transform.position = boss.transform.position + Vector3.right * 4f;
            Player.transform.position = boss.transform.position + Vector3.forward * distance;
            return near;
        }

        [Fact]
        public void Y3_CurseRingSnapsHealthEncumbersAndShowsItsOwnIconAndWords()
        {
            Player near = NovaWithPlayerAt(25f);
            Assert.True(RunUntil(() => Effect(Player, "YagluthCurse") != null, 3f), "curse never landed");
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name == "ExpandingRingVFX");
            // Health snaps to 30000, which is 30% of the 100000 pool.
            Assert.Equal(30000f, Player.GetHealth(), 0.01f);
            // The second player, 4 m from the boss, is inside the ring and is not cursed.
            Assert.Null(Effect(near, "YagluthCurse"));
            EngineLoop.Run(0.1f);
            StatusEffect curse = Effect(Player, "YagluthCurse");
            // The curse lasts 8 s.
            Assert.Equal(8f, curse.m_ttl);
            // The player is encumbered without the vanilla Encumbered effect, so the curse causes
            // it alone.
            Assert.True(Player.IsEncumbered());
            Assert.Null(Effect(Player, "Encumbered"));
            Assert.Equal("Enervated", Localization.instance.Localize(curse.m_name));
            Assert.Contains("Yagluth's curse drains the strength from your body", Host.Shown);
            Color icon = curse.m_icon.texture.GetPixels().Last();
            // The icon's last pixel has red 0.9 × 0x3A / 255 ≈ 0.205.
            Assert.Equal(0.9f * 0x3A / 255f, icon.r, 0.01f);
            // Once the 8 s have passed, the curse and the encumbrance are both gone.
            EngineLoop.Run(8f);
            Assert.Null(Effect(Player, "YagluthCurse"));
            Assert.False(Player.IsEncumbered());
        }

        [Fact]
        public void Y3_CurseSparesDodgingJumpingAndInsidePlayersKeepsThroughBlockNeverRaisesHealth()
        {
            Player near = NovaWithPlayerAt(20f);
            // The boss's position is worked out from the second player, who was placed 4 m to its
            // right.
            Vector3 boss = near.transform.position - Vector3.right * 4f;
            var jumper = (Player)Host.Spawn("Player", boss + Vector3.right * 20f);
            // This player stands 22 m out on the far side at 5 health, facing the boss.
            var blocker = (Player)Host.Spawn("Player", boss - Vector3.right * 22f);
            blocker.SetHealth(5f);
            blocker.SetLookDir(Vector3.right);
            Action controls = () =>
            {
                // The last flag of SetControls is dodge, so the local player rolls every frame.
                // The blocker holds block.
                Player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, true);
                blocker.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false, false);
            };
            Assert.True(RunUntil(() => Host.Logged("저주 링 발동"), 1f, controls), "no ring");
            // The jump starts once the ring is logged, so the player is in the air as the ring
            // passes.
            jumper.ForceJump(Vector3.up * 12f);
            RunUntil(() => false, 2f, controls);
            Assert.Null(Effect(Player, "YagluthCurse"));
            Assert.Null(Effect(jumper, "YagluthCurse"));
            Assert.Null(Effect(near, "YagluthCurse"));
            Assert.NotNull(Effect(blocker, "YagluthCurse"));
            // A clean block is undone, so the curse is put back on. The health snap is not applied
            // to raise health, so the blocker stays at 5.
            Assert.Equal(5f, blocker.GetHealth());
            Assert.True(Host.Logged("구르기 회피 성공") && Host.Logged("점프 회피 성공") && Host.Logged("클린 블록으로 무효화된 저주 상태이상 복원"));
        }

        /// <summary>
        /// A ZDO flag on the boss, set once the forced taunt is confirmed.
        /// </summary>
        private static bool Taunted(Character boss) => Zdo(boss).GetBool("bossadd_yagluth_forcedpattern_triggered");

        [Fact]
        public void Y4_ForcedTauntAtThresholdWithHealthFloor()
        {
            Set(YagluthConfig.ForcedPatternMessage, "Yagluth roars");
            Humanoid boss = Boss(10f);
            Host.HitDownTo(boss, 1f, Player);
            // Hitting down to 1% stops at 500, because the forced pattern holds the health floor
            // until it has run.
            Assert.Equal(500f, boss.GetHealth());
            bool taunting = false;
            // Records whether the taunt animation was ever the current attack before the flag was
            // set.
            Assert.True(RunUntil(() => Taunted(boss), 10f, () => taunting |= boss.m_currentAttack?.m_attackAnimation == "taunt"), "taunt never confirmed");
            Assert.True(taunting);
            Assert.True(RunUntil(() => Host.Shown.Contains("Yagluth roars"), 10f), "message not shown");
            Assert.All(boss.GetInventory().GetAllItems(), i => Assert.NotEqual(-31337f, i.m_shared.m_attack.m_raiseSkillAmount));
        }

        [Fact]
        public void Y4_HealthHeldAtAThirtyPercentFloorStillTauntsAndTellsTheThreshold()
        {
            Set(YagluthConfig.ForcedPatternHPThreshold, 30f);
            Set(YagluthConfig.ForcedPatternHPThresholdMessage, "Yagluth at 30%");
            Humanoid boss = Boss(10f, 1f);
            // With the threshold at 30%, health is held at 3000 instead of dropping to 1%.
            Assert.Equal(3000f, boss.GetHealth());
            Assert.True(RunUntil(() => Taunted(boss), 10f), "taunt never confirmed");
            Assert.True(RunUntil(() => Host.Shown.Contains("Yagluth at 30%"), 2f), "threshold message not shown");
        }

        [Fact]
        public void Y4_NoFloorWhenSwitchedOffAndForcedTauntIgnoresStagger()
        {
            Set(YagluthConfig.ForcedPatternEnabled, false);
            Humanoid boss = Boss(10f);
            Host.HitDownTo(boss, 3f, Player);
            // With the pattern switched off, health goes down to about 3% (299, within 1) and is
            // not held.
            Assert.Equal(299f, boss.GetHealth(), 1f);
            EngineLoop.Run(3f);
            Assert.False(Taunted(boss));

            // Once the pattern is switched on again, the boss is already under the threshold, so
            // the forced taunt starts at once.
            Set(YagluthConfig.ForcedPatternEnabled, true);
            Assert.True(RunUntil(() => boss.m_currentAttack?.m_raiseSkillAmount == -31337f, 5f), "forced taunt never started");
            Host.Hit(boss, 4000f, Player);
            // A 4000 hit during the forced taunt does not stagger the boss, and the suppression is
            // logged.
            Assert.False(boss.IsStaggering());
            Assert.True(RunUntil(() => Taunted(boss), 3f), "taunt not confirmed");
            Assert.True(Host.Logged("스태거 억제"));
        }

        private static List<Character> Heads() =>
            Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Zdo(c) != null && Zdo(c).GetBool("bossadd_yagluth_head_tag")).ToList();

        private static Color Glow(Component c)
        {
            // Reads the emission colour from the first renderer's property block, where the
            // per-object glow is set.
            var block = new MaterialPropertyBlock();
            c.GetComponentInChildren<Renderer>().GetPropertyBlock(block);
            return block.GetColor("_EmissionColor");
        }

        /// <summary>Yagluth brought down to the forced taunt; returns it once the heads are out.</summary>
        private Humanoid HeadPhase()
        {
            // Hitting the boss to 1% triggers the forced taunt, and the heads come out with it.
            Humanoid boss = Boss(10f, 1f);
            Assert.True(RunUntil(() => Taunted(boss), 10f), "taunt never confirmed");
            return boss;
        }

        [Fact]
        public void Y5_TauntSpawnsFourColouredHeadsBossInvulnerableAndHinted()
        {
            Set(YagluthConfig.HeadInvulnMessage, "Kill the right head");
            Humanoid boss = HeadPhase();
            List<Character> heads = Heads();
            Assert.Equal(4, heads.Count);
            Assert.All(heads, h => Assert.Equal(("Deathsquito(Clone)", "Gaze of Yagluth"), (h.name, h.GetHoverName())));
            Assert.All(heads, h => Assert.Equal("trophy_goblinking", h.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "YagluthHeadModel").sharedMesh.name));
            // The heads stand on a ring 20 m from the boss, within 0.2 m.
            Assert.All(heads, h => Assert.InRange(Vector3.Distance(Flat(h.transform.position), Flat(boss.transform.position)), 19.8f, 20.2f));
            Assert.All(heads, h => Assert.Equal(5000f, h.GetMaxHealth()));
            // Colour indices 0 to 3 are used once each, and each gives its head a different glow.
            Assert.Equal(new[] { 0, 1, 2, 3 }, heads.Select(h => Zdo(h).GetInt("bossadd_yagluth_head_color")).OrderBy(i => i));
            Assert.Equal(4, heads.Select(Glow).Distinct().Count());
            Character correct = heads.Single(h => Zdo(h).GetBool("bossadd_yagluth_head_correct"));
            Assert.Equal(Zdo(boss).GetInt("bossadd_yagluth_head_correctcolor"), Zdo(correct).GetInt("bossadd_yagluth_head_color"));
            // The boss glows in the correct head's colour. That colour is the hint to which head
            // to kill.
            Assert.Equal(Glow(correct), Glow(boss.GetComponentInChildren<SkinnedMeshRenderer>()));
            // The time limit is stored as an end time 300 s after the current network time.
            Assert.Equal((float)ZNet.instance.GetTimeSeconds() + 300f, Zdo(boss).GetFloat("bossadd_yagluth_head_timelimit_endat"), 0.1f);
            EngineLoop.Run(1.5f);
            // After 1.5 s, 298.5 s remain. The timer shows 04:59, so part seconds are rounded up.
            Assert.All(heads, h => Assert.Equal("04:59", h.GetComponentInChildren<TextMesh>().text));
            // Each timer turns its face toward the camera, so it reads the right way round.
            Assert.All(heads.Select(h => h.GetComponentInChildren<TextMesh>().transform),
                t => Assert.InRange(Vector3.Angle(t.forward, t.position - Camera.main.transform.position), 0f, 1f));

            float health = boss.GetHealth();
            Host.Hit(boss, 1000f, Player);
            // While the heads are out, a 1000 hit leaves the boss's health unchanged.
            Assert.Equal(health, boss.GetHealth());
            Assert.True(RunUntil(() => Host.Shown.Contains("Kill the right head"), 10f), "invulnerability message not shown");
        }

        private static Character HeadOf(Character boss, bool correct) =>
            Heads().First(h => Zdo(h).GetBool("bossadd_yagluth_head_correct") == correct);

        /// <summary>
        /// The stun lasts while the stored end time is later than the current network time.
        /// </summary>
        private static bool Stunned(Character boss) => Zdo(boss).GetFloat("bossadd_yagluth_head_stununtil") > ZNet.instance.GetTimeSeconds();

        [Fact]
        public void Y6_HeadsChaseAndShootRightKillStunsBossDeathClearsHeads()
        {
            Humanoid boss = HeadPhase();
            List<Character> heads = Heads();
            // The head farthest from the player, which must close in on the player.
            Character far = heads.OrderBy(h => Vector3.Distance(h.transform.position, Player.transform.position)).Last();
            Vector3 start = far.transform.position;
            var shots = new HashSet<Projectile>();
            // Collects only beam projectiles owned by one of the heads.
            RunUntil(() => false, 2.5f, () => shots.UnionWith(Live<Projectile>("GoblinKing_Beam_projectile").Where(p => heads.Contains(p.m_owner))));
            Assert.True(Vector3.Distance(Flat(far.transform.position), Flat(start)) > 3f, "far head did not move");
            // The head moves on the ground plane but keeps its height.
            Assert.Equal(start.y, far.transform.position.y, 0.01f);
            Assert.NotEmpty(shots);

            // 6000 is more than a head's 5000 health, so this hit kills the correct head.
            Host.Hit(HeadOf(boss, true), 6000f, Player);
            EngineLoop.Run(0.1f);
            Assert.Equal(3, Heads().Count);
            Assert.True(Stunned(boss));
            // While the stun lasts, the boss's glow turns grey.
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f), Glow(boss.GetComponentInChildren<SkinnedMeshRenderer>()));
            Assert.False(RunUntil(() => boss.InAttack(), 5f), "stunned boss attacked");
            Assert.True(RunUntil(() => Host.Shown.Contains(YagluthConfig.HeadCorrectMessage.Value), 5f), "stun message not shown");
            float health = boss.GetHealth();
            Host.Hit(boss, 100f, Player);
            // After the correct kill, damage reaches the boss again in full.
            Assert.Equal(health - 100f, boss.GetHealth());

            Host.Hit(boss, boss.GetHealth() + 1f, Player);
            EngineLoop.Run(0.1f);
            // The boss's death removes the remaining heads.
            Assert.Empty(Heads());
        }

        [Fact]
        public void Y6_WrongHeadHealsBossEnervatesPlayersAndCancelsStun()
        {
            Set(YagluthConfig.HeadWrongMessage, "Wrong head");
            Humanoid boss = HeadPhase();
            float health = boss.GetHealth();
            Host.Hit(HeadOf(boss, false), 6000f, Player);
            EngineLoop.Run(0.1f);
            // A wrong kill heals the boss by 5000.
            Assert.Equal(health + 5000f, boss.GetHealth());
            Assert.Equal(5f, Effect(Player, "YagluthHeadWrongEnervate").m_ttl);
            Assert.True(Player.IsEncumbered());
            Assert.Null(Effect(Player, "Encumbered"));
            // The wrong-kill effect is attached under the player and is removed when the 5 s
            // weakening ends.
            Assert.Contains(Player.GetComponentsInChildren<Transform>(), t => t.name == "fx_summon_skeleton(Clone)");
            Assert.Contains("Killing the wrong head has drained the strength from your body", Host.Shown);
            Assert.True(RunUntil(() => Host.Shown.Contains("Wrong head"), 5f), "wrong message not shown");

            Host.Hit(HeadOf(boss, true), 6000f, Player);
            EngineLoop.Run(0.1f);
            // After a wrong kill, killing the correct head gives no stun and shows a message of
            // its own.
            Assert.False(Stunned(boss));
            Assert.True(RunUntil(() => Host.Shown.Contains(YagluthConfig.HeadCorrectNoStunMessage.Value), 5f), "no-stun message not shown");
            EngineLoop.Run(5f);
            Assert.Null(Effect(Player, "YagluthHeadWrongEnervate"));
            Assert.DoesNotContain(Player.GetComponentsInChildren<Transform>(), t => t.name == "fx_summon_skeleton(Clone)");
        }

        [Fact]
        public void Y6_TimeoutHealsBossAndCancelsStun()
        {
            Set(YagluthConfig.HeadTimeLimit, 5f);
            Humanoid boss = HeadPhase();
            float health = boss.GetHealth();
            // 5.2 s runs past the 5 s limit: the boss is healed by 5000 and all four heads stay.
            EngineLoop.Run(5.2f);
            Assert.Equal(health + 5000f, boss.GetHealth());
            Assert.True(RunUntil(() => Host.Shown.Contains(YagluthConfig.HeadTimeoutMessage.Value), 5f), "timeout message not shown");
            Assert.Equal(4, Heads().Count);
            Host.Hit(HeadOf(boss, true), 6000f, Player);
            EngineLoop.Run(0.1f);
            Assert.False(Stunned(boss));
            Host.Hit(boss, 100f, Player);
            // 4900 is the 5000 timeout heal minus the 100 hit. The correct kill gave no stun but
            // let damage through again.
            Assert.Equal(health + 4900f, boss.GetHealth());
        }
    }
}
