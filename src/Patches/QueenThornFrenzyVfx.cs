using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace bossadd.Patches;

/// <summary>
/// Local visuals of the Queen's "가시 난무": the growing warning disc and the thorn that erupts from it. Both run on
/// every peer, because <see cref="QueenThornFrenzy"/> calls them from its broadcast RPC. Also keeps the most circles
/// and thorns alive at once during a cast for the cast's summary log.
/// </summary>
internal static class QueenThornFrenzyVfx
{
    private const int SpikeSides = 6;
    /// <summary>Lifts the disc just above the ground so it does not flicker against it.</summary>
    private const float GroundOffset = 0.06f;
    /// <summary>The same see-through alpha as <see cref="TelegraphFillDriver"/>'s disc.</summary>
    private const float DiscAlpha = 0.45f;
    /// <summary>A thorn's base radius as a share of its height, so a taller thorn keeps its shape.</summary>
    private const float SpikeWidthRatio = 0.1f;
    private const float SfxLifetime = 3f;
    private static readonly Color SpikeColor = new Color(0.3f, 0.22f, 0.15f, 1f);

    /// <summary>Shared unit mesh and materials, built on first use and dropped on scene unload.</summary>
    private static Mesh s_spikeMesh;
    private static Material s_discMaterial;
    private static Material s_spikeMaterial;

    /// <summary>Objects alive now. Destroyed ones compare equal to null and are pruned before each count.</summary>
    private static readonly HashSet<GameObject> s_liveCircles = new();
    private static readonly HashSet<GameObject> s_liveSpikes = new();
    private static int s_castPeakCircles;
    private static int s_castPeakSpikes;

    /// <summary>
    /// A disc on the ground at <paramref name="pos"/> that grows to <paramref name="radius"/> over
    /// <paramref name="warnTime"/> (driven by <see cref="QueenThornFrenzyCircleDriver"/>) and is destroyed when the time is up.
    /// </summary>
    public static void SpawnCircle(Vector3 pos, float radius, float warnTime, string colorHex, float popDuration,
        bool logDiagnostics)
    {
        Color color = CreatureColorGlow.ParseColor(colorHex, "퀸가시난무");

        var go = new GameObject("QueenThornFrenzyCircle");
        go.transform.position = pos + Vector3.up * GroundOffset;
        go.AddComponent<MeshFilter>().sharedMesh = TelegraphFillDriver.GetOrBuildUnitDiscMesh();
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetMaterial(ref s_discMaterial, Color.white);
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        // The tint goes through a property block, so every disc shares one material.
        var block = new MaterialPropertyBlock();
        block.SetColor("_Color", new Color(color.r, color.g, color.b, color.a * DiscAlpha));
        mr.SetPropertyBlock(block);

        // The driver calls back on every frame once the time is up, until the destroy takes effect at the frame's end.
        go.AddComponent<QueenThornFrenzyCircleDriver>().Init(radius, warnTime, popDuration, done =>
        {
            s_liveCircles.Remove(done);
            Object.Destroy(done);
        });
        s_liveCircles.Add(go);
        s_castPeakCircles = Mathf.Max(s_castPeakCircles, CountAlive(s_liveCircles));

        if (logDiagnostics)
        {
            Plugin.Log.LogInfo(
                $"[퀸가시난무:진단] 경고 원 — 중심={pos:F1}, 반경={radius:F2}m, 경고={warnTime:F2}s, " +
                $"팝={popDuration:F2}s, 색={colorHex}, 렌더러활성={mr.enabled}, 동시 원={s_liveCircles.Count}개.");
        }
    }

    /// <summary>
    /// A thorn of <see cref="QueenThornFrenzyConfig.SpikeHeight"/> standing at <paramref name="pos"/>, leaning away
    /// from <paramref name="queenPos"/> by a random angle up to <see cref="QueenThornFrenzyConfig.SpikeTiltMax"/>,
    /// removed after <see cref="QueenThornFrenzyConfig.SpikeLifetime"/>.
    /// </summary>
    public static void SpawnAt(Vector3 pos, Vector3 queenPos)
    {
        float height = QueenThornFrenzyConfig.SpikeHeight.Value;
        float width = height * SpikeWidthRatio;

        Vector3 away = pos - queenPos;
        away.y = 0f;
        // A thorn right under the queen has no outward direction, so it leans forward.
        away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        float tilt = Random.Range(0f, QueenThornFrenzyConfig.SpikeTiltMax.Value);

        var go = new GameObject("QueenThornFrenzySpike");
        go.transform.position = pos;
        // Turning about up × away tips the thorn's top towards away.
        go.transform.rotation = Quaternion.AngleAxis(tilt, Vector3.Cross(Vector3.up, away));
        go.transform.localScale = new Vector3(width, height, width);
        go.AddComponent<MeshFilter>().sharedMesh = GetSpikeMesh();
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetMaterial(ref s_spikeMaterial, SpikeColor);
        mr.shadowCastingMode = ShadowCastingMode.Off;
        Object.Destroy(go, QueenThornFrenzyConfig.SpikeLifetime.Value);
        s_liveSpikes.Add(go);
        s_castPeakSpikes = Mathf.Max(s_castPeakSpikes, CountAlive(s_liveSpikes));

        // Every peer runs this from the broadcast, so the sound is played here only, not sent again.
        string sfx = QueenThornFrenzyConfig.SpikeSFX.Value;
        if (!string.IsNullOrEmpty(sfx)) BossVFXManager.PlayAndDestroy(sfx, pos, SfxLifetime);
    }

    /// <summary>Starts a new cast's peaks from what is alive now.</summary>
    public static void ResetCastPeak()
    {
        s_castPeakCircles = CountAlive(s_liveCircles);
        s_castPeakSpikes = CountAlive(s_liveSpikes);
    }

    /// <summary>Most thorns alive at once since <see cref="ResetCastPeak"/>.</summary>
    public static int GetCastPeak() => s_castPeakSpikes;

    /// <summary>Most warning circles alive at once since <see cref="ResetCastPeak"/>.</summary>
    public static int GetCastCirclePeak() => s_castPeakCircles;

    public static void ResetForSceneUnload()
    {
        s_liveCircles.Clear();
        s_liveSpikes.Clear();
        s_castPeakCircles = 0;
        s_castPeakSpikes = 0;
        foreach (Object cached in new Object[] { s_spikeMesh, s_discMaterial, s_spikeMaterial })
        {
            if (cached != null) Object.Destroy(cached);
        }
        s_spikeMesh = null;
        s_discMaterial = null;
        s_spikeMaterial = null;
    }

    private static int CountAlive(HashSet<GameObject> set)
    {
        set.RemoveWhere(go => go == null);
        return set.Count;
    }

    private static Material GetMaterial(ref Material cached, Color color)
    {
        if (cached == null) cached = new Material(Shader.Find("Sprites/Default")) { color = color };
        return cached;
    }

    /// <summary>A cone of height 1 along +Y on a base of radius 1: vertex 0 is the tip, 1..N the base rim.</summary>
    private static Mesh GetSpikeMesh()
    {
        if (s_spikeMesh != null) return s_spikeMesh;
        var verts = new Vector3[SpikeSides + 1];
        var tris = new int[SpikeSides * 3];
        verts[0] = Vector3.up;
        for (int i = 0; i < SpikeSides; i++)
        {
            float angle = i / (float)SpikeSides * Mathf.PI * 2f;
            verts[i + 1] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            tris[i * 3] = 0;
            tris[i * 3 + 1] = (i + 1) % SpikeSides + 1;
            tris[i * 3 + 2] = i + 1;
        }
        s_spikeMesh = new Mesh { name = "QueenThornFrenzyUnitSpike" };
        s_spikeMesh.vertices = verts;
        s_spikeMesh.triangles = tris;
        s_spikeMesh.RecalculateNormals();
        s_spikeMesh.RecalculateBounds();
        return s_spikeMesh;
    }
}

/// <summary>
/// Registration of the thorn RPCs is tried both at ZNet and at ZNetScene start, whichever finds ZRoutedRpc ready;
/// the flag in <see cref="QueenThornFrenzy.RegisterRpc"/> prevents it happening twice.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class QueenThornFrenzy_ZNetPatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try
        {
            QueenThornFrenzy.RegisterRpc();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[퀸가시난무] RPC 등록 실패(ZNet.Awake) — {e}");
        }
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class QueenThornFrenzy_ZNetScenePatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try
        {
            QueenThornFrenzy.RegisterRpc();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[퀸가시난무] RPC 등록 실패(ZNetScene.Awake) — {e}");
        }
    }
}

[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
internal static class QueenThornFrenzy_ZNetScene_OnDestroy_Patch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try
        {
            QueenThornFrenzy.ResetForSceneUnload();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[BossAdd:시작준비 실패] QueenThornFrenzy_ZNetScene_OnDestroy_Patch — {e}");
        }
    }
}
