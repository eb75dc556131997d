#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Utility.BaseClasses;
using ESRI.ArcGIS.Utility.CATIDs;

#endregion


namespace AWAS
{
	/// <summary>
	/// Executes the path/profile tool.  Displays the path and generates the profile.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None), Guid("5D05A4BB-9885-49d8-9480-BB090DA77CEB")]
	public sealed class AWAS_V3 : BaseTool
	{
		private IApplication m_app;
		CP m_pCP;


		#region COM Registration Function(s)
		/// <summary>
		/// COM registration function
		/// </summary>
		/// <remarks>Required to ensure the COM sub-key is registered for automatic discovery/
		/// initialization via the System.Runtime.InteropServices.RegistrationServices class.</remarks>
		[ComRegisterFunction()]
		[ComVisible(false)]
		public static void RegisterFunction(Type t)
		{
			if (t !=null)
			{
				// The GUID is written as a registry path so the host lists this tool among its
				// commands.
				MxCommands.Register(@"HKEY_CLASSES_ROOT\CLSID\{" + t.GUID.ToString() + "}");
			}
		}
		[ComUnregisterFunction()]
		[ComVisible(false)]
		public static void UnregisterFunction(Type t)
		{
			if (t !=null)
			{
				MxCommands.Unregister(@"HKEY_CLASSES_ROOT\CLSID\{" + t.GUID.ToString() + "}");
			}
		}

		/// <summary>
		/// Required Overridden method
		/// </summary>
		/// <param name="hook"> object hook</param>
		///	<remarks>Stores the initialized hook member var</remarks>
		public override void OnCreate(object hook)
		{
			if (hook != null)
			{
				// Only the map application is accepted; with any other hook m_app stays null and
				// the handlers that use it fail.
				if (hook is IMxApplication)
				{
					m_app = (IApplication)hook;
				}
			}
		}
		#endregion

		#region "Class Constructor and overridden Handlers"

		/// <summary>
		/// Class Constructor calls the base class BaseTool, and initializes members.
		/// </summary>
		public AWAS_V3()
		{
			m_category = "IDS";
			m_caption = "Transmissivity Tools V3";
			m_message = "Transmissivity Tools Version 3";
			m_toolTip = "Adds fields to a point theme with transmissivity parameters like distance from point to river, boundary, and the transmissivity at the point.";
			m_name = "Transmissivity Tools V3";

			try
			{
				m_bitmap = new Bitmap(GetType().Assembly.GetManifestResourceStream( this.GetType(), "icon.bmp"));
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message, "Failed to load", MessageBoxButtons.OK, MessageBoxIcon.Stop);			
			}
		}
		/// <summary>
		/// Overwrites the onClick event handler for the BaseTool class.
		/// </summary>
		public override void OnClick()
		{
			
			try
			{
				// If the panel cannot be built, the message is shown and no panel opens.
				m_pCP=new CP(m_app);
				m_pCP.Show();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}

		}
		/// <summary>
		/// Overwrites the OnMouseDown event handler for the BaseTool class.
		/// </summary>
		/// <param name="Button"> integer representing which mouse button was pressed.</param>
		/// <param name="Shift"> integer representing the state of the Shift key.</param>
		/// <param name="X"> integer representing the x coordinate of the mouse position.</param>
		/// <param name="Y"> integer representing the y coordinate of the mouse position.</param>
		public override void OnMouseDown(int Button, int Shift, int X, int Y)
		{
			// must check that the mouse event occurred in the Map View not the Layout View.
			IMxDocument mapDoc = (IMxDocument)m_app.Document;
			IActiveView pView = (IActiveView)mapDoc.FocusMap;

			// occurred on left mouse
			if (Button == 1)
			{
				IPoint oPoint = pView.ScreenDisplay.DisplayTransformation.ToMapPoint(X,Y);
				// Panel settings are saved before the water table layer is refreshed and the point
				// processed.
				m_pCP.SaveState();

				try
				{
					m_pCP.UpdateWaterTableLayer();

					System.Collections.IDictionary result = m_pCP.ProcessPoint(oPoint.X, oPoint.Y);

					if (result != null)
					{
						if (result.Contains("transList"))
						{
							List <double>transList = (List <double>)result["transList"];
							if (transList != null)
							{
								//Create and open a text file to hold the CSV so that it will automatically be opened by excel.
								string strPath = System.IO.Path.GetTempPath();
								// Every click overwrites the same output file in the temp folder;
								// if the file cannot be opened, nothing is written and no
								// spreadsheet is started.
								string strFile = strPath + "\\" + "output.csv";
								System.IO.StreamWriter F = null;

								try
								{
									F = new System.IO.StreamWriter(strFile);
								}
								catch (IOException Exc)
								{
									MessageBox.Show(Exc.Message);
								}

								if (F != null)
								{
									float rtemp;

									foreach(double item in transList)
									{
										// Values are written as single precision, one per line, so
										// the file opens as a single column.
										rtemp = (float)item;
										F.WriteLine(rtemp);
									}

									//Close the file now 
									F.Close();

									//shell execute the csv file to be opened by Excel
									Process myProcess= new Process();
									myProcess.StartInfo = new ProcessStartInfo();
									// The path is quoted because the temp folder can contain
									// spaces.
									myProcess.StartInfo.Arguments = "\"" + strFile + "\"";
									myProcess.StartInfo.FileName = "excel.exe";
									myProcess.StartInfo.UseShellExecute = true;
									myProcess.Start();
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message,"Failure",MessageBoxButtons.OK,MessageBoxIcon.Stop);
					MessageBox.Show(ex.StackTrace);
				}
			}
			base.OnMouseDown(Button, Shift, X, Y);
		}

		/// <summary>
		/// Overwrites the Deactivate() method for the Command/Button
		/// </summary>
		/// <returns></returns>
		public override bool Deactivate()
		{
			// m_pCP is created only in OnClick, so deactivating the tool before it was clicked has
			// no panel to hide.
			m_pCP.Hide();
			return base.Deactivate();
		}


		#endregion
	}
}
