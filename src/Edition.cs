using System.Collections.Generic;
using System.Drawing;

namespace SovietRoom
{
    /// <summary>
    /// The facts of this build: its name, the scenes it shows and which screen shows which.
    /// </summary>
    internal static class Edition
    {
        internal const string DisplayName = "Советская комната";
        internal static readonly bool IsSingleScene = false;
        internal const ZoneId DefaultZone = ZoneId.Carpet;
        internal const string GestureInstructions = "Дважды щёлкните по ковру, чтобы открыть или закрыть тайник за ним. На лоджии дважды щёлкните по шторе: штора отодвинется и откроется дверь, повторный двойной щелчок всё закроет.";

        internal static bool IsZoneAvailable(ZoneId zone)
        {
            return zone == ZoneId.Carpet || zone == ZoneId.Balcony;
        }

        /// <summary>
        /// With one screen the double-click toggles the zone that screen shows; with more, the
        /// default zone, which is always on the primary screen.
        /// </summary>
        internal static ZoneId TrayZone(ZoneId singleZone, int screenCount)
        {
            return screenCount == 1 ? singleZone : DefaultZone;
        }

        /// <summary>
        /// The carpet goes on the primary screen and the balcony on the first other one; further
        /// screens keep their plain desktop, so each zone has at most one window.
        /// </summary>
        internal static List<SceneDisplay> SelectDisplays(Rectangle[] bounds, int primaryIndex, bool swapped, ZoneId singleZone)
        {
            List<SceneDisplay> displays = new List<SceneDisplay>();
            if (bounds == null || bounds.Length == 0) return displays;
            if (bounds.Length == 1)
            {
                displays.Add(new SceneDisplay(singleZone, bounds[0]));
                return displays;
            }
            int primary = primaryIndex < 0 || primaryIndex >= bounds.Length ? 0 : primaryIndex;
            int other = primary == 0 ? 1 : 0;
            displays.Add(new SceneDisplay(swapped ? ZoneId.Balcony : ZoneId.Carpet, bounds[primary]));
            displays.Add(new SceneDisplay(swapped ? ZoneId.Carpet : ZoneId.Balcony, bounds[other]));
            return displays;
        }
    }

    internal sealed class SceneDisplay
    {
        internal readonly ZoneId Zone;
        internal readonly Rectangle Bounds;

        internal SceneDisplay(ZoneId zone, Rectangle bounds)
        {
            Zone = zone;
            Bounds = bounds;
        }
    }
}
