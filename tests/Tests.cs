/*
 * Checks the plug-in against the World from the example. JobTests load it through Host and read
 * its effects on the settings file, prefabs, stations, carriers, vessel dispatch and warpers.
 * RuleTests call its helper rules in Limits, Scheduling and Warpers directly with edge inputs. All
 * tests share static state in GameMain, World and Plugin.Options, so each one starts from
 * Host.Begin or World.Build rather than from what an earlier test left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using IniParser;
using IniParser.Model;
using MoreMegaStructure;
using QuavaVex.LogisticsCapacities;
using Xunit;

public class JobTests
{
    [Fact]
    public void Awake_binds_clamped_settings_drops_obsolete_keys_and_saves()
    {
        Host.Begin();
        IniData file = new FileIniDataParser().ReadFile(Host.SettingsPath);
        // 26 keys must remain in the saved file, with the legacy import keys and the PLS
        // ShipMultiplier gone.
        Assert.Equal(26, file.Sections.Sum(section => section.Keys.Count));
        Assert.False(file["General"].ContainsKey("ImportExistingSettings"));
        Assert.False(file["Internal"].ContainsKey("ImportedLegacySettings"));
        Assert.False(file["Planetary Logistics Station"].ContainsKey("ShipMultiplier"));
        Assert.Equal(2, Plugin.Options.DroneCarry.Value);
        Assert.Equal(6.4, Plugin.Options.ILS.Vessels.Value);
        Assert.Equal("6.4", file["Interstellar Logistics Station"]["ShipMultiplier"]);
        Assert.Contains("ready. Settings are in " + Path.GetFullPath(Host.SettingsPath), Host.AwakeLog);
    }

    [Fact]
    public void OnDestroy_removes_the_patches_and_detaches_warpers()
    {
        Host.Begin();
        Plugin.Options.WarperDistribution.Value = true;
        // The finally block sends Awake again, so later tests still find the plug-in loaded and
        // patched.
        World.Send(Host.Plugin, "OnDestroy");
        try
        {
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("QuavaVex.LogisticsCapacities"));
            // With distribution on, 120 frames would otherwise move warpers into the ILS reserve,
            // as the warper test shows.
            Host.Frames(120);
            Assert.Equal(0, World.Export.warperCount);
        }
        finally { World.Send(Host.Plugin, "Awake"); }
    }

    [Fact]
    public void Prefabs_are_scaled_by_group_once()
    {
        Host.Begin();
        VFPreload.InvokeOnLoadWorkEnded();
        PrefabDesc pls = World.PLS.prefabDesc, ils = World.ILS.prefabDesc, exchange = World.Exchange.prefabDesc, collector = World.Collector.prefabDesc;
        // PLS drones, storage and energy double (50 to 100, 5000 to 10000, 60000000 to 120000000)
        // while charging triples (1000000 to 3000000).
        Assert.Equal(new long[] { 100, 0, 10000, 120000000, 3000000 }, new[] { pls.stationMaxDroneCount, pls.stationMaxShipCount, pls.stationMaxItemCount, pls.stationMaxEnergyAcc, pls.workEnergyPerTick });
        // ILS drones go from 100 to 1000, vessels from 10 to 64 and storage from 10000 to 30000.
        Assert.Equal(new[] { 1000, 64, 30000 }, new[] { ils.stationMaxDroneCount, ils.stationMaxShipCount, ils.stationMaxItemCount });
        // The Exchange Station gains only drones (50 to 150), and the collector keeps every limit.
        Assert.Equal(new[] { 150, 5, 20000 }, new[] { exchange.stationMaxDroneCount, exchange.stationMaxShipCount, exchange.stationMaxItemCount });
        Assert.Equal(new[] { 0, 1, 5000 }, new[] { collector.stationMaxDroneCount, collector.stationMaxShipCount, collector.stationMaxItemCount });
        Assert.True(Stations.IsExchange("Interstellar Assembly") && Stations.IsExchange("星际组装站") && !Stations.IsExchange(null));
    }

    [Fact]
    public void Loaded_stations_grow_and_keep_items_carriers_and_energy()
    {
        string log = Host.Logged(Host.Begin);
        StationComponent ils = World.Export;
        Assert.Contains("Updated limits for 6 stations", log);
        Assert.Equal(new[] { 1000, 1000, 64, 64, 64, 64, 64 }, new[] { ils.workDroneDatas.Length, ils.workDroneOrders.Length, ils.workShipDatas.Length,
            ils.workShipOrders.Length, ils.shipRenderers.Length, ils.shipUIRenderers.Length, ils.shipDiskRot.Length });
        // Slot 13 did not exist on the 10-slot loaded disk, whose x equalled the index. The test
        // expects x 3, the same as slot 3.
        Assert.Equal(3, ils.shipDiskPos[13].x);
        // Energy, idle vessels and stored items keep their loaded values, while energyMax goes
        // from World's 50000000 back to the prefab's 12000000000.
        Assert.Equal(new long[] { 12000000000, 50000000, 10, 5000 }, new[] { ils.energyMax, ils.energy, ils.idleShipCount, ils.storage[0].count });
    }

    [Fact]
    public void A_new_station_is_sized_with_scaled_research_storage()
    {
        Host.Begin();
        StationComponent ils = World.Away.transport.NewStationComponent(World.Entity(World.Away, World.ILS), World.ILS.prefabDesc);
        StationComponent pls = World.Home.transport.NewStationComponent(World.Entity(World.Home, World.PLS), World.PLS.prefabDesc);
        // Each slot limit is prefab storage plus scaled research: ILS 30000 + 2000 × 3 = 36000,
        // PLS 10000 + 1000 × 2 = 12000.
        Assert.Equal(new[] { 1000, 64, 36000, 12000 }, new[] { ils.workDroneDatas.Length, ils.shipDiskPos.Length, ils.storage[0].max, pls.storage[0].max });
        Assert.Equal(1, ils.shipDiskRot[63].w);
    }

    [Fact]
    public void A_slot_limit_reaches_the_prefab_maximum_plus_scaled_research()
    {
        Host.Begin();
        World.Home.transport.SetStationStorage(World.Source.id, 1, 1004, int.MaxValue, ELogisticStorage.Supply, ELogisticStorage.None);
        World.Home.transport.SetStationStorage(World.Source.id, 2, 1005, 700, ELogisticStorage.Supply, ELogisticStorage.None);
        // int.MaxValue is cut to 10000 + 1000 × 2 = 12000, while a request of 700, below the cap,
        // is kept.
        Assert.Equal(12000, World.Source.storage[1].max);
        Assert.Equal(700, World.Source.storage[2].max);
    }

    [Fact]
    public void Storage_research_reapplies_stations_and_other_research_does_not()
    {
        Host.Begin();
        World.Source.energyMax = 0;
        // Function 3 changes no storage extra and must leave the zeroed energyMax alone. Function
        // 2, although it is remote research, restores the PLS to 120000000.
        GameMain.data.history.UnlockTechFunction(3, 1, 1);
        Assert.Equal(0, World.Source.energyMax);
        GameMain.data.history.UnlockTechFunction(2, 500, 1);
        Assert.Equal(120000000, World.Source.energyMax);
    }

    [Fact]
    public void Storage_windows_show_research_scaled_by_group_and_clamped()
    {
        Host.Begin();
        Assert.Equal(2000, new UIStationStorage { station = World.Source }.GetAdditionStorage());
        // PLS shows 1000 × 2 = 2000 and ILS 2000 × 3 = 6000, while the Exchanger and the collector
        // (Away's station 3) show the remote 2000 unscaled.
        Assert.Equal(6000, new UIControlPanelStationStorage { station = World.Import, factory = World.Away }.GetAdditionStorage());
        Assert.Equal(2000, new UIControlPanelStationStorage { station = World.Exchanger, factory = World.Away }.GetAdditionStorage());
        Assert.Equal(2000, new UIControlPanelStationStorage { station = World.Away.transport.stationPool[3], factory = World.Away }.GetAdditionStorage());
        // The result plus the PLS prefab storage of 10000 comes to exactly int.MaxValue / 4.
        Assert.Equal(int.MaxValue / 4 - 10000, Stations.UIExtra(int.MaxValue / 4, World.Source, World.Home));
    }

    [Fact]
    public void Drones_vessels_and_couriers_carry_their_multiplied_capacity()
    {
        Host.Begin();
        Host.Frames(1);
        // Tick 1 is neither a drone nor a vessel tick, so only the courier moves: 40 of the 100
        // waiting items.
        Assert.Equal(40, World.Home.transport.dispenserPool[1].deliveredCount);
        Host.Frames(9);
        // Tick 10 is the tier 1 vessel tick, and the vessel trip brings 600 of item 1002 to
        // Import.
        Assert.Equal(600, World.Import.storage[0].count);
        Host.Frames(10);
        // Tick 20 is the drone tick under the default interval of 20, and a drone carries 50.
        Assert.Equal(50, World.Sink.storage[0].count);
        UITechTree tree = new UITechTree();
        UIPlayerDeliveryPanel panel = new UIPlayerDeliveryPanel();
        tree.RefreshDataValueText();
        panel._OnUpdate();
        World.Home.transport.RefreshStationTraffic();
        GameMain.data.galacticTransport.RefreshTraffic();
        Assert.Equal(new[] { 50, 600 }, new[] { World.Home.transport.droneCarriesShown, GameMain.data.galacticTransport.shipCarriesShown });
        Assert.Equal(new[] { "600", "50", "40" }, new[] { tree.dataValueText, World.PLS.GetPropValue(0), panel.carriesText });
        Assert.Equal(new[] { 600, 600 }, new[] { BuildToolOpt.GalacticTransport_Patch.RefreshTraffic_Prefix(), BuildToolOpt.GalacticTransport_Patch.Guard_Postfix() });
    }

    [Fact]
    public void Drones_dispatch_every_DroneTaskInterval()
    {
        Host.Begin();
        Plugin.Options.DroneInterval.Value = 7;
        // With an interval of 7, ticks 1 to 6 move nothing and tick 7 makes the first trip.
        Host.Frames(6);
        Assert.Equal(0, World.Sink.storage[0].count);
        Host.Frames(1);
        Assert.Equal(50, World.Sink.storage[0].count);
        Assert.Equal(7, World.Source.droneTaskInterval);
    }

    [Fact]
    public void Native_vessel_tiers_fire_every_1_3_and_6_ShipTaskIntervals()
    {
        Host.Begin();
        Plugin.Options.ShipInterval.Value = 7;
        // Tier 1 fires every 7 ticks, tiers 2 and 3 every 21, and tiers 0 and 5 every 42.
        Assert.Equal(new[] { true, true, false, true, false, true, false },
            new[] { (7L, 1), (14L, 1), (14L, 2), (21L, 3), (21L, 0), (42L, 0), (21L, 5) }.Select(fire => StationComponent.DetermineFramingDispatchTime(fire.Item1, fire.Item2)));
    }

    [Fact]
    public void A_visit_releases_up_to_ShipReleasePerTick_vessels()
    {
        Host.Begin();
        Plugin.Options.ShipsPerVisit.Value = 3;
        Host.Frames(10);
        // The tick 10 visit releases 3 vessels: idle goes from 10 to 7, and 3 × 600 = 1800 items
        // arrive.
        Assert.Equal(7, World.Export.idleShipCount);
        Assert.Equal(1800, World.Import.storage[0].count);
    }

    [Fact]
    public void Amortized_scheduling_strides_visits_and_factor_1_keeps_the_native_loop()
    {
        Host.Begin();
        Plugin.Options.Optimize.Value = true;
        Plugin.Options.Factor.Value = 3;
        // With factor 3, tier 1 visits come every 10 × 3 = 30 ticks, so the first vessel leaves at
        // tick 30. Factor 1 restores the 10-tick cadence, so tick 40 launches another.
        Host.Frames(29);
        Assert.Equal(10, World.Export.idleShipCount);
        Host.Frames(1);
        Assert.Equal(9, World.Export.idleShipCount);
        Plugin.Options.Factor.Value = 1;
        Host.Frames(10);
        Assert.Equal(8, World.Export.idleShipCount);
    }

    [Fact]
    public void Assembly_buffer_limits_follow_InternalsMultiplier()
    {
        Host.Begin();
        StarAssembly assembly = new StarAssembly();
        assembly.InternalUpdate(1000000, 1000000);
        Assert.Equal(new[] { 199998, 20000 }, new[] { assembly.productStorage, assembly.componentStorage });
    }

    [Fact]
    public void Warpers_move_into_ILS_reserves_planet_by_planet_until_game_end()
    {
        Host.Begin();
        Plugin.Options.WarperDistribution.Value = true;
        World.Exchanger.storage[1] = new StationStore { itemId = 1210, count = 100 };
        Host.Frames(1);
        // On tick 1 only Away is served, and Import's reserve gets 50. Home's Export is served by
        // tick 120.
        Assert.Equal((50, 0), (World.Import.warperCount, World.Export.warperCount));
        Host.Frames(119);
        // 50 of Sink's 100 warpers move, taking 50 of 130 points (130 / 100 = 1 per warper in
        // integers) and leaving 80.
        Assert.Equal(new[] { 50, 50, 80 }, new[] { World.Export.warperCount, World.Sink.storage[1].count, World.Sink.storage[1].inc });
        GameMain.End();
        World.Export.warperCount = 0;
        Host.Frames(120);
        Assert.Equal(0, World.Export.warperCount);
    }
}

public class RuleTests
{
    [Fact]
    public void Scale_and_ScaleEnergy_keep_odd_values_and_respect_ceilings()
    {
        // Zero and negative values are kept as they are. NaN, infinite and below-1 factors leave
        // 50 unchanged, and 50 × 2.5 = 125. 50 × 100 stops at the ceiling 1000, and 2000, already
        // above the ceiling, is not lowered.
        Assert.Equal(new[] { 0, -5, 50, 50, 50, 125, 1000, 1000 }, new[] { Limits.Scale(0, 2, 100), Limits.Scale(-5, 2, 100), Limits.Scale(50, double.NaN, 1000),
            Limits.Scale(50, 0.5, 1000), Limits.Scale(50, double.PositiveInfinity, 1000), Limits.Scale(50, 2.5, 1000), Limits.Scale(50, 100, 1000), Limits.Scale(2000, 2, 1000) });
        Assert.Equal(new[] { 0, 100, 250, long.MaxValue / 10 }, new[] { Limits.ScaleEnergy(0, 2), Limits.ScaleEnergy(100, double.NaN), Limits.ScaleEnergy(100, 2.5), Limits.ScaleEnergy(long.MaxValue / 2, 1000) });
    }

    [Fact]
    public void Tiers_periods_and_first_slots()
    {
        // Eligible(tier, routePriority) matches GalacticTransport.GameTick: tier 0 serves priority
        // 1, tier 5 serves priority 2, and tiers 1 to 4 serve priorities 2 to 4.
        Assert.Equal(new[] { true, false, true, false, true, true, false, false },
            new[] { (0, 1), (0, 2), (5, 2), (5, 3), (1, 4), (4, 3), (3, 1), (6, 1) }.Select(tier => Limits.Eligible(tier.Item1, tier.Item2)));
        // Period is interval × factor × the tier's native multiple (1 for tier 1, 3 for tiers 2
        // and 3, 6 for tiers 0 and 4), so tier 4 gives 10 × 3 × 6 = 180.
        Assert.Equal(new[] { 30, 90, 90, 180, 60, 6 }, new[] { Limits.Period(1, 10, 3), Limits.Period(2, 10, 3), Limits.Period(3, 10, 3), Limits.Period(4, 10, 3), Limits.Period(0, 10, 1), Limits.Period(6, 0, -2) });
        // First is the value modulo the period, made non-negative, plus 1: 95 gives 5 + 1 = 6, -1
        // gives 29 + 1 = 30, and 0 gives 1.
        Assert.Equal(new[] { 6, 30, 1 }, new[] { Limits.First(95, 30), Limits.First(-1, 30), Limits.First(0, 30) });
    }

    [Fact]
    public void Scheduling_transpiler_needs_exactly_three_dispatch_calls()
    {
        CodeInstruction Call() => new CodeInstruction(OpCodes.Callvirt, AccessTools.Method(typeof(StationComponent), "DetermineDispatch"));
        // GalacticTransport.GameTick holds exactly three DetermineDispatch calls. Two calls must
        // throw, and with three every call is redirected to Scheduling.Dispatch.
        Assert.Throws<InvalidOperationException>(() => Scheduling.Transpiler(new[] { Call(), Call() }));
        Assert.All(Scheduling.Transpiler(new[] { Call(), Call(), Call() }), call => Assert.Equal(AccessTools.Method(typeof(Scheduling), "Dispatch"), call.operand));
    }

    static int dispatches;
    static void CountDispatch() { dispatches++; }

    [Fact]
    public void Dispatch_stops_at_the_first_pass_that_launches_nothing()
    {
        Host.Begin();
        Plugin.Options.ShipsPerVisit.Value = 5;
        World.Export.idleShipCount = 2;
        Harmony counter = new Harmony("tests.counter");
        counter.Patch(AccessTools.Method(typeof(StationComponent), "DetermineDispatch"), new HarmonyMethod(typeof(RuleTests), nameof(CountDispatch)));
        // With 2 idle vessels, two calls launch one vessel each, and the third launches nothing,
        // which ends the visit: 3 calls in all.
        try { Scheduling.Dispatch(World.Export, 1, 1, 600, 1, GameMain.data.galacticTransport.stationPool, null, null, null, null); }
        finally { counter.UnpatchSelf(); }
        Assert.Equal((0, 3), (World.Export.idleShipCount, dispatches));
    }

    [Fact]
    public void Warper_removal_splits_proliferator_points_and_refuses_other_slots()
    {
        StationStore slot = new StationStore { itemId = 1210, count = 10, inc = 23 };
        // Removing 4 of 10 warpers takes 4 × (23 / 10) = 8 points in integer division, leaving 15.
        // Asking for 10 of the remaining 6 takes all 6 and every point.
        Assert.Equal(4, Warpers.Remove(ref slot, 4));
        Assert.Equal((6, 15), (slot.count, slot.inc));
        Assert.Equal(6, Warpers.Remove(ref slot, 10));
        Assert.Equal((0, 0), (slot.count, slot.inc));
        StationStore other = new StationStore { itemId = 1209, count = 10 }, negative = new StationStore { itemId = 1210, count = 10, inc = -1 };
        // A slot holding another item, or one with negative points, gives up nothing.
        Assert.Equal(0, Warpers.Remove(ref other, 5) + Warpers.Remove(ref negative, 5));
    }

    [Fact]
    public void Warper_transfer_caps_the_target_keeps_higher_reserves_and_rotates_receivers()
    {
        World.Build();
        // A target of 80 moves 50 of Sink's 100 warpers into Export's reserve. A reserve already
        // at 70 is left alone.
        Assert.Equal(50, Warpers.Transfer(World.Home.transport, 80, 0));
        Assert.Equal((50, 50), (World.Export.warperCount, World.Sink.storage[1].count));
        World.Export.warperCount = 70;
        Assert.Equal(0, Warpers.Transfer(World.Home.transport, 80, 0));
        Assert.Equal((70, 50), (World.Export.warperCount, World.Sink.storage[1].count));
        World.Import.storage[1] = new StationStore { itemId = 1210, count = 50 };
        // Rotation 0 lets Import receive Import's own 50 warpers. After a refill, rotation 1 makes
        // Exchanger the receiver.
        Warpers.Transfer(World.Away.transport, 50, 0);
        Assert.Equal((50, 0), (World.Import.warperCount, World.Exchanger.warperCount));
        World.Import.storage[1].count = 50;
        Warpers.Transfer(World.Away.transport, 50, 1);
        Assert.Equal((50, 50), (World.Import.warperCount, World.Exchanger.warperCount));
    }
}
