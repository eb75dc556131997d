// Stand-in for ArcGIS (ArcObjects shapefile data source): a folder of shapefiles opened as a
// workspace, each shapefile a feature class kept in memory and written back whole when it changes.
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
        internal readonly string Folder;
        internal ShapefileWorkspace(string folder) { Folder = folder; }

        public IFeatureClass OpenFeatureClass(string name)
        {
            string path = Path.Combine(Folder, Path.GetFileNameWithoutExtension(name));
            if (!File.Exists(path + ".shp"))
                throw new COMException("Can't open feature class " + name);
            return new ShapefileFeatureClass(path);
        }

        /// <summary>Writes an empty shapefile with the fields; the Shape field's definition gives its geometry type.</summary>
        public IFeatureClass CreateFeatureClass(string name, IFields fields, object clsid, object extClsid,
            esriFeatureType featureType, string shapeFieldName, string configKeyword)
        {
            string path = Path.Combine(Folder, name);
            List<FieldClass> list = ((FieldsClass)fields).List.Cast<FieldClass>().ToList();
            GeometryDefClass shape = (GeometryDefClass)list.First(f => f.Type == esriFieldType.esriFieldTypeGeometry).GeometryDef;
            ShapeType type = shape.GeometryType == esriGeometryType.esriGeometryPoint ? ShapeType.Point
                : shape.GeometryType == esriGeometryType.esriGeometryPolygon ? ShapeType.Polygon : ShapeType.PolyLine;
            ShapefileFeatureClass.Write(path, type, shape.SpatialReference, list.Where(f => f.Type != esriFieldType.esriFieldTypeGeometry), new object[0][]);
            return new ShapefileFeatureClass(path);
        }

        /// <summary>
        /// This stub throws NotSupportedException for any dataset type, unlike ArcObjects, which
        /// gives an enumeration of the workspace's datasets of that type.
        /// </summary>
        public IEnumDataset get_Datasets(esriDatasetType datasetType) { throw new NotSupportedException(); }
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
                        : f.FieldType == DbfType.Float ? esriFieldType.esriFieldTypeSingle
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
                case esriFieldType.esriFieldTypeSingle: return Convert.ToSingle(value);
                case esriFieldType.esriFieldTypeDouble: return Convert.ToDouble(value);
                case esriFieldType.esriFieldTypeString: return Convert.ToString(value);
                default: return value;
            }
        }

        /// <summary>Writes the rows (FID, Shape, then one value an attribute field) as a shapefile.</summary>
        internal static void Write(string path, ShapeType type, ISpatialReference reference, IEnumerable<IField> attributes, IEnumerable<object[]> rows)
        {
            var options = new ShapefileWriterOptions(type);
            if (reference is PrjSpatialReference)
                options.Projection = ((PrjSpatialReference)reference).Wkt;
            foreach (FieldClass f in attributes)
            {
                if (f.Type == esriFieldType.esriFieldTypeInteger)
                    options.AddNumericInt32Field(f.Name);
                else if (f.Type == esriFieldType.esriFieldTypeSingle)
                    options.AddFloatField(f.Name);
                else if (f.Type == esriFieldType.esriFieldTypeDouble)
                    options.AddNumericDoubleField(f.Name);
                else
                    options.AddCharacterField(f.Name, f.Length > 0 ? f.Length : 254);
            }
            using (var writer = Shapefile.OpenWrite(path + ".shp", options))
            {
                foreach (object[] row in rows)
                {
                    writer.Geometry = ((GeometryBase)row[1]).ToNts();
                    for (int i = 2; i < row.Length; i++)
                        writer.Fields[i - 2].Value = row[i];
                    writer.Write();
                }
            }
        }

        internal void Save()
        {
            Write(path, shapeType, SpatialReference, fields.List.Skip(2), Rows);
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

        public void DeleteField(IField field)
        {
            int index = fields.List.IndexOf(field);
            fields.List.RemoveAt(index);
            for (int i = 0; i < Rows.Count; i++)
                Rows[i] = Rows[i].Where((v, j) => j != index).ToArray();
            Save();
        }

        /// <summary>
        /// Only a spatial filter's geometry is applied here; a where clause, whether on a plain
        /// query filter or a spatial one, is ignored, unlike ArcObjects, which returns only the
        /// rows meeting it. The recycling flag is ignored too: each feature is a separate copy,
        /// whereas ArcObjects reuses one feature object for a recycling cursor.
        /// </summary>
        public IFeatureCursor Search(IQueryFilter filter, bool recycling)
        {
            SpatialFilterClass spatial = filter as SpatialFilterClass;
            return new ShapefileCursor(this, Rows
                .Where(r => spatial == null || spatial.Geometry == null || spatial.Accepts((IGeometry)r[1]))
                .Select(r => (IFeature)new ShapefileFeature(this, r)));
        }

        public IFeatureCursor Update(IQueryFilter filter, bool recycling) { return Search(filter, recycling); }
        public IFeatureCursor Insert(bool useBuffering) { return new ShapefileCursor(this, new IFeature[0]); }

        public IFeatureBuffer CreateFeatureBuffer()
        {
            return new ShapefileFeature(this, new object[fields.FieldCount]);
        }

        /// <summary>
        /// The filter is ignored in this stub and the count is always that of all rows, unlike
        /// ArcObjects, which counts only the features meeting the filter.
        /// </summary>
        public int FeatureCount(IQueryFilter filter) { return Rows.Count; }

        /// <summary>
        /// Point types map to point and polygon types to polygon; every other shape type,
        /// multipoint included, is reported as polyline here, whereas ArcObjects gives a multipoint
        /// shapefile the multipoint geometry type.
        /// </summary>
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
        public bool CanDelete() { return File.Exists(path + ".shp"); }

        /// <summary>Deletes the shapefile's files.</summary>
        public void Delete()
        {
            foreach (string ext in new[] { ".shp", ".shx", ".dbf", ".prj", ".cpg" })
                File.Delete(path + ext);
        }

        /// <summary>
        /// Copying throws NotSupportedException in this stub, unlike ArcObjects, which copies the
        /// dataset into the given workspace under the new name.
        /// </summary>
        public IDataset Copy(string copyName, IWorkspace copyWorkspace) { throw new NotSupportedException(); }
    }

    /// <summary>A cursor over a shapefile: updates, deletions and insertions are written back.</summary>
    internal class ShapefileCursor : FeatureCursorClass
    {
        private readonly ShapefileFeatureClass owner;

        internal ShapefileCursor(ShapefileFeatureClass owner, IEnumerable<IFeature> features) : base(features)
        {
            this.owner = owner;
        }

        public override void DeleteFeature()
        {
            owner.Rows.RemoveAll(r => (int)r[0] == current.OID);
            owner.Save();
        }

        public override void UpdateFeature(IFeature feature) { feature.Store(); }

        /// <summary>The new feature takes the next FID.</summary>
        public override object InsertFeature(IFeatureBuffer buffer)
        {
            object[] row = ((ShapefileFeature)buffer).Values;
            row[0] = owner.Rows.Count == 0 ? 0 : owner.Rows.Max(r => (int)r[0]) + 1;
            owner.Rows.Add(row);
            return row[0];
        }

        public override void Flush() { owner.Save(); }
    }

    /// <summary>A feature read from a shapefile: its values are a copy until Store puts them back.</summary>
    internal class ShapefileFeature : IFeature, IFeatureBuffer
    {
        private readonly ShapefileFeatureClass owner;
        internal readonly object[] Values;

        internal ShapefileFeature(ShapefileFeatureClass owner, object[] row)
        {
            this.owner = owner;
            Values = (object[])row.Clone();
            if (row[1] != null)
                Values[1] = ((IClone)row[1]).Clone();
        }

        public int OID { get { return (int)Values[0]; } }
        public IGeometry Shape { get { return (IGeometry)Values[1]; } set { Values[1] = value; } }
        public IGeometry ShapeCopy { get { return (IGeometry)((IClone)Values[1]).Clone(); } }
        public IFields Fields { get { return owner.Fields; } }
        public object get_Value(int index) { return Values[index]; }

        /// <summary>The value is kept as the field's type.</summary>
        public void set_Value(int index, object value)
        {
            Values[index] = ShapefileFeatureClass.ConvertValue(value, owner.Fields.get_Field(index).Type);
        }

        public void Store()
        {
            int i = owner.Rows.FindIndex(r => (int)r[0] == OID);
            owner.Rows[i] = (object[])Values.Clone();
            owner.Save();
        }
    }
}
