// Stand-in for ArcGIS (ArcObjects geometry): points, segments, polylines, polygons, envelopes and
// multipoints with the members that the two parts call. The geometry work is handed on to
// NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using NetTopologySuite.Geometries;
using NetTopologySuite.LinearReferencing;
using NetTopologySuite.Operation.Distance;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;

namespace ESRI.ArcGIS.Geometry
{
    /// <summary>
    /// Imitates the ArcObjects geometry types on top of NetTopologySuite. Each geometry keeps its
    /// own values: NaN coordinates when a point or envelope is empty, and lists of coordinate parts
    /// for paths. It builds an NTS geometry whenever it is measured, compared or intersected, and
    /// results are mapped back through FromNts. Polygon rings are sorted into shells and holes by
    /// their orientation during that build. A .prj file beside a data file supplies its spatial
    /// reference.
    /// </summary>
    public enum esriGeometryType { esriGeometryPoint = 1, esriGeometryPolyline = 3, esriGeometryPolygon = 4 }
    public enum esriGeometryDimension { esriGeometry0Dimension = 1 }
    public enum esriSegmentExtension { esriNoExtension = 0 }

    public interface ISpatialReference { }

    /// <summary>A spatial reference known by the projection text of a .prj file.</summary>
    internal class PrjSpatialReference : ISpatialReference
    {
        internal readonly string Wkt;
        internal PrjSpatialReference(string wkt) { Wkt = wkt; }

        /// <summary>The linear unit that the text names last (meters or feet); unknown without one.</summary>
        internal static esriUnits UnitsOf(ISpatialReference reference)
        {
            PrjSpatialReference prj = reference as PrjSpatialReference;
            if (prj == null || !prj.Wkt.StartsWith("PROJCS", StringComparison.OrdinalIgnoreCase))
                return esriUnits.esriUnknownUnits;
            // The last UNIT clause of a projected text names its linear unit, so a clause naming
            // Foot_US yields feet; a geographic text gives unknown units.
            string unit = prj.Wkt.Substring(prj.Wkt.LastIndexOf("UNIT[", StringComparison.OrdinalIgnoreCase)).ToLowerInvariant();
            if (unit.Contains("foot") || unit.Contains("feet"))
                return esriUnits.esriFeet;
            return unit.Contains("met") ? esriUnits.esriMeters : esriUnits.esriUnknownUnits;
        }

        internal static ISpatialReference ReadBeside(string path)
        {
            string prj = System.IO.Path.ChangeExtension(path, ".prj");
            // A data file with no .prj beside it gets a null spatial reference.
            return System.IO.File.Exists(prj) ? new PrjSpatialReference(System.IO.File.ReadAllText(prj)) : null;
        }
    }

    public interface IGeometry
    {
        ISpatialReference SpatialReference { get; set; }
        bool IsEmpty { get; }
    }

    public interface IPoint : IGeometry
    {
        double X { get; set; }
        double Y { get; set; }
        void PutCoords(double x, double y);
        void QueryCoords(out double x, out double y);
    }

    public interface ICurve : IGeometry
    {
        double Length { get; }
        IPoint FromPoint { get; set; }
        IPoint ToPoint { get; set; }
        void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint,
            ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide);
        void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint);
        void QueryToPoint(IPoint to);
        void ReverseOrientation();
    }

    public interface ILine : ICurve
    {
        void PutCoords(IPoint from, IPoint to);
        double Angle { get; }
    }

    public interface IPolycurve : ICurve { }
    public interface IPolyline : IPolycurve { }
    public interface IPolygon : IPolycurve { void Close(); }
    public interface IArea { IPoint Centroid { get; } }

    public interface IEnvelope : IGeometry
    {
        double XMin { get; set; }
        double YMin { get; set; }
        double XMax { get; set; }
        double YMax { get; set; }
        double Width { get; }
        double Height { get; }
        IPoint LowerLeft { get; }
        IPoint UpperLeft { get; }
        IPoint UpperRight { get; }
        IPoint LowerRight { get; }
        void PutCoords(double xMin, double yMin, double xMax, double yMax);
        void QueryCoords(out double xMin, out double yMin, out double xMax, out double yMax);
        void SnapToSpatialReference();
    }

    public interface IPointCollection
    {
        int PointCount { get; }
        IPoint get_Point(int i);
        void AddPoint(IPoint inPoint, ref object before, ref object after);
    }
    public interface IPointCollection4 : IPointCollection { }

    public interface IProximityOperator
    {
        double ReturnDistance(IGeometry other);
        IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension);
    }

    public interface ITopologicalOperator
    {
        IGeometry Boundary { get; }
        IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension);
        void Simplify();
        bool IsSimple { get; }
    }
    public interface ITopologicalOperator2 : ITopologicalOperator { bool IsKnownSimple { set; } }

    /// <summary>What every geometry of the stand-in shares: it is measured through its NTS form.</summary>
    public abstract class GeometryBase : IGeometry, IClone, IProximityOperator, ITopologicalOperator2
    {
        internal static readonly GeometryFactory Factory = new GeometryFactory();

        public ISpatialReference SpatialReference { get; set; }
        public abstract bool IsEmpty { get; }
        protected abstract GeometryBase Copy();
        protected abstract NtsGeometry Build();

        /// <summary>The NTS form; an empty geometry, or one with a NaN coordinate, is an empty collection.</summary>
        internal NtsGeometry ToNts()
        {
            return IsEmpty ? Factory.CreateGeometryCollection() : Build();
        }

        public IClone Clone()
        {
            GeometryBase copy = Copy();
            copy.SpatialReference = SpatialReference;
            return copy;
        }

        public double ReturnDistance(IGeometry other)
        {
            return ToNts().Distance(((GeometryBase)other).ToNts());
        }

        public IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension)
        {
            Coordinate c = DistanceOp.NearestPoints(ToNts(), ((GeometryBase)p).ToNts())[0];
            return new PointClass(c.X, c.Y);
        }

        public IGeometry Boundary { get { return FromNts(ToNts().Boundary); } }

        /// <summary>The points where the lines of the two geometries meet; a polygon counts by its boundary.</summary>
        public IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension)
        {
            NtsGeometry meet = Lineal(ToNts()).Intersection(Lineal(((GeometryBase)other).ToNts()));
            MultipointClass points = new MultipointClass();
            points.Parts.Add(meet.Coordinates.Distinct().Select(c => new Coordinate(c.X, c.Y)).ToList());
            return points;
        }

        /// <summary>
        /// Simplify does nothing here and the simple hint is ignored, unlike ArcObjects, where
        /// Simplify repairs the geometry's topology; IsSimple still asks NTS.
        /// </summary>
        public void Simplify() { }
        public bool IsKnownSimple { set { } }
        public bool IsSimple { get { return ToNts().IsSimple; } }

        internal static NtsGeometry Lineal(NtsGeometry g)
        {
            return g is IPolygonal ? g.Boundary : g;
        }

        internal static GeometryBase FromNts(NtsGeometry g)
        {
            if (g is Point)
                return g.IsEmpty ? new PointClass() : new PointClass(((Point)g).X, ((Point)g).Y);
            PathBase result;
            IEnumerable<NtsGeometry> pieces = Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN);
            if (g is IPolygonal)
            {
                result = new PolygonClass();
                pieces = pieces.Cast<Polygon>().SelectMany(p => new NtsGeometry[] { p.Shell }.Concat(p.Holes));
            }
            else if (g is ILineal)
                result = new PolylineClass();
            else
            {
                result = new MultipointClass();
                result.Parts.Add(g.Coordinates.ToList());
                return result;
            }
            foreach (NtsGeometry piece in pieces)
                result.Parts.Add(piece.Coordinates.Select(c => new Coordinate(c.X, c.Y)).ToList());
            return result;
        }
    }

    public class PointClass : GeometryBase, IPoint
    {
        public PointClass() { X = double.NaN; Y = double.NaN; }
        internal PointClass(double x, double y) { X = x; Y = y; }

        public double X { get; set; }
        public double Y { get; set; }
        public override bool IsEmpty { get { return double.IsNaN(X) || double.IsNaN(Y); } }
        public void PutCoords(double x, double y) { X = x; Y = y; }
        public void QueryCoords(out double x, out double y) { x = X; y = Y; }
        internal Coordinate Coordinate { get { return new Coordinate(X, Y); } }
        protected override NtsGeometry Build() { return Factory.CreatePoint(Coordinate); }
        protected override GeometryBase Copy() { return new PointClass(X, Y); }
    }

    /// <summary>A geometry made of parts of vertices: polylines, polygons, segments and multipoints.</summary>
    public abstract class PathBase : GeometryBase, IPointCollection4
    {
        internal List<List<Coordinate>> Parts = new List<List<Coordinate>>();

        private IEnumerable<Coordinate> All { get { return Parts.SelectMany(p => p); } }
        public int PointCount { get { return All.Count(); } }
        public override bool IsEmpty { get { return PointCount == 0 || All.Any(c => double.IsNaN(c.X) || double.IsNaN(c.Y)); } }

        public IPoint get_Point(int i)
        {
            Coordinate c = All.ElementAt(i);
            return new PointClass(c.X, c.Y);
        }

        /// <summary>The point is copied: later changes to it do not move the vertex.</summary>
        public void AddPoint(IPoint inPoint, ref object before, ref object after)
        {
            // The before and after arguments are ignored and the vertex is always appended to the
            // last part, unlike ArcObjects, which inserts it at the index given when one is
            // passed.
            if (Parts.Count == 0)
                Parts.Add(new List<Coordinate>());
            Parts[Parts.Count - 1].Add(new Coordinate(inPoint.X, inPoint.Y));
        }

        protected override GeometryBase Copy()
        {
            PathBase copy = (PathBase)Activator.CreateInstance(GetType());
            copy.Parts = Parts.Select(p => p.Select(c => c.Copy()).ToList()).ToList();
            return copy;
        }

        protected static LineString LineOf(List<Coordinate> part)
        {
            // A part of one vertex is doubled into a zero-length line, since an NTS line string
            // needs at least two points.
            return Factory.CreateLineString(part.Count == 1 ? new[] { part[0], part[0] } : part.ToArray());
        }

        // ICurve, for the classes that are curves; a polygon is measured along its boundary.
        public double Length { get { return IsEmpty ? 0 : Lineal(ToNts()).Length; } }

        public IPoint FromPoint
        {
            get { return IsEmpty ? new PointClass() : get_Point(0); }
            set
            {
                if (PointCount == 0) { object o = Type.Missing; AddPoint(value, ref o, ref o); }
                else Parts[0][0] = ((PointClass)value).Coordinate;
            }
        }

        public IPoint ToPoint
        {
            get { return IsEmpty ? new PointClass() : get_Point(PointCount - 1); }
            set
            {
                if (PointCount < 2) { object o = Type.Missing; AddPoint(value, ref o, ref o); }
                else { List<Coordinate> last = Parts[Parts.Count - 1]; last[last.Count - 1] = ((PointClass)value).Coordinate; }
            }
        }

        public void QueryToPoint(IPoint to)
        {
            IPoint p = ToPoint;
            to.PutCoords(p.X, p.Y);
        }

        public void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint,
            ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide)
        {
            NtsGeometry line = Lineal(ToNts());
            Coordinate c = new Coordinate(inPoint.X, inPoint.Y);
            double along = new LengthIndexedLine(line).Project(c);
            LinearLocation location = new LocationIndexedLine(line).Project(c);
            Coordinate near = location.GetCoordinate(line);
            outPoint.PutCoords(near.X, near.Y);
            distanceAlongCurve = asRatio ? along / line.Length : along;
            distanceFromCurve = near.Distance(c);
            LineSegment segment = location.GetSegment(line);
            bRightSide = segment.OrientationIndex(c) < 0;
        }

        public void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint)
        {
            NtsGeometry line = Lineal(ToNts());
            double along = asRatio ? distanceAlongCurve * line.Length : distanceAlongCurve;
            Coordinate c = new LengthIndexedLine(line).ExtractPoint(Math.Max(0, Math.Min(line.Length, along)));
            outPoint.PutCoords(c.X, c.Y);
        }

        public void ReverseOrientation()
        {
            Parts.Reverse();
            foreach (List<Coordinate> part in Parts)
                part.Reverse();
        }
    }

    public class PolylineClass : PathBase, IPolyline
    {
        protected override NtsGeometry Build()
        {
            if (Parts.Count == 1)
                return LineOf(Parts[0]);
            return Factory.CreateMultiLineString(Parts.Select(LineOf).ToArray());
        }
    }

    public class PolygonClass : PathBase, IPolygon, IArea
    {
        public void Close()
        {
            foreach (List<Coordinate> part in Parts)
                if (part.Count > 0 && !part[0].Equals2D(part[part.Count - 1]))
                    part.Add(part[0].Copy());
        }

        public IPoint Centroid
        {
            get { Point c = ToNts().Centroid; return new PointClass(c.X, c.Y); }
        }

        /// <summary>A ring turning counter-clockwise after a shell is a hole in it; any other ring starts a new polygon.</summary>
        protected override NtsGeometry Build()
        {
            List<Polygon> polygons = new List<Polygon>();
            LinearRing shell = null;
            List<LinearRing> holes = new List<LinearRing>();
            foreach (List<Coordinate> part in Parts)
            {
                List<Coordinate> ring = new List<Coordinate>(part);
                if (!ring[0].Equals2D(ring[ring.Count - 1]))
                    ring.Add(ring[0]);
                // A ring is padded with its first vertex up to the four coordinates NTS requires
                // of a linear ring. For example, a part of two vertices A,B becomes A,B,A,A, a
                // degenerate ring.
                while (ring.Count < 4)
                    ring.Add(ring[0]);
                LinearRing r = Factory.CreateLinearRing(ring.ToArray());
                if (shell != null && NetTopologySuite.Algorithm.Orientation.IsCCW(r.CoordinateSequence))
                    holes.Add(r);
                else
                {
                    if (shell != null)
                        polygons.Add(Factory.CreatePolygon(shell, holes.ToArray()));
                    shell = r;
                    holes.Clear();
                }
            }
            if (shell != null)
                polygons.Add(Factory.CreatePolygon(shell, holes.ToArray()));
            return polygons.Count == 1 ? (NtsGeometry)polygons[0] : Factory.CreateMultiPolygon(polygons.ToArray());
        }
    }

    /// <summary>A segment: one part of two vertices.</summary>
    public class LineClass : PathBase, ILine
    {
        public override bool IsEmpty { get { return PointCount < 2 || base.IsEmpty; } }

        public void PutCoords(IPoint from, IPoint to)
        {
            Parts.Clear();
            Parts.Add(new List<Coordinate> { new Coordinate(from.X, from.Y), new Coordinate(to.X, to.Y) });
        }

        /// <summary>The angle of the segment from the x axis, in radians.</summary>
        public double Angle
        {
            get { return Math.Atan2(ToPoint.Y - FromPoint.Y, ToPoint.X - FromPoint.X); }
        }

        protected override NtsGeometry Build() { return LineOf(Parts[0]); }
    }

    public class MultipointClass : PathBase
    {
        protected override NtsGeometry Build()
        {
            return Factory.CreateMultiPointFromCoords(Parts.SelectMany(p => p).ToArray());
        }
    }

    /// <summary>The corners are kept as they are set, so a minimum may be larger than its maximum.</summary>
    public class EnvelopeClass : GeometryBase, IEnvelope
    {
        public EnvelopeClass() { XMin = YMin = XMax = YMax = double.NaN; }

        public double XMin { get; set; }
        public double YMin { get; set; }
        public double XMax { get; set; }
        public double YMax { get; set; }
        public double Width { get { return XMax - XMin; } }
        public double Height { get { return YMax - YMin; } }
        public IPoint LowerLeft { get { return new PointClass(XMin, YMin); } }
        public IPoint UpperLeft { get { return new PointClass(XMin, YMax); } }
        public IPoint UpperRight { get { return new PointClass(XMax, YMax); } }
        public IPoint LowerRight { get { return new PointClass(XMax, YMin); } }
        public override bool IsEmpty { get { return double.IsNaN(XMin + YMin + XMax + YMax); } }

        public void PutCoords(double xMin, double yMin, double xMax, double yMax)
        {
            XMin = xMin; YMin = yMin; XMax = xMax; YMax = yMax;
        }

        public void QueryCoords(out double xMin, out double yMin, out double xMax, out double yMax)
        {
            xMin = XMin; yMin = YMin; xMax = XMax; yMax = YMax;
        }

        /// <summary>
        /// This does nothing, unlike ArcObjects, which snaps the corners to the spatial reference's
        /// resolution grid.
        /// </summary>
        public void SnapToSpatialReference() { }

        protected override NtsGeometry Build()
        {
            return Factory.ToGeometry(new Envelope(XMin, XMax, YMin, YMax));
        }

        protected override GeometryBase Copy()
        {
            EnvelopeClass copy = new EnvelopeClass();
            copy.PutCoords(XMin, YMin, XMax, YMax);
            return copy;
        }
    }
}
