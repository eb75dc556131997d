/*
 * Checks the ArcGIS_Utils calls against small layers and grids that the Layers helper writes into
 * a fresh folder for each case, mostly loaded into a map document through Program.Load. The
 * private helpers build points, two-point lines and polylines, and turn rasters into float arrays,
 * so each assertion can compare plain strings and numbers. Coordinates are compared as rounded
 * text, and NoData cells as NaN. The static RasterSettingsClass host extent, cell size and output
 * workspace are shared by every case, so each case that creates a raster sets them first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ArcGIS_Utils;
using AWAS.Example;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SpatialAnalystUI;
using Xunit;

namespace AWAS.Tests
{
    /// <summary>The calls of the ArcGIS_Utils library, on layers and grids in a folder.</summary>
    public class UtilsTests
    {
        private static IPoint Point(double x, double y)
        {
            IPoint p = new PointClass();
            p.PutCoords(x, y);
            return p;
        }

        /// <summary>
        /// The direction from the first point to the second matters, because the half-plane and
        /// upstream checks below measure "ahead" from the start point.
        /// </summary>
        private static ILine Line(double x1, double y1, double x2, double y2)
        {
            ILine line = new LineClass();
            line.PutCoords(Point(x1, y1), Point(x2, y2));
            return line;
        }

        private static IPolyline Polyline(double x1, double y1, double x2, double y2)
        {
            IPointCollection pc = new PolylineClass();
            // Passing Type.Missing as both the before and after arguments appends each vertex at
            // the end, so the polyline runs from (x1,y1) to (x2,y2).
            object o = Type.Missing;
            pc.AddPoint(Point(x1, y1), ref o, ref o);
            pc.AddPoint(Point(x2, y2), ref o, ref o);
            return (IPolyline)pc;
        }

        /// <summary>
        /// Rounding to six places keeps floating-point noise out of the string comparisons; for
        /// example, the point (6, 8.0000000001) becomes "6 8".
        /// </summary>
        private static string Xy(IPoint p) { return Math.Round(p.X, 6) + " " + Math.Round(p.Y, 6); }

        private static IMxDocument Document(string folder)
        {
            // Program.Load adds every layer written into the folder, so lookups by name work on
            // the returned document's focus map.
            return (IMxDocument)Program.Load(folder).Document;
        }

        private static float[,] Cells(IRaster raster)
        {
            IPixelBlock pb = ArcGIS_utils.CT_CreateAndReadPixelBlockForEntireRaster(raster);
            // The array is indexed row first, while the pixel block's GetVal takes the plane, then
            // the column, then the row.
            float[,] cells = new float[pb.Height, pb.Width];
            for (int r = 0; r < pb.Height; r++)
                for (int c = 0; c < pb.Width; c++)
                    cells[r, c] = pb.GetVal(0, c, r) == null ? float.NaN : (float)pb.GetVal(0, c, r);
            return cells;
        }

        [Fact]
        public void LayersAreFoundByNameAndPatternAndLoadAttribsListsTheFields()
        {
            string folder = Layers.NewFolder();
            Layers.Points(folder, "wells", 1, 1);
            Layers.Lines(folder, "river", new double[] { 0, 0, 10, 0 });
            Layers.Grid(folder, "dem", 0, 0, 10, new float[,] { { 1 } });
            Layers.Grid(folder, "dem_fill", 0, 0, 10, new float[,] { { 1 } });
            IMap map = Document(folder).FocusMap;

            Assert.Equal("river", ArcGIS_utils.GetLayer(map, "river").Name);
            // GetLayer matches the whole layer name, so the prefix "riv" finds nothing.
            Assert.Null(ArcGIS_utils.GetLayer(map, "riv"));
            Assert.Equal("dem", ArcGIS_utils.GetLayerRE(map, "dem").Name);
            // GetLayerRE treats its argument as a regular expression, so "_fill$" matches only the
            // name ending in "_fill".
            Assert.Equal("dem_fill", ArcGIS_utils.GetLayerRE(map, "_fill$").Name);
            Assert.Same(ArcGIS_utils.GetLayer(map, "dem_fill"), ArcGIS_utils.GetRasterLayerFromTOC(map, "dem_fill"));
            // GetRasterLayerFromTOC returns null for a layer with that name that is not a raster.
            Assert.Null(ArcGIS_utils.GetRasterLayerFromTOC(map, "river"));
            ComboBox combo = new ComboBox();
            ArcGIS_utils.LoadAttribs(map, "wells", combo);
            // LoadAttribs puts "<ignore>" first, then every field of the layer in table order, and
            // selects that first entry.
            Assert.Equal(new[] { "<ignore>", "FID", "Shape", "Id" }, combo.Items.Cast<string>());
            Assert.Equal(0, combo.SelectedIndex);
        }

        [Fact]
        public void GraphicsArePlacedWithTheirColourAndNameAndDeletedByName()
        {
            IMxDocument doc = (IMxDocument)new MxApplicationClass().Document;
            MapClass map = (MapClass)doc.FocusMap;
            ArcGIS_utils.PlaceGraphicPoly(doc, (IPolygon)ArcGIS_utils.CreatePolygonFromEnvelope(new EnvelopeClass { XMin = 0, YMin = 0, XMax = 1, YMax = 1 }), 1, 2, 3);
            ArcGIS_utils.PlaceGraphicLine(doc, Line(0, 0, 3, 4), 4, 5, 6);
            ArcGIS_utils.PlaceGraphicLine(doc, new LineClass(), 4, 5, 6);
            ArcGIS_utils.PlaceGraphicPolyLine(doc, Polyline(1, 1, 2, 2), 7, 8, 9);
            ArcGIS_utils.PlaceGraphicPoint(doc, Point(1, 2), 10, 11, 12);
            ArcGIS_utils.PlaceGraphicPoint(doc, Point(1, 2), 10, 11, 12, "named");
            ArcGIS_utils.PlaceGraphicPoint(doc, Point(1, 2), 10, 11, 12, 100, "faint");
            ArcGIS_utils.PlaceGraphicText(doc, Point(3, 4), "hello", 13, 14, 15);
            ArcGIS_utils.PlaceBalloonText(doc, Point(5, 6), "one", Color.Red);
            ArcGIS_utils.PlaceBalloonText(doc, Point(5, 6), "two", Color.Blue, "balloon");

            // Ten placement calls leave nine elements; index 2 holds the polyline, so the line
            // with no coordinates placed nothing.
            Assert.Equal(9, map.Elements.Count);
            // The polygon's RGB values appear as the outline colour of its symbol.
            IRgbColor outline = (IRgbColor)((PolygonElementClass)map.Elements[0]).Symbol.Outline.Color;
            Assert.Equal(new[] { 1, 2, 3 }, new[] { outline.Red, outline.Green, outline.Blue });
            // The segment from (0,0) to (3,4) has a length of 5.
            Assert.Equal(5, ((ICurve)map.Elements[1].Geometry).Length, 6);
            Assert.Equal(7, ((IRgbColor)((LineElementClass)map.Elements[2]).Symbol.Color).Red);
            Assert.Equal(100, ((IRgbColor)((MarkerElementClass)map.Elements[5]).Symbol.Color).Transparency);
            Assert.Equal("hello", ((TextElementClass)map.Elements[6]).Text);
            IBalloonCallout callout = (IBalloonCallout)((IFormattedTextSymbol)((TextElementClass)map.Elements[7]).Symbol).Background;
            // The balloon's anchor sits 400 units right of and above the point it was placed at,
            // (5,6).
            Assert.Equal("405 406", Xy(callout.AnchorPoint));
            Assert.Equal(255, ((IRgbColor)callout.Symbol.Color).Red);
            // BuildRGB gives a transparency of 255.
            Assert.Equal(255, ArcGIS_utils.BuildRGB(1, 2, 3).Transparency);

            // Only the elements placed without a name are removed; the three given a name stay, in
            // the order they were placed.
            ArcGIS_utils.DeleteGraphicsByName(doc, "Graphic", true);
            Assert.Equal(new[] { "named", "faint", "balloon" }, map.Elements.Select(e => ((IElementProperties)e).Name));
        }

        [Fact]
        public void LayersAreLoadedOnceAndAMissingFileGivesNull()
        {
            string folder = Layers.NewFolder();
            Layers.Points(folder, "wells", 1, 1);
            Layers.Grid(folder, "dem", 0, 0, 10, new float[,] { { 1 } });
            IDocument doc = new MxApplicationClass().Document;
            IMap map = ((IMxDocument)doc).FocusMap;

            IFeatureLayer wells = ArcGIS_utils.AddLayerFromFile(doc, folder, "wells", true);
            // Loading a layer that is already in the map returns the same layer object rather than
            // a second copy.
            Assert.Same(wells, ArcGIS_utils.AddLayerFromFile(doc, folder, "wells", false));
            Assert.Equal(1, wells.FeatureClass.FeatureCount(null));
            // A missing shapefile gives null, and no message box is shown for it.
            Assert.Null(ArcGIS_utils.AddLayerFromFile(doc, folder, "none", true));
            IRasterLayer dem = ArcGIS_utils.AddRasterFromFile(doc, folder, "dem.asc");
            IRasterLayer missing = dem;
            // A missing raster gives null and also raises one message box, which names the folder
            // and file joined by a backslash.
            List<string> boxes = Layers.Boxes(() => missing = ArcGIS_utils.AddRasterFromFile(doc, folder, "none.asc"));
            Assert.Null(missing);
            Assert.Equal(new[] { ": Can't find raster " + folder + "\\none.asc" }, boxes);
            Assert.True(ArcGIS_utils.AddRaster(doc, dem.Raster, "copy"));
            // Layers are kept in the order they were added.
            Assert.Equal(new[] { "wells", "dem", "copy" }, Enumerable.Range(0, map.LayerCount).Select(i => map.get_Layer(i).Name));
            // AddRaster wraps the same raster object and does not copy it.
            Assert.Same(dem.Raster, ((IRasterLayer)map.get_Layer(2)).Raster);
        }

        [Fact]
        public void GeometrySearchesFindTheNearestFeaturesAndPoints()
        {
            string folder = Layers.NewFolder();
            Layers.Lines(folder, "lines", new double[] { 0, 0, 100, 0 }, new double[] { 0, 50, 100, 50 });
            Layers.Polygon(folder, "squares", 0, 0, 0, 20, 20, 20, 20, 0);
            Layers.Polygon(folder, "ahead", 0, 80, 0, 100, 100, 100, 100, 80);
            Layers.Points(folder, "origin", 0, 0);
            IMxDocument doc = Document(folder);
            IMap map = doc.FocusMap;
            IFeatureLayer lines = (IFeatureLayer)ArcGIS_utils.GetLayer(map, "lines");

            // From (30,40), the line at y = 50 is 10 away and the line at y = 0 is 40 away, so the
            // shorter distance is returned.
            Assert.Equal(10, ArcGIS_utils.GetShortestDistance(lines, Point(30, 40)), 6);
            // The point is moved 5 further along the direction from (0,0) to (3,4), which has
            // length 5, so the end point (3,4) becomes (6,8).
            Assert.Equal("6 8", Xy(ArcGIS_utils.ExtendPointByDist(Point(0, 0), Point(3, 4), 5).ToPoint));
            // With its defaults, the vertical segment from y = 10 to y = 40 lies between the two
            // lines and meets neither.
            Assert.Null(ArcGIS_utils.HasIntersection(doc, Point(30, 10), Point(30, 40), lines));
            // With the arguments 20 and false, the crossing at y = 50 is found, 10 beyond the
            // segment's end point.
            Assert.Equal("30 50", Xy(ArcGIS_utils.HasIntersection(doc, Point(30, 10), Point(30, 40), lines, 20, false)));
            // This line crosses y = 0.
            Assert.True(ArcGIS_utils.IntersectionCheck(lines, Line(10, -5, 10, 5)));
            // This line runs from y = 5 to y = 45 and stays strictly between the two lines.
            Assert.False(ArcGIS_utils.IntersectionCheck(lines, Line(10, 5, 10, 45)));
            // The centroid of a 10 by 5 rectangle from the origin is (5, 2.5).
            Assert.Equal("5 2.5", Xy(((IArea)ArcGIS_utils.CreatePolygonFromEnvelope(new EnvelopeClass { XMin = 0, YMin = 0, XMax = 10, YMax = 5 })).Centroid));

            IFeature origin = ((IFeatureLayer)ArcGIS_utils.GetLayer(map, "origin")).Search(null, false).NextFeature();
            // The results are keyed by distance. The square spanning 0 to 20 has its centroid at
            // (10,10), which is sqrt(200), about 14.14, from the origin.
            SortedList<double, IFeature> byCentroid = ArcGIS_utils.GetClosestPoints((IFeatureLayer)ArcGIS_utils.GetLayer(map, "squares"), origin);
            Assert.Equal(Math.Sqrt(200), byCentroid.Keys[0], 6);

            // Up from (50,50) the polygon "ahead" begins at y = 80; the search starts one unit on.
            List<NearFeatData> found = new List<NearFeatData>(), other = new List<NearFeatData>();
            int which;
            ArcGIS_utils.NearestFeature(doc, (IGeoFeatureLayer)ArcGIS_utils.GetLayer(map, "origin"),
                new[] { (IGeoFeatureLayer)ArcGIS_utils.GetLayer(map, "squares"), (IGeoFeatureLayer)ArcGIS_utils.GetLayer(map, "ahead") },
                out which, Point(50, 50), Line(50, 50, 50, 60), ref found, ref other);
            // An index of 1 points to the second layer in the array, "ahead". The square from 0 to
            // 20 is not reported.
            Assert.Equal(1, which);
            Assert.Equal("50 80", Xy(found.Single().pNearPoint));
            // The distance is 30 up to y = 80, less the one unit already stepped.
            Assert.Equal(29, found[0].dist, 6);

            // Lines at y = 0 and 50 around (50,20), looking up: the one below is in the other half plane.
            double dist;
            IPoint near;
            int oid;
            List<NearFeatData> none = null;
            // Looking up from (50,20), the line at y = 0 lies behind, so only the line at y = 50
            // is considered; its feature id is 1, and it is 30 away.
            Assert.True(ArcGIS_utils.NearestFeatureInPlane((IGeoFeatureLayer)lines, Point(50, 20), 5, 2, Line(50, 20, 50, 30), out dist, out near, out oid, ref none, ref none));
            Assert.Equal(1, oid);
            Assert.Equal("50 50", Xy(near));
            Assert.Equal(30, dist, 6);
            // Looking down from (50,70) both lines are ahead: the one at y = 0 comes first but y = 50 is nearer.
            Assert.True(ArcGIS_utils.NearestFeatureInPlane((IGeoFeatureLayer)lines, Point(50, 70), 80, 2, Line(50, 70, 50, 60), out dist, out near, out oid, ref none, ref none));
            // Both lines are ahead of (50,70) when looking down, but the line at y = 50 is 20 away
            // and the line at y = 0 is 70 away.
            Assert.Equal("50 50", Xy(near));

            // A segment above the line across (0,0) counts whole, one across it by its upper part, one below not at all.
            ILine down = Line(0, 0, 0, -10);
            IPolyline across = Polyline(-100, 0, 100, 0);
            // The horizontal segment at y = 5 lies wholly on the counted side, and its nearest
            // point to the origin is (0,5).
            Assert.True(ArcGIS_utils.TestNearestPoint(Point(0, 0), down, across, Polyline(-5, 5, 5, 5), out dist, out near));
            Assert.Equal("0 5", Xy(near));
            // The vertical segment at x = 3 is cut at y = 0, so its nearest point is (3,0).
            Assert.True(ArcGIS_utils.TestNearestPoint(Point(0, 0), down, across, Polyline(3, -5, 3, 5), out dist, out near));
            Assert.Equal("3 0", Xy(near));
            // The segment at y = -5 lies wholly on the other side and gives false.
            Assert.False(ArcGIS_utils.TestNearestPoint(Point(0, 0), down, across, Polyline(-5, -5, 5, -5), out dist, out near));
        }

        [Fact]
        public void CellsAreReadAndSteppedByTheirFlowCodes()
        {
            string folder = Layers.NewFolder();
            // The grid has 2 rows and 3 columns of 10-unit cells starting at the origin. The top
            // row covers y from 10 to 20, and -9999 marks a NoData cell.
            Layers.Grid(folder, "g", 0, 0, 10, new float[,] { { 1, 2, 3 }, { 4, -9999, 6 } });
            IRaster raster = ((IRasterLayer)ArcGIS_utils.GetLayer(Document(folder).FocusMap, "g")).Raster;

            // (25,5) falls in column 2 of the bottom row, which holds 6.
            Assert.Equal(6, ArcGIS_utils.GetGridVal(raster, Point(25, 5)));
            // (15,15) falls in column 1 of the top row, which holds 2.
            Assert.Equal(2, ArcGIS_utils.GetGridVal(raster, Point(15, 15)));
            IPnt pixel = ArcGIS_utils.GetPixelPnt(Point(25, 5), (IRasterProps)raster);
            // The pixel's X is the column and its Y is the row, counted from the top.
            Assert.Equal(new double[] { 2, 1 }, new[] { pixel.X, pixel.Y });
            float[,] cells = Cells(raster);
            // The NoData cell comes back as null and is stored as NaN.
            Assert.Equal(new float[,] { { 1, 2, 3 }, { 4, float.NaN, 6 } }, cells);
            IPoint cell = ArcGIS_utils.CT_GetCellPointFromMapPoint(raster, Point(15, 5));
            // (15,5) falls in column 1, row 1.
            Assert.Equal("1 1", Xy(cell));
            IEnvelope env = ArcGIS_utils.CT_GetEnvFromCellPoint(raster, cell);
            // Converting the cell back to an envelope and taking its centre gives the cell's
            // centre, (15,5).
            Assert.Equal("15 5", Xy(ArcGIS_utils.CT_GetCenterOfEnvelope(env)));
            IPixelBlock pb = ArcGIS_utils.CT_CreateAndReadPixelBlockForEntireRaster(raster);
            Assert.True(ArcGIS_utils.IsCellInRaster(Point(2, 1), pb));
            // Column 3 is past the last column of this three-column grid.
            Assert.False(ArcGIS_utils.IsCellInRaster(Point(3, 1), pb));
            // Stepping from column 1, row 1, each code 1, 2, 4, up to 128 turns clockwise from
            // east: east, southeast, south, southwest, west, northwest, north and northeast. Rows
            // grow downward.
            string[] steps = { "2 1", "2 2", "1 2", "0 2", "0 1", "0 0", "1 0", "2 0" };
            for (int k = 0; k < 8; k++)
                Assert.Equal(steps[k], Xy(ArcGIS_utils.GetNextCellFromAspect(Point(1, 1), 1 << k)));
            // 256 is not one of the eight codes, so there is no next cell.
            Assert.Null(ArcGIS_utils.GetNextCellFromAspect(Point(1, 1), 256));
        }

        [Fact]
        public void RasterDatasetsAreCopiedMovedSavedAndDeletedInAFolder()
        {
            string folder = Layers.NewFolder();
            Layers.Grid(folder, "a", 0, 0, 10, new float[,] { { 1, 2 } });
            Layers.Grid(folder, "b", 0, 0, 10, new float[,] { { 3, 4 } });
            Layers.Points(folder, "wells", 1, 1);
            Layers.Units(folder, "Foot_US", 0.3048);
            IMxDocument doc = Document(folder);
            ISpatialReference feet = ((IGeoDataset)ArcGIS_utils.GetLayer(doc.FocusMap, "wells")).SpatialReference;
            // Each read goes through a fresh document, so it always loads the file's current
            // contents rather than a layer already held in a map.
            Func<string, float[,]> read = name => Cells(ArcGIS_utils.AddRasterFromFile((IDocument)new MxApplicationClass().Document, folder, name).Raster);

            Assert.True(ArcGIS_utils.CopyRaster("a.asc", folder, "c.asc"));
            Assert.Equal(new float[,] { { 1, 2 } }, read("c.asc"));
            // Moving onto an existing name replaces that file's data and removes the source file.
            Assert.True(ArcGIS_utils.MoveRaster("b.asc", folder, "a.asc"));
            Assert.Equal(new float[,] { { 3, 4 } }, read("a.asc"));
            Assert.False(File.Exists(Path.Combine(folder, "b.asc")));
            Assert.True(ArcGIS_utils.MoveRaster("a.asc", folder, "f.asc"));
            Assert.Equal(new float[,] { { 3, 4 } }, read("f.asc"));

            // A 20 by 10 extent with a cell size of 10 gives a constant raster of one row and two
            // columns.
            RasterSettingsClass.HostExtent = new EnvelopeClass { XMin = 0, YMin = 0, XMax = 20, YMax = 10 };
            RasterSettingsClass.HostCellSize = 10;
            IRasterLayer saved = ArcGIS_utils.MakeRasterPermanent(ArcGIS_utils.CreateConstantRaster(5), folder, "c.asc");
            Assert.Equal(new float[,] { { 5, 5 } }, read("c.asc"));
            // The saved layer is named after the output file.
            Assert.Equal("c.asc", saved.Name);
            saved = ArcGIS_utils.MakeRasterPermanent(ArcGIS_utils.CreateConstantRaster(6), folder, "d.asc", "GRID", feet);
            Assert.Same(feet, ((IGeoDataset)saved.Raster).SpatialReference);
            // Saving with a spatial reference writes a .prj file with the same text as the wells
            // layer's .prj.
            Assert.Equal(File.ReadAllText(Path.Combine(folder, "wells.prj")), File.ReadAllText(Path.Combine(folder, "d.prj")));
            ArcGIS_utils.SaveRasterAs(saved, folder, "e.asc", "GRID");
            Assert.Equal(new float[,] { { 6, 6 } }, read("e.asc"));
            // Saving into a folder that does not exist gives null and one message box naming the
            // file.
            List<string> boxes = Layers.Boxes(() => saved = ArcGIS_utils.MakeRasterPermanent(ArcGIS_utils.CreateConstantRaster(6), Path.Combine(folder, "none"), "x.asc"));
            Assert.Null(saved);
            Assert.Contains("Failed to save x.asc", boxes.Single());

            // DeleteRasterTempDir works on the output workspace; it removes every .asc file there
            // and leaves the shapefile.
            RasterSettingsClass.HostOutWorkspace = folder;
            ArcGIS_utils.DeleteRasterTempDir();
            Assert.Empty(Directory.GetFiles(folder, "*.asc"));
            Assert.True(File.Exists(Path.Combine(folder, "wells.shp")));
        }

        [Fact]
        public void ConstantRastersCoverTheAnalysisExtentAtItsCellSize()
        {
            string folder = Layers.NewFolder();
            RasterSettingsClass.HostExtent = new EnvelopeClass { XMin = 0, YMin = 0, XMax = 30, YMax = 20 };
            RasterSettingsClass.HostCellSize = 10;
            // A 30 by 20 extent at a cell size of 10 gives 2 rows and 3 columns.
            Assert.Equal(new float[,] { { 5, 5, 5 }, { 5, 5, 5 } }, Cells(ArcGIS_utils.CreateConstantRaster(5)));
            Assert.Equal(new float[,] { { 7, 7, 7 }, { 7, 7, 7 } }, Cells(ArcGIS_utils.CreateConstantRaster_old(folder, "GRID", null, 7)));
            // The older call also writes exactly one file into the folder, named "g" followed by
            // digits, whose last line is a row of the value.
            string written = Directory.GetFiles(folder).Single();
            Assert.Matches(@"g\d+$", written);
            Assert.EndsWith("7 7 7\n", File.ReadAllText(written));

            // With no cell size set, the older call gives null and shows the message asking for
            // the cell size to be set.
            RasterSettingsClass.HostCellSize = double.NaN;
            IRaster none = null;
            List<string> boxes = Layers.Boxes(() => none = ArcGIS_utils.CreateConstantRaster_old(folder, "GRID", null, 7));
            Assert.Null(none);
            Assert.Equal(new[] { "Cell Size Error: The cell size must be explicitly set in the Spatial Analyst options." }, boxes);
        }

        [Fact]
        public void FeatureClassesAreCreatedFilledChangedAndDeletedInAFolder()
        {
            string folder = Layers.NewFolder();
            IMxDocument doc = (IMxDocument)new MxApplicationClass().Document;
            Dictionary<string, esriFieldType> types = new Dictionary<string, esriFieldType> { { "H", esriFieldType.esriFieldTypeSingle }, { "L", esriFieldType.esriFieldTypeSingle } };
            // The dictionary gives each named field its type; both fields here are
            // single-precision floats.
            IFeatureLayer layer = ArcGIS_utils.CreateLayer(doc, "pts", folder, esriGeometryType.esriGeometryPoint, null, new List<string> { "H", "L" }, types);
            ArcGIS_utils.InsertFeature(layer, Point(1, 2));
            ArcGIS_utils.InsertFeature(layer, Point(3, 4));
            float[][] values = { new float[] { 5, 3 }, new float[] { 2, 9 } };
            IFeatureCursor cursor = layer.Search(null, false);
            for (int i = 0; i < 2; i++)
            {
                IFeature f = cursor.NextFeature();
                // Fields 2 and 3 are H and L, because FID and Shape come first, as in the field
                // list that LoadAttribs produces.
                f.set_Value(2, values[i][0]);
                f.set_Value(3, values[i][1]);
                f.Store();
            }
            layer = ArcGIS_utils.AddLayerFromFile((IDocument)doc, folder, "pts", false);
            Assert.Equal(2, layer.FeatureClass.FeatureCount(null));

            double prev, latest;
            // The row differences are |5 - 3| = 2 and |2 - 9| = 7. The largest is 7, and the out
            // values are that row's H and L, 2 and 9.
            Assert.Equal(7, ArcGIS_utils.GetMaxDiffFromLayer(layer, "H", "L", out prev, out latest));
            Assert.Equal(new double[] { 2, 9 }, new[] { prev, latest });

            ArcGIS_utils.RenameField(doc, layer, "H", "High");
            // After renaming, H is gone and its values are read under High.
            Assert.Equal(-1, layer.FeatureClass.FindField("H"));
            Assert.Equal(new object[] { 5f, 2f }, Layers.Read(folder, "pts").Select(a => (object)Convert.ToSingle(a["High"])));

            Layers.Grid(folder, "g", 0, 0, 10, new float[,] { { 1 } });
            IRaster raster = ArcGIS_utils.AddRasterFromFile((IDocument)doc, folder, "g.asc").Raster;
            Assert.True(ArcGIS_utils.CreateFieldFromRaster(raster, "elev", layer.FeatureClass, "mean", true));
            // The new field's name is built from the name and the statistic joined by an
            // underscore, "elev_mean", and the field is a double.
            Assert.Equal(esriFieldType.esriFieldTypeDouble, layer.FeatureClass.Fields.get_Field(layer.FeatureClass.FindField("elev_mean")).Type);
            // An empty suffix leaves the name as it is.
            Assert.Equal("elev", ArcGIS_utils.GetFieldName("elev", ""));

            ArcGIS_utils.DeleteAllFeatures(layer);
            Assert.Empty(Layers.Read(folder, "pts"));
            // On a layer with no features, the largest difference is 0.
            Assert.Equal(0, ArcGIS_utils.GetMaxDiffFromLayer(layer, "High", "L", out prev, out latest));
            Assert.True(ArcGIS_utils.DeleteLayer(doc, folder, "pts"));
            // DeleteLayer also removes the shapefile from the folder.
            Assert.False(File.Exists(Path.Combine(folder, "pts.shp")));
        }

        [Fact]
        public void RasterToPointLayerGivesALayerOfTheCellsAboveZero()
        {
            string folder = Layers.NewFolder();
            Layers.Grid(folder, "g", 0, 0, 10, new float[,] { { 0, 2 }, { -1, 3 } });
            IMxDocument doc = Document(folder);
            IRaster raster = ((IRasterLayer)ArcGIS_utils.GetLayer(doc.FocusMap, "g")).Raster;

            // Only the cells above zero become points, each placed at its cell centre; the cells
            // holding 0 and -1 are dropped.
            IFeatureLayer cells = ArcGIS_utils.RasterToPointLayer(doc, raster, folder, "cells");

            List<string> points = new List<string>();
            IFeatureCursor cursor = cells.Search(null, false);
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                points.Add(Xy((IPoint)f.Shape) + " " + f.get_Value(f.Fields.FindField("GRID_CODE")));
            // The points come out in row order from the top: the value 2 at (15,15), then the
            // value 3 at (15,5).
            Assert.Equal(new[] { "15 15 2", "15 5 3" }, points);
        }

        [Fact]
        public void TheSpatialAnalystLicenceIsRefused()
        {
            // In this environment, the licence check fails with a COMException.
            Assert.Throws<COMException>(() => ArcGIS_utils.CheckSpatialAnalystLicense());
        }

        [Fact]
        public void MapPointDocumentPathDirectoryAndAcresAreGiven()
        {
            MxApplicationClass app = new MxApplicationClass();
            app.TemplatePaths.AddRange(new[] { "normal", "/data/project" });
            Assert.Equal("12 34", Xy(ArcGIS_utils.GetMapPoint(((IMxDocument)app.Document).FocusMap, 12, 34)));
            // GetDocPath returns the second of the two template paths.
            Assert.Equal("/data/project", ArcGIS_utils.GetDocPath(app));
            Assert.True(ArcGIS_utils.CheckDirectoryExists(Path.GetTempPath()));
            Assert.False(ArcGIS_utils.CheckDirectoryExists(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
            // These are acres per square unit: 0.0002471 per square metre and about 2.2956e-05 per
            // square foot.
            Assert.Equal(0.0002471F, ArcGIS_utils.GetAcresConversion(esriUnits.esriMeters));
            Assert.Equal(2.2956e-05F, ArcGIS_utils.GetAcresConversion(esriUnits.esriFeet));
            // For nautical miles the factor is about 847.548 acres per square unit.
            Assert.Equal(847.548, ArcGIS_utils.GetAcresConversion(esriUnits.esriNauticalMiles), 2);
        }

        // The rules that callers lean on.

        [Fact]
        public void HasIntersectionGivesTheCrossingNearestTheStartOrTheFirstOne()
        {
            string folder = Layers.NewFolder();
            // One line crossing y = 10 at x = 20 and at x = 60.
            Layers.Lines(folder, "zigzag", new double[] { 20, 0, 20, 20, 60, 20, 60, 0 });
            IMxDocument doc = Document(folder);
            IFeatureLayer zigzag = (IFeatureLayer)ArcGIS_utils.GetLayer(doc.FocusMap, "zigzag");
            // Coming from (100,10), the crossing at x = 60 is nearer the start.
            Assert.Equal("60 10", Xy(ArcGIS_utils.HasIntersection(doc, Point(100, 10), Point(0, 10), zigzag, 0, false)));
            // Coming from (0,10), the crossing at x = 20 is nearer.
            Assert.Equal("20 10", Xy(ArcGIS_utils.HasIntersection(doc, Point(0, 10), Point(100, 10), zigzag, 0, false)));
            // With the last argument true, either crossing may be returned.
            Assert.Contains(Xy(ArcGIS_utils.HasIntersection(doc, Point(100, 10), Point(0, 10), zigzag, 0, true)), new[] { "20 10", "60 10" });
        }

        [Fact]
        public void AHalfPlaneHoldsThePointsStrictlyAheadOfTheLinesStart()
        {
            // The line's direction is (1,0), so the dot product is the point's x measured from the
            // start: 2 for (2,5) and -1 for (-1,5).
            Assert.Equal(2, ArcGIS_utils.DotProduct(Line(0, 0, 1, 0), Point(2, 5)));
            Assert.Equal(-1, ArcGIS_utils.DotProduct(Line(0, 0, 1, 0), Point(-1, 5)));
            // Any positive dot product counts, however far the point lies to the side, as with y =
            // -7 here.
            Assert.True(ArcGIS_utils.IsInSameHalfPlane(Line(0, 0, 1, 0), Point(0.1, -7)));
            // A dot product of exactly 0 does not count, so points level with the start lie
            // outside the half plane.
            Assert.False(ArcGIS_utils.IsInSameHalfPlane(Line(0, 0, 1, 0), Point(0, 7)));
            // Polylines are measured the same way, from their first vertex toward their end.
            Assert.False(ArcGIS_utils.IsInSameHalfPlane(Polyline(0, 0, 1, 0), Point(-3, 0)));
        }

        [Fact]
        public void GetFlowDirFromAngleTakesTheSectorAroundEachDirection()
        {
            // Angles run counter-clockwise from east, and each code covers 22.5 degrees on either
            // side of its direction. 350 and -30 wrap round, 22.5 still gives east, and 22.6 gives
            // northeast.
            double[] angles = { 10, 45, 90, 135, 180, 225, 270, 315, 350, -30, 22.5, 22.6 };
            int[] codes = { 1, 128, 64, 32, 16, 8, 4, 2, 1, 2, 1, 128 };
            Assert.Equal(codes, angles.Select(ArcGIS_utils.GetFlowDirFromAngle));
        }

        [Fact]
        public void CT_GetCellPointFromMapPointClampsThePointIntoTheGrid()
        {
            string folder = Layers.NewFolder();
            Layers.Grid(folder, "g", 0, 0, 10, new float[,] { { 1, 2, 3 }, { 4, 5, 6 } });
            IRaster raster = ((IRasterLayer)ArcGIS_utils.GetLayer(Document(folder).FocusMap, "g")).Raster;
            IPoint east = Point(95, -3);
            // (95,-3) lies beyond the grid's east edge and below its bottom edge, so it is clamped
            // to the last column and the bottom row.
            Assert.Equal("2 1", Xy(ArcGIS_utils.CT_GetCellPointFromMapPoint(raster, east)));
            // The given point itself is moved onto the grid's edge, at (30,0).
            Assert.Equal("30 0", Xy(east));
            Assert.Equal("0 0", Xy(ArcGIS_utils.CT_GetCellPointFromMapPoint(raster, Point(-5, 50))));
            // A point on the shared edge at x = 10 goes to column 1, and the top edge at y = 20
            // goes to row 0.
            Assert.Equal("1 0", Xy(ArcGIS_utils.CT_GetCellPointFromMapPoint(raster, Point(10, 20))));
        }

        [Fact]
        public void UpstreamCellsFollowEachRule()
        {
            IPoint centre = Point(5, 5);
            // A cardinal code takes any cell behind it on its row or column; a diagonal one only the cell behind.
            Assert.True(ArcGIS_utils.IsCellUpstream(centre, Point(2, 5), 1));
            Assert.False(ArcGIS_utils.IsCellUpstream(centre, Point(4, 4), 1));
            Assert.True(ArcGIS_utils.IsCellUpstream(centre, Point(4, 4), 2));
            Assert.False(ArcGIS_utils.IsCellUpstream(centre, Point(4, 5), 2));
            // Code 0 matches no direction under this rule.
            Assert.False(ArcGIS_utils.IsCellUpstream(centre, Point(4, 5), 0));
            // The old rule takes the three cells behind a diagonal, and code 0 as east.
            Assert.True(ArcGIS_utils.IsCellUpstreamOld(centre, Point(4, 5), 2));
            Assert.True(ArcGIS_utils.IsCellUpstreamOld(centre, Point(4, 9), 0));
            // By a grid of codes: the neighbour drains into the cell only when its own code leads there.
            string folder = Layers.NewFolder();
            // The single row holds east (1) in column 0, west (16) in column 1 and south (4) in
            // column 2.
            Layers.Grid(folder, "codes", 0, 0, 10, new float[,] { { 1, 16, 4 } });
            IPixelBlock codes = ArcGIS_utils.CT_CreateAndReadPixelBlockForEntireRaster(((IRasterLayer)ArcGIS_utils.GetLayer(Document(folder).FocusMap, "codes")).Raster);
            // Cell (0,0) drains east into (1,0).
            Assert.True(ArcGIS_utils.IsCellUpstream(Point(1, 0), Point(0, 0), codes));
            // Cell (2,0) drains south, away from (1,0).
            Assert.False(ArcGIS_utils.IsCellUpstream(Point(1, 0), Point(2, 0), codes));
            // Column 3 lies outside the grid, so it never counts.
            Assert.False(ArcGIS_utils.IsCellUpstream(Point(1, 0), Point(3, 0), codes));
        }
    }
}
