using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace bossadd
{
    /// <summary>
    /// 보스 매직서클 / 보스 클래스 VFX 재생 시스템
    /// </summary>
    public static class BossVFXManager
    {
        /// <summary>
        /// Ordinal comparison makes prefab names case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _cache =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);
        // RegisterAsDestroyable()로 복제한 프리팹 — 네트워크 컴포넌트를 제거한 복제본이므로
        // Play()에서 lifetime 경과 후 자동 파괴해도 되는 대상.
        private static readonly HashSet<string> _safeToDestroy = new HashSet<string>(StringComparer.Ordinal);

        private static bool _initialized = false;
        private static bool _rpcRegistered = false;

        // 파티원 텔레포트용 캐시된 리플렉션 (ZNet.m_peers는 private List<ZNetPeer>)
        private static readonly FieldInfo s_peersField =
            AccessTools.Field(typeof(ZNet), "m_peers");
        /// <summary>
        /// These reflection handles are null if the field is absent, and every use falls back
        /// accordingly.
        /// </summary>
        private static readonly FieldInfo s_peerCharacterIdField =
            AccessTools.Field(typeof(ZNetPeer), "m_characterID");
        private static readonly FieldInfo s_peerUidField =
            AccessTools.Field(typeof(ZNetPeer), "m_uid");
        // Character.ForceJump(Vector3, bool) — 파티원 강제 점프에 사용
        private static readonly MethodInfo s_forceJumpMethod =
            typeof(Character).GetMethod(
                "ForceJump",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new Type[] { typeof(Vector3), typeof(bool) },
                null);

        // SpawnSafe가 매 호출마다 누락된 프리팹 이름을 로그로 남기면 스팸이 발생하므로
        // 프리팹당 최초 1회만 경고한다.
        private static readonly HashSet<string> s_missingPrefabWarned =
            new HashSet<string>(StringComparer.Ordinal);

        // SpawnSafe() 생성 직후 아직 비활성화 상태인 인스턴스의 InstanceID.
        // 이 집합에 등록된 ID는 SafeDestroy 검증에서 제외되며,
        // 다음 프레임에 활성화가 완료되면 집합에서 제거된다(아래 ActivateNextFrame 참조).
        private static readonly HashSet<int> s_pendingSafeInstanceIds = new HashSet<int>();

        // RPC 상수
        private const string RpcPlayVFX = "BossAdd_PlayVFX";
        /// <summary>
        /// RPC names must be identical on every client or the calls are not handled.
        /// </summary>
        private const string RpcPlayVFXScaled = "BossAdd_PlayVFXScaled";
        private const string RpcPlayVFXAttached = "BossAdd_PlayVFXAttached";
        private const string RpcDetachVFX = "BossAdd_DetachVFX";
        private const string RpcForceJump = "BossAdd_ForceJump";

        // AssetBundle에서 로드한 매직서클 프리팹
        private static AssetBundle _magicCircleBundle = null;
        private static GameObject _magicCirclePrefab = null;

        #region 초기화

        /// <summary>
        /// ZNetScene.Awake에서 호출 - 프리팹 캐싱
        /// </summary>
        public static void Initialize()
        {
            // Runs once until ClearCache resets the flag on ZNetScene teardown.
            if (_initialized) return;

            string[] prefabNames = { "lightningAOE" };

            foreach (string name in prefabNames)
            {
                TryCachePrefab(name);
            }

            _initialized = true;
            Plugin.Log.LogInfo($"[BossVFX] 초기화 완료 ({_cache.Count}개 캐싱)");
        }

        /// <summary>
        /// Awake 스폰 취약 문제 해결을 위해 프리팹 캐싱으로 진행
        /// </summary>
        /// <param name="prefabName">캐싱할 프리팹</param>
        private static void TryCachePrefab(string prefabName)
        {
            // If ZNetScene is not ready or the prefab is absent, nothing is cached, and Play falls
            // back to a runtime lookup.
            if (_cache.ContainsKey(prefabName)) return;
            if (ZNetScene.instance == null) return;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab != null)
            {
                _cache[prefabName] = prefab;
            }
        }

        /// <summary>
        /// 네트워크 컴포넌트를 제거한 프리팹 복제본을 만들어 자동 파괴 가능 대상으로 등록
        /// </summary>
        /// <param name="prefabName">등록할 프리팹 이름</param>
        public static void RegisterAsDestroyable(string prefabName)
        {
            if (_safeToDestroy.Contains(prefabName)) return;

            if (ZNetScene.instance == null) return;

            GameObject original = ZNetScene.instance.GetPrefab(prefabName);
            if (original == null)
            {
                Plugin.Log.LogWarning($"[BossVFX] RegisterAsDestroyable: '{prefabName}' 없음");
                return;
            }

            // 원본을 직접 수정하면 기본 리소스가 손상되므로 비활성 복제본을 만들어
            // 네트워크 컴포넌트를 제거한다.
            bool wasActive = original.activeSelf;
            // Same inactive-instantiate trick as SpawnSafe, so the stripped template never runs
            // its network components.
            original.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(original);
            original.SetActive(wasActive);
            clone.name = prefabName;
            // The template survives scene loads, but ClearCache still drops it from _cache and
            // _safeToDestroy.
            UnityEngine.Object.DontDestroyOnLoad(clone);

            foreach (ZNetView nv in clone.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.Destroy(nv);
            foreach (ZSyncTransform st in clone.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.Destroy(st);
            foreach (ZSyncAnimation sa in clone.GetComponentsInChildren<ZSyncAnimation>(true))
                UnityEngine.Object.Destroy(sa);
            // The template stays inactive, which makes every Play instance start inactive until
            // Play activates it.
            clone.SetActive(false);

            // This overwrites any cached original, so Play instantiates the stripped copy from now
            // on.
            _cache[prefabName] = clone;
            _safeToDestroy.Add(prefabName);
            Plugin.Log.LogInfo($"[BossVFX] '{prefabName}' Destroyable 등록 완료");
        }
        #endregion

        #region VFX 재생

        /// <summary>
        /// 프리팹을 position에 Instantiate해서 재생
        /// </summary>
        public static GameObject Play(string prefabName, Vector3 position, float lifetime = 3f)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            if (ZNetScene.instance == null) return null;

            try
            {
                // 캐시에서 찾기
                if (!_cache.TryGetValue(prefabName, out GameObject prefab) || prefab == null)
                {
                    // 캐시 미스: 런타임 로드
                    prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab == null)
                    {
                        Plugin.Log.LogWarning($"[BossVFX] 프리팹 '{prefabName}' 없음");
                        return null;
                    }
                    _cache[prefabName] = prefab;
                }

                GameObject vfx = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                if (vfx == null) return null;
                // Stripped templates are inactive, so instances must be switched on here.
                if (!vfx.activeSelf) vfx.SetActive(true);

                // lifetime이 0보다 크고 RegisterAsDestroyable로 등록된 프리팹이면 지정 시간 후 자동 파괴
                if (lifetime > 0f && _safeToDestroy.Contains(prefabName))
                    UnityEngine.Object.Destroy(vfx, lifetime);

                return vfx;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossVFX] Play({prefabName}) 실패: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 프리팹 재생 (lifetime 후 자동 파괴 + 반환)
        /// </summary>
        public static GameObject PlayAndDestroy(string prefabName, Vector3 position, float lifetime = 3f)
        {
            // 항상 SpawnSafe()(ZNetView/ZSyncTransform/ZSyncAnimation/Aoe 제거)를 사용한다.
            GameObject vfx = SpawnSafe(prefabName, position, Quaternion.identity);
            // A lifetime of 0 or less leaves the clone alive; the caller must remove it with
            // SafeDestroy.
            if (vfx != null && lifetime > 0f)
                UnityEngine.Object.Destroy(vfx, lifetime);
            return vfx;
        }

        #endregion

        #region RPC (멀티플레이)

        /// <summary>
        /// 대상 GameObject의 파티클 시스템을 스케일
        /// </summary>
        public static void ApplyParticleScale(GameObject go, float scale)
        {
            // Zero, negative or near-1 scales are ignored.
            if (go == null || scale <= 0f || Mathf.Approximately(scale, 1f)) return;

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Hierarchy mode makes particles follow the transform scale set below; without it
                // the localScale change would not resize them.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            // Scale multiplies the current scale, so repeated calls compound; calling with 2 twice
            // gives 4×.
            go.transform.localScale *= scale;
        }

        /// <summary>
        /// 네트워크 동기화·애니메이션 간섭 없이 안전하게 스폰
        /// </summary>
        /// <param name="prefabName">프리팹 이름</param>
        /// <param name="position">생성 위치</param>
        /// <param name="rotation">생성 회전</param>
        public static GameObject SpawnSafe(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            if (ZNetScene.instance == null) return null;

            try
            {
                GameObject original = ZNetScene.instance.GetPrefab(prefabName);
                if (original == null)
                {
                    // HashSet.Add returns false on repeats, so each name is warned about once.
                    // ClearCache does not reset this set, so the suppression lasts across scenes.
                    if (s_missingPrefabWarned.Add(prefabName))
                        Plugin.Log.LogWarning($"[BossVFX] SpawnSafe: '{prefabName}' 없음");
                    return null;
                }

                bool wasActive = original.activeSelf;
                // Deactivating the original first makes the clone start inactive, so its
                // components do not wake up before the network components are removed. The
                // original's active state is restored right after.
                original.SetActive(false);
                GameObject clone = UnityEngine.Object.Instantiate(original, position, rotation);
                original.SetActive(wasActive);

                foreach (ZNetView zn in clone.GetComponentsInChildren<ZNetView>(true))
                    UnityEngine.Object.Destroy(zn);

                foreach (ZSyncTransform st in clone.GetComponentsInChildren<ZSyncTransform>(true))
                    UnityEngine.Object.Destroy(st);

                foreach (ZSyncAnimation sa in clone.GetComponentsInChildren<ZSyncAnimation>(true))
                    UnityEngine.Object.Destroy(sa);

                // Aoe 컴포넌트 제거 (UpdateAoe 크래시 방지)
                foreach (Aoe aoe in clone.GetComponentsInChildren<Aoe>(true))
                    UnityEngine.Object.Destroy(aoe);

                // 이 인스턴스는 아직 ZNetView 등의 제거가 완료되지 않은 상태(의도된 상태)이므로
                // SafeDestroy의 ZNetView 잔존 검증 대상에서 일시 제외한다 — 오탐 방지.
                // 컴포넌트 Destroy가 끝난 뒤 다음 프레임에 활성화한다.
                s_pendingSafeInstanceIds.Add(clone.GetInstanceID());
                // Destroy only takes effect at the end of the frame, so activation waits a frame
                // for the removals to finish. The coroutine runs on the plugin's MonoBehaviour.
                Plugin.Instance.StartCoroutine(ActivateNextFrame(clone));
                return clone;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossVFX] SpawnSafe({prefabName}) 실패: {ex.Message}");
                return null;
            }
        }

        /// <summary>ZNetView 제거(SpawnSafe 내부) 후 한 프레임 기다린 뒤 활성화한다.</summary>
        private static IEnumerator ActivateNextFrame(GameObject obj)
        {
            yield return null;
            // A clone destroyed before its first frame compares equal to null here, so it is never
            // activated.
            if (obj != null)
            {
                s_pendingSafeInstanceIds.Remove(obj.GetInstanceID());
                obj.SetActive(true);
            }
        }

        /// <summary>
        /// SpawnSafe로 생성된 오브젝트 전용 파괴 메서드
        /// </summary>
        /// <param name="obj">파괴할 오브젝트</param>
        /// <param name="delay">파괴까지 대기 시간 (초 단위)</param>
        public static void SafeDestroy(GameObject obj, float delay = 0f)
        {
            if (obj == null) return;

            // ZNetView가 남아있는 오브젝트는 파괴를 차단한다 (m_instances 유령 항목 → 무한 로딩 위험).
            // 다만 SpawnSafe()로 생성된 직후 아직 비활성화 상태(ZNetView 제거 대기 중인 '의도된' 상태)인
            // 인스턴스는 이 검증에서 제외한다.
            if (!s_pendingSafeInstanceIds.Contains(obj.GetInstanceID())
                && obj.GetComponentInChildren<ZNetView>(true) != null)
            {
                Plugin.Log.LogError(
                    $"[BossVFX] SafeDestroy 차단 — '{obj.name}'에 ZNetView가 남아있는 상태로 Destroy가 시도됨(m_instances 유령 항목 → 무한 로딩 위험). "
                    + "원본 프리팹을 직접 Object.Instantiate() 했는지 확인하고, BossVFXManager.SpawnSafe()/PlayAndDestroy()로 교체하세요.");
                return;
            }

            // A delay of 0 destroys the object at the end of the current frame.
            UnityEngine.Object.Destroy(obj, delay);
        }

        /// <summary>ZNetScene/ZNet Awake에서 호출 - RPC 핸들러 등록</summary>
        public static void RegisterRpc()
        {
            if (_rpcRegistered) return;

            if (ZRoutedRpc.instance == null)
            {
                Plugin.Log.LogWarning("[BossVFX] RegisterRpc: ZRoutedRpc.instance == null — 등록 스킵");
                return;
            }

            // Handler type arguments must match the order of the object[] sent by the matching
            // InvokeRoutedRPC call.
            ZRoutedRpc.instance.Register<string, Vector3, float>(
                RpcPlayVFX,
                (long sender, string name, Vector3 pos, float lt) =>
                {
                    PlayAndDestroy(name, pos, lt);
                });

            ZRoutedRpc.instance.Register<string, Vector3, float, float>(
                RpcPlayVFXScaled,
                (long sender, string name, Vector3 pos, float lt, float scale) =>
                {
                    GameObject vfx = PlayAndDestroy(name, pos, lt);
                    if (vfx != null)
                        ApplyParticleScale(vfx, scale);
                });

            ZRoutedRpc.instance.Register<ZDOID, string, float>(
                RpcPlayVFXAttached,
                (long sender, ZDOID targetId, string name, float duration) =>
                {
                    // If the target is not loaded on this client, nothing is shown here.
                    GameObject target = ZNetScene.instance?.FindInstance(targetId);
                    if (target == null) return;
                    GameObject vfx = SpawnSafe(name, target.transform.position, Quaternion.identity);
                    if (vfx == null) return;
                    // Keeps the spawn at the target's world position while following it
                    // afterwards.
                    vfx.transform.SetParent(target.transform, worldPositionStays: true);
                    // The clone is still pending activation, so SafeDestroy's ZNetView check lets
                    // it through.
                    SafeDestroy(vfx, duration);
                });

            ZRoutedRpc.instance.Register<ZDOID, string>(
                RpcDetachVFX,
                (long sender, ZDOID targetId, string name) =>
                {
                    DetachAttachedVFX(targetId, name);
                });

            ZRoutedRpc.instance.Register<Vector3>(
                RpcForceJump,
                (long sender, Vector3 vel) =>
                {
                    // Each receiver jumps its own local player. If ForceJump was not found,
                    // nothing happens.
                    if (Player.m_localPlayer != null)
                        s_forceJumpMethod?.Invoke(Player.m_localPlayer, new object[] { vel, true });
                });

            // The flag is set only after all five handlers are registered.
            _rpcRegistered = true;
            Plugin.Log.LogInfo("[BossVFX] RPC 등록 완료");
        }

        /// <summary>
        /// ZRoutedRpc로 모든 클라이언트에서 VFX 재생 (수신자 목록에 포함된 셀프 호출도 포함)
        /// </summary>
        public static void PlayGlobal(string prefabName, Vector3 position, float lifetime = 3f)
        {
            if (string.IsNullOrEmpty(prefabName)) return;

            if (ZRoutedRpc.instance == null) return;

            // Registration is retried lazily. The second check stops sending when registration
            // still has not succeeded.
            if (!_rpcRegistered)
                RegisterRpc();
            if (!_rpcRegistered) return;

            // Target 0 addresses every client, including this one, so the sender plays the effect
            // through its own handler.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                0L,
                RpcPlayVFX,
                new object[] { prefabName, position, lifetime });
        }

        /// <summary> 스케일 설정이 가능한 버전 </summary>
        public static void PlayGlobalScaled(string prefabName, Vector3 position, float lifetime, float scale)
        {
            if (string.IsNullOrEmpty(prefabName)) return;

            if (ZRoutedRpc.instance == null) return;

            if (!_rpcRegistered)
                RegisterRpc();
            if (!_rpcRegistered) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(
                0L,
                RpcPlayVFXScaled,
                new object[] { prefabName, position, lifetime, scale });
        }

        /// <summary>GameObject에 종속된 VFX - 모든 클라이언트에서 대상 위치에 부착</summary>
        public static void PlayGlobalAttached(ZDOID targetId, string prefabName, float duration)
        {
            if (string.IsNullOrEmpty(prefabName)) return;

            if (ZRoutedRpc.instance == null) return;

            if (!_rpcRegistered)
                RegisterRpc();
            if (!_rpcRegistered) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(
                0L,
                RpcPlayVFXAttached,
                new object[] { targetId, prefabName, duration });
        }

        /// <summary>GameObject에 종속된 특정 VFX 분리 (모든 클라이언트)</summary>
        public static void DetachGlobalAttached(ZDOID targetId, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return;

            if (ZRoutedRpc.instance == null) return;

            if (!_rpcRegistered)
                RegisterRpc();
            if (!_rpcRegistered) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(
                0L,
                RpcDetachVFX,
                new object[] { targetId, prefabName });
        }

        /// <summary>대상 GameObject에 부착된 특정 프리팹 VFX를 부모에서 분리 (각 클라이언트 로컬에서 호출됨)</summary>
        private static void DetachAttachedVFX(ZDOID targetId, string prefabName)
        {
            GameObject target = ZNetScene.instance?.FindInstance(targetId);
            if (target == null) return;

            // Iterates backwards because SetParent(null) removes the child from this list, and a
            // forward loop would skip the next child.
            for (int i = target.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = target.transform.GetChild(i);
                // Instantiate appends "(Clone)" to names, so this is a prefix match. It also
                // catches other prefabs whose names start with the same text.
                if (!child.name.StartsWith(prefabName, StringComparison.Ordinal)) continue;

                // Detaching does not cancel the timer set by SafeDestroy in the attach handler.
                // The VFX still disappears after its duration, just at its current world position.
                child.SetParent(null, worldPositionStays: true);
            }
        }

        /// <summary>
        /// 대상 플레이어를 강제 점프 (로컬/리모트 자동 판별)
        /// </summary>
        /// <param name="target">목표</param>
        /// <param name="velocity">강제 적용 속도</param>
        public static void ForceJumpPlayer(Player target, Vector3 velocity)
        {
            if (target == null || ZRoutedRpc.instance == null || ZNet.instance == null)
                return;

            if (!_rpcRegistered)
                RegisterRpc();
            if (!_rpcRegistered) return;

            ZDOID targetId = target.GetZDOID();
            // If the reflection fails, peers is null and only the local-player or ZDO-owner path
            // below runs.
            List<ZNetPeer> peers = s_peersField?.GetValue(ZNet.instance) as List<ZNetPeer>;
            if (peers != null)
            {
                foreach (ZNetPeer peer in peers)
                {
                    ZDOID peerCharId = (ZDOID)(s_peerCharacterIdField?.GetValue(peer) ?? default(ZDOID));
                    // Peers are matched by their character ZDOID, and only the first match
                    // receives the RPC.
                    if (peerCharId != targetId) continue;

                    // If the uid field cannot be read this is 0, and the jump goes to every
                    // client's local player.
                    long peerUid = (long)(s_peerUidField?.GetValue(peer) ?? 0L);
                    ZRoutedRpc.instance.InvokeRoutedRPC(peerUid, RpcForceJump, new object[] { velocity });
                    return;
                }
            }

            // 로컬 플레이어
            if (target == Player.m_localPlayer)
                s_forceJumpMethod?.Invoke(target, new object[] { velocity, true });
            else
            {
                // 피어 목록에 없는 리모트 플레이어 — ZDO 소유자에게 전송
                ZDO targetZdo = ZDOMan.instance?.GetZDO(targetId);
                long ownerUid = targetZdo != null ? targetZdo.GetOwner() : 0L;
                // An owner of 0 means no ZDO or no owner. Sending to 0 would address every client,
                // as the Global methods do, so nothing is sent.
                if (ownerUid != 0L)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ownerUid, RpcForceJump, new object[] { velocity });
            }
        }

        #endregion

        /// <summary>씬 언로드 시 캐시 초기화</summary>
        public static void ClearCache()
        {
            // Resetting the flags makes the next ZNetScene/ZNet Awake re-cache and re-register
            // handlers on the new ZRoutedRpc instance.
            _cache.Clear();
            _safeToDestroy.Clear();
            _initialized = false;
            _rpcRegistered = false;

            Plugin.Log.LogInfo("[BossVFX] 캐시 초기화 완료 (씬 언로드)");
        }
    }

    // ZNetScene.Awake에서 초기화
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class BossVFXManager_ZNetScene_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // The catch keeps an error here from escaping into ZNetScene.Awake.
            try
            {
                BossVFXManager.Initialize();
                // ZNetScene 초기화 시점에 RPC 등록
                BossVFXManager.RegisterRpc();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossVFX] ZNetScene 초기화 실패: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    public static class BossVFXManager_ZNetScene_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                BossVFXManager.ClearCache();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] BossVFXManager_ZNetScene_OnDestroy_Patch — {ex}");
            }
        }
    }

    // BossVFXManager에서 ZRoutedRpc를 이용하기 때문에 ZNet에서 초기화
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class BossVFXManager_ZNet_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                // 재등록 시도 (RegisterRpc 内 _rpcRegistered 가드로 중복 등록 방지)
                BossVFXManager.RegisterRpc();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossVFX] ZNet RPC 등록 실패: {ex.Message}");
            }
        }
    }

}
