/*
 * Replaces the local player's walkie-talkie voice with looping static while they are inside the
 * Backrooms, and plays that static on every walkie in use on every connected peer. A Harmony
 * prefix on WalkieTalkie.SetLocalClientSpeaking blocks the real transmission and calls
 * SetLocalStatic. SetLocalStatic records the change locally through Apply and sends it to peers
 * through Broadcast. Each peer keeps a set of transmitting player ids, which OnMessage updates
 * from incoming named messages; the host relays each message to the other clients. Every frame,
 * Update re-registers the handler per session, ends local static when its conditions lapse, prunes
 * departed players and runs UpdateSources, which starts or stops one looping static AudioSource
 * per walkie.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

// In the Backrooms the walkie carries no signal: you can still hear the other end,
// but while transmitting you only put out static, which every walkie in use plays.
public class BackroomsWalkie : MonoBehaviour
{
    /// <summary>
    /// Name of the Netcode named message; every peer registers and sends under this same string.
    /// </summary>
    private const string MessageName = "BackroomsExitBeacon.WalkieStatic";

    /// <summary>
    /// Set once by Init; the static Harmony prefix reaches the component's state through it.
    /// </summary>
    public static BackroomsWalkie Instance;
    private static ManualLogSource Log;
    private static ConfigEntry<bool> enabledCfg;
    private static ConfigEntry<float> volumeCfg;

    /// <summary>
    /// Client ids currently sending static, the local player's included; UpdateSources plays static
    /// whenever this set is non-empty.
    /// </summary>
    private readonly HashSet<int> transmitting = new HashSet<int>();
    /// <summary>
    /// One extra looping AudioSource per walkie, created only the first time that walkie has to
    /// play static.
    /// </summary>
    private readonly Dictionary<WalkieTalkie, AudioSource> staticSources = new Dictionary<WalkieTalkie, AudioSource>();
    /// <summary>
    /// The messaging manager the handler was last registered on; null while not connected, which
    /// also makes Broadcast send nothing.
    /// </summary>
    private CustomMessagingManager registeredOn;
    private AudioClip staticClip;
    /// <summary>
    /// Whether the local player is sending static now; localWalkie and localId hold the walkie and
    /// client id it started with.
    /// </summary>
    private bool localStatic;
    private WalkieTalkie localWalkie;
    private int localId;

    /// <summary>
    /// Binds both config entries, attaches the component to the shared host object and patches the
    /// walkie method. A patching failure is only logged, and the component still registers for and
    /// plays static sent by peers.
    /// </summary>
    public static void Init(GameObject host, ConfigFile cfg, ManualLogSource log)
    {
        Log = log;
        enabledCfg = cfg.Bind("Walkie", "No walkie signal from the Backrooms", true,
            "In the Backrooms you can still hear others on a walkie-talkie, but talking only sends static (you and everyone else hear static).");
        volumeCfg = cfg.Bind("Walkie", "Static volume", 0.6f, "Volume of the static (0-1).");

        Instance = host.AddComponent<BackroomsWalkie>();

        try
        {
            Harmony harmony = new Harmony("private.BackroomsExitBeacon.Walkie");
            harmony.Patch(AccessTools.Method(typeof(WalkieTalkie), "SetLocalClientSpeaking"),
                prefix: new HarmonyMethod(typeof(BackroomsWalkie), "SpeakingPrefix"));
            Log.LogInfo("Backrooms walkie static is " + (enabledCfg.Value ? "on" : "off"));
        }
        catch (Exception e)
        {
            Log.LogError("Could not set up Backrooms walkie static: " + e);
        }
    }

    // ---------- local end: swallow the transmission and send static instead ----------

    private static bool SpeakingPrefix(WalkieTalkie __instance, bool speaking)
    {
        // Returning true lets the original SetLocalClientSpeaking run, and returning false skips
        // it, which keeps the voice off the walkie. With the feature off or no local player yet,
        // the game behaves as usual.
        if (Instance == null || !enabledCfg.Value) return true;

        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null) return true;

        if (speaking && BeaconRunner.Instance != null && BeaconRunner.Instance.IsInsideBackrooms(player))
        {
            // Talking from the Backrooms: keep the real voice from going out, send static instead.
            Instance.SetLocalStatic(true, __instance);
            return false;
        }

        // On release the static is ended here, and true is still returned so the original method
        // runs for the release.
        if (!speaking && Instance.localStatic)
        {
            Instance.SetLocalStatic(false, __instance);
        }

        return true;
    }

    private void SetLocalStatic(bool on, WalkieTalkie walkie)
    {
        // Repeated calls with the same state return at once, so holding the button neither resends
        // the message nor replays the blips.
        if (localStatic == on) return;
        localStatic = on;
        localWalkie = on ? walkie : null;

        // The id is kept from the start, so the off-state still goes out once the local player is gone.
        // The id is sent as a single byte, so it must stay within 0–255.
        if (on) localId = (int)GameNetworkManager.Instance.localPlayerController.playerClientId;
        // Applied locally first because Broadcast never sends to the local peer; other peers apply
        // the same change when the message arrives.
        Apply(localId, on);
        Broadcast(localId, on);

        if (on) Log.LogInfo("Talking on a walkie from the Backrooms - sending static only");
    }

    private void Update()
    {
        // (Re)register per session: the manager only exists while connected
        NetworkManager nm = NetworkManager.Singleton;
        // A different manager instance means a new session, so the handler is registered again and
        // ids left over from the previous session are cleared.
        if (nm != null && nm.IsListening && nm.CustomMessagingManager != null && nm.CustomMessagingManager != registeredOn)
        {
            registeredOn = nm.CustomMessagingManager;
            registeredOn.RegisterNamedMessageHandler(MessageName, OnMessage);
            transmitting.Clear();
        }
        else if ((nm == null || !nm.IsListening) && registeredOn != null)
        {
            registeredOn = null;
            transmitting.Clear();
        }

        // Stop the static once the local player lets go of the walkie or leaves the Backrooms
        if (localStatic)
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Static lasts only while the local player is alive, holds the same walkie in use with
            // its button pressed, and is still in the Backrooms. These cases are checked here
            // because the prefix runs only when the game calls SetLocalClientSpeaking.
            bool keep = local != null && !local.isPlayerDead && localWalkie != null
                && localWalkie.isBeingUsed && localWalkie.isHoldingButton
                && localWalkie.playerHeldBy == local
                && BeaconRunner.Instance != null && BeaconRunner.Instance.IsInsideBackrooms(local);
            if (!keep) SetLocalStatic(false, localWalkie);
        }

        // Drop clients that left
        if (transmitting.Count > 0 && StartOfRound.Instance != null)
        {
            // Ids are collected first and removed afterwards because a HashSet can't change while
            // it is enumerated. An id is gone when it falls outside allPlayerScripts or its player
            // is missing, dead or no longer controlled. Removal here bypasses Apply, so no stop
            // blip is played.
            List<int> gone = new List<int>();
            foreach (int id in transmitting)
            {
                if (id < 0 || id >= StartOfRound.Instance.allPlayerScripts.Length)
                {
                    gone.Add(id);
                    continue;
                }
                PlayerControllerB pb = StartOfRound.Instance.allPlayerScripts[id];
                if (pb == null || pb.isPlayerDead || !pb.isPlayerControlled) gone.Add(id);
            }
            foreach (int id in gone) transmitting.Remove(id);
        }

        // Runs after pruning, so static stops in the same frame a player is dropped.
        UpdateSources();
    }

    // ---------- playing the static ----------

    private void Apply(int playerId, bool on)
    {
        // HashSet Add and Remove return false when nothing changed, so a duplicate "on", or an
        // "off" for an unknown id, returns without playing blips.
        bool added = on ? transmitting.Add(playerId) : transmitting.Remove(playerId);
        if (!added) return;

        // The usual transmission blips on every walkie in use
        foreach (WalkieTalkie w in WalkieTalkie.allWalkieTalkies)
        {
            if (w == null || !w.isBeingUsed || w.thisAudio == null) continue;
            // Start blip when static begins and stop blip when it ends, chosen at random from each
            // walkie's own clips.
            AudioClip[] clips = on ? w.startTransmissionSFX : w.stopTransmissionSFX;
            if (clips != null && clips.Length > 0)
                w.thisAudio.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)]);
        }
    }

    private void UpdateSources()
    {
        // Static plays on every walkie in use while any player transmits; the config switch
        // silences playback here even when messages keep arriving.
        bool any = transmitting.Count > 0 && enabledCfg.Value;

        foreach (WalkieTalkie w in WalkieTalkie.allWalkieTalkies)
        {
            if (w == null) continue;
            AudioSource source;
            staticSources.TryGetValue(w, out source);

            bool play = any && w.isBeingUsed;
            // Sources are created lazily, so a walkie that never needed static never gets one; a
            // walkie with no source that shouldn't play is skipped.
            if (play && source == null) source = CreateSource(w);
            if (source == null) continue;

            // Volume is reapplied every frame, so a config change takes effect while the static is
            // playing.
            source.volume = volumeCfg.Value;
            if (play && !source.isPlaying)
            {
                // Starts at a random point in the first 90% of the 2-second clip, between 0 and
                // 1.8 s, so walkies that start together don't play the same samples in step.
                source.time = UnityEngine.Random.Range(0f, staticClip.length * 0.9f);
                source.Play();
            }
            else if (!play && source.isPlaying)
            {
                source.Stop();
            }
        }

        // Forget destroyed receivers
        List<WalkieTalkie> dead = null;
        // Destroyed walkies compare equal to null through Unity's overloaded operator, yet their
        // dictionary entries remain. They are collected first because the key collection can't
        // change during enumeration.
        foreach (WalkieTalkie w in staticSources.Keys)
        {
            if (w == null)
            {
                if (dead == null) dead = new List<WalkieTalkie>();
                dead.Add(w);
            }
        }
        if (dead != null) foreach (WalkieTalkie w in dead) staticSources.Remove(w);
    }

    private AudioSource CreateSource(WalkieTalkie w)
    {
        // The clip is built on the first source and then shared by all of them.
        if (staticClip == null) staticClip = MakeStatic();

        AudioSource source = w.gameObject.AddComponent<AudioSource>();
        AudioSource original = w.thisAudio;
        source.clip = staticClip;
        source.loop = true;
        source.playOnAwake = false;
        // Copies the walkie's own spatial falloff and mixer routing, so the static is heard over
        // the same distances as the walkie's audio; Doppler shift is turned off.
        if (original != null)
        {
            source.spatialBlend = original.spatialBlend;
            source.rolloffMode = original.rolloffMode;
            source.minDistance = original.minDistance;
            source.maxDistance = original.maxDistance;
            source.outputAudioMixerGroup = original.outputAudioMixerGroup;
            source.dopplerLevel = 0f;
        }

        staticSources[w] = source;
        return source;
    }

    // 2s of brown static with a scratchy top end and a little crackle, generated once on demand
    private static AudioClip MakeStatic()
    {
        // 44100 samples per second for 2 seconds gives 88200 mono samples.
        int rate = 44100;
        int length = rate * 2;
        float[] data = new float[length];
        // Fixed seed, so the generated clip is the same on every run.
        System.Random rng = new System.Random(1234);

        float lp = 0f;               // one-pole lowpass for the rumble
        float hpState = 0f, prev = 0f; // simple highpass for the hiss
        for (int i = 0; i < length; i++)
        {
            float white = (float)(rng.NextDouble() * 2.0 - 1.0);
            // One-pole lowpass: each sample moves 35% of the way toward the new white-noise value,
            // dulling the hiss into a rumble.
            lp += (white - lp) * 0.35f;
            // The difference between successive lowpass outputs keeps only the fast changes and
            // gives the scratchy top end.
            hpState = lp - prev;
            prev = lp;

            // Amplitude wobble: the product of a 7 Hz and a 0.6 Hz sine ranges from -1 to 1, so
            // amp stays between 0.4 and 1.0.
            float amp = 0.7f + 0.3f * (float)Math.Sin(i * 2.0 * Math.PI * 7f / rate) * (float)Math.Sin(i * 2.0 * Math.PI * 0.6 / rate);
            float v = (lp * 0.75f + hpState * 0.5f) * amp;
            // With a chance of 0.0006 per sample, about 53 pops land in the 88200 samples on
            // average.
            if (rng.NextDouble() < 0.0006) v += (float)(rng.NextDouble() * 2.0 - 1.0) * 0.9f; // crackle pop

            // Scaled to 55% and clamped, so pops and peaks stay within the -1..1 sample range.
            data[i] = Mathf.Clamp(v * 0.55f, -1f, 1f);
        }

        // Mono, 44.1 kHz and not streamed, so all samples are supplied at once through SetData.
        AudioClip clip = AudioClip.Create("BackroomsWalkieStatic", length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // ---------- networking ----------

    private void Broadcast(int playerId, bool on)
    {
        // The server sends straight to every other client, while a client sends only to the
        // server, which relays in OnMessage. The local peer is left out because SetLocalStatic has
        // already applied the change.
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || registeredOn == null) return;

        if (nm.IsServer)
        {
            foreach (ulong id in nm.ConnectedClientsIds)
                if (id != nm.LocalClientId) Send(id, playerId, on);
        }
        else
        {
            Send(NetworkManager.ServerClientId, playerId, on);
        }
    }

    private void Send(ulong clientId, int playerId, bool on)
    {
        // Two-byte payload: the player id, then 1 for on or 0 for off; OnMessage reads the same
        // layout.
        byte[] payload = new byte[] { (byte)playerId, (byte)(on ? 1 : 0) };
        // Temp-allocated buffer, disposed in finally even when sending throws.
        FastBufferWriter writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp, -1);
        try
        {
            writer.WriteBytesSafe(payload, 2);
            registeredOn.SendNamedMessage(MessageName, clientId, writer, NetworkDelivery.Reliable);
        }
        finally
        {
            writer.Dispose();
        }
    }

    private void OnMessage(ulong sender, FastBufferReader reader)
    {
        try
        {
            byte[] payload = new byte[2];
            reader.ReadBytesSafe(ref payload, 2);
            // Read back as an unsigned byte, so received ids lie in the 0-255 range.
            int playerId = payload[0];
            bool on = payload[1] != 0;
            Apply(playerId, on);

            // Star topology: hosts relay to everyone else
            NetworkManager nm = NetworkManager.Singleton;
            if (nm.IsServer)
            {
                foreach (ulong id in nm.ConnectedClientsIds)
                    if (id != nm.LocalClientId && id != sender) Send(id, playerId, on);
            }
        }
        catch (Exception e)
        {
            // Only the exception message is logged, and the message is dropped without being
            // relayed.
            Log.LogError("Bad walkie static message: " + e.Message);
        }
    }
}
