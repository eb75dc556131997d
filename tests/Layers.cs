using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AWAS.Tests
{
    /// <summary>Writes the small layers that the tests load, into a new folder.</summary>
    internal static class Layers
    {
        private static readonly GeometryFactory Factory = new GeometryFactory();

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "awas-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void Write(string folder, string name, params Geometry[] shapes)
        {
            Write(folder, name, null, shapes);
        }

        /// <summary>Each shape gets an Id, and a field named extra holding 0 when one is named.</summary>
        private static void Write(string folder, string name, string extra, params Geometry[] shapes)
        {
            Shapefile.WriteAllFeatures(shapes.Select((g, i) =>
                {
                    AttributesTable attributes = new AttributesTable { { "Id", i + 1 } };
                    if (extra != null)
                        attributes.Add(extra, 0.0);
                    return (IFeature)new Feature(g, attributes);
                }), Path.Combine(folder, name + ".shp"));
        }

        public static void Points(string folder, string name, params double[] xy)
        {
            PointsWith(folder, name, null, xy);
        }

        public static void PointsWith(string folder, string name, string extra, params double[] xy)
        {
            Write(folder, name, extra, Enumerable.Range(0, xy.Length / 2).Select(i => (Geometry)Factory.CreatePoint(new Coordinate(xy[2 * i], xy[2 * i + 1]))).ToArray());
        }

        public static IAttributesTable[] Read(string folder, string name)
        {
            return Shapefile.ReadAllFeatures(Path.Combine(folder, name + ".shp")).Select(f => f.Attributes).ToArray();
        }

        /// <summary>A .prj in the given linear unit beside every shapefile of the folder.</summary>
        public static void Units(string folder, string unit, double metres)
        {
            foreach (string shp in Directory.GetFiles(folder, "*.shp"))
                File.WriteAllText(Path.ChangeExtension(shp, ".prj"), "PROJCS[\"Local\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],UNIT[\"" + unit + "\"," + metres + "]]");
        }

        /// <summary>
        /// The usual scene, in meters: a square aquifer 0..100, the river along y = 10, wells at
        /// (50,40) and (20,70), and a grid "trans" of 10 m cells whose value is 10 in the row at the
        /// south edge and 10 more each row to the north.
        /// </summary>
        public static string Scene()
        {
            string folder = NewFolder();
            PointsWith(folder, "wells", "totdist", 50, 40, 20, 70);
            Lines(folder, "river", new double[] { 0, 10, 100, 10 });
            Polygon(folder, "aquifer", 0, 0, 0, 100, 100, 100, 100, 0);
            Units(folder, "Meter", 1);
            float[,] rows = new float[10, 10];
            for (int r = 0; r < 10; r++)
                for (int c = 0; c < 10; c++)
                    rows[r, c] = 10 * (10 - r);
            Grid(folder, "trans", 0, 0, 10, rows);
            return folder;
        }

        /// <summary>One polyline a coordinate list, each list x1, y1, x2, y2, ...</summary>
        public static void Lines(string folder, string name, params double[][] lines)
        {
            Write(folder, name, lines.Select(l => (Geometry)Factory.CreateLineString(Coords(l))).ToArray());
        }

        /// <summary>One polygon of one ring, given clockwise as x1, y1, x2, y2, ...</summary>
        public static void Polygon(string folder, string name, params double[] ring)
        {
            Coordinate[] coords = Coords(ring);
            Write(folder, name, Factory.CreatePolygon(coords.Concat(new[] { coords[0] }).ToArray()));
        }

        private static Coordinate[] Coords(double[] xy)
        {
            return Enumerable.Range(0, xy.Length / 2).Select(i => new Coordinate(xy[2 * i], xy[2 * i + 1])).ToArray();
        }

        /// <summary>An ESRI ASCII grid: the rows from the north, -9999 for NODATA.</summary>
        public static void Grid(string folder, string name, double xll, double yll, double cell, float[,] rows)
        {
            using (StreamWriter w = new StreamWriter(Path.Combine(folder, name + ".asc")))
            {
                w.WriteLine("ncols {0}\nnrows {1}\nxllcorner {2}\nyllcorner {3}\ncellsize {4}\nNODATA_value -9999",
                    rows.GetLength(1), rows.GetLength(0), xll, yll, cell);
                for (int r = 0; r < rows.GetLength(0); r++)
                    w.WriteLine(string.Join(" ", Enumerable.Range(0, rows.GetLength(1)).Select(c => rows[r, c].ToString(System.Globalization.CultureInfo.InvariantCulture))));
            }
        }

        /// <summary>Runs the action, closing each message box that it shows; gives them as "caption: text".</summary>
        public static System.Collections.Generic.List<string> Boxes(Action action)
        {
            var boxes = new System.Collections.Generic.List<string>();
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is CP)).ToList())
                {
                    var text = box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    boxes.Add(box.Text + ": " + (text == null ? "" : text.GetValue(box)));
                    box.Close();
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return boxes;
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }
    }
}

namespace AWAS.Tests
{
    using System.Collections.Generic;
    using AWAS.Example;
    using ESRI.ArcGIS.ArcMapUI;
    using ESRI.ArcGIS.Carto;
    using Microsoft.Win32;

    /// <summary>
    /// The tool joined as the example joins it, on the saved settings given (over the usual ones):
    /// the map of a folder, the tool made current and clicked, and its panel.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public readonly MxApplicationClass App;
        public readonly AWAS_V3 Tool = new AWAS_V3();
        public readonly CP Panel;
        public readonly MapClass Map;
        /// <summary>The message boxes shown, each as "caption: text".</summary>
        public readonly List<string> Boxes = new List<string>();

        public Session(string folder, params string[] settings)
        {
            string[] usual = { "TransGrid", "trans", "River", "river", "Boundary", "aquifer", "Tributaries", "<ignore>",
                "WaterTableGrid", "<ignore>", "PointTheme", "wells", "UseShortestDist", "0", "CheckRiverBetweenBoundary", "1",
                "DeleteOldGraphics", "0", "ArithmeticMean", "1", "HarmonicMean", "1", "TransmissivityKeepZeroVals", "1" };
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\PELRIMEX\\AWAS_ARCGIS"))
                foreach (string[] pairs in new[] { usual, settings })
                    for (int i = 0; i < pairs.Length; i += 2)
                        key.SetValue(pairs[i], pairs[i + 1]);
            App = Program.Load(folder);
            Map = ((MxDocumentClass)App.Document).Map;
            Tool.OnCreate(App);
            App.CurrentTool = Tool;
            Tool.OnClick();
            Panel = Application.OpenForms.OfType<CP>().Last();
        }

        public T Find<T>(string name) where T : Control { return Layers.Find<T>(Panel, name); }

        /// <summary>A left click at the map point; gives the text of the balloon it placed.</summary>
        public string Click(int x, int y)
        {
            IElement last = Map.Elements.LastOrDefault();
            WithBoxes(() => Tool.OnMouseDown(1, 0, x, y));
            return Program.BalloonText(Map, last);
        }

        public void Calculate()
        {
            WithBoxes(() => Find<Button>("cmdCalculate").PerformClick());
        }

        public void WithBoxes(Action action)
        {
            Boxes.AddRange(Layers.Boxes(action));
        }

        public void Dispose() { Panel.Close(); }
    }
}
