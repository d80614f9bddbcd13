// Stand-in for the player's hands and eyes at the inventory as console lines (picking items up, shift-clicking a bag stack into the open container, reading the screen), so a started host can use a container from standard input.
using System.Globalization;
using System.Linq;

public partial class InventoryGui
{
    static int s_lookedMessages;

    static readonly Terminal.ConsoleCommand s_giveCommand = new Terminal.ConsoleCommand("give", "give item amount: the local player picks the items up", args =>
    {
        Player player = Player.m_localPlayer;
        if (player && args.Length > 2 && player.GetInventory().AddItem(args[1], int.Parse(args[2], CultureInfo.InvariantCulture), 1, 0, 0L, "") != null)
            args.Context.AddString($"Gave {args[2]} {args[1]}");
    });

    static readonly Terminal.ConsoleCommand s_storeCommand = new Terminal.ConsoleCommand("store", "store item: shift-clicks the player's first stack of the item into the open container", args =>
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = player && args.Length > 1 ? player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == args[1]) : null;
        if (item != null && instance) instance.m_playerGrid.OnLeftClick(item.m_gridPos, InventoryGrid.Modifier.Move);
    });

    static readonly Terminal.ConsoleCommand s_lookCommand = new Terminal.ConsoleCommand("look", "look: prints the centre messages shown since the last look, the open container's items and the bag's", args =>
    {
        var shown = MessageHud.instance ? MessageHud.instance.m_shown : new System.Collections.Generic.List<(MessageHud.MessageType, string)>();
        for (; s_lookedMessages < shown.Count; s_lookedMessages++) args.Context.AddString("message: " + shown[s_lookedMessages].Item2);
        string Items(Inventory inventory) => inventory == null ? "none" : string.Join(", ", inventory.GetAllItems().Select(i => i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name)
            .Distinct().Select(name => name + " " + inventory.GetAllItems().Where(i => (i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name) == name).Sum(i => i.m_stack)));
        args.Context.AddString("container: " + (instance && instance.IsContainerOpen() ? Items(instance.ContainerGrid.GetInventory()) : "closed"));
        args.Context.AddString("bag: " + (Player.m_localPlayer ? Items(Player.m_localPlayer.GetInventory()) : "none"));
    });
}
