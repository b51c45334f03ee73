// Plays the mod loader's part on the stand-ins in stubs/: lays out a game folder, runs the
// preloader patcher, then loads the plugin; and sets up a round of the stand-in game.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using Mono.Cecil;
using Unity.Netcode;
using UnityEngine;

public static class Loader
{
    /// <summary>Managed/ with the game's assemblies, BepInEx/core and BepInEx/plugins with Backrooms.</summary>
    public static void LayOut(string root)
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Paths.ManagedPath = Directory.CreateDirectory(Path.Combine(root, "Managed")).FullName;
        Paths.BepInExAssemblyDirectory = Directory.CreateDirectory(Path.Combine(root, "BepInEx", "core")).FullName;
        Paths.PluginPath = Directory.CreateDirectory(Path.Combine(root, "BepInEx", "plugins")).FullName;
        foreach (string name in new[] { "Assembly-CSharp", "UnityEngine.CoreModule", "Unity.Netcode.Runtime", "DunGen" })
            Copy(name, Paths.ManagedPath);
        Copy("BepInEx", Paths.BepInExAssemblyDirectory);
        Copy("Backrooms", Paths.PluginPath);
    }

    private static void Copy(string assembly, string folder)
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"), Path.Combine(folder, assembly + ".dll"));
    }

    /// <summary>As the preloader does: Initialize, then Patch on each target read from Managed/ and written back.</summary>
    public static void RunPreloader()
    {
        BackroomsDunGenFixPatcher.Initialize();
        foreach (string dll in BackroomsDunGenFixPatcher.TargetDLLs)
        {
            string path = Path.Combine(Paths.ManagedPath, dll);
            using DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Paths.ManagedPath);
            using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), new ReaderParameters { AssemblyResolver = resolver }))
            {
                BackroomsDunGenFixPatcher.Patch(assembly);
                assembly.Write(path);
            }
        }
    }

    /// <summary>The loader loads the plugin assemblies, then adds each plugin to its persistent object.</summary>
    public static BackroomsExitBeacon LoadPlugin()
    {
        Assembly.Load("Backrooms");
        GameObject manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<BackroomsExitBeacon>();
    }
}

/// <summary>A round of the stand-in game, hosted by this peer.</summary>
public static class Round
{
    public const float Frame = 0.1f;

    /// <summary>
    /// A new scene with the host's local player at the given spot and two more connected players,
    /// and the Backrooms level with an exit at each of exits.
    /// </summary>
    public static PlayerControllerB Start(Vector3 at, params Vector3[] exits)
    {
        Engine.LoadScene();
        // One frame without a round, so the persistent plugin sees the old one end.
        Engine.Frame(Frame);
        if (NetworkManager.Singleton == null)
        {
            NetworkManager host = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.StartHost();
            host.ConnectedClientsIds.AddRange(new ulong[] { 1, 2 });
        }
        new GameObject("HUDManager").AddComponent<HUDManager>();
        GameObject level = new GameObject("Backrooms");
        level.transform.position = new Vector3(0f, Backrooms.Backrooms.Offset, 0f);
        level.AddComponent<Backrooms.Backrooms>();
        foreach (Vector3 exit in exits) new GameObject("Exit").AddComponent<Backrooms.Exit>().transform.position = exit;

        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = new[] { Player("Pizza", 0, at), Player("Friend", 1, at), Player("Other", 2, at) };
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[0];
        Engine.Frame(Frame);
        return round.allPlayerScripts[0];
    }

    private static PlayerControllerB Player(string name, ulong id, Vector3 at)
    {
        PlayerControllerB player = new GameObject(name).AddComponent<PlayerControllerB>();
        player.transform.position = at;
        player.playerUsername = name;
        player.playerClientId = player.OwnerClientId = id;
        player.gameplayCamera = player.gameObject.AddComponent<Camera>();
        player.playerBodyAnimator = player.gameObject.AddComponent<Animator>();
        return player;
    }

    /// <summary>An item lying at the origin, put into the player's slot (and hands, when held).</summary>
    public static T Give<T>(PlayerControllerB player, int slot, string name, float weight, bool held) where T : GrabbableObject
    {
        T item = new GameObject(name).AddComponent<T>();
        item.itemProperties = new Item { itemName = name, weight = weight };
        item.playerHeldBy = player;
        item.isHeld = true;
        player.ItemSlots[slot] = item;
        player.carryWeight += weight - 1f;
        if (held)
        {
            player.currentlyHeldObjectServer = item;
            player.isHoldingObject = player.twoHanded = player.twoHandedAnimation = true;
        }
        return item;
    }

    public static MaskedPlayerEnemy Masked(Vector3 at)
    {
        MaskedPlayerEnemy masked = new GameObject("Masked").AddComponent<MaskedPlayerEnemy>();
        masked.transform.position = at;
        return masked;
    }

    /// <summary>The looping static source that the plugin added to the walkie, if any.</summary>
    public static AudioSource Static(WalkieTalkie walkie)
    {
        return walkie.gameObject.GetComponents<AudioSource>().FirstOrDefault(s => s != walkie.thisAudio);
    }
}
