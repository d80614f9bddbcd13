using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class StationsTests
    {
        const string Tweaks = "com.quabebex.valrefen";
        static readonly Vector3 Yard = new Vector3(0f, 32f, -300f);
        static Player Me => Player.m_localPlayer;
        static Inventory Bag => Me.GetInventory();

        static ConfigEntryBase Setting(string section, string key, string guid = Tweaks) => MovementTests.Setting(guid, section, key);

        /// <summary>Puts the player in the yard facing +z and a piece 2.5 m in front of them.</summary>
        static GameObject Build(string prefab, float ahead = 2.5f)
        {
            Me.transform.position = Yard;
            Me.transform.rotation = Quaternion.identity;
            GameObject piece = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Yard + new Vector3(0f, 0f, ahead), Quaternion.identity);
            Scheduler.Frame();
            return piece;
        }

        static void Give(string item, int amount) => Bag.AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        static int Count(string item) => Bag.CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>The Use key, with or without Shift, on what the player looks at; then a second of frames.</summary>
        static void Use(bool shift)
        {
            Input.SetKey(KeyCode.LeftShift, shift);
            ZInput.SetButton("Use", true);
            Scheduler.Frame();
            ZInput.SetButton("Use", false);
            Scheduler.Run(1f);
            Input.SetKey(KeyCode.LeftShift, false);
        }

        static void CleanUp(params GameObject[] pieces)
        {
            foreach (GameObject piece in pieces) if (piece) ZNetScene.instance.Destroy(piece);
            foreach (string item in new[] { "CopperOre", "Coal", "RawMeat", "Wood", "Softtissue", "TurretBolt", "Demister", "Scythe" })
                Bag.RemoveItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 999);
            Scheduler.Frame();
        }

        static string DepositKey => "seldaro.stationfill.deposit." + ZNet.instance.GetWorldUID();
        static long Receipt(GameObject station) => station.GetComponent<ZNetView>().GetZDO().GetLong("seldaro.stationfill.receipt." + Me.GetPlayerID());

        [Fact]
        public void ShiftUseFillsASmelterWithCoalAndOreOneItemAtATime()
        {
            Fixture.Start();
            GameObject smelter = Build("smelter");
            try
            {
                Give("CopperOre", 3);
                Give("Coal", 5);
                Use(shift: true);
                ZDO zdo = smelter.GetComponent<ZNetView>().GetZDO();
                Assert.Equal(3, zdo.GetInt(ZDOVars.s_queued));
                Assert.Equal(5f, zdo.GetFloat(ZDOVars.s_fuel));
                Assert.Equal(0, Count("CopperOre"));
                Assert.Equal(0, Count("Coal"));
                Assert.True(Receipt(smelter) > 0);
                Assert.False(Me.m_customData.ContainsKey(DepositKey));
            }
            finally { CleanUp(smelter); }
        }

        [Fact]
        public void PlainUseAddsOneOreAsTheGameDoesAndAFullSmelterTakesOnlyWhatFits()
        {
            Fixture.Start();
            GameObject smelter = Build("smelter");
            try
            {
                ZDO zdo = smelter.GetComponent<ZNetView>().GetZDO();
                Give("CopperOre", 5);
                Use(shift: false);
                Assert.Equal(1, zdo.GetInt(ZDOVars.s_queued));
                Assert.Equal(0L, Receipt(smelter));

                zdo.Set(ZDOVars.s_queued, 8);
                Use(shift: true);
                Assert.Equal(10, zdo.GetInt(ZDOVars.s_queued));
                Assert.Equal(2, Count("CopperOre"));
            }
            finally { CleanUp(smelter); }
        }

        [Fact]
        public void AStationInSomeoneElsesWardOrWithASilentOwnerTakesNothing()
        {
            Fixture.Start();
            GameObject kiln = Build("charcoal_kiln");
            GameObject ward = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), Yard + new Vector3(3f, 0f, 4f), Quaternion.identity);
            try
            {
                ward.GetComponent<Piece>().SetCreator(4242L);
                ward.GetComponent<PrivateArea>().SetEnabled(true);
                Give("Wood", 4);
                Use(shift: true);
                Assert.Equal(4, Count("Wood"));
                Assert.Equal(0, kiln.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_queued));

                ward.GetComponent<PrivateArea>().SetEnabled(false);
                kiln.GetComponent<ZNetView>().GetZDO().SetOwner(777L);
                Use(shift: true);
                Scheduler.Run(3f);
                Assert.Equal(4, Count("Wood"));
                Assert.Contains(MessageHud.instance.m_shown, m => m.Text.StartsWith("Station fill requires"));
            }
            finally { CleanUp(kiln, ward); }
        }
    }
}
