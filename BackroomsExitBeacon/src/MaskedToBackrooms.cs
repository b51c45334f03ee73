using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

// ====================================================================
//  When a Masked enemy kills you, you end up in the Backrooms instead.
//
//  The Masked's kill coroutine calls PlayerControllerB.KillPlayer; those
//  calls are swapped for a hook that, on the client that owns the player,
//  sends the player to the Backrooms alive instead. The Masked copy that
//  spawns afterwards is left in the world wearing the player's suit.
// ====================================================================
public static class MaskedToBackrooms
{
    private static ManualLogSource Log;

    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<int> chance;

    public static void Init(ConfigFile cfg, ManualLogSource log)
    {
        Log = log;
        enabled = cfg.Bind("Masked", "Masked kills send to Backrooms", true,
            "When a Masked would kill you, you are sent to the Backrooms alive instead, and a Masked wearing your suit is left where you were caught.");
        chance = cfg.Bind("Masked", "Chance percent", 100,
            "Chance (0-100) that a Masked kill sends you to the Backrooms instead of killing you.");
        try
        {
            var harmony = new Harmony("private.BackroomsExitBeacon.MaskedToBackrooms");
            // The Masked's killAnimation coroutine is where it calls
            // PlayerControllerB.KillPlayer.
            var kill = AccessTools.Method(typeof(MaskedPlayerEnemy), "killAnimation");
            // killAnimation is a coroutine, so its body runs in the enumerator's MoveNext, and
            // that is the method patched here.
            var next = AccessTools.EnumeratorMoveNext(kill);
            harmony.Patch(next, transpiler: new HarmonyMethod(typeof(MaskedToBackrooms), "Transpiler"));
            // And it spawns the mimic in CreateMimicClientRpc.
            var mimic = AccessTools.Method(typeof(MaskedPlayerEnemy), "CreateMimicClientRpc");
            harmony.Patch(mimic, postfix: new HarmonyMethod(typeof(MaskedToBackrooms), "CreateMimicPostfix"));
            Log.LogInfo("Masked -> Backrooms is " + (enabled.Value ? "on (" + chance.Value + "%)" : "off"));
        }
        catch (Exception e) { Log.LogError("Could not set up Masked -> Backrooms: " + e); }
    }

    private static readonly HashSet<ulong> watchedMimics = new HashSet<ulong>();

    // All of the Masked's kill call sites swap to our hook
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var hook = AccessTools.Method(typeof(MaskedToBackrooms), "KillPlayerHook");
        int swapped = 0;
        foreach (var instruction in instructions)
        {
            var target = instruction.operand as MethodInfo;
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                && target != null && target.Name == "KillPlayer"
                && target.DeclaringType == typeof(PlayerControllerB))
            {
                // The hook is static and its first parameter takes the player that the instance
                // call had already pushed, so a plain call consumes the same stack. Its parameter
                // list must match KillPlayer's exactly.
                instruction.opcode = OpCodes.Call;
                instruction.operand = hook;
                swapped++;
            }
            yield return instruction;
        }
        if (swapped == 0) Log.LogWarning("Masked kill call not found - Masked -> Backrooms will not work on this game version");
        else Log.LogInfo("Hooked the Masked kill (" + swapped + " call)");
    }

    public static void KillPlayerHook(PlayerControllerB player, Vector3 bodyVelocity, bool spawnBody, CauseOfDeath causeOfDeath, int deathAnimation, Vector3 positionOffset, bool setOverrideDropItems)
    {
        if (player != null && enabled.Value)
        {
            // Only the owning client acts on the player.
            if (!player.IsOwner) return;
            try
            {
                // Random.Range with int arguments excludes the maximum, so it rolls 0 to 99. A
                // chance of 0 or less never sends the player, and 100 or more always does.
                if (CanSendToBackrooms(player) && UnityEngine.Random.Range(0, 100) < chance.Value
                    && BeaconRunner.Instance != null)
                {
                    Log.LogInfo("Masked caught " + player.playerUsername + " - sending them to the Backrooms instead");
                    BeaconRunner.Instance.StartCoroutine(SendToBackrooms(player));
                    return;
                }
            }
            catch (Exception e) { Log.LogError("Masked -> Backrooms failed, falling back to a normal death: " + e); }
        }
        // This is reached when the feature is off, the roll fails, a check rejects the player, or
        // the attempt throws. Each of these ends in the normal Masked death.
        player.KillPlayer(bodyVelocity, spawnBody, causeOfDeath, deathAnimation, positionOffset, setOverrideDropItems);
    }

    private static bool CanSendToBackrooms(PlayerControllerB player)
    {
        // A dead player, or one whose death is not allowed, takes the normal KillPlayer path.
        if (player.isPlayerDead || !player.AllowPlayerDeath()) return false;
        Type backrooms = FindType("Backrooms", "Backrooms.Backrooms");
        if (backrooms == null) return false;
        var instance = backrooms.GetField("Instance", All);
        if (instance == null || instance.GetValue(null) == null) return false;
        // already in the Backrooms
        if (BeaconRunner.Instance != null && BeaconRunner.Instance.IsInsideBackrooms(player)) return false;
        // and never again once they have been: then it is the normal Masked kill
        Type helper = FindType("Backrooms", "Backrooms.BackroomsHelper");
        if (helper != null)
        {
            Component h = player.GetComponent(helper);
            var seen = helper.GetField("HasBeenInTheBackrooms", All);
            if (h != null && seen != null && (bool)seen.GetValue(h))
            {
                Log.LogInfo(player.playerUsername + " has already been in the Backrooms this round - normal Masked death");
                return false;
            }
        }
        return true;
    }

    // Runs on every client when the Masked spawns its mimic.
    private static void CreateMimicPostfix(NetworkObjectReference netObjectRef, bool inFactory, int playerKilled)
    {
        // A null entry means Init has not run.
        if (enabled == null || !enabled.Value || BeaconRunner.Instance == null) return;
        // Add returns false for an id already seen, so each mimic network id is watched at most
        // once. Ids are never removed from the set.
        if (!watchedMimics.Add(netObjectRef.NetworkObjectId)) return;
        BeaconRunner.Instance.StartCoroutine(WatchMimic(netObjectRef, inFactory, playerKilled));
    }

    // Sends the player to the Backrooms through the RealBackroomsPatch remote,
    // or, if that is not there, straight through the Backrooms mod.
    private static IEnumerator SendToBackrooms(PlayerControllerB player)
    {
        yield return null;
        yield return null;
        // The player may have died in the two frames waited above, and then nothing is sent.
        if (player == null || player.isPlayerDead) yield break;
        int id = (int)player.playerClientId;

        var rpcs = FindType("TestAccount666.RealBackroomsPatch", "RealBackroomsPatch.RpcCollection");
        object rpcInstance = null;
        if (rpcs != null)
        {
            var inst = rpcs.GetProperty("Instance", All);
            if (inst != null) rpcInstance = inst.GetValue(null, null);
        }
        if (rpcInstance != null)
        {
            var rpc = rpcs.GetMethod("TeleportPlayerToBackroomsServerRpc", All);
            rpc.Invoke(rpcInstance, new object[] { id, false, Vector3.zero, CauseOfDeath.Strangulation, 4, true, false, false });
            yield break;
        }
        // no remote: straight to the Backrooms
        var backrooms = FindType("Backrooms", "Backrooms.Backrooms");
        var b = backrooms.GetField("Instance", All).GetValue(null);
        var teleport = backrooms.GetMethod("TeleportToBackroomsServerRpc", All);
        teleport.Invoke(b, new object[] { id });
    }

    // The Masked stays where the player was caught, in their suit.
    private static IEnumerator WatchMimic(NetworkObjectReference netRef, bool inFactory, int playerId)
    {
        PlayerControllerB player = null;
        // An out-of-range playerKilled leaves player null, so the loop below never runs and the
        // coroutine ends.
        if (StartOfRound.Instance != null && playerId >= 0 && playerId < StartOfRound.Instance.allPlayerScripts.Length)
            player = StartOfRound.Instance.allPlayerScripts[playerId];

        // Only act if the player lands in the Backrooms within 10 seconds.
        bool leftThroughBackrooms = false;
        float started = Time.realtimeSinceStartup;
        // The loop stops early if the player dies or lands in the Backrooms. If neither happens
        // within 10 seconds, the mimic is left alone.
        while (player != null && !player.isPlayerDead && Time.realtimeSinceStartup - started < 10f)
        {
            if (BeaconRunner.Instance.IsInsideBackrooms(player))
            {
                leftThroughBackrooms = true;
                break;
            }
            yield return new WaitForSeconds(0.1f);
        }
        if (!leftThroughBackrooms) yield break;

        // Wait for the mimic to spawn
        NetworkObject netObject = null;
        while (!netRef.TryGet(out netObject))
        {
            // This is measured from the same start time, so the 25 seconds include up to 10
            // already spent waiting above.
            if (Time.realtimeSinceStartup - started > 25f) yield break;
            yield return null;
        }
        var mimic = netObject.GetComponent<MaskedPlayerEnemy>();
        if (mimic == null) yield break;
        Log.LogInfo("Masked copy of " + player.playerUsername + " is now walking around");

        // Keep the mimic in the player's suit and detached from the player
        // for 25 seconds.
        float limit = Time.realtimeSinceStartup + 25f;
        bool restore = true;
        while (mimic != null && Time.realtimeSinceStartup < limit)
        {
            // The settings are applied on the first pass, and after that only when mimickingPlayer
            // points at the player again.
            if (restore || mimic.mimickingPlayer == player)
            {
                mimic.mimickingPlayer = null;
                mimic.allowSpawningWithoutPlayer = true;
                mimic.SetSuit(player.currentSuitID);
                mimic.SetEnemyOutside(!inFactory);
                restore = false;
            }
            // The player's redirect to this mimic is cleared while they are alive, so it does not
            // stay tied to the copy.
            if (!player.isPlayerDead && player.redirectToEnemy == mimic) player.redirectToEnemy = null;
            yield return new WaitForSeconds(0.25f);
        }
    }

    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private static Type FindType(string assemblyName, string typeName)
    {
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
        {
            // The match is on the assembly's simple name, and the first such assembly that holds
            // the type is used.
            if (a.GetName().Name != assemblyName) continue;
            var t = a.GetType(typeName);
            if (t != null) return t;
        }
        return null;
    }
}
