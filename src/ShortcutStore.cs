/*
 * Keeps a list of shortcut items placed in two zones as JSON under a root directory, and moves,
 * copies or only references the files they point to. Each public mutation takes one lock, first
 * finishes any leftover move journal, changes Data in memory and saves. On a failed save it
 * restores the earlier in-memory state and undoes any file it moved or copied. Moves between the
 * desktop and the shortcuts folder are recorded in pending-move.json before the file is touched,
 * so Load and the next mutation can complete or discard an interrupted move.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace SovietRoom
{
    /// <summary>
    /// Root of room.json. ValidateData rejects it unless Version is 1 and Items is non-null.
    /// </summary>
    [DataContract]
    public sealed class RoomData
    {
        [DataMember] public int Version = 1;
        [DataMember] public List<ShortcutItem> Items = new List<ShortcutItem>();
        /// <summary>
        /// Written only when nonzero, so an omitted zoom reads back as 0. ReadData passes any other
        /// value through PocketLayout.NormalizeZoom.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public float CarpetZoom, BalconyZoom;
    }

    /// <summary>
    /// One placed item. Path is the file or folder it currently points to: the copy or moved file
    /// in the shortcuts folder, or the external target for a reference. OriginalPath is where it
    /// was imported from. X and Y must lie in 0..1.
    /// </summary>
    [DataContract]
    public sealed class ShortcutItem
    {
        [DataMember] public string Id, Name, Path;
        [DataMember] public string OriginalPath;
        [DataMember] public bool MovedFromDesktop;
        /// <summary>
        /// Omitted from JSON when false. IsReferenceOnly also treats any .exe item not moved from
        /// the desktop as a reference, whatever this flag says.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public bool ReferenceOnly;
        [DataMember] public ZoneId Zone;
        [DataMember] public float X, Y;
    }

    public sealed class ShortcutStore
    {
        public RoomData Data { get; private set; }
        public readonly string RootDirectory;
        readonly string desktopDirectory, shortcutDirectory, dataPath, backupPath, pendingMovePath;
        readonly object sync = new object();
        /// <summary>
        /// Set when Data came from room.json.bak because room.json was unreadable. The next Save
        /// then passes no backup path to File.Replace, so the good .bak copy is not overwritten by
        /// the broken primary.
        /// </summary>
        bool preserveRecoveredBackup;

        /// <summary>
        /// Both directories are canonicalized by LocalPath, so a relative, UNC or network path
        /// throws here. Only file names are fixed here; Data stays empty until Load.
        /// </summary>
        public ShortcutStore(string rootDirectory, string desktopDirectory)
        {
            RootDirectory = LocalPath(rootDirectory);
            this.desktopDirectory = LocalPath(desktopDirectory);
            shortcutDirectory = Path.Combine(RootDirectory, "shortcuts");
            dataPath = Path.Combine(RootDirectory, "room.json");
            backupPath = dataPath + ".bak";
            pendingMovePath = Path.Combine(RootDirectory, "pending-move.json");
            Data = new RoomData();
        }

        /// <summary>
        /// Tries room.json, then room.json.bak, and only then fails. Read errors matched by
        /// IsReadFailure fall through to the next file; anything else propagates. Each successful
        /// branch runs RecoverPendingMove afterwards, because recovery compares the journal against
        /// the loaded items.
        /// </summary>
        public void Load()
        {
            lock (sync)
            {
                // Neither file exists, so the room starts empty, unless a directory occupies the
                // room.json path.
                if (!File.Exists(dataPath) && !File.Exists(backupPath))
                {
                    if (Directory.Exists(dataPath)) throw new IOException("The room.json path is a directory.");
                    Data = new RoomData();
                    preserveRecoveredBackup = false;
                    RecoverPendingMove();
                    return;
                }
                // Holds the room.json error for the final exception, used when there is no backup
                // to fall back on.
                Exception primary = null;
                if (File.Exists(dataPath))
                {
                    RoomData loaded = null;
                    try { loaded = ReadData(dataPath); }
                    catch (Exception ex) { if (!IsReadFailure(ex)) throw; primary = ex; }
                    if (loaded != null) { Data = loaded; preserveRecoveredBackup = false; RecoverPendingMove(); return; }
                }

                // Reached when room.json is missing or unreadable. If the backup is unreadable
                // too, both files are left in place and the error wraps the backup failure.
                if (File.Exists(backupPath))
                {
                    try { Data = ReadData(backupPath); }
                    catch (Exception backupException) { if (!IsReadFailure(backupException)) throw; throw new InvalidDataException("Room data and its backup could not be read. Both files have been preserved.", backupException); }
                    preserveRecoveredBackup = true;
                    RecoverPendingMove();
                    return;
                }

                // Reached only when room.json existed, failed to read and has no backup; nothing
                // is deleted.
                throw new InvalidDataException("Room data could not be read. The original file has been preserved.", primary);
            }
        }

        /// <summary>
        /// Validates first, so bad in-memory data is never written. It writes a uniquely named temp
        /// file in the root, flushes it to disk, then swaps it in. With room.json present,
        /// File.Replace keeps the old file as room.json.bak; otherwise the temp file is just
        /// renamed. Callers in this class rely on Save throwing so they can roll back their
        /// in-memory changes.
        /// </summary>
        public void Save()
        {
            lock (sync)
            {
                ValidateData(Data);
                Directory.CreateDirectory(RootDirectory);
                string next = Path.Combine(RootDirectory, "room-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // CreateNew fails rather than overwrite a file that already has this name.
                    using (FileStream stream = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        new DataContractJsonSerializer(typeof(RoomData)).WriteObject(stream, Data);
                        // Flush(true) pushes the bytes to disk before the file is swapped in as
                        // room.json.
                        stream.Flush(true);
                    }
                    if (File.Exists(dataPath)) File.Replace(next, dataPath, preserveRecoveredBackup ? null : backupPath);
                    else File.Move(next, dataPath);
                    preserveRecoveredBackup = false;
                }
                finally
                {
                    // After a successful replace or move the temp file is gone, so this only
                    // removes a leftover after a failure. A failed delete is ignored so it cannot
                    // hide the original exception.
                    try { if (File.Exists(next)) File.Delete(next); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Adds an item for a file or folder, or repositions the item whose Path already equals the
        /// canonical source. With moveDesktopShortcut and a source directly on the desktop, the
        /// source itself is moved into the shortcuts folder under a journal. A .lnk or .url from
        /// elsewhere is copied there. Any other file or folder is only referenced in place.
        /// Coordinates are clamped by Position.
        /// </summary>
        public ShortcutItem Import(string path, ZoneId zone, float x, float y, bool moveDesktopShortcut)
        {
            lock (sync)
            {
                PrepareMutation();
                ValidateZone(zone);
                string source = ImportPath(path);
                bool desktopSource = moveDesktopShortcut && IsDesktopSource(source);
                // Only Path is compared, so a reference matches because its Path is the source
                // itself.
                foreach (ShortcutItem existing in Data.Items)
                {
                    if (SamePath(existing.Path, source))
                    {
                        // A desktop item already registered as a reference is turned into a moved
                        // item rather than duplicated. Any other match just gets a new zone and
                        // position through Move, which takes the same lock again; C# lock allows
                        // that on one thread.
                        if (desktopSource && IsReferenceOnly(existing)) return MoveDesktopReference(existing, source, zone, x, y);
                        Move(existing.Id, zone, x, y);
                        return existing;
                    }
                }

                bool directory = Directory.Exists(source);
                // Example: D:\Tools\app.exe from outside the desktop gives referenceOnly true, so
                // Path stays the source and nothing is copied. D:\Links\app.lnk gives false and is
                // copied. Desktop sources are never references here.
                bool referenceOnly = !desktopSource && (directory || !IsShortcutFile(source));
                string targetPath = source;
                if (!referenceOnly)
                {
                    Directory.CreateDirectory(shortcutDirectory);
                    // UniquePath skips existing files and paths already registered, so two imports
                    // of "Game.lnk" become "Game.lnk" and "Game (2).lnk".
                    targetPath = UniquePath(shortcutDirectory, Path.GetFileName(source));
                }

                // A shortcut file loses its extension ("Game.lnk" gives "Game"). Anything else,
                // including a folder, gets its last path segment from ReferenceName.
                ShortcutItem item = new ShortcutItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = !directory && IsShortcutFile(source) ? Path.GetFileNameWithoutExtension(source) : ReferenceName(source),
                    Path = targetPath,
                    OriginalPath = source,
                    MovedFromDesktop = desktopSource,
                    ReferenceOnly = referenceOnly,
                    Zone = zone,
                    X = Position(x),
                    Y = Position(y)
                };

                // The desktop move goes through the journal. File.Copy with overwrite false throws
                // instead of replacing an existing target.
                if (desktopSource)
                {
                    MoveWithJournal(item, source, targetPath, false);
                }
                else if (!referenceOnly)
                {
                    File.Copy(source, targetPath, false);
                }
                // Added before saving because Save writes Data as it stands.
                Data.Items.Add(item);
                // A desktop move uses CommitMovedData so the journal is cleared only after the new
                // data is saved. Copies and references need one Save.
                try { if (desktopSource) CommitMovedData(); else Save(); }
                catch (Exception saveException)
                {
                    // Rollback takes the item out of the list. A moved file goes back to the
                    // desktop and its journal is dropped; a copy is deleted; a reference needs no
                    // file undo.
                    Data.Items.Remove(item);
                    try
                    {
                        if (desktopSource)
                        {
                            MovePath(targetPath, source);
                            ClearPendingMove();
                        }
                        else if (!referenceOnly) File.Delete(targetPath);
                    }
                    catch (Exception rollbackException)
                    {
                        // If the undo fails too, both exceptions are kept and the message names
                        // where the file now sits.
                        throw new IOException("Saving failed and the desktop item could not be put back. It is recoverable at: " + targetPath, new AggregateException(saveException, rollbackException));
                    }
                    // Rethrows the original save exception with its stack intact.
                    throw;
                }
                return item;
            }
        }

        /// <summary>
        /// Turns an existing reference to a desktop file into a moved item, keeping its Id. The
        /// journal is written from a converted copy first, because ValidatePendingMove demands the
        /// final shape: not a reference, marked moved, Path on the target and OriginalPath on the
        /// source. Only after the file has moved is the registered item changed, with its old
        /// fields saved for rollback.
        /// </summary>
        ShortcutItem MoveDesktopReference(ShortcutItem item, string source, ZoneId zone, float x, float y)
        {
            Directory.CreateDirectory(shortcutDirectory);
            string target = UniquePath(shortcutDirectory, Path.GetFileName(source));
            ShortcutItem converted = CloneItem(item);
            converted.Path = target;
            converted.OriginalPath = source;
            converted.MovedFromDesktop = true;
            converted.ReferenceOnly = false;
            converted.Zone = zone;
            converted.X = Position(x);
            converted.Y = Position(y);
            MoveWithJournal(converted, source, target, false);

            string originalPath = item.Path, originalSource = item.OriginalPath;
            bool wasMoved = item.MovedFromDesktop, wasReference = item.ReferenceOnly;
            ZoneId originalZone = item.Zone;
            float originalX = item.X, originalY = item.Y;
            item.Path = target;
            item.OriginalPath = source;
            item.MovedFromDesktop = true;
            item.ReferenceOnly = false;
            item.Zone = zone;
            item.X = Position(x);
            item.Y = Position(y);
            try { CommitMovedData(); }
            catch (Exception saveException)
            {
                item.Path = originalPath;
                item.OriginalPath = originalSource;
                item.MovedFromDesktop = wasMoved;
                item.ReferenceOnly = wasReference;
                item.Zone = originalZone;
                item.X = originalX;
                item.Y = originalY;
                // Undo mirrors Import: move the file back and drop the journal, or name the target
                // if that fails.
                try { MovePath(target, source); ClearPendingMove(); }
                catch (Exception rollbackException)
                {
                    throw new IOException("Saving failed and the desktop item could not be put back. It is recoverable at: " + target, new AggregateException(saveException, rollbackException));
                }
                throw;
            }
            return item;
        }

        /// <summary>
        /// Changes only the zone and the clamped position, then saves. On failure the previous
        /// values are restored before the exception continues. Example: x = 1.4 and y = NaN store 1
        /// and 0.5.
        /// </summary>
        public void Move(string id, ZoneId zone, float x, float y)
        {
            lock (sync)
            {
                PrepareMutation();
                ValidateZone(zone);
                ShortcutItem item = Find(id);
                ZoneId previousZone = item.Zone;
                float previousX = item.X, previousY = item.Y;
                item.Zone = zone;
                item.X = Position(x);
                item.Y = Position(y);
                try { Save(); }
                catch { item.Zone = previousZone; item.X = previousX; item.Y = previousY; throw; }
            }
        }

        /// <summary>
        /// Replaces every position in one zone, plus its zoom, as a single saved change. positions
        /// must hold exactly the Ids of that zone's items, each with X and Y in 0..1. Unlike Move,
        /// out-of-range values are rejected, not clamped.
        /// </summary>
        public void SetPocketLayout(ZoneId zone, float zoom, IDictionary<string, PointF> positions)
        {
            lock (sync)
            {
                PrepareMutation();
                ValidateZone(zone);
                if (positions == null) throw new ArgumentNullException("positions");
                // Holds each zone item's old position, both to count the expected Ids and to
                // restore positions if the save fails.
                var known = new Dictionary<string, PointF>(StringComparer.Ordinal);
                foreach (ShortcutItem item in Data.Items)
                {
                    if (item.Zone != zone) continue;
                    PointF p;
                    if (!positions.TryGetValue(item.Id, out p) || float.IsNaN(p.X) || float.IsInfinity(p.X) || p.X < 0 || p.X > 1 || float.IsNaN(p.Y) || float.IsInfinity(p.Y) || p.Y < 0 || p.Y > 1)
                        throw new ArgumentException("The layout must contain valid positions for every item in its pocket.", "positions");
                    known.Add(item.Id, new PointF(item.X, item.Y));
                }
                // Every zone item was found in positions, so any extra entry makes the counts
                // differ. Example: two carpet items with three entries throws.
                if (positions.Count != known.Count) throw new ArgumentException("The layout contains an item outside its pocket.", "positions");
                // The zoom is captured before PocketLayout.SetZoom so the catch can put it back.
                float previousZoom = zone == ZoneId.Carpet ? Data.CarpetZoom : Data.BalconyZoom;
                foreach (ShortcutItem item in Data.Items)
                    if (item.Zone == zone)
                    {
                        PointF point = positions[item.Id];
                        item.X = point.X;
                        item.Y = point.Y;
                    }
                // Positions are applied only after all checks passed, so a rejected layout leaves
                // Data untouched.
                PocketLayout.SetZoom(Data, zone, zoom);
                try { Save(); }
                catch
                {
                    if (zone == ZoneId.Carpet) Data.CarpetZoom = previousZoom;
                    else Data.BalconyZoom = previousZoom;
                    foreach (ShortcutItem item in Data.Items)
                    {
                        PointF point;
                        if (known.TryGetValue(item.Id, out point)) { item.X = point.X; item.Y = point.Y; }
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Puts an item's file back on the desktop, unregisters it and returns the path it now has.
        /// A reference is just removed and its own path returned, with no file touched. A stored
        /// item directly in the shortcuts folder is moved back under a journal. One stored
        /// elsewhere is copied, and the stored file stays.
        /// </summary>
        public string ReturnToDesktop(string id)
        {
            lock (sync)
            {
                PrepareMutation();
                ShortcutItem item = Find(id);
                string current = LocalPath(item.Path);
                if (IsReferenceOnly(item)) { Remove(id); return current; }
                if (!File.Exists(current) && !Directory.Exists(current)) throw new FileNotFoundException("The stored desktop item is missing.", current);
                Directory.CreateDirectory(desktopDirectory);
                // The desktop name comes from OriginalPath when set, made unique so no desktop
                // file is overwritten: with "Game.lnk" already there, the result is "Game
                // (2).lnk".
                string restored = UniquePath(desktopDirectory, Path.GetFileName(item.OriginalPath ?? current));
                bool storedMove = SamePath(Path.GetDirectoryName(current), shortcutDirectory);
                if (storedMove) MoveWithJournal(item, current, restored, true);
                else File.Copy(current, restored, false);
                // The index is kept so a failed save puts the item back in the same place.
                int index = Data.Items.IndexOf(item);
                Data.Items.RemoveAt(index);
                try { if (storedMove) CommitMovedData(); else Save(); }
                catch (Exception saveException)
                {
                    Data.Items.Insert(index, item);
                    try
                    {
                        if (storedMove) { MovePath(restored, current); ClearPendingMove(); }
                        else File.Delete(restored);
                    }
                    catch (Exception rollbackException)
                    {
                        throw new IOException("Saving failed and the shortcut is recoverable at: " + restored, new AggregateException(saveException, rollbackException));
                    }
                    throw;
                }
                return restored;
            }
        }

        /// <summary>
        /// Unregisters an item without touching any file. A failed save reinserts it at its old
        /// index.
        /// </summary>
        public void Remove(string id)
        {
            lock (sync)
            {
                PrepareMutation();
                ShortcutItem item = Find(id);
                int index = Data.Items.IndexOf(item);
                Data.Items.RemoveAt(index);
                try { Save(); }
                catch { Data.Items.Insert(index, item); throw; }
            }
        }

        /// <summary>
        /// Field-by-field copy, so a journal entry or a recovered item is a separate object from
        /// the one in Data.Items.
        /// </summary>
        static ShortcutItem CloneItem(ShortcutItem item)
        {
            return new ShortcutItem
            {
                Id = item.Id,
                Name = item.Name,
                Path = item.Path,
                OriginalPath = item.OriginalPath,
                MovedFromDesktop = item.MovedFromDesktop,
                ReferenceOnly = item.ReferenceOnly,
                Zone = item.Zone,
                X = item.X,
                Y = item.Y
            };
        }

        /// <summary>
        /// Each public mutation starts here. A leftover journal is replayed first. If the journal
        /// still exists afterwards, because its cleanup swallows errors, the mutation is refused,
        /// since WritePendingMove allows only one journal.
        /// </summary>
        void PrepareMutation()
        {
            RecoverPendingMove();
            if (PathExists(pendingMovePath)) throw new IOException("Не удалось закрыть журнал предыдущего перемещения. Перезапустите SovietRoom; файлы сохранены.");
        }

        /// <summary>
        /// The journal is written before the move, so an interruption between the two leaves a
        /// record of both ends.
        /// </summary>
        void MoveWithJournal(ShortcutItem item, string source, string target, bool returning)
        {
            WritePendingMove(item, source, target, returning);
            try
            {
                MovePath(source, target);
            }
            catch
            {
                // If the source is still there or the target is absent, the move did not happen,
                // and the journal is dropped so recovery is not misled. If the target exists and
                // the source is gone, the journal stays for RecoverPendingMove.
                if (PathExists(source) || !PathExists(target)) ClearPendingMove();
                throw;
            }
        }

        /// <summary>
        /// Builds the journal from a clone of the item, validates it, writes it to a temp file
        /// flushed to disk, then renames it into place. File.Move fails if a journal appeared in
        /// the meantime, so an existing journal is not overwritten.
        /// </summary>
        void WritePendingMove(ShortcutItem item, string source, string target, bool returning)
        {
            if (PathExists(pendingMovePath)) throw new IOException("Не удалось завершить журнал предыдущего перемещения. Перезапустите SovietRoom; файлы сохранены.");
            Directory.CreateDirectory(RootDirectory);
            string next = Path.Combine(RootDirectory, "pending-move-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                PendingMove pending = new PendingMove { Item = CloneItem(item), Source = source, Target = target, Returning = returning };
                ValidatePendingMove(pending);
                using (FileStream stream = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new DataContractJsonSerializer(typeof(PendingMove)).WriteObject(stream, pending);
                    stream.Flush(true);
                }
                File.Move(next, pendingMovePath);
            }
            finally
            {
                try { if (File.Exists(next)) File.Delete(next); }
                catch { }
            }
        }

        /// <summary>
        /// Checks that a journal describes a move between the shortcuts folder and the desktop.
        /// Example: an import has Source on the desktop and Target in the shortcuts folder, with
        /// Item.Path equal to Target; a return swaps the two ends, with Item.Path equal to Source.
        /// </summary>
        void ValidatePendingMove(PendingMove pending)
        {
            if (pending == null || pending.Version != 1 || pending.Item == null) throw new InvalidDataException("The pending move journal is incomplete.");
            string source = LocalPath(pending.Source), target = LocalPath(pending.Target);
            // The item is checked by wrapping it in a one-item RoomData, reusing ValidateData's
            // Id, zone, path and coordinate rules.
            RoomData data = new RoomData();
            data.Items.Add(pending.Item);
            ValidateData(data);
            string storedPath = pending.Returning ? source : target;
            string desktopPath = pending.Returning ? target : source;
            // Imports must also carry MovedFromDesktop and an OriginalPath equal to Source;
            // returns are not checked for these.
            if (IsReferenceOnly(pending.Item) || !SamePath(pending.Item.Path, storedPath) ||
                !SamePath(Path.GetDirectoryName(storedPath), shortcutDirectory) || !IsDesktopSource(desktopPath) ||
                !pending.Returning && (!pending.Item.MovedFromDesktop || !SamePath(pending.Item.OriginalPath, source)))
                throw new InvalidDataException("The pending move must connect room storage to the personal desktop.");
        }

        /// <summary>
        /// Reconciles the journal with Data and the disk after an interruption. The cases run in
        /// this order: both move and data are done, so only the final commit is left; a return
        /// whose source still exists never moved; a target that exists means the move happened but
        /// the data was not saved; a source that exists means an import never moved. Otherwise both
        /// ends are gone and the journal is kept.
        /// </summary>
        void RecoverPendingMove()
        {
            if (!File.Exists(pendingMovePath))
            {
                if (Directory.Exists(pendingMovePath)) throw new IOException("The pending move journal path is a directory.");
                return;
            }
            PendingMove pending;
            using (FileStream stream = new FileStream(pendingMovePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                pending = (PendingMove)new DataContractJsonSerializer(typeof(PendingMove)).ReadObject(stream);
            ValidatePendingMove(pending);
            // Matched by Id with ordinal comparison; existing may be null.
            ShortcutItem existing = Data.Items.Find(value => value.Id == pending.Item.Id);

            // Done states: for a return, the item is gone from Data, the target exists and the
            // source does not. For an import, the item already points at the target as a
            // non-reference. CommitMovedData then saves again and clears the journal.
            if (pending.Returning ? existing == null && PathExists(pending.Target) && !PathExists(pending.Source) : existing != null && SamePath(existing.Path, pending.Target) && !IsReferenceOnly(existing))
            {
                CommitMovedData();
                return;
            }
            // A return that never moved: an item missing from Data is registered again from the
            // journal, and one still pointing at the source needs only the journal cleared.
            if (pending.Returning && PathExists(pending.Source))
            {
                if (existing == null)
                {
                    Data.Items.Add(CloneItem(pending.Item));
                    CommitMovedData();
                }
                else if (SamePath(existing.Path, pending.Source)) ClearPendingMove();
                else throw new InvalidDataException("The pending return no longer matches its registered item.");
                return;
            }
            // The move happened but Data was not saved. A return drops the item. An import adds
            // the journal's item, or puts it in place of the reference it was upgrading.
            if (PathExists(pending.Target))
            {
                if (pending.Returning) { if (!SamePath(existing.Path, pending.Source)) throw new InvalidDataException("The pending return no longer matches its registered item."); Data.Items.Remove(existing); }
                else if (existing == null) Data.Items.Add(CloneItem(pending.Item));
                else if (IsReferenceOnly(existing) && SamePath(existing.Path, pending.Source)) Data.Items[Data.Items.IndexOf(existing)] = CloneItem(pending.Item);
                else throw new InvalidDataException("The pending import no longer matches its registered reference.");
                CommitMovedData();
                return;
            }
            // An import whose source is still there never moved, so the journal is dropped.
            if (PathExists(pending.Source)) { ClearPendingMove(); return; }
            // Neither end exists; the journal file is kept so the item can be traced by hand.
            throw new FileNotFoundException("Не найден объект незавершённого перемещения. Журнал сохранён для восстановления: " + pendingMovePath);
        }

        /// <summary>
        /// The first Save records the move and may throw, which callers treat as failure and roll
        /// back. The second runs only after the first succeeded. Because File.Replace turns the
        /// previous room.json into the backup, both room.json and room.json.bak then hold the
        /// post-move data before the journal is deleted.
        /// </summary>
        void CommitMovedData()
        {
            Save();
            // The journal remains if this final cleanup write fails; startup recovery can finish it.
            try { Save(); ClearPendingMove(); }
            catch { }
        }

        /// <summary>
        /// Errors are swallowed, so a caller that needs the journal gone checks PathExists
        /// afterwards, as PrepareMutation does.
        /// </summary>
        void ClearPendingMove() { try { if (File.Exists(pendingMovePath)) File.Delete(pendingMovePath); } catch { } }
        static bool PathExists(string path) { return File.Exists(path) || Directory.Exists(path); }

        /// <summary>
        /// Ordinal, case-sensitive Id lookup; an unknown Id throws ArgumentException.
        /// </summary>
        ShortcutItem Find(string id)
        {
            foreach (ShortcutItem item in Data.Items) if (string.Equals(item.Id, id, StringComparison.Ordinal)) return item;
            throw new ArgumentException("No shortcut has this identifier.", "id");
        }

        /// <summary>
        /// Deserializes and validates one data file. Load sorts any exception from here through
        /// IsReadFailure.
        /// </summary>
        RoomData ReadData(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                RoomData loaded = (RoomData)new DataContractJsonSerializer(typeof(RoomData)).ReadObject(stream);
                ValidateData(loaded);
                // A zero zoom is left as read; any other value is normalized by PocketLayout.
                if (loaded.CarpetZoom != 0) loaded.CarpetZoom = PocketLayout.NormalizeZoom(loaded.CarpetZoom);
                if (loaded.BalconyZoom != 0) loaded.BalconyZoom = PocketLayout.NormalizeZoom(loaded.BalconyZoom);
                return loaded;
            }
        }

        /// <summary>
        /// Rejects data with missing or duplicate Ids, unknown zones or coordinates outside 0..1,
        /// and checks paths by kind. References and moved items need local absolute paths, and a
        /// moved item must sit directly in the shortcuts folder. Every other item must use .lnk,
        /// .url or .exe. A bad path throws ArgumentException from LocalPath or AllowedPath, which
        /// Load counts as a read failure.
        /// </summary>
        void ValidateData(RoomData data)
        {
            if (data == null || data.Version != 1 || data.Items == null) throw new InvalidDataException("Unsupported or incomplete room data.");
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (ShortcutItem item in data.Items)
            {
                // HashSet.Add returns false on a repeat, so duplicate Ids are caught in the same
                // check.
                if (item == null || string.IsNullOrWhiteSpace(item.Id) || !identifiers.Add(item.Id)) throw new InvalidDataException("Shortcut identifiers are missing or duplicated.");
                ValidateZone(item.Zone);
                if (IsReferenceOnly(item))
                {
                    // Called only to validate; the results are discarded.
                    LocalPath(item.Path);
                    LocalPath(item.OriginalPath);
                    if (item.MovedFromDesktop) throw new InvalidDataException("An external reference cannot be a moved desktop shortcut.");
                }
                else if (item.MovedFromDesktop)
                {
                    string storedPath = LocalPath(item.Path);
                    LocalPath(item.OriginalPath);
                    if (!SamePath(Path.GetDirectoryName(storedPath), shortcutDirectory)) throw new InvalidDataException("A moved desktop item must remain inside room storage.");
                }
                else
                {
                    AllowedPath(item.Path); AllowedPath(item.OriginalPath);
                }
                if (float.IsNaN(item.X) || float.IsInfinity(item.X) || item.X < 0 || item.X > 1 || float.IsNaN(item.Y) || float.IsInfinity(item.Y) || item.Y < 0 || item.Y > 1)
                    throw new InvalidDataException("Shortcut coordinates are outside the room.");
            }
        }

        /// <summary>
        /// These exception types mean a data file is unreadable. XmlException can come from the
        /// JSON reader, which DataContractJsonSerializer builds on XML readers.
        /// </summary>
        static bool IsReadFailure(Exception ex)
        {
            return ex is IOException || ex is SerializationException || ex is ArgumentException || ex is UnauthorizedAccessException || ex is XmlException;
        }

        /// <summary>
        /// Only Carpet and Balcony pass; any other enum value, including an undefined number cast
        /// to ZoneId, throws.
        /// </summary>
        static void ValidateZone(ZoneId zone) { if (zone != ZoneId.Carpet && zone != ZoneId.Balcony) throw new ArgumentOutOfRangeException("zone", "Unknown shortcut zone."); }
        /// <summary>
        /// NaN becomes the centre, 0.5, and other values clamp to 0..1, so -3 gives 0 and 7 gives
        /// 1.
        /// </summary>
        static float Position(float value) { if (float.IsNaN(value)) return 0.5f; return Math.Max(0f, Math.Min(1f, value)); }

        /// <summary>
        /// Accepts only absolute paths on a local drive and returns them in full form. Paths
        /// starting with two slashes or two backslashes are rejected. Drive-relative forms such as
        /// "C:" and "C:notes" are rejected. "C:\a\..\b" becomes "C:\b". Where the separator is a
        /// backslash, a drive reporting DriveType.Network is rejected too.
        /// </summary>
        static string LocalPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
                throw new ArgumentException("Choose an absolute path on a local drive.", "path");
            if (path.Length >= 2 && path[1] == ':' && (path.Length < 3 || (path[2] != '\\' && path[2] != '/')))
                throw new ArgumentException("Drive-relative paths are not supported.", "path");
            string full = Path.GetFullPath(path);
            if (Path.DirectorySeparatorChar == '\\' &&
                new DriveInfo(Path.GetPathRoot(full)).DriveType == DriveType.Network) throw new ArgumentException("Network drives are not supported.", "path");
            return full;
        }

        /// <summary>
        /// LocalPath plus a case-insensitive extension check: "App.EXE" passes and "notes.txt"
        /// throws.
        /// </summary>
        static string AllowedPath(string path)
        {
            string fullPath = LocalPath(path);
            string extension = Path.GetExtension(fullPath);
            if (!string.Equals(extension, ".lnk", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".url", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Supported file types are .lnk, .url, and .exe.", "path");
            return fullPath;
        }

        /// <summary>
        /// Non-throwing form of ImportPath for callers that need a reason code.
        /// FileNotFoundException derives from IOException, so its handler must come first to get
        /// its own reason. canonical stays null on failure.
        /// </summary>
        public static bool TryValidateImportPath(string path, out string canonical, out string reason)
        {
            canonical = null;
            try
            {
                canonical = ImportPath(path);
                reason = "accepted";
                return true;
            }
            catch (FileNotFoundException) { reason = "missing-file-or-directory"; }
            catch (ArgumentException) { reason = "invalid-path-data"; }
            catch (NotSupportedException) { reason = "invalid-path-data"; }
            catch (UnauthorizedAccessException) { reason = "inaccessible-path"; }
            catch (System.Security.SecurityException) { reason = "inaccessible-path"; }
            catch (IOException) { reason = "inaccessible-path"; }
            return false;
        }

        /// <summary>
        /// The path must exist as a file or folder. A drive root keeps its separator ("D:\");
        /// anything else loses trailing separators ("D:\Games\" gives "D:\Games"), so SamePath
        /// comparisons line up.
        /// </summary>
        static string ImportPath(string path)
        {
            string fullPath = LocalPath(path);
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath)) throw new FileNotFoundException("The selected file or folder does not exist.", fullPath);
            string root = Path.GetPathRoot(fullPath);
            return SamePath(fullPath, root) ? root : fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// True only when the path sits directly in the desktop folder, not in a subfolder. Path
        /// errors return false instead of throwing. A drive root has no parent directory, so it
        /// never counts.
        /// </summary>
        public bool IsDesktopSource(string path)
        {
            try
            {
                string fullPath = LocalPath(path);
                string root = Path.GetPathRoot(fullPath);
                if (!SamePath(fullPath, root)) fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return SamePath(Path.GetDirectoryName(fullPath), desktopDirectory);
            }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// An item is a reference if it is flagged, or if it is an .exe that was not moved from the
        /// desktop.
        /// </summary>
        public static bool IsReferenceOnly(ShortcutItem item)
        {
            return item != null && (item.ReferenceOnly || (!item.MovedFromDesktop && IsExecutable(item.Path)));
        }

        /// <summary>
        /// The same drive is judged by comparing path roots, ignoring case. A file may cross drives
        /// only if it is a .lnk or .url. A folder must stay on one drive, since Directory.Move does
        /// not cross volumes, and a failed folder move is rethrown with the original as its inner
        /// exception.
        /// </summary>
        static void MovePath(string source, string target)
        {
            bool sameDrive = string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase);
            if (!Directory.Exists(source))
            {
                if (!sameDrive && !IsShortcutFile(source)) throw new IOException("Файл можно убрать в комнату, только если рабочий стол и хранилище находятся на одном диске. Создайте на рабочем столе ярлык файла и перенесите ярлык.");
                File.Move(source, target);
                return;
            }
            if (!sameDrive) throw new IOException("Папку можно убрать в комнату, только если рабочий стол и хранилище комнаты находятся на одном диске. Создайте на рабочем столе ярлык этой папки и перенесите ярлык.");
            try { Directory.Move(source, target); }
            catch (IOException ex) { throw new IOException("Не удалось переместить папку. Проверьте, что рабочий стол и хранилище находятся на одном диске и папка не занята. Папка сохранена; можно перенести её ярлык вместо самой папки.", ex); }
        }

        internal static bool IsShortcutFile(string path)
        {
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".lnk", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".url", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the last path segment after trimming separators. If there is none, as for a drive
        /// root, the whole path is used.
        /// </summary>
        static string ReferenceName(string path)
        {
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(name) ? path : name;
        }

        static bool IsExecutable(string path)
        {
            return string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Textual comparison only: it ignores case and trailing separators but does not resolve
        /// "..", so callers pass canonical paths. A null on either side is never equal.
        /// </summary>
        static bool SamePath(string first, string second)
        {
            if (first == null || second == null) return false;
            return string.Equals(first.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                second.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the plain name if free, otherwise the first "name (n).ext" from n = 2 upward
        /// that exists neither on disk nor in Data. Example: with "Game.lnk" taken, the result is
        /// "Game (2).lnk", then "Game (3).lnk".
        /// </summary>
        string UniquePath(string directory, string fileName)
        {
            string candidate = Path.Combine(directory, fileName);
            string basis = Path.GetFileNameWithoutExtension(fileName), extension = Path.GetExtension(fileName);
            int number = 2;
            while (File.Exists(candidate) || Directory.Exists(candidate) || RegisteredPath(candidate))
            {
                candidate = Path.Combine(directory, basis + " (" + number++ + ")" + extension);
            }
            return candidate;
        }

        bool RegisteredPath(string path)
        {
            foreach (ShortcutItem item in Data.Items) if (SamePath(item.Path, path)) return true;
            return false;
        }

        /// <summary>
        /// Journal record kept in pending-move.json. Source and Target are the two ends of the
        /// move, and Returning marks a move from the shortcuts folder back to the desktop. Item is
        /// the entry to register after an import, or the one a return removes.
        /// </summary>
        [DataContract]
        sealed class PendingMove
        {
            [DataMember] public int Version = 1;
            [DataMember] public string Source;
            [DataMember] public string Target;
            [DataMember] public bool Returning;
            [DataMember] public ShortcutItem Item;
        }
    }
}
