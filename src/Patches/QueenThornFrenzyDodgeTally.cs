using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches;

/// <summary>
/// Per-cast count of thorn hits dodged by jumping (see `QueenThornFrenzyJumpDodgePatch`), keyed by the queen's ZDOID.
/// </summary>
internal static class QueenThornFrenzyDodgeTally
{
    private static readonly Dictionary<ZDOID, int> s_count = new();

    public static void ResetCount(Character queen)
    {
        if (queen == null) return;
        // Set to 0 rather than removed, so reports from this cast add to a fresh count.
        s_count[queen.GetZDOID()] = 0;
    }

    public static int GetCount(Character queen)
    {
        if (queen == null) return 0;
        return s_count.TryGetValue(queen.GetZDOID(), out int c) ? c : 0;
    }

    /// <summary>
    /// Report one dodge to whoever owns <paramref name="queen"/>'s ZDO. Without a known owner the report is dropped.
    /// </summary>
    public static void ReportDodge(Character queen)
    {
        if (queen == null || ZRoutedRpc.instance == null) return;
        var zdo = queen.GetComponent<ZNetView>()?.GetZDO();
        long owner = zdo?.GetOwner() ?? 0L;
        // Owner 0 means no owner is known. The report is dropped rather than broadcast.
        if (owner == 0) return;

        ZRoutedRpc.instance.InvokeRoutedRPC(owner, QueenThornFrenzy.RpcDodgeReport, queen.GetZDOID());
    }

    /// <summary>Receive side of the dodge report — registered in <see cref="QueenThornFrenzy.RegisterRpc"/>.</summary>
    internal static void OnDodgeReportRpc(ZDOID queenId)
    {
        // A report for a queen with no count yet starts from 0, so it is kept even when ResetCount
        // ran on another peer.
        s_count[queenId] = (s_count.TryGetValue(queenId, out int c) ? c : 0) + 1;
    }

    internal static void ResetForSceneUnload() => s_count.Clear();
}
