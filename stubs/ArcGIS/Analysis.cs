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
    public enum esriRasterEnvSettingEnum { esriRasterEnvValue = 3 }

    public interface IRasterAnalysisEnvironment
    {
        void GetExtent(out esriRasterEnvSettingEnum settingType, out IEnvelope extent);
        void GetCellSize(out esriRasterEnvSettingEnum settingType, out double cellSize);
        IWorkspace OutWorkspace { get; }
    }

    public interface IRasterMakerOp { IGeoDataset MakeConstant(double constant, bool isInteger); }
    public class RasterMakerOpClass : IRasterMakerOp
    {
        public IGeoDataset MakeConstant(double constant, bool isInteger) { throw new NotImplementedException(); }
    }

    public interface IRasterDescriptor { void Create(IRaster raster, IQueryFilter filter, string fieldName); }
    public class RasterDescriptorClass : IRasterDescriptor
    {
        public void Create(IRaster raster, IQueryFilter filter, string fieldName) { throw new NotImplementedException(); }
    }

    public interface IExtractionOp2 { IGeoDataset Attribute(IRasterDescriptor descriptor); }
    public class RasterExtractionOpClass : IExtractionOp2
    {
        public IGeoDataset Attribute(IRasterDescriptor descriptor) { throw new NotImplementedException(); }
    }

    public interface IConversionOp { IGeoDataset RasterDataToPointFeatureData(IGeoDataset raster, IWorkspace workspace, string name); }
    public class RasterConversionOpClass : IConversionOp
    {
        public IGeoDataset RasterDataToPointFeatureData(IGeoDataset raster, IWorkspace workspace, string name) { throw new NotImplementedException(); }
    }
}

namespace ESRI.ArcGIS.SpatialAnalystUI
{
    using ESRI.ArcGIS.GeoAnalyst;

    /// <summary>The analysis environment: the host's Spatial Analyst options.</summary>
    public class RasterSettingsClass : IRasterAnalysisEnvironment
    {
        public void GetExtent(out esriRasterEnvSettingEnum settingType, out IEnvelope extent) { throw new NotImplementedException(); }
        public void GetCellSize(out esriRasterEnvSettingEnum settingType, out double cellSize) { throw new NotImplementedException(); }
        public IWorkspace OutWorkspace { get { throw new NotImplementedException(); } }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    public interface IFeatureIndex
    {
        IFeatureClass FeatureClass { set; }
        IFeatureCursor FeatureCursor { set; }
        void Index(ITrackCancel trackCancel, IEnvelope extent);
    }

    public interface IIndexQuery2 { void IntersectedFeatures(IGeometry geometry, out object featureIDs); }

    public class FeatureIndexClass : IFeatureIndex, IIndexQuery2
    {
        public IFeatureClass FeatureClass { set { throw new NotImplementedException(); } }
        public IFeatureCursor FeatureCursor { set { throw new NotImplementedException(); } }
        public void Index(ITrackCancel trackCancel, IEnvelope extent) { throw new NotImplementedException(); }
        public void IntersectedFeatures(IGeometry geometry, out object featureIDs) { throw new NotImplementedException(); }
    }
}
