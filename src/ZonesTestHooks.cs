/*
 * Three static values that start as false, false and -1, and Reset returns all three to those
 * defaults.
 */
namespace MineRa
{
    // Test-only fault injection seams, cleared by Reset.
    public static class ZonesTestHooks
    {
        public static bool RouterThrows;
        public static bool AllZonesUnbound;
        public static int RoutedGroupThrowsAt = -1;

        public static void Reset()
        {
            RouterThrows = false;
            AllZonesUnbound = false;
            RoutedGroupThrowsAt = -1;
        }
    }
}
