// Stand-in for the optional BuildToolOpt mod (another plug-in, not to be had here): the two methods of its
// vessel traffic patch that read the researched vessel carries.
namespace BuildToolOpt
{
    public static class GalacticTransport_Patch
    {
        public static int RefreshTraffic_Prefix() { return GameMain.data.history.logisticShipCarries; }
        public static int Guard_Postfix() { return GameMain.data.history.logisticShipCarries; }
    }
}
