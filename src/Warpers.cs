/*
 * Tops up the warperCount of stellar stations on each planet by taking item 1210 from other
 * stations' storage slots, and runs after each factory frame. Attach hooks Tick to the game
 * logic's frame-end event and keeps a closure that unhooks it. Detach, which also runs before
 * GameMain.End, calls that closure and clears the shared lists. Tick visits only the factories
 * whose index matches the tick modulo the interval, so each factory gets a turn once every
 * interval ticks. Any exception stops Tick from doing work until Attach is called again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace QuavaVex.LogisticsCapacities;

internal static class Warpers
{
    /// <summary>
    /// Tick compares against this so it does work at most once per game tick, even if the event
    /// fires more than once.
    /// </summary>
    private static long lastTick = -1L;
    private static Action? detach;
    private static bool failed;
    private static readonly List<StationComponent> donors = new();
    private static readonly List<StationComponent> receivers = new();

    [HarmonyPatch(typeof(GameMain), nameof(GameMain.End))]
    private static class Ended
    {
        [HarmonyPrefix] private static void Prefix() => Detach();
    }

    internal static void Attach()
    {
        // Detaching first keeps repeated Attach calls from subscribing Tick twice.
        Detach();
        failed = false;
        lastTick = -1;
        GameLogic? logic = GameMain.logic;
        if (logic == null) return;
        logic.onFactoryFrameEnd += Tick;
        // The closure captures this logic instance, so it unsubscribes from the same object even
        // if GameMain.logic changes later.
        detach = () => logic.onFactoryFrameEnd -= Tick;
    }

    internal static void Detach()
    {
        detach?.Invoke();
        detach = null;
        donors.Clear();
        receivers.Clear();
        lastTick = -1;
    }

    private static void Tick()
    {
        Settings? options = Plugin.Options;
        if (failed || options == null || !options.WarperDistribution.Value) return;
        GameData? data = GameMain.data;
        long tick = GameMain.gameTick;
        if (data == null || data.factories == null || tick == lastTick) return;
        lastTick = tick;
        int interval = Math.Max(1, options.WarperInterval.Value);
        // The double modulo keeps the result non-negative. For example, with interval 4 and tick
        // 10, slice is 2, so factories 2, 6, 10 and so on are visited.
        int slice = (int)((tick % interval + interval) % interval);
        try
        {
            for (int i = slice; i < Math.Min(data.factoryCount, data.factories.Length); i += interval)
            {
                PlanetFactory? factory = data.factories[i];
                // Passing tick / interval as the cycle moves the starting receiver forward on each
                // round.
                if (factory != null) Transfer(factory.transport, options.WarperTarget.Value, tick / interval);
            }
        }
        catch (Exception error)
        {
            failed = true;
            Plugin.WarperError(error);
        }
    }

    internal static int Remove(ref StationStore slot, int wanted)
    {
        if (slot.itemId != 1210 || slot.count <= 0 || slot.inc < 0 || wanted <= 0) return 0;
        int removed = Math.Min(slot.count, wanted);
        // Each removed item takes inc / count. The remainder inc % count is charged only to the
        // last units. For example, count 5, inc 7, removing 3 gives 3 + max(0, 2 - 2) = 3, which
        // leaves count 2 with inc 4.
        int removedInc = (int)((long)(slot.inc / slot.count) * removed +
            Math.Max(0, slot.inc % slot.count - (slot.count - removed)));
        slot.count -= removed;
        slot.inc -= removedInc;
        return removed;
    }

    internal static int Transfer(PlanetTransport transport, int target, long cycle)
    {
        if (transport == null || transport.stationPool == null) return 0;
        // The target is clamped to the range 0 to 50, and a target of 0 moves nothing.
        target = Math.Max(0, Math.Min(50, target));
        if (target == 0) return 0;
        donors.Clear();
        receivers.Clear();
        try
        {
            StationComponent?[] pool = transport.stationPool;
            for (int i = 1; i < Math.Min(transport.stationCursor, pool.Length); i++)
            {
                StationComponent? station = pool[i];
                // A slot whose id does not match its index is skipped, as are collectors.
                if (station == null || station.id != i || station.isCollector || station.isVeinCollector) continue;
                // The same station can be listed as both a receiver and a donor.
                if (station.isStellar && station.warperCount >= 0 && station.warperCount < target)
                    receivers.Add(station);
                if (station.storage != null)
                    for (int slot = 0; slot < station.storage.Length; slot++)
                        if (station.storage[slot].itemId == 1210 && station.storage[slot].count > 0 &&
                            station.storage[slot].inc >= 0)
                        { donors.Add(station); break; }
            }
            int moved = 0;
            int donorIndex = 0;
            int slotIndex = 0;
            if (donors.Count == 0 || receivers.Count == 0) return 0;
            // With 3 receivers and cycle 7, start is 1, so receivers are served in the order 1, 2,
            // 0.
            int start = (int)((cycle % receivers.Count + receivers.Count) % receivers.Count);
            for (int i = 0; i < receivers.Count; i++)
            {
                StationComponent receiver = receivers[(start + i) % receivers.Count];
                while (receiver.warperCount < target && donorIndex < donors.Count)
                {
                    StationStore[] slots = donors[donorIndex].storage;
                    if (slotIndex >= slots.Length)
                    { donorIndex++; slotIndex = 0; continue; }
                    int amount = Remove(ref slots[slotIndex], target - receiver.warperCount);
                    receiver.warperCount += amount;
                    moved += amount;
                    // The slot index advances when the slot is empty or could not fill the
                    // receiver. Otherwise the next receiver draws from the same slot.
                    if (receiver.warperCount < target || slots[slotIndex].count <= 0) slotIndex++;
                }
                // Once every donor is used up, the remaining receivers get nothing this round.
                if (donorIndex >= donors.Count) break;
            }
            return moved;
        }
        finally
        {
            // Clearing the lists here means they hold no station references between calls.
            donors.Clear();
            receivers.Clear();
        }
    }
}
