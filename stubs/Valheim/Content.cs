// Stand-in for the game's content: the prefabs, items, status effects and effect prefabs the mod names, built once as templates.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds, once, every prefab the mod names as a template: an active GameObject under an inactive
/// holder, so it never wakes until <c>Object.Instantiate</c> makes a live clone. Missing art is a
/// blank placeholder (a small grey texture, a few quads). Data is kept in the small tables below.
/// </summary>
public static class Content
{
    private static GameObject s_holder;
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<StatusEffect> s_effects = new List<StatusEffect>();

    /// <summary>Creatures: prefab, display name, health, boss, attack items (empty = one melee item "&lt;prefab&gt;_attack").</summary>
    private static readonly (string Name, string Display, float Health, bool Boss, string[] Items)[] s_creatures =
    {
        ("Player", "Human", 250f, false, new string[0]),
        ("Eikthyr", "$enemy_eikthyr", 500f, true, new[] { "Eikthyr_antler", "Eikthyr_stomp" }),
        ("gd_king", "$enemy_gdking", 2500f, true, new[] { "gd_king_stomp", "gd_king_shoot" }),
        ("Bonemass", "$enemy_bonemass", 5000f, true, new[] { "bonemass_attack_punch", "bonemass_attack_aoe", "bonemass_attack_throw" }),
        ("Dragon", "$enemy_dragon", 7500f, true, new[] { "dragon_bite", "dragon_breath", "dragon_spit_shotgun", "dragon_taunt" }),
        ("GoblinKing", "$enemy_goblinking", 10000f, true, new[] { "GoblinKing_Beam", "GoblinKing_Meteors", "GoblinKing_Nova", "GoblinKing_Taunt" }),
        ("SeekerQueen", "$enemy_seekerqueen", 12500f, true, new[] { "SeekerQueen_Bite", "SeekerQueen_Slash", "SeekerQueen_Pierce", "SeekerQueen_Spit", "SeekerQueen_Teleport", "SeekerQueen_Call" }),
        ("Fader", "$enemy_fader", 10000f, true, null),
        ("Neck", "$enemy_neck", 5f, false, null), ("Boar", "$enemy_boar", 10f, false, null),
        ("Greydwarf_Elite", "$enemy_greydwarfbrute", 150f, false, null), ("Troll", "$enemy_troll", 600f, false, null),
        ("TentaRoot", "$enemy_tentaroot", 20f, false, null),
        ("Skeleton_Swamps", "$enemy_skeleton", 60f, false, null), ("Draugr_Elite", "$enemy_draugrelite", 210f, false, null),
        ("Draugr_Ranged", "$enemy_draugr", 100f, false, null), ("Hatchling", "$enemy_drake", 100f, false, null),
        ("Goblin", "$enemy_goblin", 175f, false, null), ("GoblinBrute", "$enemy_goblinbrute", 800f, false, null),
        ("Deathsquito", "$enemy_deathsquito", 10f, false, null),
        ("Seeker", "$enemy_seeker", 200f, false, null), ("SeekerBrute", "$enemy_seekerbrute", 1000f, false, null),
        ("SeekerBrood", "$enemy_seekerbrood", 30f, false, null), ("Tick", "$enemy_tick", 30f, false, null),
        ("Charred_Melee", "$enemy_charred_melee", 800f, false, null),
    };

    /// <summary>Attack items: item, animation, attack type, range, AI interval, damage, projectile or ability prefab.</summary>
    private static readonly (string Name, string Anim, Attack.AttackType Type, float Range, float Interval, float Damage, string Projectile)[] s_weapons =
    {
        ("Eikthyr_antler", "attack1", Attack.AttackType.Horizontal, 3f, 2f, 20f, null),
        ("Eikthyr_stomp", "stomp", Attack.AttackType.Area, 6f, 6f, 15f, null),
        ("gd_king_stomp", "stomp", Attack.AttackType.Area, 6f, 6f, 40f, null),
        ("gd_king_shoot", "shoot", Attack.AttackType.Projectile, 25f, 10f, 30f, "troll_throw_projectile"),
        ("bonemass_attack_punch", "attack_punch", Attack.AttackType.Horizontal, 4f, 2f, 60f, null),
        ("bonemass_attack_aoe", "attack_aoe", Attack.AttackType.Area, 5f, 10f, 40f, null),
        ("bonemass_attack_throw", "attack_throw", Attack.AttackType.Projectile, 25f, 8f, 40f, "bonemass_throw_projectile"),
        ("dragon_bite", "attack_bite", Attack.AttackType.Horizontal, 6f, 3f, 80f, null),
        ("dragon_breath", "attack_breath", Attack.AttackType.Horizontal, 15f, 10f, 30f, null),
        ("dragon_spit_shotgun", "attack_spit", Attack.AttackType.Projectile, 30f, 4f, 30f, "dragon_ice_projectile"),
        ("dragon_taunt", "attack_taunt", Attack.AttackType.None, 30f, 20f, 0f, null),
        ("GoblinKing_Beam", "beam", Attack.AttackType.Projectile, 30f, 12f, 20f, "GoblinKing_Beam_projectile"),
        ("GoblinKing_Meteors", "spawn_meteors", Attack.AttackType.Projectile, 40f, 15f, 0f, "GoblinKing_spawn_meteors"),
        ("GoblinKing_Nova", "nova", Attack.AttackType.Area, 10f, 10f, 60f, null),
        ("GoblinKing_Taunt", "taunt", Attack.AttackType.None, 30f, 30f, 0f, null),
        ("SeekerQueen_Bite", "attack_bite", Attack.AttackType.Horizontal, 5f, 3f, 90f, null),
        ("SeekerQueen_Slash", "attack_slash", Attack.AttackType.Horizontal, 5f, 3f, 80f, null),
        ("SeekerQueen_Pierce", "attack_pierce", Attack.AttackType.Area, 6f, 4f, 100f, null),
        ("SeekerQueen_Spit", "attack_spit", Attack.AttackType.Projectile, 25f, 8f, 40f, "SeekerQueen_spit_projectile"),
        ("SeekerQueen_Teleport", "attack_teleport", Attack.AttackType.Projectile, 40f, 20f, 0f, "SeekerQueen_teleport"),
        ("SeekerQueen_Call", "attack_call", Attack.AttackType.Projectile, 40f, 30f, 0f, "SeekerQueen_call"),
    };

    /// <summary>Attacks a random flier uses only in the air; its others only on the ground.</summary>
    private static readonly string[] s_airAttacks = { "dragon_spit_shotgun" };

    /// <summary>Clip length and hit time of the slower attacks (others: 1.5 s, hit at 0.6 s).</summary>
    private static readonly (string Anim, float Length, float Hit)[] s_clipTimes =
    {
        ("stomp", 2f, 1f), ("attack_slash", 2f, 1f), ("attack_breath", 3f, 0.8f), ("attack_taunt", 2.5f, 1.2f),
        ("beam", 4f, 0.5f), ("spawn_meteors", 2f, 1f), ("taunt", 2.5f, 1.2f), ("attack_teleport", 2f, 1f),
        ("attack_call", 2.5f, 1.2f),
    };

    /// <summary>Effect prefabs: name, name of the particle child, radius of a flat marker mesh (0 = none).</summary>
    private static readonly (string Name, string Particles, float Radius)[] s_vfx =
    {
        ("vfx_gdking_stomp", "Particles", 0f), ("sfx_gdking_stomp", "Particles", 0f), ("fx_egg_splash", "Particles", 0f),
        ("vfx_BombBlob_explode_poison", "Particles", 0f), ("fx_chainlightning_hit", "Particles", 0f),
        ("vfx_dragon_coldbreath", "Particles", 0f), ("fx_seeker_spawn", "Particles", 0f),
        ("vfx_draugrpile_destroyed", "Particles", 0f), ("fx_CharredStone_Destruction", "Glow", 0f),
        ("fx_summon_skeleton", "Particles", 0f), ("fx_summon_skeleton_spawn", "Particles", 0f),
        ("fx_blobLava_explosion", "Particles", 0f), ("fx_shaman_fireball_expl", "Particles", 0f),
        ("fx_eikthyr_stomp", "Particles", 2f), ("lightningAOE", "Particles", 3f), ("SeekerQueen_spithit", "Particles", 1.5f),
    };

    /// <summary>Status effects the mod clones or reads (name, duration, speed change); SE_Stats with "$se_&lt;name&gt;_…" texts.</summary>
    private static readonly (string Name, float Ttl, float Speed)[] s_statusEffects =
    {
        ("Tared", 5f, -0.15f), ("Lightning", 5f, 0f), ("Slimed", 5f, 0f), ("Poison", 5f, 0f),
        ("Burning", 5f, 0f), ("Frost", 5f, -0.3f), ("Encumbered", 0f, -0.5f),
    };

    /// <summary>Every prefab (creatures, projectiles, abilities, effects, props and the items' drop prefabs).</summary>
    public static List<GameObject> Prefabs()
    {
        Build();
        return new List<GameObject>(s_prefabs);
    }

    /// <summary>The item prefabs (each with an ItemDrop).</summary>
    public static List<GameObject> Items()
    {
        Build();
        return new List<GameObject>(s_items);
    }

    /// <summary>The status effects (templates; SEMan clones them).</summary>
    public static List<StatusEffect> StatusEffects()
    {
        Build();
        return new List<StatusEffect>(s_effects);
    }

    private static void Build()
    {
        if (s_holder != null) return;
        s_byName.Clear();
        s_prefabs.Clear();
        s_items.Clear();
        s_effects.Clear();
        s_holder = new GameObject("ContentTemplates");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);

        foreach (var e in s_statusEffects)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            string key = "$se_" + e.Name.ToLowerInvariant();
            se.name = e.Name;
            se.m_name = key + "_name";
            se.m_tooltip = key + "_tooltip";
            se.m_startMessage = key + "_start";
            se.m_ttl = e.Ttl;
            se.m_speedModifier = e.Speed;
            se.m_icon = Icon(e.Name);
            Object.DontDestroyOnLoad(se);
            s_effects.Add(se);
        }

        foreach (var v in s_vfx) Effect(v.Name, v.Particles, v.Radius);
        BuildProjectiles();
        foreach (var w in s_weapons) Weapon(w.Name, w.Anim, w.Type, w.Range, w.Interval, w.Damage, w.Projectile);
        foreach (var c in s_creatures) Creature(c.Name, c.Display, c.Health, c.Boss, c.Items);
        s_byName["Tick_attack"].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attach = true;
        // The spit's puddle goes after its particles' run, as the game's effects time out.
        var puddle = s_byName["SeekerQueen_spithit"].AddComponent<TimedDestruction>();
        puddle.m_timeout = 10f;
        puddle.m_triggerOnAwake = true;
        BuildProps();
        Dress();
    }

    private static void BuildProjectiles()
    {
        // Thrown rocks, blobs and meteors fall; beams, ice shards and spit fly straight.
        Projectile("troll_throw_projectile", null, 9.81f);
        Projectile("bonemass_throw_projectile", null, 9.81f);
        Projectile("dragon_ice_projectile", "fx_eikthyr_stomp", 0f);
        s_byName["dragon_ice_projectile"].AddComponent<ImpactEffect>();
        Projectile("GoblinKing_Beam_projectile", null, 0f);
        Projectile("GoblinKing_Meteor", "fx_blobLava_explosion", 9.81f);
        Projectile meteor = s_byName["GoblinKing_Meteor"].GetComponent<Projectile>();
        meteor.m_damage.m_blunt = 30f;
        meteor.m_damage.m_fire = 30f;
        meteor.m_aoe = 3f;
        Projectile("SeekerQueen_spit_projectile", "SeekerQueen_spithit", 2f);

        SpawnAbility meteors = Prefab("GoblinKing_spawn_meteors", true).AddComponent<SpawnAbility>();
        meteors.m_spawnPrefab = new[] { s_byName["GoblinKing_Meteor"] };
        meteors.m_minToSpawn = 3;
        meteors.m_maxToSpawn = 5;
        Prefab("SeekerQueen_teleport", true).AddComponent<TeleportAbility>();
        Prefab("SeekerQueen_call", true).AddComponent<TriggerSpawnAbility>();
    }

    /// <summary>Props the mod copies meshes from: the Legion nest's visual and the Yagluth trophy.</summary>
    private static void BuildProps()
    {
        GameObject pile = Prefab("Spawner_DraugrPile", true);
        MeshPart(pile.transform, "draugrpile", 1.5f);

        GameObject trophy = Prefab("TrophyGoblinKing", true);
        trophy.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_trophy_goblinking";
        MeshPart(trophy.transform, "trophy_goblinking", 0.5f);
        s_items.Add(trophy);
    }

    /// <summary>Named parts the mod looks up on particular creatures.</summary>
    private static void Dress()
    {
        // Eikthyr: the lightning sparks the mod clones onto bones and horns.
        Transform eikSpine = Bone(s_byName["Eikthyr"], "Spine");
        Particles(eikSpine, "Sparcs", "lightning_sparcs");

        // The Queen: drool particles under the jaw.
        ParticleSystem flow = Particles(Bone(s_byName["SeekerQueen"], "Jaw"), "flow", "seeker_drool");
        Material drool = flow.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        drool.SetColor("_TintColor", Color.white);
        drool.SetFloat("_EmissionEnabled", 0f);
    }

    private static GameObject Prefab(string name, bool network)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        if (network) go.AddComponent<ZNetView>();
        s_byName[name] = go;
        s_prefabs.Add(go);
        return go;
    }

    private static void Effect(string name, string particles, float radius)
    {
        GameObject go = Prefab(name, true);
        Particles(go.transform, particles, name + "_mat");
        if (radius > 0f) MeshPart(go.transform, name + "_marker", radius);
    }

    private static void Projectile(string name, string spawnOnHit, float gravity)
    {
        GameObject go = Prefab(name, true);
        Projectile p = go.AddComponent<Projectile>();
        p.m_gravity = gravity;
        if (spawnOnHit != null) p.m_spawnOnHit = s_byName[spawnOnHit];
        Particles(go.transform, "Particles", name + "_mat");
    }

    private static void Weapon(string name, string anim, Attack.AttackType type, float range, float interval, float damage, string projectile)
    {
        GameObject go = Prefab(name, false);
        var attack = new Attack
        {
            m_attackType = type,
            m_attackAnimation = anim,
            m_attackRange = range,
            m_projectileVel = 20f,
            m_projectileVelMin = 10f,
            m_projectileBursts = anim == "beam" ? 10 : 1,
            m_burstInterval = anim == "beam" ? 0.1f : 0f,
            m_attackProjectile = projectile != null ? s_byName[projectile] : null,
        };
        var shared = new ItemDrop.ItemData.SharedData
        {
            m_name = name,
            m_attack = attack,
            m_aiAttackRange = type == Attack.AttackType.Horizontal || type == Attack.AttackType.Vertical ? range : Mathf.Min(range, 20f),
            m_aiAttackInterval = interval,
            m_aiWhenFlying = System.Array.IndexOf(s_airAttacks, name) >= 0,
            m_aiWhenWalking = System.Array.IndexOf(s_airAttacks, name) < 0,
        };
        if (type == Attack.AttackType.Area || anim == "attack_throw") shared.m_damages.m_blunt = damage;
        else if (type == Attack.AttackType.Vertical) shared.m_damages.m_pierce = damage;
        else if (anim == "beam") shared.m_damages.m_fire = damage;
        else shared.m_damages.m_slash = damage;
        go.AddComponent<ItemDrop>().m_itemData.m_shared = shared;
        s_items.Add(go);
    }

    private static void Creature(string name, string display, float health, bool boss, string[] items)
    {
        GameObject go = Prefab(name, true);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = boss ? 1.5f : 0.5f;
        capsule.height = boss ? 4f : 1.8f;
        capsule.center = new Vector3(0f, capsule.height * 0.5f, 0f);

        Transform visual = Body(go, name);
        Animator animator = visual.gameObject.AddComponent<Animator>();
        go.AddComponent<ZSyncAnimation>();

        Humanoid h = name == "Player" ? go.AddComponent<Player>() : go.AddComponent<Humanoid>();
        h.m_name = display;
        h.m_health = health;
        h.m_boss = boss;
        h.m_faction = name == "Player" ? Character.Faction.Players : boss ? Character.Faction.Boss : Character.Faction.ForestMonsters;
        if (name == "Player") return;

        if (items == null) Weapon(name + "_attack", "attack1", Attack.AttackType.Horizontal, 2.5f, 2f, health >= 500f ? 40f : 10f, null);
        var defaults = new List<GameObject>();
        foreach (string item in items ?? new[] { name + "_attack" }) defaults.Add(s_byName[item]);
        h.m_defaultItems = defaults.ToArray();
        var clips = new List<AnimationClip>();
        foreach (GameObject item in defaults) clips.Add(Clip(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation));
        // The controller is built here with its clip list set directly, which this stub allows; in
        // Unity, RuntimeAnimatorController cannot be constructed this way and its animationClips
        // property is read-only, so the clips would come from an authored controller asset.
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = name + "_controller", animationClips = clips.ToArray() };
        go.AddComponent<MonsterAI>().m_randomFly = name == "Dragon";
        go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop()); // its loot (a placeholder entry)
    }

    /// <summary>
    /// The clip an attack animation plays: named in the art's style ("attack_slash" gives "Attack Slash",
    /// which the Animator matches to the trigger), with its "OnAttackTrigger" hit event.
    /// </summary>
    private static AnimationClip Clip(string anim)
    {
        float length = 1.5f, hit = 0.6f;
        foreach (var t in s_clipTimes)
        {
            if (t.Anim == anim) (length, hit) = (t.Length, t.Hit);
        }
        string[] words = anim.Split('_');
        for (int i = 0; i < words.Length; i++) words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
        var clip = new AnimationClip { name = string.Join(" ", words), length = length };
        clip.events = new[] { new AnimationEvent { functionName = "OnAttackTrigger", time = hit } };
        return clip;
    }

    /// <summary>
    /// A placeholder body: "Visual" holding a skeleton (Pelvis/Spine/Neck/Head/Jaw/Head_end) and a
    /// skinned mesh named after the creature whose vertices sit at the bones, with two horn quads
    /// above the head, a readable texture and the colour/emission properties the mod reads.
    /// </summary>
    private static Transform Body(GameObject go, string name)
    {
        var visual = new GameObject("Visual").transform;
        visual.SetParent(go.transform, false);
        float s = go.GetComponent<CapsuleCollider>().height / 2.4f;
        string[] boneNames = { "Pelvis", "Spine", "Neck", "Head", "Jaw", "Head_end" };
        int[] parents = { -1, 0, 1, 2, 3, 3 };
        Vector3[] at = { new Vector3(0f, 1f, 0f), new Vector3(0f, 1.3f, 0.5f), new Vector3(0f, 1.8f, 1f), new Vector3(0f, 2.2f, 1.3f), new Vector3(0f, 2f, 1.6f), new Vector3(0f, 2.4f, 1.5f) };
        var bones = new Transform[boneNames.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(boneNames[i]).transform;
            bones[i].SetParent(i == 0 ? visual : bones[parents[i]], false);
            bones[i].position = go.transform.position + at[i] * s;
        }

        // One quad at each bone plus two horn quads 0.6 m above the head.
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        var centres = new List<Vector3>(at) { at[3] + new Vector3(-0.3f, 0.6f, 0f), at[3] + new Vector3(0.3f, 0.6f, 0f) };
        for (int q = 0; q < centres.Count; q++)
        {
            Vector3 c = centres[q] * s;
            float u = q % 4 * 0.25f, v = q / 4 * 0.25f;
            verts.AddRange(new[] { c + new Vector3(-0.1f, -0.1f, 0f), c + new Vector3(0.1f, -0.1f, 0f), c + new Vector3(0.1f, 0.1f, 0f), c + new Vector3(-0.1f, 0.1f, 0f) });
            uvs.AddRange(new[] { new Vector2(u, v), new Vector2(u + 0.2f, v), new Vector2(u + 0.2f, v + 0.2f), new Vector2(u, v + 0.2f) });
            tris.AddRange(new[] { q * 4, q * 4 + 1, q * 4 + 2, q * 4, q * 4 + 2, q * 4 + 3 });
        }
        var mesh = new Mesh { name = name + "_mesh" };
        mesh.vertices = verts.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateBounds();

        string renderer = name == "Eikthyr" ? "Deer" : name == "Dragon" ? "DragonQueen" : name;
        var body = new GameObject(renderer);
        body.transform.SetParent(visual, false);
        SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = bones;
        smr.sharedMaterial = BodyMaterial(name == "Tick" ? "Feasting_mat" : renderer + "_mat");
        return visual;
    }

    private static Material BodyMaterial(string name)
    {
        var m = new Material(Shader.Find("Custom/Creature")) { name = name };
        m.SetColor("_Color", Color.white);
        m.SetColor("_EmissionColor", new Color(0f, 0f, 0f, 1f));
        m.SetTexture("_MainTex", Placeholder(name + "_tex", 8));
        m.SetTexture("_EmissionMap", Placeholder(name + "_emission", 1));
        return m;
    }

    /// <summary>A readable placeholder texture: the left half dark, the right half bright.</summary>
    private static Texture2D Placeholder(string name, int size)
    {
        var t = new Texture2D(size, size) { name = name };
        var pixels = new Color[size * size];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = i % size < size / 2 ? new Color(0.2f, 0.2f, 0.2f, 1f) : new Color(0.9f, 0.9f, 0.9f, 1f);
        t.SetPixels(pixels);
        t.Apply();
        return t;
    }

    private static Sprite Icon(string name)
    {
        Sprite icon = Sprite.Create(Placeholder(name + "_icon", 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f);
        icon.name = name;
        return icon;
    }

    private static ParticleSystem Particles(Transform parent, string name, string material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        var m = new Material(Shader.Find("Particles/Standard Unlit")) { name = material };
        m.SetColor("_Color", Color.white);
        m.SetColor("_EmissionColor", new Color(0f, 0f, 0f, 1f));
        r.sharedMaterial = m;
        return ps;
    }

    /// <summary>A flat square mesh of the given half size, as a child with MeshFilter and MeshRenderer.</summary>
    private static void MeshPart(Transform parent, string name, float radius)
    {
        var mesh = new Mesh { name = name };
        mesh.vertices = new[] { new Vector3(-radius, 0f, -radius), new Vector3(radius, 0f, -radius), new Vector3(radius, 0.5f, radius), new Vector3(-radius, 0.5f, radius) };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateBounds();
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = BodyMaterial(name + "_mat");
    }

    private static Transform Bone(GameObject creature, string name)
    {
        foreach (Transform t in creature.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == name) return t;
        }
        return creature.transform;
    }
}
