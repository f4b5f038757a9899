/*
 * Starts the Windows desktop program or, with --render-preview, renders scene previews from the
 * assets folder into a directory without touching Windows. A named mutex allows one running
 * instance per session. A second launch with --restore or --stop only signals a named event, which
 * the running instance created and handed to DesktopHost, and then exits. Startup and UI-thread
 * failures go to error.log in DataDirectory through Log and are shown in a message box that adds
 * any Windows error code.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace SovietRoom {
    internal static class Program {
        internal const string Version = "0.2.7";
        internal const string InstanceName = "Local\\SovietRoom.Desktop.Instance";
internal const string RestoreEventName = "Local\\SovietRoom.Desktop.Restore";
        internal static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SovietRoom");
        [STAThread] private static void Main(string[] args) {
            // Preview mode is checked before the platform test, so it runs on any OS; failures set
            // exit code 1.
            if (args.Length > 0 && string.Equals(args[0], "--render-preview", StringComparison.OrdinalIgnoreCase)) {
                try {
                    // A relative output argument resolves against the current directory, while the
                    // default is a "preview" folder beside the executable.
                    string output = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview");
                    SceneCanvas.RenderPreview(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"), output);
                } catch (Exception ex) { Log(ex); Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
                return;
            }
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { Console.Error.WriteLine("SovietRoom requires Windows 10/11. Use --render-preview for offline rendering."); Environment.ExitCode = 1; return; }
            // CatchException sends UI-thread exceptions to the Application.ThreadException handler
            // attached below rather than ending the process.
            NativeDesktop.EnableDpiAwareness(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            bool restore = args.Length > 0 && string.Equals(args[0], "--restore", StringComparison.OrdinalIgnoreCase);
            bool stop = args.Length > 0 && string.Equals(args[0], "--stop", StringComparison.OrdinalIgnoreCase);
            bool owned = false;
            // The "Local\" prefix limits the mutex and event names to the current logon session.
            using (var mutex = new Mutex(false, InstanceName)) {
                try {
                    // A zero timeout tests ownership without blocking, so a second launch returns
                    // at once.
                    try { owned = mutex.WaitOne(0, false); }
                    catch (AbandonedMutexException) { owned = true; }
                    // OpenExisting throws if no running instance has created the event, and the
                    // outer catch then logs and reports it.
                    if (!owned) { if (restore || stop) { using (var restoreRequest = EventWaitHandle.OpenExisting(RestoreEventName)) restoreRequest.Set(); } else MessageBox.Show("Советская комната уже работает. Меню находится у значка рядом с часами.", "Советская комната", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    Directory.CreateDirectory(DataDirectory);
                    // With --stop, this process is the only instance, so nothing is running and it
                    // exits.
                    if (stop) return;
                    if (restore) { MessageBox.Show(WallpaperManager.RestoreSaved(DataDirectory) ? "Исходные обои восстановлены." : "Сохранённой копии исходных обоев нет. Обои не изменены.", "Советская комната", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    if (Array.Exists(args, delegate(string value) { return string.Equals(value, "--diagnostics", StringComparison.OrdinalIgnoreCase); })) StartDragDiagnostics(DataDirectory);
                    // The event is auto-reset, so each Set from a later launch wakes a single
                    // wait.
                    using (var restoreRequested = new EventWaitHandle(false, EventResetMode.AutoReset, RestoreEventName))
                    using (var host = new DesktopHost(DataDirectory, restoreRequested)) {
                        ThreadExceptionEventHandler handler = delegate(object sender, ThreadExceptionEventArgs e) {
                            // The handler logs, tells the user, then calls host.Shutdown.
                            Log(e.Exception); MessageBox.Show("Работу пришлось остановить: " + e.Exception.Message + NativeErrorDetails(e.Exception) + "\nКомната будет убрана; фон Windows не изменяется. Журнал: " + Path.Combine(DataDirectory, "error.log"), "Советская комната " + Version, MessageBoxButtons.OK, MessageBoxIcon.Error); host.Shutdown();
                        };
                        // The handler is detached in finally so it cannot outlive the host it
                        // refers to.
                        Application.ThreadException += handler; try { Application.Run(host); } finally { Application.ThreadException -= handler; }
                    }
                } catch (Exception ex) { Log(ex); MessageBox.Show("Не удалось запустить комнату: " + ex.Message + NativeErrorDetails(ex) + "\nНастройки фона Windows не изменены.\nЖурнал: " + Path.Combine(DataDirectory, "error.log"), "Советская комната " + Version, MessageBoxButtons.OK, MessageBoxIcon.Error); Environment.ExitCode = 1; }
                finally { if (owned) { DragTrace.Stop(); mutex.ReleaseMutex(); } }
            }
        }
        /// <summary>
        /// Builds one entry with a timestamp and runtime details, then appends it as UTF-8.
        /// </summary>
        internal static void Log(Exception ex) {
            try {
                Directory.CreateDirectory(DataDirectory); var builder = new StringBuilder();
                builder.AppendLine(DateTime.Now.ToString("O") + " SovietRoom " + Version + "; OS=" + Environment.OSVersion + "; CLR=" + Environment.Version + "; process=" + (Environment.Is64BitProcess ? "64-bit" : "32-bit"));
                // Walks the InnerException chain, adding each Win32Exception code and every Data
                // entry of each exception.
                for (Exception item = ex; item != null; item = item.InnerException) { Win32Exception win = item as Win32Exception; if (win != null) builder.AppendLine("NativeErrorCode=" + win.NativeErrorCode + " (" + win.Message + ")"); foreach (DictionaryEntry entry in item.Data) builder.AppendLine(entry.Key + "=" + entry.Value); }
                builder.AppendLine(ex.ToString()); File.AppendAllText(Path.Combine(DataDirectory, "error.log"), builder.ToString(), Encoding.UTF8);
            } catch {}
        }
        internal static void StartDragDiagnostics(string directory) {
            DragTrace.Start(directory);
            // Start may leave tracing disabled, and then nothing is written.
            if (!DragTrace.Enabled) return;
            try {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                    // Records whether the process runs with administrator rights; a failed lookup
                    // is written as the exception type name only.
                    bool administrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    DragTrace.Write("environment", "OS=" + Environment.OSVersion + "; CLR=" + Environment.Version + "; process64=" + Environment.Is64BitProcess + "; administrator=" + administrator);
                }
            } catch (Exception ex) { DragTrace.Write("environment", "metadata-error=" + ex.GetType().Name); }
        }
        /// <summary>
        /// Returns the code of the first Win32Exception found from the outermost exception inward,
        /// or an empty string when the chain has none.
        /// </summary>
        private static string NativeErrorDetails(Exception ex) { for (Exception item = ex; item != null; item = item.InnerException) { Win32Exception win = item as Win32Exception; if (win != null) return "\nКод Windows: " + win.NativeErrorCode; } return string.Empty; }
    }
}
