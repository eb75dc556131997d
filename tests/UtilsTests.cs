using ArcGIS_Utils;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace AWAS.Tests
{
    public class UtilsTests
    {
        private static IPoint Point(double x, double y)
        {
            IPoint p = new PointClass();
            p.PutCoords(x, y);
            return p;
        }

        [Fact]
        public void GetShortestDistanceGivesTheNearestFeatureAndThePointOnIt()
        {
            string folder = Layers.NewFolder();
            Layers.Lines(folder, "lines", new double[] { 0, 0, 100, 0 }, new double[] { 0, 50, 100, 50 });
            IFeatureLayer layer = ArcGIS_utils.AddLayerFromFile(new MxApplicationClass().Document, folder, "lines", true);

            IFeature feature;
            IPoint nearest;
            double d = ArcGIS_utils.GetShortestDistance(layer, Point(30, 40), out feature, out nearest);

            Assert.Equal(10, d, 6);
            Assert.Equal(1, feature.OID);
            Assert.Equal(30, nearest.X, 6);
            Assert.Equal(50, nearest.Y, 6);
        }
    }
}
