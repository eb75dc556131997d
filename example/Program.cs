using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ArcGIS_Utils;
using AWAS;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;

namespace AWAS.Example
{
    /// <summary>
    /// Does ArcMap's part: loads the layers of a folder into an empty map, starts the tool and shows
    /// its panel. Each line "X Y" on standard input is a left click on the map; the balloon text that
    /// the click placed is printed. The program ends when the panel is closed.
    /// </summary>
    public static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: AWAS.Example.exe <folder of .shp and .asc layers>");
                return 2;
            }
            MxApplicationClass app = Load(Path.GetFullPath(args[0]));
            AWAS_V3 tool = new AWAS_V3();
            tool.OnCreate(app);
            app.CurrentTool = tool;
            tool.OnClick();

            Form panel = Application.OpenForms[0];
            panel.FormClosed += delegate { Application.ExitThread(); };
            Thread input = new Thread(delegate ()
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] xy = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    int x, y;
                    if (xy.Length != 2 || !int.TryParse(xy[0], out x) || !int.TryParse(xy[1], out y))
                        continue;
                    panel.Invoke((MethodInvoker)delegate
                    {
                        MapClass map = ((MxDocumentClass)app.Document).Map;
                        IElement last = map.Elements.Count > 0 ? map.Elements[map.Elements.Count - 1] : null;
                        tool.OnMouseDown(1, 0, x, y);
                        Console.WriteLine(BalloonText(map, last));
                    });
                }
            });
            input.IsBackground = true;
            input.Start();
            Application.Run();
            return 0;
        }

        /// <summary>The application with every shapefile and ASCII grid of the folder in its map.</summary>
        public static MxApplicationClass Load(string folder)
        {
            MxApplicationClass app = new MxApplicationClass();
            app.TemplatePaths.Add(folder);
            foreach (string shp in Directory.GetFiles(folder, "*.shp").OrderBy(f => f))
                ArcGIS_utils.AddLayerFromFile(app.Document, folder, Path.GetFileNameWithoutExtension(shp), true);
            foreach (string asc in Directory.GetFiles(folder, "*.asc").OrderBy(f => f))
                ArcGIS_utils.AddRasterFromFile(app.Document, folder, Path.GetFileName(asc));
            return app;
        }

        /// <summary>The text of the last balloon placed on the map after the element given.</summary>
        public static string BalloonText(MapClass map, IElement after)
        {
            for (int i = map.Elements.Count - 1; i >= 0 && map.Elements[i] != after; i--)
            {
                IFormattedTextSymbol symbol = (map.Elements[i] as ITextElement)?.Symbol as IFormattedTextSymbol;
                if (symbol != null && symbol.Background != null)
                    return ((ITextElement)map.Elements[i]).Text;
            }
            return "";
        }
    }
}
