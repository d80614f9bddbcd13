using System;
using System.IO;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class BankerTests
    {
        readonly ITestOutputHelper log;
        public BankerTests(ITestOutputHelper log) { this.log = log; }

        static GameObject Place(string prefab)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData hammer = player.GetInventory().GetItem("$item_hammer") ?? player.GetInventory().AddItem("Hammer", 1, 1, 0, 0, "");
            if (!player.IsItemEquiped(hammer)) player.EquipItem(hammer);
            player.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            var before = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).ToList();
            ZInput.SetButton("Attack", true);
            Scheduler.Frame();
            ZInput.SetButton("Attack", false);
            return UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Except(before).Select(p => p.gameObject).FirstOrDefault(g => g.name.StartsWith(prefab));
        }

        [Fact]
        public void Explore()
        {
            GameHost host = Fixture.Start();
            Player player = Player.m_localPlayer;
            foreach (string l in host.Output) log.WriteLine(l);
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (var p in table.m_pieces.Where(p => p.name.Contains("Dvergr"))) log.WriteLine(p.name + " " + string.Join(",", p.GetComponent<Piece>().m_resources.Select(r => r.m_resItem?.name + ":" + r.m_amount + ":" + r.m_recover)));
            player.GetInventory().AddItem("Coins", 999, 1, 0, 0, "");
            player.transform.position = new Vector3(300f, ZoneSystem.instance.GetGroundHeight(new Vector3(300f, 0f, 300f)), 300f);
            player.Jump(true);
            host.Run(1f);
            GameObject banker = Place("Solrenia_DvergrQuartermaster");
            foreach (var m in MessageHud.instance.m_shown) log.WriteLine("MSG " + m.Text);
            log.WriteLine("dbg " + player.InPlaceMode() + player.GetSelectedPiece() + InventoryGui.IsVisible() + Minimap.IsOpen() + global::Console.IsVisible() + player.transform.position + player.IsDead());
            log.WriteLine("placed " + banker + " coins " + player.GetInventory().CountItems("$item_coins"));
            host.Run(1f);
            log.WriteLine("inattack " + player.InAttack() + " " + player.InDodge() + " iface " + (banker.GetComponentInParent<Interactable>()?.GetType()));
            player.Interact(banker, false, false);
            host.Run(0.1f);
            foreach (string l in host.Output.Skip(host.Output.Count - 12)) log.WriteLine(l);
            log.WriteLine("open " + InventoryGui.instance.IsContainerOpen() + banker.transform.position + player.transform.position);
            foreach (var m in MessageHud.instance.m_shown) log.WriteLine("MSG " + m.Text);
            foreach (var kv in player.m_customData) log.WriteLine("CD " + kv.Key + "=" + kv.Value);
        }
    }
}
