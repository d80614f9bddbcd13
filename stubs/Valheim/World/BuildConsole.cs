// Stand-in for building by hand as a console line: the local player places a piece at a point (and stocks a chest), so a started host can build from standard input.
using System.Globalization;
using UnityEngine;

public partial class ZoneSystem
{
    static readonly Terminal.ConsoleCommand s_buildCommand = new Terminal.ConsoleCommand("build",
        "build prefab x z [item amount]...: the local player places the piece there; a chest gets the items", args =>
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = args.Length > 3 && ZNetScene.instance ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (!player || !prefab || !prefab.GetComponent<Piece>()) { args.Context.AddString("Cannot build " + (args.Length > 1 ? args[1] : "")); return; }
            var at = new Vector3(float.Parse(args[2], CultureInfo.InvariantCulture), 0f, float.Parse(args[3], CultureInfo.InvariantCulture));
            at.y = instance ? instance.GetGroundHeight(at) : 0f;
            GameObject placed = Instantiate(prefab, at, Quaternion.identity);
            placed.GetComponent<Piece>().SetCreator(player.GetPlayerID());
            Container chest = placed.GetComponent<Container>();
            for (int i = 4; chest && i + 1 < args.Length; i += 2)
                chest.GetInventory().AddItem(args[i], int.Parse(args[i + 1], CultureInfo.InvariantCulture), 1, 0, 0L, "");
            args.Context.AddString($"Built {args[1]} at {args[2]} {args[3]}");
        });
}
