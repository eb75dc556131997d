// Stand-in for ArcGIS (ArcObjects display library): colours and symbols, kept as plain values, and
// the screen display, whose transformation maps a screen pixel X,Y to the map point X,Y.
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Display
{
    /// <summary>
    /// Imitates the ArcObjects display types as plain property holders. Colours, symbols and the
    /// balloon callout keep what is set on them and draw nothing, and the screen display is its own
    /// transformation.
    /// </summary>
    public enum esriSimpleLineStyle { esriSLSSolid = 0 }
    public enum esriSimpleMarkerStyle { esriSMSCircle = 0 }
    public enum esriSimpleFillStyle { esriSFSDiagonalCross = 7 }
    public enum esriBalloonCalloutStyle { esriBCSRoundedRectangle = 1 }

    public interface IColor { }

    public interface IRgbColor : IColor
    {
        int Red { get; set; }
        int Green { get; set; }
        int Blue { get; set; }
        byte Transparency { get; set; }
        bool UseWindowsDithering { get; set; }
    }

    public class RgbColorClass : IRgbColor
    {
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public byte Transparency { get; set; }
        public bool UseWindowsDithering { get; set; }
    }

    public interface ILineSymbol
    {
        IColor Color { get; set; }
        double Width { get; set; }
    }
    public interface ISimpleLineSymbol : ILineSymbol { esriSimpleLineStyle Style { get; set; } }

    public class SimpleLineSymbolClass : ISimpleLineSymbol
    {
        public IColor Color { get; set; }
        public double Width { get; set; }
        public esriSimpleLineStyle Style { get; set; }
    }

    public interface IMarkerSymbol
    {
        IColor Color { get; set; }
        double Size { get; set; }
    }
    public interface ISimpleMarkerSymbol : IMarkerSymbol { esriSimpleMarkerStyle Style { get; set; } }

    public class SimpleMarkerSymbolClass : ISimpleMarkerSymbol
    {
        public IColor Color { get; set; }
        public double Size { get; set; }
        public esriSimpleMarkerStyle Style { get; set; }
    }

    public interface IFillSymbol
    {
        IColor Color { get; set; }
        ILineSymbol Outline { get; set; }
    }
    public interface ISimpleFillSymbol : IFillSymbol { esriSimpleFillStyle Style { get; set; } }

    public class SimpleFillSymbolClass : ISimpleFillSymbol
    {
        public IColor Color { get; set; }
        public ILineSymbol Outline { get; set; } = new SimpleLineSymbolClass();
        public esriSimpleFillStyle Style { get; set; }
    }

    public interface ITextBackground { }

    public interface IBalloonCallout : ITextBackground
    {
        esriBalloonCalloutStyle Style { get; set; }
        IFillSymbol Symbol { get; set; }
        IPoint AnchorPoint { get; set; }
    }

    public class BalloonCalloutClass : IBalloonCallout
    {
        public esriBalloonCalloutStyle Style { get; set; }
        public IFillSymbol Symbol { get; set; }
        public IPoint AnchorPoint { get; set; }
    }

    public interface ITextSymbol { IColor Color { get; set; } }
    public interface IFormattedTextSymbol : ITextSymbol { ITextBackground Background { get; set; } }

    public class TextSymbolClass : IFormattedTextSymbol
    {
        public IColor Color { get; set; }
        public ITextBackground Background { get; set; }
    }

    public interface IDisplayTransformation { IPoint ToMapPoint(int x, int y); }
    public interface IScreenDisplay { IDisplayTransformation DisplayTransformation { get; } }

    /// <summary>One screen pixel is one map unit, with no offset.</summary>
    internal class ScreenDisplay : IScreenDisplay, IDisplayTransformation
    {
        public IDisplayTransformation DisplayTransformation { get { return this; } }

        /// <summary>
        /// ArcObjects converts through the display's visible extent and device resolution; here the
        /// pixel values come back unchanged as map coordinates.
        /// </summary>
        public IPoint ToMapPoint(int x, int y)
        {
            IPoint p = new PointClass();
            p.PutCoords(x, y);
            return p;
        }
    }
}
