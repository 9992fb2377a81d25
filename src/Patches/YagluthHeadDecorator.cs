/*
 * Turns a spawned or reloaded head character into its decorated form. EnsureDecorated resolves the
 * owning boss, renames the head and sets its faction, and freezes its physics and AI. It then runs
 * SwapModel, StripChassisTraces and SetupWeapon before tagging the object with
 * YagluthHeadDecoratedMarker. SwapModel hides the original renderers, attaches the trophy mesh as
 * a centred child, shrinks the character's capsule collider to that mesh, and only then places the
 * timer text above the collider. SetupWeapon finds the boss item whose attack animation matches
 * the configured beam name, clones it through its drop prefab, speeds up the clone's projectile
 * and equips it on the head. Private fields are reached through cached reflection handles.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 일회성 마커 — 같은 객체에 꾸미기가 이중으로 적용되는 것을 막는다.
    /// </summary>
    internal sealed class YagluthHeadDecoratedMarker : MonoBehaviour
    {
    }

    /// <summary>
    /// 야글루스 머리의 외형/판정/무기 담당 — 프리팹 껍데기(Deathsquito) 위에
    /// 트로피 모델·콜라이더·무기를 갈아 끼운다.
    /// </summary>
    internal static class YagluthHeadDecorator
    {
        /// <summary>
        /// Each handle is resolved once; AccessTools.Field yields null when a field is missing, so
        /// every use below goes through ?. and skips that step instead of throwing.
        /// </summary>
        private static readonly FieldInfo s_attackField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_attack");
        private static readonly FieldInfo s_animField = AccessTools.Field(typeof(Attack), "m_attackAnimation");
        private static readonly FieldInfo s_velField = AccessTools.Field(typeof(Attack), "m_projectileVel");
        private static readonly FieldInfo s_velMinField = AccessTools.Field(typeof(Attack), "m_projectileVelMin");
        private static readonly FieldInfo s_colliderField = AccessTools.Field(typeof(Character), "m_collider");
        private static readonly FieldInfo s_factionField = AccessTools.Field(typeof(Character), "m_faction");
        private static readonly FieldInfo s_disableWhileSleepingField = AccessTools.Field(typeof(Character), "m_disableWhileSleeping");

        /// <summary>
        /// Static, so a missing trophy prefab is warned about only once per process, however many
        /// heads are spawned.
        /// </summary>
        private static bool s_trophyWarnLogged;

        /// <summary>
        /// 머리를 트로피 모델로 꾸민다 — 이름/팩션 교체, 물리/AI 정리, 콜라이더 축소,
        /// 야글루스 빔 아이템 장착, 색 힌트 적용. 꾸미기 실패는 즉시 롤백한다.
        /// 마커(YagluthHeadDecoratedMarker)로 일회성 보장.
        /// </summary>
        public static bool EnsureDecorated(Character headChar)
        {
            if (headChar == null) return false;
            GameObject headGo = headChar.gameObject;
            // The marker is added only after every step succeeds, so finding it means this object
            // is already fully decorated and returns true untouched.
            if (headGo.GetComponent<YagluthHeadDecoratedMarker>() != null) return true;

            Character boss = YagluthHeadState.ResolveBoss(headChar);
            // With no resolvable boss nothing is changed, and the caller sees an ordinary failure.
            if (boss == null) return false;

            // Read before the try block so the catch handler can still report the colour index.
            int colorIndex = YagluthHeadState.GetHeadColorIndex(headChar);
            try
            {
                headChar.m_name = "$bossadd_yagluth_head_name";
                s_factionField?.SetValue(headChar, Character.Faction.Boss);

                var rb = headGo.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Kinematic with no gravity keeps the head from falling or being pushed by
                    // physics, while interpolation smooths its rendered motion between physics
                    // steps.
                    rb.isKinematic = true;
                    rb.useGravity = false;
                    rb.interpolation = RigidbodyInterpolation.Interpolate;
                }

                MonsterAI monsterAI = headGo.GetComponent<MonsterAI>();
                if (monsterAI != null) monsterAI.enabled = false;

                s_disableWhileSleepingField?.SetValue(headChar, false);

                // Any exception thrown by these three calls lands in the catch below, which can
                // destroy the half-built object.
                SwapModel(headChar, headGo);
                StripChassisTraces(headGo);
                SetupWeapon(boss, headChar);

                int cIdx = YagluthHeadState.GetHeadColorIndex(headChar);
                // Only indices 0 to 3 get a colour hint; an unset or out-of-range index such as -1
                // leaves the head uncoloured.
                if (cIdx >= 0 && cIdx <= 3) YagluthHeadColorHint.Apply(headGo, YagluthHeadColors.Get()[cIdx]);

                // Added last, so a failure anywhere above leaves no marker behind.
                headGo.AddComponent<YagluthHeadDecoratedMarker>();
                Plugin.Log.LogInfo($"[GoblinKing:머리패턴] 외형/판정/무기 적용 완료 — 색 인덱스={cIdx}, " +
                                   $"정답={YagluthHeadState.IsHeadCorrect(headChar)}, 체력={headChar.GetHealth():F0}/{headChar.GetMaxHealth():F0} " +
                                   $"(신규 소환 또는 저장 후 재로드 복원 — 어느 쪽이든 동일 경로로 처리).");
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[GoblinKing:머리패턴] 머리 꾸미기 실패(색 인덱스={colorIndex}) — {e}");
                // Only the owning peer destroys the networked object through its ZNetView; other
                // peers just return false.
                if (headChar.IsOwner())
                {
                    // 반쯤 만들어진 머리를 월드에 남기지 않는다
                    headGo.GetComponent<ZNetView>()?.Destroy();
                    Plugin.Log.LogWarning("[GoblinKing:머리패턴] 꾸미기 실패한 머리를 즉시 제거함(반쯤 만들어진 상태로 남기지 않음).");
                }
                return false;
            }
        }

        /// <summary>
        /// 원본 메시를 숨기고 트로피 메시를 자식 오브젝트로 중앙 정렬해 붙인 뒤,
        /// 콜라이더를 맞추고 타이머 표시를 만든다.
        /// </summary>
        private static void SwapModel(Character headChar, GameObject headGo)
        {
            // If ZNetScene does not exist yet, ?. yields a null template and the swap is skipped,
            // keeping the original look.
            GameObject template = ZNetScene.instance?.GetPrefab(YagluthHeadFixedValues.TrophyPrefab);
            if (template == null)
            {
                if (!s_trophyWarnLogged)
                {
                    s_trophyWarnLogged = true;
                    Plugin.Log.LogWarning("[GoblinKing:머리패턴] 트로피 프리팹 'TrophyGoblinKing'를 찾을 수 없어 외형 교체 생략(원본 몬스터 모습 그대로 유지).");
                }
                return;
            }

            MeshFilter trophyFilter = template.GetComponentInChildren<MeshFilter>();
            MeshRenderer trophyRenderer = template.GetComponentInChildren<MeshRenderer>();
            // The first MeshFilter and MeshRenderer found in the trophy hierarchy are used; a
            // filter with no mesh counts as missing.
            if (trophyFilter == null || trophyRenderer == null || trophyFilter.sharedMesh == null)
            {
                Plugin.Log.LogWarning("[GoblinKing:머리패턴] 트로피 프리팹에서 MeshFilter/MeshRenderer를 찾을 수 없어 외형 교체 생략.");
                return;
            }

            // Inactive children are included so every original renderer is hidden; the new model
            // is created after this loop and stays visible.
            foreach (var r in headGo.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            Bounds meshBounds = trophyFilter.sharedMesh.bounds;
            float scale = YagluthConfig.HeadModelScale.Value;
            float yOffset = YagluthConfig.HeadModelYOffset.Value;

            var modelGo = new GameObject("YagluthHeadModel");
            modelGo.transform.SetParent(headGo.transform, false);
            // Subtracting the scaled bounds centre centres the mesh on the head, then yOffset
            // lifts it; e.g. centre (0, 0.5, 0), scale 2 and yOffset 1 give local position (0, 0,
            // 0).
            modelGo.transform.localPosition = new Vector3(
                -meshBounds.center.x * scale,
                yOffset - meshBounds.center.y * scale,
                -meshBounds.center.z * scale);
            modelGo.transform.localScale = Vector3.one * scale;

            var mf = modelGo.AddComponent<MeshFilter>();
            mf.sharedMesh = trophyFilter.sharedMesh;
            var mr = modelGo.AddComponent<MeshRenderer>();
            // Mesh and materials are assigned through the shared properties, so the trophy's
            // assets are referenced rather than instanced per head.
            mr.sharedMaterials = trophyRenderer.sharedMaterials;

            ResizeColliderToModel(headChar, headGo, meshBounds, scale, yOffset);

            // 머리 위 타이머 글자 — 콜라이더 크기 조정 뒤에 만들어야 높이를 정확히 읽는다
            var col = s_colliderField?.GetValue(headChar) as CapsuleCollider;
            CreateTimerDisplay(headGo, col);
        }

        /// <summary>콜라이더 위쪽에 빈 TextMesh를 띄우고 빌보드/타이머 마커를 붙인다.</summary>
        private static void CreateTimerDisplay(GameObject headGo, CapsuleCollider col)
        {
            var textGo = new GameObject("YagluthHeadTimerText");
            textGo.transform.SetParent(headGo.transform, false);
            // With a collider, the text sits 0.4 above the capsule top; e.g. centre y 1 and height
            // 2 give 1 + 1 + 0.4 = 2.4. Without a collider it falls back to a fixed height of 2.
            float height = col != null ? col.center.y + col.height * 0.5f + 0.4f : 2f;
            textGo.transform.localPosition = new Vector3(0f, height, 0f);

            var text = textGo.AddComponent<TextMesh>();
            text.characterSize = 0.3f * YagluthConfig.HeadTimerScale.Value;
            text.fontSize = 64;
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.color = Color.white;
            text.text = "";

            textGo.AddComponent<YagluthHeadTimerBillboard>();
            // The marker keeps a reference to the initially empty TextMesh through its Text
            // property.
            var marker = headGo.AddComponent<YagluthHeadTimerMarker>();
            marker.Text = text;
        }

        /// <summary>Character.m_collider(리플렉션)의 CapsuleCollider를 트로피 크기에 맞추고 나머지 콜라이더를 끈다.</summary>
        private static void ResizeColliderToModel(Character headChar, GameObject headGo, Bounds meshBounds, float scale, float yOffset)
        {
            var col = s_colliderField?.GetValue(headChar) as CapsuleCollider;
            if (col == null)
            {
                Plugin.Log.LogWarning("[GoblinKing:머리패턴] Character.m_collider(리플렉션)를 읽지 못함 — 콜라이더 크기 조정 생략(이름표/판정 위치가 어긋날 수 있음).");
                return;
            }

            float hitboxScale = YagluthConfig.HeadHitboxScale.Value;
            // Width takes the larger horizontal extent so the capsule covers the mesh on both X
            // and Z; e.g. mesh size (1, 2, 0.6), scale 1.5 and hitbox scale 1 give mw 1.5 and mh
            // 3.
            float mw = Mathf.Max(meshBounds.size.x, meshBounds.size.z) * scale * hitboxScale;
            float mh = meshBounds.size.y * scale * hitboxScale;
            // Radius is floored at 0.1 and height at twice the radius, the smallest valid capsule;
            // with mw 1.5 and mh 3 this gives radius 0.75 and height 3.
            col.radius = Mathf.Max(0.1f, mw * 0.5f);
            col.height = Mathf.Max(col.radius * 2f, mh);
            // The centre follows the model's vertical offset, since the model is centred around
            // yOffset.
            col.center = new Vector3(0f, yOffset, 0f);

            // 원본에 붙어있던 잔여 콜라이더 비활성화 — 엉뚱한 판정 방지
            int extra = 0;
            // Inactive and child colliders are included, so only the resized capsule stays
            // enabled.
            foreach (var other in headGo.GetComponentsInChildren<Collider>(true))
            {
                if (other == col) continue;
                other.enabled = false;
                extra++;
            }
            if (extra > 0) Plugin.Log.LogInfo($"[GoblinKing:머리패턴] Character.m_collider 외 잔여 콜라이더 {extra}개 비활성화(엉뚱한 판정 방지).");
        }

        /// <summary>원본 몬스터의 효과음과 드롭을 정리한다.</summary>
        private static void StripChassisTraces(GameObject headGo)
        {
            int audioOff = 0;
            // Inactive sources are included, so chassis sounds stay disabled even if their objects
            // are activated later.
            foreach (var src in headGo.GetComponentsInChildren<AudioSource>(true))
            {
                src.enabled = false;
                audioOff++;
            }

            var cd = headGo.GetComponent<CharacterDrop>();
            // The count is taken before Clear for the log; without a CharacterDrop it reports 0
            // and nothing is cleared.
            int dropCount = cd?.m_drops?.Count ?? 0;
            cd?.m_drops.Clear();

            Plugin.Log.LogInfo($"[GoblinKing:머리패턴] 체크시스 흔적 정리 — AudioSource {audioOff}개 비활성화, 드롭 {dropCount}개 제거.");
        }

        /// <summary>야글루스 인벤토리에서 빔 아이템을 찾아 복제본을 머리 인벤토리에 넣고 장착한다.</summary>
        private static void SetupWeapon(Character boss, Character head)
        {
            // Both boss and head must be Humanoid to reach inventories; otherwise the head gets no
            // weapon, but decoration still counts as successful.
            if (!(boss is Humanoid bossH) || !(head is Humanoid headH)) return;

            ItemDrop.ItemData bossItem = FindItemByAttackAnim(bossH, YagluthConfig.BeamAttackAnim.Value);
            if (bossItem == null)
            {
                Plugin.Log.LogError("[GoblinKing:머리패턴] 야글루스 인벤토리에서 빔 공격 아이템을 찾지 못해 머리가 무기 없이 소환됨(공격 안 함).");
                return;
            }

            ItemDrop.ItemData cloneShared = CloneItemForHeadBeam(bossItem);
            if (cloneShared == null) return;
            Inventory inv = headH.GetInventory();
            if (inv == null) return;
            // The head's inventory is emptied first, so the clone is its only item when it is
            // equipped.
            inv.RemoveAll();
            inv.AddItem(cloneShared);
            headH.EquipItem(cloneShared, false);
        }

        /// <summary>인벤토리 전체를 돌며 공격 애니메이션 이름이 일치하는 아이템을 찾는다.</summary>
        private static ItemDrop.ItemData FindItemByAttackAnim(Humanoid humanoid, string anim)
        {
            Inventory inv = humanoid.GetInventory();
            if (inv == null) return null;

            foreach (var item in inv.GetAllItems())
            {
                if (item?.m_shared == null) continue;
                Attack attack = s_attackField?.GetValue(item.m_shared) as Attack;
                // Returns the first match in inventory order; items whose Attack is missing or
                // whose animation name differs are skipped.
                if (attack != null && s_animField?.GetValue(attack) as string == anim)
                    return item;
            }
            return null;
        }

        /// <summary>빔 아이템의 드롭 프리팹을 비활성 상태로 복제해 독립된 ItemData를 얻고,
        /// 발사체 속도에 머리 전용 배율을 적용한다.</summary>
        private static ItemDrop.ItemData CloneItemForHeadBeam(ItemDrop.ItemData source)
        {
            GameObject prefab = source.m_dropPrefab;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[GoblinKing:머리패턴] 빔 아이템의 드롭 프리팹이 없어 클론 불가.");
                return null;
            }

            // 프리팹을 잠시 끈 채로 복제해 복제본의 Awake/Start가 돌지 않게 한다
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject cloneGO = Object.Instantiate(prefab);
            // The source prefab's active state is restored right after Instantiate, so later
            // spawns from it behave as before.
            prefab.SetActive(wasActive);
            cloneGO.name = prefab.name + "_YagluthHeadBeamClone";
            // Keeps the clone alive across scene loads, because the returned ItemData belongs to
            // the ItemDrop component on this clone.
            Object.DontDestroyOnLoad(cloneGO);
            cloneGO.SetActive(false);

            var itemDrop = cloneGO.GetComponent<ItemDrop>();
            ItemDrop.ItemData shared = itemDrop?.m_itemData;
            if (shared?.m_shared == null)
            {
                Plugin.Log.LogWarning($"[GoblinKing:머리패턴] '{prefab.name}' 클론 실패.");
                Object.Destroy(cloneGO);
                return null;
            }

            Attack attack = s_attackField?.GetValue(shared.m_shared) as Attack;
            if (attack != null)
            {
                // Scales the Attack read from the clone's data; e.g. a velocity of 40 with a
                // multiplier of 0.5 becomes 20, and the minimum velocity is scaled the same way.
                if (s_velField?.GetValue(attack) is float v) s_velField.SetValue(attack, v * YagluthConfig.HeadBeamSpeedMultiplier.Value);
                if (s_velMinField?.GetValue(attack) is float vm) s_velMinField.SetValue(attack, vm * YagluthConfig.HeadBeamSpeedMultiplier.Value);
            }
            else
            {
                Plugin.Log.LogWarning("[GoblinKing:머리패턴] 클론된 빔 아이템에서 Attack을 찾지 못해 속도 조절 생략.");
            }

            return shared;
        }
    }
}
