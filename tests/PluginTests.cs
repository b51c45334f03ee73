/*
 * Runs the plugin end to end against a simulated game. Each test starts a round with Round.Start,
 * advances time with Engine.Frame or Engine.Frames, and then checks player state, GUI draws, sent
 * custom messages and the log drained by Game.TakeLog. Singletons such as StartOfRound, HUDManager
 * and the messaging manager are shared across tests. So each test starts a fresh round and clears
 * the log or sent list before asserting on new output.
 */
using System.Linq;
using Backrooms;
using GameNetcodeStuff;
using RealBackroomsPatch;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// A point outside the Backrooms. The mask-drop test expects dropped items here, logged as
    /// (10.00, 0.00, 3.00).
    /// </summary>
    private static readonly Vector3 Outside = new Vector3(10f, 0f, 3f);
    /// <summary>
    /// Custom message name for walkie static. In the payloads below, the second byte turns static
    /// on with 1 and off with 0, and a one-byte payload is rejected.
    /// </summary>
    private const string WalkieMessage = "BackroomsExitBeacon.WalkieStatic";

    /// <summary>Loads the plugin before the first test and starts each test with an empty log.</summary>
    public PluginTests() { Game.TakeLog(); }

    [Fact]
    public void LoadsWithItsPatchesOnAPersistentHiddenHost()
    {
        // These lines are checked against Game.StartLog because the constructor's TakeLog empties
        // the running log before every test.
        Assert.Contains("[Info: Pizza's Backrooms] Hooked the Masked kill (1 call)", Game.StartLog);
        Assert.Contains("[Info: Pizza's Backrooms] Pizza's Backrooms loaded (every 180s for 6s)", Game.StartLog);
        Round.Start(Outside);
        // Single() fails if more than one runner exists, so starting a round must not create
        // another host object.
        BeaconRunner runner = (BeaconRunner)Object.FindObjectsOfType(typeof(BeaconRunner)).Single();
        // HideAndDontSave keeps the runner out of the hierarchy and out of scene saves and
        // unloads.
        Assert.Equal(HideFlags.HideAndDontSave, runner.gameObject.hideFlags);
        Assert.Same(BackroomsWalkie.Instance, runner.GetComponent<BackroomsWalkie>());
    }

    [Fact]
    public void RevealsTheNearestExitOnceAnIntervalForItsDuration()
    {
        // Starts the player at Inside with two candidate exits. The first is 30m away and the
        // second is sqrt(80² + 60²) = 100m away, so the first must be chosen.
        Round.Start(Game.Inside, new Vector3(0f, Game.Inside.y, 30f), new Vector3(-80f, Game.Inside.y, -60f));
        Assert.Contains("Entered the Backrooms", Game.TakeLog());
        // After 179 one-second frames the 180s interval has not yet elapsed, so nothing is drawn.
        // Two more frames cross it.
        Engine.Frames(179f, 1f);
        Assert.Empty(GUI.drawn);
        Engine.Frames(2f, 1f);
        Assert.Contains("Revealing exit at (0.00, -500.00, 30.00) (30m away)", Game.TakeLog());
        Assert.Equal("Backrooms", HUDManager.Instance.tipHeader);
        Assert.Contains(GUI.drawn, d => d.text == "EXIT\n30m");
        // Seven more seconds outlast the 6s reveal, so the marker has to be gone.
        Engine.Frames(7f, 1f);
        Assert.Empty(GUI.drawn);
    }

    [Fact]
    public void PointsAtOffScreenExitsAndStopsOutsideTheBackrooms()
    {
        // This exit lies 20m along negative z and is expected to be labelled as behind the player.
        PlayerControllerB me = Round.Start(Game.Inside, new Vector3(0f, Game.Inside.y, -20f));
        Engine.Frames(181f, 1f);
        Assert.Contains(GUI.drawn, d => d.text == "(behind) EXIT\n20m");
        // Leaving hides the marker and the next stay starts a full interval again.
        me.transform.position = Outside;
        Engine.Frame(1f);
        Assert.Empty(GUI.drawn);
        me.transform.position = Game.Inside;
        Game.TakeLog();
        // 179s after returning must not reveal anything. This shows the interval restarted rather
        // than resumed from the earlier count.
        Engine.Frames(179f, 1f);
        Assert.DoesNotContain("Revealing", Game.TakeLog());

        // The offset is (40, 10), giving sqrt(1600 + 100) ≈ 41.2. The marker shows this rounded to
        // 41m, with the >> prefix for a side exit.
        Round.Start(Game.Inside, new Vector3(40f, Game.Inside.y, 10f));
        Engine.Frames(181f, 1f);
        Assert.Contains(GUI.drawn, d => d.text == ">> EXIT\n41m");

        // No exit positions are given, so the search fails, logs an error and draws nothing.
        Round.Start(Game.Inside);
        Engine.Frames(181f, 1f);
        Assert.Contains("Could not find the Backrooms exit", Game.TakeLog());
        Assert.Empty(GUI.drawn);
    }

    [Fact]
    public void MaskedKillSendsTheOwnedPlayerToTheBackroomsAlive()
    {
        // Suit 3 is expected later on the spawned Masked copy.
        PlayerControllerB me = Round.Start(Outside);
        me.currentSuitID = 3;
        MaskedPlayerEnemy masked = Round.Masked(Outside);
        masked.CatchPlayer(me);
        Engine.Frames(1f, Round.Frame);
        Assert.False(me.isPlayerDead);
        Assert.Equal(Game.Inside, me.transform.position);
        Assert.True(me.GetComponent<BackroomsHelper>().HasBeenInTheBackrooms);

        // The redirected kill should spawn exactly one extra Masked. The copy mimics nobody but
        // wears the victim's suit.
        MaskedPlayerEnemy copy = Object.FindObjectsOfType(typeof(MaskedPlayerEnemy)).Cast<MaskedPlayerEnemy>().Single(m => m != masked);
        Assert.Null(copy.mimickingPlayer);
        Assert.Equal(3, copy.suit);
        Assert.Null(me.redirectToEnemy);
        string log = Game.TakeLog();
        Assert.Contains("Masked caught Pizza - sending them to the Backrooms instead", log);
        Assert.Contains("Masked copy of Pizza is now walking around", log);
    }

    [Fact]
    public void MaskedKillsNormallyOrLeavesOtherClientsPlayersAlone()
    {
        // Binding the same section and key returns the plugin's existing entry, so setting it to 0
        // turns the redirect off for this catch.
        BepInEx.Configuration.ConfigEntry<int> chance = Game.Plugin.Config.Bind("Masked", "Chance percent", 100, "");
        chance.Value = 0;
        PlayerControllerB me = Round.Start(Outside);
        Round.Masked(Outside).CatchPlayer(me);
        Engine.Frames(1f, Round.Frame);
        // The chance is restored before the asserts, so a failing assert cannot leave it at 0 for
        // later tests.
        chance.Value = 100;
        Assert.True(me.isPlayerDead);
        Assert.Equal(Outside, me.transform.position);

        me = Round.Start(Outside);
        // A helper already marked as used makes this catch a normal death.
        me.gameObject.AddComponent<BackroomsHelper>().HasBeenInTheBackrooms = true;
        Round.Masked(Outside).CatchPlayer(me);
        Engine.Frames(1f, Round.Frame);
        Assert.True(me.isPlayerDead);
        Assert.Contains("Pizza has already been in the Backrooms this round - normal Masked death", Game.TakeLog());

        Round.Start(Outside);
        // Slot 1 is another client's player. The catch must leave that player alive and in place.
        PlayerControllerB friend = StartOfRound.Instance.allPlayerScripts[1];
        Round.Masked(Outside).CatchPlayer(friend);
        Engine.Frames(1f, Round.Frame);
        Assert.False(friend.isPlayerDead);
        Assert.Equal(Outside, friend.transform.position);
    }

    [Fact]
    public void MaskedKillGoesThroughRealBackroomsPatchWhenItIsThere()
    {
        PlayerControllerB me = Round.Start(Outside);
        // With an RpcCollection in the scene, the kill is routed through that patch's teleport and
        // not the plugin's own.
        new GameObject("RpcCollection").AddComponent<RpcCollection>();
        Round.Masked(Outside).CatchPlayer(me);
        Engine.Frames(1f, Round.Frame);
        Assert.Contains("[Info: RealBackroomsPatch] Teleporting player 0 to the Backrooms", Game.TakeLog());
        Assert.False(me.isPlayerDead);
        Assert.Equal(Game.Inside, me.transform.position);
    }

    [Fact]
    public void MasksDropWhereThePlayerStoodOnTheBackroomsTeleport()
    {
        PlayerControllerB me = Round.Start(Outside);
        // The held mask goes in slot 0 and the pocketed one in slot 2, with weights 1.1 and 1.2.
        HauntedMaskItem held = Round.Give<HauntedMaskItem>(me, 0, "Comedy", 1.1f, true);
        HauntedMaskItem pocketed = Round.Give<HauntedMaskItem>(me, 2, "Tragedy", 1.2f, false);
        Game.TakeLog();
        Backrooms.Backrooms.Instance.TeleportToBackroomsServerRpc(0);
        Assert.Equal(Outside, held.transform.position);
        Assert.Equal(Outside, pocketed.transform.position);
        Assert.Null(me.ItemSlots[0]);
        Assert.Null(me.ItemSlots[2]);
        // Carry weight must return to 1 once both masks drop. The precision of 3 absorbs float
        // rounding.
        Assert.Equal(1f, me.carryWeight, 3);
        Assert.False(me.isHoldingObject || me.twoHanded);
        Assert.Null(me.currentlyHeldObjectServer);
        Assert.False(HUDManager.Instance.holdingTwoHandedItem.enabled);
        // The log counts slots from 1, so slot 0 is reported as slot 1.
        Assert.Contains("Dropped Comedy from Pizza's slot 1 at (10.00, 0.00, 3.00) before the Backrooms teleport", Game.TakeLog());
    }

    [Fact]
    public void WornMasksAndMasksAlreadyInTheBackroomsStay()
    {
        PlayerControllerB me = Round.Start(Outside);
        HauntedMaskItem worn = Round.Give<HauntedMaskItem>(me, 0, "Comedy", 1.1f, true);
        // Setting currentHeadMask marks the mask as worn, which exempts it from the drop.
        worn.currentHeadMask = me.transform;
        Backrooms.Backrooms.Instance.TeleportToBackroomsServerRpc(0);
        Assert.Same(worn, me.ItemSlots[0]);

        // A player who is already Inside keeps their mask through the teleport.
        me = Round.Start(Game.Inside);
        HauntedMaskItem mask = Round.Give<HauntedMaskItem>(me, 1, "Tragedy", 1.1f, false);
        Backrooms.Backrooms.Instance.TeleportToBackroomsServerRpc(0);
        Assert.Same(mask, me.ItemSlots[1]);
    }

    [Fact]
    public void TalkingFromTheBackroomsSendsOnlyStatic()
    {
        PlayerControllerB me = Round.Start(Game.Inside);
        WalkieTalkie mine = Round.Give<WalkieTalkie>(me, 0, "Walkie", 1f, true);
        WalkieTalkie theirs = Round.Give<WalkieTalkie>(StartOfRound.Instance.allPlayerScripts[1], 0, "Walkie", 1f, true);
        mine.isBeingUsed = theirs.isBeingUsed = true;
        // This list records every outgoing custom message, so clearing it isolates what the
        // activation below sends.
        var sent = NetworkManager.Singleton.CustomMessagingManager.sent;
        sent.Clear();
        // Each sent message as "client:payload".
        string[] Sent() { return sent.Select(m => m.clientId + ":" + string.Join(",", m.payload)).ToArray(); }

        // Talking from the Backrooms must not transmit voice. It plays static at 0.6 volume on
        // both radios instead.
        mine.ItemActivate(true, true);
        Engine.Frame(Round.Frame);
        Assert.False(mine.transmittingVoice);
        foreach (WalkieTalkie w in new[] { mine, theirs })
        {
            Assert.True(Round.Static(w).isPlaying);
            Assert.Equal(0.6f, Round.Static(w).volume);
            Assert.Equal(w.startTransmissionSFX, w.thisAudio.playedOneShots);
        }
        // Clients 1 and 2 each get one message with payload 0,1, which starts static.
        Assert.Equal(new[] { "1:0,1", "2:0,1" }, Sent());

        sent.Clear();
        mine.ItemActivate(true, false);
        Engine.Frame(Round.Frame);
        Assert.False(Round.Static(mine).isPlaying);
        Assert.Equal(mine.stopTransmissionSFX[0], mine.thisAudio.playedOneShots.Last());
        // Releasing the button sends 0,0, which stops static on the same two clients.
        Assert.Equal(new[] { "1:0,0", "2:0,0" }, Sent());
    }

    [Fact]
    public void StaticFromOtherPeersIsRelayedAndTheVoiceGoesOutOutsideTheBackrooms()
    {
        PlayerControllerB me = Round.Start(Outside);
        WalkieTalkie mine = Round.Give<WalkieTalkie>(me, 0, "Walkie", 1f, true);
        mine.isBeingUsed = true;
        CustomMessagingManager messaging = NetworkManager.Singleton.CustomMessagingManager;
        messaging.sent.Clear();

        // Client 1 starts static. This client plays it locally and relays it only to client 2,
        // skipping the sender.
        messaging.Receive(WalkieMessage, 1, new byte[] { 1, 1 });
        Engine.Frame(Round.Frame);
        Assert.True(Round.Static(mine).isPlaying);
        Assert.Equal(new ulong[] { 2 }, messaging.sent.Select(m => m.clientId));
        messaging.Receive(WalkieMessage, 1, new byte[] { 1, 0 });
        Engine.Frame(Round.Frame);
        Assert.False(Round.Static(mine).isPlaying);

        Game.TakeLog();
        messaging.Receive(WalkieMessage, 1, new byte[] { 1 });
        Assert.Contains("[Error: Pizza's Backrooms] Bad walkie static message", Game.TakeLog());

        messaging.sent.Clear();
        // Outside the Backrooms, talking transmits voice normally and sends no static message.
        mine.ItemActivate(true, true);
        Assert.True(mine.transmittingVoice);
        Assert.Empty(messaging.sent);
        mine.ItemActivate(true, false);
    }
}
