#region

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SpatialAnalyst;

#endregion


namespace AWAS
{
	internal class HydroUtils
	{
		public IMxDocument pDoc = null;
		private IRasterLayer waterTableRL= null;
		private IPixelBlock pPB_Elev = null;
		private IPixelBlock pPB_FlowDir = null;
		private IPixelBlock pPB_FlowAccum = null;
		private IRaster flowDirRaster = null;
		private IRaster flowAccumRaster = null;

		/// <summary>
		/// Property of this class is kept in a private variable.
		/// Genertes Flow Direction and Flow Accumulation
		/// rasters.
		/// </summary>
		public IRasterLayer WaterTableRL
		{
			get{ return waterTableRL;}
			set 
			{
				waterTableRL = value;
				// The rasters are derived again for each water table set, so a newly chosen grid
				// takes effect.
				if(waterTableRL != null)
				{
					IHydrologyOp hydroOp = new RasterHydrologyOpClass();

					// The flow direction grid uses the eight-direction codes shown in
					// FollowAspect; its pixel block and the elevation block are read whole so
					// later lookups index cells directly.
					flowDirRaster = hydroOp.FlowDirection(WaterTableRL.Raster as IGeoDataset, true, false) as IRaster;

					pPB_FlowDir= ArcGIS_Utils.ArcGIS_utils.CT_CreateAndReadPixelBlockForEntireRaster(flowDirRaster);
					pPB_Elev = ArcGIS_Utils.ArcGIS_utils.CT_CreateAndReadPixelBlockForEntireRaster(waterTableRL.Raster);

					object raster = null;
					// Flow accumulation is built from the flow direction grid, so it must come
					// after it; the null weight raster counts each cell once.
					flowAccumRaster = hydroOp.FlowAccumulation(flowDirRaster as IGeoDataset, ref raster) as IRaster;
					pPB_FlowAccum = ArcGIS_Utils.ArcGIS_utils.CT_CreateAndReadPixelBlockForEntireRaster(flowAccumRaster);
				}
			}
		}

		/// <summary>
		/// Property of this class is kept in a private variable.
		/// </summary>
		public List<IGeoFeatureLayer> BoundaryLayers
		{
			get{ return pBoundaryLayers;}
			set{ pBoundaryLayers = value;}
		}

		private List<IGeoFeatureLayer> pBoundaryLayers = new List<IGeoFeatureLayer>();

		/// <summary>
		/// Constructor of this class.
		/// </summary>
		/// <param name="theDoc"> IMxDocument</param>
		public HydroUtils(IMxDocument theDoc)
		{
			pDoc = theDoc;
		}


		/// <summary>
		/// Determine starting cell for path.  If boundary point is given as starting point,
		/// step in direction of cell boundary is crossing.  If elevation point is starting point,
		/// start in flow direction of that cell.
		/// Return the sequence of cells from the starting cell to a cell adjacent to a boundary.
		/// If this is 'bottom up', switch cell sequence around.
		/// Do not include the last cell on the boundary line.
		/// </summary>
		/// <param name="pStartPt"> Point representing the starting cell of the path.</param>
		/// <param name="goDown"> Boolean representing the direction of traversal.</param>
		/// <param name="startingDir"> Starting aspect direction.</param>
		/// <param name="path"> Points that represent the path.  Start at pStartPt.</param>
		/// <param name="pBoundPt"> Boundary point that stops the path.</param>
		/// <param name="whichLayer">Index of intersection point with boundary layer.</param>
		public bool FollowAspect(
			IPoint pStartPt, 
			bool goDown, 
			int startingDir, 
			out List<IPoint>path, 
			out IPoint pBoundPt, 
			out int whichLayer)
		{
			pBoundPt = null;
			whichLayer = -1;

			// WaterTableRL must be set before this call, otherwise flowDirRaster and the pixel
			// blocks are null.
			// FLOW DIRECTION RASTER 
			// ARC/INFO GRID BINARY REPRESENTATION OF FLOW DIRECTION
			//      32   64   128
			//      16    0     1
			//      8     4     2  

			// START GETTING RASTER CELL INFO
			IPoint pCurrentCell = ArcGIS_Utils.ArcGIS_utils.CT_GetCellPointFromMapPoint(flowDirRaster,pStartPt); //get the raster cell based on the start point
			IClone pClone = pStartPt as IClone;

			path = new List<IPoint>();
			
			// A start point outside the raster gives no cell, so the loop never runs and the path
			// holds only the start point.
			bool goLoop = (!(pCurrentCell == null));

			IPoint pSavedMapPt = pStartPt;
			int dir = startingDir;
			// GO THROUGH RASTER
			while (goLoop)
			{
				// current map point == current cell center point
				// use currentCell for GetVal
				IPoint pIntersectPathAndLayer;

				IPoint searchPoint = null;

				// Get Envelope
				IEnvelope pGridEnvelope = ArcGIS_Utils.ArcGIS_utils.CT_GetEnvFromCellPoint(flowDirRaster,pCurrentCell);
				IPoint pCellCenter = ArcGIS_Utils.ArcGIS_utils.CT_GetCenterOfEnvelope(pGridEnvelope);
				ArcGIS_Utils.ArcGIS_utils.PlaceGraphicText(pDoc, pCellCenter, (path.Count+1).ToString(), 0, 0, 0);
				// The segment from the previous map point to this cell center is tested against
				// each boundary layer in list order; the first layer hit wins and sets whichLayer.
				pIntersectPathAndLayer = IntersectLayers(pSavedMapPt, pCellCenter, pGridEnvelope.Width, out whichLayer);

				// do not add boundary point if we are starting at a boundary point
				if(path.Count > 0 || goDown)
				{
					pBoundPt = pIntersectPathAndLayer;
				}

				if(pBoundPt !=  null)
				{
					ArcGIS_Utils.ArcGIS_utils.PlaceGraphicPoint(pDoc, pCellCenter, 255, 255, 255);// change current point color
					ArcGIS_Utils.ArcGIS_utils.PlaceGraphicPoint(pDoc, pBoundPt, 0, 0, 0);
				}

				if (pBoundPt == null) 
				{
					path.Add(pCellCenter);
					
					ArcGIS_Utils.ArcGIS_utils.PlaceGraphicPoint(pDoc, pCellCenter, 255, 255, 0);// change current point color

					// get next point
					if (ArcGIS_Utils.ArcGIS_utils.IsCellInRaster(pCurrentCell,pPB_FlowDir))
					{
						if(goDown)
						{
							// A caller-given direction is used only for the first step, since dir
							// is reset to -1 at the end of each pass.
							if(dir<0)
							{
								dir = Convert.ToInt32(pPB_FlowDir.GetVal(0, (int)pCurrentCell.X, (int)pCurrentCell.Y)); // get flow direction
							}
							pCurrentCell = ArcGIS_Utils.ArcGIS_utils.GetNextCellFromAspect(pCurrentCell,dir); // get the next cell based on the flow direction
						}
						else
						{
							// list of all cells that flow into the center
							List<IPoint> upStreamCells = GetUpstreamCell(pCurrentCell, dir);

							if (upStreamCells.Count == 0)
							{
								pCurrentCell = null;
							}
							else if (upStreamCells.Count == 1)
							{
								pCurrentCell = upStreamCells[0];
							}
							else if (upStreamCells.Count > 1)
							{

								//pick cell with highest value from flow accum
								if (pPB_FlowAccum != null)
								{
									// Ties keep the first cell seen; if every candidate has zero
									// accumulation, pCurrentCell stays at the current cell and the
									// loop check stops the trace.
									int max = 0;

									foreach (IPoint pUC in upStreamCells)
									{
										object o = pPB_FlowAccum.GetVal(0, (int)pUC.X, (int)pUC.Y);
										int curCell = Convert.ToInt32(o);
										if (curCell > max)
										{
											pCurrentCell = pUC;
											max = curCell;
										}
									}
								}
								else
								{
									pCurrentCell = upStreamCells[0];
								}
							}
							if(pCurrentCell != null)
							{
								object o = pPB_Elev.GetVal(0, (int)pCurrentCell.X, (int)pCurrentCell.Y);
								// Going up, a NoData elevation ends the path.
								if (o == null)
								{
									pCurrentCell = null;
								}
							}
						}
					}

					// Check that it is not a loop - we are already in the next cell
					searchPoint = null;
					if (pCurrentCell != null)
					{
						ArcGIS_Utils.IPointSearch search = new ArcGIS_Utils.IPointSearch(ArcGIS_Utils.ArcGIS_utils.CT_GetCenterOfEnvelope(ArcGIS_Utils.ArcGIS_utils.CT_GetEnvFromCellPoint(flowDirRaster,pCurrentCell)));
						Predicate<IPoint> predicate = new Predicate<IPoint>(search.SearchForPoint);
						// If the next cell's center is already in the path the flow has circled
						// back, so the trace stops.
						searchPoint = path.Find(predicate);
					}
				}
				else
				{
					path.Add(pBoundPt);
				}
				pSavedMapPt = pCellCenter;
				dir = -1;
				goLoop = ((searchPoint==null) && (pBoundPt == null) && (pCurrentCell !=null));


			} //End of while

			// IntersectWithPath wants the object to be returned, not just the Shape.
			if (path.Count>1)
			{
				// The first cell center is replaced by a copy of the exact start point; with at
				// most one entry the start point is inserted instead.
				path[0] = pClone.Clone() as IPoint;
			}
			else
			{
				path.Insert(0, pClone.Clone() as IPoint);
			}
			// With more than two points the last entry is set to the boundary point, which the
			// loop already added.
			if ((pBoundPt != null) && (path.Count>2))
			{
				path[path.Count-1] = pBoundPt;
			}
			return true;
		}

	
		/// <summary>
		/// Uses IntersectWithPath() method to determine if current path is going across a boundary. If it is
		/// return Point of intersection, else return null.
		/// </summary>
		/// <returns> Point that represents the intersection with the boundary.</returns>
		private IPoint IntersectLayers(
			IPoint pPathPt, 
			IPoint pCurrent, 
			double cellSize, 
			out int whichLayer)
		{
			whichLayer = -1;
			for (int i=0; i<pBoundaryLayers.Count; i++)
			{
				if(pBoundaryLayers[i] !=  null)
				{
					// The search tolerance is 80% of the cell width.
					IPoint pTestIntersectPt = ArcGIS_Utils.ArcGIS_utils.HasIntersection( pDoc, pPathPt, pCurrent, pBoundaryLayers[i], cellSize* 0.8,true);
					
					if (pTestIntersectPt !=  null)
					{
						whichLayer = i;
						return pTestIntersectPt;
					}
				}

			} // End of loop checking boundary features
			return null;
		}
		/// <summary>
		/// Returns the IPoint for an upstream cell.
		/// </summary>
		/// <returns></returns>
		private List<IPoint> GetUpstreamCell(IPoint pStartCell, int dir)
		{
			List<IPoint> upStreamPoints = new List<IPoint>();
			// loop over 3x3 neighborhood with start cell in the middle
			for (int i=-1; i<=1; i++)
			{
				for (int j=-1; j<=1; j++)
				{
					if (!((i==0)&&(j==0)))
					{
						IPoint testCell = new PointClass();
						testCell.PutCoords(pStartCell.X +i, pStartCell.Y + j);

						//' if Aspect() then look for upstream cell based on aspect
						if (dir>=0)
						{
							if (ArcGIS_Utils.ArcGIS_utils.IsCellUpstream(pStartCell,testCell,dir))
							{
								upStreamPoints.Add(testCell);
							}
						}
						else
						{
							//' if not Aspect() then look for upstream cell in flow grid
							if (ArcGIS_Utils.ArcGIS_utils.IsCellUpstream(pStartCell, testCell, pPB_FlowDir)) //flowDir
							{
								upStreamPoints.Add(testCell);
							}
						}
					}
				}
			}

			// With no draining neighbor, the highest neighbor is taken; elevations are truncated
			// to integers and values over the Int32 range count as zero, so a neighborhood at or
			// below zero yields no cell.
			if (upStreamPoints.Count==0)
			{
				// no upstream cell could be found
				// take the next highest cell
				int elev = 0;
				IPoint highest = null;

				// loop over 3x3 neighborhood with start cell in the middle
				for (int i=-1; i<=1; i++)
				{
					for (int j=-1; j<=1; j++)
					{
						if (!((i==0)&&(j==0)))
						{
							IPoint testCell = new PointClass();
							testCell.PutCoords(pStartCell.X +i, pStartCell.Y + j);

							if (ArcGIS_Utils.ArcGIS_utils.IsCellInRaster(testCell,pPB_Elev)) 
							{
								object o = pPB_Elev.GetVal(0, (int)testCell.X,(int)testCell.Y);
								
								int el = 0;
								try
								{
									el = Convert.ToInt32(o);
								}
								catch (OverflowException )
								{
								}

								if (el > elev) 
								{
									elev = el;
									highest = testCell;
								}
							}								
						}

					}
				}

				if (highest !=  null)
				{
					upStreamPoints.Add(highest);
				}
			}
			return upStreamPoints;
		}
	}
}
