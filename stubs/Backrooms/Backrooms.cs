// Stand-in for the Backrooms mod (assembly Backrooms). Not that mod: only what our plugin reads or
// patches. The Backrooms level sits at height Offset; whoever builds the level places its exits.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Backrooms
{
    public class Backrooms : NetworkBehaviour
    {
        public static Backrooms Instance;
        /// <summary>Height of the Backrooms dimension.</summary>
        public static float Offset = -500f;

        private void Awake() { Instance = this; }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void TeleportToBackroomsServerRpc(int playerId) { TeleportToBackroomsClientRpc(playerId); }

        /// <summary>Puts the player at the Backrooms' height and marks that they have been there.</summary>
        public void TeleportToBackroomsClientRpc(int playerId)
        {
            if (__rpc_exec_stage == 0)
            {
                // The calling side: Netcode runs the body on each peer, and this process is the only one.
                __rpc_exec_stage = 1;
                try { TeleportToBackroomsClientRpc(playerId); }
                finally { __rpc_exec_stage = 0; }
                return;
            }
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
            player.transform.position = new Vector3(0f, Offset, 0f);
            BackroomsHelper helper = player.GetComponent<BackroomsHelper>();
            if (helper == null) helper = player.gameObject.AddComponent<BackroomsHelper>();
            helper.HasBeenInTheBackrooms = true;
        }
    }

    /// <summary>An exit door of the Backrooms level.</summary>
    public class Exit : MonoBehaviour { }

    public class BackroomsHelper : MonoBehaviour
    {
        public bool HasBeenInTheBackrooms;
    }
}
