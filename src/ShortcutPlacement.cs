/*
 * Passes shortcut placement to PocketLayout.TryFind with every argument unchanged plus a fixed
 * final argument of 1f.
 */
using System.Collections.Generic;
using System.Drawing;

namespace SovietRoom
{
    internal static class ShortcutPlacement
    {
        internal static bool TryFind(IList<ShortcutItem> items, ZoneId zone,
            float desiredX, float desiredY, string ignoreId, int width, int height,
            out PointF position)
        {
            return PocketLayout.TryFind(items, zone, desiredX, desiredY, ignoreId,
                width, height, 1f, out position);
        }
    }

}
