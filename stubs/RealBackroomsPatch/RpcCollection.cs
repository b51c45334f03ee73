// Stand-in for the RealBackroomsPatch mod (assembly TestAccount666.RealBackroomsPatch). Not that
// mod: only the remote that our plugin calls, which sends the player through the Backrooms stand-in.
using BepInEx.Logging;
using UnityEngine;
using Unity.Netcode;

namespace RealBackroomsPatch
{
    public class RpcCollection : NetworkBehaviour
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("RealBackroomsPatch");

        public static RpcCollection Instance { get; private set; }

        private void Awake() { Instance = this; }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void TeleportPlayerToBackroomsServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, CauseOfDeath causeOfDeath, int deathAnimation, bool keepAlive, bool dropItems, bool setOverrideDropItems)
        {
            Log.LogInfo("Teleporting player " + playerId + " to the Backrooms");
            global::Backrooms.Backrooms.Instance.TeleportToBackroomsServerRpc(playerId);
        }
    }
}
