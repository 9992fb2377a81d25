// Stand-in for Valheim's combat: HitData, Attack, projectiles and spawn/teleport abilities; plain, single player.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One hit: damage by type, push, stagger, status effect and attacker.</summary>
public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    /// <summary>Damage amounts by type.</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    /// <summary>A creature's resistance to each damage type.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public bool HaveAttacker() { return !m_attacker.IsNone(); }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }

    /// <summary>Scales each damage type by the target's modifier.</summary>
    public void ApplyResistance(DamageModifiers modifiers)
    {
        m_damage.m_blunt *= Factor(modifiers.m_blunt);
        m_damage.m_slash *= Factor(modifiers.m_slash);
        m_damage.m_pierce *= Factor(modifiers.m_pierce);
        m_damage.m_chop *= Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= Factor(modifiers.m_pickaxe);
        m_damage.m_fire *= Factor(modifiers.m_fire);
        m_damage.m_frost *= Factor(modifiers.m_frost);
        m_damage.m_lightning *= Factor(modifiers.m_lightning);
        m_damage.m_poison *= Factor(modifiers.m_poison);
        m_damage.m_spirit *= Factor(modifiers.m_spirit);
    }

    private static float Factor(DamageModifier mod)
    {
        switch (mod)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }
}

/// <summary>
/// An attack definition of a weapon. A started copy runs it: the animation trigger, then at the
/// clip's "OnAttackTrigger" event (half the clip without one; 0.5 s of 1 s without a clip) the hit
/// (melee, area, projectile bursts or the ability prefab), then Stop when the animation ends.
/// </summary>
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public bool m_attach;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public float m_raiseSkillAmount = 1f;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public bool m_attackDone;
    [NonSerialized] public int m_projectileBurstsFired;

    private bool m_projectileAttackStarted;
    private float m_projectileFireTimer;
    private Animator m_animator;
    private AnimationClip m_clip;
    private float m_time;
    private float m_hitTime = 0.5f;
    private float m_length = 1f;
    private bool m_triggered;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_animator = character.GetComponentInChildren<Animator>();
        if (!string.IsNullOrEmpty(m_attackAnimation) && character.m_zanim != null) character.m_zanim.SetTrigger(m_attackAnimation);
        AnimatorClipInfo[] clips = m_animator != null ? m_animator.GetCurrentAnimatorClipInfo(0) : new AnimatorClipInfo[0];
        if (clips.Length > 0 && clips[0].clip.length > 0f)
        {
            m_clip = clips[0].clip;
            m_length = m_clip.length;
            m_hitTime = m_length * 0.5f;
            foreach (AnimationEvent e in m_clip.events)
            {
                if (e.functionName == "OnAttackTrigger") m_hitTime = e.time;
            }
        }
        return true;
    }

    /// <summary>Advances the attack with its animation (Humanoid calls this each owner frame).</summary>
    public void Update(float dt)
    {
        if (m_attackDone) return;
        if (m_clip != null)
        {
            AnimatorClipInfo[] clips = m_animator.GetCurrentAnimatorClipInfo(0);
            bool playing = clips.Length > 0 && clips[0].clip == m_clip;
            m_time = playing ? m_animator.GetCurrentAnimatorStateInfo(0).normalizedTime * m_length : m_length;
        }
        else
        {
            m_time += dt * (m_animator != null ? m_animator.speed : 1f);
        }
        // The hit fires once the clip time tracked here passes m_hitTime. In Valheim, the clip's
        // animation event calls OnAttackTrigger through the character's animation-event component
        // instead.
        if (!m_triggered && m_time >= m_hitTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        if (m_projectileAttackStarted) UpdateProjectile(dt);
        if (m_time >= m_length && (!m_projectileAttackStarted || m_projectileBurstsFired >= m_projectileBursts)) Stop();
    }

    public bool IsDone()
    {
        return m_attackDone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
                m_projectileAttackStarted = true;
                m_projectileFireTimer = 0f;
                break;
        }
    }

    /// <summary>Hits the characters in front within range and angle (or attaches to the first).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        HitAround(m_attackAngle * 0.5f);
    }

    /// <summary>Hits every character within range around the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        HitAround(180f);
    }

    private void HitAround(float halfAngle)
    {
        Vector3 origin = m_character.transform.position;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_character || c.IsDead() || (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, c))) continue;
            Vector3 to = c.transform.position - origin;
            to.y = 0f;
            if (to.magnitude - c.GetRadius() > m_attackRange) continue;
            if (to.sqrMagnitude > 0.01f && Vector3.Angle(m_character.transform.forward, to) > halfAngle) continue;
            if (m_attach)
            {
                TryAttach(c, c.GetCenterPoint());
                return;
            }
            HitData hit = CreateHitData();
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = to.normalized;
            c.Damage(hit);
        }
    }

    /// <summary>Fires the next burst when the burst timer runs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateProjectile(float dt)
    {
        if (m_projectileBurstsFired >= m_projectileBursts) return;
        m_projectileFireTimer -= dt;
        if (m_projectileFireTimer > 0f) return;
        m_projectileFireTimer = m_burstInterval;
        FireProjectileBurst();
    }

    /// <summary>One burst: the projectile (or ability) prefab aimed at the AI's target, each set up like a projectile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        m_projectileBurstsFired++;
        if (m_attackProjectile == null || m_character == null) return;
        Transform t = m_character.transform;
        Vector3 origin = m_character.GetCenterPoint() + t.forward * (m_character.GetRadius() + 0.5f);
        BaseAI ai = m_character.GetComponent<BaseAI>();
        Character target = ai != null ? ai.GetTargetCreature() : null;
        Vector3 aim = target != null ? (target.GetCenterPoint() - origin).normalized : t.forward;
        Vector3 velocity = aim * m_projectileVel;
        Projectile flying = m_attackProjectile.GetComponent<Projectile>();
        if (flying != null && target != null)
        {
            // Lobbed: rises by what gravity takes off during the straight flight time.
            float time = Vector3.Distance(origin, target.GetCenterPoint()) / Mathf.Max(1f, m_projectileVel);
            velocity += Vector3.up * (0.5f * flying.m_gravity * time);
        }
        for (int i = 0; i < m_projectiles; i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(aim));
            IProjectile projectile = go.GetComponent<IProjectile>();
            if (projectile != null) projectile.Setup(m_character, velocity, -1f, CreateHitData(), m_weapon, null);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAttach(Character hitCharacter, Vector3 hitPoint)
    {
        return hitCharacter != null && !hitCharacter.IsDead();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
        m_attackDone = true;
    }

    private HitData CreateHitData()
    {
        ItemDrop.ItemData.SharedData s = m_weapon.m_shared;
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_pushForce = s.m_attackForce,
            m_blockable = s.m_blockable,
            m_dodgeable = s.m_dodgeable,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        if (s.m_attackStatusEffect != null && UnityEngine.Random.value <= s.m_attackStatusEffectChance) hit.m_statusEffectHash = s.m_attackStatusEffect.NameHash();
        hit.SetAttacker(m_character);
        return hit;
    }
}

/// <summary>Something an attack launches (projectile or ability).</summary>
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>
/// A projectile: flies (gravity pulls it down), hits the first enemy capsule on its way or the
/// ground, damages what it hit, spawns its on-hit prefab and goes.
/// </summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_gravity;
    public float m_rayRadius = 0.1f;
    public float m_ttl = 4f;
    public float m_aoe;
    public GameObject m_spawnOnHit;
    [NonSerialized] public Character m_owner;

    private Vector3 m_vel;
    private HitData m_originalHitData;
    private bool m_started;
    private bool m_didHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null) m_damage = hitData.m_damage;
        m_originalHitData = hitData ?? new HitData { m_blockable = true, m_dodgeable = true, m_hitType = HitData.HitType.EnemyHit };
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
        m_started = true;
    }

    private void FixedUpdate()
    {
        if (!m_started || m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            ZNetScene.Remove(gameObject);
            return;
        }
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * dt;
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel);
        // Only character capsules and the terrain height are tested here, by sampling points along
        // the step. Valheim's projectile instead sphere-casts along its velocity against its ray
        // mask, so it also stops on buildings, static objects and other colliders. This one flies
        // through them.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_owner || c.IsDead() || c.m_collider == null || !c.m_collider.enabled || !IsTarget(c)) continue;
            if (HitsCapsule(from, to, c.m_collider, out Vector3 point))
            {
                OnHit(c.m_collider, point, false, -m_vel.normalized);
                return;
            }
        }
        float ground = Character.GroundHeight(to);
        // Ground contact here is a height check with the water flag always false. Valheim's
        // projectile can also report a water hit.
        if (to.y <= ground) OnHit(null, new Vector3(to.x, ground, to.z), false, Vector3.up);
    }

    /// <summary>Whether the segment passes within the capsule (bounds) plus the ray radius; samples along the segment.</summary>
    private bool HitsCapsule(Vector3 from, Vector3 to, CapsuleCollider capsule, out Vector3 point)
    {
        Bounds b = capsule.bounds;
        float radius = Mathf.Max(b.extents.x, b.extents.z);
        float low = b.center.y - b.extents.y + radius;
        float high = b.center.y + b.extents.y - radius;
        for (int i = 0; i <= 4; i++)
        {
            point = Vector3.Lerp(from, to, i / 4f);
            Vector3 axis = new Vector3(b.center.x, Mathf.Clamp(point.y, low, Mathf.Max(low, high)), b.center.z);
            if (Vector3.Distance(point, axis) <= radius + m_rayRadius) return true;
        }
        point = to;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character character = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (character != null) DamageCharacter(character, hitPoint);
        if (m_aoe > 0f)
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c != character && c != m_owner && !c.IsDead() && IsTarget(c) && Vector3.Distance(c.GetCenterPoint(), hitPoint) <= m_aoe + c.GetRadius()) DamageCharacter(c, hitPoint);
            }
        }
        if (m_spawnOnHit != null)
        {
            GameObject go = Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
            IProjectile projectile = go.GetComponent<IProjectile>();
            if (projectile != null) projectile.Setup(m_owner, m_vel, -1f, null, null, null);
        }
        ZNetScene.Remove(gameObject);
    }

    private void DamageCharacter(Character character, Vector3 hitPoint)
    {
        HitData hit = m_originalHitData.Clone();
        hit.m_damage = m_damage;
        hit.m_point = hitPoint;
        hit.m_dir = m_vel.normalized;
        if (m_owner != null) hit.SetAttacker(m_owner);
        character.Damage(hit);
    }

    private bool IsTarget(Character c)
    {
        return m_owner == null || m_owner.IsPlayer() || BaseAI.IsEnemy(m_owner, c);
    }
}

/// <summary>Spawns several prefabs around its owner's target; projectiles among them come down on it.</summary>
public class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public float m_spawnRadius = 3f;
    public float m_spawnHeight = 20f;
    public float m_projectileVelocity = 20f;

    private Character m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        int count = UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn);
        for (int i = 0; i < count && m_spawnPrefab.Length > 0; i++)
        {
            if (!FindTarget(out Vector3 point, i, count)) continue;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
            point += new Vector3(offset.x, 0f, offset.y);
            GameObject prefab = m_spawnPrefab[UnityEngine.Random.Range(0, m_spawnPrefab.Length)];
            bool projectile = prefab.GetComponent<Projectile>() != null;
            GameObject go = Instantiate(prefab, projectile ? point + Vector3.up * m_spawnHeight : point, Quaternion.identity);
            if (projectile) SetupProjectile(go.GetComponent<Projectile>(), point);
        }
        ZNetScene.Remove(gameObject);
    }

    /// <summary>The owner's AI target (this ability's own spot without one).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindTarget(out Vector3 point, int i, int spawnCount)
    {
        BaseAI ai = m_owner != null ? m_owner.GetComponent<BaseAI>() : null;
        Character target = ai != null ? ai.GetTargetCreature() : null;
        point = target != null ? target.transform.position : transform.position;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupProjectile(Projectile projectile, Vector3 targetPoint)
    {
        Vector3 dir = (targetPoint - projectile.transform.position).normalized;
        projectile.Setup(m_owner, dir * m_projectileVelocity, -1f, null, null, null);
    }
}

/// <summary>Triggers the spawners around its owner (the Queen's call); there are none here, so it only goes.</summary>
public class TriggerSpawnAbility : MonoBehaviour, IProjectile
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        ZNetScene.Remove(gameObject);
    }
}

/// <summary>Teleports its owner next to its AI target (the Queen's tunnel).</summary>
public class TeleportAbility : MonoBehaviour, IProjectile
{
    public float m_maxTeleportRange = 50f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        BaseAI ai = owner != null ? owner.GetComponent<BaseAI>() : null;
        Character target = ai != null ? ai.GetTargetCreature() : null;
        if (target != null && Vector3.Distance(owner.transform.position, target.transform.position) <= m_maxTeleportRange)
        {
            Vector3 away = owner.transform.position - target.transform.position;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            Vector3 pos = target.transform.position + away * (target.GetRadius() + owner.GetRadius() + 2f);
            pos.y = Character.GroundHeight(pos);
            owner.transform.position = pos;
        }
        ZNetScene.Remove(gameObject);
    }
}

/// <summary>An area that damages characters inside it (the mod only removes it from effect clones).</summary>
public class Aoe : MonoBehaviour
{
}

/// <summary>Plays effects where its object collides (no collisions here; the mod strips it from the ice shard).</summary>
public class ImpactEffect : MonoBehaviour
{
}
