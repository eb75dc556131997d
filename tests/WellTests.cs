using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ArcGIS_Utils;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;
using Microsoft.Win32;
using Xunit;

namespace AWAS.Tests
{
    /// <summary>A well clicked on the map, and Calculate for the point layer, on Layers.Scene().</summary>
    public class WellTests
    {
        /// <summary>Each line element, as "x1 y1, x2 y2, ...".</summary>
        internal static List<string> Lines(IEnumerable<IElement> elements)
        {
            return elements.OfType<LineElementClass>().Select(e => (IPointCollection)e.Geometry)
                .Select(pc => string.Join(", ", Enumerable.Range(0, pc.PointCount).Select(i => Math.Round(pc.get_Point(i).X, 6) + " " + Math.Round(pc.get_Point(i).Y, 6))))
                .ToList();
        }

        private static int Balloons(MapClass map)
        {
            return map.Elements.OfType<TextElementClass>().Count(e => ((IFormattedTextSymbol)e.Symbol).Background != null);
        }

        private static string OutputCsv()
        {
            return File.ReadAllText(Path.Combine(Path.GetTempPath(), "output.csv"));
        }

        // The line from (50,40) to the river at (50,10) is 30 m; the samples every 10 m, at y = 40,
        // 30, 20 and 10, fall in the rows worth 40, 30, 20 and 10: mean 25, harmonic mean
        // 4 / (1/40 + 1/30 + 1/20 + 1/10) = 19.2. Straight on away from the river the boundary is
        // at y = 100, 60 m away.
        [Fact]
        public void AClickGivesTheDistancesAndMeansInTheBalloonAndDrawsTheLinesAndSamples()
        {
            using (Session s = new Session(Layers.Scene()))
            {
                Assert.Equal("Mean T: 25 / Harmonic T:19.2\nRiver Distance: 30 m\nBoundary Distance: 60 m", s.Click(50, 40));
                Assert.Contains("50 40, 50 10", Lines(s.Map.Elements));
                Assert.Contains("50 40, 50 100", Lines(s.Map.Elements));
                Assert.Equal(new[] { "1", "2", "3", "4" }, s.Map.Elements.OfType<TextElementClass>()
                    .Where(e => ((IFormattedTextSymbol)e.Symbol).Background == null).Select(e => e.Text));
                Assert.Empty(s.Boxes);
            }
        }

        [Fact]
        public void DeleteOldGraphicsClearsTheLastClickAndEachClickSavesThePanelsSettings()
        {
            string folder = Layers.Scene();
            using (Session s = new Session(folder))
            {
                s.Click(50, 40);
                s.Click(20, 70);
                Assert.Equal(2, Balloons(s.Map));
                s.Find<CheckBox>("chkDeleteGraphics").Checked = true;
                s.Click(50, 40);
                Assert.Equal(1, Balloons(s.Map));
                Assert.Equal("1", Registry.CurrentUser.OpenSubKey("SOFTWARE\\PELRIMEX\\AWAS_ARCGIS").GetValue("DeleteOldGraphics"));
            }
        }

        // Well 2 at (20,70): the river is 60 m away, the boundary 30 m; T there is 70 and the seven
        // samples 70, 60 ... 10 give a mean of 40 and a harmonic mean of 27.0.
        [Fact]
        public void CalculateWritesTheFieldsOfEveryPointIntoTheShapefile()
        {
            string folder = Layers.Scene();
            using (Session s = new Session(folder, "PointTheme", "<ignore>"))
            {
                s.Calculate();
                Assert.Empty(s.Boxes);
            }
            using (Session s = new Session(folder))
            {
                s.Calculate();
                Assert.Equal("Processing point 2 of 2", s.App.Message);
                Assert.Equal(new[] { ": Finished." }, s.Boxes);
            }
            var rows = Layers.Read(folder, "wells");
            double[][] expected = { new double[] { 30, 60, 40, 19.2, 25, 90 }, new double[] { 60, 30, 70, 27, 40, 90 } };
            string[] names = { "R", "B_180", "T", "Tharm", "Tmean", "totdist" };
            for (int i = 0; i < 2; i++)
                for (int f = 0; f < names.Length; f++)
                    Assert.Equal(expected[i][f], (double)rows[i][names[f]], 6);
        }

        [Fact]
        public void CalculateFillsOnlyTheSelectedPointsWhenSomeAreSelected()
        {
            string folder = Layers.Scene();
            using (Session s = new Session(folder))
            {
                ((IFeatureSelection)ArcGIS_utils.GetLayer(s.Map, "wells")).SelectionSet.Add(1);
                s.Calculate();
                Assert.Equal("Processing point 1 of 1", s.App.Message);
            }
            var rows = Layers.Read(folder, "wells");
            Assert.Null(rows[0]["R"]);
            Assert.Equal(60, (double)rows[1]["R"], 6);
        }

        [Fact]
        public void DisplayCalculationsWritesTheSamplesToOutputCsvForAClickAndAColumnPerPointForCalculate()
        {
            using (Session s = new Session(Layers.Scene()))
            {
                s.Find<CheckBox>("chkDisplayCalculations").Checked = true;
                s.Click(50, 40);
                Assert.Empty(s.Boxes);
                Assert.Equal("40\n30\n20\n10\n", OutputCsv());
                s.Calculate();
                Assert.Equal("0,1,\n40,70,\n30,60,\n20,50,\n10,40,\n,30,\n,20,\n,10,\n,,\n", OutputCsv());
            }
        }

        // With the rows at y 30..40 worth 0 and at y 20..30 worth -5, the samples from (50,40) are
        // 0, -5, 20 and 10. Replaced by 2 they give a mean of 34 / 4 = 8.5 and a harmonic mean of
        // 4 / (1/2 + 1/2 + 1/20 + 1/10) = 3.5; an illegal value leaves them out: 15 and 13.3.
        [Fact]
        public void TheReplacementValueStandsForZeroAndNegativeSamplesAndAnIllegalOneIsRefused()
        {
            string folder = Layers.Scene();
            float[,] rows = new float[10, 10];
            for (int r = 0; r < 10; r++)
                for (int c = 0; c < 10; c++)
                    rows[r, c] = r == 6 ? 0 : r == 7 ? -5 : 10 * (10 - r);
            Layers.Grid(folder, "trans", 0, 0, 10, rows);
            using (Session s = new Session(folder))
            {
                s.Find<RadioButton>("rbTransSubValue").Checked = true;
                s.Find<TextBox>("txtTransSubVal").Text = "2";
                Assert.StartsWith("Mean T: 8.5 / Harmonic T:3.5\n", s.Click(50, 40));
                s.Find<TextBox>("txtTransSubVal").Text = "two";
                Assert.StartsWith("Mean T: 15 / Harmonic T:13.3\n", s.Click(50, 40));
                Assert.Equal(new[] { "Illegal Transmissivity Value: Illegal transmissivity value for zero value, defaulting to 0." }, s.Boxes.Distinct());
            }
            // Saved with the replacement chosen, the panel opens with it and its value 0.0001:
            // (20 + 10 + 2 * 0.0001) / 4 = 7.5.
            using (Session s = new Session(folder, "TransmissivityKeepZeroVals", "0"))
                Assert.StartsWith("Mean T: 7.5 /", s.Click(50, 40));
        }

        [Fact]
        public void ProcessPointNewDrawsTheLinesToTheNearestRiverAndBoundaryPoints()
        {
            string folder = Layers.Scene();
            Layers.Lines(folder, "edge", new double[] { 0, 100, 100, 100 });
            using (Session s = new Session(folder, "Boundary", "edge"))
            {
                s.Panel.ProcessPoint_new(50, 40);
                Assert.Equal(new[] { "50 40, 50 10", "50 40, 50 100" }, Lines(s.Map.Elements));
            }
        }
    }
}
