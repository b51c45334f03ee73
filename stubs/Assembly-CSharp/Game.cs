// Stand-in for the game's own code (assembly Assembly-CSharp). Not the game: only the members that
// the mod uses, and the new signatures that the patcher rewrites old mods to, each doing its plain
// part. Blank clips stand in for the walkie's sounds.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public CauseOfDeath causeOfDeath;
        public int currentSuitID;
        public EnemyAI redirectToEnemy;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public float carryWeight = 1f;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject, activatingItem, twoHanded, twoHandedAnimation;
        public RagdollGrabbableObject deadBody;

        public bool AllowPlayerDeath() { return !isPlayerDead && isPlayerControlled; }

        /// <summary>Only the owner kills its player.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody, CauseOfDeath causeOfDeath, int deathAnimation, Vector3 positionOffset, bool setOverrideDropItems)
        {
            if (!IsOwner || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
            if (spawnBody) SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation, null, null, positionOffset);
        }

        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation, Transform overridePosition, Transform overrideParent, Vector3 positionOffset)
        {
            deadBody = new GameObject(playerUsername + "'s body").AddComponent<RagdollGrabbableObject>();
            deadBody.bodyID = playerId;
            deadBody.transform.position = (overridePosition != null ? overridePosition.position : transform.position) + positionOffset;
        }

        /// <summary>There are no walls here: in range is in sight.</summary>
        public bool HasLineOfSightToPosition(Vector3 pos, float width, int range, float proximityAwareness, int layerMask)
        {
            // Width, proximityAwareness and layerMask are ignored in this stub, so any point
            // within range counts as seen. The game's method also checks for walls between the
            // player and the point.
            return Vector3.Distance(transform.position, pos) <= range;
        }

        /// <summary>Puts the item down where the player stands and lets go of it.</summary>
        public void DropHeldItem(GrabbableObject dropObject, bool itemsFall, bool disconnecting, Vector3 targetFloorPosition, Vector3 targetPosition, Vector3 hitPoint, Vector3 hitNormal, Vector3 throwDirection, bool droppedInElevator, bool droppedInShipRoom)
        {
            dropObject.transform.position = transform.position;
            dropObject.playerHeldBy = null;
            dropObject.isHeld = false;
        }

        public void DropAllHeldItemsAndSyncNonexact()
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == null) continue;
                DropHeldItem(ItemSlots[i], true, false, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, false, false);
                ItemSlots[i] = null;
            }
            carryWeight = 1f;
            currentlyHeldObjectServer = null;
            isHoldingObject = twoHanded = false;
        }

        public void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem)
        {
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Grab", setTrue);
        }
    }
}

public enum CauseOfDeath { Unknown, Strangulation }

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    private void Awake() { Instance = this; }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public Image[] itemSlotIcons;
    public Image holdingTwoHandedItem;
    public string[] controlTips = new string[4];
    /// <summary>The tip panel: what DisplayTip last showed.</summary>
    public string tipHeader, tipBody;

    private void Awake()
    {
        Instance = this;
        itemSlotIcons = new Image[4];
        for (int i = 0; i < itemSlotIcons.Length; i++) itemSlotIcons[i] = gameObject.AddComponent<Image>();
        holdingTwoHandedItem = gameObject.AddComponent<Image>();
    }

    /// <summary>
    /// isWarning, useSave and prefsKey are ignored in this stub, so every call replaces the tip
    /// text. In the game, a tip shown with useSave appears only once per prefsKey.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning, bool useSave, string prefsKey)
    {
        tipHeader = headerText;
        tipBody = bodyText;
    }

    public void ClearControlTips()
    {
        for (int i = 0; i < controlTips.Length; i++) controlTips[i] = "";
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public float weight = 1f;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld, isBeingUsed;
    public PlayerControllerB playerHeldBy;
}

public class RagdollGrabbableObject : GrabbableObject
{
    public int bodyID;
}

public class HauntedMaskItem : GrabbableObject
{
    /// <summary>Set while the mask is on a face.</summary>
    public Transform currentHeadMask;
    public bool attaching, finishedAttaching;
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public AudioSource thisAudio;
    public AudioClip[] startTransmissionSFX, stopTransmissionSFX;
    public bool isHoldingButton;
    /// <summary>Whether the holder's voice goes out over the walkies.</summary>
    public bool transmittingVoice;

    private void Awake()
    {
        allWalkieTalkies.Add(this);
        thisAudio = gameObject.AddComponent<AudioSource>();
        startTransmissionSFX = new[] { AudioClip.Create("WalkieStart", 4410, 1, 44100, false) };
        stopTransmissionSFX = new[] { AudioClip.Create("WalkieStop", 4410, 1, 44100, false) };
    }

    /// <summary>Pressing or letting go of the button.</summary>
    public void ItemActivate(bool used, bool buttonDown)
    {
        isHoldingButton = buttonDown;
        SetLocalClientSpeaking(buttonDown);
    }

    public void SetLocalClientSpeaking(bool speaking) { transmittingVoice = speaking; }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isOutside;
    public PlayerControllerB inSpecialAnimationWithPlayer;

    public void SetEnemyOutside(bool outside) { isOutside = outside; }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public bool allowSpawningWithoutPlayer;
    public int suit;

    public void SetSuit(int suitId) { suit = suitId; }

    /// <summary>A Masked that catches a player plays its kill on them.</summary>
    public void CatchPlayer(PlayerControllerB player)
    {
        inSpecialAnimationWithPlayer = player;
        StartCoroutine(killAnimation());
    }

    private IEnumerator killAnimation()
    {
        PlayerControllerB player = inSpecialAnimationWithPlayer;
        yield return new WaitForSeconds(0.5f);
        player.KillPlayer(Vector3.zero, false, CauseOfDeath.Strangulation, 4, Vector3.zero, false);
        inSpecialAnimationWithPlayer = null;
        if (!IsServer) yield break;
        // The server spawns the Masked copy of the caught player.
        GameObject copy = new GameObject("MaskedPlayerEnemy");
        copy.transform.position = transform.position;
        copy.AddComponent<MaskedPlayerEnemy>();
        NetworkObject netObject = copy.AddComponent<NetworkObject>();
        netObject.Spawn();
        CreateMimicClientRpc(netObject, !isOutside, (int)player.playerClientId);
    }

    /// <summary>The copy mimics the player it was made from.</summary>
    public void CreateMimicClientRpc(NetworkObjectReference netObjectRef, bool inFactory, int playerKilled)
    {
        NetworkObject netObject;
        if (!netObjectRef.TryGet(out netObject)) return;
        MaskedPlayerEnemy copy = netObject.GetComponent<MaskedPlayerEnemy>();
        copy.mimickingPlayer = StartOfRound.Instance.allPlayerScripts[playerKilled];
        copy.mimickingPlayer.redirectToEnemy = copy;
        copy.SetEnemyOutside(!inFactory);
    }
}
