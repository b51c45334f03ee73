// The start: lays out a game folder from the stand-ins, runs the patcher and loads the plugin as
// the mod loader would, then plays a round of the stand-in game. Prints the log and the screen.
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Loader.LayOut(Path.Combine(Path.GetTempPath(), "BackroomsExitBeacon-game"));
        // RunPreloader reads and rewrites the DLLs in the Managed folder that LayOut stored in
        // Paths, so it has to follow LayOut.
        Loader.RunPreloader();
        Loader.LoadPlugin();

        float y = Backrooms.Backrooms.Offset;
        // Both exits sit at the Backrooms height Offset, while the player starts at ground level.
        PlayerControllerB me = Round.Start(new Vector3(10f, 0f, 3f), new Vector3(0f, y, 30f), new Vector3(-80f, y, -60f));
        // Give adds weight minus one to carryWeight, so the three items add 0.1 + 0.1 + 0.05 =
        // 0.25. Only the Comedy mask ends up in the player's hands.
        Round.Give<HauntedMaskItem>(me, 0, "Comedy", 1.1f, true);
        Round.Give<HauntedMaskItem>(me, 1, "Tragedy", 1.1f, false);
        WalkieTalkie walkie = Round.Give<WalkieTalkie>(me, 2, "Walkie-talkie", 1.05f, false);
        walkie.isBeingUsed = true;

        Console.WriteLine("--- A Masked catches " + me.playerUsername + " at " + me.transform.position);
        // The Masked stands one unit from the player, at (11, 0, 3).
        Round.Masked(new Vector3(11f, 0f, 3f)).CatchPlayer(me);
        Play(2f);
        Console.WriteLine("--- " + me.playerUsername + " is " + (me.isPlayerDead ? "dead" : "alive") + " at " + me.transform.position + ", carrying " + me.carryWeight);

        Console.WriteLine("--- " + me.playerUsername + " talks into the walkie");
        walkie.ItemActivate(true, true);
        Play(1f);
        Console.WriteLine("voice transmitted: " + walkie.transmittingVoice + ", static playing: " + Round.Static(walkie).isPlaying);
        // The walkie is pressed at 166 and released here, so the next print shows whether the
        // static stops.
        walkie.ItemActivate(true, false);
        Play(1f);
        Console.WriteLine("--- Let go: static playing: " + Round.Static(walkie).isPlaying);

        Console.WriteLine("--- Waiting in the Backrooms");
        Play(190f);
    }

    /// <summary>
    /// Both fields persist across Play calls, so each call prints only changes since the last
    /// print. Because screen starts empty and tip null, a blank first frame prints nothing.
    /// </summary>
    private static string screen = "", tip;

    /// <summary>Plays frames and prints what the screen shows whenever it changes.</summary>
    private static void Play(float seconds)
    {
        // The loop adds Frame to a float, so 2 seconds runs about 20 frames.
        for (float t = 0f; t < seconds; t += Round.Frame)
        {
            Engine.Frame(Round.Frame);
            // Newlines are flattened and repeated texts dropped, so each screen prints as one
            // line.
            string drawn = string.Join(" | ", GUI.drawn.Select(d => d.text.Replace("\n", " ")).Distinct());
            if (drawn != screen) Console.WriteLine("t=" + Time.time.ToString("F1") + " screen: " + (drawn == "" ? "(nothing drawn)" : drawn));
            screen = drawn;
            string shown = HUDManager.Instance.tipHeader == null ? null : HUDManager.Instance.tipHeader + ": " + HUDManager.Instance.tipBody;
            if (shown != tip) Console.WriteLine("t=" + Time.time.ToString("F1") + " HUD tip: " + shown);
            tip = shown;
        }
    }
}
