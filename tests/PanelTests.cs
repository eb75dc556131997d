/*
 * Checks the tool's settings panel end to end. The first test builds a folder with one point
 * layer, one line layer, one polygon layer and two grids, and clears the saved settings. It loads
 * the map, creates the tool, makes it current and clicks it to open a CP panel. It then checks
 * which layers each combo box offers and the defaults shown. Next it changes and saves some
 * choices, closes the panel, and checks that a newly opened panel shows them again. The second
 * test checks that registering the tool creates its ArcMap command category key and that
 * unregistering deletes it.
 */
using System.Linq;
using System.Windows.Forms;
using AWAS.Example;
using ESRI.ArcGIS.ArcMapUI;
using Microsoft.Win32;
using Xunit;

namespace AWAS.Tests
{
    public class PanelTests
    {
        private static string[] Items(Form panel, string combo)
        {
            return Layers.Find<ComboBox>(panel, combo).Items.Cast<string>().ToArray();
        }

        [Fact]
        public void PanelListsEachLayerWhereItBelongsAndShowsTheSavedChoicesAgain()
        {
            string folder = Layers.NewFolder();
            Layers.Points(folder, "wells", 10, 10);
            Layers.Lines(folder, "river", new double[] { 0, 0, 100, 0 });
            Layers.Polygon(folder, "aquifer", 0, 0, 0, 100, 100, 100, 100, 0);
            Layers.Grid(folder, "trans", 0, 0, 50, new float[,] { { 1, 2 }, { 3, 4 } });
            Layers.Grid(folder, "watertable", 0, 0, 50, new float[,] { { 9, 8 }, { 7, 6 } });
            // With the saved settings gone, the panel below must fall back to its defaults; the
            // false argument keeps the call from throwing when the key does not exist yet.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\PELRIMEX\AWAS_ARCGIS", false);
            MxApplicationClass app = Program.Load(folder);
            AWAS_V3 tool = new AWAS_V3();
            tool.OnCreate(app);
            app.CurrentTool = tool;
            tool.OnClick();
            CP panel = Application.OpenForms.OfType<CP>().Last();

            // The well list takes only the point layer, while the two grid lists take only the
            // ASCII grids; every list starts with "<ignore>".
            Assert.Equal(new[] { "<ignore>", "wells" }, Items(panel, "cmbWell"));
            // The boundary list accepts both the polygon and the line layer, while the river and
            // tributary lists take only the line layer.
            Assert.Equal(new[] { "<ignore>", "aquifer", "river" }, Items(panel, "cmbBoundary"));
            Assert.Equal(new[] { "<ignore>", "river" }, Items(panel, "cmbRiver"));
            Assert.Equal(new[] { "<ignore>", "river" }, Items(panel, "cmbTributaries"));
            Assert.Equal(new[] { "<ignore>", "trans", "watertable" }, Items(panel, "cmbTransGrid"));
            Assert.Equal(new[] { "<ignore>", "trans", "watertable" }, Items(panel, "cmbWaterTable"));
            // These three asserts check the defaults with no saved settings: tributaries ignored,
            // the arithmetic mean checked, and zero transmissivity values kept.
            Assert.Equal("<ignore>", Layers.Find<ComboBox>(panel, "cmbTributaries").Text);
            Assert.True(Layers.Find<CheckBox>(panel, "chkArithmeticMean").Checked);
            Assert.True(Layers.Find<RadioButton>(panel, "rbTransUseZero").Checked);

            Layers.Find<ComboBox>(panel, "cmbRiver").Text = "river";
            Layers.Find<ComboBox>(panel, "cmbBoundary").Text = "aquifer";
            Layers.Find<ComboBox>(panel, "cmbTransGrid").Text = "trans";
            Layers.Find<ComboBox>(panel, "cmbWell").Text = "wells";
            Layers.Find<CheckBox>(panel, "chkUseShortestDist").Checked = true;
            // The choices are saved explicitly before closing, and the panel opened below reads
            // them back from there.
            panel.SaveState();
            panel.Close();
            // Closing the panel also clears the application's current tool.
            Assert.Null(app.CurrentTool);

            tool.OnClick();
            CP again = Application.OpenForms.OfType<CP>().Last();
            // Clicking again builds a new panel rather than reshowing the closed one, so the
            // restored values can only come from the saved settings.
            Assert.NotSame(panel, again);
            Assert.Equal("river", Layers.Find<ComboBox>(again, "cmbRiver").Text);
            Assert.Equal("aquifer", Layers.Find<ComboBox>(again, "cmbBoundary").Text);
            Assert.Equal("trans", Layers.Find<ComboBox>(again, "cmbTransGrid").Text);
            Assert.Equal("wells", Layers.Find<ComboBox>(again, "cmbWell").Text);
            Assert.True(Layers.Find<CheckBox>(again, "chkUseShortestDist").Checked);
            again.Close();
        }

        [Fact]
        public void RegisterFunctionWritesTheToolsKeyAndUnregisterFunctionRemovesIt()
        {
            // The key sits under the class's GUID in HKEY_CLASSES_ROOT, so the test needs rights
            // to write there.
            string key = @"CLSID\{" + typeof(AWAS_V3).GUID + @"}\Implemented Categories\MxCommands";
            AWAS_V3.RegisterFunction(typeof(AWAS_V3));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(key));
            AWAS_V3.UnregisterFunction(typeof(AWAS_V3));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(key));
        }
    }
}
