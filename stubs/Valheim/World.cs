// Stand-in for Valheim's object database, game manager, flat terrain, effects and small helpers; single player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Item prefabs and status effects of the game, looked up by name hash.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_items.AddRange(Content.Items());
        m_StatusEffects.AddRange(Content.StatusEffects());
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Takes over another database's items and effects (the lists are replaced).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash) return se;
        }
        return null;
    }
}

/// <summary>The running game session.</summary>
public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

/// <summary>The terrain: flat ground at height 0 everywhere, no water above it.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private const float GroundHeight = 0f;

    public float m_waterLevel = -10f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GroundHeight;
        return true;
    }
}

/// <summary>Effects spawned together (a sound, a particle burst …) at a point.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || data.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot);
            if (data.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            created.Add(go);
        }
        return created.ToArray();
    }
}

/// <summary>Removes its object <c>m_timeout</c> seconds after it wakes (an effect that has run its course).</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private float m_destroyAt = -1f;

    private void Awake()
    {
        if (m_triggerOnAwake) m_destroyAt = Time.time + m_timeout;
    }

    private void Update()
    {
        if (m_destroyAt < 0f || Time.time < m_destroyAt) return;
        m_destroyAt = -1f;
        ZNetScene.Remove(gameObject);
    }
}

public static class Utils
{
    /// <summary>The prefab name of an instance: its name without "(Clone)" or other suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public static class StringExtensionMethods
{
    /// <summary>A string hash that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }
}
