// The Queen's jobs Q1-Q9, then the rules of the four classes of issue 3 and of the jobs.
using System.Linq;
using bossadd;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    [Collection("game")]
    public class QueenTests : WorldTest
    {
        /// <summary>
        /// Runs after the base constructor for every test; each Set here is undone at Dispose like
        /// the tests' own.
        /// </summary>
        public QueenTests()
        {
            // The summons of every boss and the timed acid scatter run on their own; each test turns on what it needs.
            Set(QueenAdditionsConfig.AcidScatterEnabled, false);
            Set(QueenShadowTickConfig.Enabled, false);
            Set(QueenConfig.BroodHPEnabled, false);
        }

        /// <summary>Spawns the Queen, lets her take her items, and holds her AI so she attacks only when told.</summary>
        private Character Queen(Vector3 pos, bool still = true)
        {
            Character queen = Host.Spawn("SeekerQueen", pos);
            // With MonsterAI disabled, she acts only through Attack; passing still: false leaves
            // her AI running.
            queen.GetComponent<MonsterAI>().enabled = !still;
            // 0.1 s lets her take her items before Attack looks through her inventory.
            Host.Run(0.1f);
            return queen;
        }

        /// <summary>The attack her AI would start with the item of that animation.</summary>
        private void Attack(Character queen, string anim)
        {
            Humanoid h = (Humanoid)queen;
            // First throws if no item has that attack animation, which fails the test at once.
            h.EquipItem(h.GetInventory().GetAllItems().First(i => i.m_shared.m_attack.m_attackAnimation == anim));
            queen.GetComponent<MonsterAI>().SetTarget(Player);
            Vector3 to = Player.transform.position - queen.transform.position;
            // Both the look direction and the transform are turned, so the attack starts already
            // facing the player.
            queen.SetLookDir(to);
            queen.transform.rotation = Quaternion.LookRotation(to);
            // StartAttack returns false when the attack cannot begin, for example while another
            // attack is running.
            Assert.True(h.StartAttack(Player, false));
        }

        private void Tough(float health = 5000f)
        {
            // Current health is set along with the maximum, so exact checks such as 5000 - 2 ×
            // tick start from a known figure.
            Player.SetMaxHealth(health);
            Player.SetHealth(health);
        }

        /// <summary>
        /// Looks effects up by the stable hash of their name, as the plugin's effect names are
        /// stored.
        /// </summary>
        private static bool Has(Character c, string effect) => c.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        /// <summary>The acid pools lying in the world (the spit's puddles and the scattered ones).</summary>
        private static GameObject[] Pools() => Object.FindObjectsOfType<GameObject>()
            .Where(g => g.transform.parent == null && g.name.StartsWith("SeekerQueen_spithit(")).ToArray();

        /// <summary>
        /// Looks up a static method by name on a type in bossadd.Patches through reflection and
        /// passes null as the instance. A failure inside the method surfaces as a
        /// TargetInvocationException.
        /// </summary>
        private static object Call(string type, string method, params object[] args) =>
            AccessTools.Method(AccessTools.TypeByName("bossadd.Patches." + type), method).Invoke(null, args);

        [Fact]
        public void Q1_BroodSummonsByHpBracketAndTimer()
        {
            Set(QueenConfig.BroodHPEnabled, true);
            Set(QueenConfig.BroodHPMessage, "The brood wakes");
            Set(QueenConfig.BroodTimerEnabled, true);
            // A 600 s interval keeps timer waves beyond the first out of the test's few seconds.
            Set(QueenConfig.BroodTimerInterval, 600f);
            Character queen = Queen(new Vector3(0f, 0f, 10f));
            // The first timer wave is already alive at spawn.
            Assert.Equal(QueenConfig.BroodTimerCount.Value, Host.Alive("Seeker"));

            Host.Hit(queen, 1f, Player);
            Host.HitDownTo(queen, 75f, Player);
            Host.Run(0.5f);
            // Dropping to 75 % adds two HP waves on top of the timer wave.
            Assert.Equal(QueenConfig.BroodTimerCount.Value + 2 * QueenConfig.BroodHPCount.Value, Host.Alive("Seeker"));
            Assert.Contains("The brood wakes", Host.Shown);
        }

        [Fact]
        public void Q2_TunnelLeavesNestThatSpawnsAndTakesItsMonstersWhenItDies()
        {
            // Starting 25 m out gives the tunnel a long move; the nest must be left within 1 m of
            // this start point.
            Character queen = Queen(new Vector3(0f, 0f, 25f));
            Attack(queen, "attack_teleport");
            Host.Run(1.5f);
            Assert.True(Vector3.Distance(queen.transform.position, Player.transform.position) < 10f);
            // FindLiveNestsOf is called through Call and returns the nests tied to her ZDOID.
            var nests = (System.Collections.Generic.List<Character>)Call("QueenHiveState", "FindLiveNestsOf", queen.GetZDOID());
            Character nest = Assert.Single(nests);
            Assert.True(Vector3.Distance(nest.transform.position, new Vector3(0f, 0f, 25f)) < 1f);

            // One spawn interval plus a second gives the nest time for at least one spawn.
            Host.Run(QueenHiveConfig.NestSpawnInterval.Value + 1f);
            int hive = (int)Call("QueenHiveState", "CountLiveHiveMonsters", queen.GetZDOID());
            Assert.True(hive >= 1, "nest spawned nothing");

            // Damage above the nest's health kills it in one hit; its monsters must die within the
            // maximum delay.
            Host.Hit(nest, nest.GetHealth() + 10f, Player);
            Host.Run(QueenHiveConfig.NestDeathMaxDelay.Value + 0.5f);
            Assert.Equal(0, (int)Call("QueenHiveState", "CountLiveHiveMonsters", queen.GetZDOID()));
        }

        [Fact]
        public void Q3_UndermineBurstHurtsPlayerNearTunnel()
        {
            // The burst comes up where she dug in (QueenUndermine passes the start of the move).
            Set(QueenHiveConfig.Enabled, false);
            // 1000 health makes the burst's damage readable exactly.
            Tough(1000f);
            Character queen = Queen(new Vector3(0f, 0f, 8f));
            Attack(queen, "attack_teleport");
            // 1.05 s into the tunnel the player is untouched: the burst waits for its warning
            // time.
            Host.Run(1.05f);
            Assert.Equal(1000f, Player.GetHealth());
            Host.Run(QueenAdditionsConfig.UndermineWarnTime.Value + 0.2f);
            // The burst damage is compared to one decimal place.
            Assert.Equal(1000f - QueenAdditionsConfig.UndermineDamage.Value, Player.GetHealth(), 1);
        }

        [Fact]
        public void Q4_RoarPushesPlayerAway()
        {
            Character queen = Queen(new Vector3(0f, 0f, 5f));
            Attack(queen, "attack_call");
            Host.Run(4f);
            // From 5 m away, the roar must leave the player more than 15 m off.
            Assert.True(Vector3.Distance(Player.transform.position, queen.transform.position) > 15f,
                "player at " + Player.transform.position);
        }

        [Fact]
        public void Q5_ThornFrenzyHitsAndPiercesFootUnlessPlayerJumps()
        {
            Tough();
            Character queen = Queen(new Vector3(0f, 0f, 5f));
            Attack(queen, "attack_pierce");
            Host.Run(1.7f);
            // The loss must be more than one Damage value.
            Assert.True(Player.GetHealth() < 5000f - QueenThornFrenzyConfig.Damage.Value);
            Assert.True(Has(Player, "BossAddQueenPierceFoot"));
            // The effect slows by its multiplier, for its duration, and is in this world's ObjectDB.
            Assert.Equal(10f * QueenThornFrenzyConfig.PierceFootSlowMultiplier.Value, Player.GetSEMan().ModifySpeed(10f), 3);
            StatusEffect template = ObjectDB.instance.GetStatusEffect("BossAddQueenPierceFoot".GetStableHashCode());
            Assert.Equal(QueenThornFrenzyConfig.PierceFootDuration.Value, template.m_ttl);
            Assert.Equal("Pierced Foot", template.m_name);
            Assert.Contains(Object.FindObjectsOfType<GameObject>(), g => g.name.Contains("ThornFrenzy"));

            // Again, the player jumping as the first spikes rise: the spikes that find him in the air do nothing.
            Host.Run(4f);
            Attack(queen, "attack_pierce");
            Host.Run(1.45f);
            float before = Player.GetHealth();
            // The eighth argument is the jump; it is pressed 1.45 s into the cast, as the first
            // spikes rise.
            Player.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
            Host.Run(0.7f);
            Assert.False(Player.IsOnGround());
            Assert.Equal(before, Player.GetHealth());
            // The dodge tally is read through reflection and must count at least one dodge.
            Assert.True((int)Call("QueenThornFrenzyDodgeTally", "GetCount", queen) > 0);
        }

        [Fact]
        public void Q6_VenomBiteParalysesPlayerAndConsoleAppliesIt()
        {
            Tough();
            Character queen = Queen(new Vector3(0f, 0f, 4f));
            // 60 % health is followed by a child Light on her within 1.2 s.
            Host.HitDownTo(queen, 60f, Player);
            Host.Run(1.2f);
            Assert.NotNull(queen.GetComponentInChildren<Light>());
            Attack(queen, "attack_bite");
            Host.Run(1f);
            Assert.True(Has(Player, "BossAddVenomParalysis"));
            // Paralysis shows as an emote on the player.
            Assert.True(Player.InEmote());
            Host.Run(1f);
            Vector3 at = Player.transform.position;
            // A run backwards must move the player less than 0.1 m while paralysed.
            Player.SetControls(-Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
            Host.Run(0.5f);
            Assert.True(Vector3.Distance(at, Player.transform.position) < 0.1f);

            Host.Run(QueenVenomParalysisConfig.Duration.Value);
            Assert.False(Has(Player, "BossAddVenomParalysis"));
            // The console command applies a 2 s paralysis, which is gone after 2.2 s.
            Terminal.RunCommand("bossadd_paralysis 2 none");
            Assert.True(Has(Player, "BossAddVenomParalysis"));
            Host.Run(2.2f);
            Assert.False(Has(Player, "BossAddVenomParalysis"));
        }

        [Fact]
        public void Q7_ShadowTicksSpawnAttachDrainHealAndDieWithQueen()
        {
            Set(QueenShadowTickConfig.Enabled, true);
            // Roar knockback is off so the player stays near enough for ticks to reach and attach.
            Set(QueenAdditionsConfig.RoarKnockbackEnabled, false);
            Tough();
            // Her AI is left on here, so she acts on her own.
            Character queen = Queen(new Vector3(0f, 0f, 8f), still: false);
            Host.HitDownTo(queen, 85f, Player);
            float queenHp = queen.GetHealth();
            Host.Run(3f);
            Assert.Equal(QueenShadowTickConfig.CountPerBrood.Value, Host.Alive("SeekerQueen_ShadowTick"));
            Host.Run(3f);
            Character[] ticks = Character.GetAllCharacters().Where(c => c.name.StartsWith("SeekerQueen_ShadowTick")).ToArray();
            Assert.Contains(ticks, t => (bool)Call("QueenShadowTickAttach", "IsAttached", t));
            Assert.True(Player.GetHealth() < 5000f);
            // Her health rises above the reading taken after the hit, showing the drain heals her.
            Assert.True(queen.GetHealth() > queenHp);

            // Killing her must remove every tick within 1.5 s.
            Host.Hit(queen, queen.GetHealth() + 10f, Player);
            Host.Run(1.5f);
            Assert.Equal(0, Host.Alive("SeekerQueen_ShadowTick"));
        }

        [Fact]
        public void Q8_SlapTempoRollsWindupAndConsoleFixesIt()
        {
            Character queen = Queen(new Vector3(0f, 0f, 4f));
            // The fixed tempo is console state that Set does not restore, so finally switches it
            // off even when an assertion fails.
            try
            {
                Assert.Contains("0.5", Terminal.RunCommand("bossadd_slaptempo 0.5"));
                Attack(queen, "attack_slash");
                Host.Run(0.1f);
                // The multiplier is stored on her ZDO; the default of 1 would show if nothing was
                // written.
                Assert.Equal(0.5f, Zdo(queen).GetFloat("bossadd_queen_slaptempo_m", 1f));
                Assert.Equal(0.5f, queen.GetComponentInChildren<Animator>().speed, 2);
                // Both 0 and a word are rejected with the same reply.
                Assert.Contains("0보다 큰", Terminal.RunCommand("bossadd_slaptempo 0"));
                Assert.Contains("0보다 큰", Terminal.RunCommand("bossadd_slaptempo fast"));
                // With no argument, the command reports the current mode, here fixed at 0.5.
                Assert.Contains("고정 x0.5", Terminal.RunCommand("bossadd_slaptempo"));
            }
            finally
            {
                Terminal.RunCommand("bossadd_slaptempo off");
            }
            Assert.Contains("랜덤", Terminal.RunCommand("bossadd_slaptempo"));
            // Unfixed, each slap rolls its multiplier from SpeedSteps.
            Host.Run(5f);
            Attack(queen, "attack_slash");
            Host.Run(0.1f);
            // A default of -1 makes a missing value fail the check below.
            float rolled = Zdo(queen).GetFloat("bossadd_queen_slaptempo_m", -1f);
            // The rolled value must be one of 0.5, 1, 1.5 or 2.
            Assert.Contains(rolled, new[] { 0.5f, 1f, 1.5f, 2f });
        }

        [Fact]
        public void Q9_SpitAndScatterLayPoolsThatBurnPlayerInside()
        {
            Set(QueenAdditionsConfig.AcidScatterEnabled, true);
            Tough();
            Character queen = Queen(new Vector3(0f, 0f, 12f));
            // Pools are counted 0.5 s after spawn and must fall within the scatter's count bounds.
            Host.Run(0.5f);
            int pools = Pools().Length;
            Assert.InRange(pools, QueenAdditionsConfig.AcidScatterCountMin.Value, QueenAdditionsConfig.AcidScatterCountMax.Value);
            // Scatter is switched off again, so that later pools come from the spit.
            Set(QueenAdditionsConfig.AcidScatterEnabled, false);

            Attack(queen, "attack_spit");
            Host.Run(2f);
            // Only pools with a ZNetView are taken here.
            GameObject puddle = Pools().First(g => g.GetComponent<ZNetView>() != null);
            // The player steps into the spit's puddle.
            Player.transform.position = new Vector3(puddle.transform.position.x, 0f, puddle.transform.position.z);
            float before = Player.GetHealth();
            // Over 1.3 s, the player inside takes exactly two ticks.
            Host.Run(1.3f);
            Assert.True(Has(Player, "BossAddAcidPoolMark"));
            Assert.Equal(before - 2 * QueenAdditionsConfig.AcidPoolTickDamage.Value, Player.GetHealth());
            // With DurationOverride 0 the pool lives as long as its puddle: once that is gone, its spot hurts no more.
            Host.Run(10f);
            before = Player.GetHealth();
            Host.Run(1.3f);
            Assert.Equal(before, Player.GetHealth());
        }

        /// <summary>
        /// Places a pool prefab straight into the world, without her spit.
        /// </summary>
        private static GameObject Pool(Vector3 pos) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab("SeekerQueen_spithit"), pos, Quaternion.identity);

        [Fact]
        public void AcidPoolZones_HurtOncePerIntervalPerZoneOnlyInsideUntilExpiry()
        {
            // Threshold 50 % keeps the pools harmless until she is hit below it; the override ends
            // them 2.5 s later.
            Set(QueenAdditionsConfig.AcidPoolHPThreshold, 50f);
            Set(QueenAdditionsConfig.AcidPoolTickInterval, 1f);
            Set(QueenAdditionsConfig.AcidPoolDurationOverride, 2.5f);
            Tough();
            float tick = QueenAdditionsConfig.AcidPoolTickDamage.Value;
            Character queen = Queen(new Vector3(0f, 0f, 20f));
            // Two pools 2.5 m apart (more than the merge distance): the player between them is inside two zones.
            Pool(new Vector3(-1.25f, 0f, 0f));
            Pool(new Vector3(1.25f, 0f, 0f));
            Host.Run(0.5f);
            // While she is above the threshold, standing inside pools costs nothing.
            Assert.Equal(5000f, Player.GetHealth());

            Host.HitDownTo(queen, 40f, Player);
            Host.Run(0.1f);
            // Each of the two zones hurts once at once: two ticks.
            Assert.Equal(5000f - 2 * tick, Player.GetHealth());
            Assert.True(Has(Player, "BossAddAcidPoolMark"));

            // A third pool close to both bridges them into one zone, which hurts once an interval.
            Pool(new Vector3(0f, 0f, 0.5f));
            Host.Run(1.1f);
            // The bridged zone hurts once in 1.1 s, bringing the total to three ticks.
            Assert.Equal(5000f - 3 * tick, Player.GetHealth());

            // Outside every pool: no hurt; back inside: hurt at once.
            Player.transform.position = new Vector3(6f, 0f, 0f);
            Host.Run(0.9f);
            // At 6 m the player is outside every pool, so 0.9 s passes with no hurt.
            Assert.Equal(5000f - 3 * tick, Player.GetHealth());
            Player.transform.position = Vector3.zero;
            Host.Run(0.1f);
            // More than an interval has passed since the last hurt, so the return hurts at once.
            Assert.Equal(5000f - 4 * tick, Player.GetHealth());

            // The override's 2.5 s have run out: the pools still lie there but hurt no more, and the mark runs out.
            Host.Run(2.5f);
            Assert.Equal(5000f - 4 * tick, Player.GetHealth());
            Assert.NotEmpty(Pools());
            Assert.False(Has(Player, "BossAddAcidPoolMark"));
        }

        [Fact]
        public void AcidScatter_CountAndDistanceWithinSwappedBoundsOncePerInterval()
        {
            Set(QueenAdditionsConfig.AcidScatterEnabled, true);
            Set(QueenAdditionsConfig.AcidScatterHPThreshold, 50f);
            Set(QueenAdditionsConfig.AcidScatterInterval, 2f);
            Set(QueenAdditionsConfig.AcidScatterCountMin, 4);
            // Min is above max for both count and radius; the checks below expect 2 to 4 pools at
            // 6 m to 10 m.
            Set(QueenAdditionsConfig.AcidScatterCountMax, 2);
            Set(QueenAdditionsConfig.AcidScatterRadiusMin, 10f);
            Set(QueenAdditionsConfig.AcidScatterRadiusMax, 6f);
            // Her mouth's drool at low health plays a small puddle too; only the scattered pools are counted here.
            Set(QueenVenomParalysisConfig.Enabled, false);
            Character queen = Queen(new Vector3(0f, 0f, 10f));
            Host.Run(0.5f);
            // Above the threshold, nothing is scattered.
            Assert.Empty(Pools());

            Host.HitDownTo(queen, 40f, Player);
            Host.Run(0.1f);
            GameObject[] first = Pools();
            Assert.InRange(first.Length, 2, 4);
            foreach (GameObject pool in first)
            {
                Vector3 d = pool.transform.position - queen.transform.position;
                d.y = 0f;
                // The small margin allows for float error at the radius bounds.
                Assert.InRange(d.magnitude, 5.99f, 10.01f);
                Assert.Equal(QueenAdditionsConfig.AcidScatterSizeMultiplier.Value, pool.transform.localScale.x, 3);
            }
            Host.Run(1.5f);
            // 1.6 s after the first wave there is no second; by 2.2 s, past the 2 s interval, one
            // more wave of 2 to 4 pools has come.
            Assert.Equal(first.Length, Pools().Length);
            Host.Run(0.6f);
            Assert.InRange(Pools().Length - first.Length, 2, 4);
        }

        [Fact]
        public void ThornFrenzy_PeaksCountWhatIsAliveAtOnceAndEverythingGoes()
        {
            // Min and max are both 6, and the rain is very short, so six circles and six thorns
            // can be alive together.
            Set(QueenThornFrenzyConfig.CountMin, 6);
            Set(QueenThornFrenzyConfig.CountMax, 6);
            Set(QueenThornFrenzyConfig.RainDuration, 0.05f);
            Tough();
            Character queen = Queen(new Vector3(0f, 0f, 5f));
            Attack(queen, "attack_pierce");
            // The cast's summary log reports the most circles and thorns alive at once.
            Host.Run(4f);
            // The summary log line must report six thorns and six circles alive at once.
            Assert.True(Host.Logged("시전 중 최대 동시 가시=6개/원=6개"));
            // After 4 s, no object from the cast is left in the scene.
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("QueenThornFrenzy"));
        }
    }
}
