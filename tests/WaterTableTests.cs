using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ArcGIS_Utils;
using AWAS.Example;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace AWAS.Tests
{
    /// <summary>Follow Water Table and Tributaries, on Layers.Scene().</summary>
    public class WaterTableTests
    {
        private static readonly double Root2 = Math.Sqrt(2);

        /// <summary>The scene with "watertable", whose surface falls 10 a cell to the east and to the
        /// south, so that the flow runs south-east; "wt2" falls only to the south; the tributary
        /// "creek" runs down x = 80 from y = 90 to 40.</summary>
        private static string Scene()
        {
            string folder = Layers.Scene();
            float[,] se = new float[10, 10], s = new float[10, 10];
            for (int r = 0; r < 10; r++)
                for (int c = 0; c < 10; c++)
                {
                    se[r, c] = 100 - 10 * r - 10 * c;
                    s[r, c] = 100 - 10 * r;
                }
            Layers.Grid(folder, "watertable", 0, 0, 10, se);
            Layers.Grid(folder, "wt2", 0, 0, 10, s);
            Layers.Lines(folder, "creek", new double[] { 80, 90, 80, 40 });
            return folder;
        }

        // From (25,75) the flow runs through the cell centres (35,65) ... (75,25) and meets the river
        // at (90,10): 65 * sqrt(2) = 91.9 m. Upslope it runs to (15,85) and meets the boundary at
        // (0,100): 25 * sqrt(2) = 35.4 m. The ten samples along the path are 80, 70, 70, 60, 50, 40,
        // 40, 30, 20 and 20. With "wt2" the flow runs straight south: 65 m.
        [Fact]
        public void FollowWaterTableMeasuresAlongTheFlowPathAndAnotherGridTakesEffect()
        {
            using (Session s = new Session(Scene(), "WaterTableGrid", "watertable"))
            {
                Assert.Equal("Mean T: 48 / Harmonic T:38.3\nRiver Distance: 91.9 m\nBoundary Distance: 35.4 m", s.Click(25, 75));
                s.Find<ComboBox>("cmbWaterTable").Text = "wt2";
                Assert.Contains("River Distance: 65 m", s.Click(25, 75));
            }
            using (Session s = new Session(Scene(), "WaterTableGrid", "watertable", "TransGrid", "<ignore>"))
                Assert.Equal("Mean T: 0 / Harmonic T:0\nRiver Distance: 91.9 m\nBoundary Distance: 35.4 m", s.Click(25, 75));
            // Up from (25,75) on "wt2" the trace stops at (25,85), and no boundary lies ahead of it.
            string folder = Scene();
            Layers.Lines(folder, "low", new double[] { 60, 20, 60, 30 });
            using (Session s = new Session(folder, "WaterTableGrid", "wt2", "Boundary", "low"))
                Assert.EndsWith("River Distance: 65 m\nBoundary Distance: -1 m", s.Click(25, 75));
        }

        [Fact]
        public void APathThatEndsOnTheBoundaryIsDrawnInRedAndGivesNoResults()
        {
            string folder = Scene();
            Layers.Lines(folder, "river", new double[] { 0, 10, 50, 10 });
            using (Session s = new Session(folder, "WaterTableGrid", "watertable"))
            {
                Assert.Equal("No Results", s.Click(25, 75));
                List<string> red = WellTests.Lines(s.Map.Elements.OfType<LineElementClass>()
                    .Where(e => ((IRgbColor)e.Symbol.Color).Red == 255 && ((IRgbColor)e.Symbol.Color).Green == 0));
                Assert.Equal(7, red.Count);
                Assert.Equal("25 75, 35 65", red[0]);
                Assert.Equal("85 15, 100 0", red[6]);
            }
        }

        // From (50,40) the flow meets the river at (80,10) after 30 * sqrt(2); from (20,70) at
        // (80,10) after 60 * sqrt(2).
        [Fact]
        public void CalculateWritesTheWaterTableFields()
        {
            string folder = Scene();
            using (Session s = new Session(folder, "WaterTableGrid", "watertable", "UseShortestDist", "1"))
                s.Calculate();
            var rows = Layers.Read(folder, "wells");
            Assert.Equal(30 * Root2, (double)rows[0]["R_wt"], 3);
            Assert.Equal(60 * Root2, (double)rows[1]["R_wt"], 3);
            Assert.Contains("B", rows[0].GetNames());
            Assert.Contains("Tmean_wt", rows[0].GetNames());
            Assert.Contains("Tharm_wt", rows[0].GetNames());
        }

        // From (50,60) to the creek at (80,60) is 30 m, down the creek to (80,40) 20 m, and straight
        // on to the river 30 m: 80 m. The samples are 60 four times on the first line, 50 and 40 on
        // the creek, and 30, 20 and 10 on the last line.
        [Fact]
        public void ATributaryJoinsTheWellToTheRiverStraight()
        {
            using (Session s = new Session(Scene(), "Tributaries", "creek"))
                Assert.Equal("Mean T: 43.3 / Harmonic T:30.5\nRiver Distance: 80 m\nBoundary Distance: 50 m", s.Click(50, 60));
        }

        // With the water table the last part follows the flow from (80,40) through (95,25) to the
        // river at (95,10): 15 * sqrt(2) + 15; its samples are 40, 40, 30, 20 and 10.
        [Fact]
        public void ATributaryJoinsTheWellToTheRiverAlongTheFlowPath()
        {
            string folder = Scene();
            using (Session s = new Session(folder, "Tributaries", "creek", "WaterTableGrid", "watertable"))
            {
                Assert.Equal("Mean T: 42.7 / Harmonic T:31.9\nRiver Distance: 86.2 m\nBoundary Distance: 50 m", s.Click(50, 60));
                s.Calculate();
            }
            var rows = Layers.Read(folder, "wells");
            Assert.Equal(30 + 15 * Root2 + 15, (double)rows[0]["R_wt_t"], 3);
            Assert.Equal(60 + 30 + 15 * Root2 + 15, (double)rows[1]["R_wt_t"], 3);
        }

        [Fact]
        public void ATributaryEndThatCannotBeJoinedToTheRiverStopsTheRun()
        {
            string folder = Scene();
            Layers.Lines(folder, "river", new double[] { 0, -10, 100, -10 });
            using (Session s = new Session(folder, "Tributaries", "creek"))
            {
                s.Calculate();
                Assert.Equal(new[] { "Error: Unable to calculate the line from the end of the tributary line to the river.", ": Finished." }, s.Boxes);
            }
            Assert.Null(Layers.Read(folder, "wells")[0]["R_t"]);
        }

        /// <summary>A trace over a grid of cells 10 wide, its south-west corner at 0,0.</summary>
        private static string Trace(float[,] rows, double x, double y, bool goDown)
        {
            string folder = Layers.NewFolder();
            Layers.Grid(folder, "wt", 0, 0, 10, rows);
            MxApplicationClass app = Program.Load(folder);
            HydroUtils hydro = new HydroUtils((IMxDocument)app.Document);
            hydro.WaterTableRL = (IRasterLayer)ArcGIS_utils.GetLayer(((IMxDocument)app.Document).FocusMap, "wt");
            IPoint start = new PointClass();
            start.PutCoords(x, y);
            List<IPoint> path;
            IPoint boundary;
            int layer;
            hydro.FollowAspect(start, goDown, -1, out path, out boundary, out layer);
            return string.Join(", ", path.Select(p => p.X + " " + p.Y));
        }

        // In the grid below the cell at (15,5) is a sink, whose code 0 steps east. Down from (5,25):
        // south-east to (15,15), south to the sink, east to (25,5), whose flow goes back west: a
        // loop. In the row 3 1 the sink at (15,5) steps east off the grid to (25,5). Up from the
        // sink: of the five cells that drain into it, (15,15) has the most flow accumulation (the
        // three above it); above it none has any, so the trace stops there.
        [Fact]
        public void FollowAspectStopsOnALoopAndOffTheGridAndGoesUpTheMostAccumulatedNeighbour()
        {
            float[,] valley = { { 9, 7, 9 }, { 9, 4, 9 }, { 6, 0, 9 } };
            Assert.Equal("5 25, 15 15, 15 5, 25 5", Trace(valley, 5, 25, true));
            Assert.Equal("5 5, 15 5, 25 5", Trace(new float[,] { { 3, 1 } }, 5, 5, true));
            Assert.Equal("15 5, 15 15", Trace(valley, 15, 5, false));
        }
    }
}
