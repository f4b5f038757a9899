/*
 * Runs the desktop room as a WinForms application context. It loads the shortcut store, builds the
 * tray icon and menu, and creates one SceneWindow and one DesktopSurface for each display that
 * Edition.SelectDisplays returns. Canvas events for launching, returning, importing, layout and
 * zoom come back to handlers here; they check InteractionRules against the shared SceneState, act
 * on the ShortcutStore, then refresh the canvases and their interactive regions. A 250 ms timer, a
 * window-change watcher and display-settings events drive region updates and reloads, which are
 * coalesced through BeginInvoke on a hidden dispatcher control. Cleanup sets the exiting flag
 * first, and most later callbacks check it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SovietRoom
{
    internal sealed class DesktopHost : ApplicationContext
    {
        private readonly string rootDirectory;
        private readonly string assetsDirectory;
        /// <summary>
        /// Tested without waiting on each timer tick. Once it is signaled, the host shuts down.
        /// </summary>
        private readonly EventWaitHandle restoreSignal;
        /// <summary>
        /// The same instance is handed to every canvas, so opening or closing a zone on one monitor
        /// is seen by all windows and by the access checks in this class.
        /// </summary>
        private readonly SceneState state = new SceneState();
        /// <summary>
        /// Rebuilt together with surfaces on each display reload and emptied by CloseWindows. Each
        /// entry's canvas holds this host's event handlers until CloseWindows removes them.
        /// </summary>
        private readonly List<SceneWindow> windows = new List<SceneWindow>();
        private readonly List<DesktopSurface> surfaces = new List<DesktopSurface>();
        private ShortcutStore store;
        private DesktopIconMonitor desktopIcons;
        /// <summary>
        /// A hidden control whose handle is created in the constructor. QueueRegions, QueueReload
        /// and OnSessionEnding post work onto this UI thread through it.
        /// </summary>
        private Control dispatcher;
        private NotifyIcon tray;
        private Icon trayIcon;
        private ContextMenuStrip trayMenu;
        private System.Windows.Forms.Timer poll;
        private WindowChangeWatcher windowWatcher;
        private DesktopWheelRouter wheelRouter;
        private ToolStripMenuItem addCarpet;
        private ToolStripMenuItem addBalcony;
        private ToolStripMenuItem swapMenu;
        private ToolStripMenuItem singleMenu;
        /// <summary>
        /// Set only by Cleanup and never cleared. Handlers and queued callbacks that check it
        /// return early, so they do not touch windows or the store once teardown has begun.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// These two flags keep at most one region update and one reload pending on the dispatcher.
        /// Each is cleared when its queued delegate runs, or when posting it throws.
        /// </summary>
        private bool regionsQueued;
        private bool reloadQueued;
        /// <summary>
        /// Passed to Edition.SelectDisplays. The tray item flips it, and the change takes effect
        /// through a queued reload.
        /// </summary>
        private bool swapped;
        /// <summary>
        /// Becomes true only after store.Load returns, so Cleanup skips store.Save when loading
        /// threw.
        /// </summary>
        private bool dataLoaded;
        /// <summary>
        /// Last snapshot from NativeDesktop.GetOccludingWindows. It is refreshed on poll ticks, on
        /// queued region updates and on display reload, and reused as is by UpdateRegions(false).
        /// </summary>
        private List<Rectangle> occludingWindows = new List<Rectangle>();
        /// <summary>
        /// The zone used when only one monitor is present. It is flipped from the tray or set by
        /// ToggleZone, and read by SelectDisplays and the tray double-click.
        /// </summary>
        private ZoneId singleZone = Edition.DefaultZone;

        /// <summary>
        /// Steps run in dependency order. Canvases read store.Data, so Load comes first, and the
        /// dispatcher handle exists before anything can queue work. The wheel router is built after
        /// the first reload, so RefreshWheelTargets returns early during that reload; the explicit
        /// call afterwards registers the targets.
        /// </summary>
        internal DesktopHost(string rootDirectory, EventWaitHandle restoreSignal)
        {
            this.rootDirectory = rootDirectory;
            this.restoreSignal = restoreSignal;
            assetsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
            try
            {
                store = new ShortcutStore(rootDirectory, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                store.Load();
                dataLoaded = true;
                dispatcher = new Control();
                // Reading Handle forces the native window to be created now. BeginInvoke throws
                // InvalidOperationException on a control whose handle does not exist yet.
                IntPtr ignored = dispatcher.Handle;
                desktopIcons = new DesktopIconMonitor();
                CreateTray();
                ReloadDisplays();
                // The router hands over a screen point and wheel delta, and gets back whether a
                // canvas consumed it.
                wheelRouter = new DesktopWheelRouter(dispatcher, delegate(Point screen, int delta) { return ZoomAtScreenPoint(screen, delta); });
                RefreshWheelTargets();
                // The watcher only queues a region update, so a burst of window changes collapses
                // into one pass.
                windowWatcher = new WindowChangeWatcher(delegate { QueueRegions(); });
                poll = new System.Windows.Forms.Timer();
                poll.Interval = 250;
                poll.Tick += delegate { OnPoll(); };
                poll.Start();
                SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
                SystemEvents.SessionEnding += OnSessionEnding;
                ShowIntroductionOnce();
            }
            catch
            {
                // Tears down whatever was created so far without showing messages, then rethrows.
                // Cleanup checks each helper for null, so a partial construction is handled.
                Cleanup(false);
                throw;
            }
        }

        /// <summary>
        /// Zone items and the add submenus are created only for zones Edition reports as available.
        /// As a result, addCarpet and addBalcony may stay null and are null-checked later. swapMenu
        /// and singleMenu exist only when Edition.IsSingleScene is false, and every later use sits
        /// behind that same test.
        /// </summary>
        private void CreateTray()
        {
            trayMenu = new ContextMenuStrip();
            if (Edition.IsZoneAvailable(ZoneId.Carpet))
            {
                trayMenu.Items.Add("Ковёр: открыть / закрыть", null, delegate { ToggleZone(ZoneId.Carpet); });
            }
            if (Edition.IsZoneAvailable(ZoneId.Balcony))
            {
                trayMenu.Items.Add("Лоджия: открыть / закрыть", null, delegate { ToggleZone(ZoneId.Balcony); });
            }
            trayMenu.Items.Add("Закрыть всё", null, delegate
            {
                // Closes the zones in shared state first, then each canvas pocket, then recomputes
                // regions from the cached occluders.
                InteractionRules.CloseAll(state);
                foreach (SceneWindow window in windows) window.Canvas.ClosePocket();
                UpdateRegions(false);
            });
            trayMenu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem addMenu = new ToolStripMenuItem("Добавить в комнату");
            if (Edition.IsZoneAvailable(ZoneId.Carpet))
            {
                addCarpet = new ToolStripMenuItem("За ковёр");
                addCarpet.DropDownItems.Add("Файл или ярлык…", null, delegate { SelectShortcuts(ZoneId.Carpet); });
                addCarpet.DropDownItems.Add("Папку…", null, delegate { SelectFolder(ZoneId.Carpet); });
                addMenu.DropDownItems.Add(addCarpet);
            }
            if (Edition.IsZoneAvailable(ZoneId.Balcony))
            {
                addBalcony = new ToolStripMenuItem("На лоджию");
                addBalcony.DropDownItems.Add("Файл или ярлык…", null, delegate { SelectShortcuts(ZoneId.Balcony); });
                addBalcony.DropDownItems.Add("Папку…", null, delegate { SelectFolder(ZoneId.Balcony); });
                addMenu.DropDownItems.Add(addBalcony);
            }
            trayMenu.Items.Add(addMenu);

            trayMenu.Items.Add(new ToolStripSeparator());
            if (!Edition.IsSingleScene)
            {
                swapMenu = new ToolStripMenuItem("Поменять мониторы местами", null, delegate
                {
                    // Only the flag changes here. The queued reload rebuilds the windows with the
                    // monitors assigned the other way round.
                    swapped = !swapped;
                    QueueReload();
                });
                singleMenu = new ToolStripMenuItem("На одном экране: показать лоджию", null, delegate
                {
                    // Alternates between the two zones: Carpet becomes Balcony, and anything else
                    // becomes Carpet.
                    singleZone = singleZone == ZoneId.Carpet ? ZoneId.Balcony : ZoneId.Carpet;
                    QueueReload();
                });
                trayMenu.Items.Add(swapMenu);
                trayMenu.Items.Add(singleMenu);
            }
            trayMenu.Items.Add("Обновить мониторы", null, delegate { QueueReload(); });
            trayMenu.Items.Add("Управление", null, delegate
            {
                ShowMessage(Edition.GestureInstructions + "\n\nДважды щёлкните по ярлыку в открытой зоне, чтобы запустить программу. Ярлыки можно перетаскивать. Ctrl + колёсико над открытой областью меняет размер значков и вместимость. Масштаб каждой области сохраняется отдельно. Меню правой кнопки возвращает перенесённый ярлык на рабочий стол или убирает ссылку из комнаты.\n\nПеренос принимается только в подсвеченной открытой области, а не на ткани или створке. Обычные значки Windows остаются сверху.\n\nПеретащенные .lnk и .url с вашего рабочего стола перемещаются в комнату. Из других папок они копируются. Объекты из личной папки рабочего стола перемещаются в комнату; их можно вернуть через правую кнопку. Папки и обычные файлы из других папок добавляются ссылками.\n\nЗакрытые зоны не запускают программы и не принимают ярлыки.", MessageBoxIcon.Information);
            });
            trayMenu.Items.Add("Инструкция", null, delegate
            {
                RunUserAction(delegate
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Инструкция.html");
                    if (!File.Exists(path)) throw new FileNotFoundException("Файл «Инструкция.html» должен находиться рядом с программой.", path);
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                });
            });
            trayMenu.Items.Add("Иван Петров — author.example", null, delegate
            {
                RunUserAction(delegate
                {
                    Process.Start(new ProcessStartInfo("https://author.example/") { UseShellExecute = true });
                });
            });
            trayMenu.Items.Add(new ToolStripSeparator());
            // One item both starts and stops tracing. Its text and check mark are set when the
            // menu opens.
            ToolStripMenuItem diagnostics = new ToolStripMenuItem("Включить диагностику переноса", null, delegate
            {
                if (DragTrace.Enabled) DragTrace.Stop();
                else Program.StartDragDiagnostics(rootDirectory);
            });
            trayMenu.Items.Add(diagnostics);
            ToolStripItem openDiagnostics = trayMenu.Items.Add("Открыть журнал переноса", null, delegate
            {
                RunUserAction(delegate { Process.Start(new ProcessStartInfo(Path.Combine(rootDirectory, "drag-diagnostics.log")) { UseShellExecute = true }); });
            });
            trayMenu.Items.Add("Убрать комнату и выйти", null, delegate { Shutdown(); });

            // Menu state is recomputed on every opening because tracing, zone access, window
            // existence and monitor count can change in between. An add submenu is enabled only
            // when its zone is accessible and has a window. With fewer than two screens, swap is
            // disabled and the single-screen item is shown.
            trayMenu.Opening += delegate
            {
                diagnostics.Checked = DragTrace.Enabled;
                diagnostics.Text = DragTrace.Enabled ? "Выключить диагностику переноса" : "Включить диагностику переноса";
                openDiagnostics.Enabled = File.Exists(Path.Combine(rootDirectory, "drag-diagnostics.log"));
                if (addCarpet != null) addCarpet.Enabled = InteractionRules.CanAccess(state, ZoneId.Carpet) && FindWindow(ZoneId.Carpet) != null;
                if (addBalcony != null) addBalcony.Enabled = InteractionRules.CanAccess(state, ZoneId.Balcony) && FindWindow(ZoneId.Balcony) != null;
                if (!Edition.IsSingleScene)
                {
                    bool single = Screen.AllScreens.Length < 2;
                    swapMenu.Enabled = !single;
                    singleMenu.Visible = single;
                    singleMenu.Text = singleZone == ZoneId.Carpet ? "На одном экране: показать лоджию" : "На одном экране: показать ковёр";
                }
            };

            trayIcon = BrandingIcon.Load();
            tray = new NotifyIcon();
            tray.Icon = trayIcon;
            tray.Text = Edition.DisplayName;
            tray.ContextMenuStrip = trayMenu;
            tray.Visible = true;
            // The zone to toggle comes from Edition.TrayZone, given singleZone and the current
            // screen count.
            tray.DoubleClick += delegate { ToggleZone(Edition.TrayZone(singleZone, Screen.AllScreens.Length)); };
        }

        private void ShowIntroductionOnce()
        {
            // A marker file in the root directory records that the balloon was shown. If writing
            // it fails, the error is logged and the balloon appears again on the next start.
            string marker = Path.Combine(rootDirectory, "introduction-v02-shown.txt");
            if (File.Exists(marker)) return;
            tray.ShowBalloonTip(14000, Edition.DisplayName, Edition.GestureInstructions + " Переносите ярлыки в подсвеченную область. Обычные значки остаются сверху. Инструкция и управление — у значка рядом с часами.", ToolTipIcon.Info);
            try { File.WriteAllText(marker, "1"); } catch (Exception ex) { Program.Log(ex); }
        }

        /// <summary>
        /// Ensures a failed rebuild leaves no half-created windows: they are closed before the
        /// exception is rethrown. The constructor and RunUserAction handle the rethrown error.
        /// </summary>
        private void ReloadDisplays()
        {
            try
            {
                ReloadDisplaysCore();
            }
            catch
            {
                CloseWindows();
                throw;
            }
        }

        /// <summary>
        /// Performs a full rebuild. It closes every zone in the shared state, clears dragging, and
        /// drops the old windows. It then asks Edition which screens to use and creates a canvas,
        /// window and surface for each. Regions are set before the windows are shown, and wheel
        /// targets are registered once the new handles exist.
        /// </summary>
        private void ReloadDisplaysCore()
        {
            if (exiting) return;
            InteractionRules.CloseAll(state);
            // The three values are reset to 0 in addition to CloseAll, so the rebuilt canvases
            // start from those values rather than from what the old ones left behind.
            state.Carpet = state.Curtain = state.Door = 0f;
            state.IsDragging = false;
            CloseWindows();
            Screen[] current = Screen.AllScreens;
            Screen primary = Screen.PrimaryScreen;
            Rectangle[] bounds = new Rectangle[current.Length];
            // The primary screen is matched by device name, ignoring case. primaryIndex stays -1
            // when PrimaryScreen is null or no name matches, and SelectDisplays receives that -1.
            int primaryIndex = -1;
            for (int i = 0; i < current.Length; i++)
            {
                bounds[i] = current[i].Bounds;
                if (primary != null && string.Equals(current[i].DeviceName, primary.DeviceName, StringComparison.OrdinalIgnoreCase))
                    primaryIndex = i;
            }

            foreach (SceneDisplay display in Edition.SelectDisplays(bounds, primaryIndex, swapped, singleZone))
            {
                ZoneId role = display.Zone;
                Rectangle screen = display.Bounds;
                // Every canvas shares the same state and store.Data, so a change made through one
                // canvas is visible to the others after RefreshData.
                SceneCanvas canvas = new SceneCanvas(role, state, store.Data, assetsDirectory);
                canvas.IsDesktopSource = delegate(string path) { return store.IsDesktopSource(path); };
                canvas.ZoomRequested = delegate(float zoom) { ChangePocketZoom(canvas, zoom); };
                canvas.WheelRouterActive = delegate { return wheelRouter != null && wheelRouter.IsInstalled; };
                canvas.ShortcutActivated += OnShortcutActivated;
                canvas.ShortcutReturnRequested += OnShortcutReturnRequested;
                canvas.FilesImported += OnFilesImported;
                canvas.LayoutChanged += OnLayoutChanged;
                canvas.StateChanged += OnPocketStateChanged;
                // The first callback queues a reload. The second tears the host down without
                // messages and ends the message loop.
                SceneWindow window = new SceneWindow(screen, canvas,
                    delegate { QueueReload(); },
                    delegate { Cleanup(false); ExitThread(); });
                windows.Add(window);
                DesktopSurface surface = DesktopSurface.CreateAndShow(screen, canvas);
                surfaces.Add(surface);
            }

            // Occlusion is read fresh so the first region pass does not rely on the snapshot taken
            // for the old layout.
            occludingWindows = NativeDesktop.GetOccludingWindows();
            UpdateRegions(false);
            foreach (SceneWindow window in windows) window.Show();
            RefreshWheelTargets();
        }

        /// <summary>
        /// Returns the first window whose canvas has the zone, or null when no display currently
        /// shows that zone.
        /// </summary>
        private SceneWindow FindWindow(ZoneId zone)
        {
            return windows.Find(delegate(SceneWindow window) { return window.Canvas.Zone == zone; });
        }

        /// <summary>
        /// On a single monitor, the requested zone may not be on screen. In that case singleZone is
        /// switched and the displays are rebuilt synchronously before toggling. Example: one screen
        /// shows Carpet and Balcony is requested. FindWindow returns null, singleZone becomes
        /// Balcony, the reload creates the Balcony window (closing all zones), and its pocket
        /// toggles.
        /// </summary>
        private void ToggleZone(ZoneId zone)
        {
            if (exiting || !Edition.IsZoneAvailable(zone)) return;
            RunUserAction(delegate
            {
                SceneWindow window = FindWindow(zone);
                if (window == null && !Edition.IsSingleScene && Screen.AllScreens.Length == 1)
                {
                    singleZone = zone;
                    ReloadDisplays();
                    window = FindWindow(zone);
                }
                if (window != null) window.Canvas.TogglePocket();
                UpdateRegions(false);
            });
        }

        /// <summary>
        /// Access is checked both before and after the modal dialog, because the zone can be closed
        /// while the dialog is open.
        /// </summary>
        private void SelectShortcuts(ZoneId zone)
        {
            if (!Edition.IsZoneAvailable(zone) || !InteractionRules.CanAccess(state, zone)) return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Добавить файл или ярлык: оригиналы документов остаются на месте";
                dialog.Filter = "Все файлы (*.*)|*.*|Ярлыки и программы (*.lnk;*.url;*.exe)|*.lnk;*.url;*.exe";
                dialog.Multiselect = true;
                // Makes the dialog return the path of a chosen .lnk itself rather than the path of
                // its target.
                dialog.DereferenceLinks = false;
                dialog.CheckFileExists = true;
                dialog.RestoreDirectory = true;
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                SceneWindow window = FindWindow(zone);
                if (dialog.ShowDialog(window) == DialogResult.OK && InteractionRules.CanAccess(state, zone))
                {
                    // The numbers are fixed drop anchors in the zone's relative coordinates. The
                    // carpet uses (0.748, 0.27) and the balcony uses (0.713, 0.574). They are the
                    // same values used by SelectFolder. Chosen items are not moved off the
                    // desktop, as the dialog's title promises; only a drop moves them.
                    ImportPaths(zone, dialog.FileNames, zone == ZoneId.Carpet ? 0.748f : 0.713f, zone == ZoneId.Carpet ? 0.27f : 0.574f, false);
                }
            }
        }

        /// <summary>
        /// Adds the single chosen folder at the same anchors SelectShortcuts uses, with
        /// moveDesktopItems false.
        /// </summary>
        private void SelectFolder(ZoneId zone)
        {
            if (!Edition.IsZoneAvailable(zone) || !InteractionRules.CanAccess(state, zone)) return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Добавить ссылку на папку. Сама папка и её содержимое останутся на прежнем месте.";
                dialog.ShowNewFolderButton = false;
                dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (dialog.ShowDialog(FindWindow(zone)) == DialogResult.OK && InteractionRules.CanAccess(state, zone))
                {
                    ImportPaths(zone, new string[] { dialog.SelectedPath }, zone == ZoneId.Carpet ? 0.748f : 0.713f, zone == ZoneId.Carpet ? 0.27f : 0.574f, false);
                }
            }
        }

        /// <summary>
        /// The item is looked up in the store by Id rather than taken from the event. It must still
        /// exist, belong to the sender's zone and pass CanLaunch. Any failure inside the action is
        /// logged and shown as an error message.
        /// </summary>
        private void OnShortcutActivated(object sender, ShortcutEventArgs e)
        {
            if (exiting || e == null || e.Item == null) return;
            SceneCanvas canvas = sender as SceneCanvas;
            ShortcutItem registered = store.Data.Items.Find(delegate(ShortcutItem item) { return item.Id == e.Item.Id; });
            if (canvas == null || registered == null || registered.Zone != canvas.Zone || !InteractionRules.CanLaunch(state, registered)) return;
            RunUserAction(delegate
            {
                if (!File.Exists(registered.Path) && !Directory.Exists(registered.Path))
                    throw new FileNotFoundException("Исходный файл или папка больше не найдены.", registered.Path);
                // Membership and CanLaunch are checked again just before the process starts. If
                // either fails, the method returns silently instead of showing a message.
                if (!store.Data.Items.Contains(registered) || !InteractionRules.CanLaunch(state, registered)) return;
                ProcessStartInfo info = new ProcessStartInfo(registered.Path);
                info.UseShellExecute = true;
                Process.Start(info);
            });
        }

        /// <summary>
        /// Uses the same Id lookup and zone match as activation. It requires the item's zone to be
        /// accessible rather than launchable.
        /// </summary>
        private void OnShortcutReturnRequested(object sender, ShortcutEventArgs e)
        {
            if (e == null || e.Item == null) return;
            SceneCanvas canvas = sender as SceneCanvas;
            ShortcutItem registered = store.Data.Items.Find(delegate(ShortcutItem item) { return item.Id == e.Item.Id; });
            if (canvas == null || registered == null || registered.Zone != canvas.Zone || !InteractionRules.CanAccess(state, registered.Zone)) return;
            RunUserAction(delegate
            {
                // The returned destination is used only in the balloon text for items that are not
                // reference-only.
                string destination = store.ReturnToDesktop(registered.Id);
                RefreshCanvases();
                tray.ShowBalloonTip(6000, "Советская комната",
                    ShortcutStore.IsReferenceOnly(registered) ? "Ссылка убрана из комнаты. Исходный файл или папка остались на прежнем месте." : "Возвращено на рабочий стол: " + Path.GetFileName(destination),
                    ToolTipIcon.Info);
            });
        }

        /// <summary>
        /// Handles a drop on a canvas. The event's zone must match the sender's zone, and desktop
        /// items are moved (true) rather than only linked, unlike paths chosen in the dialogs.
        /// </summary>
        private void OnFilesImported(object sender, ImportEventArgs e)
        {
            SceneCanvas canvas = sender as SceneCanvas;
            if (exiting || canvas == null || e == null || canvas.Zone != e.Zone || !InteractionRules.CanAccess(state, e.Zone)) return;
            ImportPaths(e.Zone, e.Paths, e.X, e.Y, true);
        }

        /// <summary>
        /// Imports each path on its own: a failing path is logged and collected, and the loop goes
        /// on. Access is checked before each path. If the zone closes part-way through, the
        /// remaining paths are skipped without counting as failures. Canvases refresh once, and one
        /// message lists every failure at the end.
        /// </summary>
        private void ImportPaths(ZoneId zone, string[] paths, float x, float y, bool moveDesktopItems)
        {
            if (paths == null || !Edition.IsZoneAvailable(zone) || !InteractionRules.CanAccess(state, zone)) return;
            List<string> failed = new List<string>();
            int committed = 0;
            for (int i = 0; i < paths.Length; i++)
            {
                if (!InteractionRules.CanAccess(state, zone)) break;
                try
                {
                    // Paths are made absolute and compared ignoring case, so an item already in
                    // the room is recognized, and its Id is passed to TryFind.
                    string canonical = Path.GetFullPath(paths[i]);
                    ShortcutItem existing = store.Data.Items.Find(delegate(ShortcutItem item) { return string.Equals(item.Path, canonical, StringComparison.OrdinalIgnoreCase); });
                    // Moving an existing item also requires its current zone to be accessible. For
                    // example, dragging an item that sits in a closed Carpet into an open Balcony
                    // fails with this message.
                    if (existing != null && !InteractionRules.CanAccess(state, existing.Zone))
                        throw new InvalidOperationException("Откройте исходную область, прежде чем переносить ярлык.");
                    SceneWindow window = FindWindow(zone);
                    // When the zone has no window, placement assumes a 1920×1080 canvas.
                    int canvasWidth = window == null ? 1920 : window.Canvas.Width;
                    int canvasHeight = window == null ? 1080 : window.Canvas.Height;
                    PointF placement;
                    // Searches from the drop point x, y using the zone's stored zoom. A false
                    // result means the zone has no free slot at that zoom.
                    if (!PocketLayout.TryFind(store.Data.Items, zone, x, y, existing == null ? null : existing.Id,
                        canvasWidth, canvasHeight, PocketLayout.GetZoom(store.Data, zone), out placement))
                        throw new InvalidOperationException("В этой области закончилось место. Наведите курсор на открытую область и уменьшите масштаб: Ctrl + колёсико вниз.");
                    store.Import(paths[i], zone, placement.X, placement.Y, moveDesktopItems);
                    committed++;
                }
                catch (Exception ex)
                {
                    Program.Log(ex);
                    failed.Add(Path.GetFileName(paths[i]) + ": " + ex.Message);
                }
            }
            RefreshCanvases();
            // Example: three paths, with the zone closing before the third, one failure among the
            // first two, gives requested=3; committed=1; failed=1. Skipped paths make requested
            // exceed the other two counts.
            DragTrace.Write("import-" + zone.ToString(), "requested=" + paths.Length.ToString() + "; committed=" + committed.ToString() + "; failed=" + failed.Count.ToString());
            if (failed.Count > 0)
                ShowMessage("Не удалось добавить:\n" + string.Join("\n", failed.ToArray()), MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Saves first, then refreshes every canvas from the saved data. A save error is shown
        /// through RunUserAction.
        /// </summary>
        private void OnLayoutChanged(object sender, EventArgs e)
        {
            SceneCanvas canvas = sender as SceneCanvas;
            if (exiting || canvas == null || !InteractionRules.CanAccess(state, canvas.Zone)) return;
            RunUserAction(delegate
            {
                store.Save();
                RefreshCanvases();
            });
        }

        /// <summary>
        /// The pocket state can change a canvas's zoom area, so the wheel targets are rebuilt.
        /// </summary>
        private void OnPocketStateChanged(object sender, EventArgs e)
        {
            RefreshWheelTargets();
        }

        /// <summary>
        /// While exiting, an empty list is pushed so the router drops every target. Otherwise only
        /// canvases with a non-empty zoom area and a created handle are registered.
        /// </summary>
        private void RefreshWheelTargets()
        {
            // Null until the constructor creates the router, and again after Cleanup disposes it.
            if (wheelRouter == null) return;
            List<DesktopWheelTarget> targets = new List<DesktopWheelTarget>();
            if (!exiting)
            {
                foreach (SceneWindow window in windows)
                {
                    Rectangle area = window.Canvas.ZoomScreenBounds;
                    if (!area.IsEmpty && window.Canvas.IsHandleCreated)
                        targets.Add(new DesktopWheelTarget(window.Canvas.Handle, area));
                }
            }
            wheelRouter.UpdateTargets(targets);
        }

        /// <summary>
        /// Checks windows in list order and picks the first visible one whose canvas client area
        /// contains the point and whose region, if it has one, covers it. That canvas gets the
        /// delta. Returns true only when a canvas reports handling it.
        /// </summary>
        private bool ZoomAtScreenPoint(Point screen, int delta)
        {
            if (exiting) return false;
            foreach (SceneWindow window in windows)
            {
                SceneCanvas canvas = window.Canvas;
                if (!window.Visible || !canvas.IsHandleCreated) continue;
                Point client = canvas.PointToClient(screen);
                if (!canvas.ClientRectangle.Contains(client)) continue;
                // A region is in window coordinates, so the point is converted against the window
                // rather than the canvas.
                if (window.Region != null && !window.Region.IsVisible(window.PointToClient(screen))) continue;
                if (canvas.HandleZoomWheel(delta, client)) return true;
            }
            return false;
        }

        /// <summary>
        /// If the requested zoom is within 0.0001 of the current one, only the status is shown.
        /// Otherwise TryReflow computes new positions, and if the items do not fit, nothing
        /// changes. For example, a zoom of 1.25 that fits is shown as 125, from Math.Round(1.25 ×
        /// 100).
        /// </summary>
        private void ChangePocketZoom(SceneCanvas canvas, float zoom)
        {
            if (exiting || !InteractionRules.CanAccess(state, canvas.Zone)) return;
            if (Math.Abs(canvas.PocketZoom - zoom) < 0.0001f)
            {
                canvas.ShowZoomStatus("Масштаб " + Math.Round(zoom * 100f).ToString() + "%");
                return;
            }
            Dictionary<string, PointF> layout;
            if (!PocketLayout.TryReflow(store.Data.Items, canvas.Zone, canvas.Width, canvas.Height, zoom, out layout))
            {
                canvas.ShowZoomStatus("Крупнее не помещается · Ctrl + колёсико вниз — уменьшить");
                return;
            }
            try
            {
                // The store is updated before the canvas refreshes. If the update throws, the
                // canvas keeps its old data and shows a status message instead.
                store.SetPocketLayout(canvas.Zone, zoom, layout);
                canvas.RefreshData();
                // Reads back canvas.PocketZoom after the refresh, rather than the requested value.
                canvas.ShowZoomStatus("Масштаб " + Math.Round(canvas.PocketZoom * 100f).ToString() + "% · Ctrl + колёсико");
                RefreshWheelTargets();
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                canvas.ShowZoomStatus("Не удалось сохранить масштаб — прежнее размещение сохранено");
            }
        }

        /// <summary>
        /// Reloads each canvas from the store, then recomputes regions from the cached occluders.
        /// </summary>
        private void RefreshCanvases()
        {
            foreach (SceneWindow window in windows) window.Canvas.RefreshData();
            UpdateRegions(false);
        }

        /// <summary>
        /// The restore signal is checked first, then every surface, and only then are regions
        /// refreshed with fresh occlusion. One detached surface is enough to shut down the whole
        /// host.
        /// </summary>
        private void OnPoll()
        {
            if (exiting) return;
            if (restoreSignal.WaitOne(0))
            {
                Shutdown();
                return;
            }
            foreach (DesktopSurface surface in surfaces)
            {
                if (!surface.IsAttached)
                {
                    Program.Log(new InvalidOperationException("Explorer desktop surface was lost. Room windows were removed; Windows background was not changed."));
                    Shutdown();
                    return;
                }
            }
            UpdateRegions(true);
        }

        /// <summary>
        /// Occluders are the cached windows plus, when the monitor reports fresh bounds, the
        /// desktop icon rectangles. The flag passed along tells each window whether the icons were
        /// included.
        /// </summary>
        private void UpdateRegions(bool refreshOcclusion)
        {
            if (exiting) return;
            if (refreshOcclusion) occludingWindows = NativeDesktop.GetOccludingWindows();
            List<Rectangle> icons = null;
            bool iconsKnown = desktopIcons != null && desktopIcons.TryGetFreshBounds(out icons);
            // A copy is made so that adding the icon rectangles does not grow the cached
            // occludingWindows list.
            List<Rectangle> occluders = new List<Rectangle>(occludingWindows);
            if (iconsKnown) occluders.AddRange(icons);
            foreach (SceneWindow window in windows)
                window.UpdateInteractiveRegion(occluders, iconsKnown);
            TraceDropRouting(iconsKnown, icons == null ? 0 : icons.Count);
            RefreshWheelTargets();
        }

        /// <summary>
        /// Runs only while tracing. For the first window that contains the cursor, it logs whether
        /// that window's region covers the cursor. Exceptions become a trace line, so diagnostics
        /// cannot break a poll tick.
        /// </summary>
        private void TraceDropRouting(bool iconsKnown, int iconCount)
        {
            if (!DragTrace.Enabled) return;
            try
            {
                DragTrace.Write("icons", "known=" + iconsKnown.ToString() + "; count=" + iconCount.ToString());
                Point screen = Cursor.Position;
                foreach (SceneWindow window in windows)
                {
                    if (!window.Bounds.Contains(screen)) continue;
                    // Converts to window-local coordinates for the region test. For example,
                    // bounds at (1920, 0) and the cursor at (2000, 300) give (80, 300).
                    Point local = new Point(screen.X - window.Bounds.Left, screen.Y - window.Bounds.Top);
                    bool inside = window.Region == null || window.Region.IsVisible(local);
                    DragTrace.Write("route", "zone=" + window.Canvas.Zone.ToString() + "; open=" + InteractionRules.CanAccess(state, window.Canvas.Zone).ToString() +
                        "; iconsKnown=" + iconsKnown.ToString() + "; overlayAtPointer=" + inside.ToString() + "; " + NativeDesktop.DescribePointTarget(screen));
                    return;
                }
                DragTrace.Write("route", "outside-room-monitors");
            }
            catch (Exception ex) { DragTrace.Write("route", "diagnostic-read-error=" + ex.GetType().Name); }
        }

        /// <summary>
        /// Coalesces requests: while one update is pending, further calls return at once. The flag
        /// is cleared before the update runs, so a request that arrives during the update queues
        /// another. If BeginInvoke throws, the flag is reset.
        /// </summary>
        private void QueueRegions()
        {
            if (exiting || regionsQueued || dispatcher == null || dispatcher.IsDisposed) return;
            regionsQueued = true;
            try
            {
                dispatcher.BeginInvoke(new Action(delegate
                {
                    regionsQueued = false;
                    if (!exiting) UpdateRegions(true);
                }));
            }
            catch (InvalidOperationException) { regionsQueued = false; }
        }

        /// <summary>
        /// Uses the same coalescing as QueueRegions. The queued rebuild runs through RunUserAction,
        /// so a failed reload is logged and shown rather than thrown into the message loop.
        /// </summary>
        private void QueueReload()
        {
            if (exiting || reloadQueued || dispatcher == null || dispatcher.IsDisposed) return;
            reloadQueued = true;
            try
            {
                dispatcher.BeginInvoke(new Action(delegate
                {
                    reloadQueued = false;
                    if (!exiting) RunUserAction(ReloadDisplays);
                }));
            }
            catch (InvalidOperationException) { reloadQueued = false; }
        }

        /// <summary>
        /// Queues rather than reloading directly, so several display changes in a row lead to one
        /// rebuild.
        /// </summary>
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            QueueReload();
        }

        /// <summary>
        /// Invoke is used rather than BeginInvoke, so this handler does not return until cleanup,
        /// including the final save, has run on the UI thread. No messages are shown during
        /// teardown.
        /// </summary>
        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            if (exiting || dispatcher == null || dispatcher.IsDisposed) return;
            try
            {
                dispatcher.Invoke(new Action(delegate
                {
                    Cleanup(false);
                    ExitThread();
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Wraps menu and canvas actions: any exception is logged and its message shown as an
        /// error, so it does not escape the event handler.
        /// </summary>
        private void RunUserAction(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                Program.Log(ex);
                ShowMessage(ex.Message, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The first room window is used as the owner when any exists. Otherwise the box has no
        /// owner.
        /// </summary>
        private void ShowMessage(string message, MessageBoxIcon icon)
        {
            MessageBox.Show(windows.Count > 0 ? (IWin32Window)windows[0] : null, message, Edition.DisplayName, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Wheel targets are cleared first so the router holds no canvas handles that are about to
        /// be destroyed. Handlers are detached before Close so a closing canvas cannot call back
        /// into the host. The shared state is left as it is.
        /// </summary>
        private void CloseWindows()
        {
            if (wheelRouter != null) wheelRouter.UpdateTargets(new DesktopWheelTarget[0]);
            foreach (DesktopSurface surface in surfaces) surface.Dispose();
            surfaces.Clear();
            foreach (SceneWindow window in windows)
            {
                window.Canvas.ShortcutActivated -= OnShortcutActivated;
                window.Canvas.ShortcutReturnRequested -= OnShortcutReturnRequested;
                window.Canvas.FilesImported -= OnFilesImported;
                window.Canvas.LayoutChanged -= OnLayoutChanged;
                window.Canvas.StateChanged -= OnPocketStateChanged;
                window.Close();
                window.Dispose();
            }
            windows.Clear();
        }

        /// <summary>
        /// Shows save errors, unlike the other teardown paths, then ends the message loop.
        /// </summary>
        internal void Shutdown()
        {
            Cleanup(true);
            ExitThread();
        }

        /// <summary>
        /// Runs only once because of the exiting guard. Timer, watcher, router and icon monitor are
        /// disposed before the windows close. The tray is hidden before disposal, and the
        /// dispatcher is released last, after which QueueRegions and QueueReload return early on
        /// its null check.
        /// </summary>
        private void Cleanup(bool showErrors)
        {
            if (exiting) return;
            exiting = true;
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            SystemEvents.SessionEnding -= OnSessionEnding;
            if (poll != null) { poll.Stop(); poll.Dispose(); poll = null; }
            if (windowWatcher != null) { windowWatcher.Dispose(); windowWatcher = null; }
            if (wheelRouter != null) { wheelRouter.Dispose(); wheelRouter = null; }
            if (desktopIcons != null) { desktopIcons.Dispose(); desktopIcons = null; }
            CloseWindows();
            // Saving happens after the windows close and only if loading succeeded. A save error
            // is logged, and shown when showErrors is set, not thrown, so the rest of the
            // teardown still runs.
            if (store != null && dataLoaded)
            {
                try { store.Save(); }
                catch (Exception ex) { Program.Log(ex); if (showErrors) ShowMessage("Не удалось сохранить комнату: " + ex.Message, MessageBoxIcon.Error); }
            }
            // Setting Visible to false takes the icon out of the notification area before the
            // NotifyIcon is disposed.
            if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
            if (trayIcon != null) { trayIcon.Dispose(); trayIcon = null; }
            if (trayMenu != null) { trayMenu.Dispose(); trayMenu = null; }
            if (dispatcher != null) { dispatcher.Dispose(); dispatcher = null; }
        }

        /// <summary>
        /// Only the disposing path calls Cleanup. After Shutdown, a second Cleanup call returns at
        /// once because exiting is already set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) Cleanup(false);
            base.Dispose(disposing);
        }
    }
}
