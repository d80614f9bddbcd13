/*
 * Tests the mod's movement changes on the in-process host: road bonuses, sprint stamina that
 * depends on nearby threats and defeated bosses, fall damage for the local player, and swim speed
 * by skill. A process run also checks that legacy stamina settings are imported. Helpers move the
 * local player and run a frame, measure one second of sprinting through the game's CheckRun and
 * refund it, and drop a character to measure the health it loses. Settings changed through live
 * config entries, spawned creatures, global keys and skills are put back in finally blocks.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class MovementTests
    {
        /// <summary>
        /// Road is painted as cleared ground in the road test; Field, 100 m away, is the off-road
        /// reference. The height of 32 matches the ground height Fall uses.
        /// </summary>
        static readonly Vector3 Field = new Vector3(300f, 32f, 0f), Road = new Vector3(200f, 32f, 0f);
        static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Internal so that NetworkTests can use it with other plugin GUIDs.
        /// </summary>
        internal static ConfigEntryBase Setting(string guid, string section, string key) =>
            Chainloader.PluginInfos[guid].Instance.Config[new ConfigDefinition(section, key)];

        static void Stand(Vector3 at)
        {
            Me.transform.position = at;
            Scheduler.Frame();
        }

        /// <summary>One second of sprinting through the game's CheckRun; the stamina it took.</summary>
        static float SprintCost()
        {
            // Presses forward with the sprint control so that CheckRun treats the player as
            // running.
            Me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
            float before = Me.GetStamina();
            Me.CheckRun(Vector3.forward, 1f);
            float cost = before - Me.GetStamina();
            // Refunds the cost so that repeated measurements start from the same stamina.
            Me.AddStamina(cost);
            Me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return cost;
        }

        static bool RoadShown() => System.Linq.Enumerable.Any(Hud.instance.GetShownStatusEffects(), e => e.Name == "Road");

        [Fact]
        public void OnARoadThePlayerIsFasterSprintsCheaperCarriesMoreAndSeesTheStatus()
        {
            Fixture.Start();
            ConfigEntryBase relief = Setting("com.quabebex.valrefen", "SafeStamina", "Enabled"), roads = Setting("com.quabebex.valrefen", "Roads", "Enabled");
            // Turned off because SafeStamina makes sprinting free when no threat is near, which
            // would hide the road discount.
            relief.BoxedValue = false;
            try
            {
                // Paints a cleared patch of radius 4 at Road, which the assertions below expect to
                // count as road.
                Heightmap.PaintCleared(Road, 4f, false);
                Stand(Field);
                float speed = Me.GetRunSpeedFactor(), carry = Me.GetMaxCarryWeight(), cost = SprintCost();
                Assert.False(RoadShown());
                Stand(Road);
                // On the road the player is expected to be 15% faster, to carry 100 more, and to
                // pay 75% of the sprint cost.
                Assert.Equal(speed * 1.15f, Me.GetRunSpeedFactor(), 3);
                Assert.Equal(carry + 100f, Me.GetMaxCarryWeight());
                Assert.Equal(cost * 0.75f, SprintCost(), 3);
                Assert.True(RoadShown());

                roads.BoxedValue = false;
                // One frame is enough for the Roads setting to take effect.
                Scheduler.Frame();
                Assert.Equal(speed, Me.GetRunSpeedFactor());
                Assert.Equal(cost, SprintCost(), 3);
                Assert.False(RoadShown());
            }
            finally
            {
                roads.BoxedValue = true;
                relief.BoxedValue = true;
                Stand(Field);
            }
        }

        [Fact]
        public void SprintIsFreeWithNoThreatNearAndFullPriceWithATrollInRange()
        {
            var host = Fixture.Start();
            Stand(Field);
            // Nothing hostile is near Field, so sprinting costs nothing, and the "tt" command
            // reports 0% for the biome.
            Assert.Equal(0f, SprintCost());
            host.Command("tt");
            Assert.Contains(host.Output, l => l.Contains("Meadows · stamina cost 0%"));

            GameObject troll = Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), Field + new Vector3(8f, 0f, 0f), Quaternion.identity);
            try
            {
                // One second of frames lets the mod notice the troll 8 m away, after which
                // sprinting costs the full drain.
                Scheduler.Run(1f);
                Assert.Equal(Me.m_runStaminaDrain, SprintCost(), 3);
            }
            finally { ZNetScene.instance.Destroy(troll); }
        }

        [Fact]
        public void AfterTheBiomeBossFallsAnOrdinaryThreatCostsLess()
        {
            Fixture.Start();
            Stand(Field);
            GameObject greydwarf = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), Field + new Vector3(8f, 0f, 0f), Quaternion.identity);
            try
            {
                Scheduler.Run(0.5f);
                Assert.Equal(Me.m_runStaminaDrain, SprintCost(), 3);
                // Adding the global key for that boss's defeat lowers the cost of the same
                // greydwarf threat to 75% after half a second.
                ZoneSystem.instance.GlobalKeyAdd("defeated_eikthyr");
                Scheduler.Run(0.5f);
                Assert.Equal(Me.m_runStaminaDrain * 0.75f, SprintCost(), 3);
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.defeated_eikthyr);
                ZNetScene.instance.Destroy(greydwarf);
            }
        }

        [Fact]
        public void LegacyStaminaSettingsAreTheDefaults()
        {
            string root = Fixture.NewRoot();
            Fixture.WriteConfig(root, "com.sampleauthor.trolltoll", ("1 - General", "Enabled", "false"));
            string output = Fixture.Run(root, new string[0]);
            Assert.Contains("SafeStamina disabled in config.", output);
            Assert.Contains("SprintStamina ready.", output);
        }

        [Fact]
        public void OnlyTheLocalPlayersSafeFallIsScaled()
        {
            Fixture.Start();
            GameObject greyling = Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), Field + new Vector3(0f, 10f, 30f), Quaternion.identity);
            try
            {
                // A 10 m drop is harmless to the local player but a 14 m drop still hurts, while
                // the greyling takes damage from 10 m.
                Assert.Equal(0f, Fall(Me, 10f));
                Assert.True(Fall(Me, 14f) > 0f);
                Assert.True(Fall(greyling.GetComponent<Character>(), 10f) > 0f);
            }
            finally
            {
                ZNetScene.instance.Destroy(greyling);
                Me.SetHealth(Me.GetMaxHealth());
            }
        }

        /// <summary>Drops the character from the height onto the field; the health it lost.</summary>
        static float Fall(Character character, float height)
        {
            // The drop starts from full health, teleports the character up, runs a frame, puts it
            // back on the ground and runs another frame; the health missing afterwards is the
            // result.
            Vector3 ground = character.transform.position;
            ground.y = 32f;
            character.SetHealth(character.GetMaxHealth());
            character.transform.position = ground + Vector3.up * height;
            Scheduler.Frame();
            character.transform.position = ground;
            Scheduler.Frame();
            return character.GetMaxHealth() - character.GetHealth();
        }

        [Fact]
        public void SurfaceSwimSpeedRisesWithTheSwimSkill()
        {
            Fixture.Start();
            Skills skills = Me.GetSkills();
            try
            {
                // Swim speed is read at this spot.
                Stand(new Vector3(6500f, 28f, 0f));
                // Speed rises linearly with skill: level 0 gives the game's base speed, 100 gives
                // 4, and 50 gives the midpoint.
                Assert.Equal(Me.m_swimSpeed, SwimSpeed(0f));
                Assert.Equal(4f, SwimSpeed(100f), 3);
                Assert.Equal((Me.m_swimSpeed + 4f) / 2f, SwimSpeed(50f), 3);
            }
            finally
            {
                skills.SetSkill(Skills.SkillType.Swim, 0f);
                Stand(Field);
            }

            float SwimSpeed(float level)
            {
                skills.SetSkill(Skills.SkillType.Swim, level);
                Me.UpdateSwimming(0.02f);
                return Me.GetCurrentSpeed();
            }
        }
    }
}
