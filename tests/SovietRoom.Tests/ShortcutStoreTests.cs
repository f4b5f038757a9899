/*
 * Tests the shortcut store against temporary folders created for each test: a data folder for the
 * store, a desktop folder, and an unrelated folder that the tests write files into. Store() builds
 * a store and calls Load before returning it, so building a second store reads back what the first
 * one saved. The cases cover import by kind of path, importing a known path again, returning an
 * item to the desktop, validating a pocket layout, loading from a backup, and finishing a move
 * left in a pending journal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Xunit;

namespace SovietRoom.Tests
{
    /// <summary>
    /// Each test has temporary folders standing for the data folder and the desktop.
    /// </summary>
    public class ShortcutStoreTests : IDisposable
    {
        private readonly string root;
        private readonly string data;
        private readonly string desktop;
        private readonly string elsewhere;

        /// <summary>
        /// Only desktop and elsewhere are created here; the data folder is left for the store to
        /// create, and one test creates it itself.
        /// </summary>
        public ShortcutStoreTests()
        {
            root = Path.Combine(Path.GetTempPath(), "sovietroom-store-" + Guid.NewGuid().ToString("N"));
            data = Path.Combine(root, "data");
            desktop = Path.Combine(root, "desktop");
            elsewhere = Path.Combine(root, "elsewhere");
            Directory.CreateDirectory(desktop);
            Directory.CreateDirectory(elsewhere);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes the file's own name as its content and returns the full path.
        /// </summary>
        private string Touch(string directory, string name)
        {
            string path = Path.Combine(directory, name);
            File.WriteAllText(path, name);
            return path;
        }

        private ShortcutStore Store()
        {
            ShortcutStore store = new ShortcutStore(data, desktop);
            store.Load();
            return store;
        }

        [Fact]
        public void ImportMovesDesktopShortcutsCopiesOthersAndReferencesTheRest()
        {
            ShortcutStore store = Store();
            string onDesktop = Touch(desktop, "a.lnk");
            // A shortcut on the desktop is moved into data/shortcuts under its own name and
            // flagged MovedFromDesktop.
            ShortcutItem moved = store.Import(onDesktop, ZoneId.Carpet, 0.7f, 0.3f, true);
            Assert.True(moved.MovedFromDesktop);
            Assert.False(File.Exists(onDesktop));
            Assert.Equal(Path.Combine(data, "shortcuts", "a.lnk"), moved.Path);
            Assert.True(File.Exists(moved.Path));

            // A .url file outside the desktop is copied: the source stays, the copy gets a new
            // path, and the item is not reference-only.
            string shortcut = Touch(elsewhere, "b.url");
            ShortcutItem copied = store.Import(shortcut, ZoneId.Carpet, 0.7f, 0.3f, true);
            Assert.True(File.Exists(shortcut));
            Assert.True(File.Exists(copied.Path));
            Assert.NotEqual(shortcut, copied.Path);
            Assert.False(ShortcutStore.IsReferenceOnly(copied));

            // A plain document and a folder stay where they are and are kept as references to
            // their original paths.
            string document = Touch(elsewhere, "c.txt");
            Assert.True(ShortcutStore.IsReferenceOnly(store.Import(document, ZoneId.Balcony, 0.7f, 0.7f, true)));
            ShortcutItem folder = store.Import(elsewhere, ZoneId.Balcony, 0.7f, 0.7f, true);
            Assert.True(ShortcutStore.IsReferenceOnly(folder));
            Assert.Equal(elsewhere, folder.Path);
            Assert.True(File.Exists(document));
        }

        [Fact]
        public void ImportingAPathAlreadyInTheRoomMovesThatItem()
        {
            ShortcutStore store = Store();
            string document = Touch(elsewhere, "c.txt");
            ShortcutItem first = store.Import(document, ZoneId.Carpet, 0.7f, 0.3f, true);
            // Importing the same path again returns the same instance and moves it to the new zone
            // and position instead of adding a second item.
            ShortcutItem again = store.Import(document, ZoneId.Balcony, 0.6f, 0.6f, true);
            Assert.Same(first, again);
            Assert.Single(store.Data.Items);
            Assert.Equal(ZoneId.Balcony, first.Zone);
            Assert.Equal(0.6f, first.X);
        }

        [Fact]
        public void ReturnToDesktopTakesAFreeNameAndOnlyRemovesAReference()
        {
            ShortcutStore store = Store();
            ShortcutItem moved = store.Import(Touch(desktop, "a.lnk"), ZoneId.Carpet, 0.7f, 0.3f, true);
            // Taking the original name again forces the return to choose a free name; the test
            // expects the suffix " (2)" before the extension.
            Touch(desktop, "a.lnk");
            string restored = store.ReturnToDesktop(moved.Id);
            Assert.Equal(Path.Combine(desktop, "a (2).lnk"), restored);
            Assert.True(File.Exists(restored));
            Assert.False(File.Exists(moved.Path));

            string document = Touch(elsewhere, "c.txt");
            ShortcutItem reference = store.Import(document, ZoneId.Carpet, 0.7f, 0.3f, true);
            // For a reference item, ReturnToDesktop returns the original path, leaves the file in
            // place, copies nothing to the desktop and removes the item from the room.
            Assert.Equal(document, store.ReturnToDesktop(reference.Id));
            Assert.True(File.Exists(document));
            Assert.False(File.Exists(Path.Combine(desktop, "c.txt")));
            Assert.Empty(store.Data.Items);
        }

        [Fact]
        public void SetPocketLayoutRefusesAnIncompleteForeignOrOutOfRangeLayout()
        {
            ShortcutStore store = Store();
            ShortcutItem a = store.Import(Touch(elsewhere, "a.txt"), ZoneId.Carpet, 0.7f, 0.3f, true);
            ShortcutItem b = store.Import(Touch(elsewhere, "b.txt"), ZoneId.Balcony, 0.7f, 0.7f, true);
            List<Dictionary<string, PointF>> refused = new List<Dictionary<string, PointF>>();
            // Three layouts that must be refused: an empty one that leaves out item a, one that
            // includes b from the balcony, and one with an X of 1.2, outside 0 to 1.
            refused.Add(new Dictionary<string, PointF>());
            refused.Add(new Dictionary<string, PointF> { { a.Id, new PointF(0.8f, 0.4f) }, { b.Id, new PointF(0.8f, 0.4f) } });
            refused.Add(new Dictionary<string, PointF> { { a.Id, new PointF(1.2f, 0.4f) } });
            foreach (Dictionary<string, PointF> layout in refused)
            {
                // Each refusal throws ArgumentException and changes nothing: a keeps X 0.7 and the
                // carpet zoom stays 1.
                Assert.Throws<ArgumentException>(delegate { store.SetPocketLayout(ZoneId.Carpet, 2f, layout); });
                Assert.Equal(0.7f, a.X);
                Assert.Equal(1f, PocketLayout.GetZoom(store.Data, ZoneId.Carpet));
            }
            store.SetPocketLayout(ZoneId.Carpet, 2f, new Dictionary<string, PointF> { { a.Id, new PointF(0.8f, 0.4f) } });
            Assert.Equal(0.8f, a.X);
            // A fresh store reads zoom 2 from disk, so SetPocketLayout persists the layout without
            // any explicit Save call.
            Assert.Equal(2f, Store().Data.CarpetZoom);
        }

        [Fact]
        public void SaveThenLoadKeepsTheRoomAndADamagedFileLoadsFromItsBackup()
        {
            ShortcutStore store = Store();
            store.Import(Touch(elsewhere, "a.txt"), ZoneId.Carpet, 0.7f, 0.3f, true);
            store.Save();
            Assert.Equal("a.txt", Assert.Single(Store().Data.Items).Name);

            string main = Path.Combine(data, "room.json");
            // With room.json damaged, Load must fall back to room.json.bak, which the earlier Save
            // left behind.
            File.WriteAllText(main, "{ damaged");
            Assert.Equal("a.txt", Assert.Single(Store().Data.Items).Name);

            File.WriteAllText(main + ".bak", "{ damaged too");
            // With both files damaged, Load throws InvalidDataException and leaves both files'
            // contents untouched.
            Assert.Throws<InvalidDataException>(delegate { Store(); });
            Assert.Equal("{ damaged", File.ReadAllText(main));
            Assert.Equal("{ damaged too", File.ReadAllText(main + ".bak"));
        }

        [Fact]
        public void LoadFinishesAMoveWhoseFileAlreadyReachedTheRoom()
        {
            string source = Path.Combine(desktop, "a.lnk");
            string target = Path.Combine(data, "shortcuts", "a.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, "a");
            ShortcutItem item = new ShortcutItem { Id = "moved", Name = "a", Path = target, OriginalPath = source, MovedFromDesktop = true, Zone = ZoneId.Carpet, X = 0.7f, Y = 0.3f };
            MemoryStream serialized = new MemoryStream();
            new DataContractJsonSerializer(typeof(ShortcutItem)).WriteObject(serialized, item);
            // A hand-built pending-move.json holds the item serialized by
            // DataContractJsonSerializer, the desktop source, and a target that already holds the
            // file, as a move that stopped after the file arrived.
            string journal = "{\"Item\":" + Encoding.UTF8.GetString(serialized.ToArray()) +
                ",\"Returning\":false,\"Source\":\"" + source + "\",\"Target\":\"" + target + "\",\"Version\":1}";
            File.WriteAllText(Path.Combine(data, "pending-move.json"), journal);

            ShortcutStore store = Store();
            Assert.Equal(target, Assert.Single(store.Data.Items).Path);
            // Loading adds the item and deletes the journal, and a second load still finds one
            // item, so the finished move is saved and not applied again.
            Assert.False(File.Exists(Path.Combine(data, "pending-move.json")));
            Assert.Single(Store().Data.Items);
        }
    }
}
