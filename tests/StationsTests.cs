/*
 * Drives the local player in a running host to exercise station filling, the wisp light, farming
 * and cart hauling, reading the results from station ZDOs, the bag and on-screen messages. Each
 * test calls Fixture.Start and builds a piece with Build, so the player at Yard looks straight at
 * it. It then acts through Use or direct calls and ends in CleanUp, which destroys the pieces and
 * empties the bag of every item these tests hand out. Config entries changed through Setting are
 * put back in finally blocks, because every test in the "host" collection shares one host and one
 * player.
 */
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
        /// <summary>
        /// Plugin id that Setting reads from unless another is passed.
        /// </summary>
        const string Tweaks = "com.quabebex.valrefen";
        /// <summary>
        /// Every piece is placed relative to this point, and Build moves the player here first.
        /// </summary>
        static readonly Vector3 Yard = new Vector3(0f, 32f, -300f);
        static Player Me => Player.m_localPlayer;
        static Inventory Bag => Me.GetInventory();

        /// <summary>
        /// Reads a live config entry of a loaded plugin. Setting BoxedValue on it changes the
        /// running plugin, which is how these tests switch features on and off.
        /// </summary>
        static ConfigEntryBase Setting(string section, string key, string guid = Tweaks) =>
            BepInEx.Bootstrap.Chainloader.PluginInfos[guid].Instance.Config[new ConfigDefinition(section, key)];

        /// <summary>Puts the player in the yard facing +z and a piece 2.5 m in front of them.</summary>
        static GameObject Build(string prefab, float ahead = 2.5f)
        {
            Me.transform.position = Yard;
            Me.transform.rotation = Quaternion.identity;
            GameObject piece = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Yard + new Vector3(0f, 0f, ahead), Quaternion.identity);
            // One frame runs so the new piece has been through an update before the caller reads
            // its ZDO or uses it.
            Scheduler.Frame();
            return piece;
        }

        static void Give(string item, int amount) => Bag.AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        /// <summary>
        /// Counts by the item's shared name, which is what CountItems takes, looked up from the
        /// prefab so that tests can pass prefab names.
        /// </summary>
        static int Count(string item) => Bag.CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>The Use key, with or without Shift, on what the player looks at; then a second of frames.</summary>
        static void Use(bool shift)
        {
            // Shift is held from before the press until after the following second, so whatever
            // the press starts still sees it; it is released last so no later test inherits it.
            Input.SetKey(KeyCode.LeftShift, shift);
            ZInput.SetButton("Use", true);
            Scheduler.Frame();
            ZInput.SetButton("Use", false);
            Scheduler.Run(1f);
            Input.SetKey(KeyCode.LeftShift, false);
        }

        static void CleanUp(params GameObject[] pieces)
        {
            // The check skips pieces that were already destroyed or never made, such as the null
            // fire of the non-cooking stations.
            foreach (GameObject piece in pieces) if (piece) ZNetScene.instance.Destroy(piece);
            // Up to 999 of each item these tests can leave behind is removed, so counts in the
            // next test start from zero.
            foreach (string item in new[] { "CopperOre", "Coal", "RawMeat", "Wood", "Softtissue", "TurretBolt", "Demister", "Scythe" })
                Bag.RemoveItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 999);
            Scheduler.Frame();
        }

        /// <summary>
        /// Per-world key under which a pending deposit sits in the player's custom data; Relog
        /// plants it, and the tests expect it gone once the deposit settles.
        /// </summary>
        static string DepositKey => "seldaro.stationfill.deposit." + ZNet.instance.GetWorldUID();
        /// <summary>
        /// Per-player receipt kept on the station; it reads 0 where no receipt was written, as the
        /// plain-use test expects.
        /// </summary>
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
                // Once the Shift fill settles, the station carries a receipt and the player's
                // pending deposit key is gone.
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
                // A plain press adds one ore and writes no receipt.
                Assert.Equal(1, zdo.GetInt(ZDOVars.s_queued));
                Assert.Equal(0L, Receipt(smelter));

                // Worked case: the smelter now holds 8 of its 10. A Shift press takes 2 of the 4
                // ore left in the bag, so 10 are queued and 2 stay in the bag.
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
            // The ward stands about 3.4 m from the kiln, which is 2.5 m ahead of the player, so
            // the kiln lies inside the ward's area.
            GameObject ward = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), Yard + new Vector3(3f, 0f, 4f), Quaternion.identity);
            try
            {
                // An enabled ward whose creator is not the local player must block the fill, so
                // all 4 Wood stay in the bag.
                ward.GetComponent<Piece>().SetCreator(4242L);
                ward.GetComponent<PrivateArea>().SetEnabled(true);
                Give("Wood", 4);
                Use(shift: true);
                Assert.Equal(4, Count("Wood"));
                Assert.Equal(0, kiln.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_queued));

                // With the ward off, the kiln's ZDO gets an owner that never answers. The fill
                // then takes nothing and shows a message that begins "Station fill requires".
                ward.GetComponent<PrivateArea>().SetEnabled(false);
                kiln.GetComponent<ZNetView>().GetZDO().SetOwner(777L);
                Use(shift: true);
                // The extra 3 s give the fill time to end before the message is checked.
                Scheduler.Run(3f);
                Assert.Equal(4, Count("Wood"));
                Assert.Contains(MessageHud.instance.m_shown, m => m.Text.StartsWith("Station fill requires"));
            }
            finally { CleanUp(kiln, ward); }
        }
            [Fact]
        public void ShiftUseFillsAFireATurretAShieldGeneratorAndACookingStationOverAFire()
        {
            Fixture.Start();
            // Each row holds the prefab, its fuel item, the amount given, the amount expected to
            // remain, and how to read what the station holds from its ZDO.
            foreach (var (prefab, item, given, left, stored) in new (string, string, int, int, Func<ZDO, float>)[]
            {
                ("fire_pit", "Wood", 10, 3, z => Mathf.CeilToInt(z.GetFloat(ZDOVars.s_fuel))),
                ("piece_turret", "TurretBolt", 5, 0, z => z.GetInt(ZDOVars.s_ammo)),
                ("piece_shieldgenerator", "Softtissue", 3, 0, z => z.GetFloat(ZDOVars.s_fuel)),
                ("piece_cookingstation", "RawMeat", 3, 1, z => (z.GetString("slot0") != "" ? 1 : 0) + (z.GetString("slot1") != "" ? 1 : 0)),
            })
            {
                GameObject station = Build(prefab);
                // A cooking station needs a fire under it, so a fire pit is spawned at the same
                // spot. The other rows pass null, which CleanUp skips.
                GameObject fire = prefab == "piece_cookingstation" ? Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), station.transform.position, Quaternion.identity) : null;
                try
                {
                    Give(item, given);
                    Use(shift: true);
                    Assert.Equal(left, Count(item));
                    // The fire pit already holds some fuel when built, so its check is against its
                    // cap: 7 of the 10 Wood bring the rounded fuel up to 10. The other stations
                    // must hold exactly what left the bag, for example 2 of 3 RawMeat in two
                    // cooking slots.
                    Assert.Equal(prefab == "fire_pit" ? 10f : given - left, stored(station.GetComponent<ZNetView>().GetZDO()));
                }
                finally { CleanUp(station, fire); }
            }
        }

        /// <summary>A character saved with one Wood on its way into the kiln logs in again (a new player object with
        /// that saved data); the second of frames that follows; what its bag then holds.</summary>
        static int Relog(GameObject kiln, long id)
        {
            // A one-slot inventory holds the single Wood that is still on its way into the kiln.
            var pending = new Inventory("Station deposit", null, 1, 1);
            pending.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            var saved = new ZPackage();
            // The package carries the deposit id, the kiln's ZDO id and one more value, then the
            // inventory. It is stored as base64 under DepositKey.
            saved.Write(id); saved.Write(kiln.GetComponent<ZNetView>().GetZDO().m_uid); saved.Write(2);
            pending.Save(saved);
            Player old = Me;
            // A fresh Player object with the old one's id and name plays the character logging in
            // again.
            Player again = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Yard, Quaternion.identity).GetComponent<Player>();
            try
            {
                again.SetPlayerID(old.GetPlayerID(), old.GetPlayerName());
                again.m_customData[DepositKey] = saved.GetBase64();
                // After it becomes the local player, 1.5 s of frames pass, and by then the deposit
                // key must be gone.
                again.SetLocalPlayer();
                Scheduler.Run(1.5f);
                Assert.False(again.m_customData.ContainsKey(DepositKey));
                // Wood back in the bag means the deposit was returned rather than placed in the
                // kiln.
                return again.GetInventory().CountItems("$item_wood");
            }
            finally
            {
                // The original player is made local again before the copy is destroyed, so later
                // tests act through the same Player.
                old.SetLocalPlayer();
                ZNetScene.instance.Destroy(again.gameObject);
                Scheduler.Frame();
            }
        }

        [Fact]
        public void ADepositPendingAtLogoutIsNeitherLostNorDoubledByTheStationsReceipt()
        {
            Fixture.Start();
            GameObject kiln = Build("charcoal_kiln");
            ZDO zdo = kiln.GetComponent<ZNetView>().GetZDO();
            string receipt = "seldaro.stationfill.receipt." + Me.GetPlayerID();
            // A tick-based id differs from any deposit id used in an earlier run.
            long id = DateTime.UtcNow.Ticks * 2;
            try
            {
                // First relog: there is no receipt yet, so the Wood goes into the kiln and the
                // receipt becomes the deposit id.
                Assert.Equal(0, Relog(kiln, id));
                Assert.Equal(1, zdo.GetInt(ZDOVars.s_queued));
                Assert.Equal(id, zdo.GetLong(receipt));

                // Same id again: the receipt matches, so the deposit counts as settled; nothing is
                // queued twice and nothing comes back.
                Assert.Equal(0, Relog(kiln, id));
                Assert.Equal(1, zdo.GetInt(ZDOVars.s_queued));

                // A receipt equal to -(id + 1) makes deposit id + 1 come back: relogging with that
                // id returns the Wood to the bag, and the kiln keeps its 1.
                zdo.Set(receipt, -(id + 1));
                Assert.Equal(1, Relog(kiln, id + 1));
                Assert.Equal(1, zdo.GetInt(ZDOVars.s_queued));
            }
            finally { CleanUp(kiln); }
        }

        [Fact]
        public void TheWisplightClearsMistFurtherByTheBonusRadius()
        {
            Fixture.Start();
            ConfigEntryBase bonus = Setting("Wisp", "BonusRadius"), wisp = Setting("Wisp", "Enabled");
            Give("Demister", 1);
            ItemDrop.ItemData light = Bag.GetItem("$item_demister");
            try
            {
                Me.EquipItem(light);
                // 0.2 s lets the equip, and each later setting change, take effect before the
                // force field is read.
                Scheduler.Run(0.2f);
                ParticleSystemForceField field = Object.FindObjectsOfType<Demister>().Single().m_forceField;
                // 6 is the light's range with the wisp off, and 5 is the BonusRadius value the
                // finally block restores. Raising the bonus to 10 gives 16, and turning the wisp
                // off brings the range back to 6.
                Assert.Equal(6f + 5f, field.endRange);
                bonus.BoxedValue = 10f;
                Scheduler.Run(0.2f);
                Assert.Equal(6f + 10f, field.endRange);
                wisp.BoxedValue = false;
                Scheduler.Run(0.2f);
                Assert.Equal(6f, field.endRange);
            }
            finally
            {
                // Config goes back to the values the assertions start from, because the host and
                // its config outlive this test.
                bonus.BoxedValue = 5f;
                wisp.BoxedValue = true;
                Me.UnequipItem(light);
                CleanUp();
            }
        }

        static double PlantedAgo(Plant plant, double seconds)
        {
            // Plant time is stored in ticks of 10,000,000 per second, so 100 s ago at a clock of
            // 5,000 s is stored as 4,900 × 10,000,000. The method returns the seconds value.
            double now = ZNet.instance.GetTimeSeconds() - seconds;
            plant.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_plantTime, (long)(now * TimeSpan.TicksPerSecond));
            return now;
        }

        static double GrowthLeft(Plant plant)
        {
            // The hover text shows minutes and two-digit seconds, so "3:05" parses to 185 s. A
            // failed match asserts with the text itself for diagnosis.
            var match = System.Text.RegularExpressions.Regex.Match(plant.GetHoverText(), @"Growth time left: (\d+):(\d\d)");
            Assert.True(match.Success, plant.GetHoverText());
            return int.Parse(match.Groups[1].Value) * 60 + int.Parse(match.Groups[2].Value);
        }

        [Fact]
        public void CropsGrowFasterAndShowTheirTimeLeftUnlessCropSeasonsControlsThem()
        {
            Fixture.Start();
            ConfigEntryBase seasons = Setting("Crop Seasons", "Enabled", "com.quabebex.obdero"), farming = Setting("Farming", "Enabled");
            GameObject carrot = Build("sapling_carrot");
            Plant plant = carrot.GetComponent<Plant>();
            double time = ZNet.instance.GetTimeSeconds();
            try
            {
                // With Farming off, the grow time is the game's own and the hover text has no
                // countdown.
                farming.BoxedValue = false;
                float vanilla = plant.GetGrowTime();
                Assert.DoesNotContain("Growth time left", plant.GetHoverText());
                // Farming back on while Crop Seasons is on leaves the grow time unchanged, because
                // the seasons plugin controls it.
                farming.BoxedValue = true;
                Assert.Equal(vanilla, plant.GetGrowTime());

                // With Crop Seasons off, growth takes 1/2.5 of the usual time. For a usual grow
                // time of 5,000 s that is 2,000 s, and a crop planted 100 s ago shows 1,900 s
                // left, rounded up.
                seasons.BoxedValue = false;
                Assert.Equal(vanilla / 2.5f, plant.GetGrowTime(), 3);
                PlantedAgo(plant, 100);
                Assert.Equal(Math.Ceiling(vanilla / 2.5 - 100), GrowthLeft(plant), 0);
                // A crop planted a full usual grow time ago is past the shortened time, so its
                // text ends with Ready to grow.
                PlantedAgo(plant, vanilla);
                Assert.EndsWith("\nReady to grow", plant.GetHoverText());

                seasons.BoxedValue = true;
                // The clock moves to 600 s after the morning start of day 29. A crop planted just
                // before that must show that it cannot mature before winter.
                ZNet.instance.SetNetTime(EnvMan.instance.GetMorningStartSec(29) + 600);
                PlantedAgo(plant, 10);
                Assert.EndsWith("\nWon't mature before winter", plant.GetHoverText());
            }
            finally
            {
                // The net time and both settings go back so that later tests see the host's own
                // clock and defaults.
                ZNet.instance.SetNetTime(time);
                farming.BoxedValue = true;
                seasons.BoxedValue = true;
                CleanUp(carrot);
            }
        }

        [Fact]
        public void TheScytheHarvestsAWiderCircleOnlyWhenScaled()
        {
            Fixture.Start();
            ConfigEntryBase radius = Setting("Farming", "ScytheRadiusMultiplier");
            // The crops stand 3.5 m and 5.5 m ahead of the player; Build moves the player back to
            // Yard both times.
            GameObject near = Build("Pickable_Carrot", 1.5f + 2f), far = Build("Pickable_Carrot", 1.5f + 4f);
            Give("Scythe", 1);
            ItemDrop.ItemData scythe = Bag.GetItem("$item_scythe");
            bool Picked(GameObject crop) => crop.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_picked);
            try
            {
                Me.EquipItem(scythe);
                // At the normal radius, only the nearer carrot is picked.
                Assert.True(Me.StartAttack(null, false));
                Assert.True(Picked(near));
                Assert.False(Picked(far));

                // Doubling the multiplier reaches the farther carrot, yet the item's stored
                // harvest radius stays 2.5, so the scaling leaves the shared item data unchanged.
                radius.BoxedValue = 2f;
                Assert.True(Me.StartAttack(null, false));
                Assert.True(Picked(far));
                Assert.Equal(2.5f, scythe.m_shared.m_attack.m_harvestRadius);
            }
            finally
            {
                radius.BoxedValue = 1f;
                Me.UnequipItem(scythe);
                // Picked crops drop items nearby; any drop within 20 m of Yard, measured
                // horizontally, is destroyed so it cannot turn up in later tests.
                foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
                    if (Utils.DistanceXZ(drop.transform.position, Yard) < 20f) ZNetScene.instance.Destroy(drop.gameObject);
                CleanUp(near, far);
            }
        }

        [Fact]
        public void WithHaulingOnTheCartCountsAFractionOfItsCargoMass()
        {
            Fixture.Start();
            ConfigEntryBase hauling = Setting("Hauling", "Enabled"), share = Setting("Hauling", "CargoMassMultiplier");
            GameObject cart = Build("Cart", 4f);
            Vagon vagon = cart.GetComponent<Vagon>();
            try
            {
                // The cart holds 30 Iron; with hauling off, its mass is the cart's 20 plus the
                // full 30.
                vagon.m_container.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Iron"), 30);
                Scheduler.Frame();
                Assert.Equal(20f + 30f, vagon.GetMass());

                // With hauling on, the cargo counts at CargoMassMultiplier: 30 × 0.6 = 18 gives
                // 38, and at 0.25 it is 7.5, giving 27.5. The item weight factor stays 1, so the
                // fraction is applied without changing that field.
                hauling.BoxedValue = true;
                Scheduler.Run(0.5f);
                Assert.Equal(20f + 30f * 0.6f, vagon.GetMass(), 3);
                share.BoxedValue = 0.25f;
                Scheduler.Frame();
                Assert.Equal(20f + 30f * 0.25f, vagon.GetMass(), 3);
                Assert.Equal(1f, vagon.m_itemWeightMassFactor);
            }
            finally
            {
                // Hauling starts off and the share at 0.6 in these tests, so both go back to those
                // values.
                hauling.BoxedValue = false;
                share.BoxedValue = 0.6f;
                CleanUp(cart);
            }
        }
    }
}
