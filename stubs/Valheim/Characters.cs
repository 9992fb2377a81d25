// Stand-in for Valheim's characters, combat, AI, abilities and status effects; plain, single player.
using UnityEngine;

public class Character : MonoBehaviour { public void OnDeath() { } public void Damage(HitData hit) { } public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod) { } }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class Attack { public bool Start() { return true; } }
public class HitData { public enum DamageModifier { Normal } public struct DamageTypes { } }
public class ItemDrop : MonoBehaviour { public class ItemData { public class SharedData { } } }
public class Projectile : MonoBehaviour { public void Setup() { } }
public class SpawnAbility : MonoBehaviour { public void Setup() { } }
public class TriggerSpawnAbility : MonoBehaviour { }
public class TeleportAbility : MonoBehaviour { public void Setup() { } }
public class StatusEffect : ScriptableObject { public virtual void Setup(Character character) { } public virtual void UpdateStatusEffect(float dt) { } public virtual void Stop() { } public virtual void ResetTime() { } }
public class SEMan { public StatusEffect AddStatusEffect(StatusEffect statusEffect) { return null; } }
public class ZSyncAnimation : MonoBehaviour { public void SetTrigger(string name) { } }
