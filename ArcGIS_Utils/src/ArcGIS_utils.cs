/*
 * Static helpers for ArcMap documents built on ArcObjects. They look up layers in the focus map,
 * open or create shapefiles and rasters on disk, and save, copy, move or delete raster datasets.
 * They also draw named graphics and run geometric and raster-cell searches. The class has no
 * fields, so each call works only from its arguments and the objects it creates. The walking
 * NearestFeature repeatedly calls the single-step NearestFeature, which uses HasIntersection and
 * ExtendPointByDist, while NearestFeatureInPlane and TestNearestPoint decide direction through
 * IsInSameHalfPlane and DotProduct. The cell helpers share one convention: a cell point holds the
 * column in X and the row in Y, with row 0 at the north edge, and GetFlowDirFromAngle produces the
 * same direction codes that GetNextCellFromAspect and IsCellUpstream read.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.GeoAnalyst;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SpatialAnalyst;
using ESRI.ArcGIS.SpatialAnalystUI;
using ESRI.ArcGIS.ArcMapUI;

namespace ArcGIS_Utils
{
    /// <summary>
    /// Holds only static members, so no call depends on an earlier one except through the map,
    /// files or datasets it changes.
    /// </summary>
    public class ArcGIS_utils
    {
        // Finds the Raster Layer from TOC
        public static IRasterLayer GetRasterLayerFromTOC( IMap pMap, string rastername ) {
            // Scans only the top-level layers in index order and returns the first raster layer
            // whose name equals rastername exactly, case included. Group layers are excluded even
            // if they also expose the raster interface, and layers nested inside groups are never
            // reached.
            for ( int i = 0; i < pMap.LayerCount; i++ )
            {
                ILayer l = pMap.get_Layer(i);
                if(l is IRasterLayer && !(l is IGroupLayer) && l.Name == rastername) {
                    return l as IRasterLayer;
                }
            }
            // No match, including an empty map, gives null, so callers must test the result.
            return null;
        }

        // Modifies pFeatureClass: adds or replaces field basefieldname_stat
        public static bool CreateFieldFromRaster(IRaster pRaster, string basefieldname, IFeatureClass pFeatureClass, string stat, bool appendStatToField) {
            // The name defaults to basefieldname plus the statistic suffix from GetFieldName; with
            // appendStatToField false the bare base name is used. For example ("elev","MEAN",true)
            // gives elev_MEAN and ("elev","MEAN",false) gives elev.
            string newName = GetFieldName(basefieldname, stat);
            if(!appendStatToField) newName = basefieldname;
            IFields pFields = pFeatureClass.Fields;
            IField field;
            // remove field if it's there already
            int fieldIndex = pFeatureClass.FindField(newName);
            // An existing field of that name is dropped first, values included, so the new field's
            // type follows the current raster rather than the old field.
            if(fieldIndex != -1) {
                field = pFields.get_Field(fieldIndex);
                pFeatureClass.DeleteField(field);
            }
            // Create field to get output type
            IFieldEdit pNewFieldEdit = new FieldClass();
            pNewFieldEdit.Name_2 = newName;
            IRasterProps pRasterProps = pRaster as IRasterProps;
            if(pRasterProps.PixelType == rstPixelType.PT_CHAR || pRasterProps.PixelType == rstPixelType.PT_UCHAR) {
                pNewFieldEdit.Type_2 = esriFieldType.esriFieldTypeString;
                pNewFieldEdit.Length_2 = 20;
                pNewFieldEdit.Required_2 = false;
            }
            else if(pRasterProps.PixelType == rstPixelType.PT_FLOAT || pRasterProps.PixelType == rstPixelType.PT_DOUBLE) {
                pNewFieldEdit.Type_2 = esriFieldType.esriFieldTypeDouble;
                pNewFieldEdit.Length_2 = 24;
                pNewFieldEdit.Required_2 = false;
            }
            else {
                pNewFieldEdit.Type_2 = esriFieldType.esriFieldTypeInteger;
                pNewFieldEdit.Length_2 = 24;
                pNewFieldEdit.Required_2 = false;
            }

            // AddField runs only when no field named newName exists at this point; otherwise
            // nothing is added and true is returned.
            if ( pFeatureClass.FindField(newName )== -1 ) {
                // A COM error while adding is shown to the user and turns into a false return. The
                // feature class then has no such field at all, because any older one was already
                // deleted above.
                try {
                    pFeatureClass.AddField(pNewFieldEdit);
                } catch(System.Runtime.InteropServices.COMException) {
                    MessageBox.Show("Unable to add field " + newName);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Appends an underscore and stat only when stat is non-empty: ("slope","MAX") gives
        /// slope_MAX and ("slope","") gives slope. A null stat throws at the Length test.
        /// </summary>
        public static string GetFieldName(string name, string stat) {
            if(stat.Length > 0)
                name = name + "_" + stat;
            return name;
        }

        public static IFeatureLayer AddLayerFromFile(IDocument pDoc, string dir, string fname, bool addToView) {
            IMap map = (pDoc as IMxDocument).FocusMap;
            // The lookup compares map layer names against fname exactly as given. A layer built
            // below is named without the extension, so fname "roads.shp" yields a layer named
            // "roads".
            IFeatureLayer layer = GetLayer( map, fname ) as IFeatureLayer;
            if ( layer == null ) {
                // Open the shapefile workspace and test for existing feature class
                IWorkspaceFactory workspaceFactory = new ShapefileWorkspaceFactoryClass();
                // dir is opened as a shapefile workspace, so fname names a shapefile inside that
                // folder.
                IFeatureWorkspace fw = workspaceFactory.OpenFromFile(dir, 0) as IFeatureWorkspace;
                IFeatureClass fClass = null;
                // Any failure to open the feature class is swallowed and leaves fClass null, so
                // the method returns null instead of throwing.
                try {
                    fClass = fw.OpenFeatureClass(fname);
                }
                catch(System.Exception) {
                }

                if (fClass != null) {
                    // Build FeatureLayer object, attach to feature class and set name
                    layer = new FeatureLayerClass();
                    layer.FeatureClass = fClass;
                    layer.Name = System.IO.Path.GetFileNameWithoutExtension(fname); 
                }
            }
           
            // Adding to the view also refreshes the active view and the table of contents. With
            // addToView false the layer is only returned; DeleteLayer uses this to reach the
            // dataset without showing it.
            if(layer != null) {
                if (addToView) {
                    IActiveView aview = (pDoc as IMxDocument).ActiveView;
                    map.AddLayer(layer);
                    aview.Refresh();
                    (pDoc as IMxDocument).UpdateContents();
                }
            } 
            return layer;
        }


        // Clears the global graphics
        public static void DeleteGraphicsByName( IMxDocument pMxDoc, string sElementName, bool bRefresh) {
            // Walks the focus map's graphics container from its start and deletes every element
            // whose name equals sElementName exactly. The Place methods name their elements
            // "Graphic" unless given another name, so that name selects them.
            IGraphicsContainer pGraphicsCont = pMxDoc.FocusMap as IGraphicsContainer;
            pGraphicsCont.Reset();
            IElementProperties pElementProp = pGraphicsCont.Next() as IElementProperties;
            while(pElementProp != null) {
                if(pElementProp.Name == sElementName) {
                    IElement pElem = pElementProp as IElement;
                    pGraphicsCont.DeleteElement(pElem);
                }
            pElementProp = pGraphicsCont.Next() as IElementProperties;
            }
            // Only the graphics draw phase is redrawn, and only on request, so a caller removing
            // several names can refresh once at the end.
            if(bRefresh)
                pMxDoc.ActiveView.PartialRefresh (esriViewDrawPhase.esriViewGraphics, null, null);
        }

        /// <summary>
        /// Wraps pPoly in a polygon element and changes only the outline colour of its default fill
        /// symbol. The element is added under the name "Graphic" to the active view's graphics
        /// container.
        /// </summary>
        public static void PlaceGraphicPoly(IMxDocument pMxDoc, IPolygon pPoly, int red, int green, int blue) {
            IElement pPolygonElement = new PolygonElementClass();
            IFillShapeElement pPolygonEle = pPolygonElement as IFillShapeElement;
            pPolygonElement.Geometry = pPoly;
            // The symbol and its outline are copies: the coloured outline and symbol are set back.
            IFillSymbol pFillSymbol = pPolygonEle.Symbol;
            ILineSymbol pOutline = pFillSymbol.Outline;
            pOutline.Color = BuildRGB(red, green, blue);
            pFillSymbol.Outline = pOutline;
            pPolygonEle.Symbol = pFillSymbol;
            IElementProperties pElementProps = pPolygonEle as IElementProperties;
            pElementProps.Name = "Graphic";
            IGraphicsContainer pGraphicsCont = pMxDoc.ActiveView as IGraphicsContainer;
            pGraphicsCont.Reset();
            // The partial refresh redraws just the graphics phase, so the new shape appears
            // without redrawing the layers.
            pGraphicsCont.AddElement(pPolygonElement, 0);
            pMxDoc.ActiveView.PartialRefresh(esriViewDrawPhase.esriViewGraphics, null, null);
        }

        /// <summary>
        /// An empty line draws nothing. Otherwise its two end points become a two-vertex polyline
        /// and drawing passes to PlaceGraphicPolyLine, so both methods share one symbol style.
        /// </summary>
        public static void PlaceGraphicLine(IMxDocument pMxDoc, ILine pLine, int red, int green, int blue) {
            if(pLine.IsEmpty)
                return;
            IPointCollection pPointColl = new PolylineClass();
            // Type.Missing fills AddPoint's optional before/after arguments, so each point is
            // appended at the end of the collection.
            object o = Type.Missing;
            pPointColl.AddPoint(pLine.FromPoint, ref o, ref o);
            pPointColl.AddPoint(pLine.ToPoint, ref o, ref o);
            PlaceGraphicPolyLine(pMxDoc, pPointColl as IPolyline, red, green, blue);
        }

        /// <summary>
        /// Draws a solid line of width 1 in the given RGB colour; an empty polyline returns before
        /// any element is created.
        /// </summary>
        public static void PlaceGraphicPolyLine(IMxDocument pMxDoc, IPolyline pLine, int red, int green, int blue) {
            if(pLine.IsEmpty)
                return;
            ILineElement pLineElement = new LineElementClass();
            IElement pEle;
            pEle = pLineElement as IElement;
            pEle.Geometry = pLine;
            ISimpleLineSymbol pSimpleLineSymbol = new SimpleLineSymbolClass();
            pSimpleLineSymbol.Width = 1;
            pSimpleLineSymbol.Color = BuildRGB(red, green, blue);
            pSimpleLineSymbol.Style = esriSimpleLineStyle.esriSLSSolid;
            IElementProperties pElementProps = pLineElement as IElementProperties;
            pElementProps.Name = "Graphic";
            pLineElement.Symbol = pSimpleLineSymbol;
            IGraphicsContainer pGraphicsCont = pMxDoc.ActiveView as IGraphicsContainer;
            pGraphicsCont.Reset();
            pGraphicsCont.AddElement(pEle, 0);
            pMxDoc.ActiveView.PartialRefresh(esriViewDrawPhase.esriViewGraphics, null, null);
        }

        public static void PlaceGraphicPoint(IMxDocument pMxDoc, IPoint pPt, int red, int green, int blue) {
            // Both short overloads pass a fully opaque colour (Byte.MaxValue, 255); this one also
            // uses the element name "Graphic".
            PlaceGraphicPoint(pMxDoc, pPt, red, green, blue, Byte.MaxValue, "Graphic");
        }

        public static void PlaceGraphicPoint(IMxDocument pMxDoc, IPoint pPt, int red, int green, int blue, string name) {
            PlaceGraphicPoint(pMxDoc, pPt, red, green, blue, Byte.MaxValue, name);
        }

        public static void PlaceGraphicPoint(IMxDocument pMxDoc, IPoint pPt, int red, int green, int blue, byte trans, string name) {
            IElement pMarkerElement = new MarkerElementClass();
            IMarkerElement pCMarkerEle = pMarkerElement as IMarkerElement;
            pMarkerElement.Geometry = pPt;
            ISimpleMarkerSymbol pSimpleMarkerSymbol = new SimpleMarkerSymbolClass();
            // Draws a 10-point circle marker. trans becomes the colour's Transparency byte, and
            // the other overloads pass 255 for it.
            pSimpleMarkerSymbol.Color = BuildRGB(red, green, blue, trans);            
            pSimpleMarkerSymbol.Style = esriSimpleMarkerStyle.esriSMSCircle;
            pSimpleMarkerSymbol.Size = 10;
            pCMarkerEle.Symbol = pSimpleMarkerSymbol;
            IElementProperties pElementProps = pMarkerElement as IElementProperties;
            // Giving markers their own name lets a caller remove one group of them later with
            // DeleteGraphicsByName while other graphics stay.
            pElementProps.Name = name;
            IGraphicsContainer pGraphicsCont = pMxDoc.ActiveView as IGraphicsContainer;
            pGraphicsCont.Reset();
            pGraphicsCont.AddElement(pMarkerElement, 0);
            pMxDoc.ActiveView.PartialRefresh(esriViewDrawPhase.esriViewGraphics, null, null);
        }

        public static void PlaceGraphicText(IMxDocument pMxDoc, IPoint pPt, string txt, int red, int green, int blue) {
            
            // text
            IElement pTextElement = new TextElementClass();
            ITextElement pTxtEle = pTextElement as ITextElement;
            pTxtEle.Text = txt;
            pTextElement.Geometry = pPt;
            // Uses a default text symbol with only its colour changed; pPt sets where the text is
            // placed.
            ITextSymbol pTextSymbol = new TextSymbolClass();
            pTextSymbol.Color = BuildRGB(red, green, blue);
            pTxtEle.Symbol = pTextSymbol;
            IElementProperties pElementProps = pTextElement as IElementProperties;
            pElementProps.Name = "Graphic";
            IGraphicsContainer pGraphicsCont = pMxDoc.ActiveView as IGraphicsContainer;
            pGraphicsCont.Reset();
            pGraphicsCont.AddElement(pTextElement, 0);
            pMxDoc.ActiveView.PartialRefresh(esriViewDrawPhase.esriViewGraphics, null, null);
        }

        public static void PlaceBalloonText(IMxDocument pMxDoc, IPoint pPt, string txt, Color color) {
            // Uses "Graphic" as the element name, like the other placement helpers.
            PlaceBalloonText(pMxDoc, pPt, txt, color, "Graphic");
        }

        /// <summary>
        /// Builds a text element whose background is a rounded-rectangle balloon callout, filled
        /// with a diagonal cross-hatch in the given colour.
        /// </summary>
        public static void PlaceBalloonText(IMxDocument pMxDoc, IPoint pPt, string txt, Color color, string name) {
            ITextElement pMyTxt = new TextElementClass();
            IElement pEle;
            pEle = pMyTxt as IElement;
            IElementProperties pElementProps = pEle as IElementProperties;
            pElementProps.Name = name;
            IFormattedTextSymbol pTxtSymbol = new TextSymbolClass();
            ISimpleFillSymbol pSimpleFillSymbol = new SimpleFillSymbolClass();
            pSimpleFillSymbol.Style = esriSimpleFillStyle.esriSFSDiagonalCross;
            // Only the red, green and blue bytes of the System.Drawing.Color are used; its alpha
            // is dropped and BuildRGB makes the fill opaque.
            IRgbColor pColor = BuildRGB(color.R, color.G, color.B);
            pSimpleFillSymbol.Color = pColor;
            IBalloonCallout pBalloonCallout = new BalloonCalloutClass();
            pBalloonCallout.Style = esriBalloonCalloutStyle.esriBCSRoundedRectangle;
            pBalloonCallout.Symbol = pSimpleFillSymbol;
            pTxtSymbol.Background = pBalloonCallout as ITextBackground;
            // The callout gets a new anchor point whose coordinates are set to pPt shifted 400 map
            // units in X and Y. For example, pPt (1000,2000) gives (1400,2400); because the shift
            // is in map units, its length on screen changes with the scale.
            pBalloonCallout.AnchorPoint = new PointClass();
            pBalloonCallout.AnchorPoint.X = pPt.X + 400;
            pBalloonCallout.AnchorPoint.Y = pPt.Y + 400;
            pMyTxt.Symbol = pTxtSymbol;
            // Unlike the other placement helpers, this one adds to the focus map's graphics
            // container and refreshes through the map's own active view.
            IGraphicsContainer pGraphics = pMxDoc.FocusMap as IGraphicsContainer;
            IActiveView pAV = pMxDoc.FocusMap as IActiveView;
            pEle.Geometry = pPt;
            pMyTxt.Text = txt;
            pGraphics.AddElement(pEle, 0);
            pAV.PartialRefresh(esriViewDrawPhase.esriViewGraphics, null, null);
        }

        public static IRgbColor BuildRGB(int lRed, int lGreen, int lBlue) {
            // Opaque shortcut: passes Byte.MaxValue (255) as the transparency.
            return BuildRGB(lRed, lGreen, lBlue, Byte.MaxValue);
        }

        public static IRgbColor BuildRGB(int lRed, int lGreen, int lBlue, byte transparency) {
            // Channel values go into the colour with no range check, so callers must keep them
            // within 0 to 255. Windows dithering is switched off for the colour.
            IRgbColor pRGB = new RgbColorClass();
            pRGB.Red = lRed;
            pRGB.Green = lGreen;
            pRGB.Blue = lBlue;
            pRGB.Transparency = transparency;
            pRGB.UseWindowsDithering = false;
            return pRGB;
        }

        public static void LoadAttribs( IMap pMap, string layerName, ComboBox cmb) {
            // The combo box always begins with the sentinel "<ignore>", and the same string as
            // layerName means no layer.
            cmb.Items.Clear();
            cmb.Items.Add("<ignore>");
            // An empty or "<ignore>" layer name returns here with only the sentinel in the list
            // and nothing selected.
            if(layerName == "" || layerName == "<ignore>")
                return;
            
            ILayer pLayer = GetLayer(pMap, layerName);
            if(pLayer == null) {
                MessageBox.Show("Failed to get layer " + cmb.Text);
            }
            else {
                // The layer is read through ITable and its field names are added in field-index
                // order after the sentinel.
                ITable pTable = pLayer as ITable;
                for ( int i = 0; i < pTable.Fields.FieldCount; i++ )
                    cmb.Items.Add(pTable.Fields.get_Field(i).Name);
            }
            // The count is at least one because of the sentinel, so whenever a layer name was
            // looked up the first entry, "<ignore>", ends up selected.
            if(cmb.Items.Count > 0)
                cmb.SelectedIndex = 0;
        }

        public static ILayer GetLayer( IMap pMap, string layerName ) {
            // Linear search over top-level layers only: the first exact, case-sensitive name match
            // wins, and null means none matched.
            for ( int i = 0; i < pMap.LayerCount; i++ )
            {
                ILayer l = pMap.get_Layer(i);
                if(l.Name == layerName) {
                    return l;
                }
            }
            return null;
        }

        public static ILayer GetLayerRE( IMap pMap, string layerNameRE ) {
            // layerNameRE is a .NET regular expression matched anywhere in the layer name unless
            // anchored. So "dem" matches both "dem" and "old_dem_2", while "^dem$" matches only
            // the first. An invalid pattern throws ArgumentException from the Regex constructor
            // before any layer is examined.
            Regex r = new Regex(layerNameRE);
            for ( int i = 0; i < pMap.LayerCount; i++ ) {
                ILayer l = pMap.get_Layer(i);
                if(r.IsMatch(l.Name))
                    return l;
            }
            return null;
        }

        public static void CheckSpatialAnalystLicense() {
            // Registers the extension by this ProgID with a new extension manager and sets its
            // state to enabled. Nothing is returned and the resulting state is not checked.
            UIDClass pUID= new UIDClass();
            pUID.Value = "esriCore.SAExtension.1";
            object pSAObject = null;
            IExtensionManager pExtMgr = new ExtensionManagerClass();
            IExtensionManagerAdmin pExtMgrAdmin = (ExtensionManagerClass) pExtMgr;
            
            // AddExtension runs before FindExtension so the manager holds an instance to return
            // for this UID.
            pExtMgrAdmin.AddExtension(pUID, ref pSAObject);
            IExtensionConfig pExtConfig;
            IExtension pExt;
            // enable available license 
            pExt = pExtMgr.FindExtension(pUID);
            pExtConfig = (IExtensionConfig) pExt;
            // Set the extension state.
            pExtConfig.State = esriExtensionState.esriESEnabled;
        }
        // reads the raster value at the given map location
        public static double GetGridVal(IRaster pRaster, IPoint pLoc) {
            // -1 is only an initial value; on every path that completes, it is overwritten by the
            // cell value read below.
            double gridVal = -1;
            IRasterBandCollection pBands = (IRasterBandCollection) pRaster;
            // Only the first band is read, and its extent and size give the cell dimensions.
            IRasterBand pBand = pBands.Item(0);
            IRawPixels pRawPixels = (IRawPixels) pBand;
            IRasterProps pRasProps = (IRasterProps) pRawPixels;
            IEnvelope pEnv = pRasProps.Extent;
            double loX = pEnv.XMin;
            double loY = pEnv.YMin;
            double hiX = pEnv.XMax;
            double hiY = pEnv.YMax;
            int width  = pRasProps.Width;
            int height = pRasProps.Height;
            // dx and dy are the cell width and height in map units; for example, an extent from X
            // 0 to 1000 over 100 columns gives dx 10.
            double dx = (hiX - loX) / width;
            double dy = (hiY - loY) / height;
            IPnt pCellSize = new DblPnt();
            pCellSize.SetCoords(1, 1);

            IPixelBlock pPBlock;
            IPnt pBlockOrigin = new DblPnt();
            double ptX, ptY;
            pLoc.QueryCoords( out ptX, out ptY );
            // The block origin is the point's offset in cells, with columns counted from the west
            // edge and rows down from the north edge. For example, XMin 0, dx 10 and X 255 give
            // column 25.5, and that fractional value is passed to Read as it is.
            pBlockOrigin.X = (ptX - loX) / dx;
            pBlockOrigin.Y = (hiY - ptY) / dy;
            // The block is 1 by 1 cell, so Read copies a single cell and GetVal(0,0,0) takes plane
            // 0 at that cell.
            pPBlock = pRaster.CreatePixelBlock(pCellSize);
            pRaster.Read(pBlockOrigin, pPBlock);
            object o = pPBlock.GetVal(0, 0, 0);
            // The value passes through a float before being returned as double, so double-typed
            // rasters keep only single precision here.
            gridVal = Convert.ToSingle(o);
            return gridVal;
        }

        public static IPnt GetPixelPnt(IPoint pPoint, IRasterProps pRasterProps)
        {
            // Converts a map point to column and row using the mean cell size, measured from the
            // west and north edges with a half-cell shift and then rounded. For example, XMin 0,
            // cell 10 and X 27 give |27 - 0 - 5| / 10 = 2.2, column 2; YMax 100 and Y 73 give |73
            // - 100 + 5| / 10 = 2.2, row 2.
            IPnt pCellSize = pRasterProps.MeanCellSize();
            double cellX = pCellSize.X;
            double cellY = pCellSize.Y;
            double hiY = pRasterProps.Extent.YMax;
            double loX = pRasterProps.Extent.XMin;
            IPnt pPixelPnt = new DblPnt();
            // Math.Round rounds exact halves to even, so 2.5 gives 2. Points beyond the west or
            // north edge come out as positive indices through Math.Abs, and nothing limits the
            // result to the raster size.
            pPixelPnt.SetCoords(
                Math.Round(Math.Abs(pPoint.X - loX - 0.5 * cellX)/cellX),
                Math.Round(Math.Abs(pPoint.Y - hiY + 0.5 * cellY)/cellY));
            return pPixelPnt;
        }

        public static IRasterLayer AddRasterFromFile(IDocument pDoc, string dir, string fname) {
            // Defaults addToView to true.
            return AddRasterFromFile(pDoc, dir, fname, true);
        }
        public static IRasterLayer AddRasterFromFile(IDocument pDoc, string dir, string fname, bool addToView) {
            IMap map = (pDoc as IMxDocument).FocusMap;
            // A map layer whose name equals fname, including any extension, is returned as it is,
            // without checking that it comes from dir.
            IRasterLayer pRasterLayer = GetLayer(map, fname) as IRasterLayer;
            if (pRasterLayer == null) {
                // The path joins dir and fname with one backslash; for example, dir "rasters" and
                // fname "dem" give "rasters\dem".
                string fullname = dir + "\\" + fname;
                pRasterLayer = new RasterLayerClass();
                // A COM error while opening is reported as a raster that cannot be found, and null
                // is returned, so no half-built layer reaches the map.
                try {
                    pRasterLayer.CreateFromFilePath(fullname);
                }
                catch( System.Runtime.InteropServices.COMException ) {
                    MessageBox.Show("Can't find raster " + fullname);
                    return null;
                }
                // With addToView false the layer is built but not added to the map. A later call
                // with the same name therefore builds it again, since only map layers are found
                // above.
                if (addToView) {
                    IActiveView aview = (pDoc as IMxDocument).ActiveView;
                    map.AddLayer(pRasterLayer);
                    aview.Refresh();
                    (pDoc as IMxDocument).UpdateContents();
                }
            }
            return pRasterLayer;
        }

        public static bool MoveRaster(string oldname, string outputDir, string newname) {
            // Moves a raster within one folder by copying oldname to newname and then deleting
            // oldname; both are datasets in outputDir's raster workspace.
            IWorkspaceFactory workspaceFactory = new RasterWorkspaceFactoryClass();
            IRasterWorkspace pWorkspace = workspaceFactory.OpenFromFile(outputDir, 0) as IRasterWorkspace;
            
            // delete newname if it exists
            try {
                // Any dataset already called newname is deleted first, so the copy below writes to
                // a free name.
                IRasterDataset pExistingRasDataset = pWorkspace.OpenRasterDataset(newname);
                if ( pExistingRasDataset == null ) {
                    MessageBox.Show("OpenRasterDataset failed");
                } else {
                    (pExistingRasDataset as IDataset).Delete();
                }
            }
            // OpenRasterDataset throws when newname does not exist: there is nothing to delete.
            catch(System.Runtime.InteropServices.COMException) { }

            // Opening oldname has no try block, so a source raster that is not there reaches the
            // caller as a COMException.
            IRasterDataset pOriginalDataset = pWorkspace.OpenRasterDataset(oldname);

            if(pWorkspace == null) {
                MessageBox.Show("OpenRasterDataset failed");
            }
            else {
                // Copy returns the new dataset. A null result is reported and returns false with
                // the original kept; after a successful copy the original is deleted, which
                // completes the move.
                IDataset pNewName = pOriginalDataset.Copy(newname, pWorkspace as IWorkspace);
                if(pNewName == null) {
                    MessageBox.Show("MoveRaster: Copy failed for " + oldname + " to " + newname);
                    return false;
                }
                (pOriginalDataset as IDataset).Delete();
            }
            return true;
        }
        // Copies old raster to new raster
        public static bool CopyRaster(string oldname, string outputDir, string newname) {
            // Same flow as MoveRaster without the final delete: remove an existing newname, then
            // copy oldname to it in the same workspace.
            IWorkspaceFactory workspaceFactory = new RasterWorkspaceFactoryClass();
            IRasterWorkspace pWorkspace = workspaceFactory.OpenFromFile(outputDir, 0) as IRasterWorkspace;
            IRasterDataset pExistingRasDataset;

            try {
                // A failed open of newname is taken to mean it does not exist, so the delete below
                // is skipped.
                pExistingRasDataset = pWorkspace.OpenRasterDataset(newname);
            }
            catch(System.Runtime.InteropServices.COMException) {
                pExistingRasDataset = null;
            }
            // delete newname if it exists
            if(pExistingRasDataset != null) {
                (pExistingRasDataset as IDataset).Delete();
            }

            IRasterDataset pOriginalDataset = pWorkspace.OpenRasterDataset(oldname);

            if(pWorkspace == null) {
                MessageBox.Show("OpenRasterDataset failed");
            }
            else {
                // false is returned only when Copy yields null; a COM error from Copy propagates
                // to the caller.
                IDataset pNewName = pOriginalDataset.Copy(newname, pWorkspace as IWorkspace);
                if(pNewName == null) {
                    MessageBox.Show("MoveRaster: Copy failed for " + oldname + " to " + newname);
                    return false;
                }
            }
            return true;
        }
        
        // saves raster as GRID format
        public static IRasterLayer MakeRasterPermanent(IRaster pRS, string outputDir, string newname) {
            // Default output format "GRID" with no spatial reference.
            return MakeRasterPermanent(pRS, outputDir, newname, "GRID");
        }
        public static IRasterLayer MakeRasterPermanent(IRaster pRS, string outputDir, string newname, string grid_format) {
            return MakeRasterPermanent(pRS, outputDir, newname, grid_format, null);
        }
        public static IRasterLayer MakeRasterPermanent(IRaster pRS, string outputDir, string newname, string grid_format, ISpatialReference pSpatialRef) {

            IWorkspaceFactory workspaceFactory = new RasterWorkspaceFactoryClass();
            // Saves the raster's backing dataset under newname in outputDir and returns a new
            // layer over the saved copy. The spatial reference is rewritten only when one is
            // given.
            IRasterWorkspace pWorkspace = workspaceFactory.OpenFromFile(outputDir, 0) as IRasterWorkspace;

            // The dataset is reached through band 0, so the dataset holding that band is the one
            // made permanent.
            IRasterBandCollection pBands = (IRasterBandCollection) pRS;
            IRasterBand pBand = pBands.Item(0);
            IRasterDataset pBandRasDataset = pBand.RasterDataset;
            
            IDataset pDataset2 = (IDataset) pBandRasDataset;
            IRasterDataset pExistingRasDataset = null;
            try {
                pExistingRasDataset = pWorkspace.OpenRasterDataset(newname);
            }
            catch(System.Runtime.InteropServices.COMException) { }
            // delete newname if it exists
            if(pExistingRasDataset != null) {

                // An existing newname is deleted when the dataset allows it. Otherwise the user is
                // told to delete it by hand, and a layer over the unsaved input raster is returned
                // in place of a saved one.
                if((pExistingRasDataset as IDataset).CanDelete()) {
                    GC.Collect();
                    (pExistingRasDataset as IDataset).Delete();
                }
                else {
                    MessageBox.Show("Failed to delete " + newname + ". Must be deleted manually.");
                    IRasterLayer tmpLayer = new RasterLayerClass();
                    tmpLayer.CreateFromRaster(pRS);
                    return tmpLayer;
                }
            }

            IDataset pNewRasdataset = null;
            try {
                // The explicit cast requires the dataset to implement ITemporaryDataset. A dataset
                // that does not raises InvalidCastException, which the COMException handler below
                // does not catch.
                ITemporaryDataset pTempRasDataset2 = (ITemporaryDataset) pDataset2;
                // MakePermanentAs writes the data in grid_format under newname in the workspace;
                // both a null result and a COM error end in a message and a null return.
                pNewRasdataset = pTempRasDataset2.MakePermanentAs(newname, pWorkspace as IWorkspace, grid_format);
                if ( pNewRasdataset == null ) {
                    MessageBox.Show(string.Format("Unable to save {0} as {1}", newname, grid_format));
                    return null;
                }
            }
            catch(System.Runtime.InteropServices.COMException ce) { 
                MessageBox.Show("Failed to save " + newname + ": " + ce.Message); 
                return null;
            }
            IRasterDataset pNewRasdatasetNew = pNewRasdataset as IRasterDataset;
            // AlterSpatialReference changes only the coordinate system stored with the saved
            // dataset; the cell values are not projected.
            if(pSpatialRef != null) {
                IRasterDataset rd = pNewRasdatasetNew;
                IGeoDatasetSchemaEdit ridEdit = rd as IGeoDatasetSchemaEdit;
                ridEdit.AlterSpatialReference(pSpatialRef);
            }
            // The returned layer is built over the saved dataset and is not added to any map.
            IRasterLayer tmpRasLayer = new RasterLayerClass();
            tmpRasLayer.CreateFromDataset(pNewRasdatasetNew);

            return tmpRasLayer;
        }

        public static void SaveRasterAs(IRasterLayer pRasterLayer, string outputDir, string newname, string format) {
            // Writes the layer's raster, all bands, to outputDir under newname in the given format
            // through the band collection's SaveAs. The SaveAs result is discarded, and errors
            // propagate.
            IRasterBandCollection pBands = (IRasterBandCollection) pRasterLayer.Raster;
            IWorkspaceFactory workspaceFactory = new RasterWorkspaceFactoryClass();
            IRasterWorkspace pWorkspace = workspaceFactory.OpenFromFile(outputDir, 0) as IRasterWorkspace;
            pBands.SaveAs(newname, pWorkspace as IWorkspace, format);
        }

        public static bool AddRaster(IDocument pDoc, IRaster pRaster, string name) {
            // Wraps pRaster in a new layer, adds it to the focus map and refreshes the view and
            // table of contents. It returns true whenever it gets that far; failures surface as
            // exceptions instead.
            IRasterLayer pRLayer = new RasterLayerClass();
            pRLayer.CreateFromRaster(pRaster);
            // An empty name falls back to the name of the dataset behind band 0; for example, a
            // raster from a dataset named dem is added as dem.
            if(name.Length == 0) {
                IRasterBandCollection pBands = (IRasterBandCollection) pRaster;
                IRasterBand pBand = pBands.Item(0);
                IRasterDataset pBandRasDataset = pBand.RasterDataset;
                name = (pBandRasDataset as IDataset).Name;
            }
            pRLayer.Name = name;
            IMap pMap = (pDoc as IMxDocument).FocusMap;
            IActiveView pActiveView = (pDoc as IMxDocument).ActiveView;
            pMap.AddLayer(pRLayer);
            pActiveView.Refresh();
            (pDoc as IMxDocument).UpdateContents();			
            return true;
        }

        // old constant raster code
        public static IRaster CreateConstantRaster_old(string rast_dir, string rasttype, ISpatialReference pSpatRef, float cons) {
            // Builds a single-band float raster on disk in rast_dir, every cell set to cons, sized
            // from the analysis extent and cell size, and returns it as an IRaster.
            IWorkspaceFactory workspaceFactory = new RasterWorkspaceFactoryClass();
            IRasterWorkspace2 pOutWS = workspaceFactory.OpenFromFile(rast_dir, 0) as IRasterWorkspace2;

            // Extent and cell size are read from a new analysis environment object; settingtype is
            // overwritten by the second call, so it reports how the cell size was set.
            IRasterAnalysisEnvironment pEnv = new RasterSettingsClass();
            esriRasterEnvSettingEnum settingtype;
            IEnvelope extent;
            pEnv.GetExtent( out settingtype, out extent );
            double cell_size;
            pEnv.GetCellSize( out settingtype, out cell_size );
            // Only an explicitly set cell size is accepted; in any other case the user is told so
            // and null is returned.
            if ( settingtype != esriRasterEnvSettingEnum.esriRasterEnvValue ) {
                MessageBox.Show( "The cell size must be explicitly set in the Spatial Analyst options.", "Cell Size Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                return null;
            }
            // Rows and columns are the extent divided by the cell size and rounded; for example, a
            // 1000 by 500 extent with cell 10 gives 100 columns and 50 rows.
            double num_rows = Math.Round(extent.Height/cell_size,0);
            double num_cols = Math.Round(extent.Width/cell_size,0);
            IPoint pTopLeftCorner = new PointClass();
            // The origin passed to CreateRasterDataset is the extent's lower-left corner (XMin,
            // YMin), tagged with pSpatRef.
            pTopLeftCorner.PutCoords( extent.XMin, extent.YMin );
            pTopLeftCorner.SpatialReference = pSpatRef;
            // Random names "g" plus 0 to 9999, such as g4172, are drawn again and again until no
            // file of that name exists in rast_dir.
            Random r = new Random();
            string name = "g" + r.Next(10000).ToString();
            while ( System.IO.File.Exists( rast_dir + "\\" + name ) )
                name = "g" + r.Next(10000).ToString();
            IRasterDataset pRasDataset;
            // Any raster dataset of that name that the file test missed is deleted; errors here,
            // including a name that opens nothing, are ignored.
            try {
                pRasDataset = pOutWS.OpenRasterDataset(name);
                if(pRasDataset != null) {
                    (pRasDataset as IDataset).Delete();
                }
            }
            catch(Exception)
            { }
            // One band of PT_FLOAT pixels, with the final argument true asking for a permanent
            // dataset.
            pRasDataset = pOutWS.CreateRasterDataset( name, rasttype, pTopLeftCorner, 
                (int)num_cols, (int)num_rows, cell_size,	cell_size, 1, rstPixelType.PT_FLOAT, pSpatRef, true );

						
            IRawPixels pRawPixels = null;
            IPixelBlock3 pPB = null;
            IPnt tl = null;
            IPnt br = null;
            IRasterBandCollection pBands = (IRasterBandCollection) pRasDataset;
            pRawPixels = (IRawPixels) pBands.Item(0);
            IRasterProps pProps = (IRasterProps) pRawPixels;
            // tl (0,0) and br (width,height) describe the whole raster, so one pixel block covers
            // every cell.
            tl = new PntClass();
            tl.SetCoords(0,0);
            br = new PntClass();
            br.SetCoords(pProps.Width, pProps.Height);
            pPB = pRawPixels.CreatePixelBlock(br) as IPixelBlock3;
            pRawPixels.Read(tl, pPB);
            // The pixel array is indexed [column, row]; every element is set to cons before the
            // block is written back.
            Array pixels = (Array) pPB.get_PixelData(0);
            int j, npix;

            for(npix = 0; npix < pProps.Width; npix++)
                for(j = 0; j < pProps.Height; j ++){
                    pixels.SetValue(cons,npix,j);
                }
            pPB.set_PixelData(0, pixels);
            // The raw-pixel cache is acquired before Write and returned after it, bracketing the
            // write.
            object o = pRawPixels.AcquireCache();
            pRawPixels.Write(tl, pPB);
            pRawPixels.ReturnCache(o);

            // The layer only turns the dataset into the returned IRaster and is not added to a
            // map.
            IRasterLayer pRLNewGrid = new RasterLayerClass();
            pRLNewGrid.CreateFromDataset( pRasDataset );
            return ( pRLNewGrid.Raster);
        }

        public static IRaster CreateConstantRaster(float cons)  {
            // Builds a constant raster through the Spatial Analyst raster maker; the false
            // argument asks for a non-integer raster.
            IRasterMakerOp rasterMaker = new RasterMakerOpClass();
            IGeoDataset ras = rasterMaker.MakeConstant(cons, false);
            IRaster raster = ras as IRaster;
            return raster;
        }

        public static IPoint GetMapPoint( IMap pMap, int Xdisp, int Ydisp ) {
            // Converts screen pixel coordinates to map coordinates through the map's current
            // display transformation, so the result depends on the current zoom and pan.
            IActiveView pAV = pMap as IActiveView;
            IDisplayTransformation pDisFormat = pAV.ScreenDisplay.DisplayTransformation;
            IPoint p = pDisFormat.ToMapPoint(Xdisp, Ydisp);
            return p;
        }

        public static string GetDocPath( IApplication pApp ) {
            // Returns the last entry of the application's template list as the path.
            ITemplates pTemplates = pApp.Templates;
            long count = pTemplates.Count;
            string t1 = pTemplates[(int)count - 1];
            return t1;
        }

        public static bool CheckDirectoryExists(string dir) {
            return Directory.Exists(dir);
        }

        // Conversion units between acres and another unit (linear unit^2)
        public static float GetAcresConversion(esriUnits units) {
            // Each factor turns an area in square units of the given unit into acres. For example,
            // 10000 square metres times 0.0002471 gives 2.471 acres, and 1 square mile gives 640.
            switch(units) {
                // Unknown units and decimal degrees use the metre factor, so those areas are
                // treated as square metres.
                case esriUnits.esriUnknownUnits:
                    return 0.0002471F;
                case esriUnits.esriInches:
                    return 1.59e-07F;
                case esriUnits.esriPoints:
                    return 3.0671e-11F;
                case esriUnits.esriFeet:
                    return 2.2956e-05F;
                case esriUnits.esriYards:
                    return 0.0002066F;
                case esriUnits.esriMiles:
                    return 640F;
                case esriUnits.esriNauticalMiles:
                    return 847.548F;
                case esriUnits.esriMillimeters:
                    return 2.471E-10F;
                case esriUnits.esriCentimeters:
                    return 2.471E-08F;
                case esriUnits.esriMeters:
                    return 0.0002471F;
                case esriUnits.esriKilometers:
                    return 247.1054F;
                case esriUnits.esriDecimalDegrees:
                    return 0.0002471F;
                case esriUnits.esriDecimeters:
                    return 2.471E-06F;
                // Any unit not listed returns 1, which leaves the area unchanged.
                default:
                    return 1;
            }
        }

        // Returns the features of pQueryLayer sorted by their distance to pTestFeat.
        // Polygon features are measured from their centroid.
        public static SortedList<double,IFeature> GetClosestPoints(IFeatureLayer pQueryLayer, IFeature pTestFeat) {
            // Distances are the keys of a SortedList, so the result comes out nearest first and
            // each key must be unique.
            SortedList<double, IFeature> sortList = new SortedList<double, IFeature>();
            // A null filter visits every feature. The cursor does not recycle, so each IFeature
            // stored in the list stays a separate object.
            IFeatureCursor pFC = pQueryLayer.Search(null, false);
            IFeature pFeat = pFC.NextFeature();

            while ( pFeat != null )
            {
                // Point features are measured from themselves; any other shape is cast to IArea
                // and its centroid is measured in its place.
                IPoint pPt = pFeat.Shape as IPoint;
                if(pPt == null) {
                    IArea pArea = pFeat.Shape as IArea;
                    pPt = pArea.Centroid;
                }
                IProximityOperator pProx = pPt as IProximityOperator;
                double distFromPt = pProx.ReturnDistance(pTestFeat.Shape);
                // Equal distances are raised by 0.0001 until the key is free; for example, three
                // features at distance 5 get keys 5, 5.0001 and 5.0002, in cursor order.
                while ( sortList.IndexOfKey(distFromPt) >= 0 )
                    distFromPt += 0.0001;

                sortList.Add(distFromPt, pFeat);
                pFeat = pFC.NextFeature();
            }
            return sortList;
        }

        public static IGeometry CreatePolygonFromEnvelope(IEnvelope pEnvelope) {
            // Vertices go lower-left, upper-left, upper-right, lower-right, which traces the ring
            // clockwise; Close adds the segment back to the first vertex.
            IPointCollection pPointColl = new PolygonClass();
            object o = Type.Missing;
            pPointColl.AddPoint(pEnvelope.LowerLeft, ref o, ref o);
            pPointColl.AddPoint(pEnvelope.UpperLeft, ref o, ref o);
            pPointColl.AddPoint(pEnvelope.UpperRight, ref o, ref o);
            pPointColl.AddPoint(pEnvelope.LowerRight, ref o, ref o);
            IPolygon pPolygon = pPointColl as IPolygon;
            pPolygon.Close();
            return pPolygon;
        }

        public static void DeleteRasterTempDir() {
            // Deletes every dataset in the output workspace of a new analysis environment that
            // reports it can be deleted; the others are left in place.
            IRasterAnalysisEnvironment pRasterEnv = new RasterSettingsClass();
            IEnumDataset pTrash = pRasterEnv.OutWorkspace.get_Datasets(esriDatasetType.esriDTAny);
            IDataset pDataset = pTrash.Next();
            while(pDataset != null) {
                if(pDataset.CanDelete())
                    pDataset.Delete();
                pDataset = pTrash.Next();
            }
        }

        // extend line from the end point (p2) by dist, see if it intersects layer
        // return null if no intersection or closest vertex from p1
        public static IPoint HasIntersection(IMxDocument pDoc, IPoint p1, IPoint p2, IFeatureLayer pFLayer) {
            // Default form: the line p1-p2 is not extended, and the intersection point nearest p1
            // is returned.
            return HasIntersection(pDoc, p1, p2, pFLayer, 0, false);
        }
        public static IPoint HasIntersection(IMxDocument pDoc, IPoint p1, IPoint p2, IFeatureLayer pFLayer, double dist, bool return_first) {
            // The test line runs from p1 past p2 by dist, built by ExtendPointByDist; with dist 0
            // it is just p1 to p2.
            IPolyline pLine = ExtendPointByDist(p1, p2, dist);
            
            IGeometry pGeom = pLine;
            // The search geometry takes the layer's spatial reference so the filter compares both
            // in one coordinate system.
            pGeom.SpatialReference = ((IGeoDataset) pFLayer).SpatialReference;
            
            ISpatialFilter pSpFilter = null;
            pSpFilter = new SpatialFilterClass();
            pSpFilter.Geometry = pGeom;
            pSpFilter.GeometryField = pFLayer.FeatureClass.ShapeFieldName;

            // Polygon layers match when the line crosses them, and other layers match when the
            // line meets them at all.
            if (pFLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolygon)
                pSpFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelCrosses;
            else
                pSpFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
            IFeatureCursor pFCur = pFLayer.FeatureClass.Search(pSpFilter, false);

            IFeature pFeat = pFCur.NextFeature();
            double closestPntDist = double.PositiveInfinity;
            IPoint pClosestPoint = null;
            // Only the first feature returned by the cursor is examined, even if the line meets
            // several.
            if (pFeat != null) {
                IPolycurve pCurv = pFeat.ShapeCopy as IPolycurve;
                ITopologicalOperator pTop = pCurv as ITopologicalOperator;
                // if it's a polygon, the normal line won't intersect the boundary
                if ( pFLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolygon ) {
                    // For polygons the intersection is taken with the boundary, which gives the
                    // points where the line enters or leaves.
                    pCurv = pTop.Boundary as IPolycurve;
                    pTop = pCurv as ITopologicalOperator;
                }

                IPointCollection pIntersectionPoints = null;
                try {
                    // A dimension-0 intersect yields the meeting points; a COM error from it is
                    // treated as no points and leads to a null result.
                    pIntersectionPoints = pTop.Intersect(pLine, esriGeometryDimension.esriGeometry0Dimension) as IPointCollection;
                }
                catch(System.Runtime.InteropServices.COMException) {
                    pIntersectionPoints = null;
                }
                if ( pIntersectionPoints != null ) {
                    // Keeps the point nearest p1. With return_first the loop stops at the first
                    // point, because any point beats the initial infinite distance, so point 0 is
                    // returned.
                    for ( int i = 0; i < pIntersectionPoints.PointCount; i++ ) {
                        IPoint pPt = pIntersectionPoints.get_Point(i);
                        IProximityOperator pProx = pPt as IProximityOperator;
                        double pdist = pProx.ReturnDistance(p1);
                        if(pdist < closestPntDist) {
                            pClosestPoint = pPt;
                            closestPntDist = pdist;
                            if(return_first) break;
                        }
                    }
                }
            }

            return pClosestPoint;

        }

        // extend the line p1-p2 beyond p2 by dist
        public static IPolyline ExtendPointByDist(IPoint p1, IPoint p2, double dist) {
            IPolyline pLine = null;
            // Builds p1-p2, takes its unit direction and places a new end dist beyond p2. For
            // example, p1 (0,0), p2 (3,4) and dist 5 give unit (0.6,0.8) and end (6,8).
            IPointCollection pPointCollection = new PolylineClass();
            object o = Type.Missing;
            pPointCollection.AddPoint(p1, ref o, ref o);
            pPointCollection.AddPoint(p2, ref o, ref o);
            IPolyline pinLine = pPointCollection as IPolyline;
            double mx = 0, my = 0;
            if ( pinLine != null ) {
                mx = pinLine.ToPoint.X - pinLine.FromPoint.X;
                my = pinLine.ToPoint.Y - pinLine.FromPoint.Y;
                double vectlen = Math.Sqrt( mx*mx + my*my );
                mx /= vectlen;
                my /= vectlen;

                IPoint pPt = new PointClass();
                pPt.PutCoords(p2.X + mx*dist, p2.Y + my*dist);

                // The returned polyline starts at p1, so it covers the original segment plus the
                // extension.
                pPointCollection = new PolylineClass();
                pPointCollection.AddPoint(p1, ref o, ref o);
                pPointCollection.AddPoint(pPt, ref o, ref o);
                pLine = pPointCollection as IPolyline;
            }
            return pLine;
        }

        // For searching for more than one layer simultaneously this code searches one layer at a time, 
        // Layers later in the list have lower precedence.
        // list featList, otherFeatList - placed in pLayer, pBoundaryLayer respectively
        public static bool NearestFeature(IMxDocument pMxDoc, IGeoFeatureLayer pLayer, IGeoFeatureLayer[] pBoundaryLayers, out int whichIntersected, 
            IPoint pTarget, ILine pDirLine,
            ref List<NearFeatData> featList, ref List<NearFeatData> otherFeatList)
        {
            // -1 remains if no search step finds anything.
            whichIntersected = -1;
            // Put all layers in one array 
            IGeoFeatureLayer[] pAllLayers = new IGeoFeatureLayer[pBoundaryLayers.GetLength(0) + 1];
            pAllLayers[0] = pLayer;
            for(int i = 0; i <= pBoundaryLayers.GetUpperBound(0); i++)
                pAllLayers[i+1] = pBoundaryLayers[i];
            NearFeatData pNearFeat = new NearFeatData();
            // Each step searches from pTarget along pDirLine and writes its result straight into
            // pNearFeat's fields. The loop continues while the nearest hit is in the main layer
            // and stops when nothing is found or a boundary layer is nearest.
            while(NearestFeature(pMxDoc, pAllLayers, pTarget, pDirLine, false, out pNearFeat.dist, out pNearFeat.pNearPoint, out whichIntersected, out pNearFeat.featOID, 
                                    ref featList, ref otherFeatList)) {
                // Adding the hit to featList makes later steps skip that feature, so the walk
                // cannot return to it.
                featList.Add(pNearFeat);
                // see if past the boundary
                pDirLine.PutCoords(pTarget, pNearFeat.pNearPoint);
                if(pDirLine.IsEmpty) {
                    MessageBox.Show("Failed to create direction line.");
                    break;
                }

                // The next target is a clone because the single-step search moves its target point
                // in place; without the clone, the point stored in featList would be shifted.
                pTarget = ((IClone) pNearFeat.pNearPoint).Clone() as IPoint;
                pNearFeat = new NearFeatData();
            }
            // After the loop pNearFeat holds the last step's result: either an empty point, or a
            // boundary-layer hit, which is also recorded so featList can end with the boundary
            // feature.
            if(!pNearFeat.pNearPoint.IsEmpty)
                featList.Add(pNearFeat);
            // The main layer counts as 0, so subtracting one turns a boundary hit into an index
            // into pBoundaryLayers; for example, 2 becomes 1, the second boundary layer.
            if ( whichIntersected > 0 )
                whichIntersected--;
            // The result is always true; callers read the outcome from featList and
            // whichIntersected.
            return true;
        }

        public static bool NearestFeature(IMxDocument pMxDoc, IGeoFeatureLayer[] pLayers, IPoint pTarget, ILine pDirLine, bool useLineIntersection,out double dist, out IPoint pNearPoint,out int whichLayer, out int pNearestFeatureOID, 
            ref List<NearFeatData> featList, ref List<NearFeatData> otherFeatList)
        {
            // dist starts at 10000 map units. It sets both the size of the search area and the
            // largest distance a hit may have, and it shrinks to the best distance found.
            dist = 10000;
            pNearestFeatureOID = -1;
            pNearPoint = new PointClass();
            whichLayer = -1;
            ISpatialFilter pSpatialFilter;
            IFeatureCursor pFeatCur;

            // find a line defined by 2 points 1 - pTarget and 2 = pTarget+10000
            // use to test if layer features are in the upstream-pointing direction and to search around pTarget
            ILine pNormLine = null;
            double dx = 0, dy = 0;
            IPoint pEndPt;
            // With a direction line its unit vector (dx,dy) orients the search; without one both
            // stay 0, and every corner of the search rectangle falls on the target.
            if ( pDirLine != null ) {
                dx = pDirLine.ToPoint.X - pDirLine.FromPoint.X;
                dy = pDirLine.ToPoint.Y - pDirLine.FromPoint.Y;
                double vectlen = Math.Sqrt( dx*dx + dy*dy );
                dx /= vectlen;
                dy /= vectlen;

                pEndPt = new PointClass();
                // pNormLine runs 10000 map units from the target along the direction.
                pEndPt.PutCoords(pTarget.X + dx*dist, pTarget.Y + dy*dist);

                pNormLine = new LineClass();
                pNormLine.PutCoords(pTarget, pEndPt);
                // The target point object is moved one map unit along the direction in place, so
                // the caller's point object is shifted too.
                pTarget.PutCoords(pTarget.X+dx, pTarget.Y+dy);
            }
            IPointCollection pPointColl;
            object o = Type.Missing;
            IPoint pPt;
            // With useLineIntersection only features meeting the normal line are searched;
            // otherwise a rectangle ahead of the target is used.
            if (useLineIntersection) {
                // Use line as the search geometry.
                pPointColl = new PolylineClass();
                pPointColl.AddPoint(pNormLine.FromPoint, ref o, ref o);
                pPointColl.AddPoint(pNormLine.ToPoint, ref o, ref o);
            } else {
                // The rectangle is dist wide across the direction and dist long ahead of the
                // target. For direction (1,0), dist 10000 and target (x,y), the corners are
                // (x,y+5000), (x,y-5000), (x+10000,y-5000) and (x+10000,y+5000).
                pPointColl = new PolygonClass();
                pPt = new PointClass();
                pPt.PutCoords(pTarget.X - dy*dist/2, pTarget.Y + dx*dist/2);
                pPointColl.AddPoint(pPt, ref o, ref o);
                pPt.PutCoords(pTarget.X + dy*dist/2, pTarget.Y - dx*dist/2);
                pPointColl.AddPoint(pPt, ref o, ref o);
                pPt.PutCoords(pTarget.X + dy*dist/2 + dx*dist, pTarget.Y - dx*dist/2 + dy*dist);
                pPointColl.AddPoint(pPt, ref o, ref o);
                pPt.PutCoords(pTarget.X - dy*dist/2 + dx*dist, pTarget.Y + dx*dist/2 + dy*dist);
                pPointColl.AddPoint(pPt, ref o, ref o);
            }
            pSpatialFilter = new SpatialFilterClass();
            NearFeatDataSearch searcher;
            Predicate<NearFeatData> sMatch;
            NearFeatData nfeat;
            if ( useLineIntersection ) {
                IPolyline ext = pPointColl as IPolyline;
                pSpatialFilter.Geometry = ext;
            } else {
                IPolygon ext = pPointColl as IPolygon;
                ext.Close();
                pSpatialFilter.Geometry = ext;
            }
            pSpatialFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;

            // Layers are searched in array order and dist carries over between them, so a feature
            // in a later layer wins only if it is strictly closer than the best so far.
            for ( int i = 0; i <= pLayers.GetUpperBound(0); i++ ) {
                IGeoFeatureLayer pGeoFeatLayer = pLayers[i];
                // SearchDisplayFeatures returns only the features the layer displays; only the OID
                // and a cloned point are kept from each, so a recycling cursor is enough.
                pFeatCur = pGeoFeatLayer.SearchDisplayFeatures(pSpatialFilter, true);

                nfeat = null;
                IFeature pFeat = pFeatCur.NextFeature();
                double pPointDist = 0, dist2 = 0;
                bool pRightSide = false;
                while(pFeat != null)
                {
                    //search lists for OID
                    searcher = new NearFeatDataSearch(pFeat);
                    sMatch = new Predicate<NearFeatData>(searcher.SearchForFeature);
                    nfeat = featList.Find(sMatch);
                    if(nfeat == null) {
                        searcher = new NearFeatDataSearch(pFeat);
                        sMatch = new Predicate<NearFeatData>(searcher.SearchForFeature);
                        nfeat = otherFeatList.Find(sMatch);
                    }
                    // nfeat is not null -> ignore feature
                    if ( nfeat == null ) {
                        ICurve pCurve = pFeat.Shape as ICurve;
                        IPoint pPoint = new PointClass();
                        // QueryPointAndDistance puts the nearest point of the feature's curve to
                        // the shifted target in pPoint and its distance in dist2; the shape must
                        // be a curve, such as a polyline or polygon.
                        pCurve.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, pTarget, false,
                            pPoint, ref pPointDist, ref dist2, ref pRightSide);

                        // if the nearest point of pFeat is too far or blocked by this layer do not consider it
                        if(dist2 < dist) {
                            IPoint intersectPt = null;
                            // The straight line from the target to the candidate point is tested
                            // against the same layer, and the candidate is taken only when
                            // HasIntersection returns no point.
                            intersectPt = HasIntersection(pMxDoc, pTarget, pPoint, pGeoFeatLayer);
                            if ( intersectPt == null) {
                                pNearestFeatureOID = pFeat.OID;
                                pNearPoint = ((IClone) pPoint).Clone() as IPoint;
                                dist = dist2;
                                whichLayer = i;
                            }
                        }
                    }
                    pFeat = pFeatCur.NextFeature();
                }
            }
            // false when nothing was found or the nearest hit lies in a boundary layer (index
            // above 0); true only for a hit in the main layer.
            if ( pNearPoint.IsEmpty || whichLayer > 0 )
                return false;
            return true;
        }

        // This expands a test area in order to find a feature to test, then progressively makes the test area
        // wider to search further. dist and initialTolerance should be in map units (1 = 1 m)
        // pNearPoint: point on nearest feature
        // dist: output if only this layer searched, otherwise set to searched region
        public static bool NearestFeatureInPlane(IGeoFeatureLayer pLayer, IPoint pTarget, double initialTolerance, double expansionFactor, ILine pDirLine,
            out double dist, out IPoint pNearPoint,out int pNearestFeatureOID,
            ref List<NearFeatData> featList, ref List<NearFeatData> otherFeatList) 
        {
            // The outputs are set first so every return leaves them defined; no hit gives OID -1
            // and an empty point.
            dist = 0;
            pNearestFeatureOID = -1;
            pNearPoint = new PointClass();
            // An empty feature class returns false at once instead of growing the envelope up to
            // the 100000 limit.
            if(pLayer.FeatureClass.FeatureCount(null) == 0)
                return false;
            // create envelope
            IEnvelope pEnv = new EnvelopeClass();
            pEnv.SpatialReference = ((IGeoDataset) pLayer).SpatialReference;
            ISpatialFilter pSpatialFilter;
            double tol = initialTolerance;
            IFeatureCursor pFeatCur = null;
            NearFeatDataSearch searcher;
            Predicate<NearFeatData> sMatch;
            int tryCount = 0;
            NearFeatData nfeat;
            bool rightSide;
            double dist2 = 0, pPointDist = 0;

            do {
                // create the expanded search envelope and a spatial filter then query the layer
                ++tryCount;
                // Each pass searches a square of half-width tol around the target, snapped to the
                // layer's spatial reference.
                pEnv.PutCoords(pTarget.X - tol, pTarget.Y - tol, pTarget.X + tol, pTarget.Y + tol);
                pEnv.SnapToSpatialReference();
                pSpatialFilter = new SpatialFilterClass();
                pSpatialFilter.Geometry = pEnv;
                pSpatialFilter.SpatialRel = ESRI.ArcGIS.Geodatabase.esriSpatialRelEnum.esriSpatialRelIntersects;
                IFeature pFeat = null;
                // A COM error from the search leaves pFeat null, so that pass finds nothing and
                // the tolerance still grows.
                try {
                    pFeatCur = pLayer.SearchDisplayFeatures(pSpatialFilter, true);
                    pFeat = pFeatCur.NextFeature();
                }
                catch( System.Runtime.InteropServices.COMException ) {
                }
                // The tolerance grows before features are tested, and dist takes the grown value.
                // With initialTolerance 10 and expansionFactor 2, the first pass searches ±10 and
                // accepts hits closer than 20; the second searches ±20 and accepts hits closer
                // than 40.
                tol *= expansionFactor;
                nfeat = null;
                rightSide = false;
                dist = tol;

                // now check each feature found within the envelope 
                while ( pFeat != null )
                {
                    // A null featList or otherFeatList skips that check, so both lists are
                    // optional here.
                    if(featList != null) {
                        // eliminate features that were already found
                        searcher = new NearFeatDataSearch(pFeat);
                        sMatch = new Predicate<NearFeatData>(searcher.SearchForFeature);
                        nfeat = featList.Find(sMatch);
                    }

                    // secondary list - if a feat from a secondary list is found do not add it
                    if(otherFeatList != null && nfeat == null) {
                        searcher = new NearFeatDataSearch(pFeat);
                        sMatch = new Predicate<NearFeatData>(searcher.SearchForFeature);
                        nfeat = otherFeatList.Find(sMatch);
                    }

                    if(nfeat == null ) {
                        ICurve pCurve = pFeat.Shape as ICurve;
                        IPoint pPoint = new PointClass();
                        pCurve.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, pTarget, false,
                            pPoint, ref pPointDist, ref dist2, ref rightSide);

                        // if feature is too close or in the other half plane do not consider it
                        if(pDirLine != null)
                            rightSide = dist2 > 1 && IsInSameHalfPlane(pDirLine, pPoint); 
                        else
                            rightSide = true;

                        // The nearest qualifying feature of the pass wins, and dist shrinks to its
                        // distance, which is the value handed back.
                        if(rightSide && dist2 < dist) {
                            pNearestFeatureOID = pFeat.OID;
                            pNearPoint = pPoint;
                            dist = dist2;
                        }
                    }
                    pFeat = pFeatCur.NextFeature();
                }
            } while(tol < 100000 && pNearestFeatureOID < 0);
            // Passes stop at the first one with a hit or once tol reaches 100000. Success also
            // requires the final tol to stay below 100000, so a hit found on the pass that crosses
            // that limit still returns false.
            if(tol >= 100000 || pNearPoint.IsEmpty) 
                return false;

            return true;
        }

        // dir line intersects pTest, pTest vec with dirline vec gives + dot product
        public static bool IsInSameHalfPlane(ILine pDirLine, IPoint pTestPoint) {
            // A positive dot product means the point lies ahead of the line's start on the side it
            // points to. For the line (0,0)-(1,0), point (2,5) gives 2 and true, point (-1,3)
            // gives -1 and false, and any point on the perpendicular through the start gives 0 and
            // false.
            return DotProduct(pDirLine, pTestPoint) > 0;
        }
        public static bool IsInSameHalfPlane(IPolyline pDirLine, IPoint pTestPoint) {
            // Only the polyline's first and last points set the direction, so any bends between
            // them are ignored.
            ILine pLine = new LineClass();
            pLine.PutCoords(pDirLine.FromPoint, pDirLine.ToPoint);
            return IsInSameHalfPlane(pLine, pTestPoint);
        }

        public static double DotProduct(ILine pDirLine, IPoint pPoint) {
            double[] vec1 = new double[2];
            double[] vec2 = new double[2];
            // vec1 is the line's direction and vec2 runs from its start to the point. The dot
            // product is not normalised, so its size grows with both lengths and IsInSameHalfPlane
            // uses only its sign.
            vec1[0] = pDirLine.ToPoint.X - pDirLine.FromPoint.X;
            vec1[1] = pDirLine.ToPoint.Y - pDirLine.FromPoint.Y;
            vec2[0] = pPoint.X - pDirLine.FromPoint.X;
            vec2[1] = pPoint.Y - pDirLine.FromPoint.Y;
            return vec1[0]*vec2[0] + vec1[1]*vec2[1];
        }

        public static bool IsCellInRaster( IPoint pCell, IPixelBlock pPB ) {
            // X is the column and Y the row, valid from 0 up to Width-1 and Height-1 of the block;
            // fractional values inside that range also pass.
            return pCell.X >= 0 && pCell.X < pPB.Width && pCell.Y >= 0 && pCell.Y < pPB.Height;
        }

        // faster version of CT's CreateAndReadPixelBlock
        public static IPixelBlock CT_CreateAndReadPixelBlockForEntireRaster(IRaster pRas) {
            // Reads the whole raster into one pixel block, so memory grows with width times
            // height. The block's X and Y are the column and row indexes used by IsCellInRaster
            // and IsCellUpstream.
            IRasterProps pRasProps = (IRasterProps) pRas;
            double rWidth = pRasProps.Width;
            double rHeight = pRasProps.Height;
            IPnt br = new DblPnt();
            br.SetCoords(rWidth, rHeight);
            IPnt tl = new DblPnt();
            tl.SetCoords(0,0);
            IPixelBlock ipb = pRas.CreatePixelBlock(br);
            pRas.Read(tl, ipb);
            return ipb;
        }

        public static IPoint CT_GetCellPointFromMapPoint(IRaster pRas, IPoint pMapPoint) {
            // Converts a map point to a cell index, with the column in X and the row in Y counted
            // down from the north edge, using band 0's mean cell size.
            IRasterProps pRasProps = (IRasterProps) pRas;
            IRasterBandCollection pBandCollection = (IRasterBandCollection) pRas;
            IRasterBand pBand = pBandCollection.Item(0);
            IRasterProps pBandProps = (IRasterProps) pBand;

            double west, south, east, north;
            pRasProps.Extent.QueryCoords(out west, out south, out east, out north);

            // The point is first clamped to the raster extent by setting its X and Y in place,
            // which changes the caller's point object.
            if ( pMapPoint.X < west )
                pMapPoint.X = west;
            if ( pMapPoint.X > east )
                pMapPoint.X = east;
            if( pMapPoint.Y < south )
                pMapPoint.Y = south;
            if( pMapPoint.Y > north )
                pMapPoint.Y = north;
			
            double deltaEast = pMapPoint.X - west;
            double deltaNorth = north - pMapPoint.Y;

            double cellsizeX = pBandProps.MeanCellSize().X;
            double cellsizeY = pBandProps.MeanCellSize().Y;

            // Division then truncation picks the cell. For example, west 1000, north 2000, cell 30
            // and point (1065,1940) give 65/30 = 2.17, column 2, and 60/30 = 2, row 2.
            double modulusCellEast = deltaEast/cellsizeX;
            double modulusCellNorth = deltaNorth/cellsizeY;

            long cellEast = (int)modulusCellEast;
            long cellNorth = (int)modulusCellNorth;

            // A point on the east or south edge divides to exactly Width or Height, so the upper
            // clamps pull it back into the last column or row.
            if ( cellEast < 0 )
                cellEast = 0;
            if ( cellNorth < 0 )
                cellNorth = 0;
            if ( cellEast > pRasProps.Width -1 )
                cellEast = pRasProps.Width - 1;
            if ( cellNorth > pRasProps.Height - 1 )
                cellNorth = pRasProps.Height - 1;
			
            IPoint pPoint = new PointClass();
            pPoint.PutCoords(cellEast,cellNorth);
			
            return pPoint;
        }

        public static IEnvelope CT_GetEnvFromCellPoint(IRaster pRas, IPoint pCellPoint) {
            // Inverse of CT_GetCellPointFromMapPoint: the cell's west edge is west plus column
            // times cell width, so west 1000, cell 30 and column 2 give X from 1060 to 1090.
            IRasterProps pRasProps = (IRasterProps) pRas;
            IRasterBandCollection pBandCollection = (IRasterBandCollection) pRas;
            IRasterBand pBand = pBandCollection.Item(0);
            IRasterProps pBandProps = (IRasterProps) pBand;
			
            //get extent
            double west, south, east, north;
            pRasProps.Extent.QueryCoords(out west, out south, out east,out north);

            double cellsizeX = pBandProps.MeanCellSize().X;
            double cellsizeY = pBandProps.MeanCellSize().Y;

            IEnvelope env = new EnvelopeClass();
            env.XMin = west + cellsizeX * pCellPoint.X;
            env.XMax = west + cellsizeX * (pCellPoint.X + 1);
            // Y counts down from north, so YMin is given the cell's upper edge and YMax its lower
            // edge; for example, north 2000, row 2 and cell 30 give 1940 and 1910.
            env.YMin = north - cellsizeY * pCellPoint.Y;
            env.YMax = north - cellsizeY * (pCellPoint.Y + 1);
            return env;
        }

        public static IPoint CT_GetCenterOfEnvelope(IEnvelope pEnv) {
            IPoint pPoint = new PointClass();

            // Takes the midpoint of each axis; the formula gives the same centre whichever end is
            // larger, so 1940 and 1910 both lead to 1925.
            pPoint.X = pEnv.XMin + (pEnv.XMax - pEnv.XMin)/2;
            pPoint.Y = pEnv.YMin + (pEnv.YMax - pEnv.YMin)/2;

            return pPoint;
        }

        public static int GetFlowDirFromAngle(double angle) {
            // Maps an angle in degrees to one of eight direction codes, each covering a 45-degree
            // sector. Negative angles are raised by 360 first, so -10 becomes 350.
            if(angle < 0)
                angle += 360;
            // Sector bounds: up to 22.5 gives 1, above that up to 67.5 gives 128, up to 112.5
            // gives 64, up to 157.5 gives 32, up to 202.5 gives 16, up to 247.5 gives 8, up to
            // 292.5 gives 4, and up to 337.5 gives 2. For example, 45 gives 128 and 90 gives 64.
            if(angle <= (360-337.5))
                return 1;
            if(angle <= (360.0-292.5) && angle > (360-337.5) )
                return 128;
            if(angle <= 360-247.5)
                return 64;
            if(angle <= 360-202.5)
                return 32;
            if(angle <= 360-157.5)
                return 16;
            if(angle <= 360-112.5)
                return 8;
            if(angle <= 360-67.5)
                return 4;
            if(angle <= 360-22.5)
                return 2;

            // Angles above 337.5, including those of 360 or more, wrap back to code 1.
            return 1;
        }

        public static IPoint GetNextCellFromAspect(IPoint pCell /* target center pixel (x,y) */, int aspect) {
            if(pCell == null)
                return null;
            // Steps one cell from a clone of pCell, X being the column and Y the row. Code 1 moves
            // +1 column; 2 moves +1 column and +1 row; 4 moves +1 row; 8 moves -1 column and +1
            // row; 16 moves -1 column; 32 moves -1 column and -1 row; 64 moves -1 row; 128 moves
            // +1 column and -1 row.
            IPoint pNextCell = ((IClone) pCell).Clone() as IPoint;
            // Negative codes and codes above 128 return null. Values between the powers of two
            // take the next higher branch, so 3 acts as 4 and 0 acts as 1.
            if(aspect < 0)
                return null;
            if(aspect <= 1)
                pNextCell.X++;
            else if(aspect <= 2) {
                pNextCell.X++;
                pNextCell.Y++;
            }
            else if(aspect <= 4) {
                pNextCell.Y++;
            }
            else if(aspect <= 8) {
                pNextCell.X--;
                pNextCell.Y++;
            }
            else if(aspect <= 16) {
                pNextCell.X--;
            }
            else if(aspect <= 32) {
                pNextCell.X--;
                pNextCell.Y--;
            }
            else if(aspect <= 64) {
                pNextCell.Y--;
            }
            else if(aspect <= 128) {
                pNextCell.X++;
                pNextCell.Y--;
            }
            else
                return null;
            return pNextCell;
        }
	
        public static bool IsCellUpstream(IPoint pDownCell /* target (x,y) */, IPoint pUpCell /* neighbor (x,y) */, IPixelBlock pPB_Aspect) {
            // Reads the code stored at the neighbour in plane 0 of pPB_Aspect, follows it with
            // GetNextCellFromAspect and reports upstream only if that step lands on pDownCell. For
            // example, down (5,5) and up (4,5) holding 1 step to (5,5), so the result is true; a
            // neighbour outside the block gives false.
            if(IsCellInRaster(pUpCell, pPB_Aspect)) {
                object o = pPB_Aspect.GetVal(0, (int) pUpCell.X, (int) pUpCell.Y);
                int aspect = Convert.ToInt32(o);
                IPoint pThisCell = GetNextCellFromAspect(pUpCell, aspect);
                if(pThisCell != null && pThisCell.X == pDownCell.X && pThisCell.Y == pDownCell.Y)
                    return true;
            }
            return false;
        }

        public static bool IsCellUpstreamOld( IPoint pDownCell /* target (x,y) */, IPoint pUpCell /* neighbor (x,y) */, int aspect )
        {
            // Offsets of the neighbour from the target cell, truncated to whole cells.
            int dx = (int) pUpCell.X - (int) pDownCell.X;
            int dy = (int) pUpCell.Y - (int) pDownCell.Y;

            // no data feature outside raster: no neighbors upstream
            if ( aspect < 0 )
                return false;

            // Straight codes accept any cell on the opposite side; for code 1 that is every
            // neighbour with a smaller column, whatever its row. Diagonal codes accept the
            // diagonal cell and its two adjacent neighbours, and code 0 falls into this first
            // branch.
            if ( aspect <= 1 ) // right
                return dx < 0;
            if ( aspect <= 2 )//		2 -> NE,	16 is W -> upstream set is 8 different pixels around
            {
                return ((dx == -1 && dy == -1) || (dx == -1 && dy == 0) || (dx == 0 && dy == -1));
            }
            if ( aspect <= 4 )//		4 -> N, 32 is S
                return dy < 0;
            if ( aspect <= 8 ) // NW northern mirror image of NE
            {
                return ((dx == 1 && dy == -1) || (dx == 1 && dy == 0) || (dx == 0 && dy == -1));
            }
            if ( aspect <= 16 )//		16 -> W, 1 is E
                return dx > 0;
            if ( aspect <= 32 )//		32 -> SW,	2 is NE, 64 is N
            {
                return ((dx == 1 && dy == 1) || (dx == 1 && dy == 0) || (dx == 0 && dy == 1));
            }
            if ( aspect <= 64 )//		64 -> S,		4 is N
                return dy > 0;
            if ( aspect <= 128 )//		128 -> SE,	4 is NW, 128  is N
            {
                return ( (dx == -1 && dy == 1) || (dx == -1 && dy == 0) || (dx == 0 && dy == 1));
            }

            return false;
        }

        public static bool IsCellUpstream( IPoint pDownCell /* target (x,y) */, IPoint pUpCell /* neighbor (x,y) */, int aspect ) {
            // A stricter test than IsCellUpstreamOld: a neighbour counts only when it lies in line
            // with the code's direction behind the target.
            int dx = (int) pUpCell.X - (int) pDownCell.X;
            int dy = (int) pUpCell.Y - (int) pDownCell.Y;

            // no data feature outside raster: no neighbors upstream
            if ( aspect <= 0 )
                return false;

            // Code 0 returns false here. Straight codes require the same row or column at any
            // distance, and diagonal codes accept exactly one neighbour; for example, code 32 at
            // target (5,5) accepts only (6,6).
            if ( aspect <= 1 ) // right
                return dx < 0 && dy == 0;
            if ( aspect <= 2 ) //2 -> NE,	16 is W -> upstream set is 8 different pixels around
                return dx == -1 && dy == -1;
            if( aspect <= 4 ) //4 -> N, 32 is S, 8 -> NW
                return dy < 0 && dx == 0;
            if( aspect <= 8 ) // NW northern mirror image of NE
                return dx == 1 && dy == -1;
            if ( aspect <= 16 ) // 16 -> W, 1 is E
                return dx > 0 && dy == 0;
            if ( aspect <= 32 ) // 32 -> SW,	2 is NE, 64 is S
                return dx == 1 && dy == 1;
            if( aspect <= 64 ) //64 -> S,	4 is N
                return dy > 0 && dx == 0;
            if ( aspect <= 128 ) // 128 -> SE,	4 is NW, 128  is NW
                return dx == -1 && dy == 1;

            return false;
        }

        // this function calculates the closest point for all segments of multisegment polylines
        // this function will create a line from the original closest point on the polyline to the test point
        public static bool TestNearestPoint(IPoint pTestPt, ILine pDirLine, IPolyline pNormLine, IPolyline pSeg, out double dist, out IPoint pClosestPt) {
            // These starting values mean no result: dist double.MaxValue and a null point.
            dist = double.MaxValue;
            pClosestPt = null;
            // fpt and tpt are true for end points whose dot product with pDirLine is zero or
            // negative, which the code treats as upstream.
            bool fpt = !IsInSameHalfPlane(pDirLine, pSeg.FromPoint);
            bool tpt = !IsInSameHalfPlane(pDirLine, pSeg.ToPoint);
            // both are upstream: use entire segment
            if ( fpt && tpt ) {
                // With both ends upstream, the closest point of the whole segment to pTestPt is
                // returned with its distance.
                IProximityOperator pSegClosestPt = pSeg as IProximityOperator;
                dist = pSegClosestPt.ReturnDistance(pTestPt);
                pClosestPt = pSegClosestPt.ReturnNearestPoint(pTestPt, esriSegmentExtension.esriNoExtension);
                return true;
            }

            // one segment is upstream the other is downstream
            if ( fpt || tpt ) {
                IPoint pPtOnNormline;
                ITopologicalOperator pTopOp = pSeg as ITopologicalOperator;
                // With one end upstream, the segment is cut where it meets pNormLine, and only the
                // part from that end to the first cut point is measured; pNormLine must meet the
                // segment, since point 0 of the intersection is read.
                IPointCollection pCol = pTopOp.Intersect(pNormLine, esriGeometryDimension.esriGeometry0Dimension) as IPointCollection;
                pPtOnNormline = pCol.get_Point(0);

                ILine pLine = new LineClass();
                if ( fpt )
                    pLine.PutCoords(pSeg.FromPoint, pPtOnNormline);
                else
                    pLine.PutCoords(pSeg.ToPoint, pPtOnNormline);

                IProximityOperator pLineClosestPt = pLine as IProximityOperator;
                dist = pLineClosestPt.ReturnDistance(pTestPt);
                pClosestPt = pLineClosestPt.ReturnNearestPoint(pTestPt, esriSegmentExtension.esriNoExtension);
                return true;
            }

            // neither is upstream: not found by this tester function
            return false;
        }

        public static IFeatureLayer CreateLayer(IMxDocument pMxDoc, string layerName, 
            string outputDir, esriGeometryType layerType, ISpatialReference pSpatialReference,
            List<string> fieldNames, Dictionary<string, esriFieldType> fieldTypes) 
        {
            // Put the feature class in the new workspace
            IWorkspaceFactory workspaceFactory = new ShapefileWorkspaceFactoryClass();
            // Creates a shapefile named layerName in outputDir. It has a Shape field of layerType
            // in the given spatial reference, followed by one field per name in fieldNames, in
            // list order.
            IFeatureWorkspace pTargetWs = workspaceFactory.OpenFromFile(outputDir, 0) as IFeatureWorkspace;
			
            // Create the needed fields
            IFieldsEdit pFeatureFields = new FieldsClass();
            IField pField = new FieldClass();
            IFieldEdit pFieldEdit = pField as IFieldEdit;
            pFieldEdit.Name_2 = "Shape";
            pFieldEdit.Type_2 = esriFieldType.esriFieldTypeGeometry;
			
            // Create the geometry definition for the Shape field
            IGeometryDef pGeometryDef = new GeometryDefClass();
            IGeometryDefEdit pGeometryDefinitionEdit = pGeometryDef as IGeometryDefEdit;
            pGeometryDefinitionEdit.GeometryType_2 = layerType;
            pGeometryDefinitionEdit.SpatialReference_2 = pSpatialReference;
            pFieldEdit.GeometryDef_2 = pGeometryDef;
            pFeatureFields.AddField(pField);

            foreach(string fieldName in fieldNames) {
                pField = new FieldClass();
                pFieldEdit = pField as IFieldEdit;
                pFieldEdit.Name_2 = fieldName;
                // Every name in fieldNames must be a key of fieldTypes, or the dictionary indexer
                // throws KeyNotFoundException. Only name and type are set, so lengths take their
                // defaults.
                pFieldEdit.Type_2 = fieldTypes[fieldName];
                pFeatureFields.AddField(pField);
            }

            // go make a feature layer
            IFeatureLayer pFLayer = new FeatureLayerClass();
            // The shape field name passed here matches the "Shape" field built above. The new
            // layer is returned without being added to any map.
            pFLayer.FeatureClass = pTargetWs.CreateFeatureClass(layerName, pFeatureFields, null, null,
                esriFeatureType.esriFTSimple, "Shape", "");
            pFLayer.SpatialReference = pSpatialReference;
            pFLayer.Name = layerName;
            return pFLayer;
        }

        // INSERT A TYIN NODE
        public static void InsertFeature(IFeatureLayer pFLayer, IPoint hotPoint) {
            // Adds one feature holding hotPoint as its shape, while every other field keeps its
            // default.
            IFeatureClass pFClass = pFLayer.FeatureClass;
            IFeatureCursor pInsertCursor = pFClass.Insert(false);
            IFeatureBuffer pFBuff = pFClass.CreateFeatureBuffer();
            // The class must have a field named exactly "Shape", as CreateLayer builds it; Flush
            // below commits the insert.
            int shp_fieldndx = pFClass.FindField("Shape");
            pFBuff.set_Value(shp_fieldndx, hotPoint);
            pInsertCursor.InsertFeature(pFBuff);
            pInsertCursor.Flush();
        }

        public static void DeleteAllFeatures(IFeatureLayer pFL) {
            // An update cursor with no filter visits every feature, and DeleteFeature removes the
            // current row, so the feature class is left empty but still exists.
            IFeatureCursor pFC = pFL.FeatureClass.Update(null, false);
            IFeature pFeat = pFC.NextFeature();
            while(pFeat != null)
            {
                pFC.DeleteFeature();
                pFeat = pFC.NextFeature();
            }
        }

        // featurelayer must contain these 2 fields
        // returns the greatest absolute difference between the f1 and f2 values of any feature
        // prev and latest are set to the f1 and f2 values of that feature
        public static double GetMaxDiffFromLayer(IFeatureLayer pFL, string f1, string f2, out double prev, out double latest) {
            // Zero features, or only features whose two values are equal, leave greatest at 0 and
            // prev and latest at -1.
            double greatest = 0;
            prev = latest = -1;
            IFeatureCursor pFC = pFL.Search(null, false);
            IFeature pFeat = pFC.NextFeature();

            int field1 = pFL.FeatureClass.FindField(f1);
            int field2 = pFL.FeatureClass.FindField(f2);

            while(pFeat != null)
            {
                // The unboxing cast to float requires both fields to hold single-precision values;
                // a field holding doubles or integers throws InvalidCastException.
                double prevTmp = (float) pFeat.get_Value(field1);
                double lastTmp = (float) pFeat.get_Value(field2);

                // diff exceeds greatest only when this feature's absolute difference does, so ties
                // keep the earlier feature. For example, rows (3,5), (10,4) and (7,7) give 2, then
                // 6, then 0, so the result is 6 with prev 10 and latest 4.
                double diff = Math.Max(greatest, Math.Abs(prevTmp - lastTmp));
                if ( diff > greatest ) {
                    greatest = diff;
                    prev = prevTmp;
                    latest = lastTmp;
                }

                pFeat = pFC.NextFeature();
            }
            return greatest;
        }

        public static double GetShortestDistance(IFeatureLayer pFL, IPoint p) {
            IFeature pFeat = null;
            IPoint pt = null;
            // Discards the nearest feature and point and returns only the distance.
            return GetShortestDistance(pFL, p, out pFeat, out pt);
        }

        /// <summary>
        /// The smallest distance from p to the layer's features, with that feature and the nearest
        /// point on it. With no features the distance is -1 and both are null.
        /// </summary>
        public static double GetShortestDistance(IFeatureLayer pFL, IPoint p, out IFeature pNearestFeat, out IPoint pNearestPt) {
            double minDist = -1;
            pNearestFeat = null;
            pNearestPt = null;
            IFeatureCursor pFC = pFL.Search(null, false);
            IFeature pFeat = pFC.NextFeature();
            while(pFeat != null) {
                // Every feature is scanned, and each shape measures its own distance to p. The
                // first feature sets the minimum, and later ties keep the earlier feature.
                IProximityOperator pProx = pFeat.Shape as IProximityOperator;
                double dist = pProx.ReturnDistance(p);
                if(minDist < 0 || dist < minDist) {
                    minDist = dist;
                    pNearestFeat = pFeat;
                    // The nearest point is computed only when a new minimum is found, without
                    // extending the shape.
                    pNearestPt = pProx.ReturnNearestPoint(p, esriSegmentExtension.esriNoExtension);
                }
                pFeat = pFC.NextFeature();
            }
            return minDist;
        }

        public static bool IntersectionCheck(IFeatureLayer pFL, ILine pLine) {
            // Builds a spatial index over the layer's full extent on every call, then asks it
            // which features pLine meets; true means at least one.
            IFeatureCursor FC = pFL.FeatureClass.Search(null, false); //Feature cursor to store features retrieved from the index
            IFeatureIndex pFI = new FeatureIndexClass(); //Indexing variable used to create the index
            pFI.FeatureClass = pFL.FeatureClass; //Sets the feature class to be used for the index to that of the current layer
            pFI.FeatureCursor = FC; //Sets the feature cursor

            //create an index based on the entire extent of the current layer			
            IGeoDataset pGeoDataset = (IGeoDataset) pFL.FeatureClass;
            // The cancel tracker only fills Index's parameter, and nothing here cancels it.
            ITrackCancel pTC = new CancelTrackerClass();
            pFI.Index(pTC,pGeoDataset.Extent); //Creates the index
            IIndexQuery2 pIQ2 = pFI as IIndexQuery2; //Create an index query variable
            object pIDArray = null;

            pIQ2.IntersectedFeatures(pLine, out pIDArray); //Perform the intersect and return the features

            // The ID array is empty when the line meets no feature.
            return (pIDArray != null && ((Array) pIDArray).Length > 0);
        }

        public static IFeatureLayer RasterToPointLayer(IMxDocument pDoc, IRaster pR, string workdir, string shapefilename) {
            // Converts every cell of pR with a value above 0 into a point shapefile named
            // shapefilename in workdir and returns a layer over it that is not added to the map.
            IWorkspaceFactory wsf = new ShapefileWorkspaceFactoryClass();
            IWorkspace pWS = wsf.OpenFromFile(workdir, 0);
            IMap pMap = pDoc.FocusMap;
            // Any earlier layer and shapefile of that name are removed first so the conversion can
            // write under that name.
            DeleteLayer(pDoc, workdir, shapefilename);

            // keep only the cells with a positive value
            IExtractionOp2 pRasExtOp = new RasterExtractionOpClass();
            IRasterDescriptor pRasDesc = new RasterDescriptorClass();
            IQueryFilter pQueryFilter = new QueryFilterClass();
            // The attribute extraction keeps cells whose Value is above 0; cells with 0 or less
            // produce no points.
            pQueryFilter.WhereClause = "Value > 0";
            pRasDesc.Create(pR, pQueryFilter, "Value");
            IRaster pRExtracted = pRasExtOp.Attribute(pRasDesc) as IRaster;

            IGeoDataset pGS;
            IConversionOp pRasOp = new RasterConversionOpClass();			
            pGS = pRasOp.RasterDataToPointFeatureData(pRExtracted as IGeoDataset, pWS, shapefilename);

            IFeatureLayer pFLOut = new FeatureLayerClass();
            pFLOut.FeatureClass = pGS as IFeatureClass;

            return pFLOut;
        }

        public static bool DeleteLayer(IMxDocument pDoc, string dir, string shapefilename) {
            // Removes the named layer from the focus map, then reopens the shapefile from dir
            // without showing it and deletes the dataset on disk.
            ILayer pLayer = GetLayer( pDoc.FocusMap, shapefilename);
            if(pLayer != null) {
                pDoc.FocusMap.DeleteLayer(pLayer);
            }
            // A shapefile that cannot be opened gives null, which counts as nothing left to delete
            // and returns true.
            IFeatureLayer pOutput = AddLayerFromFile(pDoc as IDocument, dir, shapefilename, false);
            if(pOutput != null) {
                // false when the dataset refuses deletion or the delete throws FileLoadException;
                // any other exception propagates.
                if((pOutput.FeatureClass as IDataset).CanDelete()) {
                    try {
                        (pOutput.FeatureClass as IDataset).Delete();
                        return true;
                    } catch( FileLoadException ) {
                    }
                }
                return false;
            }
            else {
                return true;
            }
        }

        // renaming a field is often difficult, especially for .dbf's
        public static void RenameField(IMxDocument pDoc, IFeatureLayer pFLayer, string fname, string new_fname) {
            // Renames by copying: a field new_fname of the same type is added if absent, every
            // value is copied across, and then the old field is deleted; fname must name an
            // existing field.
            IFeatureClass pFC = pFLayer.FeatureClass;
            IFields pFields = pFC.Fields;
            int nfield = pFields.FindField(fname);
            IField pField = pFields.get_Field(nfield);
            // add new field
            int nfield2 = pFields.FindField(new_fname);
            if(nfield2 == -1) {
                IFieldEdit pnFieldEdit = new FieldClass();
                pnFieldEdit.Name_2 = new_fname;
                // Only the type is copied, so length and precision of the new field take their
                // defaults.
                pnFieldEdit.Type_2 = pField.Type;
                pFC.AddField(pnFieldEdit);
                nfield2 = pFields.FindField(new_fname);
            }
            // transfer data
            IFeatureCursor pFeatCur = pFC.Update(null, true);
            IFeature pFeat = pFeatCur.NextFeature();
            while(pFeat != null) {
                pFeat.set_Value(nfield2, pFeat.get_Value(nfield));
                pFeatCur.UpdateFeature(pFeat);
                pFeat = pFeatCur.NextFeature();
            }
            // remove old field
            pField = pFields.get_Field(nfield);
            pFC.DeleteField(pField);
        }
    }
}
