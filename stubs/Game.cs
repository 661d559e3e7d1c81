// Stand-in for the game's own assembly (the game is not rebuilt): the types and members the plug-in touches,
// with plain bodies that let its effects be read back. GameLogic.LogicFrame runs one frame.
using System;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static long gameTick;
    public static GameLogic logic = new GameLogic();
    public static PlanetData localPlanet;

    /// <summary>Start and end of play.</summary>
    public static void Begin() { }
    public static void End() { }
}

public static class VFPreload
{
    /// <summary>End of loading: the prototypes are final.</summary>
    public static void InvokeOnLoadWorkEnded() { }
}

public class GameLogic
{
    public event Action onFactoryFrameEnd;

    /// <summary>One frame: the tick advances, every planet's and then the galaxy's logistics run, and the frame ends.</summary>
    public void LogicFrame()
    {
        long time = ++GameMain.gameTick;
        GameData data = GameMain.data;
        for (int i = 0; i < data.factoryCount; i++) data.factories[i].transport.GameTick(time);
        data.galacticTransport.GameTick(time);
        onFactoryFrameEnd?.Invoke();
    }
}

public class GameData
{
    public PlanetFactory[] factories = new PlanetFactory[8];
    public int factoryCount;
    public GameHistoryData history = new GameHistoryData();
    public GameStatData statistics = new GameStatData();
    public GalaxyData galaxy = new GalaxyData();
    public GalacticTransport galacticTransport;
    public GameData() { galacticTransport = new GalacticTransport { gameData = this }; }
}

public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
    public TrafficStatistics traffic = new TrafficStatistics();
}

public class ProductionStatistics { public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[8]; }
public class FactoryProductionStat { }
public class TrafficStatistics { }
public class GalaxyData { }
public class PlanetData { public PlanetFactory factory; }

public class GameHistoryData
{
    public int localStationExtraStorage, remoteStationExtraStorage;
    public int logisticDroneCarries = 25, logisticShipCarries = 200, logisticCourierCarries = 10;
    public float logisticShipSailSpeedModified = 400f, logisticShipWarpSpeedModified = 100000f;
    public bool logisticShipWarpDrive;

    /// <summary>Applies a researched tech function: 1 adds local, 2 remote station extra storage.</summary>
    public void UnlockTechFunction(int func, double value, int level)
    {
        if (func == 1) localStationExtraStorage += (int)value;
        else if (func == 2) remoteStationExtraStorage += (int)value;
    }
}

public class PrefabDesc
{
    public bool isStation, isStellarStation, isCollectStation;
    public int stationMaxDroneCount, stationMaxShipCount, stationMaxItemCount;
    public long stationMaxEnergyAcc, workEnergyPerTick;
}

public class ItemProto
{
    public int ID;
    public string Name;
    public PrefabDesc prefabDesc;
    /// <summary>
    /// Ignores the index and always gives the drone carries, unlike the game, where the index
    /// selects which item property is returned.
    /// </summary>
    public string GetPropValue(int index) { return Convert.ToString(GameMain.data.history.logisticDroneCarries); }
}

public class ItemProtoSet
{
    public ItemProto[] dataArray = new ItemProto[0];
    public ItemProto Select(int id) { return Array.Find(dataArray, item => item != null && item.ID == id); }
}

public static class LDB { public static ItemProtoSet items = new ItemProtoSet(); }

public struct EntityData { public int id, protoId, modelIndex; }

public class PlanetFactory
{
    public static PrefabDesc[] PrefabDescByModelIndex;
    public EntityData[] entityPool = new EntityData[64];
    public int planetId;
    public GameData gameData;
    public PlanetTransport transport;

    public PlanetFactory(GameData data, int planetId)
    {
        gameData = data;
        this.planetId = planetId;
        transport = new PlanetTransport { factory = this };
        data.factories[data.factoryCount++] = this;
    }
}

public enum ELogisticStorage { None, Supply, Demand }

public struct StationStore
{
    public int itemId, count, inc, max;
    public ELogisticStorage localLogic, remoteLogic;
}

public struct DroneData { }
public struct LocalLogisticOrder { }
public struct ShipData { }
public struct RemoteLogisticOrder { }
public struct ShipRenderingData { }
public struct ShipUIRenderingData { }

public class StationComponent
{
    public int id, gid, entityId, planetId, routePriority = 2, droneTaskInterval = 20;
    public bool isStellar, isCollector, isVeinCollector;
    public int idleDroneCount, workDroneCount, idleShipCount, workShipCount, warperCount;
    public long energy, energyMax;
    public StationStore[] storage;
    public DroneData[] workDroneDatas;
    public LocalLogisticOrder[] workDroneOrders;
    public ShipData[] workShipDatas;
    public RemoteLogisticOrder[] workShipOrders;
    public ShipRenderingData[] shipRenderers;
    public ShipUIRenderingData[] shipUIRenderers;
    public Vector3[] shipDiskPos;
    public Quaternion[] shipDiskRot;

    /// <summary>Every droneTaskInterval ticks an idle drone carries a supplied item to a station on this planet that demands it.</summary>
    public void InternalTickLocal(long time, int droneCarries, StationComponent[] stationPool)
    {
        if (time % droneTaskInterval == 0 && idleDroneCount > 0) Deliver(stationPool, droneCarries, false);
    }

    /// <summary>The game's own vessel cadence for a priority tier.</summary>
    public static bool DetermineFramingDispatchTime(long time, int priorityIndex)
    {
        return time % (priorityIndex == 1 ? 10 : priorityIndex == 2 || priorityIndex == 3 ? 30 : 60) == 0;
    }

    /// <summary>An idle vessel carries a supplied item to a station on another planet that demands it.</summary>
    public void DetermineDispatch(float shipSailSpeed, float shipWarpSpeed, int shipCarries, int priorityIndex, StationComponent[] gStationPool,
        FactoryProductionStat[] factoryStatPool, PlanetFactory[] factories, GalaxyData galaxy, TrafficStatistics traffic)
    {
        if (idleShipCount > 0 && Deliver(gStationPool, shipCarries, true)) { idleShipCount--; workShipCount++; }
    }

    /// <summary>Moves up to carries of the first supplied item into the first station of the pool that demands it.</summary>
    bool Deliver(StationComponent[] pool, int carries, bool remote)
    {
        for (int i = 0; i < storage.Length; i++)
        {
            if ((remote ? storage[i].remoteLogic : storage[i].localLogic) != ELogisticStorage.Supply || storage[i].count <= 0) continue;
            foreach (StationComponent other in pool)
            {
                if (other == null || other == this || other.id <= 0 || remote && other.planetId == planetId) continue;
                for (int j = 0; j < other.storage.Length; j++)
                {
                    ref StationStore wanted = ref other.storage[j];
                    if (wanted.itemId != storage[i].itemId || (remote ? wanted.remoteLogic : wanted.localLogic) != ELogisticStorage.Demand || wanted.count >= wanted.max) continue;
                    int amount = Math.Min(carries, Math.Min(storage[i].count, wanted.max - wanted.count));
                    storage[i].count -= amount;
                    wanted.count += amount;
                    return true;
                }
            }
        }
        return false;
    }
}

public class DispenserComponent
{
    public int holdupItemCount, deliveredCount;

    /// <summary>A courier carries up to the researched courier carries of the items waiting here.</summary>
    public void InternalTick(GameHistoryData history)
    {
        int carried = Math.Min(holdupItemCount, history.logisticCourierCarries);
        holdupItemCount -= carried;
        deliveredCount += carried;
    }
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[64];
    public int stationCursor = 1;
    public DispenserComponent[] dispenserPool = new DispenserComponent[8];
    public int dispenserCursor = 1;
    public int droneCarriesShown;

    /// <summary>A station built on this planet, with slot limits of the prefab maximum plus the research extra.</summary>
    public StationComponent NewStationComponent(int entityId, PrefabDesc desc)
    {
        GameData data = factory.gameData;
        StationComponent station = new StationComponent
        {
            id = stationCursor, entityId = entityId, planetId = factory.planetId, isStellar = desc.isStellarStation,
            isCollector = desc.isCollectStation, energyMax = desc.stationMaxEnergyAcc, storage = new StationStore[5]
        };
        int extra = station.isStellar ? data.history.remoteStationExtraStorage : data.history.localStationExtraStorage;
        for (int i = 0; i < station.storage.Length; i++) station.storage[i].max = desc.stationMaxItemCount + extra;
        stationPool[stationCursor++] = station;
        if (station.isStellar)
        {
            station.gid = data.galacticTransport.stationCursor;
            data.galacticTransport.stationPool[data.galacticTransport.stationCursor++] = station;
        }
        return station;
    }

    /// <summary>Sets a slot's item, logic and limit, the limit capped at the prefab maximum plus the research extra.</summary>
    public void SetStationStorage(int stationId, int storageIdx, int itemId, int itemCountMax, ELogisticStorage localLogic, ELogisticStorage remoteLogic)
    {
        StationComponent station = stationPool[stationId];
        GameHistoryData history = factory.gameData.history;
        PrefabDesc desc = LDB.items.Select(factory.entityPool[station.entityId].protoId).prefabDesc;
        int extra = station.isStellar ? history.remoteStationExtraStorage : history.localStationExtraStorage;
        ref StationStore slot = ref station.storage[storageIdx];
        slot.itemId = itemId;
        slot.max = Math.Min(itemCountMax, desc.stationMaxItemCount + extra);
        slot.localLogic = localLogic;
        slot.remoteLogic = remoteLogic;
    }

    public void GameTick(long time)
    {
        GameHistoryData history = factory.gameData.history;
        int droneCarries = history.logisticDroneCarries;
        for (int i = 1; i < stationCursor; i++) stationPool[i]?.InternalTickLocal(time, droneCarries, stationPool);
        for (int i = 1; i < dispenserCursor; i++) dispenserPool[i]?.InternalTick(history);
    }

    public void RefreshStationTraffic() { droneCarriesShown = factory.gameData.history.logisticDroneCarries; }
}

public class GalacticTransport
{
    public GameData gameData;
    public StationComponent[] stationPool = new StationComponent[64];
    public int stationCursor = 1;
    public int shipCarriesShown;

    /// <summary>The native vessel scheduler: each tier fires on its cadence and dispatches the stations whose routePriority it serves.</summary>
    public void GameTick(long time)
    {
        GameHistoryData history = gameData.history;
        float sail = history.logisticShipSailSpeedModified, warp = history.logisticShipWarpDrive ? history.logisticShipWarpSpeedModified : sail;
        int cargo = history.logisticShipCarries;
        FactoryProductionStat[] stats = gameData.statistics.production.factoryStatPool;
        for (int tier = 0; tier < 6; tier++)
        {
            if (!StationComponent.DetermineFramingDispatchTime(time, tier)) continue;
            for (int i = 1; i < stationCursor; i++)
            {
                StationComponent s = stationPool[i];
                if (s == null || s.gid != i) continue;
                if (tier == 0 && s.routePriority == 1)
                    s.DetermineDispatch(sail, warp, cargo, tier, stationPool, stats, gameData.factories, gameData.galaxy, gameData.statistics.traffic);
                else if (tier == 5 && s.routePriority == 2)
                    s.DetermineDispatch(sail, warp, cargo, tier, stationPool, stats, gameData.factories, gameData.galaxy, gameData.statistics.traffic);
                else if (tier >= 1 && tier <= 4 && s.routePriority >= 2 && s.routePriority <= 4)
                    s.DetermineDispatch(sail, warp, cargo, tier, stationPool, stats, gameData.factories, gameData.galaxy, gameData.statistics.traffic);
            }
        }
    }

    public void RefreshTraffic() { shipCarriesShown = gameData.history.logisticShipCarries; }
}

public class UIStationStorage
{
    public StationComponent station;
    public int GetAdditionStorage() { return station.isStellar ? GameMain.data.history.remoteStationExtraStorage : GameMain.data.history.localStationExtraStorage; }
}

public class UIControlPanelStationStorage
{
    public StationComponent station;
    public PlanetFactory factory;
    public int GetAdditionStorage() { return station.isStellar ? GameMain.data.history.remoteStationExtraStorage : GameMain.data.history.localStationExtraStorage; }
}

public class UITechTree
{
    public string dataValueText;
    public void RefreshDataValueText() { dataValueText = Convert.ToString(GameMain.data.history.logisticShipCarries); }
}

public class UIPlayerDeliveryPanel
{
    public string carriesText;
    public void _OnUpdate() { carriesText = Convert.ToString(GameMain.data.history.logisticCourierCarries); }
}
