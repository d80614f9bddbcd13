// Stand-in for the player's map and world actions as console lines (the game's goto/env/tod commands, the large map's clicks and keys), so a started host can be driven from standard input.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

public partial class Minimap
{
    static bool s_consoleReady;

    static float Number(Terminal.ConsoleEventArgs args, int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
    static Vector3 Ground(Terminal.ConsoleEventArgs args, int i)
    {
        var point = new Vector3(Number(args, i), 0f, Number(args, i + 1));
        point.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(point) : 0f;
        return point;
    }

    static void RegisterConsole()
    {
        if (s_consoleReady) return;
        s_consoleReady = true;
        // Registered without a cheat flag, these commands run even when devcommands is off. In the
        // game, goto, env and tod are cheat commands.
        new Terminal.ConsoleCommand("goto", "goto x z: teleports the player there", args =>
        {
            Player me = Player.m_localPlayer;
            if (me) { me.transform.position = Ground(args, 1); me.m_maxAirAltitude = me.transform.position.y; }
        });
        new Terminal.ConsoleCommand("pos", "pos: prints the player's position", args =>
        {
            if (Player.m_localPlayer) args.Context.AddString(FormattableString.Invariant($"Player position (X,Y,Z): {Player.m_localPlayer.transform.position.x:F1}, {Player.m_localPlayer.transform.position.y:F1}, {Player.m_localPlayer.transform.position.z:F1}"));
        });
        new Terminal.ConsoleCommand("env", "env [name]: forces the weather", args => EnvMan.instance?.SetForceEnvironment(args.Length > 1 ? args[1] : ""));
        new Terminal.ConsoleCommand("tod", "tod fraction: sets the time of day (0.5 is noon)", args =>
        {
            EnvMan env = EnvMan.instance;
            // This moves the world's network clock. The game's tod instead turns on a debug time
            // of day in EnvMan, accepts -1 to turn it off, and leaves the network time alone.
            if (env && ZNet.instance) ZNet.instance.SetNetTime((env.GetDay() + Number(args, 1)) * env.m_dayLengthSec);
        });
        new Terminal.ConsoleCommand("map", "map: opens or closes the large map", args =>
            instance?.SetMapMode(instance.m_mode == MapMode.Large ? MapMode.Small : MapMode.Large));
        new Terminal.ConsoleCommand("key", "key name [modifier...]: presses a keyboard key for one frame", args =>
        {
            var keys = args.Args.Skip(1).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            foreach (KeyCode key in keys.Reverse()) Input.SetKey(key, true);
            Scheduler.Later(0.03f, () => { foreach (KeyCode key in keys) Input.SetKey(key, false); });
        });
        new Terminal.ConsoleCommand("pin", "pin x z name: double-clicks the large map there and types the pin's name", args =>
        {
            if (!instance) return;
            instance.OnMapDblClick(Ground(args, 1));
            instance.OnPinTextEntered(string.Join(" ", args.Args.Skip(3)));
        });
        new Terminal.ConsoleCommand("unpin", "unpin x z: right-clicks the large map there", args =>
            instance?.RemovePin(Ground(args, 1), instance.m_removeRadius));
        new Terminal.ConsoleCommand("pins", "pins: lists the map's pins", args =>
        {
            foreach (PinData pin in instance ? instance.m_pins : new System.Collections.Generic.List<PinData>())
                args.Context.AddString(FormattableString.Invariant($"pin {pin.m_type} \"{pin.m_name}\" at {pin.m_pos.x:F0} {pin.m_pos.z:F0}{(pin.m_save ? " saved" : " shared")}"));
        });
        new Terminal.ConsoleCommand("explored", "explored x z: tells who has explored the map there", args =>
        {
            if (!instance) return;
            instance.WorldToPixel(Ground(args, 1), out int x, out int y);
            int i = y * instance.m_textureSize + x;
            args.Context.AddString($"map at {args[1]} {args[2]}: " + (instance.m_explored[i] ? "explored" : instance.m_exploredOthers[i] ? "explored by others" : "unexplored"));
        });
        new Terminal.ConsoleCommand("portal", "portal x z [name]: builds a portal there, or renames the one there", args =>
        {
            Vector3 at = Ground(args, 1);
            string name = string.Join(" ", args.Args.Skip(3));
            TeleportWorld portal = FindObjectsOfType<TeleportWorld>().FirstOrDefault(p => Utils.DistanceXZ(p.transform.position, at) < 1f);
            if (!portal) portal = Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), at, Quaternion.identity).GetComponent<TeleportWorld>();
            portal.SetText(name);
        });
    }
}
