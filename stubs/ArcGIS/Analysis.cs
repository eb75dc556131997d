// Stand-in for ArcGIS (ArcObjects Spatial Analyst and GeoAnalyst libraries, and the feature index):
// the raster operations that the two parts call.
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.SpatialAnalyst
{
    public interface IHydrologyOp
    {
        IGeoDataset FlowDirection(IGeoDataset surface, bool forceFlowAtEdge, bool createDrop);
        IGeoDataset FlowAccumulation(IGeoDataset directionRaster, ref object weightRaster);
    }

    /// <summary>
    /// Flow over a grid by the eight-direction codes: 1 east, 2 south-east, 4 south, 8 south-west,
    /// 16 west, 32 north-west, 64 north, 128 north-east, with row 0 at the north edge.
    /// </summary>
    public class RasterHydrologyOpClass : IHydrologyOp
    {
        private static readonly int[] Dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
        private static readonly int[] Dy = { 0, 1, 1, 1, 0, -1, -1, -1 };

        /// <summary>
        /// Each cell gets the code of its steepest downhill neighbour in the grid, a diagonal drop
        /// divided by the diagonal's length; of equal drops the lowest code wins. A cell with no lower
        /// neighbour gets 0. NODATA cells stay NODATA and are no neighbours.
        /// </summary>
        public IGeoDataset FlowDirection(IGeoDataset surface, bool forceFlowAtEdge, bool createDrop)
        {
            GridData z = ((GridRaster)surface).Grid;
            GridData dir = z.Like(rstPixelType.PT_LONG);
            for (int x = 0; x < z.Width; x++)
                for (int y = 0; y < z.Height; y++)
                {
                    double steepest = 0;
                    dir.Cells[x, y] = float.IsNaN(z.Cells[x, y]) ? float.NaN : 0;
                    for (int k = 0; k < 8 && !float.IsNaN(z.Cells[x, y]); k++)
                    {
                        if (!z.Holds(x + Dx[k], y + Dy[k]))
                            continue;
                        double drop = (z.Cells[x, y] - z.Cells[x + Dx[k], y + Dy[k]]) / (k % 2 == 1 ? Math.Sqrt(2) : 1);
                        if (drop > steepest)
                        {
                            steepest = drop;
                            dir.Cells[x, y] = 1 << k;
                        }
                    }
                }
            return new GridRaster(dir);
        }

        /// <summary>
        /// Each cell counts the cells that flow into it, directly or through others. With no weight
        /// raster each cell counts once.
        /// </summary>
        public IGeoDataset FlowAccumulation(IGeoDataset directionRaster, ref object weightRaster)
        {
            GridData dir = ((GridRaster)directionRaster).Grid;
            GridData acc = dir.Like(rstPixelType.PT_FLOAT);
            for (int x = 0; x < dir.Width; x++)
                for (int y = 0; y < dir.Height; y++)
                    acc.Cells[x, y] = float.IsNaN(dir.Cells[x, y]) ? float.NaN : 0;
            for (int x = 0; x < dir.Width; x++)
                for (int y = 0; y < dir.Height; y++)
                {
                    int cx = x, cy = y;
                    // A path is at most as long as the grid has cells.
                    for (int steps = 0; steps < dir.Width * dir.Height && dir.Holds(cx, cy) && dir.Cells[cx, cy] > 0; steps++)
                    {
                        int k = (int)Math.Round(Math.Log(dir.Cells[cx, cy], 2));
                        cx += Dx[k];
                        cy += Dy[k];
                        if (!dir.Holds(cx, cy))
                            break;
                        acc.Cells[cx, cy]++;
                    }
                }
            return new GridRaster(acc);
        }
    }
}

namespace ESRI.ArcGIS.GeoAnalyst
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using ESRI.ArcGIS.DataSourcesFile;
    using ESRI.ArcGIS.SpatialAnalystUI;
    using NetTopologySuite.IO.Esri;
    using NetTopologySuite.IO.Esri.Shapefiles.Writers;

    public enum esriRasterEnvSettingEnum { esriRasterEnvMaxOf = 1, esriRasterEnvValue = 3 }

    public interface IRasterAnalysisEnvironment
    {
        void GetExtent(out esriRasterEnvSettingEnum settingType, out IEnvelope extent);
        void GetCellSize(out esriRasterEnvSettingEnum settingType, out double cellSize);
        IWorkspace OutWorkspace { get; }
    }

    public interface IRasterMakerOp { IGeoDataset MakeConstant(double constant, bool isInteger); }

    public class RasterMakerOpClass : IRasterMakerOp
    {
        /// <summary>A grid of the constant over the analysis environment's extent and cell size.</summary>
        public IGeoDataset MakeConstant(double constant, bool isInteger)
        {
            IEnvelope extent = RasterSettingsClass.HostExtent;
            double cell = RasterSettingsClass.HostCellSize;
            GridData grid = new GridData
            {
                Cells = new float[(int)Math.Round(extent.Width / cell), (int)Math.Round(extent.Height / cell)],
                XMin = extent.XMin, YMin = extent.YMin, CellSize = cell,
                PixelType = isInteger ? rstPixelType.PT_LONG : rstPixelType.PT_FLOAT
            };
            for (int x = 0; x < grid.Width; x++)
                for (int y = 0; y < grid.Height; y++)
                    grid.Cells[x, y] = (float)constant;
            return new GridRaster(grid);
        }
    }

    public interface IRasterDescriptor { void Create(IRaster raster, IQueryFilter filter, string fieldName); }

    public class RasterDescriptorClass : IRasterDescriptor
    {
        internal IRaster Raster;
        internal IQueryFilter Filter;

        public void Create(IRaster raster, IQueryFilter filter, string fieldName)
        {
            Raster = raster;
            Filter = filter;
        }
    }

    public interface IExtractionOp2 { IGeoDataset Attribute(IRasterDescriptor descriptor); }

    public class RasterExtractionOpClass : IExtractionOp2
    {
        /// <summary>
        /// Keeps the cells whose value meets the where clause, of the form "Value &gt; 0" (the field,
        /// a comparison and a number); the others become NODATA.
        /// </summary>
        public IGeoDataset Attribute(IRasterDescriptor descriptor)
        {
            RasterDescriptorClass d = (RasterDescriptorClass)descriptor;
            Match m = Regex.Match(d.Filter.WhereClause, @"^\s*Value\s*(>=|<=|<>|=|>|<)\s*(-?[\d.]+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new System.Runtime.InteropServices.COMException("Invalid where clause: " + d.Filter.WhereClause);
            string op = m.Groups[1].Value;
            double limit = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            GridData source = ((GridRaster)d.Raster).Grid;
            GridData result = source.Like(source.PixelType);
            for (int x = 0; x < source.Width; x++)
                for (int y = 0; y < source.Height; y++)
                {
                    double v = source.Cells[x, y];
                    bool keep = op == ">" ? v > limit : op == "<" ? v < limit : op == ">=" ? v >= limit
                        : op == "<=" ? v <= limit : op == "=" ? v == limit : v != limit;
                    result.Cells[x, y] = keep ? source.Cells[x, y] : float.NaN;
                }
            return new GridRaster(result);
        }
    }

    public interface IConversionOp { IGeoDataset RasterDataToPointFeatureData(IGeoDataset raster, IWorkspace workspace, string name); }

    public class RasterConversionOpClass : IConversionOp
    {
        /// <summary>A point shapefile: a point at the centre of each cell with a value, in the field GRID_CODE.</summary>
        public IGeoDataset RasterDataToPointFeatureData(IGeoDataset raster, IWorkspace workspace, string name)
        {
            GridData grid = ((GridRaster)raster).Grid;
            string path = Path.Combine(((ShapefileWorkspace)workspace).Folder, name);
            List<object[]> rows = new List<object[]>();
            for (int y = 0; y < grid.Height; y++)
                for (int x = 0; x < grid.Width; x++)
                    if (!float.IsNaN(grid.Cells[x, y]))
                    {
                        PointClass p = new PointClass();
                        p.PutCoords(grid.XMin + (x + 0.5) * grid.CellSize, grid.YMin + (grid.Height - y - 0.5) * grid.CellSize);
                        rows.Add(new object[] { rows.Count, p, (double)grid.Cells[x, y] });
                    }
            IField code = new FieldClass { Name = "GRID_CODE", Type = esriFieldType.esriFieldTypeDouble };
            ShapefileFeatureClass.Write(path, ShapeType.Point, grid.SpatialReference, new[] { code }, rows);
            return (IGeoDataset)((IFeatureWorkspace)workspace).OpenFeatureClass(name);
        }
    }
}

namespace ESRI.ArcGIS.SpatialAnalystUI
{
    using ESRI.ArcGIS.DataSourcesRaster;
    using ESRI.ArcGIS.GeoAnalyst;

    /// <summary>
    /// The analysis environment. Its values are the host's Spatial Analyst options, which ArcMap's
    /// user sets: the extent, the cell size (NaN when it is not set explicitly) and the output
    /// workspace's folder.
    /// </summary>
    public class RasterSettingsClass : IRasterAnalysisEnvironment
    {
        public static IEnvelope HostExtent;
        public static double HostCellSize = double.NaN;
        public static string HostOutWorkspace;

        public void GetExtent(out esriRasterEnvSettingEnum settingType, out IEnvelope extent)
        {
            settingType = esriRasterEnvSettingEnum.esriRasterEnvValue;
            extent = HostExtent;
        }

        public void GetCellSize(out esriRasterEnvSettingEnum settingType, out double cellSize)
        {
            settingType = double.IsNaN(HostCellSize) ? esriRasterEnvSettingEnum.esriRasterEnvMaxOf : esriRasterEnvSettingEnum.esriRasterEnvValue;
            cellSize = HostCellSize;
        }

        public IWorkspace OutWorkspace { get { return new RasterWorkspaceFactoryClass().OpenFromFile(HostOutWorkspace, 0); } }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    using System.Collections.Generic;
    using System.Linq;

    public interface IFeatureIndex
    {
        IFeatureClass FeatureClass { set; }
        IFeatureCursor FeatureCursor { set; }
        void Index(ITrackCancel trackCancel, IEnvelope extent);
    }

    public interface IIndexQuery2 { void IntersectedFeatures(IGeometry geometry, out object featureIDs); }

    /// <summary>An index over the features of a cursor: the ids of the features that a geometry meets.</summary>
    public class FeatureIndexClass : IFeatureIndex, IIndexQuery2
    {
        private IFeatureCursor cursor;
        private readonly List<IFeature> features = new List<IFeature>();

        public IFeatureClass FeatureClass { set { } }
        public IFeatureCursor FeatureCursor { set { cursor = value; } }

        public void Index(ITrackCancel trackCancel, IEnvelope extent)
        {
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                features.Add(f);
        }

        /// <summary>An array of the ids, empty when the geometry meets no feature.</summary>
        public void IntersectedFeatures(IGeometry geometry, out object featureIDs)
        {
            featureIDs = features.Where(f => ((GeometryBase)f.Shape).ToNts().Intersects(((GeometryBase)geometry).ToNts()))
                .Select(f => f.OID).ToArray();
        }
    }
}
