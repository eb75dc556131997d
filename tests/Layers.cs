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
            Shapefile.WriteAllFeatures(shapes.Select((g, i) => (IFeature)new Feature(g, new AttributesTable { { "Id", i + 1 } })),
                Path.Combine(folder, name + ".shp"));
        }

        public static void Points(string folder, string name, params double[] xy)
        {
            Write(folder, name, Enumerable.Range(0, xy.Length / 2).Select(i => (Geometry)Factory.CreatePoint(new Coordinate(xy[2 * i], xy[2 * i + 1]))).ToArray());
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

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }
    }
}
