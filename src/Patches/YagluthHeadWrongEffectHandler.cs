/*
 * Applies the wrong-answer penalties of the head pattern and keeps the Enervated status effect and
 * its visuals in step across peers. The boss owner gives the effect to living players near the
 * head through a damage hit that carries the effect's hash, and heals the boss by a configured
 * percent. The effect is a renamed copy of the Encumbered status effect, added to ObjectDB after
 * Awake and CopyOtherDB, with its text added whenever a language is set up. After RPC_Damage, the
 * player's owner confirms that the effect, or the curse effect, was applied and broadcasts a
 * routed RPC, so each peer attaches a looping particle effect to that player until the given end
 * time.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthHeadWrongEffectHandler
    {
        /// <summary>
        /// Shared by the wrong-answer penalty and the timeout in YagluthHeadTimeLimitHandler, so
        /// both heals show the same effect at the boss center.
        /// </summary>
        public static void PlayBossHealVfx(Character boss)
        {
            PlayLavaExplosionVfx(boss.GetCenterPoint());
        }

        public static void PlayLavaExplosionVfx(Vector3 position)
        {
            BossVFXManager.PlayGlobalScaled(
                "fx_blobLava_explosion",
                position,
                3f,
                YagluthConfig.HeadHealVFXScale.Value);
        }

        /// <summary>
        /// Owner only. The wrong-answer counter is bumped first; then every living player whose
        /// distance to the center is at most the fixed radius, boundary included, is hit, and the
        /// count is used only in the log.
        /// </summary>
        public static void Apply(Character boss, Character head, int colorIndex)
        {
            if (boss == null || !boss.IsOwner()) return;

            YagluthHeadState.BumpWrongMsgSeq(boss);

            // Centers on the killed head when it is given, otherwise on the boss.
            Vector3 center = head != null ? head.transform.position : boss.transform.position;
            float radius = YagluthHeadFixedValues.WrongPenaltyRadius;
            int targetCount = 0;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (Vector3.Distance(p.transform.position, center) > radius) continue;

                ApplyEnervate(boss, p);
                targetCount++;
            }

            float pct = YagluthConfig.HeadWrongBossHealPercent.Value;
            // Same formula as the timeout: max health 8000 and 10 percent heal 800; a percent of 0
            // or less skips the heal and its VFX.
            float healAmt = boss.GetMaxHealth() * (pct / 100f);
            if (healAmt > 0f)
            {
                boss.Heal(healAmt, showText: false);
                PlayBossHealVfx(boss);
            }

            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());

            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] 오답 효과 적용 — 색 인덱스={colorIndex}, 대상 플레이어={targetCount}명" +
                $"(반경={radius}m), 보스 체력 회복={healAmt:F0}({pct:F0}%)");
        }

        /// <summary>
        /// Does nothing until the setup patch has created the effect.
        /// </summary>
        private static void ApplyEnervate(Character boss, Player p)
        {
            StatusEffect seEnervate = YagluthHeadWrongEnervateStatusEffectSetup.Instance;
            if (seEnervate == null) return;

            // The hit is unblockable and undodgeable and sets no push or stagger. The status
            // effect hash is the part that YagluthEnervateVfxTriggerPatch matches in RPC_Damage.
            HitData hit = new HitData();
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_point = p.transform.position + Vector3.up;
            hit.m_dir = Vector3.up;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_statusEffectHash = seEnervate.NameHash();
            hit.SetAttacker(boss);

            p.Damage(hit);
        }
    }

    /// <summary>
    /// Targets both ObjectDB.Awake and CopyOtherDB, so the effect is in every ObjectDB the game
    /// builds. The instance is created only once, and later passes only add it back if the list no
    /// longer holds it.
    /// </summary>
    [HarmonyPatch]
    internal static class YagluthHeadWrongEnervateStatusEffectSetup
    {
        internal const string NameLocKey = "bossadd_yagluth_wrongenervate_name";
        internal const string TooltipLocKey = "bossadd_yagluth_wrongenervate_tooltip";
        internal const string StartMessageLocKey = "bossadd_yagluth_wrongenervate_startmsg";

        private static readonly System.Reflection.FieldInfo s_nameHashField =
            AccessTools.Field(typeof(StatusEffect), "m_nameHash");

        internal static StatusEffect Instance { get; private set; }

        [HarmonyTargetMethods]
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
        }

        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            if (!YagluthConfig.HeadPatternEnabled.Value) return;

            if (Instance != null)
            {
                if (!__instance.m_StatusEffects.Contains(Instance))
                {
                    __instance.m_StatusEffects.Add(Instance);
                    DevLog.Info($"[GoblinKing:머리패턴] '{Instance.name}' 이 ObjectDB.m_StatusEffects에서 유실돼 재등록함");
                }
                return;
            }

            // Null on the main menu pass is only logged as info, and the next pass tries again
            // because Instance stays null; with a scene loaded it is a warning and the penalty
            // stays off.
            StatusEffect vanillaEncumbered = YagluthCurseEncumberedIconSuppressPatch.GetVanillaEncumbered(__instance);
            if (vanillaEncumbered == null)
            {
                if (ZNetScene.instance == null)
                    Plugin.Log.LogInfo("[GoblinKing:머리패턴] vanilla 중량초과(Encumbered) 상태이상 미발견(메인 메뉴 첫 패스로 추정) — 월드 로드 시 재시도됨");
                else
                    Plugin.Log.LogWarning(
                        "[GoblinKing:머리패턴] vanilla 중량초과(Encumbered) 상태이상을 찾을 수 없음 — 오답 탈력 비활성화");
                return;
            }

            // A clone keeps the Encumbered behavior under a new name, and DontDestroyOnLoad keeps
            // Instance alive when scenes change.
            StatusEffect seEnervate = UnityEngine.Object.Instantiate(vanillaEncumbered);
            seEnervate.name = "YagluthHeadWrongEnervate";
            UnityEngine.Object.DontDestroyOnLoad(seEnervate);

            // Resets the name hash field copied from the source, so the clone does not carry the
            // Encumbered value in that field; the hit and HaveStatusEffect both use NameHash().
            s_nameHashField?.SetValue(seEnervate, 0);

            seEnervate.m_name = "$" + NameLocKey;
            seEnervate.m_tooltip = "$" + TooltipLocKey;
            // The duration is read only when the clone is created; later config changes do not
            // reach the existing Instance.
            seEnervate.m_ttl = YagluthConfig.HeadWrongEnervateDuration.Value;
            seEnervate.m_startMessage = "$" + StartMessageLocKey;
            // Empty stop and repeat messages mean only the start message is shown.
            seEnervate.m_stopMessage = "";
            seEnervate.m_repeatMessage = "";

            __instance.m_StatusEffects.Add(seEnervate);
            Instance = seEnervate;
            Plugin.Log.LogInfo($"[GoblinKing:머리패턴] vanilla 중량초과 복제(오답 전용) → 로컬라이즈드 이름/설명/메시지 등록 완료 " +
                $"(hash={seEnervate.NameHash()}, ttl={seEnervate.m_ttl}s)");
        }
    }

    /// <summary>
    /// Finds Localization and its AddWord(string, string) by name; when either is missing, no patch
    /// target or word registration happens.
    /// </summary>
    [HarmonyPatch]
    internal static class YagluthHeadWrongEnervateLocalizationPatch
    {
        private static readonly System.Type s_locType = AccessTools.TypeByName("Localization");
        private static readonly System.Reflection.MethodInfo s_addWord = s_locType != null
            ? AccessTools.Method(s_locType, "AddWord", new[] { typeof(string), typeof(string) })
            : null;

        [HarmonyTargetMethod]
        private static System.Reflection.MethodBase TargetMethod()
        {
            return s_locType != null
                ? AccessTools.Method(s_locType, "SetupLanguage", new[] { typeof(string) })
                : null;
        }

        [HarmonyPostfix]
        public static void Postfix(object __instance, string language)
        {
            if (s_addWord == null) return;
            // Only the language name "Korean" gets the Korean text; every other language gets
            // English.
            bool isKorean = language == "Korean";

            string name = isKorean ? "탈력" : "Enervated";
            string tooltip = isKorean
                ? "야글루스 머리의 오답 처치로 탈력 상태가 되었습니다. 온몸에 힘이 빠져 달리지 못하고 천천히 걸을 수밖에 없습니다."
                : "A wrong-answer head kill has enervated you. Your strength drains away — you cannot run and can only walk slowly.";
            string startMsg = isKorean
                ? "잘못된 머리를 처치해 몸에 힘이 들어가지 않습니다"
                : "Killing the wrong head has drained the strength from your body";

            s_addWord.Invoke(__instance, new object[] { YagluthHeadWrongEnervateStatusEffectSetup.NameLocKey, name });
            s_addWord.Invoke(__instance, new object[] { YagluthHeadWrongEnervateStatusEffectSetup.TooltipLocKey, tooltip });
            s_addWord.Invoke(__instance, new object[] { YagluthHeadWrongEnervateStatusEffectSetup.StartMessageLocKey, startMsg });
        }
    }

    internal static class YagluthHeadWrongEnervateHandler
    {
        /// <summary>
        /// False when the effect was never created or the player is null.
        /// </summary>
        public static bool HasEnervate(Player p)
        {
            StatusEffect se = YagluthHeadWrongEnervateStatusEffectSetup.Instance;
            if (se == null || p == null) return false;
            return p.GetSEMan()?.HaveStatusEffect(se.NameHash()) == true;
        }
    }

    internal static class YagluthEnervateVfxHandler
    {
        private const string EffectName = "fx_summon_skeleton";

        private sealed class Entry
        {
            public GameObject Go;
            public float EndNetTime;
        }
        /// <summary>
        /// One entry per player ZDOID, holding the attached effect and the network time at which
        /// SyncTick removes it.
        /// </summary>
        private static readonly Dictionary<ZDOID, Entry> s_active = new Dictionary<ZDOID, Entry>();

        /// <summary>
        /// A repeat broadcast for a player who already has an entry only moves the end time, so
        /// effects do not stack. A player not present in this scene gets nothing.
        /// </summary>
        public static void OnSync(ZDOID playerId, float endNetTime)
        {
            if (s_active.TryGetValue(playerId, out Entry existing))
            {
                existing.EndNetTime = endNetTime;
                return;
            }

            GameObject target = ZNetScene.instance?.FindInstance(playerId);
            if (target == null) return;

            Character chr = target.GetComponent<Character>();
            Vector3 pos = chr != null ? chr.GetCenterPoint() : target.transform.position;

            GameObject go = BossVFXManager.SpawnSafe(EffectName, pos, Quaternion.identity);
            if (go == null) return;

            // Looping with no stop action keeps the particles alive until SyncTick destroys them.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
            }

            BossVFXManager.ApplyParticleScale(go, YagluthConfig.EnervateVFXScale.Value);
            // Parenting with the world position kept makes the effect follow the player from where
            // it was spawned.
            go.transform.SetParent(target.transform, worldPositionStays: true);

            s_active[playerId] = new Entry { Go = go, EndNetTime = endNetTime };
            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] 탈력 이펙트 생성(지속형) — 대상={playerId}, 종료시각={endNetTime:F1}");
        }

        /// <summary>
        /// Removes entries whose object is gone or whose end time has passed, for example end 1010
        /// at net time 1010. Keys are collected first because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        public static void SyncTick()
        {
            if (s_active.Count == 0 || ZNet.instance == null) return;

            List<ZDOID> toRemove = null;
            double now = ZNet.instance.GetTimeSeconds();
            foreach (KeyValuePair<ZDOID, Entry> kv in s_active)
            {
                if (kv.Value.Go == null || now >= kv.Value.EndNetTime)
                {
                    if (kv.Value.Go != null)
                        BossVFXManager.SafeDestroy(kv.Value.Go, 0f);
                    (toRemove ??= new List<ZDOID>()).Add(kv.Key);
                }
            }
            if (toRemove != null)
                foreach (ZDOID id in toRemove) s_active.Remove(id);
        }
    }

    internal static class YagluthEnervateVfxSync
    {
        private const string Rpc = "BossAdd_YagluthEnervateVfx";
        /// <summary>
        /// True after the handler is registered on the current ZRoutedRpc instance; reset when the
        /// ZNetScene is destroyed, so the next session registers again.
        /// </summary>
        private static bool s_registered;

        public static void RegisterRpc()
        {
            try
            {
                if (s_registered) return;
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<ZDOID, float>(
                    Rpc,
                    (_, playerId, endNetTime) => YagluthEnervateVfxHandler.OnSync(playerId, endNetTime));
                s_registered = true;
                Plugin.Log.LogInfo("[GoblinKing:탈력] 이펙트 동기화 RPC 등록 완료.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] YagluthEnervateVfxSync.RegisterRpc — {ex}");
            }
        }

        /// <summary>
        /// Registers on demand if neither Awake hook managed it. The target 0L addresses every
        /// peer.
        /// </summary>
        public static void Broadcast(ZDOID playerId, float endNetTime)
        {
            if (ZRoutedRpc.instance == null) return;
            if (!s_registered) RegisterRpc();
            if (!s_registered) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, playerId, endNetTime);
        }

        public static void ResetForSceneUnload()
        {
            try
            {
                s_registered = false;
                Plugin.Log.LogInfo("[GoblinKing:탈력] 씬 언로드 — 이펙트 동기화 RPC 등록 초기화.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] YagluthEnervateVfxSync.ResetForSceneUnload — {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class YagluthEnervateVfxSync_ZNetPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Registers early when ZRoutedRpc already exists; the flag makes the later ZNetScene
            // hook a no-op.
            try { YagluthEnervateVfxSync.RegisterRpc(); }
            catch { /* RegisterRpc 내부에서 이미 로그·삼킴 처리됨 */ }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class YagluthEnervateVfxSync_ZNetScenePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { YagluthEnervateVfxSync.RegisterRpc(); }
            catch { /* RegisterRpc 내부에서 이미 로그·삼킴 처리됨 */ }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class YagluthEnervateVfxSync_ZNetScene_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { YagluthEnervateVfxSync.ResetForSceneUnload(); }
            catch { /* ResetForSceneUnload 내부에서 이미 로그·삼킴 처리됨 */ }
        }
    }

    /// <summary>
    /// Runs after the player's own RPC_Damage on the owner. Enervate is checked before the curse,
    /// and a broadcast goes out only if the player now actually has the matched effect, so hits
    /// whose effect did not take produce no VFX.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class YagluthEnervateVfxTriggerPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || !__instance.IsOwner()) return;
                if (__instance is not Player p) return;

                StatusEffect seEnervate = YagluthHeadWrongEnervateStatusEffectSetup.Instance;
                StatusEffect seCurse = YagluthCurseStatusEffectSetup.Instance;

                bool isEnervateHit = seEnervate != null && hit.m_statusEffectHash == seEnervate.NameHash();
                bool isCurseHit = !isEnervateHit && seCurse != null && hit.m_statusEffectHash == seCurse.NameHash();
                if (!isEnervateHit && !isCurseHit) return;

                StatusEffect se = isEnervateHit ? seEnervate : seCurse;
                bool ownHad = p.GetSEMan()?.HaveStatusEffect(se.NameHash()) == true;
                if (!ownHad) return;

                float duration = isEnervateHit
                    ? YagluthConfig.HeadWrongEnervateDuration.Value
                    : YagluthConfig.CurseDuration.Value;
                double nowNet = ZNet.instance?.GetTimeSeconds() ?? 0.0;
                // Example: net time 2000 and a duration of 30 send an end time of 2030, which
                // OnSync stores and SyncTick compares against.
                float endNetTime = (float)(nowNet + duration);

                YagluthEnervateVfxSync.Broadcast(p.GetZDOID(), endNetTime);
                Plugin.Log.LogInfo(
                    $"[GoblinKing:머리패턴] {p.GetPlayerName()} 탈력 이펙트 동기화 브로드캐스트" +
                    $"({(isEnervateHit ? "오답" : "저주링")}, 종료시각={endNetTime:F1})");
            }
            catch (System.Exception e)
            {
                // Exceptions are logged here instead of propagating out of the damage postfix.
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] YagluthEnervateVfxTriggerPatch.Postfix — {e}");
            }
        }
    }
}
