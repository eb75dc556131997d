// Stand-in for ArcGIS (ArcObjects raster classes): a raster of one band read from an ESRI ASCII
// grid file, read and written through pixel blocks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum rstPixelType { PT_CHAR = 3, PT_UCHAR = 4, PT_LONG = 8, PT_FLOAT = 9, PT_DOUBLE = 10 }

    public interface IPnt
    {
        double X { get; set; }
        double Y { get; set; }
        void SetCoords(double x, double y);
    }

    public class DblPntClass : IPnt
    {
        public double X { get; set; }
        public double Y { get; set; }
        public void SetCoords(double x, double y) { X = x; Y = y; }
    }
    public class DblPnt : DblPntClass { }
    public class PntClass : DblPntClass { }

    public interface IPixelBlock
    {
        int Width { get; }
        int Height { get; }
        object GetVal(int plane, int x, int y);
    }

    public interface IPixelBlock3 : IPixelBlock
    {
        object get_PixelData(int plane);
        void set_PixelData(int plane, object value);
    }

    public interface IRaster
    {
        IPixelBlock CreatePixelBlock(IPnt size);
        void Read(IPnt topLeft, IPixelBlock block);
    }

    public interface IRasterProps
    {
        IEnvelope Extent { get; }
        int Width { get; }
        int Height { get; }
        IPnt MeanCellSize();
        rstPixelType PixelType { get; }
    }

    public interface IRasterDataset { IDataset Copy(string copyName, IWorkspace copyWorkspace); }
    public interface IRasterBand { IRasterDataset RasterDataset { get; } }

    public interface IRasterBandCollection
    {
        IRasterBand Item(int index);
        IDataset SaveAs(string name, IWorkspace workspace, string format);
    }

    /// <summary>Cells of one band, column first; NaN marks NODATA. Row 0 is at the north edge.</summary>
    internal class GridData
    {
        /// <summary>
        /// Cells are always float here, whatever PixelType says; ArcObjects keeps a raster's pixels
        /// in the type it declares, so a PT_LONG or PT_CHAR raster gives whole-number values there
        /// but float values from this stub.
        /// </summary>
        internal float[,] Cells;
        internal double XMin, YMin, CellSize;
        internal rstPixelType PixelType = rstPixelType.PT_FLOAT;
        internal ISpatialReference SpatialReference;

        internal int Width { get { return Cells.GetLength(0); } }
        internal int Height { get { return Cells.GetLength(1); } }

        /// <summary>Whether the cell is in the grid and holds a value.</summary>
        internal bool Holds(int col, int row)
        {
            return col >= 0 && row >= 0 && col < Width && row < Height && !float.IsNaN(Cells[col, row]);
        }

        /// <summary>An empty grid of the same extent and cell size.</summary>
        internal GridData Like(rstPixelType pixelType)
        {
            return new GridData { Cells = new float[Width, Height], XMin = XMin, YMin = YMin, CellSize = CellSize, PixelType = pixelType, SpatialReference = SpatialReference };
        }

        /// <summary>Reads an ESRI ASCII grid; a missing file throws COMException.</summary>
        internal static GridData ReadAscii(string path)
        {
            if (!File.Exists(path))
                throw new COMException("Can't open raster " + path);
            string[] words = File.ReadAllText(path).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            GridData grid = new GridData();
            int cols = 0, rows = 0, i = 0;
            double nodata = double.NaN;
            bool centred = false;
            for (; i + 1 < words.Length && char.IsLetter(words[i][0]); i += 2)
            {
                double v = double.Parse(words[i + 1], CultureInfo.InvariantCulture);
                switch (words[i].ToLowerInvariant())
                {
                    case "ncols": cols = (int)v; break;
                    case "nrows": rows = (int)v; break;
                    case "xllcorner": grid.XMin = v; break;
                    case "yllcorner": grid.YMin = v; break;
                    case "xllcenter": grid.XMin = v; centred = true; break;
                    case "yllcenter": grid.YMin = v; centred = true; break;
                    case "cellsize": grid.CellSize = v; break;
                    case "nodata_value": nodata = v; break;
                }
            }
            if (centred)
            {
                grid.XMin -= grid.CellSize / 2;
                grid.YMin -= grid.CellSize / 2;
            }
            grid.Cells = new float[cols, rows];
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++, i++)
                {
                    double v = double.Parse(words[i], CultureInfo.InvariantCulture);
                    grid.Cells[col, row] = v == nodata ? float.NaN : (float)v;
                }
            grid.SpatialReference = PrjSpatialReference.ReadBeside(path);
            return grid;
        }

        /// <summary>Writes the grid as an ESRI ASCII grid, NODATA as -9999, with a .prj beside it when it has one.</summary>
        internal void WriteAscii(string path)
        {
            using (StreamWriter w = new StreamWriter(path))
            {
                w.WriteLine(string.Format(CultureInfo.InvariantCulture, "ncols {0}\nnrows {1}\nxllcorner {2}\nyllcorner {3}\ncellsize {4}\nNODATA_value -9999",
                    Width, Height, XMin, YMin, CellSize));
                for (int row = 0; row < Height; row++)
                    w.WriteLine(string.Join(" ", Enumerable.Range(0, Width).Select(col => float.IsNaN(Cells[col, row]) ? "-9999" : Cells[col, row].ToString("R", CultureInfo.InvariantCulture))));
            }
            if (SpatialReference is PrjSpatialReference)
                File.WriteAllText(Path.ChangeExtension(path, ".prj"), ((PrjSpatialReference)SpatialReference).Wkt);
        }
    }

    /// <summary>
    /// One band of a grid: the raster, its band and its raw pixels are all this object. A raster
    /// made by an analysis has a temporary dataset.
    /// </summary>
    internal class GridRaster : IRaster, IRasterProps, IRasterBandCollection, IRasterBand, IRawPixels, IGeoDataset
    {
        internal readonly GridData Grid;
        internal readonly RasterDatasetClass Dataset;

        internal GridRaster(GridData grid, RasterDatasetClass dataset = null)
        {
            Grid = grid;
            Dataset = dataset ?? new TemporaryRasterDataset(grid);
        }

        public IPixelBlock CreatePixelBlock(IPnt size)
        {
            return new PixelBlockClass((int)size.X, (int)size.Y);
        }

        /// <summary>The origin is truncated to its cell; cells outside the grid read as NODATA.</summary>
        public void Read(IPnt topLeft, IPixelBlock block)
        {
            PixelBlockClass pb = (PixelBlockClass)block;
            int left = (int)Math.Floor(topLeft.X), top = (int)Math.Floor(topLeft.Y);
            for (int x = 0; x < pb.Width; x++)
                for (int y = 0; y < pb.Height; y++)
                {
                    int col = left + x, row = top + y;
                    bool inside = col >= 0 && row >= 0 && col < Grid.Width && row < Grid.Height;
                    pb.Data[x, y] = inside ? Grid.Cells[col, row] : float.NaN;
                }
        }

        public IEnvelope Extent
        {
            get
            {
                EnvelopeClass env = new EnvelopeClass();
                env.PutCoords(Grid.XMin, Grid.YMin, Grid.XMin + Grid.Width * Grid.CellSize, Grid.YMin + Grid.Height * Grid.CellSize);
                return env;
            }
        }

        public int Width { get { return Grid.Width; } }
        public int Height { get { return Grid.Height; } }

        public IPnt MeanCellSize()
        {
            IPnt size = new DblPntClass();
            size.SetCoords(Grid.CellSize, Grid.CellSize);
            return size;
        }

        public rstPixelType PixelType { get { return Grid.PixelType; } }
        public ISpatialReference SpatialReference { get { return Grid.SpatialReference; } }

        /// <summary>
        /// Any index gives back this same object; in ArcObjects the index chooses one band of the
        /// collection.
        /// </summary>
        public IRasterBand Item(int index) { return this; }
        /// <summary>
        /// The format is ignored and the copy is always an ESRI ASCII grid, whereas ArcObjects
        /// writes the format named, such as TIFF or GRID.
        /// </summary>
        public IDataset SaveAs(string name, IWorkspace workspace, string format) { return Dataset.Copy(name, workspace); }
        public IRasterDataset RasterDataset { get { return Dataset; } }

        /// <summary>Puts the block's cells into the grid, and writes a permanent dataset's file.</summary>
        public void Write(IPnt topLeft, IPixelBlock block)
        {
            PixelBlockClass pb = (PixelBlockClass)block;
            for (int x = 0; x < pb.Width; x++)
                for (int y = 0; y < pb.Height; y++)
                    if (x + (int)topLeft.X < Grid.Width && y + (int)topLeft.Y < Grid.Height)
                        Grid.Cells[x + (int)topLeft.X, y + (int)topLeft.Y] = pb.Data[x, y];
            Dataset.Save();
        }

        /// <summary>
        /// This stub gives null and ReturnCache does nothing; in ArcObjects AcquireCache gives the
        /// raster's current cache object, which ReturnCache later puts back.
        /// </summary>
        public object AcquireCache() { return null; }
        public void ReturnCache(object cache) { }
    }

    /// <summary>A raster dataset: one ESRI ASCII grid file named as the dataset.</summary>
    internal class RasterDatasetClass : IRasterDataset, IDataset, IRasterBandCollection, IGeoDatasetSchemaEdit
    {
        internal readonly GridData Grid;
        internal readonly string FilePath;

        internal RasterDatasetClass(GridData grid, string path)
        {
            Grid = grid;
            FilePath = path;
        }

        public string Name { get { return Path.GetFileName(FilePath); } }
        public bool CanDelete() { return FilePath != null && File.Exists(FilePath); }

        public void Delete()
        {
            File.Delete(FilePath);
            File.Delete(Path.ChangeExtension(FilePath, ".prj"));
        }

        internal virtual void Save() { Grid.WriteAscii(FilePath); }

        /// <summary>Writes a copy of the grid into the workspace under the name given.</summary>
        public IDataset Copy(string copyName, IWorkspace copyWorkspace)
        {
            GridData copy = Grid.Like(Grid.PixelType);
            Array.Copy(Grid.Cells, copy.Cells, Grid.Cells.Length);
            RasterDatasetClass dataset = new RasterDatasetClass(copy, Path.Combine(((RasterWorkspace)copyWorkspace).Folder, copyName));
            dataset.Save();
            return dataset;
        }

        public IRasterBand Item(int index) { return new GridRaster(Grid, this); }
        public IDataset SaveAs(string name, IWorkspace workspace, string format) { return Copy(name, workspace); }

        public void AlterSpatialReference(ISpatialReference spatialReference)
        {
            Grid.SpatialReference = spatialReference;
            Save();
        }
    }

    /// <summary>The dataset of an analysis result: kept in memory until it is made permanent.</summary>
    internal class TemporaryRasterDataset : RasterDatasetClass, ITemporaryDataset
    {
        internal TemporaryRasterDataset(GridData grid) : base(grid, null) { }
        internal override void Save() { }
        /// <summary>A name that can't be written throws COMException.</summary>
        public IDataset MakePermanentAs(string name, IWorkspace workspace, string format)
        {
            // As with SaveAs, the format is ignored and the permanent copy is always an ESRI ASCII
            // grid, unlike ArcObjects, which writes the format named.
            try { return Copy(name, workspace); }
            catch (IOException e) { throw new COMException(e.Message); }
        }
    }

    internal class PixelBlockClass : IPixelBlock3
    {
        internal float[,] Data;
        internal PixelBlockClass(int width, int height) { Data = new float[width, height]; }

        public int Width { get { return Data.GetLength(0); } }
        public int Height { get { return Data.GetLength(1); } }

        /// <summary>A NODATA cell gives null.</summary>
        public object GetVal(int plane, int x, int y)
        {
            float v = Data[x, y];
            return float.IsNaN(v) ? null : (object)v;
        }

        public object get_PixelData(int plane) { return Data; }
        public void set_PixelData(int plane, object value) { Data = (float[,])value; }
    }
}

namespace ESRI.ArcGIS.DataSourcesRaster
{
    using System.Collections.Generic;
    using ESRI.ArcGIS.Geodatabase;

    public interface IRawPixels
    {
        IPixelBlock CreatePixelBlock(IPnt size);
        void Read(IPnt topLeft, IPixelBlock block);
        void Write(IPnt topLeft, IPixelBlock block);
        object AcquireCache();
        void ReturnCache(object cache);
    }

    public interface IRasterWorkspace { IRasterDataset OpenRasterDataset(string name); }

    public interface IRasterWorkspace2 : IRasterWorkspace
    {
        IRasterDataset CreateRasterDataset(string name, string format, IPoint origin, int columnCount, int rowCount,
            double cellSizeX, double cellSizeY, int numBands, rstPixelType pixelType, ISpatialReference spatialReference, bool permanent);
    }

    public class RasterWorkspaceFactoryClass : IWorkspaceFactory
    {
        public IWorkspace OpenFromFile(string fileName, int hWnd) { return new RasterWorkspace(fileName); }
    }

    /// <summary>A folder of raster datasets, each one ESRI ASCII grid file named as the dataset.</summary>
    internal class RasterWorkspace : IRasterWorkspace2, IWorkspace
    {
        internal readonly string Folder;
        internal RasterWorkspace(string folder) { Folder = folder; }

        /// <summary>A missing dataset throws COMException.</summary>
        public IRasterDataset OpenRasterDataset(string name)
        {
            string path = Path.Combine(Folder, name);
            return new RasterDatasetClass(GridData.ReadAscii(path), path);
        }

        /// <summary>A grid of zeros with its lower left corner at the origin, written at once.</summary>
        public IRasterDataset CreateRasterDataset(string name, string format, IPoint origin, int columnCount, int rowCount,
            double cellSizeX, double cellSizeY, int numBands, rstPixelType pixelType, ISpatialReference spatialReference, bool permanent)
        {
            // Only cellSizeX is kept, so cells are square, and format, numBands and permanent are
            // ignored: one band is written at once as an ASCII grid. ArcObjects honours each of
            // these arguments, making that many bands in the named format.
            GridData grid = new GridData { Cells = new float[columnCount, rowCount], XMin = origin.X, YMin = origin.Y, CellSize = cellSizeX, PixelType = pixelType, SpatialReference = spatialReference };
            RasterDatasetClass dataset = new RasterDatasetClass(grid, Path.Combine(Folder, name));
            dataset.Save();
            return dataset;
        }

        /// <summary>Every ESRI ASCII grid file of the folder.</summary>
        public IEnumDataset get_Datasets(esriDatasetType datasetType)
        {
            return new DatasetEnum(Directory.GetFiles(Folder)
                .Where(f => File.ReadAllText(f).TrimStart().StartsWith("ncols", StringComparison.OrdinalIgnoreCase))
                .Select(f => (IDataset)OpenRasterDataset(Path.GetFileName(f))));
        }
    }

    internal class DatasetEnum : IEnumDataset
    {
        private readonly IEnumerator<IDataset> datasets;
        internal DatasetEnum(IEnumerable<IDataset> datasets) { this.datasets = datasets.ToList().GetEnumerator(); }
        public IDataset Next() { return datasets.MoveNext() ? datasets.Current : null; }
    }
}
