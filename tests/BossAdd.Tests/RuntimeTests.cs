/*
 * Runs the plugin's runtime in a live test world and checks four things: a failing per-tick
 * handler, the summon block around player death and respawn, the audits logged on world load, and
 * effects broadcast over the routed RPC. Each test drives time through Host.Run or
 * EngineLoop.Step. It then checks Host.Log, Plugin.SummonBlocked and the active objects in the
 * scene. Reload leaves the world and enters a new one, so tests can check state that a world load
 * resets. The test that patches the game removes its patch in finally, so later tests in the
 * shared "game" collection run unpatched.
 */
using System;
using System.Linq;
using bossadd;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    /// <summary>Plugin runtime: tick dispatcher, summon block, world-load audits, network VFX (C7-C10).</summary>
    [Collection("game")]
    public class RuntimeTests : WorldTest
    {
        /// <summary>
        /// Start of the log line written when a tick handler throws. C7 counts it to show that one
        /// failing handler is logged once per world, not on every tick.
        /// </summary>
        private const string TickError = "[BossAdd:Tick오류] 'TheElderRockThrowHandler'";

        /// <summary>
        /// Used as a Harmony prefix. Because it throws before the patched Tick body runs, the
        /// exception reaches whatever calls Tick.
        /// </summary>
        private static void Throw() => throw new InvalidOperationException("test fault");

        /// <summary>Leaves the world, spends a frame in the main menu and loads a new one.</summary>
        private static Player Reload()
        {
            GameWorld.Leave();
            // One frame in the main menu between leaving and starting lets the old world finish
            // closing before the new one begins.
            EngineLoop.Step(0.02f);
            return GameWorld.Start();
        }

        /// <summary>
        /// Matches exact names, so spawned copies must be looked up by their "(Clone)" name.
        /// FindObjectsOfType returns only active objects, so destroyed effects drop out.
        /// </summary>
        private static GameObject[] Active(string name) =>
            UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name).ToArray();

        [Fact]
        public void C7_ThrowingTickHandlerLoggedOnceOthersRunOn()
        {
            // A test-only Harmony id, so UnpatchAll in finally removes this patch and nothing
            // else.
            var harmony = new Harmony("bossadd.tests.runtime");
            harmony.Patch(AccessTools.Method("bossadd.Patches.TheElderRockThrowHandler:Tick"), prefix: new HarmonyMethod(typeof(RuntimeTests), nameof(Throw)));
            try
            {
                Player player = Reload();
                // Cleared after the reload, so the counts below cover only this world's ticks.
                lock (Host.Log) Host.Log.Clear();
                Character boss = Host.Spawn("Eikthyr", player.transform.position + Vector3.forward * 10f);
                Host.Run(3.2f);
                // Bringing Eikthyr to 65% crosses a summon health step, which gives the handler
                // that runs before the failing one something to log.
                Host.HitDownTo(boss, 65f, player);
                Host.Run(1f);
                // Exactly one error line after more than four seconds of ticks: the failing
                // handler is named once, not on every frame.
                Assert.Equal(1, Host.CountLogged(TickError));
                // The handler before it (Eikthyr's summons) and the ones after it (threshold visuals, respawn check) still ran.
                Assert.True(Host.Logged("[EikthyrSummon] 체력 단계 트리거"));
                Assert.NotEmpty(Active("lightningAOE(Clone)"));
                // An overkill hit kills the player. SummonBlocked turning true shows that the
                // respawn check after the failing handler still runs.
                Host.Hit(player, 100000f);
                Host.Run(0.1f);
                Assert.True(Plugin.SummonBlocked);

                // Entering a world again forgets the logged names.
                player = Reload();
                lock (Host.Log) Host.Log.Clear();
                Host.Run(3.5f);
                // After the reload the same error is logged once more, which shows that entering a
                // world clears the remembered handler names.
                Assert.Equal(1, Host.CountLogged(TickError));
                // The new world's player is alive, so the block left from the death in the
                // previous world is gone.
                Assert.False(Plugin.SummonBlocked);
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
        }

        [Fact]
        public void C8_SummonBlockedWhileDeadUntilThreeSecondsAfterRespawn()
        {
            Character boss = Host.Spawn("Eikthyr", Player.transform.position + Vector3.forward * 40f);
            Host.Run(3.2f);
            // The overkill hit kills the player. The 0.1 s run gives the plugin ticks to see the
            // death and start the block.
            Host.Hit(Player, 100000f);
            Host.Run(0.1f);
            Assert.True(Player.IsDead());
            Assert.True(Plugin.SummonBlocked);
            Assert.True(Host.Logged("[EikthyrSummon] 플레이어 사망 → 소환 차단 시작"));

            // The boss is at 65% while the player is dead. The health-step trigger must not fire,
            // because summons are blocked.
            Host.HitDownTo(boss, 65f);
            Host.Run(2f);
            Assert.False(Host.Logged("체력 단계 트리거"));

            // Dying again inside the grace keeps the block while dead; the next respawn starts a new grace.
            Player respawned = GameWorld.Respawn();
            Host.Run(1f);
            Host.Hit(respawned, 100000f);
            Host.Run(2.5f);
            Assert.True(respawned.IsDead());
            Assert.True(Plugin.SummonBlocked);
            Assert.False(Host.Logged("[EikthyrSummon] 소환 차단 해제"));

            // Second respawn. At 2.5 s the grace has not run out. By 3.1 s it has, and the
            // health-step trigger held back since the boss reached 65% fires then.
            respawned = GameWorld.Respawn();
            Host.Run(2.5f);
            Assert.False(respawned.IsDead());
            Assert.True(Plugin.SummonBlocked);
            Assert.False(Host.Logged("체력 단계 트리거"));
            Host.Run(0.6f);
            Assert.False(Plugin.SummonBlocked);
            Assert.True(Host.Logged("[EikthyrSummon] 소환 차단 해제"));
            Assert.True(Host.Logged("[EikthyrSummon] 체력 단계 트리거"));
        }

        [Fact]
        public void C9_WorldLoadAuditsReportMissingPrefabsAndPatches()
        {
            // Checks the audit from the world load before the test: every prefab name it checked
            // was found.
            Assert.Matches(@"\[BossVFX:확인\] 검사 대상 설정 \d+개.* 이름 \d+개 중 0개 없음", string.Join("\n", Host.Log));
            Patches rpcDamage = Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "RPC_Damage"));
            // The expected count is the number of Harmony prefixes plus postfixes on RPC_Damage
            // right now, so the logged figure must match what Harmony actually applied.
            Assert.True(Host.Logged($"[데미지파이프라인:확인] Character.RPC_Damage — 패치 {rpcDamage.Prefixes.Count + rpcDamage.Postfixes.Count}건."));
            Assert.True(Host.Logged("[데미지파이프라인:확인] Humanoid.BlockAttack(플레이어 실제 override) — 패치"));

            // Names a world does not know are reported on the next world load, table entries one by one.
            Set(EikthyrSummonConfig.SummonPrefab, "NoSuchHelper");
            // A table with one known name, one unknown name and empty entries. Only the unknown
            // name should be reported; the empty entries add nothing.
            Set(QueenHiveConfig.NestSpawnTable, "Seeker:70, NoSuchBrood:20,,");
            lock (Host.Log) Host.Log.Clear();
            Reload();
            Assert.True(Host.Logged("[BossVFX:확인] Eikthyr/(Summon) Prefab = 'NoSuchHelper' 없음"));
            Assert.True(Host.Logged("안의 'NoSuchBrood' 없음"));
            Assert.False(Host.Logged("안의 'Seeker' 없음"));
            // The summary now reports two, matching the two unknown names set above.
            Assert.True(Host.Logged("중 2개 없음."));
            Assert.True(Host.Logged("[데미지파이프라인:확인] Character.Damage — 패치"));
        }

        [Fact]
        public void C10_BroadcastEffectsDrawnOnTheSender()
        {
            // A scale of 2 should reach the broadcast effect as its local scale, checked below.
            Set(EikthyrSummonConfig.TransformScale, 2f);
            Character boss = Host.Spawn("Eikthyr", Player.transform.position + Vector3.forward * 10f);
            Host.Run(0.1f);
            // Five points under the horn-launch threshold starts the transformation, whose
            // broadcast draws the lightning effect.
            Host.HitDownTo(boss, EikthyrSummonConfig.HornLaunchHealthThreshold.Value - 5f, Player);
            // Steps at most 100 frames of 0.02 s, so about two seconds, until the transformation
            // is logged.
            for (int i = 0; i < 100 && !Host.Logged("[Eikthyr:변신]"); i++) EngineLoop.Step(0.02f);
            Assert.True(Host.Logged("[Eikthyr:변신]"));
            // The effect is not there in the frame that logs the transformation. It appears one
            // frame later.
            Assert.Empty(Active("lightningAOE(Clone)"));
            EngineLoop.Step(0.02f);
            GameObject vfx = Assert.Single(Active("lightningAOE(Clone)"));
            // The sender's copy carries no ZNetView, so it is a local object and is not registered
            // as a networked one.
            Assert.Null(vfx.GetComponentInChildren<ZNetView>(true));
            Assert.Equal(2f, vfx.transform.localScale.x, 3);
            // Hierarchy scaling makes the particles follow the doubled transform scale instead of
            // keeping their own size.
            Assert.Equal(ParticleSystemScalingMode.Hierarchy, vfx.GetComponentInChildren<ParticleSystem>().main.scalingMode);
            Assert.True(Vector3.Distance(vfx.transform.position, boss.transform.position) < 5f);
            Host.Run(3.1f);
            // Unity's overloaded == treats a destroyed object as null. The copy is gone within
            // about three seconds.
            Assert.True(vfx == null);

            // The telegraph broadcast draws its ring on the ground and its fill, both gone after the duration.
            Vector3 center = Player.transform.position + new Vector3(5f, 0f, 5f);
            // Target 0 is the routed-RPC broadcast to everybody, so the sender's own handler draws
            // the ring: radius 4, lasting 1 s, in green.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "bossadd_telegraph_show", center, 4f, 1f, "#00FF00");
            GameObject ring = Assert.Single(Active("ExpandingRingVFX"));
            LineRenderer line = ring.GetComponentsInChildren<LineRenderer>().Last();
            // The ring outline is drawn with 64 points.
            Assert.Equal(64, line.positionCount);
            // The ring sits 0.05 m above the centre's height, and its first point lies 4 m from
            // the centre on the ground plane.
            Assert.Equal(center.y + 0.05f, line.GetPosition(0).y, 2);
            Assert.Equal(4f, Vector3.Distance(new Vector3(center.x, 0f, center.z), new Vector3(line.GetPosition(0).x, 0f, line.GetPosition(0).z)), 2);
            // "#00FF00" is parsed as opaque green.
            Assert.Equal(new Color(0f, 1f, 0f, 1f), line.startColor);
            Assert.Single(Active("GroundTelegraphFill"));
            // 1.2 s is longer than the 1 s duration, so both the ring and the fill must be gone.
            Host.Run(1.2f);
            Assert.Empty(Active("ExpandingRingVFX"));
            Assert.Empty(Active("GroundTelegraphFill"));
        }

        [Fact]
        public void C10_AttachDetachForceJumpAndNextWorld()
        {
            // An attached effect follows its target until detached, then stays where it was and ends after its life.
            Character neck = Host.Spawn("Neck", Player.transform.position + Vector3.forward * 30f);
            // The effect is attached to the Neck through its ZDOID, with a one-second life.
            BossVFXManager.PlayGlobalAttached(neck.GetZDOID(), "fx_summon_skeleton", 1f);
            EngineLoop.Step(0.02f);
            GameObject vfx = Assert.Single(Active("fx_summon_skeleton(Clone)"));
            Assert.Same(neck.transform, vfx.transform.parent);
            BossVFXManager.DetachGlobalAttached(neck.GetZDOID(), "fx_summon_skeleton");
            // Detaching only removes the parent. The object stays alive until its life runs out.
            Assert.Null(vfx.transform.parent);
            Host.Run(1f);
            Assert.True(vfx == null);

            // ForceJump throws the local player up, directly and when a peer's RPC reaches it.
            float ground = Player.transform.position.y;
            // The direct call: a 10 m/s upward push lifts the player more than a metre within 0.2
            // s.
            BossVFXManager.ForceJumpPlayer(Player, Vector3.up * 10f);
            Host.Run(0.2f);
            Assert.True(Player.transform.position.y > ground + 1f);
            Host.Run(2f);
            // The same push sent as a routed broadcast. The two-second wait before it lets the
            // player land, so the second rise is measured from the ground.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "BossAdd_ForceJump", Vector3.up * 10f);
            Host.Run(0.2f);
            Assert.True(Player.transform.position.y > ground + 1f);

            // The next world's routed RPC gets the handlers again; an unknown effect is warned about once.
            Reload();
            // In the new world the lightning effect still appears, which shows the RPC handlers
            // were registered again with the new ZRoutedRpc.
            BossVFXManager.PlayGlobal("lightningAOE", Vector3.zero, 1f);
            BossVFXManager.PlayGlobal("NoSuchVfx", Vector3.zero, 1f);
            BossVFXManager.PlayGlobal("NoSuchVfx", Vector3.zero, 1f);
            EngineLoop.Step(0.02f);
            Assert.Single(Active("lightningAOE(Clone)"));
            // The unknown name was played twice but warned about once, so the warning is kept per
            // name.
            Assert.Equal(1, Host.CountLogged("[BossVFX] SpawnSafe: 'NoSuchVfx' 없음"));
        }
    }
}
