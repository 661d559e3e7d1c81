/*
 * Scales logistics stations and the carriers that serve them according to the config multipliers,
 * and adjusts how often drones and vessels are dispatched. Awake builds Settings from the config
 * file and applies every Harmony patch in the assembly. After prototypes load and again when a
 * game begins, Stations.Prepare rescales each station PrefabDesc once and records its unscaled
 * values in Stations.Shapes. Existing and the NewStation postfix then enlarge each station's
 * per-drone and per-ship arrays to match. IL transpilers multiply researched cargo and
 * extra-storage values wherever the patched game methods read them, while the scheduling patches
 * either re-time or replace vessel dispatch.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace QuavaVex.LogisticsCapacities
{
    /// <summary>
    /// Plugin entry point. It holds the shared Settings, owns the Harmony instance and removes
    /// every patch when the object is destroyed.
    /// </summary>
    [BepInPlugin("QuavaVex.LogisticsCapacities", "Logistics Capacities", "0.1.4")]
    [BepInIncompatibility("org.fyyy.interstellarlogisticsopt")]
    [BepInDependency("starfi5h.plugin.BuildToolOpt", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Gnimaerd.DSP.plugin.MoreMegaStructure", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("com.Valoneu.SpaciousStations")]
    [BepInIncompatibility("com.Valoneu.DistributeWarpers")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Read by every patch in this file and set in Awake, so the patches depend on Awake having
        /// run first.
        /// </summary>
        internal static Settings Options;
        Harmony harmony;
        /// <summary>
        /// Lets static code log through this plugin's Logger. It is cleared on destroy only while
        /// it still refers to this object.
        /// </summary>
        static Plugin instance;
        /// <summary>
        /// The research extra-storage values seen by the last Existing pass. The Research postfix
        /// compares against them so it does not walk all stations after tech unlocks that leave
        /// storage unchanged.
        /// </summary>
        static int lastLocal;
        static int lastRemote;

        void Awake()
        {
            Options = new Settings(Config);
            // Settings turns off SaveOnConfigSet, so this single save writes the bound defaults
            // and drops the removed keys.
            Config.Save();
            instance = this;
            harmony = new Harmony("QuavaVex.LogisticsCapacities");
            // This applies every [HarmonyPatch] class in the assembly, nested ones included. A
            // throw from Cargo.Add or from the dispatch transpiler surfaces here.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Logistics Capacities ready. Settings are in " + Config.ConfigFilePath);
        }

        void OnDestroy()
        {
            // Warpers is detached before the patches are removed.
            Warpers.Detach();
            if (harmony != null) harmony.UnpatchSelf();
            if (ReferenceEquals(instance, this)) instance = null;
        }

        internal static void WarperError(Exception error)
        {
            // Logs only while a live plugin instance exists. Otherwise the error is dropped.
            if (instance != null) instance.Logger.LogError("Warper distribution stopped until the next save load: " + error);
        }

        [HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
        static class Prototypes
        {
            /// <summary>
            /// Priority.Last runs this postfix after other postfixes on the same method.
            /// </summary>
            [HarmonyPostfix(), HarmonyPriority(Priority.Last)]
            static void Postfix() { Stations.Prepare(); }
        }

        [HarmonyPatch(typeof(GameMain), "Begin")]
        static class Loaded
        {
            [HarmonyPriority(Priority.Last), HarmonyPostfix()]
            static void Postfix()
            {
                // Prepare returns early while LDB.items is missing and skips any desc already in
                // Shapes, so this call only covers station prototypes that are not yet scaled.
                Stations.Prepare();
                // Prefab limits are already raised at this point, so Existing can size each saved
                // station's arrays against them before Warpers.Attach runs.
                Existing(GameMain.data);
                Warpers.Attach();
            }
        }

        [HarmonyPatch(typeof(PlanetTransport), "NewStationComponent")]
        static class NewStation
        {
            /// <summary>
            /// VeryHigh priority runs this postfix before postfixes of lower priority on the same
            /// method.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh), HarmonyPostfix()]
            static void Postfix(PlanetTransport __instance, StationComponent __result)
            {
                // The factory is passed so that Apply can resolve the station's PrefabDesc through
                // the entity pool. Null checks keep a missing factory or gameData from throwing
                // here.
                Stations.Apply(__instance.factory, __result, __instance.factory == null || __instance.factory.gameData == null ? null : __instance.factory.gameData.history);
            }
        }

        [HarmonyPatch(typeof(GameHistoryData), "UnlockTechFunction")]
        static class Research
        {
            [HarmonyPostfix()]
            static void Postfix(GameHistoryData __instance)
            {
                // Existing runs again only when either research storage bonus differs from the
                // values recorded last time.
                if (__instance.localStationExtraStorage != lastLocal || __instance.remoteStationExtraStorage != lastRemote) Existing(GameMain.data);
            }
        }

        [HarmonyPatch(typeof(UIStationStorage), "GetAdditionStorage")]
        static class StorageDisplay
        {
            [HarmonyPostfix()]
            static void Postfix(StationComponent ___station, ref int __result)
            {
                // This window reaches the factory only through the local planet. When there is
                // none, Description receives null and UIExtra returns the native value.
                __result = Stations.UIExtra(__result, ___station, GameMain.localPlanet == null ? null : GameMain.localPlanet.factory);
            }
        }

        [HarmonyPatch(typeof(UIControlPanelStationStorage), "GetAdditionStorage")]
        static class ControlDisplay
        {
            [HarmonyPostfix()]
            static void Postfix(StationComponent ___station, PlanetFactory ___factory, ref int __result)
            {
                __result = Stations.UIExtra(__result, ___station, ___factory);
            }
        }

        /// <summary>
        /// Walks every station in every factory and re-applies the current prefab limits. The
        /// research values are recorded first so the Research postfix can compare against them
        /// later.
        /// </summary>
        internal static void Existing(GameData data)
        {
            if (data == null || data.factories == null || data.history == null) return;
            lastLocal = data.history.localStationExtraStorage;
            lastRemote = data.history.remoteStationExtraStorage;
            int updated = 0;
            foreach (PlanetFactory factory in data.factories)
            {
                if (factory == null || factory.transport == null || factory.transport.stationPool == null) continue;
                foreach (StationComponent station in factory.transport.stationPool)
                {
                    // Empty slots and recycled entries (id <= 0) are skipped.
                    if (station == null || station.id <= 0) continue;
                    Stations.Apply(factory, station, data.history);
                    updated++;
                }
            }
            if (instance != null) instance.Logger.LogInfo("Updated limits for " + updated + " stations; item counts and working carriers retained.");
        }
    }

    /// <summary>
    /// Holds one station group's multipliers. Vessels is null for groups built with ships false, so
    /// it must only be read for stellar stations, as ApplyShape does.
    /// </summary>
    sealed class StationSettings
    {
        internal readonly ConfigEntry<double> Drones, Vessels, Charge, Energy;
        internal readonly ConfigEntry<float> Storage;
        internal StationSettings(Settings owner, string section, bool ships)
        {
            // Each Number entry clamps its default into the allowed range and appends the restart
            // note to its description.
            Drones = owner.Number(section, "DroneMultiplier", 1, 1, 100, "Station drone-count multiplier. Native work arrays are preserved and enlarged as needed, up to 1,000 drones.");
            Vessels = ships ? owner.Number(section, "ShipMultiplier", 1, 1, 6.4, "Station vessel-count multiplier. Native ship-index masks impose a maximum of 64 vessels.") : null;
            // Storage is bound directly as a float. Its description already ends with the restart
            // note, which Number would otherwise add.
            Storage = owner.File.Bind(section, "StorageMultiplier", 1f, new ConfigDescription("Available item storage capacity multiplier. Saved per-slot limits are preserved exactly on load and when research changes, including lower limits. Restart to apply changes.", new AcceptableValueRange<float>(1f, 1000f)));
            Charge = owner.Number(section, "ChargeMultiplier", 1, 1, 1000, "Charging power limit multiplier. Existing chosen charging rates are retained; Logistics Architect can still set them.");
            Energy = owner.Number(section, "EnergyMultiplier", 1, 1, 1000, "Station energy-buffer multiplier. Existing stored energy is retained.");
        }
    }

    sealed class Settings
    {
        internal readonly ConfigFile File;
        internal readonly ConfigEntry<double> DroneCarry, ShipCarry, CourierCarry, AssemblyStorage;
        internal readonly ConfigEntry<int> DroneInterval, ShipInterval, Factor, ShipsPerVisit;
        internal readonly ConfigEntry<bool> Optimize, WarperDistribution;
        internal readonly ConfigEntry<int> WarperTarget, WarperInterval;
        internal readonly StationSettings PLS, ILS, Exchange;

        internal Settings(ConfigFile file)
        {
            File = file;
            // With this off, each Bind no longer rewrites the file. Plugin.Awake saves once after
            // all entries are bound.
            File.SaveOnConfigSet = false;
            WarperDistribution = file.Bind("Warper Distribution", "Enabled", false, "Automatically move real warpers from station cargo slots into ILS reserves on the same planet. Off preserves vanilla behavior. Disable the separate DistributeWarpers mod.");
            WarperTarget = Integer("Warper Distribution", "TargetCount", 50, 0, 50, "Desired internal warper reserve per ILS. Never removes reserves above this target. No local/remote slot-mode requirement.");
            WarperInterval = Integer("Warper Distribution", "CheckInterval", 120, 1, 36000, "Ticks between checks per planet. Planet checks are staggered across ticks; 120 ticks is about two seconds at normal simulation speed.");
            // These three keys are bound only so they can be removed, which keeps them out of the
            // file on the next save.
            RemoveObsolete(file, "General", "ImportExistingSettings");
            RemoveObsolete(file, "Internal", "ImportedLegacySettings");
            RemoveObsolete(file, "Planetary Logistics Station", "ShipMultiplier");
            DroneCarry = Number("General", "DroneCarryMultiplier", 1, 1, 1000, "Cargo multiplier for each station logistics drone, applied to researched cargo capacity.");
            ShipCarry = Number("General", "ShipCarryMultiplier", 1, 1, 1000, "Cargo multiplier for each logistics vessel. Both native and optimized dispatch use the same value.");
            CourierCarry = Number("General", "CourierCarryMultiplier", 1, 1, 1000, "Cargo multiplier for logistics courier bots. Independent bot-capacity overrides from other mods may take precedence.");
            DroneInterval = Integer("General", "DroneTaskInterval", 20, 1, 600, "Ticks between local drone dispatch attempts. Lower values dispatch more often and can cost more CPU.");
            ShipInterval = Integer("General", "ShipTaskInterval", 10, 1, 600, "Base vessel dispatch interval in ticks. Native priority tiers use 1x, 3x and 6x this interval.");
            Optimize = file.Bind("Scheduling", "Enabled", false, "Spread vessel visits across ticks using station IDs. Off restores the native scheduler with this mod's cargo multipliers and dispatch intervals.");
            Factor = Integer("Scheduling", "AmortizeFactor", 1, 1, 30, "Visit-interval multiplier. At N, dispatch checks occur at 1/N frequency. Trades responsiveness and cross-station priority ordering for less scheduling work. 1 retains native scheduling order.");
            ShipsPerVisit = Integer("Interstellar Logistics Station", "ShipReleasePerTick", 1, 1, 64, "Maximum native dispatch passes per station visit; stop if no vessel launches. More passes increase throughput and CPU work. This is not a separate vessel spawn or instant-delivery feature.");
            PLS = new StationSettings(this, "Planetary Logistics Station", false);
            ILS = new StationSettings(this, "Interstellar Logistics Station", true);
            Exchange = new StationSettings(this, "Megastructures Exchange Station", true);
            AssemblyStorage = Number("Megastructures Exchange Station", "InternalsMultiplier", 1, 1, 1000, "Optional MoreMegaStructure interstellar assembly internal-buffer multiplier.");
        }

        /// <summary>
        /// Binding claims the key, including any value loaded from the file, so Remove can then
        /// unregister it and a later save omits it.
        /// </summary>
        static void RemoveObsolete(ConfigFile file, string section, string key)
        {
            file.Bind(section, key, "", "");
            file.Remove(new ConfigDefinition(section, key));
        }

        /// <summary>
        /// The default is clamped into [minimum, maximum] before binding. For example, a default of
        /// 1 with a range of 1 to 6.4 stays 1. Internal so that StationSettings can use it.
        /// </summary>
        internal ConfigEntry<double> Number(string section, string key, double fallback, double minimum, double maximum, string description)
        {
            return File.Bind(section, key, Math.Max(minimum, Math.Min(maximum, fallback)), new ConfigDescription(description + " Restart to apply changes.", new AcceptableValueRange<double>(minimum, maximum)));
        }

        /// <summary>
        /// The integer counterpart of Number, used only within Settings.
        /// </summary>
        ConfigEntry<int> Integer(string section, string key, int fallback, int minimum, int maximum, string description)
        {
            return File.Bind(section, key, Math.Max(minimum, Math.Min(maximum, fallback)), new ConfigDescription(description + " Restart to apply changes.", new AcceptableValueRange<int>(minimum, maximum)));
        }
    }

    static class Limits
    {
        /// <summary>
        /// Multiplies a positive limit by the multiplier, floors the result, keeps it no lower than
        /// the original and caps it at ceiling. Zero or negative originals pass through unchanged,
        /// and NaN, infinite or sub-1 multipliers count as 1. The product is computed as a double,
        /// so it cannot overflow int before the cap. Scale(50, 1.5, 1000) gives 75, and Scale(100,
        /// 15, 1000) gives 1000.
        /// </summary>
        internal static int Scale(int original, double multiplier, int ceiling)
        {
            if (original <= 0) return original;
            if (double.IsNaN(multiplier) || double.IsInfinity(multiplier) || multiplier < 1) multiplier = 1;
            return (int)Math.Min(ceiling, Math.Max(original, Math.Floor(original * multiplier)));
        }

        internal static long ScaleEnergy(long original, double multiplier)
        {
            // Uses the same rules as Scale but on long values, with a fixed cap instead of a
            // ceiling parameter.
            if (original <= 0) return original;
            if (double.IsNaN(multiplier) || double.IsInfinity(multiplier) || multiplier < 1) multiplier = 1;
            double scaled = Math.Max(original, Math.Floor(original * multiplier));
            // Results at or above long.MaxValue / 10 are capped at that value, so the cast to long
            // never sees an out-of-range double.
            return scaled >= long.MaxValue / 10 ? long.MaxValue / 10 : (long)scaled;
        }

        /// <summary>
        /// Decides which route priorities a dispatch pass serves. Pass 0 serves only route 1, pass
        /// 5 only route 2, and passes 1 to 4 routes 2, 3 and 4. Any other pass serves nothing, so
        /// Eligible(5, 3) is false.
        /// </summary>
        internal static bool Eligible(int pass, int route)
        {
            return pass == 5 ? route == 2 : pass == 0 ? route == 1 : pass >= 1 && pass <= 4 && (route == 2 || route == 3 || route == 4);
        }

        /// <summary>
        /// The base step is interval times factor, each raised to at least 1. Pass 1 uses one step,
        /// passes 2 and 3 use three steps, and every other pass uses six. With interval 10 and
        /// factor 2, pass 1 gives 20, pass 2 gives 60 and pass 4 gives 120.
        /// </summary>
        internal static int Period(int pass, int interval, int factor)
        {
            int step = Math.Max(1, interval) * Math.Max(1, factor);
            return step * (pass == 1 ? 1 : pass == 2 || pass == 3 ? 3 : 6);
        }

        /// <summary>
        /// Maps the tick into 1..period. The double modulo keeps negative ticks in range, and the
        /// +1 keeps slot 0 out of the scan. Tick 125 with period 60 gives 6, and tick -1 gives 60.
        /// </summary>
        internal static int First(long tick, int period) { return (int)((tick % period + period) % period) + 1; }
    }

    [HarmonyPatch(typeof(GalacticTransport), "GameTick")]
    static class Scheduling
    {
        /// <summary>
        /// Native GameTick runs unless scheduling is enabled with a factor above 1 and all the game
        /// data it reads is present. Otherwise the native method is replaced entirely by the
        /// staggered scan below.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh), HarmonyPrefix()]
        internal static bool Tick(GalacticTransport __instance, long time)
        {
            Settings options = Plugin.Options;
            if (!options.Optimize.Value || options.Factor.Value <= 1) return true;
            GameData data = __instance.gameData;
            if (data == null || data.history == null || data.statistics == null || data.statistics.production == null || __instance.stationPool == null) return true;
            GameHistoryData history = data.history;
            // This replacement reads the researched carry directly, so it scales the value through
            // Cargo.Ship itself rather than relying on the Cargo transpiler.
            int cargo = Cargo.Ship(history.logisticShipCarries);
            float sail = history.logisticShipSailSpeedModified;
            // Without warp drive, the warp speed falls back to sail speed.
            float warp = history.logisticShipWarpDrive ? history.logisticShipWarpSpeedModified : sail;
            // Only slots below stationCursor are scanned, and the Min guards against a cursor
            // beyond the pool's length.
            int limit = Math.Min(__instance.stationCursor, __instance.stationPool.Length);
            for (int pass = 1; pass <= 6; pass++)
            {
                // priority = pass % 6 turns pass 6 into priority 0, while the period still uses
                // pass 6. So that tier shares the six-step period with passes 4 and 5.
                int priority = pass % 6, interval = Limits.Period(pass, options.ShipInterval.Value, options.Factor.Value), first = Limits.First(time, interval);
                // Stepping by the period means each slot is examined once per period, and the
                // start shifts by one every tick. With period 60 at tick 125, slots 6, 66, 126 and
                // so on are visited, and at tick 126 the scan starts at slot 7.
                for (int slot = first; slot < limit; slot += interval)
                {
                    StationComponent station = __instance.stationPool[slot];
                    // Requiring gid == slot skips pool entries whose galactic id does not match
                    // their index.
                    if (station != null && station.id > 0 && station.gid == slot && Limits.Eligible(priority, station.routePriority))
                    {
                        Dispatch(station, sail, warp, cargo, priority, __instance.stationPool, data.statistics.production.factoryStatPool,
                            data.factories, data.galaxy, data.statistics.traffic);
                    }
                }
            }
            // Returning false skips the native GameTick for this tick.
            return false;
        }

        internal static void Dispatch(StationComponent station, float sail, float warp, int cargo, int priority,
            StationComponent[] pool, FactoryProductionStat[] stats, PlanetFactory[] factories, GalaxyData galaxy, TrafficStatistics traffic)
        {
            for (int i = 0; i < Plugin.Options.ShipsPerVisit.Value; i++)
            {
                int before = station.idleShipCount;
                station.DetermineDispatch(sail, warp, cargo, priority, pool, stats, factories, galaxy, traffic);
                if (station.idleShipCount >= before) return;
            }
        }

        /// <summary>
        /// Rewrites the native GameTick's DetermineDispatch calls into calls to Dispatch, so the
        /// native scheduler also gets multi-launch visits. It requires exactly three call sites and
        /// throws otherwise, which makes patching fail.
        /// </summary>
        [HarmonyTranspiler()]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(source);
            MethodInfo original = AccessTools.Method(typeof(StationComponent), "DetermineDispatch");
            MethodInfo replacement = AccessTools.Method(typeof(Scheduling), "Dispatch");
            int count = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (object.Equals(instruction.operand, original))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    count++;
                }
            }
            if (count != 3) throw new InvalidOperationException("Logistics Capacities: native vessel scheduling signature changed.");
            return code;
        }
    }

    [HarmonyPatch(typeof(StationComponent), "DetermineFramingDispatchTime")]
    static class NativeCadence
    {
        [HarmonyPrefix()]
        internal static bool Prefix(long time, int priorityIndex, ref bool __result)
        {
            // Replaces the native cadence test. A priority tier dispatches on ticks that are
            // multiples of its Period with the factor fixed at 1, so AmortizeFactor never affects
            // the native scheduler. With ShipTaskInterval 10, tier 1 fires every 10 ticks, tiers 2
            // and 3 every 30, and the others every 60.
            __result = time % Limits.Period(priorityIndex, Plugin.Options.ShipInterval.Value, 1) == 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(StationComponent), "InternalTickLocal")]
    static class DroneCadence
    {
        [HarmonyPrefix()]
        static void Prefix(StationComponent __instance) { __instance.droneTaskInterval = Plugin.Options.DroneInterval.Value; }
    }

    [HarmonyPatch]
    static class Cargo
    {
        /// <summary>
        /// Lists every method whose reads of researched carry values are scaled. Add throws for a
        /// missing method, which stops patching. The two optional methods of a type found by name
        /// are added only when that type and the methods exist.
        /// </summary>
        [HarmonyTargetMethods()]
        static IEnumerable<MethodBase> Targets()
        {
            List<MethodBase> targets = new List<MethodBase>();
            Add(targets, typeof(PlanetTransport), "GameTick");
            Add(targets, typeof(PlanetTransport), "RefreshStationTraffic");
            Add(targets, typeof(GalacticTransport), "GameTick");
            Add(targets, typeof(GalacticTransport), "RefreshTraffic");
            Add(targets, typeof(StationComponent), "DetermineDispatch");
            Add(targets, typeof(StationComponent), "InternalTickLocal");
            Add(targets, typeof(DispenserComponent), "InternalTick");
            Add(targets, typeof(UITechTree), "RefreshDataValueText");
            Add(targets, typeof(ItemProto), "GetPropValue");
            Add(targets, typeof(UIPlayerDeliveryPanel), "_OnUpdate");
            Type buildToolOpt = AccessTools.TypeByName("BuildToolOpt.GalacticTransport_Patch");
            if (buildToolOpt != null)
            {
                MethodInfo prefix = AccessTools.Method(buildToolOpt, "RefreshTraffic_Prefix");
                MethodInfo postfix = AccessTools.Method(buildToolOpt, "Guard_Postfix");
                if (prefix != null) targets.Add(prefix);
                if (postfix != null) targets.Add(postfix);
            }
            return targets;
        }

        static void Add(List<MethodBase> targets, Type type, string name)
        {
            MethodInfo method = AccessTools.Method(type, name);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            targets.Add(method);
        }

        /// <summary>
        /// Walks backward so that inserting after index i never shifts instructions still to be
        /// visited. After each ldfld of one of the three carry fields of GameHistoryData, a call is
        /// inserted that pops the loaded int and pushes the scaled one. Other fields are left
        /// alone.
        /// </summary>
        [HarmonyTranspiler()]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(source);
            for (int i = code.Count - 1; i >= 0; i--)
            {
                FieldInfo field = code[i].operand as FieldInfo;
                if (code[i].opcode != OpCodes.Ldfld || field == null || field.DeclaringType != typeof(GameHistoryData)) continue;
                string method = field.Name == "logisticDroneCarries" ? "Drone" : field.Name == "logisticShipCarries" ? "Ship" : field.Name == "logisticCourierCarries" ? "Courier" : null;
                if (method != null) code.Insert(i + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Cargo), method)));
            }
            return code;
        }

        /// <summary>
        /// Each carrier kind uses its own multiplier, capped at int.MaxValue / 4. A researched
        /// carry of 100 with multiplier 3 reads as 300.
        /// </summary>
        internal static int Drone(int original) { return Limits.Scale(original, Plugin.Options.DroneCarry.Value, int.MaxValue / 4); }
        internal static int Ship(int original) { return Limits.Scale(original, Plugin.Options.ShipCarry.Value, int.MaxValue / 4); }
        internal static int Courier(int original) { return Limits.Scale(original, Plugin.Options.CourierCarry.Value, int.MaxValue / 4); }
    }

    [HarmonyPatch]
    static class ExtraStorage
    {
        [HarmonyTargetMethods()]
        static IEnumerable<MethodBase> Targets()
        {
            // These two methods are both prefixed and transpiled by this class. The prefix sets
            // group before the transpiled body reads the extra storage.
            return new MethodBase[] { AccessTools.Method(typeof(PlanetTransport), "NewStationComponent"), AccessTools.Method(typeof(PlanetTransport), "SetStationStorage") };
        }

        [HarmonyTranspiler()]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(source);
            for (int i = code.Count - 1; i >= 0; i--)
            {
                FieldInfo field = code[i].operand as FieldInfo;
                if (code[i].opcode != OpCodes.Ldfld || field == null || field.DeclaringType != typeof(GameHistoryData)) continue;
                string method = field.Name == "localStationExtraStorage" ? "Local" : field.Name == "remoteStationExtraStorage" ? "Remote" : null;
                if (method != null) code.Insert(i + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ExtraStorage), method)));
            }
            return code;
        }

        // The group of the station built (by its prefab) or set (by its id), so that the research
        // extra is scaled as the storage windows show it. Null keeps the PLS or ILS multiplier.
        static StationSettings group;

        [HarmonyPrefix()]
        static void Prefix(PlanetTransport __instance, object[] __args)
        {
            // When the second argument is not a PrefabDesc, the first argument is used as an index
            // into stationPool and the prefab is resolved through the station's entity.
            PrefabDesc desc = __args[1] as PrefabDesc ?? Stations.Description(__instance.factory, __instance.stationPool[(int)__args[0]]);
            Shape shape;
            // A PrefabDesc absent from Shapes leaves group null, so Local and Remote fall back to
            // the PLS and ILS multipliers.
            group = desc != null && Stations.Shapes.TryGetValue(desc, out shape) ? shape.Settings : null;
        }

        /// <summary>
        /// The value set by the latest Prefix picks the multiplier. For example, a research extra
        /// of 5000 in a group with StorageMultiplier 2 reads as 10000.
        /// </summary>
        internal static int Local(int amount) { return Limits.Scale(amount, (group ?? Plugin.Options.PLS).Storage.Value, int.MaxValue / 4); }
        internal static int Remote(int amount) { return Limits.Scale(amount, (group ?? Plugin.Options.ILS).Storage.Value, int.MaxValue / 4); }
    }

    [HarmonyPatch]
    static class AssemblyBuffers
    {
        [HarmonyPrepare()]
        static bool Prepare() { return AccessTools.TypeByName("MoreMegaStructure.StarAssembly") != null; }
        [HarmonyTargetMethod()]
        static MethodBase Target() { return AccessTools.Method(AccessTools.TypeByName("MoreMegaStructure.StarAssembly"), "InternalUpdate"); }

        [HarmonyTranspiler()]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(source);
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.opcode != OpCodes.Ldc_I4) continue;
                int value = (int)instruction.operand;
                if (value == 99999 || value == 10000) instruction.operand = Limits.Scale(value, Plugin.Options.AssemblyStorage.Value, int.MaxValue / 4);
            }
            return code;
        }
    }

    /// <summary>
    /// Holds a PrefabDesc's values from before scaling, together with its group. ApplyShape scales
    /// from these originals, and the group later decides the storage multiplier for the UI and
    /// research extras.
    /// </summary>
    sealed class Shape
    {
        internal int Drones, Ships, Storage;
        internal long Energy, Charge;
        internal StationSettings Settings;
        internal Shape(PrefabDesc desc, StationSettings settings)
        {
            Drones = desc.stationMaxDroneCount;
            Ships = desc.stationMaxShipCount;
            Storage = desc.stationMaxItemCount;
            Energy = desc.stationMaxEnergyAcc;
            Charge = desc.workEnergyPerTick;
            Settings = settings;
        }
    }

    static class Stations
    {
        /// <summary>
        /// Keyed by PrefabDesc reference. Entries are never removed, so each prototype is scaled at
        /// most once while the process runs.
        /// </summary>
        internal static readonly Dictionary<PrefabDesc, Shape> Shapes = new Dictionary<PrefabDesc, Shape>();
        internal static bool IsExchange(string name)
        {
            // The two Latin phrases are matched without regard to case. The two other fragments
            // are matched with plain Contains.
            return !string.IsNullOrEmpty(name) && (name.IndexOf("Exchange", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Interstellar Assembly", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("交换") || name.Contains("星际组装"));
        }

        internal static void Prepare()
        {
            if (LDB.items == null || LDB.items.dataArray == null) return;
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item == null) continue;
                PrefabDesc desc = item.prefabDesc;
                // Collect stations, non-station items and already-recorded prefabs are skipped.
                if (desc == null || !desc.isStation || desc.isCollectStation || Shapes.ContainsKey(desc)) continue;
                // A name match takes precedence over the stellar flag, so an exchange station uses
                // its own group even when it is stellar.
                StationSettings settings = IsExchange(item.Name) ? Plugin.Options.Exchange : desc.isStellarStation ? Plugin.Options.ILS : Plugin.Options.PLS;
                ApplyShape(desc, settings);
            }
        }

        /// <summary>
        /// Records the originals before overwriting, so a second call cannot compound the
        /// multipliers. Drones are capped at 1000 and ships at 64, and ships are changed only on
        /// stellar prefabs.
        /// </summary>
        internal static void ApplyShape(PrefabDesc desc, StationSettings group)
        {
            if (Shapes.ContainsKey(desc)) return;
            Shape shape = new Shape(desc, group);
            Shapes.Add(desc, shape);
            desc.stationMaxDroneCount = Limits.Scale(shape.Drones, group.Drones.Value, 1000);
            if (desc.isStellarStation) desc.stationMaxShipCount = Limits.Scale(shape.Ships, group.Vessels.Value, 64);
            desc.stationMaxItemCount = Limits.Scale(shape.Storage, group.Storage.Value, int.MaxValue / 4);
            desc.stationMaxEnergyAcc = Limits.ScaleEnergy(shape.Energy, group.Energy.Value);
            desc.workEnergyPerTick = Limits.ScaleEnergy(shape.Charge, group.Charge.Value);
        }

        internal static PrefabDesc Description(PlanetFactory factory, StationComponent station)
        {
            // Returns null when the entity id is outside the pool.
            if (factory == null || station == null || factory.entityPool == null || station.entityId <= 0 || station.entityId >= factory.entityPool.Length) return null;
            EntityData entity = factory.entityPool[station.entityId];
            // A slot whose id does not match the station's entityId is not treated as this
            // station's entity.
            if (entity.id != station.entityId) return null;
            ItemProto entityItem = LDB.items == null ? null : LDB.items.Select(entity.protoId);
            // The item prototype is tried first. If it is missing, the model-index table is used,
            // which returns null when the index is out of range.
            if (entityItem != null && entityItem.prefabDesc != null) return entityItem.prefabDesc;
            PrefabDesc[] models = PlanetFactory.PrefabDescByModelIndex;
            return models == null || entity.modelIndex < 0 || entity.modelIndex >= models.Length ? null : models[entity.modelIndex];
        }

        /// <summary>
        /// The total is the prefab's scaled item maximum plus the research extra, which is remote
        /// for stellar stations and local otherwise. The addition is done in long and capped at
        /// int.MaxValue / 4. For example, 5000 plus an extra of 1000 at multiplier 2 gives 7000.
        /// Without a Shape, the extra is added unscaled and never below 0.
        /// </summary>
        internal static int StorageMaximum(PrefabDesc desc, StationComponent station, GameHistoryData history)
        {
            if (desc == null) return 0;
            int extra = history == null ? 0 : station.isStellar ? history.remoteStationExtraStorage : history.localStationExtraStorage;
            Shape shape;
            int scaled = Shapes.TryGetValue(desc, out shape) ? Limits.Scale(extra, shape.Settings.Storage.Value, int.MaxValue / 4) : Math.Max(0, extra);
            return (int)Math.Min(int.MaxValue / 4, (long)desc.stationMaxItemCount + scaled);
        }

        internal static void Grow<T>(ref T[] array, int count)
        {
            // Creates an array of exactly count elements when none exists. It grows a shorter
            // array while keeping its contents, and never shrinks one.
            if (array == null) array = new T[count];
            else if (array.Length < count) Array.Resize(ref array, count);
        }

        internal static void Apply(PlanetFactory factory, StationComponent station, GameHistoryData history)
        {
            if (station == null || station.id <= 0 || station.isCollector || station.isVeinCollector) return;
            PrefabDesc desc = Description(factory, station);
            if (desc == null) return;
            // The arrays are sized to the larger of the prefab limit and the drones the station
            // already owns, so a station holding more than the new limit keeps a slot for each
            // drone.
            Grow(ref station.workDroneDatas, Math.Max(desc.stationMaxDroneCount, station.idleDroneCount + station.workDroneCount));
            Grow(ref station.workDroneOrders, station.workDroneDatas.Length);
            if (station.isStellar)
            {
                // Ship arrays follow the same rule but never exceed 64 slots.
                int capacity = Math.Min(64, Math.Max(desc.stationMaxShipCount, station.idleShipCount + station.workShipCount));
                Grow(ref station.workShipDatas, capacity);
                Grow(ref station.workShipOrders, capacity);
                Grow(ref station.shipRenderers, capacity);
                Grow(ref station.shipUIRenderers, capacity);
                // The old length is captured before growing, so that only the new disk slots are
                // filled below.
                int old = station.shipDiskPos == null ? 0 : station.shipDiskPos.Length;
                Grow(ref station.shipDiskPos, capacity);
                Grow(ref station.shipDiskRot, capacity);
                for (int i = old; i < capacity; i++)
                {
                    // New slots copy existing positions cyclically. With 10 old slots grown to 20,
                    // slot 15 copies slot 5. With no old slots, they start at zero and identity.
                    station.shipDiskPos[i] = old > 0 ? station.shipDiskPos[i % old] : Vector3.zero;
                    station.shipDiskRot[i] = old > 0 ? station.shipDiskRot[i % old] : Quaternion.identity;
                }
            }
            // energyMax never drops below the energy already stored.
            station.energyMax = Math.Max(station.energy, desc.stationMaxEnergyAcc);
        }

        internal static int UIExtra(int original, StationComponent station, PlanetFactory factory)
        {
            if (station == null || station.isCollector || station.isVeinCollector) return original;
            PrefabDesc desc = Description(factory, station);
            Shape shape;
            if (desc == null || !Shapes.TryGetValue(desc, out shape)) return original;
            // The research addition is scaled by the group's storage multiplier and then capped,
            // so that the prefab maximum plus the result stays within int.MaxValue / 4. An
            // addition of 2000 at multiplier 3 shows as 6000. Stations without a Shape keep the
            // native value.
            return Math.Min(Math.Max(0, int.MaxValue / 4 - desc.stationMaxItemCount), Math.Max(0, Limits.Scale(original, shape.Settings.Storage.Value, int.MaxValue / 4)));
        }
    }
}
