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

    public class RasterHydrologyOpClass : IHydrologyOp
    {
        public IGeoDataset FlowDirection(IGeoDataset surface, bool forceFlowAtEdge, bool createDrop) { throw new NotImplementedException(); }
        public IGeoDataset FlowAccumulation(IGeoDataset directionRaster, ref object weightRaster) { throw new NotImplementedException(); }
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
