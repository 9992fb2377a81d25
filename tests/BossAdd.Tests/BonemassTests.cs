// Bonemass jobs M1-M4: mini prefabs, split, split rules, throw rework.
using System.Collections;
using System.Linq;
using bossadd;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    [Collection("game")]
    public class BonemassTests : WorldTest
    {
        /// <summary>
        /// Spawn and kill order runs red, orange, yellow, green, blue; M2 checks the spawn order,
        /// and M3 indexes Mini(i) by it for the kill order.
        /// </summary>
        private static readonly string[] Names = { "MiniBonemass_Red", "MiniBonemass_Orange", "MiniBonemass_Yellow", "MiniBonemass_Green", "MiniBonemass_Blue" };
        /// <summary>
        /// The name hash used to look up the ooze status effect on the player.
        /// </summary>
        private static readonly int Ooze = "MiniBonemassOoze".GetStableHashCode();

        /// <summary>Lets the shared message queue run dry (one message every 3 s) before the world goes.</summary>
        public override void Dispose()
        {
            // Runs 3.1 s at a time until the shown count stops growing, for at most 5 rounds (15.5
            // s); shown starts at -1 so at least one round runs.
            for (int shown = -1, i = 0; shown != Host.Shown.Count && i < 5; i++)
            {
                shown = Host.Shown.Count;
                Host.Run(3.1f);
            }
            base.Dispose();
        }

        /// <summary>
        /// Live minis are found by name prefix, so dead or removed ones drop out of the results.
        /// </summary>
        private static Character[] Minis() => Character.GetAllCharacters()
            .Where(c => c != null && !c.IsDead() && c.name.StartsWith("MiniBonemass_")).ToArray();

        /// <summary>
        /// Returns the first live mini of colour index; it throws if that mini is gone.
        /// </summary>
        private static Character Mini(int index) => Minis().First(c => c.name.StartsWith(Names[index]));

        /// <summary>Spawns Bonemass <paramref name="distance"/> m in front of the player and hits it below the split threshold.</summary>
        private Character SplitBoss(float distance = 10f)
        {
            Character boss = Host.Spawn("Bonemass", new Vector3(0f, 0f, distance));
            // 49 % is just below the split threshold; M2 shows that 51 % does not split.
            Host.HitDownTo(boss, 49f, Player);
            Host.Run(0.6f);
            return boss;
        }

        /// <summary>Bonemass at the given distance and health throws at the player the way its AI attacks.</summary>
        private Humanoid Throw(float distance, float healthPercent)
        {
            var boss = (Humanoid)Host.Spawn("Bonemass", new Vector3(0f, 0f, distance));
            // One frame before the hit lets the boss start up first.
            Host.Run(0.02f);
            Host.HitDownTo(boss, healthPercent, Player);
            Host.Run(1.1f);
            // The projectile weapon is equipped directly, so the throw happens now instead of when
            // the AI chooses.
            boss.EquipItem(boss.GetInventory().GetAllItems().First(i => i.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile));
            // The attack must start, or the throw tests would check nothing.
            Assert.True(boss.GetComponent<MonsterAI>().DoAttack(Player, false));
            return boss;
        }

        /// <summary>Runs frames until the HUD has shown <paramref name="text"/> (messages queue 3 s apart).</summary>
        private static bool ShownWithin(string text, float seconds)
        {
            // Checks every 0.1 s and stops as soon as the text is shown.
            for (float t = 0f; t < seconds && !Host.Shown.Contains(text); t += 0.1f) Host.Run(0.1f);
            return Host.Shown.Contains(text);
        }

        private static void Kill(Character c)
        {
            // A hit of 1,000,000 is lethal unless code stops it, which is what the tests check.
            Host.Hit(c, 1000000f, Player.m_localPlayer);
            Host.Run(0.1f);
        }

        [Fact]
        public void M1_MiniPrefabsBuiltOnSceneAwake()
        {
            var bonemass = ZNetScene.instance.GetPrefab("Bonemass").GetComponent<Humanoid>();
            GameObject weapon = ObjectDB.instance.GetItemPrefab("bonemass_attack_punch_MiniBonemass");
            Assert.NotNull(weapon);
            // The mini weapon's AI reach is 4 m × 0.35 = 1.4 m.
            Assert.Equal(4f * 0.35f, weapon.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackRange, 3);
            for (int i = 0; i < Names.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(Names[i]);
                var mini = prefab.GetComponent<Humanoid>();
                Assert.False(mini.m_boss);
                Assert.Equal(Vector3.one * 0.3f, prefab.transform.localScale);
                // Health is 5000 × 0.3 = 1500 and speed is 1.6 times Bonemass's.
                Assert.Equal(5000f * 0.3f, mini.m_health);
                Assert.Equal(bonemass.m_runSpeed * 1.6f, mini.m_runSpeed, 3);
                Assert.Equal(new[] { weapon }, mini.m_defaultItems);
                Color body = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.color;
                Color tint = new[] { new Color(1f, 0.05f, 0.05f), new Color(1f, 0.45f, 0f), new Color(1f, 1f, 0f), new Color(0f, 0.9f, 0.8f), new Color(0.05f, 0.3f, 1f) }[i];
                // Only RGB is compared, and the tint matches the mini's colour index.
                Assert.Equal((tint.r, tint.g, tint.b), (body.r, body.g, body.b));
            }
            // Building the minis left Bonemass's material white and its 3 default items unchanged.
            Assert.Equal(Color.white, bonemass.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.color);
            Assert.Equal(3, bonemass.m_defaultItems.Length);
        }

        [Fact]
        public void M2_SplitAtThresholdSpawnsFiveTiedMinis()
        {
            Character boss = Host.Spawn("Bonemass", new Vector3(0f, 0f, 10f));
            Host.HitDownTo(boss, 51f, Player);
            Host.Run(0.6f);
            Assert.Empty(Minis());

            Host.HitDownTo(boss, 49f, Player);
            Host.Run(0.6f);
            // The split spawns one mini per colour, in the order of Names.
            Assert.Equal(Names, Minis().Select(m => m.name.Replace("(Clone)", "")).ToArray());
            foreach (Character mini in Minis())
            {
                // Each mini holds its parent's ZDOID, targets the player at once, and plays its
                // animation at 1.6 speed.
                Assert.Equal(boss.GetZDOID(), Zdo(mini).GetZDOID("bossadd_bm_parent_zdoid"));
                Assert.Same(Player, mini.GetComponent<MonsterAI>().GetTargetCreature());
                Assert.Equal(1500f, mini.GetMaxHealth());
                Assert.Equal(1.6f, mini.GetComponentInChildren<Animator>().speed, 3);
            }
            Assert.True(Vector3.Distance(Mini(4).transform.position, boss.transform.position) < 6f);
        }

        [Fact]
        public void M2_LethalHitBeforeSplitIsCapped()
        {
            Character boss = Host.Spawn("Bonemass", new Vector3(0f, 0f, 10f));
            Host.Hit(boss, 1000000f, Player);
            Host.Run(0.6f);
            Assert.False(boss.IsDead());
            // A lethal hit before the split leaves 1 HP and still splits off 5 minis.
            Assert.Equal(1f, boss.GetHealth(), 3);
            Assert.Equal(5, Minis().Length);

            // Switched off, the cap goes with the split.
            Set(BonemassConfig.SplitEnabled, false);
            Character other = Host.Spawn("Bonemass", new Vector3(10f, 0f, 10f));
            // With the split off, the same lethal hit kills the boss.
            Kill(other);
            Assert.True(other.IsDead());
        }

        [Fact]
        public void M3_BossInvulnerableAndUndyingWhileMinisLive()
        {
            Character boss = SplitBoss();
            float health = boss.GetHealth();
            Host.Hit(boss, 500f, Player);
            // While minis live, a 500 hit does not change the boss's health.
            Assert.Equal(health, boss.GetHealth());

            Set(BonemassConfig.MiniInvulnerableEnabled, false);
            Kill(boss);
            // With mini invulnerability off, a lethal hit still stops at 1 HP, and the fixed
            // message shows within 7 s.
            Assert.False(boss.IsDead());
            Assert.Equal(1f, boss.GetHealth());
            Assert.True(ShownWithin("분열된 본매스를 모두 처치하라!", 7f));
        }

        [Fact]
        public void M3_KillOrderRescuesWrongMiniAndCountsDeaths()
        {
            Set(BonemassConfig.MiniSaveMessage, "saved");
            Player.SetMaxHealth(100000f);
            Player.SetHealth(100000f);
            Character boss = SplitBoss();
            float health = boss.GetHealth();

            // Orange is killed out of order.
            Kill(Mini(1));
            // Orange comes back at 750 (half of 1500), the boss gains 1000 HP, and the save
            // message shows.
            Assert.Equal(750f, Mini(1).GetHealth());
            Assert.Equal(health + 1000f, boss.GetHealth(), 1);
            Assert.True(ShownWithin("saved", 7f));

            for (int i = 0; i < 5; i++)
            {
                Kill(Mini(i));
                // Killing in order lowers the living count by 1 and raises the order index by 1:
                // after the third kill (i = 2) the values are 2 and 3.
                Assert.Equal(4 - i, Zdo(boss).GetInt("bossadd_bm_mini_living"));
                Assert.Equal(i + 1, Zdo(boss).GetInt("bossadd_bm_mini_orderidx"));
            }
            Assert.Empty(Minis());
            Kill(boss);
            // With no minis left, the boss can die.
            Assert.True(boss.IsDead());
        }

        [Fact]
        public void M3_RealBossDeathRemovesMinisAndAnyOrderWithoutKillCondition()
        {
            Set(BonemassConfig.KillConditionEnabled, false);
            Set(BonemassConfig.MiniInvulnerableEnabled, false);
            Character boss = SplitBoss();
            Character blue = Mini(4);
            // With the kill condition and mini invulnerability off, blue dies first without a
            // rescue.
            Kill(blue);
            Assert.True(blue.IsDead());

            Kill(boss);
            Assert.True(boss.IsDead());
            // The boss's real death removes the minis that are left.
            Assert.Empty(Minis());
        }

        [Fact]
        public void M3_MiniLeashAndOrphanCleanup()
        {
            Character boss = SplitBoss(40f);
            Character red = Mini(0);
            red.transform.position = boss.transform.position + new Vector3(80f, 0f, 0f);
            // The loop stops once red is within 50 m, yet it must then be within 5.5 m, so the
            // leash moves it back in one jump within 1.1 s.
            for (int i = 0; i < 55 && Vector3.Distance(red.transform.position, boss.transform.position) > 50f; i++) Host.Run(0.02f);
            Assert.True(Vector3.Distance(red.transform.position, boss.transform.position) < 5.5f);

            // A boss gone without dying leaves orphans, which are removed.
            ZNetScene.instance.Destroy(boss.gameObject);
            Host.Run(1.1f);
            Assert.Empty(Minis());
        }

        [Fact]
        public void M3_StaleSplitResetsAfterTenSeconds()
        {
            Character boss = SplitBoss(40f);
            // The minis are removed without dying, so the split is left waiting.
            foreach (Character mini in Minis()) ZNetScene.instance.Destroy(mini.gameObject);
            Host.Run(5f);
            float health = boss.GetHealth();
            Host.Hit(boss, 100f, Player);
            // 5 s later the boss still takes no damage and the split flag is still set.
            Assert.Equal(health, boss.GetHealth());
            Assert.True(Zdo(boss).GetBool("bossadd_bm_split_fired"));

            Host.Run(7f);
            // After 12 s in total the flag has been cleared, so the next hit splits again.
            Assert.False(Zdo(boss).GetBool("bossadd_bm_split_fired"));
            Host.Hit(boss, 100f, Player);
            Host.Run(0.6f);
            Assert.Equal(5, Minis().Length);
        }

        [Fact]
        public void M3_MiniNameplatesAlwaysShow()
        {
            // Turns off the hover timeout so nameplates only show on their own.
            EnemyHud.instance.m_hoverShowDuration = 0f;
            Character far = Host.Spawn("Skeleton_Swamps", new Vector3(-30f, 0f, 0f));
            SplitBoss(60f);
            Host.Run(0.2f);
            var huds = (IDictionary)AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(EnemyHud.instance);
            // A skeleton 30 m away gets no HUD entry, yet each mini more than 20 m away has an
            // active one showing its hover name.
            Assert.False(huds.Contains(far));
            foreach (Character mini in Minis())
            {
                Assert.True(Vector3.Distance(mini.transform.position, Player.transform.position) > 20f);
                var hud = (EnemyHud.HudData)huds[mini];
                Assert.True(hud.m_gui.activeSelf);
                Assert.Equal(mini.GetHoverName(), hud.m_name.text);
            }
        }

        [Fact]
        public void M3_MiniHitsLandScaledByDamageMult()
        {
            Player.SetMaxHealth(100000f);
            Player.SetHealth(100000f);
            SplitBoss(50f);
            float health = Player.GetHealth();
            for (int i = 0; i < 400 && Player.GetHealth() == health; i++) Host.Run(0.02f);
            // The hit the player takes is 60 × 0.5 = 30.
            Assert.Equal(60f * 0.5f, health - Player.GetHealth());
            // The punch landed from beyond the 0.49 m a twice-scaled reach (4 m x 0.35 x 0.35) would give.
            Assert.True(Minis().Min(m => Vector3.Distance(m.transform.position, Player.transform.position)) > 1f);
        }

        [Fact]
        public void M4_ThrowAimedWithDamageOozeAndSummon()
        {
            Throw(15f, 70f);
            Host.Run(0.8f);
            // Thrown from 15 m at 70 %, the throw costs 20 + 30 HP and applies the ooze effect
            // with its name.
            Assert.Equal(Player.GetMaxHealth() - 20f - 30f, Player.GetHealth());
            Assert.True(Player.GetSEMan().HaveStatusEffect(Ooze));
            Assert.Equal("오물투성이", Player.GetSEMan().GetStatusEffect(Ooze).m_name);
            // Three Draugr_Ranged stand within 7 m of the player.
            Assert.Equal(3, Character.GetAllCharacters().Count(c => c.name.StartsWith("Draugr_Ranged") && Vector3.Distance(c.transform.position, Player.transform.position) < 7f));
        }

        [Fact]
        public void M4_BlockKeepsOoze()
        {
            // The sixth and seventh flags put the player in a block.
            Player.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false, false);
            Throw(15f, 90f);
            Host.Run(0.8f);
            // Blocking, the player still loses 40 and keeps the ooze.
            Assert.Equal(Player.GetMaxHealth() - 40f, Player.GetHealth());
            Assert.True(Player.GetSEMan().HaveStatusEffect(Ooze));
        }

        [Fact]
        public void M4_SelfHitRightAfterLaunchIsIgnored()
        {
            Humanoid boss = Throw(15f, 90f);
            Projectile projectile = null;
            // Waits up to 60 frames (1.2 s) for the thrown projectile.
            for (int i = 0; i < 60 && projectile == null; i++)
            {
                Host.Run(0.02f);
                projectile = Object.FindObjectsOfType<Projectile>().FirstOrDefault();
            }
            float health = boss.GetHealth();
            // The projectile is made to hit its own thrower.
            projectile.OnHit(boss.GetComponent<Collider>(), boss.GetCenterPoint(), false, Vector3.up);
            Host.Run(0.5f);
            // The boss loses no health, and the player still gets the ooze.
            Assert.Equal(health, boss.GetHealth());
            Assert.True(Player.GetSEMan().HaveStatusEffect(Ooze));
        }

        [Fact]
        public void M4_ThrowSummonOnlyBelowThresholdAndAwayFromBoss()
        {
            Player.SetMaxHealth(1000f);
            Player.SetHealth(1000f);
            // At 90 %, above the threshold, no summon comes.
            Humanoid first = Throw(15f, 90f);
            Host.Run(0.8f);
            Assert.Equal(0, Host.Alive("Draugr_Ranged"));

            ZNetScene.instance.Destroy(first.gameObject);
            Player.GetSEMan().RemoveAllStatusEffects();
            // At 70 % but only 6 m away, close to the boss, no summon comes, while the ooze still
            // lands.
            Throw(6f, 70f);
            Host.Run(0.8f);
            Assert.Equal(0, Host.Alive("Draugr_Ranged"));
            Assert.True(Player.GetSEMan().HaveStatusEffect(Ooze));
        }
    }
}
