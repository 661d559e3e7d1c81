// The start: a small console host doing the loader's and the game's part. It builds a small world as a loaded
// save holds it, loads the plug-in as BepInEx and Unity do, plays frames and prints what the plug-in changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MoreMegaStructure;
using QuavaVex.LogisticsCapacities;
using UnityEngine;

/// <summary>
/// Builds and holds the shared test world: four station prototypes registered in LDB, two planet
/// factories and the stations on them. Its fields are static, so the example and the tests use one
/// world. Each Build call replaces the game data but keeps these prototypes, along with any changes
/// made to their prefabs.
/// </summary>
public static class World
{
    /// <summary>
    /// Item arguments in order: id, name, stellar, collector, drones, vessels, storage, energy
    /// store, charging per tick. The PLS is the only non-stellar station, and the collector is the
    /// only one with no drones.
    /// </summary>
    public static readonly ItemProto PLS = Item(1, "Planetary Logistics Station", false, false, 50, 0, 5000, 60000000, 1000000);
    public static readonly ItemProto ILS = Item(2, "Interstellar Logistics Station", true, false, 100, 10, 10000, 12000000000, 5000000);
    public static readonly ItemProto Exchange = Item(3, "Exchange Station", true, false, 50, 5, 20000, 12000000000, 5000000);
    public static readonly ItemProto Collector = Item(4, "Orbital Collector", true, true, 0, 1, 5000, 0, 0);
    public static PlanetFactory Home, Away;
    /// <summary>
    /// Home gets Export (station id 1), Source (2) and Sink (3). Away gets Import (1), Exchanger
    /// (2) and an unnamed collector (3), reachable only as Away.transport.stationPool[3].
    /// </summary>
    public static StationComponent Source, Sink, Export, Import, Exchanger;

    static ItemProto Item(int id, string name, bool stellar, bool collector, int drones, int ships, int storage, long energy, long charge)
    {
        ItemProto item = new ItemProto { ID = id, Name = name, prefabDesc = new PrefabDesc { isStation = true, isStellarStation = stellar, isCollectStation = collector,
            stationMaxDroneCount = drones, stationMaxShipCount = ships, stationMaxItemCount = storage, stationMaxEnergyAcc = energy, workEnergyPerTick = charge } };
        // Appends the prototype to LDB.items so that SetStationStorage can find its prefab limits
        // through the entity's protoId.
        LDB.items.dataArray = [.. LDB.items.dataArray, item];
        return item;
    }

    /// <summary>Two planets with stations at their native sizes, holding items, carriers, energy and warpers.</summary>
    public static void Build()
    {
        // Resets the tick and replaces GameData, so stations, pools and research extras start
        // fresh. GameMain.logic is left as it is, so handlers on onFactoryFrameEnd survive a
        // rebuild.
        GameMain.gameTick = 0;
        GameMain.data = new GameData();
        // Research extras are 1000 for local and 2000 for remote stations. NewStationComponent and
        // SetStationStorage add them to each slot's prefab storage limit.
        GameMain.data.history.localStationExtraStorage = 1000;
        GameMain.data.history.remoteStationExtraStorage = 2000;
        Home = new PlanetFactory(GameMain.data, 1);
        Away = new PlanetFactory(GameMain.data, 2);
        GameMain.localPlanet = new PlanetData { factory = Home };
        // All stations here except Source and Sink are stellar, so Export, Import, Exchanger and
        // the collector take galactic ids 1 to 4 in this order.
        Export = Station(Home, ILS, 100, 10);
        Source = Station(Home, PLS, 50, 0);
        Sink = Station(Home, PLS, 50, 0);
        Import = Station(Away, ILS, 100, 10);
        Exchanger = Station(Away, Exchange, 50, 5);
        Station(Away, Collector, 0, 1);
        // Source supplies item 1001 locally and Sink demands it, so drones move it. Export
        // supplies item 1002 remotely to Import on the other planet, so vessels move that.
        Slot(Source, 0, 1001, 1000, ELogisticStorage.Supply, ELogisticStorage.None);
        Slot(Sink, 0, 1001, 0, ELogisticStorage.Demand, ELogisticStorage.None);
        // Sink's slot 1 holds item 1210, which Warpers() reports as cargo warpers: 100 items with
        // 130 proliferator points.
        Slot(Sink, 1, 1210, 100, ELogisticStorage.None, ELogisticStorage.None);
        Sink.storage[1].inc = 130;
        Slot(Export, 0, 1002, 5000, ELogisticStorage.None, ELogisticStorage.Supply);
        Slot(Import, 0, 1002, 0, ELogisticStorage.None, ELogisticStorage.Demand);
        Slot(Exchanger, 0, 1003, 700, ELogisticStorage.None, ELogisticStorage.None);
        // Adds a dispenser at index 1 (the cursor starts at 1) with 100 items waiting. Each frame
        // a courier moves at most the researched courier carries.
        Home.transport.dispenserPool[Home.transport.dispenserCursor++] = new DispenserComponent { holdupItemCount = 100 };
    }

    /// <summary>Calls one of the plug-in's messages (Awake, OnDestroy) as the engine does.</summary>
    public static void Send(Plugin plugin, string message)
    {
        // Looks the message up as a non-public instance method of Plugin. A name that matches none
        // gives null, and the Invoke call then throws.
        typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    public static int Entity(PlanetFactory factory, ItemProto item)
    {
        // The entity id is the station cursor, so it matches the id the next NewStationComponent
        // call on this factory hands out. Calling this twice before building a station overwrites
        // the same entity slot.
        int id = factory.transport.stationCursor;
        factory.entityPool[id] = new EntityData { id = id, protoId = item.ID };
        return id;
    }

    static StationComponent Station(PlanetFactory factory, ItemProto item, int drones, int ships)
    {
        // NewStationComponent takes energyMax from the prefab and slot limits from prefab plus
        // research. The lines after set the carriers, a full 50000000 energy and worker arrays
        // sized to the native counts, as a saved station holds them.
        StationComponent station = factory.transport.NewStationComponent(Entity(factory, item), item.prefabDesc);
        station.idleDroneCount = drones;
        station.idleShipCount = ships;
        station.energy = station.energyMax = 50000000;
        station.workDroneDatas = new DroneData[drones];
        station.workDroneOrders = new LocalLogisticOrder[drones];
        // Non-stellar stations keep their vessel arrays null, which Shape reports as 0 work
        // vessels.
        if (!station.isStellar) return station;
        station.workShipDatas = new ShipData[ships];
        station.workShipOrders = new RemoteLogisticOrder[ships];
        station.shipRenderers = new ShipRenderingData[ships];
        station.shipUIRenderers = new ShipUIRenderingData[ships];
        station.shipDiskPos = new Vector3[ships];
        station.shipDiskRot = new Quaternion[ships];
        // Disk position x equals the slot index, so a print can show where the position of a slot
        // added later came from.
        for (int i = 0; i < ships; i++) station.shipDiskPos[i] = new Vector3(i, 0, 0);
        return station;
    }

    static void Slot(StationComponent station, int index, int itemId, int count, ELogisticStorage local, ELogisticStorage remote)
    {
        // Station ids restart at 1 on each planet, so the transport is chosen by planetId rather
        // than by id.
        PlanetTransport transport = station.planetId == 1 ? Home.transport : Away.transport;
        // Asking for int.MaxValue makes the limit the prefab storage plus the research extra, for
        // example 5000 + 1000 = 6000 for a PLS slot. The count set on the next line is not checked
        // against that limit.
        transport.SetStationStorage(station.id, index, itemId, int.MaxValue, local, remote);
        station.storage[index].count = count;
    }
}

public static class Program
{
    /// <summary>
    /// These settings are written only when no settings file exists, so a player's own edits are
    /// never overwritten.
    /// </summary>
    const string Edits = "[General]\nDroneCarryMultiplier = 2\nShipCarryMultiplier = 2\nCourierCarryMultiplier = 2\nDroneTaskInterval = 15\n"
        + "[Scheduling]\nEnabled = true\nAmortizeFactor = 3\n[Warper Distribution]\nEnabled = true\nCheckInterval = 60\n"
        + "[Planetary Logistics Station]\nDroneMultiplier = 2\nStorageMultiplier = 2\nEnergyMultiplier = 2\n"
        + "[Interstellar Logistics Station]\nShipReleasePerTick = 3\nDroneMultiplier = 2\nShipMultiplier = 2\nStorageMultiplier = 3\n"
        + "[Megastructures Exchange Station]\nShipMultiplier = 3\nInternalsMultiplier = 2\n";

    static string Limits(PrefabDesc d)
    {
        return "drones " + d.stationMaxDroneCount + ", vessels " + d.stationMaxShipCount + ", storage " + d.stationMaxItemCount + ", energy " + d.stationMaxEnergyAcc + ", charging " + d.workEnergyPerTick;
    }

    static string Shape(StationComponent s)
    {
        return "work drones " + s.workDroneDatas.Length + ", work vessels " + (s.workShipDatas == null ? 0 : s.workShipDatas.Length) + ", energyMax " + s.energyMax
            + ", energy " + s.energy + ", idle drones " + s.idleDroneCount + ", idle vessels " + s.idleShipCount + ", slot 0 holds " + s.storage[0].count;
    }

    public static void Main()
    {
        // This is the same path BaseUnityPlugin builds from the working directory and the
        // plug-in's GUID.
        string settings = Path.Combine("BepInEx", "config", "QuavaVex.LogisticsCapacities.cfg");
        if (!File.Exists(settings))
        {
            Console.WriteLine("No settings file yet: writing " + settings + " with a player's edits; edit it and start again to change what follows.");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, Edits);
        }
        // Prefabs are printed before Awake and again after loading ends, so each print shows what
        // that step changed.
        World.Build();
        ItemProto[] prefabs = { World.PLS, World.ILS, World.Exchange, World.Collector };
        foreach (ItemProto item in prefabs) Console.WriteLine("Prefab " + item.Name + " before: " + Limits(item.prefabDesc));

        Plugin plugin = new Plugin();
        World.Send(plugin, "Awake");
        VFPreload.InvokeOnLoadWorkEnded();
        foreach (ItemProto item in prefabs) Console.WriteLine("Prefab " + item.Name + " after loading: " + Limits(item.prefabDesc));
        Console.WriteLine("Loaded ILS before game begin: " + Shape(World.Export));
        // Loaded stations are printed before and after Begin. Slot 13 of the disk lies past the 10
        // vessel slots the loaded ILS had.
        GameMain.Begin();
        Console.WriteLine("Loaded ILS after game begin: " + Shape(World.Export) + ", disk slot 13 at x " + World.Export.shipDiskPos[13].x);
        Console.WriteLine("Loaded PLS after game begin: " + Shape(World.Source));

        // This station is built during play, after Begin, for comparison with the loaded ones.
        StationComponent built = World.Away.transport.NewStationComponent(World.Entity(World.Away, World.ILS), World.ILS.prefabDesc);
        Console.WriteLine("ILS built during play: " + Shape(built) + ", slot limit " + built.storage[0].max + " (prefab " + World.ILS.prefabDesc.stationMaxItemCount + " + research 2000 scaled)");
        // Asks for a far larger limit than any station allows, so the printed max is the cap
        // SetStationStorage applies.
        World.Home.transport.SetStationStorage(World.Source.id, 1, 1004, 999999999, ELogisticStorage.Supply, ELogisticStorage.None);
        Console.WriteLine("PLS slot limit asked 999999999, set to " + World.Source.storage[1].max);
        // energyMax is zeroed first, so the print after the unlock shows whether local storage
        // research (1000 + 2000 = 3000) restores the station's energy limit.
        World.Source.energyMax = 0;
        GameMain.data.history.UnlockTechFunction(1, 2000, 1);
        Console.WriteLine("Local storage tech unlocked (extra 3000): PLS energyMax back to " + World.Source.energyMax);
        Console.WriteLine("Extra storage shown: station window " + new UIStationStorage { station = World.Source }.GetAdditionStorage()
            + ", control panel " + new UIControlPanelStationStorage { station = World.Import, factory = World.Away }.GetAdditionStorage());

        List<long> droneTicks = new List<long>();
        int courier = 0;
        // Under DetermineFramingDispatchTime's own cadence these are 10, 30 and 60 ticks; a
        // different print means the cadence was changed.
        Console.WriteLine("Native vessel tiers (time % n == 0 via DetermineFramingDispatchTime): tier 1 every "
            + Every(1) + " ticks, tiers 2-3 every " + Every(2) + ", tiers 0, 4, 5 every " + Every(0));
        Console.WriteLine(Warpers());
        for (int frame = 0; frame < 180; frame++)
        {
            // Values are taken before the frame so that each change can be tied to the tick that
            // made it.
            int sink = World.Sink.storage[0].count, ships = World.Export.idleShipCount, delivered = World.Home.transport.dispenserPool[1].deliveredCount;
            GameMain.logic.LogicFrame();
            long tick = GameMain.gameTick;
            if (World.Sink.storage[0].count != sink) droneTicks.Add(tick);
            if (sink == 0 && World.Sink.storage[0].count > 0) Console.WriteLine("Drone trip carried " + World.Sink.storage[0].count + " items");
            // Keeps the first nonzero courier delivery, which is one trip. With 100 items waiting
            // and GameHistoryData's default of 10 courier carries, it would be 10.
            if (courier == 0) courier = World.Home.transport.dispenserPool[1].deliveredCount - delivered;
            if (World.Export.idleShipCount != ships)
                Console.WriteLine("Tick " + tick + ": ILS gid " + World.Export.gid + " launched " + (ships - World.Export.idleShipCount) + " vessels; importer now holds " + World.Import.storage[0].count);
            if (tick % 60 == 0) Console.WriteLine("Tick " + tick + ": " + Warpers());
        }
        Console.WriteLine("Drone trips at ticks " + string.Join(", ", droneTicks) + "; a courier trip carried " + courier);

        GameMain.data.galacticTransport.RefreshTraffic();
        World.Home.transport.RefreshStationTraffic();
        UITechTree tree = new UITechTree();
        tree.RefreshDataValueText();
        UIPlayerDeliveryPanel panel = new UIPlayerDeliveryPanel();
        panel._OnUpdate();
        Console.WriteLine("Carries shown: station traffic " + World.Home.transport.droneCarriesShown + ", galactic traffic " + GameMain.data.galacticTransport.shipCarriesShown
            + ", tech tree " + tree.dataValueText + ", item tip " + World.PLS.GetPropValue(0) + ", delivery panel " + panel.carriesText
            + ", BuildToolOpt " + BuildToolOpt.GalacticTransport_Patch.RefreshTraffic_Prefix() + "/" + BuildToolOpt.GalacticTransport_Patch.Guard_Postfix());
        StarAssembly assembly = new StarAssembly();
        assembly.InternalUpdate(1000000, 1000000);
        Console.WriteLine("Assembly buffers filled to their limits: " + assembly.productStorage + " and " + assembly.componentStorage);

        // After game end the warper reserve is emptied and the cargo slot refilled to 100, so the
        // next 60 frames show whether warpers still move.
        GameMain.End();
        World.Sink.storage[1].count = 100;
        World.Export.warperCount = 0;
        for (int frame = 0; frame < 60; frame++) GameMain.logic.LogicFrame();
        Console.WriteLine("After game end, 60 more frames: " + Warpers());
        World.Send(plugin, "OnDestroy");
        Console.WriteLine("Unloaded.");
    }

    static string Warpers()
    {
        return "ILS warper reserve " + World.Export.warperCount + ", cargo slot warpers " + World.Sink.storage[1].count + " with " + World.Sink.storage[1].inc + " proliferator points";
    }

    /// <summary>
    /// Finds the first two ticks from 1 to 1000 on which the tier fires and returns their
    /// difference. If fewer than two ticks fire, it returns 0.
    /// </summary>
    static int Every(int tier)
    {
        int first = 0;
        for (int t = 1; t <= 1000; t++)
            if (StationComponent.DetermineFramingDispatchTime(t, tier)) { if (first > 0) return t - first; first = t; }
        return 0;
    }
}
