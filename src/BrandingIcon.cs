/*
 * Loads the icon from an embedded resource and returns a clone, so the caller owns an icon that
 * does not depend on the disposed stream.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace SovietRoom
{
    internal static class BrandingIcon
    {
        internal static Icon Load()
        {
            try
            {
                using (Stream source = typeof(BrandingIcon).Assembly.GetManifestResourceStream("SovietRoom.Valnelor.ico"))
                    if (source != null) using (Icon loaded = new Icon(source)) return (Icon)loaded.Clone();
            }
            catch (ArgumentException) { }
            catch (System.Runtime.InteropServices.ExternalException) { }
            catch (InvalidOperationException) { }
            // A missing resource, or any of the caught load errors, falls back to a copy of the
            // system application icon.
            return (Icon)SystemIcons.Application.Clone();
        }
    }
}
