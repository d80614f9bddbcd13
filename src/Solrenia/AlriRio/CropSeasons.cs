/*
 * Ties cultivated crops to a four-season calendar. The calendar comes either from an external
 * seasons plugin found by SeasonsId or from the built-in CropSeasonDate. Apply installs Harmony
 * patches that scale crop growth time by season, skip growth ticks and picks for crops that
 * outlived a winter, and repeat drops during fall harvests. A thread-static scope flag marks when
 * a growth query concerns a controlled crop, so the external plugin's rate and protection checks
 * change only then. A harvesting field links each pick to the drops it makes, and in standalone
 * mode CropSeasonHud shows the season and day.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ValreFen;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Solrenia.AlriRio
{
    public static class CropSeasons
    {
        /// <summary>
        /// Plugin id looked up in the chainloader; when it is loaded with an instance, its calendar
        /// replaces the built-in one.
        /// </summary>
        internal const string SeasonsId = "shudnal.Seasons";
        internal const string ConfigSection = "Crop Seasons";
        /// <summary>
        /// Season indices compared against the integer season of either calendar; rates covers
        /// indices 0 to 2 only.
        /// </summary>
        private const int Fall = 2;
        private const int Winter = 3;

        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> heat;
        private static ConfigEntry<bool> clothingHeat;
        private static ConfigEntry<bool> showSeasonHud;
        /// <summary>
        /// Growth multipliers for spring, summer and fall, indexed by season; winter has no entry
        /// and is treated as zero growth wherever seasons are walked.
        /// </summary>
        private static ConfigEntry<float>[] rates;
        private static ConfigEntry<int> fallYield;
        private static FieldInfo calendar;
        private static MethodInfo currentSeason;
        private static MethodInfo calendarTime;
        private static MethodInfo seasonStart;
        private static MethodInfo seasonLength;
        /// <summary>
        /// Values of the external season enum in declaration order, so Cull can pass a season
        /// object by its index.
        /// </summary>
        private static object[] seasons;
        private static PieceTable cropTable;
        /// <summary>
        /// Set while a growth query for a controlled crop is running; GrowthRate and
        /// CropGrowthIgnoresProtection change results only while it is true. Thread-static, so
        /// queries on different threads keep separate scopes.
        /// </summary>
        [ThreadStatic]
        private static bool cropGrowth;
        /// <summary>
        /// The pickable whose RPC_Pick is in progress on this thread; RepeatDrop acts only on drops
        /// made by it.
        /// </summary>
        [ThreadStatic]
        private static Pickable harvesting;

        internal static bool Available { get; private set; }

        /// <summary>
        /// Binds config, patches plant and pickable methods, then picks a calendar mode. The shared
        /// patches go in before the external check, so a failed external setup or any thrown error
        /// unpatches everything and leaves Available false, which disables every other entry point.
        /// </summary>
        internal static void Apply(ConfigFile config, BepInEx.Logging.ManualLogSource log)
        {
            enabled = ReplacementSync.Track(config.Bind(ConfigSection, "Enabled", true,
                "Use the ZALDAREX Tweaks crop calendar and harvest rules."));
            showSeasonHud = config.Bind(ConfigSection, "ShowSeasonHud", true,
                "Show the standalone season and day beside the minimap.");
            rates =
            [
                Speed(config, "SpringGrowth", 2f),
                Speed(config, "SummerGrowth", 1f),
                Speed(config, "FallGrowth", 0.5f)
            ];
            fallYield = ReplacementSync.Track(config.Bind(ConfigSection, "FallHarvest", 2,
                new ConfigDescription("Crop yield in fall. Winter always stops growth and kills the current crop.",
                new AcceptableValueRange<int>(1, 4))));

            Harmony patches = new Harmony("com.quabebex.obdero.CropSeasons");
            try
            {
                // SUpdate and Grow share the PlantTick prefix, which skips them for controlled
                // plants that Cull reports expired.
                Patch(AccessTools.Method(typeof(Plant), "SUpdate"), "PlantTick");
                Patch(AccessTools.Method(typeof(Plant), "Grow"), "PlantTick");
                Patch(AccessTools.Method(typeof(Pickable), "Awake"), postfix: "WatchHarvest");
                // The prefix records the pickable and can block the pick; the finalizer restores
                // the previous value even if RPC_Pick throws.
                Patch(AccessTools.Method(typeof(Pickable), "RPC_Pick"), "BeginHarvest",
                    finalizer: "EndHarvest");
                Patch(AccessTools.Method(typeof(Pickable), "Drop"), postfix: "RepeatDrop");

                // Patched differently per mode: as a growth scope for the external calendar, or
                // with a postfix that rewrites elapsed time for the built-in one.
                MethodInfo estimate = AccessTools.DeclaredMethod(typeof(Plant), "TimeSincePlanted");
                if (Chainloader.PluginInfos.TryGetValue(SeasonsId, out PluginInfo provider) &&
                    provider.Instance)
                {
                    if (!InstallExternalCalendar(provider.Instance))
                    {
                        patches.UnpatchSelf();
                        log.LogWarning("Crop Seasons could not use the installed shudnal Seasons calendar. Disable shudnal Seasons to use the built-in calendar.");
                        return;
                    }

                    Patch(estimate, "PlantScope", finalizer: "EndGrowthScope");
                }
                else
                {
                    Patch(estimate, postfix: "StandaloneGrowth");
                    // Installed only in standalone mode, matching TryGetHudDate, which returns
                    // false otherwise.
                    patches.Patch(
                        AccessTools.DeclaredMethod(typeof(Hud), "UpdateStatusEffects"),
                        prefix: new HarmonyMethod(typeof(CropSeasonHud), "Update"));
                }

                Available = true;
            }
            catch (Exception error)
            {
                patches.UnpatchSelf();
                log.LogError($"Crop Seasons could not install its patches. {error}");
            }

            // A null name becomes a null HarmonyMethod, so that slot is left unpatched.
            void Patch(
                MethodBase original, string prefix = null, string postfix = null, string finalizer = null) =>
                patches.Patch(original, Method(prefix), Method(postfix), null, Method(finalizer));

            // Looks up the external season state type, season enum, calendar methods and summer
            // heat settings by reflection, returning false before patching anything if one is
            // missing. On success it patches the plugin's growth multiplier, protected-position
            // check and grow-time estimate, plus the bool config getter.
            bool InstallExternalCalendar(BaseUnityPlugin provider)
            {
                Assembly assembly = provider.GetType().Assembly;
                Type state = assembly.GetType("Seasons.SeasonState");
                Type seasonType = assembly.GetType("Seasons.Seasons+Season");
                if (state == null || seasonType == null) return false;

                // ExternalCalendar reads this with GetValue(null), so it is used as a static
                // field.
                calendar = AccessTools.Field(provider.GetType(), "seasonState");
                currentSeason = AccessTools.Method(state, "GetCurrentSeason");
                calendarTime = AccessTools.Method(state, "GetTotalSeconds");
                seasonStart = AccessTools.Method(state, "GetStartOfCurrentSeason");
                seasonLength = AccessTools.Method(state, "GetSecondsInSeason", [seasonType]);
                MethodInfo growthRate = AccessTools.Method(state, "GetPlantsGrowthMultiplier",
                    [seasonType]);
                MethodInfo estimate = AccessTools.Method(state, "GetSecondsToGrowPlant",
                    [typeof(Plant)]);
                MethodInfo protectedPosition =
                    AccessTools.Method(provider.GetType(), "IsProtectedPosition", [typeof(Vector3)]);
                heat = provider.Config[new ConfigDefinition("Season - Summer heat", "Enabled")]
                    as ConfigEntry<bool>;
                clothingHeat =
                    provider.Config[new ConfigDefinition("Season - Summer heat", "Warm clothes add heat")]
                    as ConfigEntry<bool>;
                if (calendar == null || currentSeason == null || calendarTime == null ||
                    seasonStart == null || seasonLength == null || growthRate == null ||
                    estimate == null || protectedPosition == null || heat == null ||
                    clothingHeat == null) return false;

                Array values = Enum.GetValues(seasonType);
                seasons = new object[values.Length];
                values.CopyTo(seasons, 0);
                Patch(growthRate, postfix: "GrowthRate");
                Patch(protectedPosition, "CropGrowthIgnoresProtection");
                Patch(estimate, "EstimateScope", finalizer: "EndGrowthScope");
                // Patches the Value getter of every ConfigEntry<bool>; DisableHeat compares
                // instances so only the two heat entries change.
                Patch(AccessTools.PropertyGetter(typeof(ConfigEntry<bool>), nameof(ConfigEntry<bool>.Value)),
                    postfix: "DisableHeat");
                return true;
            }
        }

        /// <summary>
        /// On a connected client this stays false until the server's value for enabled has arrived;
        /// with no network object, or on the server, the local value decides.
        /// </summary>
        private static bool Active => Available &&
            (!ZNet.instance || ZNet.instance.IsServer() ||
            ReplacementSync.HasServerValue(enabled)) &&
            ReplacementSync.Value(enabled);

        private static object ExternalCalendar => Active ? calendar?.GetValue(null) : null;
        /// <summary>
        /// External mode needs the plugin's state object to exist; standalone mode needs a running
        /// world with a positive day length.
        /// </summary>
        private static bool HasCalendar => calendar != null ? ExternalCalendar != null : StandaloneActive;
        private static bool StandaloneActive => Active && calendar == null && ZNet.instance &&
            EnvMan.instance && EnvMan.instance.m_dayLengthSec > 0;

        /// <summary>
        /// Returns false in external mode, when inactive, or when the HUD option is off.
        /// </summary>
        internal static bool TryGetHudDate(out CropSeasonDate date)
        {
            date = default;
            if (!StandaloneActive || !showSeasonHud.Value) return false;
            date = CropSeasonDate.Current();
            return true;
        }

        /// <summary>
        /// A plant is controlled only if it needs cultivated ground and grows into at least one
        /// prefab with a Pickable, so other plants keep normal behaviour.
        /// </summary>
        internal static bool Controls(Plant plant)
        {
            if (!HasCalendar || !plant.m_needCultivatedGround) return false;
            foreach (GameObject grown in plant.m_grownPrefabs)
                if (grown && grown.TryGetComponent(out Pickable _)) return true;
            return false;
        }

        private static void PlantScope(Plant __instance, out bool __state) =>
            SetGrowthScope(__instance, out __state);
        private static void EstimateScope(Plant plant, out bool __state) =>
            SetGrowthScope(plant, out __state);

        /// <summary>
        /// Saves the outer value for EndGrowthScope to restore, so nested or failing queries leave
        /// the flag as it was.
        /// </summary>
        private static void SetGrowthScope(Plant plant, out bool previous)
        {
            previous = cropGrowth;
            cropGrowth = Controls(plant);
        }

        private static void EndGrowthScope(bool __state) => cropGrowth = __state;

        /// <summary>
        /// Replaces real elapsed time with season-weighted growth: it sums the overlap of
        /// planting-to-now with each season up to fall, times that season's rate. Example with
        /// 18000-second seasons: planted 3000 seconds before summer and read 3000 seconds into
        /// summer gives 3000 × 2 + 3000 × 1 = 9000.
        /// </summary>
        private static void StandaloneGrowth(Plant __instance, ref double __result)
        {
            if (__result <= 0 || !Controls(__instance)) return;
            CropSeasonDate date = CropSeasonDate.Current();
            double planted = date.Now - __result;
            double growth = 0;
            // Season 0 counts from LastWinterEnd, which is 0 in the first year, so year-one
            // plantings before the first morning still get spring growth.
            for (int season = 0; season <= date.Season && season < Winter; season++)
            {
                double start = season == 0 ? date.LastWinterEnd :
                    date.YearStart + season * date.SeasonLength;
                double end = date.YearStart + (season + 1) * date.SeasonLength;
                double overlap = Math.Max(0, Math.Min(end, date.Now) -
                    Math.Max(start, planted));
                growth += overlap * ReplacementSync.Value(rates[season]);
            }
            // Winter reports zero growth, as does a crop planted before this year's spring began.
            __result = date.Season == Winter || planted < date.LastWinterEnd ? 0 : growth;
        }

        /// <summary>
        /// Converts remaining growth into real seconds by spending each remaining season's capacity
        /// at its rate. Example: 6000 seconds left in summer at rate 1 with 9000 growth left uses
        /// 6000, then fall at 0.5 covers 3000 in 6000 more seconds, giving 12000. Infinity means it
        /// cannot finish before winter; uncontrolled inputs come back unchanged.
        /// </summary>
        internal static double StandaloneTimeUntilMature(Plant plant, double remainingGrowth)
        {
            if (remainingGrowth <= 0 || !StandaloneActive || !Controls(plant)) return remainingGrowth;
            CropSeasonDate date = CropSeasonDate.Current();
            double time = date.Now;
            for (int season = date.Season; season < Winter; season++)
            {
                double rate = ReplacementSync.Value(rates[season]);
                double seasonEnd = date.YearStart + (season + 1) * date.SeasonLength;
                double capacity = (seasonEnd - time) * rate;
                if (remainingGrowth <= capacity)
                    return time - date.Now + remainingGrowth / rate;
                remainingGrowth -= capacity;
                time = seasonEnd;
            }
            return double.PositiveInfinity;
        }

        /// <summary>
        /// __0 is the external season argument, used as an index into rates; only applies inside a
        /// crop growth scope.
        /// </summary>
        private static void GrowthRate(object __0, ref float __result)
        {
            if (!cropGrowth) return;
            int season = Convert.ToInt32(__0);
            __result = season == Winter ? 0 : ReplacementSync.Value(rates[season]);
        }

        /// <summary>
        /// Reports the position as unprotected and skips the original, but only for crop growth
        /// queries.
        /// </summary>
        private static bool CropGrowthIgnoresProtection(ref bool __result)
        {
            if (!cropGrowth) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Turns off the external summer heat settings while crop seasons are active; false values
        /// skip the instance checks.
        /// </summary>
        private static void DisableHeat(ConfigEntry<bool> __instance, ref bool __result)
        {
            if (__result && (__instance == heat || __instance == clothingHeat) && Active)
                __result = false;
        }

        /// <summary>
        /// Returning false skips SUpdate or Grow when Cull finds the plant expired; if this peer
        /// owns it, Cull has already destroyed it.
        /// </summary>
        private static bool PlantTick(Plant __instance, ZNetView ___m_nview) =>
            !Controls(__instance) || !Cull(___m_nview);

        /// <summary>
        /// ZDO key for the time a crop was first stamped by its owner, used by Cull to tell whether
        /// it outlived a winter.
        /// </summary>
        private static readonly int Born = "seldaro.cropSeasons.born".GetStableHashCode();
        /// <summary>
        /// Stable hashes of grown-prefab names from the Cultivator's plant pieces; cropCount of -1
        /// forces the first build.
        /// </summary>
        private static readonly HashSet<int> CultivatedHarvests = [];
        private static int cropCount = -1;

        /// <summary>
        /// Each valid cultivated harvest gets a WinterCropWatch, so it is checked even when no pick
        /// or growth tick happens.
        /// </summary>
        private static void WatchHarvest(Pickable __instance, ZNetView ___m_nview)
        {
            if (___m_nview && ___m_nview.IsValid() && IsCultivatedHarvest(__instance))
                __instance.gameObject.AddComponent<WinterCropWatch>();
        }

        /// <summary>
        /// Forage clones match by name prefix first. Others match when their prefab name is a grown
        /// prefab of a Cultivator plant needing cultivated ground. The set is rebuilt whenever the
        /// Cultivator's piece table or its piece count changes, so pieces added later are included.
        /// </summary>
        private static bool IsCultivatedHarvest(Pickable plant)
        {
            if (CultivatedForage.IsCultivated(plant)) return true;
            if (!ObjectDB.instance) return false;
            PieceTable cropTable = ObjectDB.instance.GetItemPrefab("Cultivator")
                ?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (!cropTable) return false;
            if (CropSeasons.cropTable != cropTable || cropCount != cropTable.m_pieces.Count)
            {
                CropSeasons.cropTable = cropTable;
                cropCount = cropTable.m_pieces.Count;
                CultivatedHarvests.Clear();
                foreach (GameObject piece in cropTable.m_pieces)
                    if (piece && piece.TryGetComponent(out Plant crop) &&
                        crop.m_needCultivatedGround)
                        foreach (GameObject grown in crop.m_grownPrefabs)
                            if (grown && grown.TryGetComponent(out Pickable _))
                                CultivatedHarvests.Add(grown.name.GetStableHashCode());
            }
            return CultivatedHarvests.Contains(
                Utils.GetPrefabName(plant.gameObject).GetStableHashCode());
        }

        /// <summary>
        /// Fall returns the FallHarvest setting (1 to 4); any other season, no calendar, or a
        /// non-crop returns 1.
        /// </summary>
        public static int HarvestMultiplier(Pickable plant)
        {
            if (!HasCalendar || !IsCultivatedHarvest(plant)) return 1;
            int season = calendar == null ?
                CropSeasonDate.Current().Season :
                Convert.ToInt32(currentSeason.Invoke(ExternalCalendar, null));
            return season == Fall ? ReplacementSync.Value(fallYield) : 1;
        }

        /// <summary>
        /// A pick is refused only for a cultivated crop that Cull finds expired.
        /// </summary>
        public static bool CanHarvest(Pickable plant) =>
            !HasCalendar || !IsCultivatedHarvest(plant) ||
            !Cull(plant.GetComponent<ZNetView>());

        /// <summary>
        /// Returning false skips the pick; the previous harvesting value goes to __state for
        /// EndHarvest.
        /// </summary>
        private static bool BeginHarvest(Pickable __instance, out Pickable __state)
        {
            __state = harvesting;
            harvesting = __instance;
            return CanHarvest(__instance);
        }

        private static void EndHarvest(Pickable __state) => harvesting = __state;

        /// <summary>
        /// Calls go through the patched Drop, so RepeatDrop runs again for each extra drop.
        /// </summary>
        private static readonly Action<Pickable, GameObject, int, int> Drop =
            AccessTools.MethodDelegate<Action<Pickable, GameObject, int, int>>(
                AccessTools.Method(typeof(Pickable), "Drop"));

        /// <summary>
        /// Repeats the same drop HarvestMultiplier − 1 times when it belongs to the pick in
        /// progress; with FallHarvest 3, each drop is made twice more.
        /// </summary>
        private static void RepeatDrop(
            Pickable __instance, GameObject prefab, int offset, int stack)
        {
            if (harvesting != __instance) return;
            int extra = HarvestMultiplier(__instance) - 1;
            if (extra <= 0) return;
            // Clearing harvesting stops the nested postfix calls from repeating again; finally
            // restores it for later drops of the same pick.
            harvesting = null;
            try
            {
                for (int drop = 0; drop < extra; drop++)
                    Drop(__instance, prefab, offset, stack);
            }
            finally
            {
                harvesting = __instance;
            }
        }

        /// <summary>
        /// A crop expires in winter, or when its birth time falls before this year's spring start.
        /// Non-owners only report the result. The owner destroys an expired crop, or stamps a
        /// missing or future birth time.
        /// </summary>
        private static bool Cull(ZNetView view)
        {
            if (!view || !view.IsValid() || !HasCalendar) return false;
            ZDO zdo = view.GetZDO();
            long saved = zdo.GetLong(Born);
            long born = saved;
            int season;
            long now;
            double winter;
            bool expired;
            if (calendar == null)
            {
                CropSeasonDate date = CropSeasonDate.Current();
                season = date.Season;
                now = (long)date.Now;
                winter = date.LastWinterEnd;
                // Without a stamp, falls back to the stored plant time, converted from ticks at
                // 10,000,000 per second.
                if (born <= 0)
                    born = zdo.GetLong(ZDOVars.s_plantTime) / 10000000L;
            }
            else
            {
                object state = ExternalCalendar;
                season = Convert.ToInt32(currentSeason.Invoke(state, null));
                now = (long)(double)calendarTime.Invoke(state, null);
                winter = (double)seasonStart.Invoke(state, null);
                // Subtracts each completed season's length from the current season's start, giving
                // this year's spring start; in fall, spring and summer are subtracted.
                for (int completed = season - 1; completed >= 0; completed--)
                    winter -= (long)seasonLength.Invoke(state, [seasons[completed]]);
            }
            // A zero or future birth time never expires outside winter.
            expired = season == Winter || (born > 0 && born <= now && born < winter);

            if (!view.IsOwner()) return expired;
            if (expired)
                view.Destroy();
            else if (saved <= 0 || born > now)
                zdo.Set(Born, born > 0 && born <= now ? born : Math.Max(1, now));
            return expired;
        }

        internal static HarmonyMethod Method(string name) =>
            name == null ? null : new HarmonyMethod(typeof(CropSeasons), name);

        private static ConfigEntry<float> Speed(ConfigFile config, string name, float speed) =>
            ReplacementSync.Track(config.Bind(ConfigSection, name, speed, new ConfigDescription(
                "Cultivated crop growth rate relative to the normal growth time.",
                new AcceptableValueRange<float>(0.1f, 5))));

        /// <summary>
        /// Runs Cull one second after Start and every 8 seconds after that.
        /// </summary>
        private sealed class WinterCropWatch : MonoBehaviour
        {
            private ZNetView view;

            private void Start()
            {
                view = GetComponent<ZNetView>();
                InvokeRepeating("CheckSeason", 1, 8);
            }

            private void CheckSeason() => Cull(view);
        }
    }

    /// <summary>
    /// Built-in calendar of 10-day seasons and 40-day years counted from the first morning.
    /// Example: day length 1800, first morning 2000 and now 2000 + 45 × 1800 + 100 give day 45,
    /// year 1, season 0, day 6, YearStart 74000.
    /// </summary>
    internal readonly struct CropSeasonDate
    {
        internal const int DaysPerSeason = 10;
        private const int SeasonsPerYear = 4;
        internal readonly double Now, YearStart, LastWinterEnd, SeasonLength;
        internal readonly int Season, Day;

        /// <summary>
        /// Reads ZNet and EnvMan instances; callers reach it only after StandaloneActive or
        /// HasCalendar checks.
        /// </summary>
        internal static CropSeasonDate Current()
        {
            EnvMan env = EnvMan.instance;
            return new CropSeasonDate(
                ZNet.instance.GetTimeSeconds(), env.m_dayLengthSec, env.GetMorningStartSec(1));
        }

        private CropSeasonDate(double now, long dayLength, double firstMorning)
        {
            Now = now;
            SeasonLength = dayLength * DaysPerSeason;
            // Times before the first morning clamp to day 0.
            double day = Math.Floor(Math.Max(0, now - firstMorning) / dayLength);
            double year = Math.Floor(day / (DaysPerSeason * SeasonsPerYear));
            int inYear = (int)(day % (DaysPerSeason * SeasonsPerYear));
            YearStart = firstMorning + year * dayLength * DaysPerSeason * SeasonsPerYear;
            // Zero in the first year so time before the first morning still counts toward spring.
            LastWinterEnd = year == 0 ? 0 : YearStart;
            Season = inYear / DaysPerSeason;
            Day = inYear % DaysPerSeason + 1;
        }
    }

    /// <summary>
    /// The status effect is created once and reused across frames.
    /// </summary>
    internal static class CropSeasonHud
    {
        private static readonly string[] SeasonNames =
        {
            "Spring", "Summer", "Autumn", "Winter"
        };
        private static readonly string[] IconItems =
        {
            "Dandelion", "MushroomYellow", "Cloudberry", "FreezeGland"
        };
        private static ValreFen.RoadHudEffect status;
        private static int shownSeason = -1, shownDay;

        /// <summary>
        /// Inserts the season effect at the front of the list on each call. Name and icon change
        /// only on a new season, which also marks it new; the caption changes only on a new day.
        /// </summary>
        internal static void Update(List<StatusEffect> statusEffects)
        {
            if (!Player.m_localPlayer ||
                !CropSeasons.TryGetHudDate(out CropSeasonDate date)) return;
            if (!status)
                status = ScriptableObject.CreateInstance<ValreFen.RoadHudEffect>();
            if (date.Season != shownSeason)
            {
                shownSeason = date.Season;
                status.m_name = SeasonNames[date.Season];
                GameObject icon = ObjectDB.instance.GetItemPrefab(IconItems[date.Season]);
                status.m_icon = icon ? icon.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
                status.m_isNew = true;
            }
            if (date.Day != shownDay)
            {
                shownDay = date.Day;
                status.Caption = Localization.instance.Localize("$hud_mapday") + " " + date.Day;
            }
            statusEffects.Insert(0, status);
        }
    }
}
