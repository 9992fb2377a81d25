// Stand-in for the game's scene load: starts a world with the local player and leaves it again.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Loading the game scene: its managers wake in the game's order (ZNet, ZNetScene, ObjectDB, Game,
/// then the terminal), then the local player is spawned. Leave destroys the world so a new one can start.
/// </summary>
public static class GameWorld
{
    private static GameObject s_root;
    private static bool s_menuDone;
    private static readonly HashSet<GameObject> s_beforeWorld = new HashSet<GameObject>();

    /// <summary>Loads a world (leaving the current one first) and returns the new local player at the origin.</summary>
    public static Player Start()
    {
        if (s_root != null) Leave();
        if (!s_menuDone) MainMenu();
        s_beforeWorld.Clear();
        s_beforeWorld.UnionWith(Object.FindObjectsOfType<GameObject>());
        s_root = new GameObject("_GameMain");
        s_root.AddComponent<ZNet>();
        s_root.AddComponent<ZNetScene>();
        s_root.AddComponent<ObjectDB>();
        s_root.AddComponent<ZoneSystem>();
        s_root.AddComponent<Game>();
        s_root.AddComponent<Chat>();
        s_root.AddComponent<Minimap>();
        s_root.AddComponent<MessageHud>();
        s_root.AddComponent<EnemyHud>();
        s_root.AddComponent<GameCamera>();
        _ = Localization.instance;
        Physics.GroundHeight = Character.GroundHeight;
        return SpawnPlayer();
    }

    /// <summary>The main menu, once before the first world: it sets up its own object database, then its scene unloads.</summary>
    private static void MainMenu()
    {
        s_menuDone = true;
        var menu = new GameObject("FejdStartup");
        menu.AddComponent<ObjectDB>();
        Object.DestroyImmediate(menu);
    }

    /// <summary>The game's respawn: the old body goes and a new player from the "Player" prefab takes over.</summary>
    public static Player Respawn()
    {
        Player old = Player.m_localPlayer;
        if (old != null) ZNetScene.instance.Destroy(old.gameObject);
        return SpawnPlayer();
    }

    private static Player SpawnPlayer()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        Vector3 pos = Vector3.zero;
        ZoneSystem.instance.GetSolidHeight(pos, out pos.y);
        Player player = Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        return player;
    }

    /// <summary>
    /// Unloads the scene: every active root object made since Start goes (the host's objects and
    /// inactive templates stay), the managers last, so ZNetScene.OnDestroy runs after the world is gone.
    /// </summary>
    public static void Leave()
    {
        if (s_root == null) return;
        foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
        {
            if (go != null && go != s_root && go.transform.parent == null && !s_beforeWorld.Contains(go)) Object.DestroyImmediate(go);
        }
        Object.DestroyImmediate(s_root);
        s_root = null;
    }
}
