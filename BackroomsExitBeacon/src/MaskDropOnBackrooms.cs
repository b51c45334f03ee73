/*
 * Patches the Backrooms mod's TeleportToBackroomsClientRpc, found by reflection, with a prefix
 * that drops each HauntedMaskItem from the target player's inventory before the teleport runs.
 * Init resolves the needed private fields and methods once and keeps them in static fields. If the
 * Backrooms assembly or any required member is missing, nothing is patched. The prefix never
 * blocks the RPC. It acts only on the executing pass of the call, and only for a live player who
 * is not already inside the Backrooms.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

// When the Backrooms teleports a player away, any mask in their inventory drops on the floor
// where they were standing instead of coming along.
public static class MaskDropOnBackrooms
{
    /// <summary>
    /// Flags broad enough to find public, private, static and instance members alike.
    /// </summary>
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private static ManualLogSource Log;
    private static ConfigEntry<bool> enabled;
    /// <summary>
    /// Netcode's internal RPC stage on NetworkBehaviour, read in Prefix to tell the sending pass
    /// from the executing one.
    /// </summary>
    private static FieldInfo execStage;
    private static MethodInfo dropHeldItem;
    private static MethodInfo setSpecialGrab;
    private static FieldInfo headMaskField;
    private static FieldInfo attachingField;
    private static FieldInfo finishedAttachingField;

    public static void Init(ConfigFile cfg, ManualLogSource log)
    {
        Log = log;
        enabled = cfg.Bind("Masks", "Drop masks when sent to Backrooms", true,
            "When you are sent to the Backrooms, Comedy / Tragedy masks in your inventory drop on the floor where you were instead of coming with you.");

        try
        {
            Type backroomsType = FindType("Backrooms", "Backrooms.Backrooms");
            if (backroomsType == null) { Log.LogWarning("Backrooms not loaded - mask drop is off"); return; }

            MethodInfo rpc = backroomsType.GetMethod("TeleportToBackroomsClientRpc", All);
            execStage = typeof(NetworkBehaviour).GetField("__rpc_exec_stage", All);
            dropHeldItem = AccessTools.Method(typeof(PlayerControllerB), "DropHeldItem");
            setSpecialGrab = AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool");
            headMaskField = AccessTools.Field(typeof(HauntedMaskItem), "currentHeadMask");
            attachingField = AccessTools.Field(typeof(HauntedMaskItem), "attaching");
            finishedAttachingField = AccessTools.Field(typeof(HauntedMaskItem), "finishedAttaching");

            // Only rpc, execStage and dropHeldItem are required; the other members are
            // null-checked where they are used, so a missing one only skips its own step.
            if (rpc == null || execStage == null || dropHeldItem == null)
            {
                Log.LogWarning("Mask drop: game or Backrooms changed (rpc=" + (rpc != null) +
                    ", stage=" + (execStage != null) + ", drop=" + (dropHeldItem != null) + ") - mask drop is off");
                return;
            }

            Harmony harmony = new Harmony("private.BackroomsExitBeacon.MaskDrop");
            // A prefix returning void can't cancel the original, so the teleport always proceeds
            // after the masks are dropped.
            harmony.Patch(rpc, prefix: new HarmonyMethod(typeof(MaskDropOnBackrooms), "Prefix"));
            Log.LogInfo("Mask drop on Backrooms teleport is " + (enabled.Value ? "on" : "off"));
        }
        catch (Exception e)
        {
            Log.LogError("Could not set up mask drop: " + e);
        }
    }

    // Skip the RPC call while its exec stage is 0; act only when it actually runs
    private static void Prefix(NetworkBehaviour __instance, int __0)
    {
        if (!enabled.Value) return;
        try
        {
            // Convert.ToInt32 reads the stage whether the field holds an enum or an integer.
            if (Convert.ToInt32(execStage.GetValue(__instance)) == 0) return;

            StartOfRound sor = StartOfRound.Instance;
            // __0 is the RPC's first argument, used as an index into allPlayerScripts; an
            // out-of-range value is ignored.
            if (sor == null || __0 < 0 || __0 >= sor.allPlayerScripts.Length) return;
            PlayerControllerB player = sor.allPlayerScripts[__0];
            if (player == null || player.isPlayerDead) return;
            // Already in the Backrooms: nothing is being teleported away
            if (BeaconRunner.Instance != null && BeaconRunner.Instance.IsInsideBackrooms(player)) return;

            // Every slot is checked, not only the held one, so every mask the player carries is
            // dropped.
            for (int slot = 0; slot < player.ItemSlots.Length; slot++)
            {
                HauntedMaskItem mask = player.ItemSlots[slot] as HauntedMaskItem;
                if (mask != null) DropMask(player, slot, mask);
            }
        }
        catch (Exception e)
        {
            Log.LogError("Mask drop failed: " + e);
        }
    }

    private static void DropMask(PlayerControllerB player, int slot, HauntedMaskItem mask)
    {
        // A mask that is worn or attaching stays where it is
        if (headMaskField != null && headMaskField.GetValue(mask) as Transform != null ||
            attachingField != null && (bool)attachingField.GetValue(mask) ||
            finishedAttachingField != null && (bool)finishedAttachingField.GetValue(mask))
        {
            Log.LogInfo("Mask on " + player.playerUsername + " is attaching - not dropping it");
            return;
        }

        // Taken before the drop call, so the later steps still know whether this mask was the one
        // in hand.
        bool held = player.currentlyHeldObjectServer == mask;

        // Drop this mask through the game's own drop routine, with zero target positions
        Vector3 zero = Vector3.zero;
        // Invoke needs all ten of the method's parameters in order; a mismatch throws, and Prefix
        // catches and logs it.
        dropHeldItem.Invoke(player, new object[] { mask, true, false, zero, zero, zero, zero, zero, false, false });
        // Clearing the slot directly leaves no reference to the mask in the inventory when the
        // teleport runs.
        player.ItemSlots[slot] = null;
        // Carry weight counts from 1, so only the item's weight above 1 is removed and the result
        // is kept within 1..10; for example, 1.4 with an item weight of 1.2 becomes 1.2.
        player.carryWeight = Mathf.Clamp(player.carryWeight - (mask.itemProperties.weight - 1f), 1f, 10f);

        // Masks are two-handed items: clear the holding state as well
        if (held)
        {
            player.isHoldingObject = false;
            player.currentlyHeldObjectServer = null;
            player.activatingItem = false;
            player.twoHanded = false;
            player.twoHandedAnimation = false;
            if (setSpecialGrab != null) setSpecialGrab.Invoke(player, new object[] { false, mask });
            if (player.playerBodyAnimator != null)
            {
                player.playerBodyAnimator.SetBool("HoldMask", false);
                player.playerBodyAnimator.SetBool("cancelHolding", true);
                player.playerBodyAnimator.SetTrigger("Throw");
            }
        }

        // HUD changes are made only on the owning client; other peers running the RPC update the
        // player's state but not their own HUD.
        if (player.IsOwner && HUDManager.Instance != null)
        {
            // The bounds check keeps a slot index beyond the HUD's icon array from throwing.
            if (slot < HUDManager.Instance.itemSlotIcons.Length) HUDManager.Instance.itemSlotIcons[slot].enabled = false;
            if (held)
            {
                HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                HUDManager.Instance.ClearControlTips();
            }
        }

        Log.LogInfo("Dropped " + mask.itemProperties.itemName + " from " + player.playerUsername +
            "'s slot " + (slot + 1) + " at " + player.transform.position + " before the Backrooms teleport");
    }

    /// <summary>
    /// Returns the first match from a loaded assembly with that name, or null when the mod isn't
    /// loaded.
    /// </summary>
    private static Type FindType(string assemblyName, string typeName)
    {
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (a.GetName().Name != assemblyName) continue;
            Type t = a.GetType(typeName);
            if (t != null) return t;
        }
        return null;
    }
}
