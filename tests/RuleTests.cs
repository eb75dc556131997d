using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace AWAS.Tests
{
    /// <summary>The rules that a click and Calculate rest on.</summary>
    public class RuleTests
    {
        // The well at (30,25) is 15 m above the river along y = 10; a second river piece runs along
        // x = 10 from y = 20 to 30. Straight on away from the river the boundary is at y = 100
        // (75 m). The nearest boundary point on the far side is (0,25), 30 m away, behind the river
        // piece; past it the nearest is (100,25), 70 m away.
        [Fact]
        public void TheBoundaryIsStraightAwayOrTheShortestOnTheFarSideSkippingOneBehindARiver()
        {
            string folder = Layers.Scene();
            Layers.Lines(folder, "river", new double[] { 0, 10, 100, 10 }, new double[] { 10, 20, 10, 30 });
            using (Session s = new Session(folder, "TransGrid", "<ignore>"))
                Assert.Equal("Mean T: 0 / Harmonic T:0\nRiver Distance: 15 m\nBoundary Distance: 75 m", s.Click(30, 25));
            // Of two boundary lines straight on, at y = 80 and y = 100, the nearer counts.
            Layers.Lines(folder, "edges", new double[] { 0, 80, 100, 80 }, new double[] { 0, 100, 100, 100 });
            using (Session s = new Session(folder, "TransGrid", "<ignore>", "Boundary", "edges"))
                Assert.EndsWith("Boundary Distance: 55 m", s.Click(30, 25));
            using (Session s = new Session(folder, "TransGrid", "<ignore>", "UseShortestDist", "1", "CheckRiverBetweenBoundary", "0"))
                Assert.EndsWith("Boundary Distance: 30 m", s.Click(30, 25));
            using (Session s = new Session(folder, "TransGrid", "<ignore>", "UseShortestDist", "1", "CheckRiverBetweenBoundary", "1"))
                Assert.EndsWith("Boundary Distance: 70 m", s.Click(30, 25));
            // From (20,70) the river lies below; the nearest boundary point (0,70) is beside.
            using (Session s = new Session(Layers.Scene(), "UseShortestDist", "1"))
                Assert.EndsWith("Boundary Distance: 20 m", s.Click(20, 70));
        }

        [Fact]
        public void NoRiverOrARiverLineThatCrossesTheBoundaryGivesNoResult()
        {
            using (Session s = new Session(Layers.Scene(), "River", ""))
            {
                Assert.Equal("No Results", s.Click(50, 40));
                Assert.Empty(s.Boxes);
            }
            string folder = Layers.Scene();
            Layers.Lines(folder, "river", new double[] { 0, -10, 100, -10 });
            using (Session s = new Session(folder))
                Assert.Equal("No Results", s.Click(50, 40));
            using (Session s = new Session(folder, "Boundary", "<ignore>"))
                Assert.Contains("River Distance: 50 m", s.Click(50, 40));
        }

        [Fact]
        public void GetTransValuesLeavesOutOrReplacesNonPositiveSamplesAndGivesZeroForNone()
        {
            using (Session s = new Session(Layers.Scene()))
            {
                List<double> samples = new List<double> { 4, 0, -1, 1 };
                // Disregarded: 4 and 1 give a mean of 2.5, a harmonic mean of 1.6 and the sums.
                Assert.Equal(new double[] { 2.5, 1.6, 0, 5, 1.25 }, s.Panel.GetTransValues(samples));
                Assert.Equal(new double[] { 0, 0, 0, 0, 0 }, s.Panel.GetTransValues(new List<double>()));
                s.Find<RadioButton>("rbTransSubValue").Checked = true;
                s.Find<TextBox>("txtTransSubVal").Text = "0.5";
                // Replaced by 0.5: the mean is 6 / 4 = 1.5 and the harmonic mean 4 / 5.25 = 0.8.
                Assert.Equal(new double[] { 1.5, 0.8, 0, 6, 5.25 }, s.Panel.GetTransValues(samples));
            }
        }

        [Fact]
        public void GetFieldNamesNamesTheFieldsAfterTheChosenOptions()
        {
            string folder = Layers.Scene();
            Layers.Grid(folder, "watertable", 0, 0, 10, new float[,] { { 2, 1 } });
            Layers.Lines(folder, "creek", new double[] { 80, 90, 80, 20 });
            using (Session s = new Session(folder))
            {
                System.Func<string> names = delegate
                {
                    string r, b, h, m;
                    s.Panel.GetFieldNames(out r, out b, out h, out m);
                    return string.Join(" ", r, b, h, m);
                };
                Assert.Equal("R B_180 Tharm Tmean", names());
                s.Find<CheckBox>("chkUseShortestDist").Checked = true;
                Assert.Equal("R B Tharm Tmean", names());
                s.Find<ComboBox>("cmbWaterTable").Text = "watertable";
                Assert.Equal("R_wt B Tharm_wt Tmean_wt", names());
                s.Find<CheckBox>("chkUseShortestDist").Checked = false;
                Assert.Equal("R_wt B_wt Tharm_wt Tmean_wt", names());
                s.Find<ComboBox>("cmbTributaries").Text = "creek";
                Assert.Equal("R_wt_t B_wt_t Tharm_wt_t Tmean_wt_t", names());
                s.Find<ComboBox>("cmbWaterTable").Text = "<ignore>";
                Assert.Equal("R_t B_180_t Tharm_t Tmean_t", names());
            }
        }

        // 30 m is 98.43 ft. Calculate converts when the map is in feet or its unit is unknown; the
        // balloon names feet only for a map in feet.
        [Fact]
        public void DistancesAreWrittenInFeetWhenTheMapIsInFeetOrItsUnitIsUnknown()
        {
            string feet = Layers.Scene();
            Layers.Units(feet, "Foot_US", 0.3048);
            string unknown = Layers.Scene();
            foreach (string prj in Directory.GetFiles(unknown, "*.prj"))
                File.Delete(prj);
            foreach (string folder in new[] { feet, unknown })
            {
                using (Session s = new Session(folder))
                {
                    Assert.Contains("River Distance: 30 " + (folder == feet ? "ft" : "m"), s.Click(50, 40));
                    s.Calculate();
                }
                Assert.Equal(30 / 0.3048, (double)Layers.Read(folder, "wells")[0]["R"], 3);
            }
            string metres = Layers.Scene();
            using (Session s = new Session(metres))
                s.Calculate();
            Assert.Equal(30, (double)Layers.Read(metres, "wells")[0]["R"], 6);
        }
    }
}
