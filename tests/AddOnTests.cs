using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using AlibreHost;
using EvsaVioAlibre.Export;
using EvsaVioAlibre.Ui;
using Xunit;

namespace EvsaVio.Tests
{
    public class AddOnTests : IDisposable
    {
        private static Mesh ReadBack(string path) => StlReader.Read(File.ReadAllBytes(path));

        private static string[] ExportFolders() => Directory.GetDirectories(Path.GetTempPath(), "EvsaVioAlibre_*");
        /// <summary>
        /// xUnit creates a new instance for each test, so this listing is taken just before each
        /// test runs.
        /// </summary>
        private readonly string[] _foldersBefore = ExportFolders();

        /// <summary>Deletes the export folders that the test made.</summary>
        public void Dispose()
        {
            // Except leaves only the folders that appeared during this test, so folders that
            // already existed are kept.
            foreach (string dir in ExportFolders().Except(_foldersBefore)) Directory.Delete(dir, true);
        }

        [Fact]
        public void HostBuildsTheEvsaVioMenuFromTheLoadedAddOn()
        {
            var session = DesignSession.Open(new[] { Fixtures.Stl("cube") }, new string[0]);
            var tree = Ui.Run(() =>
            {
                using (var w = new HostWindow(session))
                {
                    w.Show();
                    // The casts follow the menu the add-on reports: the top item, its first
                    // submenu and that submenu's first command. Their texts are compared below.
                    var root = (ToolStripMenuItem)w.MainMenuStrip.Items[0];
                    var export = (ToolStripMenuItem)root.DropDownItems[0];
                    var send = (ToolStripMenuItem)export.DropDownItems[0];
                    // Only the presence of the image is checked; the host sets it only when the
                    // icon file exists beside the add-on assembly.
                    return new[] { root.Text, export.Text, send.Text, send.ToolTipText, send.Image != null ? "icon" : "" };
                }
            });
            Assert.Equal(new[] { "EvsaVio", "Export", "Send to EvsaVio", "Export the active part/assembly and open it in EvsaVio", "icon" }, tree);
        }

        [Fact]
        public void SendWithNoOpenDesignShowsAMessageAndNoDialog()
        {
            // With a null session the host gives the add-on an empty session identifier for the
            // menu state and the command.
            var host = Ui.Run(() => { var w = new HostWindow(null); w.Show(); return w; });
            var send = Ui.Run(() => ((ToolStripMenuItem)((ToolStripMenuItem)host.MainMenuStrip.Items[0]).DropDownItems[0]).DropDownItems[0]);
            bool returned = false;
            // The click is queued with BeginInvoke instead of being run inside this call. The wait
            // below can therefore find the message form while the click handler has not yet
            // returned, and returned becomes true only after the command comes back.
            Ui.Run(() => host.BeginInvoke(new Action(() => { send.PerformClick(); returned = true; })));
            var box = Ui.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "EvsaVio"), f => f != null, 10);
            var texts = Ui.Run(() =>
            {
                // The message text is read from the form's non-public string fields. Every string
                // field is collected, and the assertion below needs only one of them to match.
                var fields = box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(box)).OfType<string>().ToArray();
                box.Close();
                return fields;
            });
            Assert.Contains("Open a part or assembly first, then use Send to EvsaVio.", texts);
            // The command returns once the message is closed: no Send dialog follows it.
            Ui.WaitFor(() => returned, done => done, 10);
            Ui.Run(() => { host.Dispose(); return 0; });
        }

        [Fact]
        public void PartExportsAsStlAndAs3mf()
        {
            var part = Fixtures.Open(new[] { "cube" });
            var stl = AlibreExporter.Export(part, new ExportOptions { Format = "stl" }, null);
            Assert.Equal("cube.stl", Path.GetFileName(stl.Files.Single()));
            // The cube's six square faces give 12 triangles.
            Assert.Equal(12, ReadBack(stl.Files[0]).TriangleCount);

            var threeMf = AlibreExporter.Export(part, new ExportOptions { Format = "3mf" }, null);
            Assert.Equal("cube.3mf", Path.GetFileName(threeMf.Files.Single()));
            using (var zip = ZipFile.OpenRead(threeMf.Files[0]))
            {
                Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
                var rels = XDocument.Load(zip.GetEntry("_rels/.rels").Open());
                Assert.Equal("/3D/3dmodel.model", rels.Root.Elements().Single().Attribute("Target").Value);
                var model = XDocument.Load(zip.GetEntry("3D/3dmodel.model").Open()).Root;
                XNamespace ns = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
                Assert.Equal("millimeter", model.Attribute("unit").Value);
                Assert.Equal(12, model.Descendants(ns + "triangle").Count());
                // The cube fixture's largest x is 20 mm, the same 20 mm edge that
                // DialogShowsTheOpenDesign checks as the size.
                Assert.Equal(20.0, model.Descendants(ns + "vertex").Max(v => double.Parse(v.Attribute("x").Value, System.Globalization.CultureInfo.InvariantCulture)));
            }
            // No raw STL is left beside the 3MF.
            Assert.Single(Directory.GetFiles(threeMf.TempDir));
        }

        [Fact]
        public void EveryConfigurationGetsAFileAndTheActiveOneIsRestored()
        {
            var part = Fixtures.Open(new[] { "cube" }, "Short", "Long");
            // Long is made active first, so the final assertion shows that the exporter restores
            // the configuration it found, not just the first one.
            part.ActiveConfiguration = part.Configurations.Item("Long");
            var result = AlibreExporter.Export(part, new ExportOptions { ExportAllConfigs = true }, null);
            // The files are named part_configuration, in the order the configurations were given
            // when the session was opened.
            Assert.Equal(new[] { "cube_Short.stl", "cube_Long.stl" }, result.Files.Select(Path.GetFileName));
            Assert.Equal("Long", part.ActiveConfiguration.Name);
        }

        [Fact]
        public void ChosenComponentsGoInOneFileWithTheOthersHiddenOnlyDuringExport()
        {
            var asm = (AssemblySession)Fixtures.Open(new[] { "cube", "bar" });
            // Index 1 is the second component, bar, so the file must hold only its 12 triangles.
            // Afterwards every occurrence must be visible again.
            var result = AlibreExporter.Export(asm, new ExportOptions { SelectedObjects = { 1 } }, null);
            var mesh = ReadBack(result.Files.Single());
            Assert.True(mesh.TryGetBounds(out var min, out _));
            Assert.Equal(12, mesh.TriangleCount);
            Assert.Equal(30f, min[0]); // the bar alone
            Assert.All(asm.Root.Children.Items, o => Assert.False(o.IsHidden));
        }

        [Fact]
        public void OneFilePerComponent()
        {
            var asm = Fixtures.Open(new[] { "cube", "bar" });
            var result = AlibreExporter.Export(asm, new ExportOptions { SelectedObjects = { 0, 1 }, OneFilePerObject = true }, null);
            // Each file is named after the assembly, an underscore and the component, in the order
            // of the selection.
            Assert.Equal(new[] { "Assembly_cube.stl", "Assembly_bar.stl" }, result.Files.Select(Path.GetFileName));
            Assert.All(result.Files, f => Assert.Equal(12, ReadBack(f).TriangleCount));
        }

        [Fact]
        public void ASelectionOutsideTheComponentsExportsNothing()
        {
            var asm = Fixtures.Open(new[] { "cube", "bar" });
            // This assembly has only indexes 0 and 1, so a selection of 5 matches no component and
            // the export throws.
            var ex = Assert.Throws<InvalidOperationException>(() =>
                AlibreExporter.Export(asm, new ExportOptions { SelectedObjects = { 5 }, OneFilePerObject = true }, null));
            Assert.Contains("select at least one component", ex.Message);
        }

        [Fact]
        public void DialogShowsTheOpenDesign()
        {
            var part = Fixtures.Open(new[] { "cube" }, "Short", "Long");
            var fields = Ui.Run(() =>
            {
                using (var dlg = new SendDialog(part))
                {
                    var labels = dlg.Controls.OfType<Label>().Select(l => l.Text).ToList();
                    var configs = Fixtures.Field<ComboBox>(dlg, "_cmbConfig").Items.Cast<string>();
                    return new[] { labels.Single(t => t.StartsWith("Part")), string.Join(",", configs), Fixtures.Field<Label>(dlg, "_lblEstimate").Text };
                }
            });
            Assert.Equal("Part: cube", fields[0]);
            Assert.Equal("Short,Long", fields[1]);
            // 8.00 cm³ traces from the 20 mm cube: 20 × 20 × 20 = 8000 mm³, which
            // PhysicalProperties divides by 1000.
            Assert.Contains("9.9 g (8.00 cm³ solid)", fields[2]);
            // The host reports extents in centimetres, 0 to 2 cm on each axis, which the dialog
            // shows as 20.0 mm.
            Assert.Contains("Size: 20.0 × 20.0 × 20.0 mm", fields[2]);

            var asm = Fixtures.Open(new[] { "cube", "bar" });
            var components = Ui.Run(() =>
            {
                using (var dlg = new SendDialog(asm))
                    return Fixtures.Field<CheckedListBox>(dlg, "_clbObjects").CheckedItems.Cast<string>().ToArray();
            });
            Assert.Equal(new[] { "cube", "bar" }, components);
        }
    }
}
