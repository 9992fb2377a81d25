/*
 * Tests for the Eikthyr, Elder and Moder features, driven through a host that spawns prefabs,
 * applies hits, advances time and records HUD messages. Each test sets config entries with Set,
 * spawns a boss, brings its health down to a percentage and then checks the boss's ZDO flags, the
 * characters it owns, the HUD text or its renderers. Bosses from the Boss helper stand 100 m away,
 * so the tests decide when they take damage. Most tests turn off the summon config they are not
 * about, so that summons cannot add to the counts, messages or visuals being checked.
 */
using System.Linq;
using bossadd;
using bossadd.Patches;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    /// <summary>Jobs B1-B4: messages, stat multipliers, helper summons and ability visuals of every boss.</summary>
    [Collection("game")]
    public class AllBossesTests : WorldTest
    {
        /// <summary>
        /// Counts every exact match, so the same message shown twice counts as 2.
        /// </summary>
        private static int ShownCount(string text) => Host.Shown.Count(m => m == text);

        /// <summary>A boss 100 m from the player: out of its view, so it does not fight unless hit by the player.</summary>
        private static Character Boss(string prefab) => Host.Spawn(prefab, new Vector3(0f, 0f, 100f));

        /// <summary>
        /// Only live clones whose summon-owner field holds this boss's ZDOID are counted, so
        /// summons from a second boss in the same test are not counted.
        /// </summary>
        private static int Owned(Character boss, string prefab) => Character.GetAllCharacters().Count(c =>
            c != null && !c.IsDead() && c.name.Replace("(Clone)", "") == prefab
            && Zdo(c).GetZDOID("bossadd_common_summon_owner") == boss.GetZDOID());

        [Fact]
        public void B1_ThresholdAndPhaseMessagesShowOnTheHud()
        {
            // Summons are off so the HUD only gets the two messages under test.
            Set(EikthyrSummonConfig.Enabled, false);
            Set(EikthyrSummonConfig.HornLaunchHPThresholdMessage, "Horns glow");
            Set(EikthyrSummonConfig.PhaseMessage, "Phase two");
            Set(EikthyrSummonConfig.PhaseMessageHP, 50f);
            Character boss = Boss("Eikthyr");
            Host.HitDownTo(boss, 45f);
            Host.Run(1f);
            Assert.True(Zdo(boss).GetBool("bossadd_hpmsg_eikthyr_hornlaunch"));
            // Both thresholds are crossed by the same hit, yet 1 s later only one of them has been
            // shown; the second shows after 3 more seconds, so the HUD shows queued messages one
            // after another.
            Assert.Equal(1, ShownCount("Phase two") + ShownCount("Horns glow"));
            Host.Run(3f);
            Assert.Equal(1, ShownCount("Phase two"));
            Assert.Equal(1, ShownCount("Horns glow"));
        }

        /// <summary>
        /// At 45 % the phase message (set at 50 %) and the horn-launch threshold message both fire,
        /// and then the boss is healed to full and hit down again.
        /// </summary>
        [Fact]
        public void B1_PhaseMessageRearmsOnHealButThresholdMessageIsLatched()
        {
            Set(EikthyrSummonConfig.Enabled, false);
            Set(EikthyrSummonConfig.HornLaunchHPThresholdMessage, "Horns glow");
            Set(EikthyrSummonConfig.Phase2HPThresholdMessage, "");
            Set(EikthyrSummonConfig.PhaseMessage, "Phase two");
            Set(EikthyrSummonConfig.PhaseMessageHP, 50f);
            Character boss = Boss("Eikthyr");
            Host.HitDownTo(boss, 45f);
            Host.Run(4f);
            boss.Heal(boss.GetMaxHealth());
            Host.Run(1f);
            Host.HitDownTo(boss, 45f);
            Host.Run(4f);
            // Phase two shows again after the heal and the horn message does not: 2 + 1.
            Assert.Equal(2, ShownCount("Phase two"));
            Assert.Equal(1, ShownCount("Horns glow"));
            // An empty message still latches the threshold but shows nothing.
            Assert.True(Zdo(boss).GetBool("bossadd_hpmsg_eikthyr_phase2"));
            // 3 in total is 2 phase messages plus 1 horn message, so the empty phase-2 message put
            // nothing on the HUD.
            Assert.Equal(3, Host.Shown.Count);
        }

        [Fact]
        public void B2_StatMultipliersScaleHealthSpeedAndAttacks()
        {
            BossStatEntry stat = BossStatConfig.All["Eikthyr"];
            Set(stat.HealthMultiplier, 2f);
            Set(stat.MoveSpeedMultiplier, 1.5f);
            Set(stat.AttackSpeedMultiplier, 2f);
            Set(EikthyrSummonConfig.Enabled, false);
            GameObject prefab = ZNetScene.instance.GetPrefab("Eikthyr");
            Humanoid boss = (Humanoid)Host.Spawn("Eikthyr", new Vector3(0f, 0f, 8f));
            // With a multiplier of 2 the test expects 1000 for both current and maximum health
            // right at spawn, and SetLevel(1) below must keep it at 1000.
            Assert.Equal(1000f, boss.GetMaxHealth());
            Assert.Equal(1000f, boss.GetHealth());
            Assert.Equal(prefab.GetComponent<Character>().m_runSpeed * 1.5f, boss.m_runSpeed, 3);
            // The prefab still holds the base values: the boss at 8 m gets its speed scaled by 1.5
            // and its attack interval halved, while the prefab is left unscaled.
            Assert.Equal(prefab.GetComponent<MonsterAI>().m_minAttackInterval / 2f, boss.GetComponent<MonsterAI>().m_minAttackInterval, 3);
            boss.SetLevel(1);
            Assert.Equal(1000f, boss.GetMaxHealth());

            Animator animator = boss.GetComponentInChildren<Animator>();
            Host.Run(0.1f);
            // The attack speed multiplier does not act on the animator outside an attack, so the
            // animator is still at 1.
            Assert.Equal(1f, animator.speed);
            foreach (ItemDrop.ItemData item in boss.GetInventory().GetAllItems())
            {
                // The base interval comes from the item's drop prefab, so every carried weapon is
                // expected to have half of it.
                float baseInterval = item.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackInterval;
                Assert.Equal(baseInterval / 2f, item.m_shared.m_aiAttackInterval, 3);
            }
            // Waits up to 250 × 0.02 s = 5 s for an attack to begin, then two more frames so the
            // animator change has been applied.
            for (int i = 0; i < 250 && !boss.InAttack(); i++) Host.Run(0.02f);
            Host.Run(0.04f);
            Assert.True(boss.InAttack());
            Assert.Equal(2f, animator.speed);
        }

        [Fact]
        public void B3_EikthyrSummonsByHealthStepsUpToTheCapAndTheyGoWithTheBoss()
        {
            Set(EikthyrSummonConfig.TriggerMode, SummonTriggerMode.Health);
            Set(EikthyrSummonConfig.SpawnDelay, 0.5f);
            Set(EikthyrSummonConfig.MaxTotalSummons, 6);
            Character boss = Boss("Eikthyr");
            Host.Run(3.2f);
            Host.HitDownTo(boss, 85f);
            Host.Run(0.1f);
            // The spawn effect is there 0.1 s after the hit, while the 0.5 s spawn delay is still
            // running; the 1.4 s run after it lets the summons arrive.
            Assert.Contains(Object.FindObjectsOfType<GameObject>(), g => g.name == "fx_summon_skeleton_spawn(Clone)");
            Host.Run(1.4f);
            Assert.Equal(4, Owned(boss, "Neck"));
            // 4 alive + 2 of step 7 (the cap of 6); step 6 comes while those 2 are still pending and is skipped.
            Host.HitDownTo(boss, 75f);
            Host.Run(0.2f);
            Host.HitDownTo(boss, 65f);
            Host.Run(1.5f);
            Assert.Equal(6, Owned(boss, "Neck"));
            // Step 6 is in the fired list even though it spawned nothing, so a step skipped at the
            // cap does not fire again later.
            Assert.Equal("8,7,6", Zdo(boss).GetString("bossadd_eik_steps"));
            Character neck = Character.GetAllCharacters().First(c => c.name.StartsWith("Neck"));
            Assert.Equal(2, Zdo(neck).GetInt("level"));
            // Summons are level 2, within 8.5 m of the boss, and drop nothing.
            Assert.True((neck.transform.position - boss.transform.position).magnitude <= 8.5f);
            Assert.Empty(neck.GetComponent<CharacterDrop>().m_drops);
            // The special summon at 40 % ignores the cap; the step below it does not.
            Host.HitDownTo(boss, 35f);
            Host.Run(1.5f);
            // The Neck count stays at the cap of 6, while the 40 % special summon adds 3 Boars.
            Assert.Equal(6, Owned(boss, "Neck"));
            Assert.Equal(3, Owned(boss, "Boar"));

            Host.Hit(boss, 1e6f);
            // After the boss dies, all of its summons are gone within 7 s.
            Host.Run(7f);
            Assert.Equal(0, Host.Alive("Neck") + Host.Alive("Boar"));
        }

        [Fact]
        public void B3_OtherBossesSummonByHealthAndSpecialThreshold()
        {
            BossConfig cfg = BossSummonConfig.All["gd_king"];
            Set(cfg.SpawnDelay, 0.5f);
            Character boss = Boss("gd_king");
            // Hitting the boss to 70 % gives 2 elites; hitting it to 45 % gives 2 more elites and
            // the Troll special summon.
            Host.HitDownTo(boss, 70f);
            Host.Run(1f);
            Assert.Equal(2, Owned(boss, "Greydwarf_Elite"));
            Host.HitDownTo(boss, 45f);
            Host.Run(1f);
            Assert.Equal(4, Owned(boss, "Greydwarf_Elite"));
            Assert.Equal(1, Owned(boss, "Troll"));
            Assert.True(Zdo(boss).GetBool("bossadd_bsm_special"));
            // Steps and the special summon fired once stay fired after a heal.
            boss.Heal(boss.GetMaxHealth());
            // After the heal, hitting down to 45 % again recrosses the same thresholds and must
            // not add any summons.
            Host.HitDownTo(boss, 45f);
            Host.Run(1f);
            Assert.Equal(4, Owned(boss, "Greydwarf_Elite"));
            Assert.Equal(1, Owned(boss, "Troll"));

            Host.Hit(boss, 1e6f);
            Host.Run(7f);
            Assert.Equal(0, Host.Alive("Greydwarf_Elite") + Host.Alive("Troll"));
        }

        [Fact]
        public void B3_TimerSummonsAndSummonsCancelledWhenTheBossDiesFirst()
        {
            BossConfig cfg = BossSummonConfig.All["Dragon"];
            Set(cfg.TriggerMode, SummonTriggerMode.Timer);
            Set(cfg.TimerInterval, 2f);
            Set(cfg.SpawnDelay, 0.5f);
            Set(EikthyrSummonConfig.TriggerMode, SummonTriggerMode.Timer);
            Set(EikthyrSummonConfig.TimerInterval, 4f);
            Set(EikthyrSummonConfig.SpawnDelay, 3f);
            Set(EikthyrSummonConfig.MaxTotalSummons, 4);
            Character moder = Boss("Dragon");
            Character eikthyr = Host.Spawn("Eikthyr", new Vector3(0f, 0f, -100f));
            Host.Run(3f);
            // Moder's timer has a 2 s interval and a 0.5 s delay, and 3 s after spawning it owns 4
            // Hatchlings.
            Assert.Equal(4, Owned(moder, "Hatchling"));
            // Eikthyr's first timer summon (after the 3 s grace and one interval) is still pending when it dies.
            Host.Run(5f);
            Host.Hit(eikthyr, 1e6f);
            Host.Run(3f);
            Assert.Equal(0, Host.Alive("Neck"));
            // The cancelled spawns no longer count toward the cap of the next Eikthyr.
            Character next = Host.Spawn("Eikthyr", new Vector3(0f, 0f, -100f));
            // Within 11 s the new boss reaches 7 s and then adds the 3 s delay, so its 4 Necks
            // arrive at 10 s; with a cap of 4 they only fit because the cancelled ones are not
            // counted.
            Host.Run(11f);
            Assert.Equal(4, Owned(next, "Neck"));
        }

        [Fact]
        public void B4_EikthyrHornGlowAndBodyLightningAtTheirThresholds()
        {
            Set(EikthyrSummonConfig.Enabled, false);
            Character boss = Boss("Eikthyr");
            SkinnedMeshRenderer deer = boss.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "Deer");
            Material shared = deer.sharedMaterial;
            Host.HitDownTo(boss, 65f);
            Host.Run(1f);
            Material glow = deer.sharedMaterial;
            // At 65 % the Deer renderer gets a new material with emission turned on, while the
            // shared material keeps black emission and is left unchanged.
            Assert.NotSame(shared, glow);
            Assert.True(glow.IsKeywordEnabled("_EMISSION"));
            Assert.True(glow.GetColor("_EmissionColor").r > 0f);
            Assert.Equal(new Color(0f, 0f, 0f, 1f), shared.GetColor("_EmissionColor"));
            var mask = (Texture2D)glow.GetTexture("_EmissionMap");
            // One texel of the emission mask is lit and the other is dark, so the glow covers only
            // part of the body.
            Assert.Equal(1f, mask.GetPixel(154, 90).r);
            Assert.Equal(0f, mask.GetPixel(26, 26).r);
            Assert.True(Zdo(boss).GetBool("bossadd_transformvfx_eikthyr_transform_horn"));
            // Body sparks are not there at the horn threshold; they appear only after the 45 %
            // hit.
            Assert.DoesNotContain(boss.GetComponentsInChildren<ParticleSystem>(true), p => p.name == "BossAdd_BodySparcsClone");

            Host.HitDownTo(boss, 45f);
            Host.Run(1f);
            Assert.Contains(boss.GetComponentsInChildren<ParticleSystem>(true), p => p.name == "BossAdd_BodySparcsClone");
        }

        [Fact]
        public void B4_ElderTintAndModerFurAndHornGlowAtTheirThresholds()
        {
            Set(BossSummonConfig.All["gd_king"].Enabled, false);
            Set(BossSummonConfig.All["Dragon"].Enabled, false);
            Character elder = Boss("gd_king");
            Character moder = Host.Spawn("Dragon", new Vector3(0f, 0f, -100f));
            // The Elder is tinted through a MaterialPropertyBlock, so its shared material stays
            // white; Moder's fur texture is swapped for a recoloured copy.
            Renderer bark = elder.GetComponentsInChildren<Renderer>().First(r => r.name == "gd_king");
            Renderer fur = moder.GetComponentsInChildren<Renderer>().First(r => r.name == "DragonQueen");
            Material furShared = fur.sharedMaterial;
            Host.HitDownTo(elder, 75f);
            Host.HitDownTo(moder, 45f);
            Host.Run(1f);

            var block = new MaterialPropertyBlock();
            bark.GetPropertyBlock(block);
            Assert.True(ColorUtility.TryParseHtmlString(TheElderConfig.TreeSpawnBarkColor.Value, out Color barkColor));
            Assert.Equal(barkColor, block.GetColor("_Color"));
            Assert.Equal(Color.white, bark.sharedMaterial.GetColor("_Color"));
            Assert.True(Zdo(elder).GetBool("bossadd_transformvfx_elder_transform_tree"));
            // At 75 % only the tree-stage flag is set; the rock-stage flag waits for a lower
            // threshold.
            Assert.False(Zdo(elder).GetBool("bossadd_transformvfx_elder_transform_rock"));
            // The stripe glow at the rock-throw threshold joins the bark tint on the same renderer.
            Host.HitDownTo(elder, 45f);
            Host.Run(1f);
            bark.GetPropertyBlock(block);
            Assert.Equal(barkColor, block.GetColor("_Color"));
            // An emission red above 1 is an HDR value, and it sits in the same property block as
            // the bark tint.
            Assert.True(block.GetColor("_EmissionColor").r > 1f);

            var recoloured = (Texture2D)fur.sharedMaterial.GetTexture("_MainTex");
            var original = (Texture2D)furShared.GetTexture("_MainTex");
            Assert.NotSame(original, recoloured);
            Color bright = recoloured.GetPixel(7, 0);
            Assert.True(bright.b > bright.r, "bright fur takes the blue fur colour");
            // Pixel (7,0) becomes bluer than it is red, while pixel (0,0) is the same as in the
            // original, so only part of the texture is recoloured.
            Assert.Equal(original.GetPixel(0, 0), recoloured.GetPixel(0, 0));
            Assert.Contains(moder.GetComponentsInChildren<ParticleSystem>(true), p => p.name == "BossAdd_HornSparcsClone");
        }
    }
}
