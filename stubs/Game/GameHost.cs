// Stand-in for the host program (the game's own start, with BepInEx's part played by the stand-in Chainloader):
// boots the game on the start screen with the plugins loaded, and takes a character into the world.
// Used by the example and the tests; the game itself has no such class.
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

public static partial class GameHost
{
    /// <summary>
    /// Loads Jotunn's stand-in and the plugins of <paramref name="plugins"/> through the Chainloader, creates the
    /// game's prefabs, console and start screen, and runs the first frame.
    /// </summary>
    public static void Boot(params Assembly[] plugins)
    {
        List<Assembly> assemblies = new List<Assembly> { typeof(Jotunn.Main).Assembly };
        assemblies.AddRange(plugins);
        Chainloader.Start(assemblies.ToArray());
        GamePrefabs.Create();
        new GameObject("Console").AddComponent<Console>();
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        Engine.Step(1f / 60f);
    }

    /// <summary>Opens the new-character panel of the start screen, with its preview character.</summary>
    public static void NewCharacter()
    {
        FejdStartup.instance.OnNewCharacter();
    }

    /// <summary>Finishes the new-character panel: the character made there enters the world with the preview's looks.</summary>
    public static void CreateCharacter()
    {
        Player preview = FejdStartup.instance.m_playerInstance.GetComponent<Player>();
        FejdStartup.instance.OnNewCharacterDone();
        Play("Viking");
        Player.m_localPlayer.SetLooks(preview);
    }

    /// <summary>Leaves the start screen and spawns the local player named <paramref name="name"/> in the world.</summary>
    public static void Play(string name)
    {
        if (FejdStartup.instance != null)
        {
            Object.DestroyImmediate(FejdStartup.instance.gameObject);
        }
        // The world is the game's main scene, with a ZNetScene of its own (its Awake runs again).
        List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
        Object.DestroyImmediate(ZNetScene.instance.gameObject);
        GamePrefabs.NewScene(prefabs);
        new GameObject("_NetSceneRoot").AddComponent<ZNet>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        GameObject hud = new GameObject("_GameMain");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Hud>();
        hud.AddComponent<Minimap>();
        hud.AddComponent<InventoryGui>();
        hud.AddComponent<UnifiedPopup>();
        hud.AddComponent<StoreGui>();
        hud.AddComponent<Menu>();
        hud.AddComponent<Chat>();
        new GameObject("Main Camera", typeof(Camera)).AddComponent<GameCamera>();
        Player player = new GameObject("Player").AddComponent<Player>();
        player.gameObject.AddComponent<PlayerController>();
        player.SetPlayerName(name);
        Player.m_localPlayer = player;
        // Eikthyr's rune stone stands a few steps ahead of where the character enters the world.
        Object.Instantiate(ZNetScene.instance.GetPrefab("Vegvisir_Eikthyr"), new Vector3(0f, 0f, 3f), Quaternion.identity);
    }
}
