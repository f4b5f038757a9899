/*
 * Saves the user's Windows wallpaper settings to a JSON backup in the root directory, shows
 * generated room scenes on single monitors, and puts the saved settings back, all through a COM
 * desktop wallpaper object. CaptureBeforeChange must run first, because SetScene refuses to work
 * until both the backup field and the backup file exist. RestoreAndComplete writes the saved
 * settings back and only then deletes the file, so a failed restore leaves the file for a later
 * run or for the static RestoreSaved. Generated bitmaps live in a wallpapers subfolder and are
 * deleted on each restore.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Drawing;

namespace SovietRoom {
  [DataContract]
  sealed class WallpaperBackup {
    /// <summary>
    /// ReadBackup accepts versions 1 and 2, and requires Enabled only for version 2.
    /// </summary>
    [DataMember] public int Version = 2;
    [DataMember] public int Position;
    [DataMember] public uint BackgroundColor;
    /// <summary>
    /// A null value is left out of the JSON; on restore, a missing value means enabled.
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public bool? Enabled;
    [DataMember] public List<MonitorWallpaper> Monitors = new List<MonitorWallpaper>();
  }

  [DataContract]
  sealed class MonitorWallpaper {
    [DataMember] public string DevicePath;
    [DataMember] public string WallpaperPath;
  }

  sealed class WallpaperManager : IDisposable {
    readonly string rootDirectory;
    readonly string backupPath;
    readonly IDesktopWallpaper desktop;
    WallpaperBackup backup;
    bool disposed;

    /// <summary>
    /// This is set before a wallpaper call is attempted, so it stays true even when that call
    /// fails; it is cleared only after a complete restore.
    /// </summary>
    internal bool Changed { get; private set; }

    internal WallpaperManager(string rootDirectory) {
      this.rootDirectory = rootDirectory;
      backupPath = Path.Combine(rootDirectory, "wallpaper-original.json");
      // This throws if the class is not registered, so a manager is never built without its
      // desktop object.
      Type type = Type.GetTypeFromCLSID(
        new Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD"), true);
      desktop = (IDesktopWallpaper)Activator.CreateInstance(type);
    }

    /// <summary>
    /// Repeated calls keep the first capture. An existing backup file is loaded instead of reading
    /// live settings, and monitors already in the backup are skipped, so only newly attached
    /// monitors are added. The backup file is rewritten after each call.
    /// </summary>
    internal void CaptureBeforeChange() {
      uint status;
      desktop.GetStatus(out status);
      // With status bit 2 set, the method throws before anything is read or saved.
      if ((status & 2u) != 0) {
        throw new InvalidOperationException(
          "Выберите статичные обои Windows перед запуском, чтобы их можно было восстановить. Режим слайд-шоу пока не поддерживается.");
      }

      if (backup == null) {
        // A file left by an earlier run takes precedence over the current desktop, which may still
        // show a room scene.
        if (File.Exists(backupPath)) {
          backup = ReadBackup(backupPath);
        } else {
          backup = new WallpaperBackup();
          desktop.GetPosition(out backup.Position);
          desktop.GetBackgroundColor(out backup.BackgroundColor);
          // Bit 1 of the same status becomes Enabled.
          backup.Enabled = (status & 1u) != 0;
        }
      }

      uint monitorCount;
      desktop.GetMonitorDevicePathCount(out monitorCount);
      for (uint index = 0; index < monitorCount; index++) {
        string device;
        desktop.GetMonitorDevicePathAt(index, out device);
        if (backup.Monitors.Exists(entry => string.Equals(
              entry.DevicePath, device, StringComparison.OrdinalIgnoreCase))) {
          continue;
        }
        string original;
        desktop.GetWallpaper(device, out original);
        // A current wallpaper inside the generated folder would make a room scene the saved
        // original, so capture stops before the backup is written.
        if (IsGeneratedWallpaper(original)) {
          throw new IOException(
            "Исходные обои не найдены. Резервная копия не будет заменена обоями комнаты.");
        }
        // A null path is stored as an empty string, which ReadBackup accepts, while it rejects
        // null.
        backup.Monitors.Add(new MonitorWallpaper {
          DevicePath = device,
          WallpaperPath = original ?? ""
        });
      }
      if (backup.Monitors.Count == 0) {
        throw new IOException("Windows не сообщил сведения о мониторах.");
      }

      WriteBackupAtomically(backupPath, backup);
    }

    /// <summary>
    /// Puts the saved wallpapers back but keeps both the backup field and the file, so SetScene can
    /// be used again later. Partial failures, which arrive as an AggregateException, are only
    /// logged. Other exceptions, and the case where nothing was captured, propagate.
    /// </summary>
    internal void RestoreBaselineKeepingBackup() {
      if (backup == null) {
        throw new InvalidOperationException("Wallpaper backup has not been captured.");
      }
      Changed = true;
      try {
        RestoreToDesktop(desktop, backup);
        CleanupGeneratedWallpapers();
      } catch (AggregateException exception) {
        Program.Log(exception);
      }
    }

    /// <summary>
    /// This needs a prior CaptureBeforeChange. The monitor is matched by its exact rectangle. Each
    /// call writes a new bitmap with a unique name, and older ones remain until a restore deletes
    /// them.
    /// </summary>
    internal void SetScene(Rectangle bounds, Bitmap snapshot, ZoneId zone) {
      if (backup == null || !File.Exists(backupPath)) {
        throw new InvalidOperationException(
          "Original wallpaper must be saved before changes.");
      }
      string monitor = FindMonitor(bounds);
      if (monitor == null) {
        throw new IOException(
          "Не удалось сопоставить экран с монитором Windows. Выполните «Обновить мониторы».");
      }
      string directory = Path.Combine(rootDirectory, "wallpapers");
      Directory.CreateDirectory(directory);
      string path = Path.Combine(directory,
        "scene-" + zone.ToString().ToLowerInvariant() + "-" +
          Guid.NewGuid().ToString("N") + ".bmp");
      snapshot.Save(path, ImageFormat.Bmp);
      Changed = true;
      // The position is set for the whole desktop, not only this monitor; the saved Position
      // undoes it on restore.
      desktop.SetPosition(2);
      desktop.SetWallpaper(monitor, path);
    }

    /// <summary>
    /// Without a backup file there is nothing to restore. If RestoreToDesktop throws, the file is
    /// not deleted and the in-memory backup stays, so the call can be repeated. After success, the
    /// file, the field and the generated bitmaps are removed.
    /// </summary>
    internal void RestoreAndComplete() {
      if (!File.Exists(backupPath)) {
        return;
      }
      WallpaperBackup source = backup ?? ReadBackup(backupPath);
      RestoreToDesktop(desktop, source);
      File.Delete(backupPath);
      backup = null;
      Changed = false;
      CleanupGeneratedWallpapers();
    }

    /// <summary>
    /// This is the static entry for restoring a backup left by an earlier run. It returns false
    /// without creating the COM object when no file exists.
    /// </summary>
    internal static bool RestoreSaved(string rootDirectory) {
      string path = Path.Combine(rootDirectory, "wallpaper-original.json");
      if (!File.Exists(path)) {
        return false;
      }
      using (WallpaperManager wallpaper = new WallpaperManager(rootDirectory)) {
        wallpaper.RestoreAndComplete();
      }
      return true;
    }

    /// <summary>
    /// Returns the device whose monitor rectangle equals bounds exactly, or null if none does.
    /// Monitors whose rectangle query fails are skipped.
    /// </summary>
    string FindMonitor(Rectangle bounds) {
      uint count;
      desktop.GetMonitorDevicePathCount(out count);
      for (uint index = 0; index < count; index++) {
        string device;
        desktop.GetMonitorDevicePathAt(index, out device);
        NativeDesktop.NativeRect rect;
        if (desktop.GetMonitorRECT(device, out rect) == 0 &&
            rect.Rectangle == bounds) {
          return device;
        }
      }
      return null;
    }

    bool IsGeneratedWallpaper(string path) {
      if (string.IsNullOrEmpty(path)) {
        return false;
      }
      // The trailing separator keeps a sibling folder whose name merely starts with wallpapers
      // from matching.
      string directory = Path.GetFullPath(Path.Combine(rootDirectory, "wallpapers"))
        + Path.DirectorySeparatorChar;
      return Path.GetFullPath(path).StartsWith(directory, StringComparison.OrdinalIgnoreCase);
    }

    void CleanupGeneratedWallpapers() {
      string directory = Path.Combine(rootDirectory, "wallpapers");
      if (!Directory.Exists(directory)) {
        return;
      }
      // The pattern matches SetScene's file names. Files that cannot be deleted are skipped
      // silently and left for a later cleanup.
      foreach (string file in Directory.GetFiles(directory, "scene-*.bmp")) {
        try {
          File.Delete(file);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
      }
    }

    static WallpaperBackup ReadBackup(string path) {
      using (FileStream input = File.OpenRead(path)) {
        WallpaperBackup value = (WallpaperBackup)new DataContractJsonSerializer(
          typeof(WallpaperBackup)).ReadObject(input);
        // Any failed check throws an IOException and leaves the file in place.
        if (value == null || value.Version < 1 || value.Version > 2 ||
            value.Monitors == null || value.Monitors.Count == 0 ||
            value.Position < 0 || value.Position > 5 ||
            (value.Version == 2 && !value.Enabled.HasValue)) {
          throw new IOException(
            "Резервная копия обоев повреждена; она сохранена для ручного восстановления.");
        }
        foreach (MonitorWallpaper monitor in value.Monitors) {
          if (monitor == null || string.IsNullOrEmpty(monitor.DevicePath) ||
              monitor.WallpaperPath == null) {
            throw new IOException(
              "Резервная копия обоев содержит неполные данные.");
          }
        }
        return value;
      }
    }

    /// <summary>
    /// Writes to a temporary file, flushes it to disk, then swaps it in, so a crash mid-write
    /// leaves the old backup whole. File.Replace also keeps the earlier content as a .previous
    /// file.
    /// </summary>
    static void WriteBackupAtomically(string path, WallpaperBackup value) {
      string temp = path + ".tmp";
      using (FileStream output = new FileStream(
          temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
        new DataContractJsonSerializer(typeof(WallpaperBackup))
          .WriteObject(output, value);
        output.Flush(true);
      }
      if (File.Exists(path)) {
        File.Replace(temp, path, path + ".previous", true);
      } else {
        File.Move(temp, path);
      }
    }

    /// <summary>
    /// Every step is attempted even after a failure, so one disconnected monitor does not stop the
    /// other monitors or the position, color and enabled settings. The collected errors are thrown
    /// together at the end.
    /// </summary>
    static void RestoreToDesktop(IDesktopWallpaper desktop, WallpaperBackup backup) {
      var failures = new List<Exception>();
      foreach (MonitorWallpaper monitor in backup.Monitors) {
        try {
          desktop.SetWallpaper(monitor.DevicePath, monitor.WallpaperPath);
        } catch (Exception exception) {
          failures.Add(exception);
        }
      }
      try { desktop.SetPosition(backup.Position); } catch (Exception exception) {
        failures.Add(exception);
      }
      try {
        desktop.SetBackgroundColor(backup.BackgroundColor);
      } catch (Exception exception) {
        failures.Add(exception);
      }
      try {
        desktop.Enable(backup.Enabled ?? true);
      } catch (Exception exception) {
        failures.Add(exception);
      }
      if (failures.Count > 0) {
        throw new AggregateException(
          "Не все обои удалось восстановить. Резервная копия сохранена; повторите Restore-wallpaper.cmd после подключения мониторов.",
          failures);
      }
    }

    /// <summary>
    /// Releases the COM object once; later calls do nothing.
    /// </summary>
    public void Dispose() {
      if (disposed) {
        return;
      }
      disposed = true;
      if (desktop != null && Marshal.IsComObject(desktop)) {
        Marshal.FinalReleaseComObject(desktop);
      }
    }
  }
}
