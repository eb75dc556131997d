// Stand-in for ArcGIS (ArcObjects mapping library): the one map of the document with its layers,
// units and graphics container, the feature and raster layers, and the graphic elements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
    public enum esriViewDrawPhase { esriViewGraphics = 8 }

    public interface ILayer
    {
        string Name { get; set; }
        bool Valid { get; }
    }

    public interface IFeatureLayer : ILayer
    {
        IFeatureClass FeatureClass { get; set; }
        IFeatureCursor Search(IQueryFilter filter, bool recycling);
        ISpatialReference SpatialReference { set; }
    }

    public interface IGeoFeatureLayer : IFeatureLayer
    {
        IFeatureCursor SearchDisplayFeatures(IQueryFilter filter, bool recycling);
    }

    public interface IGroupLayer : ILayer { }
    public interface IFeatureSelection { ISelectionSet SelectionSet { get; } }

    public interface IRasterLayer : ILayer
    {
        IRaster Raster { get; }
        void CreateFromFilePath(string path);
        void CreateFromRaster(IRaster raster);
        void CreateFromDataset(IRasterDataset dataset);
    }

    public class FeatureLayerClass : IGeoFeatureLayer, IGeoDataset, ITable, IFeatureSelection
    {
        private ISpatialReference spatialReference;

        public string Name { get; set; }
        public bool Valid { get { return FeatureClass != null; } }
        public IFeatureClass FeatureClass { get; set; }
        public IFeatureCursor Search(IQueryFilter filter, bool recycling) { return FeatureClass.Search(filter, recycling); }
        public IFeatureCursor SearchDisplayFeatures(IQueryFilter filter, bool recycling) { return FeatureClass.Search(filter, recycling); }

        public ISpatialReference SpatialReference
        {
            get { return spatialReference ?? ((IGeoDataset)FeatureClass).SpatialReference; }
            set { spatialReference = value; }
        }

        public IEnvelope Extent { get { return ((IGeoDataset)FeatureClass).Extent; } }
        public IFields Fields { get { return FeatureClass.Fields; } }

        /// <summary>The features chosen on the map: none until some are added.</summary>
        public ISelectionSet SelectionSet { get { return selection ?? (selection = new SelectionSetClass(this)); } }
        private ISelectionSet selection;
    }

    internal class SelectionSetClass : ISelectionSet
    {
        private readonly IFeatureLayer layer;
        private readonly List<int> oids = new List<int>();
        internal SelectionSetClass(IFeatureLayer layer) { this.layer = layer; }

        public int Count { get { return oids.Count; } }
        public void Add(int OID) { oids.Add(OID); }

        public void Search(IQueryFilter filter, bool recycling, out ICursor cursor)
        {
            List<IFeature> selected = new List<IFeature>();
            IFeatureCursor all = layer.Search(filter, recycling);
            for (IFeature f = all.NextFeature(); f != null; f = all.NextFeature())
                if (oids.Contains(f.OID))
                    selected.Add(f);
            cursor = new FeatureCursorClass(selected);
        }
    }

    public class RasterLayerClass : IRasterLayer, IGeoDataset
    {
        public string Name { get; set; }
        public bool Valid { get { return Raster != null; } }
        public IRaster Raster { get; private set; }

        /// <summary>Reads an ESRI ASCII grid; a missing file throws COMException.</summary>
        public void CreateFromFilePath(string path)
        {
            GridData grid = GridData.ReadAscii(path);
            Raster = new GridRaster(grid, new RasterDatasetClass(grid, path));
            Name = Path.GetFileNameWithoutExtension(path);
        }

        public void CreateFromRaster(IRaster raster) { Raster = raster; }

        public void CreateFromDataset(IRasterDataset dataset)
        {
            Raster = (IRaster)((IRasterBandCollection)dataset).Item(0);
            Name = ((IDataset)dataset).Name;
        }
        public ISpatialReference SpatialReference { get { return ((IGeoDataset)Raster).SpatialReference; } }
        public IEnvelope Extent { get { return ((IGeoDataset)Raster).Extent; } }
    }

    public interface IMap
    {
        int LayerCount { get; }
        ILayer get_Layer(int index);
        void AddLayer(ILayer layer);
        void DeleteLayer(ILayer layer);
        esriUnits MapUnits { get; }
        esriUnits DistanceUnits { get; }
    }

    public interface IActiveView
    {
        void Refresh();
        void PartialRefresh(esriViewDrawPhase phase, object data, IEnvelope envelope);
        IScreenDisplay ScreenDisplay { get; }
    }

    public interface IGraphicsContainer
    {
        void Reset();
        IElement Next();
        void AddElement(IElement element, int zorder);
        void DeleteElement(IElement element);
    }

    /// <summary>
    /// The map: its layers, and its graphics in the order they were added. Its units follow the
    /// .prj of the first layer added, as ArcMap takes them from the data.
    /// </summary>
    public class MapClass : IMap, IActiveView, IGraphicsContainer
    {
        private readonly List<ILayer> layers = new List<ILayer>();
        public readonly List<IElement> Elements = new List<IElement>();
        private int next;

        public int LayerCount { get { return layers.Count; } }
        public ILayer get_Layer(int index) { return layers[index]; }

        public void AddLayer(ILayer layer)
        {
            if (layers.Count == 0)
                MapUnits = PrjSpatialReference.UnitsOf(((IGeoDataset)layer).SpatialReference);
            layers.Add(layer);
        }

        public void DeleteLayer(ILayer layer) { layers.Remove(layer); }
        public esriUnits MapUnits { get; private set; }
        /// <summary>
        /// DistanceUnits always equals MapUnits in this stub and can't be set, unlike ArcMap, where
        /// the distance units are a property of their own that the user can set apart from the map
        /// units.
        /// </summary>
        public esriUnits DistanceUnits { get { return MapUnits; } }

        /// <summary>
        /// Refresh and PartialRefresh do nothing in this stub, unlike ArcMap, which redraws the
        /// view or the given phase of it.
        /// </summary>
        public void Refresh() { }
        public void PartialRefresh(esriViewDrawPhase phase, object data, IEnvelope envelope) { }
        public IScreenDisplay ScreenDisplay { get; } = new ScreenDisplay();

        public void Reset() { next = 0; }
        public IElement Next() { return next < Elements.Count ? Elements[next++] : null; }
        public void AddElement(IElement element, int zorder) { Elements.Add(element); }

        public void DeleteElement(IElement element)
        {
            int i = Elements.IndexOf(element);
            Elements.RemoveAt(i);
            if (i < next)
                next--;
        }
    }

    public interface IElement { IGeometry Geometry { get; set; } }
    public interface IElementProperties { string Name { get; set; } }
    public interface IFillShapeElement { IFillSymbol Symbol { get; set; } }
    public interface ILineElement { ILineSymbol Symbol { get; set; } }
    public interface IMarkerElement { IMarkerSymbol Symbol { get; set; } }

    public interface ITextElement
    {
        string Text { get; set; }
        ITextSymbol Symbol { get; set; }
    }

    public abstract class ElementClass : IElement, IElementProperties
    {
        public IGeometry Geometry { get; set; }
        public string Name { get; set; }
    }

    public class PolygonElementClass : ElementClass, IFillShapeElement
    {
        public IFillSymbol Symbol { get; set; } = new SimpleFillSymbolClass();
    }

    public class LineElementClass : ElementClass, ILineElement { public ILineSymbol Symbol { get; set; } }
    public class MarkerElementClass : ElementClass, IMarkerElement { public IMarkerSymbol Symbol { get; set; } }

    public class TextElementClass : ElementClass, ITextElement
    {
        public string Text { get; set; }
        public ITextSymbol Symbol { get; set; }
    }
}
