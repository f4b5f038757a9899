using System;
using System.IO;
using System.Text;

namespace SovietRoom
{
    /// <summary>
    /// The drag diagnostics log. Write runs in catch blocks and on every poll, from more than one
    /// thread, so it takes a lock and never throws.
    /// </summary>
    internal static class DragTrace
    {
        private static readonly object gate = new object();
        private static StreamWriter writer;

        internal static bool Enabled
        {
            get { lock (gate) { return writer != null; } }
        }

        internal static void Start(string directory)
        {
            lock (gate)
            {
                if (writer != null) return;
                try
                {
                    Directory.CreateDirectory(directory);
                    // The tray item "Открыть журнал переноса" opens this exact path.
                    writer = new StreamWriter(Path.Combine(directory, "drag-diagnostics.log"), true, new UTF8Encoding(false));
                    writer.AutoFlush = true;
                }
                catch (Exception ex)
                {
                    // Tracing stays off; Program.StartDragDiagnostics checks Enabled right after.
                    writer = null;
                    Program.Log(ex);
                }
            }
        }

        internal static void Write(string category, string message)
        {
            lock (gate)
            {
                if (writer == null) return;
                try { writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + category + " " + message); }
                catch { }
            }
        }

        internal static void Stop()
        {
            lock (gate)
            {
                if (writer == null) return;
                try { writer.Dispose(); }
                catch { }
                writer = null;
            }
        }
    }
}
