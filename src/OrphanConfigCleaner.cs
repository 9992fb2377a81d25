/*
 * Deletes a fixed list of [The Queen] settings from the BepInEx config file so they stop appearing
 * as orphaned entries in the configuration UI. Clean walks every listed section and key, asks the
 * ConfigFile to remove it, and collects a label for each one that was actually present. It saves
 * the file and writes one log line only when something was removed, so a file that is already
 * clean is neither rewritten nor logged about. The list holds keys from several feature groups as
 * well as divider labels, all under one section.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace bossadd
{
    /// <summary>
    /// [The Queen] 섹션에서 코드가 더 이상 바인딩하지 않는 설정 항목을 설정 파일에서 제거해
    /// Configuration Manager에 고아 항목이 표시되지 않게 함. 기능 코드에는 영향 없음.
    /// </summary>
    internal static class OrphanConfigCleaner
    {
        /// <summary>
        /// Every listed entry uses this one section name. Keys under any other section name in the
        /// file are not matched.
        /// </summary>
        private const string QueenSection = "The Queen";

        // 더 이상 사용하지 않는 설정 항목 목록.
        private static readonly (string section, string key)[] s_orphans = new[]
        {
            (QueenSection, "(Poison Field) Enabled"),
            (QueenSection, "(Poison Field) MoveInterval"),
            (QueenSection, "(Poison Field) Duration"),
            (QueenSection, "(Poison Field) Radius"),
            (QueenSection, "(Poison Field) DamagePerTick"),
            (QueenSection, "(Poison Field) TickInterval"),
            (QueenSection, "(Poison Field) MaxZones"),
            (QueenSection, "(Poison Field) VFX"),
            (QueenSection, "(Poison Field) VFXScale"),
            (QueenSection, "(Breath Summon) DebugScan"),
            (QueenSection, "(Lurker Spikes) Enabled"),
            (QueenSection, "(Lurker Spikes) HPThreshold"),
            (QueenSection, "(Lurker Spikes) HPThresholdMessage"),
            (QueenSection, "(Lurker Spikes) MinInterval"),
            (QueenSection, "(Lurker Spikes) StartBeforeEnd"),
            (QueenSection, "(Lurker Spikes) CountMin"),
            (QueenSection, "(Lurker Spikes) CountMax"),
            (QueenSection, "(Lurker Spikes) TargetRange"),
            (QueenSection, "(Lurker Spikes) RadiusMin"),
            (QueenSection, "(Lurker Spikes) RadiusMax"),
            (QueenSection, "(Lurker Spikes) MinSpacing"),
            (QueenSection, "(Lurker Spikes) RainDuration"),
            (QueenSection, "(Lurker Spikes) WarnTime"),
            (QueenSection, "(Lurker Spikes) CircleRadius"),
            (QueenSection, "(Lurker Spikes) CircleColor"),
            (QueenSection, "(Lurker Spikes) Damage"),
            (QueenSection, "(Lurker Spikes) DamageType"),
            (QueenSection, "(Lurker Spikes) PushForce"),
            (QueenSection, "(Lurker Spikes) SpikeVFX"),
            (QueenSection, "(Lurker Spikes) SpikeHeight"),
            (QueenSection, "(Lurker Spikes) SpikeScale"),
            (QueenSection, "(Lurker Spikes) SpikeSizeMultiplier"),
            (QueenSection, "(Lurker Spikes) SpikeLifetime"),
            (QueenSection, "(Lurker Spikes) SpikeTiltMax"),
            (QueenSection, "(Lurker Spikes) SpikeSFX"),
            (QueenSection, "(Venom Paralysis) MouthBone"),
            (QueenSection, "(Venom Paralysis) MouthLightColor"),
            (QueenSection, "(Venom Paralysis) MouthLightRange"),
            (QueenSection, "(Venom Paralysis) MouthLightIntensity"),
            (QueenSection, "(Venom Paralysis) MouthVFX"),
            (QueenSection, "(Venom Paralysis) MouthVFXScale"),
            (QueenSection, "(Legion) DebugScan"),
            (QueenSection, "(Divider) LS1"),
            (QueenSection, "(Divider) LS2"),
            (QueenSection, "(Divider) LS3"),
            (QueenSection, "(Divider) LS4"),
            (QueenSection, "(Divider) LS5"),
            (QueenSection, "(Roar Knockback) PushForce"),
            (QueenSection, "(Legion) NestSpawnPrefabs"),
            (QueenSection, "(Legion) RoomMaxMonsters"),
            (QueenSection, "(Legion) PlacementRadius"),
            (QueenSection, "(Legion) BurrowVFXTrigger"),
            (QueenSection, "(Hive Awakening) Enabled"),
            (QueenSection, "(Hive Awakening) StageCount"),
            (QueenSection, "(Hive Awakening) HPThresholdMessage"),
            (QueenSection, "(Hive Awakening) NestCount"),
            (QueenSection, "(Hive Awakening) NestHealth"),
            (QueenSection, "(Hive Awakening) NestVisualPrefab"),
            (QueenSection, "(Hive Awakening) NestSpawnPrefabs"),
            (QueenSection, "(Hive Awakening) NestSpawnInterval"),
            (QueenSection, "(Hive Awakening) NestSpawnCount"),
            (QueenSection, "(Hive Awakening) RoomMaxMonsters"),
            (QueenSection, "(Hive Awakening) QueenScaleMultiplier"),
            (QueenSection, "(Hive Awakening) QueenSpeedMultiplier"),
            (QueenSection, "(Hive Awakening) PlacementRadius"),
            (QueenSection, "(Hive Awakening) MinDistanceFromQueen"),
            (QueenSection, "(Hive Awakening) MinDistanceFromPlayers"),
            (QueenSection, "(Hive Awakening) MinNestSeparation"),
            (QueenSection, "(Hive Awakening) NestDestroyedMessage"),
            (QueenSection, "(Hive Awakening) AllNestsDestroyedMessage"),
            (QueenSection, "(Hive Awakening) NestDestroyedVFX"),
            (QueenSection, "(Hive Awakening) HiveActivateVFX"),
            (QueenSection, "(Hive Awakening) HiveActivateVFXScale"),
            (QueenSection, "(Spawner Dev) Enabled"),
            (QueenSection, "(Spawner Dev) RecordKey"),
            (QueenSection, "(Spawner Dev) UndoKey"),
            (QueenSection, "(Spawner Dev) ClearKey"),
            (QueenSection, "(Spawner Dev) ScanFloorsKey"),
            (QueenSection, "(Spawner Dev) ShowMarkers"),
            (QueenSection, "(Spawner Dev) MarkerVFX"),
            (QueenSection, "(Spawner Dev) VanillaSpawnerMarkerVFX"),
            (QueenSection, "(Spawner Dev) MaxAltarDistance"),
            (QueenSection, "(Spawner Dev) ScanRadius"),
            (QueenSection, "(Spawner Dev) ScanStep"),
            (QueenSection, "(Divider) 0"),
            (QueenSection, "(Hive Debug) EnableHealthFloor"),
            (QueenSection, "(Hive Debug) EnableFleeMovement"),
            (QueenSection, "(Hive Debug) EnableAttackBlock"),
            (QueenSection, "(Hive Debug) EnableVisualTick"),
            (QueenSection, "(Hive Debug) EnableNestTick"),
            (QueenSection, "(Hive Debug) PlayerMovementDiagnostics"),
            (QueenSection, "(Breath Summon) Enabled"),
            (QueenSection, "(Breath Summon) VFXTrigger"),
            (QueenSection, "(Breath Summon) Chance"),
            (QueenSection, "(Breath Summon) Prefab"),
            (QueenSection, "(Breath Summon) Count"),
            (QueenSection, "(Breath Summon) Level"),
            (QueenSection, "(Breath Summon) Scale"),
            (QueenSection, "(Breath Summon) VFX"),
            (QueenSection, "(Thorn Frenzy) ChaseCount"),
            (QueenSection, "(Thorn Frenzy) ChaseInterval"),
            (QueenSection, "(Thorn Frenzy) RadiusMin"),
            (QueenSection, "(Thorn Frenzy) RadiusMax"),
            (QueenSection, "(Divider) U1"),
            (QueenSection, "(Divider) U2"),
            (QueenSection, "(Divider) U3"),
            (QueenSection, "(Divider) U4"),
            (QueenSection, "(Divider) 3"),
            (QueenSection, "(Divider) H1"),
            (QueenSection, "(Divider) VP1"),
            (QueenSection, "(Divider) VP2"),
            (QueenSection, "(Divider) VP3"),
            (QueenSection, "(Slap Tempo) WindupSpeedMin"),
            (QueenSection, "(Slap Tempo) WindupSpeedMax"),
        };

        /// <summary>
        /// Removals act on the given ConfigFile object, and nothing reaches disk until Save below.
        /// Running it again after a successful run finds none of the keys, so it does no work
        /// beyond the lookups.
        /// </summary>
        public static void Clean(ConfigFile cfg)
        {
            // Holds labels in the form "[The Queen] (Lurker Spikes) Enabled". They are used both
            // to decide whether to save and to build the log text.
            var removed = new System.Collections.Generic.List<string>();
            // Deconstructs each (section, key) tuple. The array is read in declared order, so the
            // log lists removed keys in that same order.
            foreach (var (section, key) in s_orphans)
            {
                // 설정 파일에 아직 남아 있는 정의만 Remove()가 true.
                if (cfg.Remove(new ConfigDefinition(section, key)))
                    removed.Add($"[{section}] {key}");
            }

            // 제거된 항목이 있으면 파일에 반영.
            if (removed.Count > 0)
            {
                // Writes the file from the ConfigFile's current contents, which no longer include
                // the removed definitions. It is skipped when nothing was removed, so an unchanged
                // file is not rewritten.
                cfg.Save();
                // Example: if the file still held three Lurker Spikes keys, the message reports 3
                // and lists their three labels joined by commas.
                Plugin.Log.LogInfo($"[설정 정리] 고아 설정 {removed.Count}개 제거 — " + string.Join(", ", removed) + ".");
            }
        }
    }
}
