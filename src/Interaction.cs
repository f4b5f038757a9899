/*
 * Decides from a shared scene state whether a zone's shortcuts may be used, and carries the data
 * for shortcut and import events. Access needs the zone's target flags set, its float values at
 * 0.98 or more, and no drag in progress.
 */
using System;

namespace SovietRoom
{
    public sealed class SceneState
    {
        public float Carpet, Curtain, Door;
        public bool CarpetTarget, CurtainTarget, DoorTarget, IsDragging;
    }

    public sealed class ShortcutEventArgs : EventArgs
    {
        public ShortcutItem Item;
        public ShortcutEventArgs(ShortcutItem item) { Item = item; }
    }

    public sealed class ImportEventArgs : EventArgs
    {
        public ZoneId Zone;
        public string[] Paths;
        public float X, Y;
        public ImportEventArgs(ZoneId zone, string[] paths, float x, float y)
        {
            Zone = zone;
            Paths = paths;
            X = x;
            Y = y;
        }
    }

    public static class InteractionRules
    {
        /// <summary>
        /// Carpet needs CarpetTarget with Carpet at 0.98 or more. Balcony needs both the curtain
        /// and door targets, with both values at 0.98 or more. Any other zone, a null state or
        /// dragging gives false. Example: Curtain 1 with Door 0.97 denies the balcony.
        /// </summary>
        public static bool CanAccess(SceneState state, ZoneId zone)
        {
            if (state == null || state.IsDragging) return false;
            return zone == ZoneId.Carpet ? state.CarpetTarget && state.Carpet >= 0.98f : zone == ZoneId.Balcony && state.CurtainTarget && state.Curtain >= 0.98f && state.DoorTarget && state.Door >= 0.98f;
        }

        public static bool CanLaunch(SceneState state, ShortcutItem item)
        {
            return item != null && CanAccess(state, item.Zone);
        }

        public static void CloseAll(SceneState state)
        {
            if (state == null) return;
            state.CarpetTarget = false;
            state.CurtainTarget = false;
            state.DoorTarget = false;
            state.IsDragging = false;
        }

        /// <summary>
        /// Clearing the curtain target also clears the door target, so balcony access is withdrawn
        /// as well.
        /// </summary>
        public static void SetCurtainTarget(SceneState state, bool target)
        {
            if (state == null) return;
            state.CurtainTarget = target;
            if (!target) state.DoorTarget = false;
        }
    }
}
