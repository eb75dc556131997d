// Stand-in for ArcGIS (ArcObjects system library): units, cloning, the extension manager and the
// cancel tracker.
using System;
using System.Runtime.InteropServices;

namespace ESRI.ArcGIS.esriSystem
{
    public enum esriUnits
    {
        esriUnknownUnits = 0, esriInches = 1, esriPoints = 2, esriFeet = 3, esriYards = 4, esriMiles = 5,
        esriNauticalMiles = 6, esriMillimeters = 7, esriCentimeters = 8, esriMeters = 9, esriKilometers = 10,
        esriDecimalDegrees = 11, esriDecimeters = 12
    }

    public interface IClone { IClone Clone(); }

    public class UIDClass { public object Value { get; set; } }

    public enum esriExtensionState { esriESEnabled = 1, esriESDisabled = 2 }
    public interface IExtension { }
    public interface IExtensionConfig { esriExtensionState State { get; set; } }
    public interface IExtensionManager { IExtension FindExtension(object nameOrID); }
    public interface IExtensionManagerAdmin { void AddExtension(UIDClass extensionCLSID, ref object initializationData); }

    /// <summary>
    /// Stands for ArcGIS's licence server: the extensions it holds are never licensed, so enabling
    /// one always fails with a COMException.
    /// </summary>
    public class ExtensionManagerClass : IExtensionManager, IExtensionManagerAdmin
    {
        public void AddExtension(UIDClass extensionCLSID, ref object initializationData) { }
        public IExtension FindExtension(object nameOrID) { return new UnlicensedExtension(); }
    }

    internal class UnlicensedExtension : IExtension, IExtensionConfig
    {
        public esriExtensionState State
        {
            get { return esriExtensionState.esriESDisabled; }
            set { throw new COMException("The extension is not licensed."); }
        }
    }

    public interface ITrackCancel { }
    public class CancelTrackerClass : ITrackCancel { }
}
