/*
 * Sets up the plugin's config, a persistent host object, the beacon runner and the other features,
 * and marks the nearest Backrooms exit on screen at regular intervals. BeaconRunner finds the
 * Backrooms types by reflection and treats a player as inside when their height is close to the
 * dimension's fixed offset. The walkie and mask features call IsInsideBackrooms through the static
 * Instance. While the local player stays inside, Update schedules reveals, Reveal picks the
 * closest exit and opens a display window, and OnGUI draws a pulsing label at the exit or the
 * screen edge during that window.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// Soft dependency: the plugin loads without the Backrooms mod, and the reflection lookups then
/// find nothing, so the Backrooms-based features stay idle.
/// </summary>
[BepInDependency("Neekhaulas.Backrooms", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin("private.BackroomsExitBeacon", "Pizza's Backrooms", "1.3.2")]
public class BackroomsExitBeacon : BaseUnityPlugin
{
    private void Awake()
    {
        BeaconRunner.Logger = Logger;
        BeaconRunner.interval = Config.Bind("Beacon", "Interval seconds", 180f, "How often the exit is revealed while you are in the Backrooms.");
        BeaconRunner.duration = Config.Bind("Beacon", "Duration seconds", 6f, "How long the exit marker stays on screen each time.");
        BeaconRunner.showTip = Config.Bind("Beacon", "Show tip popup", true, "Also show a HUD tip when the exit is revealed.");

        // Hidden host object that is never saved and survives scene loads
        GameObject host = new GameObject("BackroomsExitBeacon");
        host.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(host);
        // Instance is set before the other features are initialised because they consult
        // BeaconRunner.Instance; the walkie feature also attaches its component to this same host.
        BeaconRunner.Instance = host.AddComponent<BeaconRunner>();

        MaskedToBackrooms.Init(Config, Logger);
        MaskDropOnBackrooms.Init(Config, Logger);
        BackroomsWalkie.Init(host, Config, Logger);

        Logger.LogInfo("Pizza's Backrooms loaded (every " + BeaconRunner.interval.Value + "s for " + BeaconRunner.duration.Value + "s)");
    }
}

public class BeaconRunner : MonoBehaviour
{
    public static BeaconRunner Instance;
    public static ManualLogSource Logger;
    /// <summary>
    /// Bound in Awake before the component is added, so Update can read them from its first frame.
    /// </summary>
    public static ConfigEntry<float> interval;
    public static ConfigEntry<float> duration;
    public static ConfigEntry<bool> showTip;

    // Reflection targets in the Backrooms assembly
    private Type backroomsType;
    private Type exitType;
    private FieldInfo instanceField;
    private FieldInfo widthField;
    private FieldInfo heightField;
    private FieldInfo offsetField;

    /// <summary>
    /// Time.time of the next scheduled reveal; revealUntil below holds the end of the current
    /// marker display.
    /// </summary>
    private float nextReveal;
    private float revealUntil;
    /// <summary>
    /// The exit chosen by the last reveal; OnGUI draws at it until revealUntil passes.
    /// </summary>
    private Transform exit;
    private GUIStyle style;
    private GUIStyle shadow;

    /// <summary>
    /// The last inside/outside state, used only to log transitions.
    /// </summary>
    private bool wasInside;

    /// <summary>
    /// Searches the loaded assemblies for the Backrooms types and caches their reflected fields. On
    /// failure backroomsType is reset to null so the next call searches again, and Update makes
    /// that call every frame.
    /// </summary>
    private bool ResolveTypes()
    {
        if (backroomsType != null) return true;
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (a.GetName().Name != "Backrooms") continue;
            backroomsType = a.GetType("Backrooms.Backrooms");
            exitType = a.GetType("Backrooms.Exit");
        }
        if (backroomsType == null || exitType == null) { backroomsType = null; return false; }
        instanceField = backroomsType.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        widthField = backroomsType.GetField("Width", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        heightField = backroomsType.GetField("Height", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        offsetField = backroomsType.GetField("Offset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        Logger.LogInfo("Found Backrooms types (Instance=" + (instanceField != null) + ", Offset=" + (offsetField != null) + ")");
        return instanceField != null;
    }

    private static PlayerControllerB LocalPlayer()
    {
        return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
    }

    /// <summary>The Backrooms dimension sits at a fixed height (Backrooms.Offset).</summary>
    public bool IsInsideBackrooms(PlayerControllerB player)
    {
        if (player == null || !ResolveTypes()) return false;
        // Read as a static field, with null as the target; NaN marks that no Offset field exists.
        float offset = offsetField != null ? Convert.ToSingle(offsetField.GetValue(null)) : float.NaN;
        if (float.IsNaN(offset))
        {
            // No Offset field: fall back to the Backrooms object's position
            Component arena = instanceField.GetValue(null) as Component;
            if (arena == null) return false;
            offset = arena.transform.position.y;
        }
        // Inside means within 12 units vertically of the offset; with an offset of 100, a player
        // at height 108 counts as inside and one at 115 does not.
        return Mathf.Abs(player.transform.position.y - offset) <= 12f;
    }

    private void Update()
    {
        PlayerControllerB player = LocalPlayer();
        bool inside = IsInsideBackrooms(player);

        if (inside != wasInside)
        {
            wasInside = inside;
            Logger.LogInfo(inside ? "Entered the Backrooms" : "Left the Backrooms");
        }

        if (!inside)
        {
            // Leaving resets the arrival time so the next entry starts a fresh interval, and
            // zeroing revealUntil hides any marker still on screen.
            insideSince = -1f;
            revealUntil = 0f;
            return;
        }

        // A negative insideSince marks a fresh arrival; with the default 180 s interval, arriving
        // at Time.time 40 schedules the first reveal for 220.
        if (insideSince < 0f)
        {
            insideSince = Time.time;
            // First reveal comes one interval after arriving
            nextReveal = Time.time + interval.Value;
        }

        if (Time.time >= nextReveal)
        {
            Reveal(player);
            // Rescheduled from now whether or not an exit was found, so a failed reveal is tried
            // again one interval later.
            nextReveal = Time.time + interval.Value;
        }
    }

    private void Reveal(PlayerControllerB player)
    {
        // Find the closest exit and point at it.
        exit = null;
        float best = float.MaxValue;
        // exitType is set here: Update calls Reveal only after IsInsideBackrooms returned true,
        // which needs ResolveTypes to have found both types.
        foreach (UnityEngine.Object o in FindObjectsOfType(exitType))
        {
            Component c = o as Component;
            if (c == null) continue;
            float d = Vector3.Distance(c.transform.position, player.transform.position);
            if (d < best)
            {
                best = d;
                exit = c.transform;
            }
        }

        if (exit == null)
        {
            Logger.LogWarning("Could not find the Backrooms exit");
            return;
        }

        Logger.LogInfo("Revealing exit at " + exit.position + " (" + Mathf.RoundToInt(best) + "m away)");
        // The marker shows for the configured duration from now; with the defaults, that is 6 s in
        // every 180 s.
        revealUntil = Time.time + duration.Value;

        if (showTip.Value && HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("Backrooms", "The exit is marked on your screen!", false, false, "LC_Tip1");
    }

    private void OnGUI()
    {
        // Draws nothing unless a reveal is active; revealUntil set to 0 on leaving keeps the
        // marker hidden.
        if (exit == null || Time.time > revealUntil) return;
        PlayerControllerB player = LocalPlayer();
        if (player == null || player.gameplayCamera == null) return;

        // Styles are built lazily because GUI.skin can only be used inside OnGUI. Font size scales
        // with screen height, never below 18; a 1080 px screen gives 36.
        if (style == null)
        {
            style = new GUIStyle(GUI.skin.label);
            style.fontSize = Mathf.Max(18, Screen.height / 30);
            style.fontStyle = FontStyle.Bold;
            style.alignment = TextAnchor.MiddleCenter;
            shadow = new GUIStyle(style);
        }

        // Project a point a bit above the door into screen space
        Vector3 world = exit.position + Vector3.up * 1.5f;
        // Viewport coordinates run 0..1 from the bottom-left. A negative z means the point is
        // behind the camera, where x and y come out mirrored, so they are flipped back.
        Vector3 vp = player.gameplayCamera.WorldToViewportPoint(world);
        bool behind = vp.z < 0f;
        if (behind)
        {
            vp.x = 1f - vp.x;
            vp.y = 1f - vp.y;
        }

        // Off to the side when off-screen, otherwise right on the door
        bool offScreen = behind || vp.x < 0.05f || vp.x > 0.95f || vp.y < 0.08f || vp.y > 0.92f;

        if (behind) vp.y = 0.15f;                 // behind you: pin to the bottom of the screen
        // The margins keep the label on screen: x between 5% and 95%, y between 8% and 92%.
        vp.x = Mathf.Clamp(vp.x, 0.05f, 0.95f);
        vp.y = Mathf.Clamp(vp.y, 0.08f, 0.92f);

        int distance = Mathf.RoundToInt(Vector3.Distance(player.transform.position, exit.position));
        string arrow = "";
        if (offScreen)
        {
            // After clamping, an edge point sits at x 0.05 or 0.95, so the 0.06 and 0.94
            // thresholds choose the side arrow. A point off the top or bottom gets no arrow unless
            // it is behind.
            arrow = vp.x <= 0.06f ? "<< " : vp.x >= 0.94f ? ">> " : behind ? "(behind) " : "";
        }
        string text = arrow + "EXIT\n" + distance + "m";

        // Alpha pulses between 0.3 and 1.0, with one full cycle about every 1.05 s (2π/6).
        float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 6f);
        float x = vp.x * Screen.width;
        // GUI coordinates start at the top-left, so viewport y is flipped; the 300×100 label is
        // centred on the point.
        float y = (1f - vp.y) * Screen.height;
        Rect area = new Rect(x - 150f, y - 50f, 300f, 100f);

        shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f * pulse);
        // The black shadow is drawn first, 2 px down and right, so the yellow text sits on top of
        // it.
        GUI.Label(new Rect(area.x + 2f, area.y + 2f, area.width, area.height), text, shadow);
        style.normal.textColor = new Color(1f, 0.85f, 0.1f, pulse);
        GUI.Label(area, text, style);
    }

    /// <summary>
    /// Starts at -1 so the first frame inside counts as an arrival.
    /// </summary>
    private float insideSince = -1f;
}
