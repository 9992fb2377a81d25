/*
 * The BepInEx entry point wires the mod together and keeps it running frame to frame. Awake
 * records the shared Instance and Log, logs build info and binds the config sections, then applies
 * each Harmony patch class on its own and initializes three Yagluth handlers. Each frame, Update
 * and LateUpdate run a fixed list of static handler ticks through SafeTick, so one throwing
 * handler cannot stop the others. CheckRespawn keeps the static SummonBlocked flag: it sets the
 * flag on death and clears it 3 seconds after respawn.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;

namespace bossadd
{
    [BepInPlugin("bossadd", "BossAdd", "1.2.4")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake, so it is null until then.
        /// </summary>
        public static global::BepInEx.Logging.ManualLogSource Log;

        // 패치 핸들러들이 config에 접근할 수 있도록 정적 참조 제공
        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Reads through Instance, so using it before Awake sets Instance throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigFile ConfigFile { get { return Instance.Config; } }

        /// <summary>
        /// The death state seen on the last check, so CheckRespawn acts only when that state
        /// changes.
        /// </summary>
        private bool _playerWasDead = false;
        /// <summary>
        /// Zero means no unblock is scheduled; otherwise it is the Time.time at which SummonBlocked
        /// clears.
        /// </summary>
        private float _unblockTime  = 0f;
        /// <summary>
        /// Lets Update detect the frame the player enters a world.
        /// </summary>
        private bool _wasInWorld    = false;
        /// <summary>
        /// Public and static for other code to read; in this class only CheckRespawn writes it.
        /// </summary>
        public static bool SummonBlocked = false;

        // 핸들러 Tick 의 어느 한 곳에서 예외가 나도 Update/LateUpdate 메서드 전체가 중단되지 않도록 분리.
        // 핸들러 하나의 Tick 이 예외를 일으켜도 다른 핸들러가 계속 실행되게 함.
        private static readonly global::System.Collections.Generic.HashSet<string> _tickErrorLogged = new global::System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Exceptions never propagate out of here. Only the first failure per name is logged, with
        /// the full exception; later failures under that name are silent until Update clears the
        /// set on the next world entry.
        /// </summary>
        private static void SafeTick(string name, global::System.Action tick)
        {
            try { tick(); }
            catch (global::System.Exception e)
            {
                if (_tickErrorLogged.Add(name)) Plugin.Log.LogError("[BossAdd:Tick오류] '" + name + "' 핸들러에서 예외 발생 — 이 핸들러는 " +
                    global::System.String.Format("계속 실패할 수 있으나 추가 로그는 세션당 1회로 생략됨. {0}", e));
            }
        }

        void Awake()
        {
            // Set first because everything after this line may use Plugin.Log or ConfigFile.
            Instance = this;
            Log = Logger;
            LogBuildInfo();
            LocalizationManager.Init();
            HPThresholdLatchConfig.Bind(Config);
            BossStatConfig.Bind(Config);
            EikthyrSummonConfig.Bind(Config);
            BossSummonConfig.Bind(Config);
            TheElderConfig.Bind(Config);
            BonemassConfig.Bind(Config);
            ModerConfig.Bind(Config);
            YagluthConfig.Bind(Config);
            QueenConfig.Bind(Config);
            QueenHiveConfig.Bind(Config);
            QueenAdditionsConfig.Bind(Config);
            QueenThornFrenzyConfig.Bind(Config);
            QueenVenomParalysisConfig.Bind(Config);
            QueenShadowTickConfig.Bind(Config);
            QueenSlapTempoConfig.Bind(Config);
            DevLogConfig.Bind(Config);
            // Cleaning and display-name localization run after every Bind call, so they see all
            // the entries bound above.
            OrphanConfigCleaner.Clean(Config);
            ConfigDisplayLocalization.ApplyDisplayNames(Config);
            LocalizationManager.WarnMissingDescriptions();
            QueenMessageLocalization.LogAllForCurrentLanguage();
            ApplyHarmonyPatchesIsolated();
            // These Init calls come after patching.
            Patches.YagluthForcedPatternHandler.Init();
            Patches.YagluthHeadPatternHandler.Init();
            Patches.YagluthCurseIconTintPatch.Init();
            Log.LogInfo("BossAdd loaded.");
        }

        // 패치별로 분리 적용 — 실패한 패치만 적용되지 않고 나머지는 정상 동작하며 로그에 남음.
        private void ApplyHarmonyPatchesIsolated()
        {
            var harmony = new Harmony("bossadd");
            int ok = 0;
            int fail = 0;
            // The attribute lookup passes inherit=false, so only types that declare HarmonyPatch
            // themselves are picked up.
            var patchTypes = AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly())
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            foreach (var patchType in patchTypes)
            {
                try
                {
                    // A class processor applies every patch method in one class, so a failure
                    // disables that whole class and no other.
                    harmony.CreateClassProcessor(patchType).Patch();
                    ok++;
                }
                catch (Exception ex)
                {
                    fail++;
                    Log.LogError("[BossAdd:패치실패] '" + patchType.FullName + "' 패치 적용 실패 — 이 기능만 비활성화된 채로 나머지는 계속 진행됨. " + ex);
                }
            }
            // Gives a one-line count, for example "성공 20개 / 실패 1개" when one of 21 classes failed.
            Log.LogInfo("[BossAdd:패치요약] 성공 " + ok + "개 / 실패 " + fail + "개");
        }

        // 이슈 리포트 진단 보강: DLL 파일 수정시각 + MD5 를 시작 로그에 남겨, 배포판/로컬 재설치 여부를
        // 로그만으로 확실히 구분할 수 있도록 함. 확인 불가 환경(잠금 등)이라도 로드 자체는 영향 없도록 예외를 삼킴.
        private void LogBuildInfo()
        {
            try
            {
                string dllPath = Assembly.GetExecutingAssembly().Location;
                // GetLastWriteTime returns local time, so the logged timestamp is in the machine's
                // time zone.
                DateTime lastWrite = File.GetLastWriteTime(dllPath);
                string md5;
                using (var hasher = MD5.Create())
                using (var stream = File.OpenRead(dllPath))
                {
                    byte[] hash = hasher.ComputeHash(stream);
                    // The first 4 hash bytes format as "AB-CD-EF-01", and removing the hyphens
                    // leaves 8 hex characters.
                    md5 = BitConverter.ToString(hash, 0, 4).Replace("-", ""); // 앞 8자리만 — 진단 식별용으로 충분
                }
                Log.LogInfo("[BossAdd:빌드정보] dll 수정시각=" + lastWrite.ToString("yyyy-MM-dd HH:mm:ss") + ", " + "md5앞8자리=" + md5);
            }
            catch (Exception ex)
            {
                Log.LogWarning("[BossAdd:빌드정보] 확인 실패 — " + ex.Message);
            }
        }

        void Update()
        {
            // Being in a world requires both a local player and a ZNetScene.
            bool inWorld = Player.m_localPlayer != null && ZNetScene.instance != null;
            // Clears the set only on the false-to-true change, so each new world session logs
            // every failing handler once more.
            if (inWorld && !_wasInWorld) _tickErrorLogged.Clear();
            _wasInWorld = inWorld;
            SafeTick("EikthyrTimerSummonHandler", Patches.EikthyrTimerSummonHandler.Tick);
            SafeTick("BossTimerSummonHandler", Patches.BossTimerSummonHandler.Tick);
            SafeTick("TheElderRockThrowHandler", Patches.TheElderRockThrowHandler.Tick);
            SafeTick("ModerAirBreathHandler", Patches.ModerAirBreathHandler.Tick);
            SafeTick("DragonGroundBreathHandler", Patches.DragonGroundBreathHandler.Tick);
            SafeTick("DragonFearMeleeKitingHandler", Patches.DragonFearMeleeKitingHandler.Tick);
            SafeTick("BossHpThresholdMessageHandler", Patches.BossHpThresholdMessageHandler.Tick);
            SafeTick("BossAbilityVisualHandler", Patches.BossAbilityVisualHandler.Tick);
            SafeTick("BossMessageQueue", BossMessageQueue.Tick);
            SafeTick("YagluthForcedPatternHandler", Patches.YagluthForcedPatternHandler.Tick);
            SafeTick("YagluthHeadBehaviorHandler", Patches.YagluthHeadBehaviorHandler.Tick);
            SafeTick("QueenBroodTimerHandler", Patches.QueenBroodTimerHandler.Tick);
            SafeTick("QueenHiveNest", Patches.QueenHiveNest.Tick);
            SafeTick("QueenTunnelPatch.DevForceTick", Patches.QueenDevForceTunnelHandler.Tick);
            SafeTick("QueenLegionShieldPatch.Tick", Patches.QueenLegionShieldPatch.Tick);
            SafeTick("QueenLegionShieldPatch.VisualTick", Patches.QueenLegionShieldPatch.VisualTick);
            SafeTick("QueenAcidPoolZones.Tick", Patches.QueenAcidPoolZones.Tick);
            SafeTick("QueenAcidScatter.Tick", Patches.QueenAcidScatter.Tick);
            SafeTick("QueenBroodMorph.Tick", Patches.QueenBroodMorph.Tick);
            SafeTick("QueenVenomParalysisMouth.Tick", Patches.QueenVenomParalysisMouth.Tick);
            SafeTick("BonemassSplitState.TickOrphanCheck", Patches.BonemassSplitState.TickOrphanCheck);
            SafeTick("BonemassMiniLeashHandler", Patches.BonemassMiniLeashHandler.Tick);
            SafeTick("QueenShadowTickAttach.Tick", Patches.QueenShadowTickAttach.Tick);
            SafeTick("QueenShadowTickSummon.Tick", Patches.QueenShadowTickSummon.Tick);
            // Runs after the summon handlers, so in any frame they read the SummonBlocked value
            // from the previous frame's check.
            SafeTick("CheckRespawn", CheckRespawn);
        }

        void LateUpdate()
        {
            // LateUpdate runs after every Update in the frame.
            SafeTick("YagluthBeamHandler.LateTick", Patches.YagluthBeamHandler.LateTick);
            SafeTick("QueenSlapTempo.LateTick", Patches.QueenSlapTempo.LateTick);
        }

        // 사망 시 소환 차단, 리스폰 시 유예 후 소환 재개
        private void CheckRespawn()
        {
            // With no local player, nothing changes, and a pending unblock does not fire until a
            // player exists again.
            if (Player.m_localPlayer == null) return;

            bool isDead = Player.m_localPlayer.IsDead();

            if (isDead)
            {
                // 사망 감지 즉시 소환 차단
                if (!_playerWasDead)
                {
                    _playerWasDead = true;
                    SummonBlocked  = true;
                    _unblockTime   = 0f; // 유예 중 재사망 → 예정된 해제 취소
                    Log.LogInfo("[EikthyrSummon] 플레이어 사망 → 소환 차단 시작");
                }
            }
            else
            {
                // 리스폰 감지 → 3초 유예 후 소환 재개
                if (_playerWasDead)
                {
                    _playerWasDead = false;
                    // Only the respawn edge schedules the unblock; a death edge cancels it.
                    _unblockTime   = Time.time + 3f; // 유예
                    Log.LogInfo("[EikthyrSummon] 플레이어 리스폰 → 3초 후 소환 재개 예정");
                }
            }

            // 유예 시간 경과 → 차단 해제
            if (SummonBlocked && _unblockTime > 0f && Time.time >= _unblockTime)
            {
                SummonBlocked = false;
                _unblockTime  = 0f;
                Log.LogInfo("[EikthyrSummon] 소환 차단 해제 — 전투 재개");
            }
        }
    }
}
