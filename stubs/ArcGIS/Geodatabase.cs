// Stand-in for ArcGIS (ArcObjects geodatabase library): fields, filters, features, cursors and the
// dataset and workspace interfaces that the two parts call.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>
    /// Imitates the ArcObjects geodatabase interfaces with in-memory values. Field objects keep
    /// what their _2 setters receive, and filters hold their settings. The spatial filter tests a
    /// shape through NetTopologySuite. The feature cursor walks a list taken when it is made, and
    /// its writing methods throw unless a subclass overrides them.
    /// </summary>
    public enum esriFieldType
    {
        esriFieldTypeInteger = 1, esriFieldTypeSingle = 2, esriFieldTypeDouble = 3, esriFieldTypeString = 4, esriFieldTypeGeometry = 7
    }
    public enum esriSpatialRelEnum { esriSpatialRelIntersects = 1, esriSpatialRelCrosses = 6 }
    public enum esriFeatureType { esriFTSimple = 1 }
    public enum esriDatasetType { esriDTAny = 1 }

    public interface IField
    {
        string Name { get; }
        esriFieldType Type { get; }
    }

    public interface IFieldEdit : IField
    {
        string Name_2 { set; }
        esriFieldType Type_2 { set; }
        int Length_2 { set; }
        int Precision_2 { set; }
        int Scale_2 { set; }
        bool Required_2 { set; }
        IGeometryDef GeometryDef_2 { set; }
    }

    public class FieldClass : IFieldEdit
    {
        public string Name { get; set; }
        public esriFieldType Type { get; set; }
        public int Length { get; set; }
        public int Scale { get; set; }
        public IGeometryDef GeometryDef { get; set; }
        public string Name_2 { set { Name = value; } }
        public esriFieldType Type_2 { set { Type = value; } }
        public int Length_2 { set { Length = value; } }
        /// <summary>
        /// Precision and the required flag are dropped here, unlike ArcObjects, where these setters
        /// record them on the field.
        /// </summary>
        public int Precision_2 { set { } }
        public int Scale_2 { set { Scale = value; } }
        public bool Required_2 { set { } }
        public IGeometryDef GeometryDef_2 { set { GeometryDef = value; } }
    }

    public interface IFields
    {
        int FieldCount { get; }
        IField get_Field(int index);
        int FindField(string name);
    }

    public interface IFieldsEdit : IFields { void AddField(IField field); }

    public class FieldsClass : IFieldsEdit
    {
        internal readonly List<IField> List = new List<IField>();
        public int FieldCount { get { return List.Count; } }
        public IField get_Field(int index) { return List[index]; }
        public int FindField(string name) { return List.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)); }
        public void AddField(IField field) { List.Add(field); }
    }

    public interface IGeometryDef { }
    public interface IGeometryDefEdit : IGeometryDef
    {
        esriGeometryType GeometryType_2 { set; }
        ISpatialReference SpatialReference_2 { set; }
    }

    public class GeometryDefClass : IGeometryDefEdit
    {
        public esriGeometryType GeometryType { get; set; }
        public ISpatialReference SpatialReference { get; set; }
        public esriGeometryType GeometryType_2 { set { GeometryType = value; } }
        public ISpatialReference SpatialReference_2 { set { SpatialReference = value; } }
    }

    public interface IQueryFilter { string WhereClause { get; set; } }

    public interface ISpatialFilter : IQueryFilter
    {
        IGeometry Geometry { get; set; }
        string GeometryField { get; set; }
        esriSpatialRelEnum SpatialRel { get; set; }
    }

    public class QueryFilterClass : IQueryFilter { public string WhereClause { get; set; } }

    public class SpatialFilterClass : QueryFilterClass, ISpatialFilter
    {
        public IGeometry Geometry { get; set; }
        public string GeometryField { get; set; }
        public esriSpatialRelEnum SpatialRel { get; set; }

        /// <summary>Whether a shape meets the filter's geometry in the filter's relation.</summary>
        internal bool Accepts(IGeometry shape)
        {
            // Only the geometry and the relation are tested; WhereClause and GeometryField play no
            // part, and any relation other than crosses is tested as intersects.
            NetTopologySuite.Geometries.Geometry mine = ((GeometryBase)Geometry).ToNts();
            NetTopologySuite.Geometries.Geometry theirs = ((GeometryBase)shape).ToNts();
            return SpatialRel == esriSpatialRelEnum.esriSpatialRelCrosses ? mine.Crosses(theirs) : mine.Intersects(theirs);
        }
    }

    public interface IFeature
    {
        int OID { get; }
        IGeometry Shape { get; set; }
        IGeometry ShapeCopy { get; }
        IFields Fields { get; }
        object get_Value(int index);
        void set_Value(int index, object value);
        void Store();
    }

    public interface IFeatureBuffer
    {
        IGeometry Shape { get; set; }
        object get_Value(int index);
        void set_Value(int index, object value);
    }

    public interface ICursor { }

    public interface IFeatureCursor
    {
        IFeature NextFeature();
        void DeleteFeature();
        void UpdateFeature(IFeature feature);
        object InsertFeature(IFeatureBuffer buffer);
        void Flush();
    }

    public interface ISelectionSet
    {
        int Count { get; }
        void Add(int OID);
        void Search(IQueryFilter filter, bool recycling, out ICursor cursor);
    }

    public interface ITable { IFields Fields { get; } }

    public interface IFeatureClass
    {
        IFields Fields { get; }
        int FindField(string name);
        void AddField(IField field);
        void DeleteField(IField field);
        IFeatureCursor Search(IQueryFilter filter, bool recycling);
        IFeatureCursor Update(IQueryFilter filter, bool recycling);
        IFeatureCursor Insert(bool useBuffering);
        IFeatureBuffer CreateFeatureBuffer();
        int FeatureCount(IQueryFilter filter);
        esriGeometryType ShapeType { get; }
        string ShapeFieldName { get; }
    }

    public interface IDataset
    {
        string Name { get; }
        bool CanDelete();
        void Delete();
        IDataset Copy(string copyName, IWorkspace copyWorkspace);
    }

    public interface IGeoDataset
    {
        ISpatialReference SpatialReference { get; }
        IEnvelope Extent { get; }
    }

    public interface IGeoDatasetSchemaEdit { void AlterSpatialReference(ISpatialReference spatialReference); }
    public interface ITemporaryDataset { IDataset MakePermanentAs(string name, IWorkspace workspace, string format); }
    public interface IEnumDataset { IDataset Next(); }

    public interface IWorkspace { IEnumDataset get_Datasets(esriDatasetType datasetType); }

    public interface IFeatureWorkspace
    {
        IFeatureClass OpenFeatureClass(string name);
        IFeatureClass CreateFeatureClass(string name, IFields fields, object clsid, object extClsid,
            esriFeatureType featureType, string shapeFieldName, string configKeyword);
    }

    public interface IWorkspaceFactory { IWorkspace OpenFromFile(string fileName, int hWnd); }

    /// <summary>A cursor over features that a feature class handed it.</summary>
    public class FeatureCursorClass : IFeatureCursor, ICursor
    {
        private readonly IEnumerator<IFeature> features;
        protected IFeature current;

        internal FeatureCursorClass(IEnumerable<IFeature> features)
        {
            // The features are read into a list at once, so later changes to the source do not
            // show in this cursor.
            this.features = features.ToList().GetEnumerator();
        }

        public IFeature NextFeature()
        {
            current = features.MoveNext() ? features.Current : null;
            return current;
        }

        // A search cursor changes nothing; an update or insert cursor of a feature class does.
        public virtual void DeleteFeature() { throw new NotSupportedException(); }
        public virtual void UpdateFeature(IFeature feature) { throw new NotSupportedException(); }
        public virtual object InsertFeature(IFeatureBuffer buffer) { throw new NotSupportedException(); }
        public virtual void Flush() { throw new NotSupportedException(); }
    }
}
