// The tests' host: patches are process-wide, so every test shares one plug-in, loaded as the example loads it
// from a settings file written beforehand, and a world rebuilt by the example's World.
using System;
using System.IO;
using QuavaVex.LogisticsCapacities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    internal static readonly string SettingsPath = Path.Combine("BepInEx", "config", "QuavaVex.LogisticsCapacities.cfg");
    internal static string AwakeLog;
    internal static readonly Plugin Plugin;

    static Host()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        File.WriteAllText(SettingsPath, "[General]\nImportExistingSettings = true\nDroneCarryMultiplier = 2\nShipCarryMultiplier = 3\nCourierCarryMultiplier = 4\n"
            + "[Internal]\nImportedLegacySettings = true\n"
            + "[Planetary Logistics Station]\nShipMultiplier = 5\nDroneMultiplier = 2\nStorageMultiplier = 2\nEnergyMultiplier = 2\nChargeMultiplier = 3\n"
            + "[Interstellar Logistics Station]\nShipMultiplier = 100\nDroneMultiplier = 20\nStorageMultiplier = 3\n"
            + "[Megastructures Exchange Station]\nDroneMultiplier = 3\nInternalsMultiplier = 2\n");
        World.Build();
        Plugin = new Plugin();
        AwakeLog = Logged(() => World.Send(Plugin, "Awake"));
        VFPreload.InvokeOnLoadWorkEnded();
    }

    /// <summary>A fresh loaded world with the game begun, and the settings the tests change back at their defaults.</summary>
    internal static void Begin()
    {
        Settings options = Plugin.Options;
        options.Optimize.Value = options.WarperDistribution.Value = false;
        options.Factor.Value = options.ShipsPerVisit.Value = 1;
        options.DroneInterval.Value = 20;
        options.ShipInterval.Value = 10;
        World.Build();
        GameMain.Begin();
    }

    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++) GameMain.logic.LogicFrame();
    }

    internal static string Logged(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }
}
