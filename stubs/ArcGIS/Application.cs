// Stand-in for ArcGIS (ArcMap itself, ArcObjects framework and ArcMap UI libraries): the
// application, its one document with one map, its status bar and templates, the tool base class
// and the command category's registration.
using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Utility.BaseClasses;
using Microsoft.Win32;

namespace ESRI.ArcGIS.Framework
{
    public interface IDocument { }

    public interface IStatusBar { void set_Message(int pane, string message); }

    public interface ITemplates
    {
        int Count { get; }
        string this[int index] { get; }
    }

    public interface IApplication
    {
        IDocument Document { get; }
        IStatusBar StatusBar { get; }
        BaseTool CurrentTool { get; set; }
        ITemplates Templates { get; }
    }
}

namespace ESRI.ArcGIS.ArcMapUI
{
    public interface IMxApplication { }

    public interface IMxDocument
    {
        IMap FocusMap { get; }
        IActiveView ActiveView { get; }
        void UpdateContents();
    }

    /// <summary>The document: FocusMap and ActiveView are its one map.</summary>
    public class MxDocumentClass : IMxDocument, IDocument
    {
        public MapClass Map { get; } = new MapClass();
        public IMap FocusMap { get { return Map; } }
        public IActiveView ActiveView { get { return Map; } }
        public void UpdateContents() { }
    }

    /// <summary>
    /// ArcMap's application with an empty map. Its templates hold the folder the host opened.
    /// Setting another current tool deactivates the previous one.
    /// </summary>
    public class MxApplicationClass : IApplication, IMxApplication, IStatusBar, ITemplates
    {
        private BaseTool currentTool;
        public readonly List<string> TemplatePaths = new List<string>();

        public IDocument Document { get; } = new MxDocumentClass();
        public IStatusBar StatusBar { get { return this; } }
        public ITemplates Templates { get { return this; } }
        public string Message { get; private set; }

        public BaseTool CurrentTool
        {
            get { return currentTool; }
            set
            {
                BaseTool previous = currentTool;
                currentTool = value;
                if (previous != null && previous != value)
                    previous.Deactivate();
            }
        }

        public void set_Message(int pane, string message) { Message = message; }
        public int Count { get { return TemplatePaths.Count; } }
        public string this[int index] { get { return TemplatePaths[index]; } }
    }
}

namespace ESRI.ArcGIS.Utility.BaseClasses
{
    /// <summary>The base of a map tool: ArcMap calls these members.</summary>
    public abstract class BaseTool
    {
        protected string m_category;
        protected string m_caption;
        protected string m_message;
        protected string m_toolTip;
        protected string m_name;
        protected System.Drawing.Bitmap m_bitmap;

        public abstract void OnCreate(object hook);
        public virtual void OnClick() { }
        public virtual void OnMouseDown(int Button, int Shift, int X, int Y) { }
        public virtual bool Deactivate() { return true; }
    }
}

namespace ESRI.ArcGIS.Utility.CATIDs
{
    /// <summary>ArcMap's command category: a tool is listed by a key under its class's registry path.</summary>
    public static class MxCommands
    {
        private const string CategoryKey = @"\Implemented Categories\MxCommands";

        public static void Register(string regKey)
        {
            string path;
            Hive(regKey, out path).CreateSubKey(path + CategoryKey).Close();
        }

        public static void Unregister(string regKey)
        {
            string path;
            Hive(regKey, out path).DeleteSubKeyTree(path + CategoryKey, false);
        }

        private static RegistryKey Hive(string regKey, out string path)
        {
            int slash = regKey.IndexOf('\\');
            path = regKey.Substring(slash + 1);
            return regKey.StartsWith("HKEY_CURRENT_USER") ? Registry.CurrentUser : Registry.ClassesRoot;
        }
    }
}
