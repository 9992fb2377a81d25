// Stand-in for Valheim's characters (Character, Humanoid, Player), their AI, status effects and items; plain, single player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A living creature or player. Health lives in the ZDO; damage goes Damage → RPC_Damage →
/// ApplyDamage, and CustomFixedUpdate notices death (CheckDeath → OnDeath → ZNetScene.Destroy).
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Boss }

    private const float Gravity = 20f;
    private const float FlyAltitude = 10f;
    private const float StaggerDamageFactor = 0.3f;

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public string m_bossEvent = "";
    public float m_health = 10f;
    public float m_speed = 2f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    public float m_turnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_swimSpeed = 2f;
    public float m_swimTurnSpeed = 100f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_flyTurnSpeed = 12f;
    public bool m_flying;
    public HitData.DamageModifiers m_damageModifiers;
    public CapsuleCollider m_collider;
    public bool m_disableWhileSleeping;
    public ZSyncAnimation m_zanim;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir;
    protected bool m_run;
    protected float m_dodgeTimer;
    private Vector3 m_velocity;
    private Vector3 m_pushVelocity;
    private bool m_onGround = true;
    private bool m_dead;
    private float m_staggerTimer;
    private float m_staggerDamage;

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_collider == null) m_collider = GetComponent<CapsuleCollider>();
        if (m_zanim == null) m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void FixedUpdate()
    {
        if (IsOwner()) CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>Per-frame work of the owner: effects, timers, movement, attacks and the death check.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_dead) return;
        m_seman.Update(fixedDeltaTime);
        m_staggerTimer -= fixedDeltaTime;
        m_dodgeTimer -= fixedDeltaTime;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * StaggerDamageFactor * fixedDeltaTime / 5f);
        UpdateCharacter(fixedDeltaTime);
        UpdateMotion(fixedDeltaTime);
        CheckDeath();
    }

    /// <summary>Subclass work each owner frame (attacks, encumbrance).</summary>
    protected virtual void UpdateCharacter(float dt) { }

    /// <summary>Walks, flies or falls along the move direction, turns toward the look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        float speed = m_flying ? m_flyFastSpeed : m_run ? m_runSpeed : m_walkSpeed;
        if (IsStaggering()) speed = 0f;
        speed = m_seman.ModifySpeed(speed);
        if (!m_flying) m_velocity.y -= Gravity * dt;
        Vector3 velocity = m_moveDir * speed + m_velocity + m_pushVelocity;
        m_pushVelocity *= (float)Math.Exp(-5f * dt);
        if (m_body != null)
        {
            m_body.velocity = velocity;
            velocity = m_body.isKinematic ? Vector3.zero : m_body.velocity;
        }
        Vector3 pos = transform.position + velocity * dt;
        float ground = GroundHeight(pos);
        if (m_flying)
        {
            pos.y += Mathf.Clamp(ground + FlyAltitude - pos.y, -5f * dt, 5f * dt);
            m_velocity.y = 0f;
        }
        m_onGround = !m_flying && pos.y <= ground + 0.01f;
        if (m_onGround)
        {
            pos.y = ground;
            m_velocity = Vector3.zero;
        }
        transform.position = pos;
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 0.0001f)
        {
            float turn = m_flying ? m_flyTurnSpeed * 10f : m_turnSpeed;
            transform.rotation = Quaternion.LookRotation(Vector3.RotateTowards(transform.forward, look, turn * Mathf.Deg2Rad * dt, 0f));
        }
    }

    internal static float GroundHeight(Vector3 p)
    {
        return ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h) ? h : 0f;
    }

    private void CheckDeath()
    {
        if (!m_dead && GetHealth() <= 0f) OnDeath();
    }

    /// <summary>Sends the hit to the owner of this character (always this machine).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>The owner's damage handling: dodge, block, status effect, resistances, health, stagger, push.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || m_dead || GetHealth() <= 0f) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return;
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        if (attacker != null && m_baseAI is MonsterAI ai) ai.SetTarget(attacker);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        hit.ApplyResistance(m_damageModifiers);
        ApplyDamage(hit, true, true);
        if (!IsStaggering() && hit.m_staggerMultiplier > 0f)
        {
            m_staggerDamage += hit.GetTotalDamage() * hit.m_staggerMultiplier;
            if (m_staggerDamage >= GetMaxHealth() * StaggerDamageFactor)
            {
                m_staggerDamage = 0f;
                Stagger(hit.m_dir);
            }
        }
        ApplyPushback(hit);
    }

    /// <summary>Pushes along the hit direction; the push fades out over about a second (distance = strength / 5).</summary>
    private void ApplyPushback(HitData hit)
    {
        if (hit.m_pushForce <= 0f) return;
        float mass = m_body != null ? Mathf.Max(0.01f, m_body.mass) : 10f;
        float equipment = this is Player player ? player.GetEquipmentMovementModifier() : 0f;
        float strength = hit.m_pushForce * Mathf.Clamp01(1f + equipment) / mass * 2.5f;
        Vector3 push = new Vector3(hit.m_dir.x, 0f, hit.m_dir.z).normalized * strength;
        if (push.magnitude > m_pushVelocity.magnitude) m_pushVelocity = push;
    }

    /// <summary>Takes the hit's (already resisted) damage off the health kept in the ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead || m_nview == null || !m_nview.IsValid()) return;
        // The showDamageText, triggerEffects and mod arguments are ignored; the game also shows
        // damage text and plays hit effects.
        float damage = hit.GetTotalDamage();
        if (damage <= 0.1f) return;
        SetHealth(GetHealth() - damage);
    }

    /// <summary>Characters without a shield cannot block.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    /// <summary>Dies: marks the character dead and removes it from the world; a player's body stays until the respawn replaces it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("dead", true);
        if (IsPlayer()) return;
        ZNetScene.Remove(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }

    /// <summary>Sets the level; max health becomes the base health times the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (level < 1 || m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("level", level);
        SetMaxHealth(m_health * level);
        SetHealth(GetMaxHealth());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StopEmote()
    {
    }

    /// <summary>Throws the character with the given velocity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceJump(Vector3 vel, bool effects = true)
    {
        m_velocity = vel;
        m_onGround = false;
        transform.position += Vector3.up * 0.02f;
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : GetMaxHealth();
    }

    public float GetMaxHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    }

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    public void Heal(float hp, bool showText = true)
    {
        // The showText argument is ignored, so no heal text appears.
        if (!m_dead && hp > 0f) SetHealth(GetHealth() + hp);
    }

    public virtual bool IsPlayer() { return false; }
    public bool IsOwner() { return m_nview != null && m_nview.IsOwner(); }
    public bool IsDead() { return m_dead; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public Vector3 GetCenterPoint() { return m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up; }
    public string GetHoverName() { return Localization.instance.Localize(m_name); }
    public float GetRadius() { return m_collider != null ? m_collider.radius : 0.5f; }
    public SEMan GetSEMan() { return m_seman; }
    public virtual bool InAttack() { return false; }
    public virtual bool IsBlocking() { return false; }
    public bool IsDodgeInvincible() { return m_dodgeTimer > 0f; }
    public bool IsFlying() { return m_flying; }
    public bool IsOnGround() { return m_onGround; }
    public bool IsStaggering() { return m_staggerTimer > 0f; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetLookDir(Vector3 dir) { m_lookDir = dir; }
    public void SetRun(bool run) { m_run = run; }
}

/// <summary>A character that carries items, equips a weapon and attacks with it.</summary>
public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];

    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public float m_blockTimer = 9999f;
    protected bool m_blocking;
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;

    private void Start()
    {
        if (!IsPlayer() && IsOwner()) GiveDefaultItems();
    }

    /// <summary>Puts the default items into the inventory and equips the first (no creature here has random weapons).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
            if (m_rightItem == null) EquipItem(item, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Only the right hand is filled and the equip-effects flag is ignored, whereas the game
        // places an item by its type into its own slot (armour, shield, two-handed weapon and so
        // on).
        if (item == null || InAttack()) return false;
        m_rightItem = item;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && m_rightItem == item) m_rightItem = null;
    }

    /// <summary>Starts an attack with the equipped weapon (a copy of its attack definition).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InDodge() || IsStaggering() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    /// <summary>
    /// Blocks with the current blocker: its block power comes off the damage (all of it on a parry,
    /// within 0.25 s of raising it), and a blocked hit brings no status effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0.5f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer < 0.25f;
        float power = blocker.m_shared.m_blockPower * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalDamage();
        if (total > 0f) hit.ApplyModifier(parry ? 0f : Mathf.Max(0f, total - power) / total);
        hit.m_statusEffectHash = 0;
        hit.m_pushForce *= 0.5f;
        if (parry && attacker != null) attacker.Stagger(-hit.m_dir);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // Every item is equipped; the game also eats food, drinks potions and applies consumables
        // here.
        EquipItem(item);
    }

    protected override void UpdateCharacter(float dt)
    {
        m_blockTimer = m_blocking ? m_blockTimer + dt : 9999f;
        if (m_currentAttack == null) return;
        if (IsStaggering()) m_currentAttack.Stop();
        else m_currentAttack.Update(dt);
        if (m_currentAttack.IsDone()) m_currentAttack = null;
    }

    public override bool InAttack() { return m_currentAttack != null && !m_currentAttack.IsDone(); }
    public override bool IsBlocking() { return m_blocking && !InAttack(); }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && m_rightItem == item; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }
    /// <summary>
    /// Always the right-hand item, while the game blocks with the left-hand shield when one is
    /// equipped and falls back to the weapon otherwise.
    /// </summary>
    public ItemDrop.ItemData GetCurrentBlocker() { return m_rightItem; }
    public Inventory GetInventory() { return m_inventory; }
    public bool InDodge() { return m_dodgeTimer > 0f; }
}

/// <summary>The player's character; the host drives it through SetControls.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private string m_emote = "";
    private float m_emoteTimer;

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        var fists = new ItemDrop.ItemData();
        fists.m_shared.m_name = "Unarmed";
        m_inventory.AddItem(fists);
        m_rightItem = fists;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    /// <summary>The player dies like any character; the host respawns it (GameWorld.Respawn).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_seman.RemoveAllStatusEffects();
        StopEmote();
        base.OnDeath();
    }

    /// <summary>The player's input for this and the next frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        if (movedir.sqrMagnitude > 0.0001f) m_lookDir = movedir;
        m_run = run;
        if (!m_blocking && (block || blockHold)) m_blockTimer = 0f;
        m_blocking = block || blockHold;
        if (jump && IsOnGround()) ForceJump(Vector3.up * 8f);
        if (dodge && !InDodge()) m_dodgeTimer = 0.6f;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        // Returns true for any object, ignoring hold and alt, and never calls the object's own
        // interaction, unlike the game.
        return go != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        // Always false, so no forsaken power is ever activated.
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEncumbered()
    {
        return m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    /// <summary>Encumbered players get the Encumbered effect and cannot run.</summary>
    protected override void UpdateCharacter(float dt)
    {
        base.UpdateCharacter(dt);
        if (IsEncumbered())
        {
            if (!m_seman.HaveStatusEffect(SEMan.s_statusEffectEncumbered)) m_seman.AddStatusEffect(SEMan.s_statusEffectEncumbered);
            m_run = false;
        }
        else
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectEncumbered);
        }
        if (m_emoteTimer > 0f && (m_emoteTimer -= dt) <= 0f) m_emote = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void StopEmote()
    {
        m_emote = "";
    }

    /// <summary>Plays an emote; a one-shot emote ends by itself after two seconds.</summary>
    public void StartEmote(string emote, bool oneshot = true)
    {
        m_emote = emote;
        m_emoteTimer = oneshot ? 2f : 0f;
        if (m_zanim != null) m_zanim.SetTrigger("emote_" + emote);
    }

    public override bool IsPlayer() { return true; }
    public bool InEmote() { return m_emote != ""; }
    /// <summary>
    /// A fixed name, whereas the game returns the name from the player's profile.
    /// </summary>
    public string GetPlayerName() { return "Player"; }
    public long GetPlayerID() { return GetZDOID().ID; }
    /// <summary>
    /// A fixed 0, whereas the game sums the armour of the equipped items.
    /// </summary>
    public float GetBodyArmor() { return 0f; }
    /// <summary>
    /// A fixed 0, whereas the game sums the movement modifiers of the equipped items.
    /// </summary>
    public float GetEquipmentMovementModifier() { return 0f; }
    /// <summary>
    /// A fixed 300 with no bonus from status effects, which the game does add.
    /// </summary>
    public float GetMaxCarryWeight() { return 300f; }
}

/// <summary>Emotes a player can play.</summary>
public enum Emotes
{
    None,
    Wave,
    [Emote(OneShot = false)] Sit,
    Challenge,
    Cheer,
    Laugh,
    Cry,
    [Emote(OneShot = false)] Kneel,
    [Emote(OneShot = false)] Rest,
    [Emote(OneShot = false)] Dance,
}

/// <summary>Marks an emote as one-shot or looping.</summary>
[AttributeUsage(AttributeTargets.Field)]
public class Emote : Attribute
{
    public bool OneShot = true;
}

/// <summary>Shared AI: who is an enemy, the current target, the AI tick.</summary>
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 60f;

    protected Character m_character;
    protected Character m_targetCreature;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    private void FixedUpdate()
    {
        if (m_character != null && m_character.IsOwner() && !m_character.IsDead()) UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual void UpdateAI(float dt) { }

    /// <summary>Players fight everyone else; the other factions fight only players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return (a.m_faction == Character.Faction.Players) != (b.m_faction == Character.Faction.Players);
    }

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    /// <summary>The nearest living enemy within view range.</summary>
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }
}

/// <summary>
/// Monster AI: targets the nearest enemy, turns and moves to it and attacks with its items in turn
/// (each item's AI range, interval and health window decide). Random fliers take off and land.
/// </summary>
public class MonsterAI : BaseAI
{
    public float m_minAttackInterval = 1f;
    public bool m_randomFly;
    public float m_groundDuration = 20f;
    public float m_airDuration = 10f;

    private float m_timeSinceAttacking = 9999f;
    private float m_flightTimer;
    private int m_nextItem;
    private readonly Dictionary<ItemDrop.ItemData, float> m_lastUse = new Dictionary<ItemDrop.ItemData, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Character attacker)
    {
        if (attacker != null && !attacker.IsDead() && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    protected override void UpdateAI(float dt)
    {
        m_timeSinceAttacking += dt;
        UpdateFlight(dt);
        if (m_targetCreature == null || m_targetCreature.IsDead()) m_targetCreature = FindEnemy();
        m_character.SetMoveDir(Vector3.zero);
        Humanoid humanoid = m_character as Humanoid;
        if (m_targetCreature == null || humanoid == null) return;

        Vector3 to = m_targetCreature.transform.position - transform.position;
        to.y = 0f;
        float distance = to.magnitude;
        m_character.SetLookDir(to);
        if (humanoid.InAttack()) return;

        ItemDrop.ItemData weapon = SelectItem(humanoid, distance);
        if (weapon == null) return;
        if (!humanoid.IsItemEquiped(weapon)) humanoid.EquipItem(weapon);
        if (distance > weapon.m_shared.m_aiAttackRange)
        {
            m_character.SetMoveDir(to.normalized);
            m_character.SetRun(true);
            return;
        }
        if (m_timeSinceAttacking >= m_minAttackInterval && Vector3.Angle(transform.forward, to) < 30f && DoAttack(m_targetCreature, false))
        {
            m_lastUse[weapon] = Time.time;
            m_nextItem++;
        }
    }

    /// <summary>The next item, in turn, whose interval has passed and whose health window, minimum range and ground/air use fit.</summary>
    private ItemDrop.ItemData SelectItem(Humanoid humanoid, float distance)
    {
        List<ItemDrop.ItemData> items = humanoid.GetInventory().GetAllItems();
        float hp = m_character.GetHealth() / Mathf.Max(1f, m_character.GetMaxHealth());
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[(m_nextItem + i) % items.Count];
            ItemDrop.ItemData.SharedData s = item.m_shared;
            if (m_lastUse.TryGetValue(item, out float last) && Time.time - last < s.m_aiAttackInterval) continue;
            if (hp < s.m_aiMinHealthPercentage || hp > s.m_aiMaxHealthPercentage || distance < s.m_aiAttackRangeMin) continue;
            if (s.m_aiInDungeonOnly || s.m_aiInMistOnly || !(m_character.IsFlying() ? s.m_aiWhenFlying : s.m_aiWhenWalking)) continue;
            m_nextItem = (m_nextItem + i) % items.Count;
            return item;
        }
        return null;
    }

    /// <summary>A random flier takes off after its ground time and lands after its air time, waiting for a running attack to end.</summary>
    private void UpdateFlight(float dt)
    {
        if (!m_randomFly) return;
        m_flightTimer += dt;
        if (m_character.InAttack() || m_flightTimer < (m_character.m_flying ? m_airDuration : m_groundDuration)) return;
        m_flightTimer = 0f;
        m_character.m_flying = !m_character.m_flying;
        if (m_character.m_zanim != null) m_character.m_zanim.SetTrigger(m_character.m_flying ? "fly_takeoff" : "fly_land");
    }

    /// <summary>Attacks the target with the equipped weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool DoAttack(Character target, bool isFriend)
    {
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid == null || humanoid.GetCurrentWeapon() == null) return false;
        if (!humanoid.StartAttack(target, false)) return false;
        m_timeSinceAttacking = 0f;
        return true;
    }
}

/// <summary>The status effects on one character: added by instance or name hash, updated each frame, stopped on expiry.</summary>
public class SEMan
{
    public static int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();

    public Character m_character;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>Adds a copy of the effect (or restarts the one already there).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect clone = UnityEngine.Object.Instantiate(statusEffect);
        clone.name = statusEffect.name;
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    /// <summary>Adds the ObjectDB effect with this name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short ownerLevel = 0)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime) : null;
    }

    public bool RemoveStatusEffect(int nameHash)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void RemoveAllStatusEffects()
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            RemoveStatusEffect(se.NameHash());
        }
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(se => se.NameHash() == nameHash);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                se.Stop();
                m_statusEffects.Remove(se);
            }
        }
    }

    /// <summary>The speed after every SE_Stats speed modifier.</summary>
    public float ModifySpeed(float speed)
    {
        float mod = 0f;
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se is SE_Stats stats) mod += stats.m_speedModifier;
        }
        return speed * Mathf.Max(0f, 1f + mod);
    }
}

/// <summary>A timed effect on a character, with start, repeat and stop messages and effects.</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_repeatMessageType = MessageHud.MessageType.TopLeft;
    public string m_repeatMessage = "";
    public float m_repeatInterval;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    private float m_msgTimer;
    [NonSerialized] public int m_nameHash;

    /// <summary>The stable hash of the object's name, cached.</summary>
    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(Character character)
    {
        m_character = character;
        Message(m_startMessageType, m_startMessage);
        m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
        if (m_repeatInterval > 0f && (m_msgTimer += dt) > m_repeatInterval)
        {
            m_msgTimer = 0f;
            Message(m_repeatMessageType, m_repeatMessage);
        }
    }

    public virtual void Stop()
    {
        Message(m_stopMessageType, m_stopMessage);
        if (m_character != null) m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    private void Message(MessageHud.MessageType type, string text)
    {
        if (!string.IsNullOrEmpty(text) && m_character != null && m_character == Player.m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, text);
        }
    }
}

/// <summary>A status effect that changes stats (movement speed).</summary>
public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
}

/// <summary>Drives the character's Animator: triggers, and each frame the speed through AnimationSpeedManager.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
    private Character m_character;
    private float m_speed = 1f;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_character = GetComponent<Character>();
    }

    private void FixedUpdate()
    {
        if (m_animator != null && m_character != null)
        {
            m_animator.speed = (float)AnimationSpeedManager.Apply(m_character, m_speed);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    public void SetSpeed(float speed)
    {
        m_speed = speed;
    }
}

/// <summary>The items a humanoid carries.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public void AddItem(ItemDrop.ItemData item)
    {
        // Every item takes a new entry with no stacking, grid slot or capacity limit, unlike the
        // game's inventory.
        m_inventory.Add(item);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
    }

    public float GetTotalWeight()
    {
        float total = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            // Counts each entry once at its shared weight, whereas the game multiplies by the
            // stack size.
            total += item.m_shared.m_weight;
        }
        return total;
    }
}

/// <summary>An item prefab's component holding the item's data.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>One item: its shared definition and the prefab it came from.</summary>
    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public HitData.DamageTypes GetDamage()
        {
            return m_shared.m_damages;
        }

        /// <summary>The definition all items of one kind share (attacks, AI use, blocking).</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public float m_weight = 1f;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;
            public bool m_aiInDungeonOnly;
            public bool m_aiInMistOnly;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public bool m_blockable = true;
            public bool m_dodgeable = true;
            public float m_blockPower = 10f;
            public float m_timedBlockBonus = 1.5f;
            public float m_attackForce = 5f;
        }
    }
}

/// <summary>What a creature drops on death.</summary>
public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    /// <summary>
    /// Drop has no fields in this stub, whereas in the game each entry names a prefab, an amount
    /// range and a chance.
    /// </summary>
    [Serializable]
    public class Drop
    {
    }
}
