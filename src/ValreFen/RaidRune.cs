/*
 * Adds a hammer-built Raid Rune piece whose use opens raid controls for the player standing at it.
 * Bind reads the config, attaches one shared RaidRunePanel to the plugin object, registers the
 * piece once vanilla prefabs exist, and looks up RaidMaster's UI and admin properties by
 * reflection. RaidRune.Open hands control to RaidMaster when that plugin is installed; otherwise,
 * once NativeReady is set, it opens the built-in panel. The panel sends Read, Apply, Start and End
 * requests through RaidRuneWorld.Request, then waits for a matching Receive call. RaidSettings
 * holds the edited values, and its Write and Read must keep the same field order.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValreFen;

internal static class RaidRune
{
    internal const string PrefabId = "ValreFen_RaidRune";
    internal const string Name = "Raid Rune";
    internal const string RaidMasterId = "com.custom.raidmaster";
    /// <summary>
    /// Update closes the panel once the player is more than this many units from the rune.
    /// </summary>
    internal const float UseDistance = 6f;

    internal static ConfigEntry<bool> Enabled = null!;
    /// <summary>
    /// When RaidMaster is absent and this is false, Open returns without opening anything.
    /// </summary>
    internal static bool NativeReady;
    internal static BepInEx.Logging.ManualLogSource Log = null!;
    internal static RaidRunePanel Panel = null!;

    private static ConfigEntry<bool> useConfigSettings = null!;
    private static ConfigEntry<bool> automaticRaids = null!;
    private static ConfigEntry<bool> overrideSchedule = null!;
    private static ConfigEntry<int> interval = null!;
    private static ConfigEntry<int> chance = null!;
    private static ConfigEntry<int> duration = null!;
    private static ConfigEntry<int> radius = null!;
    private static ConfigEntry<int> groupSize = null!;
    /// <summary>
    /// Both stay null when RaidMaster is not loaded or its types are not found, and Open then only
    /// shows the hotkey hint.
    /// </summary>
    private static PropertyInfo? raidMasterIsOpen;
    private static PropertyInfo? raidMasterAdmin;

    internal static bool UsesConfigSettings => useConfigSettings.Value;

    internal static void Bind(ConfigFile config, BepInEx.Logging.ManualLogSource log, GameObject plugin)
    {
        Log = log;
        Enabled = config.Bind("RaidRune", "Enabled", true, "Allow use of the hammer-built Raid Rune. RaidMaster is used when installed.");
        useConfigSettings = config.Bind("RaidRune", "UseConfigSettings", false, "Use these settings for every world hosted here. This takes priority over saved rune settings and applies only to built-in raid controls.");
        automaticRaids = config.Bind("RaidRune", "AutomaticRaids", true, "Allow automatic raids when using config settings. Manual raids remain available.");
        overrideSchedule = config.Bind("RaidRune", "OverrideSchedule", false, "Use IntervalMinutes and ChancePercent for automatic raid checks.");
        // AcceptableValueRange keeps these values inside the same ranges that RaidSettings.Valid
        // checks and that the panel sliders allow.
        interval = BindInt("IntervalMinutes", 46, 1, 120, "Minutes between automatic raid checks when overriding the schedule.");
        chance = BindInt("ChancePercent", 20, 0, 100, "Base chance per automatic raid check when overriding the schedule.");
        duration = BindInt("DurationPercent", 100, 50, 200, "Raid duration as a percentage of its normal duration.");
        radius = BindInt("RadiusPercent", 100, 50, 150, "Raid radius as a percentage of its normal radius.");
        groupSize = BindInt("GroupSizePercent", 100, 50, 200, "Raid group size as a percentage before the Wild Difficulty group roll.");

        // A single panel component serves every rune, so opening a second rune first closes the
        // current one.
        Panel = plugin.AddComponent<RaidRunePanel>();
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;

        // The properties are looked up by type name only when the plugin has a live instance; they
        // are later read and set as static, with a null target.
        if (Chainloader.PluginInfos.TryGetValue(RaidMasterId, out var master) && master.Instance != null)
        {
            Assembly assembly = master.Instance.GetType().Assembly;
            Type? form = assembly.GetType("RaidMaster.UI.RaidMasterUI");
            Type? sync = assembly.GetType("RaidMaster.Core.RaidNetworkSync");
            if (form != null && sync != null)
            {
                raidMasterIsOpen = AccessTools.Property(form, "IsOpen");
                raidMasterAdmin = AccessTools.Property(sync, "LocalIsAdmin");
            }
        }

        // Local helper that captures config so each integer setting is bound in the RaidRune
        // section with its range.
        ConfigEntry<int> BindInt(string key, int value, int min, int max, string description)
            => config.Bind("RaidRune", key, value, new ConfigDescription(description, new AcceptableValueRange<int>(min, max)));
    }

    /// <summary>
    /// Builds a fresh struct from the current config values, so later edits to the result never
    /// change the config.
    /// </summary>
    internal static RaidSettings ConfigSettings() => new()
    {
        Automatic = automaticRaids.Value, OverrideSchedule = overrideSchedule.Value, Interval = interval.Value,
        Chance = chance.Value, Duration = duration.Value, Radius = radius.Value, GroupSize = groupSize.Value
    };

    private static void RegisterPiece()
    {
        // Unsubscribing on the first call means the piece is added only once, even if the event is
        // raised again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
        try
        {
            PieceConfig config = new()
            {
                Name = Name, Description = "Carve a place to set the terms of the next raid.",
                PieceTable = PieceTables.Hammer, Usage = new[]
                {
                    PieceUsages.Misc,
                    PieceUsages.Decor
                },
                CraftingStation = CraftingStations.Workbench
            };
            // Jotunn requirement arguments: item, amount, amount per upgrade level (none here),
            // and whether the item is recovered when the piece is deconstructed.
            config.AddRequirement(new RequirementConfig("Stone", 12, 0, true));
            config.AddRequirement(new RequirementConfig("GreydwarfEye", 3, 0, true));
            config.AddRequirement(new RequirementConfig("SurtlingCore", 1, 0, true));
            CustomPiece piece = RunePiece.Create<RaidRunePiece>(PrefabId, config, new Color(1f, 0.5f, 0.24f), Enabled.Value);
            PieceManager.Instance.AddPiece(piece);
            Log.LogInfo("Raid Rune registered in the hammer menu.");
        }
        catch (Exception ex)
        {
            Log.LogError($"Raid Rune construction could not be registered. {ex}");
        }
    }

    /// <summary>
    /// Checks run in a fixed order: disabled shows a message; an installed RaidMaster never falls
    /// through to the built-in panel; only after those does NativeReady decide whether the panel
    /// opens.
    /// </summary>
    internal static void Open(RaidRunePiece rune, Player player)
    {
        if (!Enabled.Value)
        {
            Tell(player, "Raid Rune is disabled.");
            return;
        }

        // Only the plugin key is tested here, unlike Bind, so a listed RaidMaster whose reflection
        // lookup failed still ends in the hotkey hint.
        if (Chainloader.PluginInfos.ContainsKey(RaidMasterId))
        {
            try
            {
                // GetSetMethod(true) also accepts a non-public setter; without any setter the UI
                // cannot be opened from here.
                if (raidMasterAdmin == null || raidMasterIsOpen?.GetSetMethod(true) == null)
                {
                    Tell(player, "Open RaidMaster using its configured hotkey.");
                    return;
                }

                // The unboxing cast throws if the value is null or not a bool, and the catch below
                // handles that case.
                if (!(bool)raidMasterAdmin.GetValue(null))
                {
                    Tell(player, "RaidMaster requires server admin privileges.");
                    return;
                }

                raidMasterIsOpen.SetValue(null, true);
                // The cursor is freed so the RaidMaster window that has just opened can be
                // clicked.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that reflection wraps
                // around errors thrown inside the property.
                Log.LogWarning("RaidMaster could not open from the rune. " + ex.GetBaseException().Message);
                Tell(player, "Open RaidMaster using its configured hotkey.");
            }
            return;
        }

        if (NativeReady)
        {
            Panel.Open(rune);
        }
    }

    internal static void Tell(Player player, string text)
        => player.Message(MessageHud.MessageType.Center, text);
}

public sealed class RaidRunePiece : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Falls back to ZDOID.None when the object has no ZNetView or no ZDO yet, and Interact then
    /// refuses to open.
    /// </summary>
    internal ZDOID Id => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;

    public string GetHoverName() => RaidRune.Name;

    public string GetHoverText()
    {
        if (!RaidRune.Enabled.Value)
        {
            return RaidRune.Name;
        }

        // Localize replaces $KEY_Use with the player's bound use key.
        return Localization.instance.Localize(RaidRune.Name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open raid controls");
    }

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key is ignored, so the controls are not reopened every frame. Only a player
        // for whom Plugin.Local holds can open it, and only from a networked rune.
        if (hold || user is not Player { } player || !Plugin.Local(player) || Id.IsNone())
        {
            return false;
        }
        RaidRune.Open(this, player);
        return true;
    }

    /// <summary>
    /// No item can be used on the rune.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

internal sealed class RaidRunePanel : MonoBehaviour
{
    /// <summary>
    /// Unity's bool check on this field also fails once the rune object has been destroyed.
    /// </summary>
    private RaidRunePiece? selectedRune;
    private ZDOID selectedId;
    /// <summary>
    /// saved is the last state the server confirmed; draft is the copy the sliders edit, and
    /// comparing the two drives the Save and Start buttons.
    /// </summary>
    private RaidSettings saved;
    private RaidSettings draft;
    private bool loaded;
    /// <summary>
    /// Set while a request is pending; deadline is the unscaled time after which the wait is given
    /// up.
    /// </summary>
    private bool waiting;
    private bool confirmEnd;
    /// <summary>
    /// Index into raids, which is fixed when the panel opens.
    /// </summary>
    private int selection;
    private float deadline;
    private string status = null!;
    private RandomEvent[] raids = null!;
    private Rect window;
    private Vector2 scroll;

    internal void Open(RaidRunePiece rune)
    {
        // Closing first resets the state and input blocking that belonged to the previous rune.
        if (selectedRune)
        {
            Close();
        }
        selectedRune = rune;
        selectedId = rune.Id;
        selection = 0;
        loaded = false;
        confirmEnd = false;
        scroll = Vector2.zero;
        status = "Opening raid controls…";
        RandEventSystem events = RandEventSystem.instance;
        // Only events that RaidRuneWorld.IsRaid accepts are listed, sorted by display title; the
        // list is empty when no RandEventSystem exists.
        raids = events ? events.m_events.Where(RaidRuneWorld.IsRaid).OrderBy(Title).ToArray() : Array.Empty<RandomEvent>();
        window = new Rect(0f, 0f, 570f, 560f);
        UpdateInput(true);
        // A Read is sent at once, and the controls stay hidden until a reply sets loaded.
        Send(RaidRuneWorld.Action.Read);
    }

    internal void Close()
    {
        // An extra call does nothing, so input is not unblocked twice.
        if (selectedId.IsNone())
        {
            return;
        }
        selectedRune = null;
        selectedId = ZDOID.None;
        loaded = false;
        waiting = false;
        UpdateInput(false);
    }

    private static void UpdateInput(bool blocked)
    {
        // BlockInput is skipped when there is no graphics device, as on a headless run.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            GUIManager.BlockInput(blocked);
        }
    }

    internal void Receive(ZDOID id, bool allowed, string notice, RaidSettings settings)
    {
        // Replies for another rune, or those arriving after Close, are dropped.
        if (!selectedRune || !selectedId.Equals(id))
        {
            return;
        }
        waiting = false;
        // A refusal shows the notice in the centre of the screen and closes the panel.
        if (!allowed)
        {
            if (Player.m_localPlayer)
            {
                RaidRune.Tell(Player.m_localPlayer, notice);
            }
            Close();
            return;
        }
        loaded = true;
        // Setting both values together leaves Save disabled until the user changes something.
        saved = draft = settings;
        status = notice;
    }

    private void Send(RaidRuneWorld.Action action, string raid = "")
    {
        waiting = true;
        // Five seconds of unscaled time, so pausing the game or changing its time scale does not
        // stretch the timeout.
        deadline = Time.unscaledTime + 5f;
        // The current draft goes with every action, including Read and Start.
        RaidRuneWorld.Request(action, selectedId, draft, raid);
    }

    private void Update()
    {
        if (selectedId.IsNone())
        {
            return;
        }

        Player? player = Player.m_localPlayer;
        // Unity's null checks also cover a destroyed rune or player.
        if (!selectedRune || !player || player.IsDead() || player.IsTeleporting()
            || Vector3.Distance(player.transform.position, selectedRune.transform.position) > RaidRune.UseDistance
            || ZInput.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }

        // A timeout only changes the status text; if nothing has loaded yet, the Retry button
        // stays available.
        if (waiting && Time.unscaledTime >= deadline)
        {
            waiting = false;
            status = "The server didn't respond. Check that it has Jalmefen QoL raid controls enabled.";
        }
    }

    private void OnGUI()
    {
        if (!selectedRune)
        {
            return;
        }

        Matrix4x4 previous = GUI.matrix;
        // Fits a 630×620 area to the screen. At 1920×1080 the minimum is 1.74, clamped to 1.5; at
        // 800×600 it is about 0.97.
        float scale = Mathf.Clamp(Mathf.Min(Screen.width / 630f, Screen.height / 620f), 0.45f, 1.5f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        // The centre is given in scaled coordinates, so the screen size is divided by the scale.
        // Because it is set every frame, the window always stays centred.
        window.center = new Vector2(Screen.width / (2f * scale), Screen.height / (2f * scale));

        window = GUI.Window(0x36_F1_20, window, DrawWindow, "Raid Rune");
        GUI.matrix = previous;
    }

    private void DrawWindow(int id)
    {
        GUILayout.BeginVertical();
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
        if (loaded)
        {
            // All edit controls are disabled while a request is pending.
            GUI.enabled = !waiting;
            DrawSchedule();
            DrawSize();
            DrawManualControls();
            GUI.enabled = true;
        }
        GUILayout.EndScrollView();
        GUILayout.Label(waiting && loaded ? "Waiting for the server…" : status, GUILayout.Height(28f));
        GUILayout.BeginHorizontal();
        GUI.enabled = !waiting;
        if (loaded)
        {
            // Save is enabled only when the draft differs from the confirmed settings.
            GUI.enabled = !waiting && !saved.Equals(draft);
            if (GUILayout.Button("Save settings", GUILayout.Height(34f)))
            {
                Send(RaidRuneWorld.Action.Apply);
            }
            GUI.enabled = true;
        }
        else if (GUILayout.Button("Retry", GUILayout.Height(34f)))
        {
            Send(RaidRuneWorld.Action.Read);
        }
        GUI.enabled = true;
        if (GUILayout.Button("Close", GUILayout.Height(34f)))
        {
            Close();
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }

    private void DrawSchedule()
    {
        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.Label("Automatic raids");
        draft.Automatic = GUILayout.Toggle(draft.Automatic, "Allow automatic raids");
        // Options that are hidden keep their draft values, so turning the toggle back on restores
        // them.
        if (draft.Automatic)
        {
            draft.OverrideSchedule = GUILayout.Toggle(draft.OverrideSchedule, "Use custom check interval and chance");
            if (draft.OverrideSchedule)
            {
                draft.Interval = Slider("Check interval", draft.Interval, 1, 120, " min");
                draft.Chance = Slider("Chance per check", draft.Chance, 0, 100, "%");
            }
        }
        GUILayout.EndVertical();
    }

    private void DrawSize()
    {
        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.Label("Raid size and duration");
        draft.Duration = Slider("Duration", draft.Duration, 50, 200, "%");
        draft.Radius = Slider("Event radius", draft.Radius, 50, 150, "%");
        draft.GroupSize = Slider("Group size", draft.GroupSize, 50, 200, "%");
        GUILayout.EndVertical();
    }

    private void DrawManualControls()
    {
        GUILayout.BeginVertical(GUI.skin.box);
        RandomEvent? active = RandEventSystem.instance?.GetCurrentRandomEvent();
        if (active != null)
        {
            // For example, a duration of 120 and a time of 45.2 leave 74.8, which rounds up to
            // "75s remaining". Events with no duration show no countdown.
            string remaining = active.m_duration > 0f ? $" · {Mathf.Max(0, Mathf.CeilToInt(active.m_duration - active.m_time))}s remaining" : "";
            GUILayout.Label("Active — " + Title(active) + remaining);
            // Ending an event takes two clicks: the first only shows the confirmation.
            if (confirmEnd)
            {
                GUILayout.Label("End the event? Creatures it already spawned can still be nearby.");
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("End raid"))
                {
                    confirmEnd = false;
                    Send(RaidRuneWorld.Action.End);
                }
                if (GUILayout.Button("Cancel"))
                {
                    confirmEnd = false;
                }
                GUILayout.EndHorizontal();
            }
            else if (GUILayout.Button("End active raid"))
            {
                confirmEnd = true;
            }
        }
        else if (raids.Length > 0)
        {
            GUILayout.Label("Start a raid at this rune");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", GUILayout.Width(42f)))
            {
                // Adding the length first avoids a negative modulo. With 5 raids, index 0 wraps to
                // (0+5-1)%5 = 4.
                selection = (selection + raids.Length - 1) % raids.Length;
            }
            GUILayout.Label(Title(raids[selection]), GUILayout.ExpandWidth(true));
            if (GUILayout.Button(">", GUILayout.Width(42f)))
            {
                selection = (selection + 1) % raids.Length;
            }
            GUILayout.EndHorizontal();
            // Starting is blocked while there are unsaved edits, so the draft sent with Start
            // matches the saved settings.
            GUI.enabled = !waiting && saved.Equals(draft);
            if (GUILayout.Button("Start selected raid"))
            {
                Send(RaidRuneWorld.Action.Start, raids[selection].m_name);
            }
            GUI.enabled = !waiting;
        }
        else
        {
            GUILayout.Label("No raid templates are available in this world.");
        }
        GUILayout.EndVertical();
    }

    private static int Slider(string title, int value, int min, int max, string suffix)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(title, GUILayout.Width(145f));
        // The slider returns a float, which is rounded to a whole number; for example, 37.6
        // becomes 38.
        value = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, min, max));
        GUILayout.Label(value + suffix, GUILayout.Width(66f));
        GUILayout.EndHorizontal();
        return value;
    }

    private static string Title(RandomEvent raid)
        => !string.IsNullOrWhiteSpace(raid.m_startMessage) && Localization.instance != null ? Localization.instance.Localize(raid.m_startMessage) : raid.m_name;
}

/// <summary>
/// As a value type, assigning it copies every field, so saved and draft stay independent, and
/// Equals compares the fields one by one.
/// </summary>
internal struct RaidSettings
{
    internal bool Automatic;
    internal bool OverrideSchedule;
    internal int Interval;
    internal int Chance;
    internal int Duration;
    internal int Radius;
    internal int GroupSize;

    /// <summary>
    /// Interval and chance come from the world's event system, rounded and clamped into the valid
    /// ranges; OverrideSchedule stays false and every percentage starts at 100.
    /// </summary>
    internal static RaidSettings Defaults(RandEventSystem events) => new()
    {
        Automatic = true, Interval = Mathf.Clamp(Mathf.RoundToInt(events.m_eventIntervalMin), 1, 120),
        Chance = Mathf.Clamp(Mathf.RoundToInt(events.m_eventChance), 0, 100), Duration = 100, Radius = 100, GroupSize = 100
    };

    /// <summary>
    /// The same bounds as the config ranges and the panel sliders.
    /// </summary>
    internal bool Valid => Interval is >= 1 and <= 120 && Chance is >= 0 and <= 100 && Duration is >= 50 and <= 200
        && Radius is >= 50 and <= 150 && GroupSize is >= 50 and <= 200;

    /// <summary>
    /// The field order here is the wire format and must match Read exactly.
    /// </summary>
    internal void Write(ZPackage packet)
    {
        packet.Write(Automatic);
        packet.Write(OverrideSchedule);
        packet.Write(Interval);
        packet.Write(Chance);
        packet.Write(Duration);
        packet.Write(Radius);
        packet.Write(GroupSize);
    }

    /// <summary>
    /// Reads the fields in the exact order that Write used; any other order would put values into
    /// the wrong fields.
    /// </summary>
    internal static RaidSettings Read(ZPackage packet) => new()
    {
        Automatic = packet.ReadBool(), OverrideSchedule = packet.ReadBool(), Interval = packet.ReadInt(), Chance = packet.ReadInt(),
        Duration = packet.ReadInt(), Radius = packet.ReadInt(), GroupSize = packet.ReadInt()
    };
}
