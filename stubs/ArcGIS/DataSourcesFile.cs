// Stand-in for ArcGIS (ArcObjects shapefile data source): a folder of shapefiles opened as a
// workspace, each shapefile a feature class kept in memory and written back whole on Store.
// Reading and writing are handed on to NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;

namespace ESRI.ArcGIS.DataSourcesFile
{
    public class ShapefileWorkspaceFactoryClass : IWorkspaceFactory
    {
        public IWorkspace OpenFromFile(string fileName, int hWnd)
        {
            return new ShapefileWorkspace(fileName);
        }
    }

    internal class ShapefileWorkspace : IWorkspace, IFeatureWorkspace
    {
        private readonly string folder;
        internal ShapefileWorkspace(string folder) { this.folder = folder; }

        public IFeatureClass OpenFeatureClass(string name)
        {
            string path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name));
            if (!File.Exists(path + ".shp"))
                throw new COMException("Can't open feature class " + name);
            return new ShapefileFeatureClass(path);
        }

        public IFeatureClass CreateFeatureClass(string name, IFields fields, object clsid, object extClsid,
            esriFeatureType featureType, string shapeFieldName, string configKeyword)
        {
            throw new NotImplementedException();
        }

        public IEnumDataset get_Datasets(esriDatasetType datasetType) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// A shapefile as a feature class: the fields are FID and Shape, then the attributes. Each row
    /// holds the values in field order.
    /// </summary>
    public class ShapefileFeatureClass : IFeatureClass, IGeoDataset, IDataset, ITable
    {
        private readonly string path;
        private readonly FieldsClass fields = new FieldsClass();
        internal readonly List<object[]> Rows = new List<object[]>();
        private ShapeType shapeType;

        internal ShapefileFeatureClass(string path)
        {
            this.path = path;
            fields.AddField(new FieldClass { Name = "FID", Type = esriFieldType.esriFieldTypeInteger });
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry });
            using (var reader = Shapefile.OpenRead(path + ".shp"))
            {
                shapeType = reader.ShapeType;
                foreach (var f in reader.Fields)
                {
                    esriFieldType type = f.FieldType == DbfType.Character ? esriFieldType.esriFieldTypeString
                        : f.FieldType == DbfType.Numeric && f.NumericScale == 0 && f.Length < 10 ? esriFieldType.esriFieldTypeInteger
                        : esriFieldType.esriFieldTypeDouble;
                    fields.AddField(new FieldClass { Name = f.Name, Type = type, Length = f.Length, Scale = f.NumericScale });
                }
                if (!string.IsNullOrEmpty(reader.Projection))
                    SpatialReference = new PrjSpatialReference(reader.Projection);
                while (reader.Read())
                {
                    List<object> row = new List<object> { Rows.Count, GeometryBase.FromNts(reader.Geometry) };
                    row.AddRange(reader.Fields.Select(f => ConvertValue(f.Value, fields.get_Field(row.Count).Type)));
                    Rows.Add(row.ToArray());
                }
            }
        }

        internal static object ConvertValue(object value, esriFieldType type)
        {
            if (value == null || value is DBNull)
                return null;
            switch (type)
            {
                case esriFieldType.esriFieldTypeInteger: return Convert.ToInt32(value);
                case esriFieldType.esriFieldTypeDouble: return Convert.ToDouble(value);
                case esriFieldType.esriFieldTypeString: return Convert.ToString(value);
                default: return value;
            }
        }

        /// <summary>Writes every row back to the shapefile.</summary>
        internal void Save()
        {
            var options = new ShapefileWriterOptions(shapeType);
            if (SpatialReference is PrjSpatialReference)
                options.Projection = ((PrjSpatialReference)SpatialReference).Wkt;
            for (int i = 2; i < fields.FieldCount; i++)
            {
                FieldClass f = (FieldClass)fields.get_Field(i);
                if (f.Type == esriFieldType.esriFieldTypeInteger)
                    options.AddNumericInt32Field(f.Name);
                else if (f.Type == esriFieldType.esriFieldTypeDouble)
                    options.AddNumericDoubleField(f.Name);
                else
                    options.AddCharacterField(f.Name, f.Length > 0 ? f.Length : 254);
            }
            using (var writer = Shapefile.OpenWrite(path + ".shp", options))
            {
                foreach (object[] row in Rows)
                {
                    writer.Geometry = ((GeometryBase)row[1]).ToNts();
                    for (int i = 2; i < fields.FieldCount; i++)
                        writer.Fields[i - 2].Value = row[i];
                    writer.Write();
                }
            }
        }

        public IFields Fields { get { return fields; } }
        public int FindField(string name) { return fields.FindField(name); }

        public void AddField(IField field)
        {
            fields.AddField(field);
            for (int i = 0; i < Rows.Count; i++)
                Rows[i] = Rows[i].Concat(new object[] { null }).ToArray();
            Save();
        }

        public void DeleteField(IField field) { throw new NotImplementedException(); }

        public IFeatureCursor Search(IQueryFilter filter, bool recycling)
        {
            SpatialFilterClass spatial = filter as SpatialFilterClass;
            return new FeatureCursorClass(Rows
                .Where(r => spatial == null || spatial.Geometry == null || spatial.Accepts((IGeometry)r[1]))
                .Select(r => (IFeature)new ShapefileFeature(this, r)));
        }

        public IFeatureCursor Update(IQueryFilter filter, bool recycling) { throw new NotImplementedException(); }
        public IFeatureCursor Insert(bool useBuffering) { throw new NotImplementedException(); }
        public IFeatureBuffer CreateFeatureBuffer() { throw new NotImplementedException(); }
        public int FeatureCount(IQueryFilter filter) { return Rows.Count; }

        public esriGeometryType ShapeType
        {
            get
            {
                string type = shapeType.ToString();
                if (type.StartsWith("Point"))
                    return esriGeometryType.esriGeometryPoint;
                return type.StartsWith("Polygon") ? esriGeometryType.esriGeometryPolygon : esriGeometryType.esriGeometryPolyline;
            }
        }

        public string ShapeFieldName { get { return "Shape"; } }
        public ISpatialReference SpatialReference { get; private set; }

        public IEnvelope Extent
        {
            get
            {
                NetTopologySuite.Geometries.Envelope e = new NetTopologySuite.Geometries.Envelope();
                foreach (object[] row in Rows)
                    e.ExpandToInclude(((GeometryBase)row[1]).ToNts().EnvelopeInternal);
                EnvelopeClass env = new EnvelopeClass();
                env.PutCoords(e.MinX, e.MinY, e.MaxX, e.MaxY);
                return env;
            }
        }

        public string Name { get { return Path.GetFileName(path); } }
        public bool CanDelete() { throw new NotImplementedException(); }
        public void Delete() { throw new NotImplementedException(); }
        public IDataset Copy(string copyName, IWorkspace copyWorkspace) { throw new NotImplementedException(); }
    }

    /// <summary>A feature read from a shapefile: its values are a copy until Store puts them back.</summary>
    internal class ShapefileFeature : IFeature, IFeatureBuffer
    {
        private readonly ShapefileFeatureClass owner;
        private readonly object[] values;

        internal ShapefileFeature(ShapefileFeatureClass owner, object[] row)
        {
            this.owner = owner;
            values = (object[])row.Clone();
            values[1] = ((IClone)row[1]).Clone();
        }

        public int OID { get { return (int)values[0]; } }
        public IGeometry Shape { get { return (IGeometry)values[1]; } set { values[1] = value; } }
        public IGeometry ShapeCopy { get { return (IGeometry)((IClone)values[1]).Clone(); } }
        public IFields Fields { get { return owner.Fields; } }
        public object get_Value(int index) { return values[index]; }

        /// <summary>The value is kept as the field's type.</summary>
        public void set_Value(int index, object value)
        {
            values[index] = ShapefileFeatureClass.ConvertValue(value, owner.Fields.get_Field(index).Type);
        }

        public void Store()
        {
            int i = owner.Rows.FindIndex(r => (int)r[0] == OID);
            owner.Rows[i] = (object[])values.Clone();
            owner.Save();
        }
    }
}
