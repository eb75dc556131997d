using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;
using System.Windows.Forms;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.SpatialAnalyst;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Framework;

using ArcGIS_Utils;
using System.Collections.Generic;
using Microsoft.Win32;

using System.IO;


namespace AWAS
{
	/// <summary>
	/// The form works in the coordinate units of its Map, so every distance it computes, draws or
	/// returns is in map units until ProcessWells applies UnitConv on writing.
	/// </summary>
	public class CP : System.Windows.Forms.Form
	{
        /// <summary>
        /// RIVER and BOUNDARY are used as indices into the two-element distance array that
        /// CalcDistWT returns and into hydroUtils.BoundaryLayers, so the river must stay 0 and the
        /// boundary 1; changing them moves both slots.
        /// </summary>
        public enum enumFeatCode
        {
            NONE = -1,
            RIVER = 0,
            BOUNDARY = 1,
        }

        private IApplication m_appl = null;
        private IMap m_map = null;
        /// <summary>
        /// A single-cell pixel block, created on the first CalcTrans call and reused through
        /// GridPixelBlock for every later grid read.
        /// </summary>
        IPixelBlock m_pixelBlock = null;

        /// <summary>
        /// Created in OnLoad; CalcDistWT and UpdateWaterTableLayer both use it, so neither may run
        /// before OnLoad.
        /// </summary>
        HydroUtils hydroUtils;

        private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
    private System.Windows.Forms.CheckBox chkUseShortestDist;
		private System.Windows.Forms.ComboBox cmbBoundary;
		private System.Windows.Forms.ComboBox cmbRiver;
		private System.Windows.Forms.Label label7;
        private System.Windows.Forms.CheckBox chkRiverBetweenBoundary;
        private System.Windows.Forms.CheckBox chkArithmeticMean;
        private System.Windows.Forms.CheckBox chkHarmonicMean;
    private System.Windows.Forms.Label label8;
    private System.Windows.Forms.ComboBox cmbWaterTable;
    /// <summary>
    /// Starts true so that the first ProcessWells run hands the water-table raster to hydroUtils;
    /// the water-table combo sets it again on every change.
    /// </summary>
    public bool waterTableLayerNeedsUpdate = true;
    private System.Windows.Forms.CheckBox chkDisplayCalculations;
    private System.Windows.Forms.ComboBox cmbTributaries;
    private System.Windows.Forms.ComboBox cmbTransGrid;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.ToolTip ttTrib;
    private System.Windows.Forms.TabControl tabControl1;
    private System.Windows.Forms.TabPage tabPage1;
    private System.Windows.Forms.TabPage tabPage2;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.RadioButton rbTransSubValue;
    private System.Windows.Forms.RadioButton rbTransUseZero;
    private System.Windows.Forms.TextBox txtTransSubVal;
    private System.Windows.Forms.GroupBox groupBox3;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.ComboBox cmbWell;
    private System.Windows.Forms.Button cmdCalculate;
    private System.Windows.Forms.GroupBox groupBox2;
    private System.Windows.Forms.CheckBox chkDeleteGraphics;
    private System.ComponentModel.IContainer components;

        /// <summary>
        /// Indices into the array that GetTransValues returns; that array's length is the number of
        /// members here, five.
        /// </summary>
        public enum enumTransCode
        {
            MEAN = 0,
            HARMONIC = 1,
            POINT = 2,
            SUM = 3,
            HARM_SUM = 4,
        }

        /// <summary>
        /// Factor applied to the river, boundary and total distances when they are written to the
        /// point layer; 1.0 keeps map units.
        /// </summary>
        double unitConv = 1.0;

		/// <summary>
		/// Appl is assigned before anything else because its setter also fills Map; the layer
		/// combos are filled later in OnLoad, not here.
		/// </summary>
		public CP(IApplication pAppl)
		{

			this.Appl = pAppl;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            ttTrib.SetToolTip(cmbTributaries, "Warning: when using this option, the program will only consider trib lines when looking for river intersections. The river is only used when calculating the distance and transmissivity from the bottom of the trib to the river.");

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
                if (components != null)
                {
                    components.Dispose();
                }
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.label4 = new System.Windows.Forms.Label();
            this.cmbBoundary = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.cmbRiver = new System.Windows.Forms.ComboBox();
            this.chkUseShortestDist = new System.Windows.Forms.CheckBox();
            this.label7 = new System.Windows.Forms.Label();
            this.chkDeleteGraphics = new System.Windows.Forms.CheckBox();
            this.chkRiverBetweenBoundary = new System.Windows.Forms.CheckBox();
            this.chkArithmeticMean = new System.Windows.Forms.CheckBox();
            this.chkHarmonicMean = new System.Windows.Forms.CheckBox();
            this.label8 = new System.Windows.Forms.Label();
            this.cmbWaterTable = new System.Windows.Forms.ComboBox();
            this.chkDisplayCalculations = new System.Windows.Forms.CheckBox();
            this.cmbTributaries = new System.Windows.Forms.ComboBox();
            this.cmbTransGrid = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.ttTrib = new System.Windows.Forms.ToolTip(this.components);
            this.rbTransUseZero = new System.Windows.Forms.RadioButton();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label6 = new System.Windows.Forms.Label();
            this.cmbWell = new System.Windows.Forms.ComboBox();
            this.cmdCalculate = new System.Windows.Forms.Button();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.txtTransSubVal = new System.Windows.Forms.TextBox();
            this.rbTransSubValue = new System.Windows.Forms.RadioButton();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(32, 30);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(56, 23);
            this.label4.TabIndex = 11;
            this.label4.Text = "Boundary:";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmbBoundary
            // 
            this.cmbBoundary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbBoundary.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbBoundary.Location = new System.Drawing.Point(94, 30);
            this.cmbBoundary.Name = "cmbBoundary";
            this.cmbBoundary.Size = new System.Drawing.Size(168, 21);
            this.cmbBoundary.TabIndex = 10;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(40, 3);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(48, 23);
            this.label5.TabIndex = 9;
            this.label5.Text = "River:";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmbRiver
            // 
            this.cmbRiver.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbRiver.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRiver.Location = new System.Drawing.Point(94, 3);
            this.cmbRiver.Name = "cmbRiver";
            this.cmbRiver.Size = new System.Drawing.Size(168, 21);
            this.cmbRiver.TabIndex = 8;
            // 
            // chkUseShortestDist
            // 
            this.chkUseShortestDist.Location = new System.Drawing.Point(8, 19);
            this.chkUseShortestDist.Name = "chkUseShortestDist";
            this.chkUseShortestDist.Size = new System.Drawing.Size(216, 24);
            this.chkUseShortestDist.TabIndex = 12;
            this.chkUseShortestDist.Text = "Use Shortest Distance to Boundary";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(8, 56);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(80, 20);
            this.label7.TabIndex = 17;
            this.label7.Text = "Tributaries:";
            this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // chkDeleteGraphics
            // 
            this.chkDeleteGraphics.Location = new System.Drawing.Point(8, 99);
            this.chkDeleteGraphics.Name = "chkDeleteGraphics";
            this.chkDeleteGraphics.Size = new System.Drawing.Size(168, 24);
            this.chkDeleteGraphics.TabIndex = 18;
            this.chkDeleteGraphics.Text = "Delete Old Graphics";
            // 
            // chkRiverBetweenBoundary
            // 
            this.chkRiverBetweenBoundary.Checked = true;
            this.chkRiverBetweenBoundary.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkRiverBetweenBoundary.Location = new System.Drawing.Point(8, 46);
            this.chkRiverBetweenBoundary.Name = "chkRiverBetweenBoundary";
            this.chkRiverBetweenBoundary.Size = new System.Drawing.Size(216, 24);
            this.chkRiverBetweenBoundary.TabIndex = 21;
            this.chkRiverBetweenBoundary.Text = "Check for River Between Boundary.";
            // 
            // chkArithmeticMean
            // 
            this.chkArithmeticMean.Checked = true;
            this.chkArithmeticMean.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkArithmeticMean.Location = new System.Drawing.Point(12, 33);
            this.chkArithmeticMean.Name = "chkArithmeticMean";
            this.chkArithmeticMean.Size = new System.Drawing.Size(103, 24);
            this.chkArithmeticMean.TabIndex = 22;
            this.chkArithmeticMean.Text = "Arithmetic Mean";
            // 
            // chkHarmonicMean
            // 
            this.chkHarmonicMean.Checked = true;
            this.chkHarmonicMean.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkHarmonicMean.Location = new System.Drawing.Point(148, 33);
            this.chkHarmonicMean.Name = "chkHarmonicMean";
            this.chkHarmonicMean.Size = new System.Drawing.Size(103, 24);
            this.chkHarmonicMean.TabIndex = 23;
            this.chkHarmonicMean.Text = "Harmonic Mean";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(8, 79);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(80, 30);
            this.label8.TabIndex = 25;
            this.label8.Text = "Follow Water Table:";
            this.label8.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmbWaterTable
            // 
            this.cmbWaterTable.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbWaterTable.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbWaterTable.Location = new System.Drawing.Point(94, 85);
            this.cmbWaterTable.Name = "cmbWaterTable";
            this.cmbWaterTable.Size = new System.Drawing.Size(168, 21);
            this.cmbWaterTable.TabIndex = 24;
            this.cmbWaterTable.SelectedIndexChanged += new System.EventHandler(this.cmbWaterTable_SelectedIndexChanged);
            // 
            // chkDisplayCalculations
            // 
            this.chkDisplayCalculations.AutoSize = true;
            this.chkDisplayCalculations.Location = new System.Drawing.Point(8, 76);
            this.chkDisplayCalculations.Name = "chkDisplayCalculations";
            this.chkDisplayCalculations.Size = new System.Drawing.Size(160, 17);
            this.chkDisplayCalculations.TabIndex = 26;
            this.chkDisplayCalculations.Text = "Display Calculations in Excel";
            this.chkDisplayCalculations.UseVisualStyleBackColor = true;
            // 
            // cmbTributaries
            // 
            this.cmbTributaries.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbTributaries.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTributaries.Location = new System.Drawing.Point(94, 57);
            this.cmbTributaries.Name = "cmbTributaries";
            this.cmbTributaries.Size = new System.Drawing.Size(168, 21);
            this.cmbTributaries.TabIndex = 27;
            this.cmbTributaries.SelectedIndexChanged += new System.EventHandler(this.cmbTributaries_SelectedIndexChanged);
            // 
            // cmbTransGrid
            // 
            this.cmbTransGrid.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbTransGrid.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTransGrid.Location = new System.Drawing.Point(90, 6);
            this.cmbTransGrid.Name = "cmbTransGrid";
            this.cmbTransGrid.Size = new System.Drawing.Size(168, 21);
            this.cmbTransGrid.TabIndex = 28;
            this.cmbTransGrid.SelectedIndexChanged += new System.EventHandler(this.cmbTransGrid_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(9, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(75, 13);
            this.label3.TabIndex = 29;
            this.label3.Text = "Transmissivity:";
            // 
            // rbTransUseZero
            // 
            this.rbTransUseZero.AutoSize = true;
            this.rbTransUseZero.Checked = true;
            this.rbTransUseZero.Location = new System.Drawing.Point(22, 33);
            this.rbTransUseZero.Name = "rbTransUseZero";
            this.rbTransUseZero.Size = new System.Drawing.Size(185, 17);
            this.rbTransUseZero.TabIndex = 0;
            this.rbTransUseZero.TabStop = true;
            this.rbTransUseZero.Text = "Disregard this transmissivity value.";
            this.rbTransUseZero.UseVisualStyleBackColor = true;
            this.rbTransUseZero.CheckedChanged += new System.EventHandler(this.rbTransUseZero_CheckedChanged);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Location = new System.Drawing.Point(12, 3);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(281, 356);
            this.tabControl1.TabIndex = 30;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.groupBox2);
            this.tabPage1.Controls.Add(this.groupBox3);
            this.tabPage1.Controls.Add(this.label5);
            this.tabPage1.Controls.Add(this.cmbRiver);
            this.tabPage1.Controls.Add(this.cmbBoundary);
            this.tabPage1.Controls.Add(this.cmbTributaries);
            this.tabPage1.Controls.Add(this.label4);
            this.tabPage1.Controls.Add(this.label7);
            this.tabPage1.Controls.Add(this.label8);
            this.tabPage1.Controls.Add(this.cmbWaterTable);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(273, 330);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Layers";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.chkDisplayCalculations);
            this.groupBox2.Controls.Add(this.chkRiverBetweenBoundary);
            this.groupBox2.Controls.Add(this.chkUseShortestDist);
            this.groupBox2.Controls.Add(this.chkDeleteGraphics);
            this.groupBox2.Location = new System.Drawing.Point(10, 112);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(249, 134);
            this.groupBox2.TabIndex = 29;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Options";
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Controls.Add(this.label6);
            this.groupBox3.Controls.Add(this.cmbWell);
            this.groupBox3.Controls.Add(this.cmdCalculate);
            this.groupBox3.Location = new System.Drawing.Point(11, 252);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(248, 72);
            this.groupBox3.TabIndex = 28;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Add To Point Theme";
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(4, 16);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(48, 23);
            this.label6.TabIndex = 17;
            this.label6.Text = "Points:";
            this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmbWell
            // 
            this.cmbWell.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbWell.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbWell.Location = new System.Drawing.Point(64, 16);
            this.cmbWell.Name = "cmbWell";
            this.cmbWell.Size = new System.Drawing.Size(176, 21);
            this.cmbWell.TabIndex = 16;
            // 
            // cmdCalculate
            // 
            this.cmdCalculate.Location = new System.Drawing.Point(87, 42);
            this.cmdCalculate.Name = "cmdCalculate";
            this.cmdCalculate.Size = new System.Drawing.Size(75, 23);
            this.cmdCalculate.TabIndex = 15;
            this.cmdCalculate.Text = "Calculate";
            this.cmdCalculate.Click += new System.EventHandler(this.cmdCalculate_Click);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.groupBox1);
            this.tabPage2.Controls.Add(this.label3);
            this.tabPage2.Controls.Add(this.chkArithmeticMean);
            this.tabPage2.Controls.Add(this.cmbTransGrid);
            this.tabPage2.Controls.Add(this.chkHarmonicMean);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(273, 330);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Transmissivity";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.txtTransSubVal);
            this.groupBox1.Controls.Add(this.rbTransSubValue);
            this.groupBox1.Controls.Add(this.rbTransUseZero);
            this.groupBox1.Location = new System.Drawing.Point(6, 63);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(261, 103);
            this.groupBox1.TabIndex = 31;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "When zero or negative transmissivity values are encountered when calculating harm" +
                "onic mean:";
            // 
            // txtTransSubVal
            // 
            this.txtTransSubVal.Location = new System.Drawing.Point(45, 77);
            this.txtTransSubVal.Name = "txtTransSubVal";
            this.txtTransSubVal.Size = new System.Drawing.Size(54, 20);
            this.txtTransSubVal.TabIndex = 2;
            this.txtTransSubVal.Text = "0.0001";
            // 
            // rbTransSubValue
            // 
            this.rbTransSubValue.AutoSize = true;
            this.rbTransSubValue.Location = new System.Drawing.Point(22, 56);
            this.rbTransSubValue.Name = "rbTransSubValue";
            this.rbTransSubValue.Size = new System.Drawing.Size(229, 17);
            this.rbTransSubValue.TabIndex = 1;
            this.rbTransSubValue.TabStop = true;
            this.rbTransSubValue.Text = "Replace the negative value with this value:";
            this.rbTransSubValue.UseVisualStyleBackColor = true;
            this.rbTransSubValue.CheckedChanged += new System.EventHandler(this.rbTransSubValue_CheckedChanged);
            // 
            // CP
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(305, 371);
            this.Controls.Add(this.tabControl1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CP";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Transmissivity Calculator V3.23";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.CP_Closing);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }
		#endregion
        public IApplication Appl
        {
            get
            {
                return m_appl;
            }
            set
            {
                m_appl = value;
                // Setting Appl also sets Map to the document's focus map, which the layout view
                // shows as well.
                this.Map = (m_appl.Document as IMxDocument).FocusMap;
            }
        }
        /// <summary>
        /// Map can be replaced after construction; LoadCombos, ProcessWells and CalcTrans find
        /// layers through it, while CalcRiverDistTrib reads the document's focus map directly.
        /// </summary>
        public IMap Map
        {
            get
            {
                return m_map;
            }
            set
            {
                m_map = value;
            }
        }

        /// <summary>
        /// While this is non-null CalcTrans reuses it for every read, so a caller can clear it to
        /// have a new block built on the next call.
        /// </summary>
        public IPixelBlock GridPixelBlock
        {
            get
            {
                return m_pixelBlock;
            }
            set
            {
                m_pixelBlock = value;
            }
        }

        /// <summary>
        /// The Calculate button runs the full batch over the chosen point layer.
        /// </summary>
        private void cmdCalculate_Click(object sender, EventArgs e)
        {
            ProcessWells();
        }


        /// <summary>
        /// The combos are filled before LoadState so the saved layer names can be matched by
        /// FindStringExact; hydroUtils is created afterwards from the active document.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            LoadCombos();
            LoadState();
            // Instantiate the hydroUtils
            hydroUtils = new HydroUtils(m_appl.Document as IMxDocument);
            base.OnLoad(e);
        }

        /// <summary>
        /// Rebuilds the layer lists from the current map and puts "&lt;ignore&gt;" at index 0 of
        /// each list, so HasValue and the SelectedIndex &lt;= 0 checks treat the first entry as no
        /// choice.
        /// </summary>
        public void LoadCombos()
        {
            cmbTransGrid.Items.Clear();
            cmbRiver.Items.Clear();
            cmbBoundary.Items.Clear();
            cmbWell.Items.Clear();
            cmbWaterTable.Items.Clear();

            cmbTransGrid.Items.Add("<ignore>");
            cmbRiver.Items.Add("<ignore>");
            cmbBoundary.Items.Add("<ignore>");
            cmbTributaries.Items.Add("<ignore>");
            cmbWell.Items.Add("<ignore>");
            cmbWaterTable.Items.Add("<ignore>");

            // Only the map's top-level layers are visited, and layers whose Valid flag is false
            // are skipped.
            for (int i = 0; i < Map.LayerCount; i++)
            {
                ILayer pLayer = Map.get_Layer(i);

                if (pLayer != null && pLayer.Valid)
                {
                    IFeatureLayer pFL = pLayer as IFeatureLayer;

                    if (pFL != null)
                    {
                        // Each feature layer goes into the lists by shape: points become well
                        // candidates, polygons boundary candidates, and polylines may serve as
                        // river, tributary or boundary.
                        if (pFL.FeatureClass.ShapeType == ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint)
                        {
                            cmbWell.Items.Add(pFL.Name);
                        }
                        else if (pFL.FeatureClass.ShapeType == ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon)
                        {
                            cmbBoundary.Items.Add(pFL.Name);
                        }
                        else if (pFL.FeatureClass.ShapeType == ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolyline)
                        {
                            cmbRiver.Items.Add(pFL.Name);
                            cmbTributaries.Items.Add(pFL.Name);
                            cmbBoundary.Items.Add(pFL.Name);
                        }
                    }
                    else if ((pLayer is IRasterLayer) && !(pLayer is IGroupLayer))
                    {
                        cmbTransGrid.Items.Add(pLayer.Name);
                        cmbWaterTable.Items.Add(pLayer.Name);
                    }
                }
            }

            // Every list holds at least "<ignore>", so these selections pick it until LoadState
            // restores a saved choice.
            if (cmbTransGrid.Items.Count > 0)
                cmbTransGrid.SelectedIndex = 0;

            if (cmbBoundary.Items.Count > 0)
                cmbBoundary.SelectedIndex = 0;
            if (cmbTributaries.Items.Count > 0)
                cmbTributaries.SelectedIndex = 0;
            if (cmbWell.Items.Count > 0)
                cmbWell.SelectedIndex = 0;
            if (cmbWaterTable.Items.Count > 0)
                cmbWaterTable.SelectedIndex = 0;
        }

        /// <summary>
        /// Draws the point in black, then a red line to the point that
        /// ArcGIS_utils.GetShortestDistance reports on the chosen river layer and a blue line to
        /// the one it reports on the chosen boundary layer.
        /// </summary>
        public IDictionary ProcessPoint_new(double x, double y)
        {
            if (chkDeleteGraphics.Checked)
                ArcGIS_utils.DeleteGraphicsByName(m_appl.Document as IMxDocument, "Graphic", true);
            Hashtable results = new Hashtable() ;

            IPoint pLocation = new PointClass();
            pLocation.PutCoords(x, y);
            ArcGIS_utils.PlaceGraphicPoint(m_appl.Document as IMxDocument, pLocation, 0, 0, 0);
            
            ILayer pRiverLayer = null;
            if (HasValue(cmbRiver))
                pRiverLayer = ArcGIS_utils.GetLayer(Map, cmbRiver.Text);
            ILayer pBndLayer = null;
            if(HasValue(cmbBoundary))
                pBndLayer = ArcGIS_utils.GetLayer(Map, cmbBoundary.Text);

            IPoint riverIntersectionPt = null;
            CalculateRiverDist(pLocation, pRiverLayer, out riverIntersectionPt);
            ILine tmpRiverLine = new LineClass();
            tmpRiverLine.PutCoords(pLocation, riverIntersectionPt);
            ArcGIS_utils.PlaceGraphicLine(m_appl.Document as IMxDocument, tmpRiverLine, 255, 0, 0);
            IPoint boundaryIntersectionPt = null;
            CalculateBoundaryDist(pLocation, pBndLayer, out boundaryIntersectionPt);
            ILine tmpBndLine = new LineClass();
            tmpBndLine.PutCoords(pLocation, boundaryIntersectionPt);
            ArcGIS_utils.PlaceGraphicLine(m_appl.Document as IMxDocument, tmpBndLine, 0, 0, 255);
            return results;
        }
        /// <summary>
        /// Passes out only the point on the layer and discards the feature that GetShortestDistance
        /// also reports.
        /// </summary>
        private void CalculateBoundaryDist(IPoint pPoint, ILayer pBndLayer, out IPoint pNearestPtOnBoundary)
        {
            IFeature tmpFeat;
            ArcGIS_utils.GetShortestDistance(pBndLayer as IFeatureLayer, pPoint, out tmpFeat, out pNearestPtOnBoundary);
        }

        private void CalculateRiverDist(IPoint pPoint, ILayer pRiverLayer, out IPoint pNearestPtOnRiver)
        {
            IFeature tmpFeat;
            ArcGIS_utils.GetShortestDistance(pRiverLayer as IFeatureLayer, pPoint, out tmpFeat, out pNearestPtOnRiver);
        }


        /// <summary>
        /// Computes one well's results and returns them in a table keyed "rdist", "bdist", "trans",
        /// "harmT", "meanT" and "transList", which are the keys ProcessWells reads. Distances are
        /// in map units, and -1 in rdist, bdist or trans means the value was not found. A null
        /// return means the tributary route failed after showing a message, and ProcessWells ends
        /// its loop on it.
        /// </summary>
        public IDictionary ProcessPoint(double x, double y)
        {
            // With the box checked, graphics named "Graphic" are removed before this point's
            // graphics are drawn.
            if (chkDeleteGraphics.Checked)
                ArcGIS_utils.DeleteGraphicsByName(m_appl.Document as IMxDocument, "Graphic", true);
            Hashtable results = new Hashtable();

            IPoint pLocation = new PointClass();
            pLocation.PutCoords(x, y);
            ArcGIS_utils.PlaceGraphicPoint(m_appl.Document as IMxDocument, pLocation, 0, 0, 0);

            // -1 is the not-found marker for each result; each branch below overwrites only the
            // values it manages to compute.
            double rdist = -1;
            double bdist = -1;
            double trans = -1;
            double harmT = -1;
            double meanT = -1;

            ILayer pRiverLayer = null;
            ILayer pBndLayer = null;
            ILayer pWTLayer = null;
            IPolyline pRiverLine = null;
            IPolyline pBndLine = null;
            IPointCollection4 pRiverLineP4 = null;
            // Starts as an array of zeros and stays that way in branches that never call
            // CalcDistWT.
            double[] intersectDists = new double[2];
            List<double> tmpTransList;
            List<double> transList = new List<double>();
            object missing = System.Type.Missing;

            // Without a river layer nothing is measured: all distances stay -1 and the means are
            // computed from an empty list, giving 0.
            if (HasValue(cmbRiver))
            {
                pRiverLayer = ArcGIS_utils.GetLayer(Map, cmbRiver.Text);

                if (HasValue(cmbBoundary))
                {
                    pBndLayer = ArcGIS_utils.GetLayer(Map, cmbBoundary.Text);
                }

                double tribTrans =0;
                // TRIBS
                if (HasValue(cmbTributaries))
                {
                    ICurve pTribCurve = null;
                    IPoint pTribPoint = null;
                    double distAlong = 0;
                    // rdist here is the straight distance from the well to the chosen point on the
                    // nearest reachable tributary. pRiverLine is that two-point line, and
                    // pTribCurve is oriented so that its ToPoint is the end nearer the river.
                    rdist = CalcRiverDistTrib(x, y, pRiverLayer as IFeatureLayer, pBndLayer as IFeatureLayer, out pRiverLine, out pTribPoint, out pTribCurve, out distAlong);
                    if (pTribCurve != null)
                    {
                        IPoint tmpPoint = new PointClass();
                        double tmpDist = -1;
                        bool tmpBool = false;
                        // distAlong is measured again on the possibly reversed curve, so Length -
                        // distAlong is the stretch still to follow down the tributary. Example: a
                        // well 120 from the tributary, a tributary 900 long, hit 300 along it;
                        // rdist becomes 120 + 600 = 720 before the last leg to the river is added.
                        pTribCurve.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, pTribPoint, false, tmpPoint, ref distAlong, ref tmpDist, ref tmpBool);
                        rdist += pTribCurve.Length - distAlong;
                        IPolyline pLastLine = null;
                        double tmpRdist = 0;
                        // NOW FOLLOW THE DIRECTION OF FLOW ALONG A WATER TABLE SURFACE UNTIL YOU HIT THE RIVER.
                        if (!HasValue(cmbWaterTable))
                        {
                            // Without a water table, the last leg is the straight line from the
                            // tributary's end to the nearest river point. The boundary layer is
                            // passed too, so a boundary crossing on that line gives a negative
                            // result.
                            tmpRdist = CalcRiverDist(pTribCurve.ToPoint.X, pTribCurve.ToPoint.Y, pRiverLayer as IFeatureLayer, pBndLayer as IFeatureLayer, out pLastLine);
                            if (tmpRdist < 0)
                            {
                                MessageBox.Show("Unable to calculate the line from the end of the tributary line to the river.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return null;
                            }
                            else
                            {
                                rdist += tmpRdist;
                            }
                        }
                        else
                        {
                            pWTLayer = ArcGIS_utils.GetLayer(Map, cmbWaterTable.Text);
                            // With a water table, the last leg is traced from the tributary's end
                            // with no boundary layer passed, so BoundaryLayers holds only the
                            // river for that trace. Its samples are taken here whether or not the
                            // grid section below runs.
                            intersectDists = CalcDistWT(pTribCurve.ToPoint.X, pTribCurve.ToPoint.Y, pRiverLayer as IFeatureLayer, null, pWTLayer as IRasterLayer, out pLastLine);
                            CalcTrans(pLastLine, 0, false, out trans, out tmpTransList);
                            transList.AddRange(tmpTransList);
                            rdist += intersectDists[(int)enumFeatCode.RIVER];
                        }
                        // Samples are gathered in path order: well to tributary, then down the
                        // tributary from distAlong, then the last leg. skipFirst makes the later
                        // pieces start one pixel width past their start, so the junction reached
                        // at the end of the previous piece is not counted twice. The first call's
                        // trans is the grid value at the well.
                        if (HasValue(cmbTransGrid))
                        {
                            CalcTrans(pRiverLine, 0, false, out trans, out tmpTransList);
                            transList.AddRange(tmpTransList);
                            CalcTrans(pTribCurve, distAlong, true, out tribTrans, out tmpTransList);
                            transList.AddRange(tmpTransList);
                            if (!HasValue(cmbWaterTable))
                            {
                                CalcTrans(pLastLine, 0, true, out tribTrans, out tmpTransList);
                                transList.AddRange(tmpTransList);
                            }
                        }
                        // The boundary is measured from the well, directly away from the tributary
                        // point, using the well-to-tributary line rather than the last leg.
                        if (pRiverLine != null && !pRiverLine.IsEmpty && HasValue(cmbBoundary))
                        {
                            bdist = CalcBoundaryDist(pRiverLine, pBndLayer as IFeatureLayer, pRiverLayer as IFeatureLayer, out pBndLine, false);
                            if (pBndLine != null)
                            {
                                // Green marks the boundary point and the line to it.
                                ArcGIS_utils.PlaceGraphicPoint(m_appl.Document as IMxDocument, pBndLine.ToPoint, 100, 255, 100);
                                ArcGIS_utils.PlaceGraphicPolyLine(m_appl.Document as IMxDocument, pBndLine, 0, 255, 100);
                            }
                        }
                        pRiverLineP4 = pRiverLine as IPointCollection4;
                        pRiverLineP4.AddPoint(pLocation, ref missing, ref missing);
                        pRiverLineP4.AddPoint(pLastLine.ToPoint, ref missing, ref missing);
                    }
                }
                else
                {

                    // 2. RIVLAND Calculations
                    if (!HasValue(cmbWaterTable))
                    {
                        // Straight route: the nearest river point, which gives -1 and a null line
                        // when the straight line to it crosses the boundary layer.
                        rdist = CalcRiverDist(x, y, pRiverLayer as IFeatureLayer, pBndLayer as IFeatureLayer, out pRiverLine);
                        if (HasValue(cmbTransGrid) && !(pRiverLine == null || pRiverLine.IsEmpty))
                        {
                            // The harmT and meanT set here are replaced after the branches by
                            // values recomputed from transList.
                            CalcTrans(pRiverLine, out trans, out harmT, out meanT, out transList);
                        }
                    }
                    else
                    {
                        pWTLayer = ArcGIS_utils.GetLayer(Map, cmbWaterTable.Text);
                        // Water-table route: both distances come from CalcDistWT, whose river path
                        // may have many vertices, and its samples become transList.
                        intersectDists = CalcDistWT(x, y, pRiverLayer as IFeatureLayer, pBndLayer as IFeatureLayer, pWTLayer as IRasterLayer, out pRiverLine);
                        CalcTrans(pRiverLine, 0, false, out trans, out tmpTransList);
                        transList = tmpTransList;
                        rdist = intersectDists[(int)enumFeatCode.RIVER];
                        bdist = intersectDists[(int)enumFeatCode.BOUNDARY];
                    }
                    if (!(pRiverLine == null || pRiverLine.IsEmpty))
                    {
                        // Without a water table, the boundary is measured from the straight river
                        // line; with one, the value found by CalcDistWT is kept. When neither a
                        // water table nor a boundary is chosen, intersectDists is still all zeros,
                        // so bdist becomes 0, which ProcessWells stores as -1.
                        if (!HasValue(cmbWaterTable) && HasValue(cmbBoundary))
                        {
                            bdist = CalcBoundaryDist(pRiverLine, pBndLayer as IFeatureLayer, pRiverLayer as IFeatureLayer, out pBndLine, false);
                            if (pBndLine != null)
                            {
                                ArcGIS_utils.PlaceGraphicPoint(m_appl.Document as IMxDocument, pBndLine.ToPoint, 100, 255, 100);
                                ArcGIS_utils.PlaceGraphicPolyLine(m_appl.Document as IMxDocument, pBndLine, 0, 255, 100);
                            }
                        }
                        else
                            bdist = intersectDists[(int)enumFeatCode.BOUNDARY];
                    }
                }
            }
            // Calculate mean and harmonic mean trans
            double[] t = GetTransValues(transList);
            harmT = Math.Round(t[(int)enumTransCode.HARMONIC],1);
            meanT = Math.Round(t[(int)enumTransCode.MEAN],1);
            
            // Display results
            string unitStr;
            // Results are shown only when a river distance was found. The unit label follows the
            // map units (feet, otherwise metres), but the numbers themselves are unconverted map
            // units.
            if (rdist > 0)
            {
                unitStr = " m";
                if (Map.MapUnits == esriUnits.esriFeet)
                    unitStr = " ft";
                string resultStr = "Mean T: " + meanT.ToString() + " / Harmonic T:" + harmT.ToString();
                resultStr = resultStr + "\nRiver Distance: " + (Math.Round(rdist, 1)).ToString() + unitStr;
                resultStr = resultStr + "\nBoundary Distance: " + (Math.Round(bdist, 1)).ToString() + unitStr;
                IPoint pBalloonLoc = new PointClass();
                // The balloon is placed 100 map units east of the well.
                pBalloonLoc.PutCoords(pLocation.X + 100, pLocation.Y);
                ArcGIS_utils.PlaceBalloonText(m_appl.Document as IMxDocument, pBalloonLoc, resultStr, Color.PaleGoldenrod);


            }
            else
            {
                IPoint pBalloonLoc = new PointClass();
                pBalloonLoc.PutCoords(pLocation.X + 100, pLocation.Y);
                ArcGIS_utils.PlaceBalloonText(m_appl.Document as IMxDocument, pBalloonLoc, "No Results", Color.PaleGoldenrod);
            }
            // The per-sample list is dropped unless the spreadsheet output is wanted, so
            // ProcessWells records lists only in that case.
            if (!chkDisplayCalculations.Checked)
                transList = null;
            results["rdist"] = rdist;
            results["bdist"] = bdist;
            results["trans"] = trans;
            results["harmT"] = harmT;
            results["meanT"] = meanT;
            results["transList"] = transList;
            return results;
        }

        /// <summary>
        /// Finds the tributary the well drains to. For each tributary feature it takes the point
        /// nearest the well, then keeps the closest such point whose straight line from the well
        /// crosses neither the river nor the boundary. Returns that distance unrounded, or -1 when
        /// no tributary qualifies or either combo is on "&lt;ignore&gt;"; in the -1 case the out
        /// values stay null and distAlong stays -1.
        /// </summary>
        private double CalcRiverDistTrib(double x, double y, IFeatureLayer pRivLayer, IFeatureLayer pBndLayer,out IPolyline pRivLine, out IPoint pTribPoint, out ICurve pTribCurve, out double distAlong)
        {
            double ret = -1;
            pRivLine = null;
            pTribCurve = null;
            pTribPoint = null;
            distAlong = -1;
            if ((cmbTributaries.SelectedIndex <= 0) || (cmbRiver.SelectedIndex <= 0))
            {
                return ret;
            }

            IPoint pPt = new PointClass();
            pPt.PutCoords(x, y);

            IPoint pClosestPointToWP = null;
            double tmpDist;
            double minDist = double.PositiveInfinity;
            IProximityOperator pProxOp;
            object missing = System.Type.Missing;

            IPoint tmpPoint = new PointClass();
            // The tributary layer is looked up in the document's focus map, not through the Map
            // property.
            IMap tmpMap = (m_appl.Document as IMxDocument).FocusMap;
            ILayer pLayer = ArcGIS_utils.GetLayer(tmpMap, cmbTributaries.Text);
            IFeatureLayer pFLayer = pLayer as IFeatureLayer;
            IFeatureCursor pCursor = pFLayer.Search(null, false);

            IFeature pFeat = pCursor.NextFeature();
            IFeature closestFeat = null;
            while (pFeat != null)
            {
                tmpPoint = new PointClass();
                ICurve tmpCurve = pFeat.Shape as ICurve;
                double tmpAlong = 0;
                double tmpDistFrom = 0;
                bool tmpRT = false;

                // With asRatio true the along-curve value comes back as a ratio, but only the
                // nearest point tmpPoint is used from this query.
                tmpCurve.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, pPt, true, tmpPoint, ref tmpAlong, ref tmpDistFrom, ref tmpRT);
                IPoint pIntPoint = null;
                // A tributary point is rejected when the well's straight line to it meets the
                // river, or, failing that, meets the boundary.
                if (pRivLayer != null)
                {
                    pIntPoint = ArcGIS_utils.HasIntersection(m_appl.Document as IMxDocument, pPt, tmpPoint, pRivLayer, 0, true);
                }
                if ((pIntPoint == null) && pBndLayer != null)
                {
                    pIntPoint = ArcGIS_utils.HasIntersection(m_appl.Document as IMxDocument, pPt, tmpPoint, pBndLayer, 0, true);
                }


                if (pIntPoint == null)
                {
                    pProxOp = tmpPoint as IProximityOperator;
                    tmpDist = pProxOp.ReturnDistance(pPt);
                    if (tmpDist < minDist)
                    {
                        minDist = tmpDist;
                        IClone pClone = tmpPoint as IClone;
                        pClosestPointToWP = pClone.Clone() as IPoint;
                        closestFeat = pFeat;
                    }
                }
                pFeat = pCursor.NextFeature();

            }
            if (pClosestPointToWP != null)
            {
                ret = minDist;
                ArcGIS_utils.PlaceGraphicPoint(m_appl.Document as IMxDocument, pClosestPointToWP, 255, 255, 0);
                // ShapeCopy returns a copy, so reversing the curve below leaves the stored feature
                // untouched.
                IPolyline tmpClosestTrib = (IPolyline)closestFeat.ShapeCopy;
                pTribCurve = tmpClosestTrib;

                pTribPoint = pClosestPointToWP;

                pRivLine = new PolylineClass();
                IPointCollection4 tmpIPC4 = pRivLine as IPointCollection4;
                tmpIPC4.AddPoint(pPt, ref missing, ref missing);
                tmpIPC4.AddPoint(pClosestPointToWP, ref missing, ref missing);
                // The tributary is turned so its ToPoint is the end nearer the river: if the
                // FromPoint is closer, the curve is reversed. Example: FromPoint 50 from the river
                // and ToPoint 800 away, so the curve is reversed and the old FromPoint becomes the
                // ToPoint.
                double dFromPointToRiv = ArcGIS_utils.GetShortestDistance(pRivLayer, tmpClosestTrib.FromPoint);
                double dToPointToRiv = ArcGIS_utils.GetShortestDistance(pRivLayer, tmpClosestTrib.ToPoint);
                bool doReverse = (dFromPointToRiv < dToPointToRiv);
                if (doReverse)
                    pTribCurve.ReverseOrientation();

            }
            return ret;
        }

        /// <summary>
        /// Straight-line river distance. It scans every non-empty river feature for the point
        /// nearest (x, y) and then checks only that single nearest point. If the line to it crosses
        /// pBndLayer, the result is -1 with a null pClosestLine, and no second-nearest point is
        /// tried. Otherwise the well-to-river line is drawn in yellow and the distance is returned
        /// rounded to 0.1 map units.
        /// </summary>
        public double CalcRiverDist(double x, double y, IFeatureLayer pFLayer, IFeatureLayer pBndLayer, out IPolyline pClosestLine)
        {
            IPoint pPt = new PointClass();
            IPoint pLocation = new PointClass();
            pLocation.PutCoords(x, y);
            IPoint pClosestPoint = null;
            double tmpDist;
            double minDist = double.PositiveInfinity;
            IProximityOperator pProxOp;
            object missing = Type.Missing;

            IFeatureCursor pCursor = pFLayer.FeatureClass.Search(null, false);
            IFeature pFeat = pCursor.NextFeature();
            while (pFeat != null)
            {
                double tmpAlong = -1;
                double tmpDistFrom = -1;
                bool tmpRT = false;

                ICurve rivPolyline = pFeat.Shape as ICurve;
                if (!rivPolyline.IsEmpty)
                {
                    // pPt is reused for every feature, so only the winning point is cloned, which
                    // keeps later queries from changing it.
                    rivPolyline.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, pLocation, true, pPt, ref tmpAlong, ref tmpDistFrom, ref tmpRT);
                    pProxOp = pPt as IProximityOperator;
                    tmpDist = pProxOp.ReturnDistance(pLocation);
                    if (tmpDist < minDist)
                    {
                        minDist = tmpDist;
                        IClone pClone = pPt as IClone;
                        pClosestPoint = pClone.Clone() as IPoint;
                    }
                }
                pFeat = pCursor.NextFeature();
            }

            // check to make sure it doesn't intersect boundary layer on the way
            if (pClosestPoint != null)
            {
                IPoint pIntPt = null;
                if (pBndLayer != null)
                    pIntPt = ArcGIS_utils.HasIntersection(m_appl.Document as IMxDocument, pLocation, pClosestPoint, pBndLayer, 0.0, true);
                if (pIntPt != null)
                {
                    pClosestPoint = null;
                }
            }
            if (pClosestPoint == null)
            {
                pClosestLine = null;
            }
            else
            {
                pClosestLine = new PolylineClass();
                IPointCollection4 tmpIPC4 = pClosestLine as IPointCollection4;
                tmpIPC4.AddPoint(pLocation, ref missing, ref missing);
                tmpIPC4.AddPoint(pClosestPoint, ref missing, ref missing);
                ArcGIS_utils.PlaceGraphicPoint(m_appl.Document as IMxDocument, pLocation, 255, 255, 0);
                ArcGIS_utils.PlaceGraphicPoint(m_appl.Document as IMxDocument, pClosestPoint, 255, 255, 0);
                ArcGIS_utils.PlaceGraphicPolyLine(m_appl.Document as IMxDocument, pClosestLine, 255, 255, 0);
                return Math.Round(minDist, 1);
            }
            return -1;
        }

        /// <summary>
        /// Returns distances indexed by enumFeatCode, with RIVER starting at -1 and BOUNDARY at -2.
        /// The -2 survives only when whichLayer is the river index and no boundary layer was given.
        /// pRiverLine is the traced path when it has more than two points, the line from
        /// CalcRiverDist when it has two or fewer, and otherwise stays an empty polyline.
        /// </summary>
        public double[] CalcDistWT(double x, double y, IFeatureLayer pRivLayer, IFeatureLayer pBndLayer, IRasterLayer pWTLayer, out IPolyline pRiverLine)
        {
            double[] ret = new double[2];
            ret[(int)enumFeatCode.RIVER] = -1;
            ret[(int)enumFeatCode.BOUNDARY] = -2;
            object missing = Type.Missing;
            pRiverLine = new PolylineClass();
            IPointCollection4 pRiverLineP4 = null;
            IPoint pStart = new PointClass();
            pStart.PutCoords(x, y);
            // make sure out variables don't have anything in them.
            hydroUtils.BoundaryLayers.Clear();
            hydroUtils.BoundaryLayers.Add(pRivLayer as IGeoFeatureLayer);
            if (pBndLayer != null)
            {
                hydroUtils.BoundaryLayers.Add(pBndLayer as IGeoFeatureLayer);
            }
            List<IPoint> pPath;
            IPolyline pBndLine;
            IPoint pFrom;
            IPoint pTo;
            double d;
            IPoint boundaryPoint = null;
            int whichLayer;

            // The first trace runs down the water-table slope from the well until it reaches one
            // of the layers in BoundaryLayers, with the river first in the list, at the index of
            // enumFeatCode.RIVER; that index in whichLayer means the trace ended on the river.
            hydroUtils.FollowAspect(pStart, true, -1, out pPath, out boundaryPoint, out whichLayer);
            if (boundaryPoint != null)
            {
                // A trace that ended somewhere other than the river is only drawn in red; the
                // river distance stays -1 and the boundary branch below is skipped.
                if (whichLayer != (int)enumFeatCode.RIVER)
                {
                    // A trace that did not reach the river is drawn segment by segment in red,
                    // then emptied.
                    if (pPath.Count > 0)
                    {
                        pFrom = pPath[0];
                        for (int i = 1; i < pPath.Count; i++)
                        {
                            pTo = pPath[i];
                            ILine pLine = new LineClass();
                            pLine.PutCoords(pFrom, pTo);
                            ArcGIS_utils.PlaceGraphicLine(m_appl.Document as IMxDocument, pLine,255,0,0);
                            pFrom = pTo;
                        }
                    }
                    pPath.Clear();
                }
                else
                {
                    if (pPath.Count <= 2)
                    {
                        // Use the direct line, it's the same.
                        ret[(int)enumFeatCode.RIVER] = CalcRiverDist(pStart.X, pStart.Y, pRivLayer, pBndLayer, out pRiverLine);
                    }
                    else
                    {
                        // Longer paths become a polyline through every traced vertex, and its
                        // unrounded length is the river distance.
                        pRiverLineP4 = pRiverLine as IPointCollection4;
                        for (int i = 0; i < pPath.Count; i++)
                        {
                            pRiverLineP4.AddPoint(pPath[i], ref missing, ref missing);

                        }
                        ret[(int)enumFeatCode.RIVER] = pRiverLine.Length;
                    }
                }
            }
            // The boundary distance depends on the river result: a trace that did not end on
            // the river sets both distances to -1.
            if ((whichLayer == (int)enumFeatCode.RIVER) && (pBndLayer != null))// not calc until we have river intersection.
            {
                List<IPoint> pPathB = new List<IPoint>();
                // Flow mode: FollowAspect runs again from the well with its second argument false,
                // and the path it returns becomes the boundary route.
                if (!chkUseShortestDist.Checked)
                {// Follow the DIRECTION OF FLOW until the boundary is intersected.
                    if (!chkRiverBetweenBoundary.Checked)
                    {
                        // With the box unchecked, the river slot is set to null so the second
                        // trace is not stopped by the river; the boundary keeps index 1.
                        hydroUtils.BoundaryLayers[(int)enumFeatCode.RIVER] = null;
                    }
                    int firstFlowDir = -1;
                    // A two-point river path gives the second trace a starting direction. The
                    // path's angle in radians becomes degrees (for example π/2 becomes 90), and
                    // ArcGIS_utils.GetFlowDirFromAngle turns that into the code passed on;
                    // otherwise the code stays -1.
                    if (pPath.Count == 2)
                    {
                        ILine tmpLine = new LineClass();
                        tmpLine.PutCoords(pStart, pPath[pPath.Count - 1]);
                        double angle = 180 * tmpLine.Angle / Math.PI;
                        firstFlowDir = ArcGIS_utils.GetFlowDirFromAngle(angle);
                    }
                    hydroUtils.FollowAspect(pStart, false, firstFlowDir, out pPathB, out boundaryPoint, out whichLayer);
                    pFrom = pPathB[0];
                    d = 0;
                    // The boundary distance is the sum of the straight segment lengths along the
                    // traced path, drawn in cyan. Example: points (0,0), (30,40), (30,100) give 50
                    // + 60 = 110.
                    for (int i = 1; i < pPathB.Count; i++)
                    {
                        pTo = pPathB[i];
                        ILine pLine = new LineClass();
                        pLine.PutCoords(pFrom, pTo);
                        ArcGIS_utils.PlaceGraphicLine(m_appl.Document as IMxDocument, pLine,0,255,255);
                        IProximityOperator pProx = pFrom as IProximityOperator;
                        d += pProx.ReturnDistance(pTo);
                        pFrom = pTo;
                    }
                    ret[(int)enumFeatCode.BOUNDARY] = d;
                    // If the trace stopped before reaching the boundary, the gap is closed by a
                    // straight boundary search from the last traced point and added to the traced
                    // length; when that search finds no boundary, the distance is -1.
                    if ((boundaryPoint == null) && (pBndLayer != null) && (pPathB.Count > 0))
                    {
                        // extend line out to point of intersection on boundary
                        IPoint tmpFirstPoint = pPathB[pPathB.Count - 1];
                        // The line runs from the trace's last point to the river end of the river
                        // path. CalcBoundaryDist measures from a line's FromPoint directly away
                        // from its ToPoint, so this extends the trace straight on, away from the
                        // river.
                        IPolyline line = new PolylineClass();
                        IPointCollection4 lineP4 = line as IPointCollection4;
                        lineP4.AddPoint(tmpFirstPoint, ref missing, ref missing);
                        lineP4.AddPoint(pPath[pPath.Count-1], ref missing, ref missing);

                        // The extension's length is added to the traced length, and the boundary
                        // point is appended to pPathB. Example: a traced 110 plus 45 straight on
                        // gives 155.
                        double dToBoundary = CalcBoundaryDist(line,pBndLayer,pRivLayer,out pBndLine,false);
                        if (pBndLine == null)
                            ret[(int)enumFeatCode.BOUNDARY] = -1;
                        else
                        {
                            ArcGIS_utils.PlaceGraphicPolyLine(m_appl.Document as IMxDocument, pBndLine, 0, 255, 255);

                            IPoint pTmpPoint = new PointClass();
                            pBndLine.QueryToPoint(pTmpPoint);
                            pPathB.Add(pTmpPoint);
                            ret[(int)enumFeatCode.BOUNDARY] += dToBoundary;
                        }
                    }
                    else if ((pPathB.Count <= 2) && (pBndLayer != null))
                    {
                        // When the trace did reach a boundary but has at most two points, the
                        // traced length is replaced by the straight-on distance from the river
                        // line.
                        ret[(int)enumFeatCode.BOUNDARY] = CalcBoundaryDist(pRiverLine, pBndLayer, pRivLayer, out pBndLine,false);
                    }
                }
                else
                {// Use the SHORTEST DISTANCE TO BOUNDARY.
                    // Shortest mode gives CalcBoundaryDist a line from the well to the last river
                    // path point, so it measures from the well with that river point as its
                    // reference.
                    if (pPath.Count > 0)
                    {
                        IPolyline line = new PolylineClass();
                        IPointCollection4 lineP4 = line as IPointCollection4;
                        lineP4.AddPoint(pStart, ref missing, ref missing);
                        lineP4.AddPoint(pPath[pPath.Count - 1], ref missing, ref missing);
                        if (pBndLayer != null)
                        {
                            ret[(int)enumFeatCode.BOUNDARY] = CalcBoundaryDist(line, pBndLayer, pRivLayer, out pBndLine, false);
                            if ((pBndLine != null) && !(pBndLine.IsEmpty))
                            {
                                pPathB.Add(pStart);
                                IPoint pTmpPoint = new PointClass();
                                pBndLine.QueryToPoint(pTmpPoint);
                                pPathB.Add(pTmpPoint);
                                ArcGIS_utils.PlaceGraphicPolyLine(m_appl.Document as IMxDocument, pBndLine, 0, 255, 255);
                            }
                        }
                    }
                }
            }
            else if (whichLayer != (int)enumFeatCode.RIVER)
            {
                ret[(int)enumFeatCode.RIVER] = -1;
                ret[(int)enumFeatCode.BOUNDARY] = -1;
            }
            return ret;
        }
        /// <summary>
        /// Measures the boundary distance from pRivLine.FromPoint, the well, and uses ToPoint, the
        /// river point, only for direction. Returns the distance rounded to 0.1 map units, with
        /// pClosestLine running from the well to the boundary point. When nothing qualifies it
        /// returns -1 and pClosestLine is null. Polygon layers are measured on their outlines.
        /// </summary>
        public double CalcBoundaryDist(IPolyline pRivLine, IFeatureLayer pBoundaryLayer, IFeatureLayer pRiverLayer, out IPolyline pClosestLine, bool displayGraphics)
        {
            pClosestLine = null;
            if (pRivLine == null)
                return -1;

            ILine lineFromPtA = new LineClass();
            // Unit vector from the river point back to the well. Example: well (0,0) and river
            // (30,40) give (-0.6,-0.8), so farThere is (-60000,-80000), 100000 units straight away
            // from the river.
            double dx = pRivLine.FromPoint.X - pRivLine.ToPoint.X;
            double dy = pRivLine.FromPoint.Y - pRivLine.ToPoint.Y;
            double mag = Math.Sqrt(dx * dx + dy * dy);
            dx = dx / mag;
            dy = dy / mag;
            IPoint farThere = new PointClass();
            farThere.PutCoords(pRivLine.FromPoint.X + (dx * 100000), pRivLine.FromPoint.Y + (dy * 100000));
            lineFromPtA.PutCoords(pRivLine.FromPoint, farThere);
            LineClass perpLine = new LineClass();
            IPoint on = new PointClass();
            // on and off lie 1000000 units either side of the well, at right angles to the river
            // direction; in the example above they are (800000,-600000) and (-800000,600000). The
            // line through them, halfPlane, is used only by the fallback search further down.
            on.PutCoords(pRivLine.FromPoint.X - (dy * 1000000), pRivLine.FromPoint.Y + (dx * 1000000));
            IPoint off = new PointClass();
            off.PutCoords(pRivLine.FromPoint.X - (dy * (-1000000)), pRivLine.FromPoint.Y + (dx * (-1000000)));

            perpLine.PutCoords(on, off);
            IPointCollection tmpPC = new PolylineClass();

            object ioMissing = Type.Missing;
            tmpPC.AddPoint(perpLine.FromPoint, ref ioMissing, ref ioMissing);
            tmpPC.AddPoint(perpLine.ToPoint, ref ioMissing, ref ioMissing);
            IPolyline halfPlane = tmpPC as IPolyline;
            halfPlane.SpatialReference = (pRiverLayer as IGeoDataset).SpatialReference;

            IPointCollection tmpPC2 = new PolylineClass();
            tmpPC2.AddPoint(lineFromPtA.FromPoint, ref ioMissing, ref ioMissing);
            tmpPC2.AddPoint(lineFromPtA.ToPoint, ref ioMissing, ref ioMissing);
            IPolyline lineFromPtB = tmpPC2 as IPolyline;

            IFeatureCursor pCursor = pBoundaryLayer.FeatureClass.Search(null, false);
            IFeature pFeat = pCursor.NextFeature();
            IPolyline tmpLine;
            IPoint onPt = new PointClass();
            IPoint pClosestPoint = null;
            IPoint pClosestPointToWP = null;
            double minDist = double.PositiveInfinity;
            double tmpDist;
            ITopologicalOperator2 pTopo;

            while (pFeat != null)
            {
                // Polygon features are reduced to their outlines so both modes work on lines.
                if (pBoundaryLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolygon)
                {
                    // ShapeCopy is used so that Boundary and Simplify work on a copy, not on the
                    // stored shape.
                    ITopologicalOperator2 pTopologicalOperator2 = pFeat.ShapeCopy as ITopologicalOperator2;
                    tmpLine = pTopologicalOperator2.Boundary as IPolyline;
                }
                else
                {
                    tmpLine = (IPolyline)pFeat.ShapeCopy;
                }
                pTopo = tmpLine as ITopologicalOperator2;
                // IsKnownSimple is cleared so Simplify actually checks the geometry; the intersect
                // below is tried only when the result is simple.
                pTopo.IsKnownSimple = false;
                pTopo.Simplify();
                // Unless shortest distance is chosen, the boundary distance is measured straight
                // on, directly away from the river. Among the crossing points of all features, the
                // one nearest the well is kept.
                if (!chkUseShortestDist.Checked)
                {
                    if (pTopo.IsSimple)
                    {
                        // A zero-dimension intersect gives the points where the ray crosses this
                        // feature. The nearest of them is compared with the best so far, so across
                        // all features the crossing nearest the well wins.
                        IPointCollection pIntersect = pTopo.Intersect(lineFromPtB, esriGeometryDimension.esriGeometry0Dimension) as IPointCollection;
                        if ((pIntersect != null) && (pIntersect.PointCount > 0)
                            && ((pIntersect as IProximityOperator).ReturnDistance(pRivLine.FromPoint) < minDist))
                        {

                            // Calculate the distance from the intersection point to the fromPoint of the river line.
                            IProximityOperator pProx2 = pIntersect as IProximityOperator;
                            // choose the point with the SMALLEST distance to the FromPoint of the river line.
                            minDist = pProx2.ReturnDistance(pRivLine.FromPoint);
                            // ReturnNearestPoint picks, among this feature's crossings, the one
                            // nearest the well.
                            pClosestPoint = pProx2.ReturnNearestPoint(pRivLine.FromPoint, esriSegmentExtension.esriNoExtension);
                            IClone pClone = pClosestPoint as IClone;
                            pClosestPointToWP = pClone.Clone() as IPoint;                       
                        }
                    }
                }
                else
                {
                    double tmpAlong = -1;
                    double tmpDistFrom = -1;
                    bool tmpRT = false;
                    // Shortest mode takes the point of the feature's original shape nearest the
                    // well, with the distance to it in tmpDistFrom.
                    ICurve tmpCurve = pFeat.Shape as ICurve;
                    onPt = new PointClass();
                    tmpCurve.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, pRivLine.FromPoint, true, onPt, ref tmpAlong, ref tmpDistFrom, ref tmpRT);

                    // A candidate must be nearer than the best so far, and
                    // ArcGIS_utils.IsInSameHalfPlane must return false for it against the river
                    // line. With chkRiverBetweenBoundary checked, it is also dropped when the
                    // well's line to it crosses the river.
                    if ((tmpDistFrom < minDist) && (!ArcGIS_utils.IsInSameHalfPlane(pRivLine, onPt)))
                    {
                        // Check to see if there is an intersection between the river and the point on the boundary.
                        IPoint pIntPoint = null;
                        if (chkRiverBetweenBoundary.Checked)
                        {
                            pIntPoint = ArcGIS_utils.HasIntersection(m_appl.Document as IMxDocument, pRivLine.FromPoint, onPt, pRiverLayer, 0, true);
                        }
                        if (pIntPoint == null)
                        {
                            minDist = tmpDistFrom;
                            IClone pClone = onPt as IClone;
                            pClosestPointToWP = pClone.Clone() as IPoint;
                            if (displayGraphics)
                            {
                                ILine tmpLine2 = new LineClass();
                                tmpLine2.FromPoint = pRivLine.FromPoint;
                                tmpLine2.ToPoint = onPt;
                                ArcGIS_utils.PlaceGraphicLine(m_appl.Document as IMxDocument, tmpLine2, 255, 0, 0);
                                ArcGIS_utils.IsInSameHalfPlane(pRivLine, onPt);
                            }
                            
                        }

                    }

                }
                pFeat = pCursor.NextFeature();
                System.GC.Collect();
            }

            // If neither mode found a point, every segment of every boundary feature is tested
            // with ArcGIS_utils.TestNearestPoint against the well, the river line and halfPlane.
            // The nearest accepted point is kept, under the same river-crossing check.
            if (pClosestPointToWP == null)
            {
                // Lets check the ENTIRE boundary, not just the half plane
                pCursor = pBoundaryLayer.FeatureClass.Search(null, false);
                pFeat = pCursor.NextFeature();
                while (pFeat != null)
                {                   
                    if (pBoundaryLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolygon)
                    {
                        ITopologicalOperator2 pTopologicalOperator2 = pFeat.ShapeCopy as ITopologicalOperator2;
                        tmpLine = pTopologicalOperator2.Boundary as IPolyline;
                    }
                    else
                    {
                        tmpLine = (IPolyline)pFeat.ShapeCopy;
                    }
                    pTopo = tmpLine as ITopologicalOperator2;
                    pTopo.IsKnownSimple = false;
                    pTopo.Simplify();
                    IPointCollection pBndPoints = (IPointCollection)tmpLine;
                    // Each pair of consecutive vertices becomes a two-point polyline, giving
                    // PointCount - 1 segments; a ring of 5 vertices gives 4.
                    for (int j = 0; j < pBndPoints.PointCount - 1; j++)
                    {
                        IPointCollection tmpLinePC = new PolylineClass();
                        tmpLinePC.AddPoint(pBndPoints.get_Point(j), ref ioMissing, ref ioMissing);
                        tmpLinePC.AddPoint(pBndPoints.get_Point(j + 1), ref ioMissing, ref ioMissing);

                        ILine lineFromPtClosest = new LineClass();
                        lineFromPtClosest.PutCoords(pRivLine.FromPoint, pRivLine.ToPoint);

                        IPolyline line2 = tmpLinePC as IPolyline;
                        if (ArcGIS_utils.TestNearestPoint(pRivLine.FromPoint, lineFromPtClosest, halfPlane, line2, out tmpDist, out pClosestPoint))
                            if (tmpDist < minDist)
                            {
                                IPoint pIntPoint = null;
                                if (chkRiverBetweenBoundary.Checked)
                                {
                                    pIntPoint = ArcGIS_utils.HasIntersection(m_appl.Document as IMxDocument, pRivLine.FromPoint, pClosestPoint, pRiverLayer, 0, true);
                                }
                                if (pIntPoint == null)
                                {
                                    minDist = tmpDist;
                                    IClone pClone = pClosestPoint as IClone;
                                    pClosestPointToWP = pClone.Clone() as IPoint;
                                    if (displayGraphics)
                                    {
                                        ILine tmpLine3 = new LineClass();
                                        tmpLine3.FromPoint = pRivLine.FromPoint;
                                        tmpLine3.ToPoint = onPt;
                                        ArcGIS_utils.PlaceGraphicLine(m_appl.Document as IMxDocument, tmpLine3, 255, 0, 0);
                                    }
                                }
                            }
                    }
                    pFeat = pCursor.NextFeature();
                    System.GC.Collect();
                }
            }
            // The distance stays in map units; ProcessWells applies UnitConv when writing it.
            if (pClosestPointToWP != null)
            {
                pClosestLine = new PolylineClass();
                IPointCollection4 pClosestIPC4 = pClosestLine as IPointCollection4;
                pClosestIPC4.AddPoint(pRivLine.FromPoint, ref ioMissing, ref ioMissing);
                pClosestIPC4.AddPoint(pClosestPointToWP, ref ioMissing, ref ioMissing);
            }
            else
            {
                pClosestLine = null;
                minDist = -1;

            }
            return Math.Round(minDist, 1);
        }
        /// <summary>
        /// Samples the whole line from its start and derives the harmonic and arithmetic means of
        /// those samples through GetTransValues.
        /// </summary>
        public bool CalcTrans(ICurve pRivLine, out double trans, out double harmT, out double meanT, out List<double> transList)
        {
            bool bret = CalcTrans(pRivLine, 0, false, out trans, out transList);
            double[] t = GetTransValues(transList);
            harmT = t[(int)enumTransCode.HARMONIC];
            meanT = t[(int)enumTransCode.MEAN];
            return bret;
        }

        /// <summary>
        /// Reads the transmissivity grid at the line's FromPoint into trans. It then steps along
        /// the line one cell width at a time from startDist, adds the grid value at each step to
        /// transList, and draws each sample point with its running number. It returns false, with
        /// trans -1 and an empty list, for a null or zero-length line or when no grid layer is
        /// found.
        /// </summary>
        public bool CalcTrans(ICurve pTransLine, double startDist, bool skipFirst, out double trans, out List<double> transList)
        {
            trans = -1;
            transList = new List<double>();
            if ((pTransLine != null) && (pTransLine.Length > 0))
                {
                // trans is read at the line's FromPoint only; for the straight and water-table
                // routes that point is the well.
                IPoint pStart = pTransLine.FromPoint;
   
                IRasterLayer pTransGridRL = ArcGIS_utils.GetRasterLayerFromTOC(Map, cmbTransGrid.Text);
                // With no transmissivity grid chosen there is nothing to sample.
                if (pTransGridRL == null)
                    return false;
                IRaster pTransGrid = pTransGridRL.Raster;
                IRasterProps pTransProps = pTransGrid as IRasterProps;
                IEnvelope pEnv = pTransProps.Extent;
                double minX = pEnv.XMin;
                double maxX = pEnv.XMax;
                double minY = pEnv.YMin;
                double maxY = pEnv.YMax;
                double width = pTransProps.Width;
                double height = pTransProps.Height;
                // Cell size in map units comes from the raster extent; e.g. an extent 1000 wide
                // with 100 columns gives dx = 10.
                double dx = (maxX - minX) / width;
                double dy = (maxY - minY) / height;
                IPnt pUpperLeft = new DblPntClass();
                // pUpperLeft, 1 by 1, is the size passed to CreatePixelBlock, so each Read fetches
                // a single cell.
                pUpperLeft.SetCoords(1, 1);
                IPnt pRowCol = new DblPntClass();
                // CONVERT COORDINATES FROM MAP TO 1-BASED RASTER COORDINATES.
                pRowCol.X = (pStart.X - minX) / dx;
                // Rows count down from the top. With minX 1000, maxY 5000 and 10-unit cells, the
                // point (1055, 4975) maps to X 5.5 and Y 2.5.
                pRowCol.Y = (maxY - pStart.Y) / dy;

		// CREATE THE PIXELBLOCK OBJECT TO START WITH IF ONE DOESN'T EXIST
                if (GridPixelBlock == null)
                {
                    // The block is built from band 0 and cached in GridPixelBlock for all later
                    // calls and lines.
                    IRasterBandCollection pBands = pTransGrid as IRasterBandCollection;
                    IRasterBand pBand = pBands.Item(0);
                    IRawPixels pRawPixels = pBand as IRawPixels;
                    GridPixelBlock = pRawPixels.CreatePixelBlock(pUpperLeft);
                }
                // Read fills the cached block from the grid at pRowCol, and GetVal(0, 0, 0) takes
                // its only cell on plane 0.
                pTransGrid.Read(pRowCol, GridPixelBlock);
                object tmpVal = GridPixelBlock.GetVal(0, 0, 0);

                if (tmpVal != null)
                {
                    trans = Convert.ToDouble(tmpVal);
                    // A negative grid value at the start point becomes -1, the same marker used
                    // when nothing is read, and the value is then rounded to 0.1.
                    if (trans < 0)
                    {
                        trans = -1;
                    }
                    trans = Math.Round(trans, 1);
                }
                if (pTransLine != null && !(pTransLine.IsEmpty))
                {
                    double dtrans = pTransLine.Length;
                    if ((pTransLine != null) && (pTransLine.Length > 0))
                    {
                        // Samples fall at startDist, startDist + dx, and so on, while the distance
                        // before each step is at most Length - dx/2. Example: Length 35, dx 10,
                        // startDist 0 gives samples requested at 0, 10, 20, 30 and 40, the last
                        // past the end; with skipFirst the first sample is at 10.
                        double dDist = dx; // set it to the pixel width.                         
                        double tmpDist = startDist - dDist;
                        if (skipFirst)
                            tmpDist += dDist;
                        IPoint qtPoint = new PointClass();
                        while (tmpDist <= pTransLine.Length - (dx/2))// fudge factor
                        {
                            tmpDist += dDist;
                            // sample on the line here.
                            pTransLine.QueryPoint(esriSegmentExtension.esriNoExtension, tmpDist, false, qtPoint);

                            pRowCol.X = (qtPoint.X - minX) / dx;
                            pRowCol.Y = (maxY - qtPoint.Y) / dy;
                            pTransGrid.Read(pRowCol, GridPixelBlock);
                            tmpVal = GridPixelBlock.GetVal(0, 0, 0);
                            if (tmpVal != null)
                            {
                                // Values are stored here unrounded and unfiltered; zero and
                                // negative ones are handled in GetTransValues.
                                double tmpVal2 = Convert.ToDouble(tmpVal);
                                transList.Add(tmpVal2);

                            }
                            // The point and label colours follow the fraction of the line sampled so far.
                            ArcGIS_utils.PlaceGraphicPoint(m_appl.Document as IMxDocument, qtPoint, (int)((tmpDist / pTransLine.Length) * 255), 255, 0, 100, "Graphic");
                            ArcGIS_utils.PlaceGraphicText(m_appl.Document as IMxDocument, qtPoint, transList.Count.ToString(), (int)((tmpDist / pTransLine.Length) * 255), 0, 0);
                        }
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
         
        }
    /// <summary>
    /// Positive samples count as they are. A zero or negative sample is dropped when the disregard
    /// button is on, and replaced by the substitute value when the other button is on and that
    /// value parses to more than 0. Example: samples 10, 40 and 0 with disregard give count 2, sum
    /// 50 and reciprocal sum 0.125, so the mean is 25 and the harmonic mean 2 / 0.125 = 16. With
    /// substitute 0.0001 the count is 3 and the reciprocal sum 10000.125, so the harmonic mean
    /// rounds to 0 and the mean to 16.7.
    /// </summary>
    public double[] GetTransValues(List<double> transList)
    {
        // Sized from and indexed by enumTransCode: the arithmetic and harmonic means, the plain sum
        // and the sum of reciprocals; POINT stays 0.
        double[] trans = new double[Enum.GetValues(typeof(enumTransCode)).GetLength(0)];
        double totT = 0;
        double totIT = 0;
        double subVal = 0;
        int tmpCount = 0;

        // TryParse runs only when the substitute button is checked; with disregard checked, subVal
        // stays 0, which turns substitution off below. A failed parse also leaves 0, so the
        // warning reports 0 and non-positive samples are dropped.
        bool illegalSubVal = (rbTransSubValue.Checked && !(double.TryParse(txtTransSubVal.Text, out subVal)));

        if (illegalSubVal)
        {
            MessageBox.Show("Illegal transmissivity value for zero value, defaulting to " + subVal + ".", "Illegal Transmissivity Value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        foreach (double d in transList)
        {
            if (d > 0)
            {
                totT += d;
                totIT += 1 / d;
                tmpCount += 1;
            }
            else if (subVal > 0)
            {
                totIT += 1 / subVal;

                totT += subVal;
                tmpCount += 1;
            }
        }
        trans[(int)enumTransCode.HARMONIC] = 0;
        trans[(int)enumTransCode.MEAN] = 0;
        // Both means stay 0 for an empty list or for one with no usable samples.
        if (totIT > 0)
            trans[(int)enumTransCode.HARMONIC] = Math.Round(tmpCount / totIT, 1);
        if (totT > 0 && tmpCount > 0)
            trans[(int)enumTransCode.MEAN] = Math.Round(totT / tmpCount, 1);
        // SUM and HARM_SUM keep the raw totals, including substituted values, unrounded.
        trans[(int)enumTransCode.HARM_SUM] = totIT;
        trans[(int)enumTransCode.SUM] = totT;
        return trans;
    }
    public double UnitConv
    {
        get
        {
            return unitConv;
        }
        set
        {
            unitConv = value;
        }
    }
    /// <summary>
    /// Batch entry point for the Calculate button. It saves the panel state, refreshes the
    /// water-table raster and adds the output fields. It then processes the selected features, or
    /// all features when none is selected, writing into the fields named by GetFieldNames plus "T"
    /// and "totdist". It returns without processing when the point layer is not found.
    /// </summary>
    public void ProcessWells()
    {
        this.SaveState();
        UpdateWaterTableLayer();

        IFeatureLayer pFLWell = ArcGIS_utils.GetLayer(Map, cmbWell.Text) as IFeatureLayer;
        if (pFLWell != null)
        {

            AddWellFields(pFLWell);
        }
        else
            return;
        // Feet and unknown map units both scale stored distances by 1 / 0.3048, about 3.2808, so
        // 100 map units are written as 328.08. Other units leave UnitConv at whatever value it
        // already had, which is 1.0 until one of these branches has run.
        if (Map.DistanceUnits == esriUnits.esriFeet)
        {
            UnitConv = 1.0 / 0.3048;
        }
        else if (m_map.DistanceUnits == esriUnits.esriUnknownUnits)
        {
            UnitConv = 1.0/0.3048;
        }

        IFeatureSelection pSelCheck = pFLWell as IFeatureSelection;
        ISelectionSet pSelSet = pSelCheck.SelectionSet;
        ICursor pCursor;
        // The selection is tried first. If it yields no feature, the whole feature class is
        // searched and cnt becomes the full feature count.
        pSelSet.Search(null, false, out pCursor);
        IFeatureCursor pFC = pCursor as IFeatureCursor;

        IFeature pFeat = pFC.NextFeature();
        int cnt = pSelSet.Count;
        if (pFeat == null)
        {
            pFC = pFLWell.FeatureClass.Search(null, false);
            pFeat = pFC.NextFeature();
            cnt = pFLWell.FeatureClass.FeatureCount(null);
        }
        string rdist_name;
        string bdist_name;
        string harmT_name;
        string meanT_name;
        GetFieldNames(out rdist_name, out bdist_name, out harmT_name, out meanT_name);
        IPoint pWP;
        IDictionary results;
        // Maps each point's FID to its sample list; it is filled only when chkDisplayCalculations
        // kept transList.
        Dictionary<long, List<double>> tmpDict = new Dictionary<long, List<double>>();
        int counter = 0;

        while (pFeat != null)
        {
            counter++;
            // DoEvents lets the status bar message and the graphics repaint during a long batch.
            System.Windows.Forms.Application.DoEvents();
            Appl.StatusBar.set_Message(0,"Processing point "+counter.ToString()+" of "+cnt.ToString());
            pWP = pFeat.ShapeCopy as IPoint;

            ArcGIS_utils.PlaceGraphicPoint(m_appl.Document as IMxDocument, pWP, 0, 0, 255);

            results = ProcessPoint(pWP.X, pWP.Y);
            // A null result ends the loop, but the spreadsheet step and the final message still
            // run.
            if (results == null)
            {
                break;
            }
            int tmpFieldPos;
            // River distances are multiplied by UnitConv when they are written.
            tmpFieldPos = pFeat.Fields.FindField(rdist_name);// calc field
            // A negative river distance is the failure marker -1 and is stored unconverted.
            pFeat.set_Value(tmpFieldPos, (double)results["rdist"] < 0 ? -1 : (double)results["rdist"] * UnitConv);
            tmpFieldPos = pFeat.Fields.FindField(bdist_name);
            // Only a positive boundary distance is written; 0, -1 and -2 all become -1. totdist,
            // when the layer has it, is the sum of the river and boundary distances, converted.
            if ((double)results["bdist"] > 0)
            {
                pFeat.set_Value(tmpFieldPos, (double)results["bdist"] * UnitConv);
                tmpFieldPos = pFeat.Fields.FindField("totdist");// calc field
                if (tmpFieldPos > 0)
                    pFeat.set_Value(tmpFieldPos, ((double)results["rdist"] + (double)results["bdist"]) * UnitConv);
            }
            else
            {
                pFeat.set_Value(tmpFieldPos, -1);
                tmpFieldPos = pFeat.Fields.FindField("totdist");// calc field
                if (tmpFieldPos > 0)
                    pFeat.set_Value(tmpFieldPos, -1);
            }
            tmpFieldPos = pFeat.Fields.FindField("T");// calc field
            // T is the grid value at the well itself, written without unit conversion.
            pFeat.set_Value(tmpFieldPos, (double)results["trans"]);
            // Mean fields are written only for the boxes that are checked, matching the fields
            // AddWellFields created. A missing field stops the batch with a message before this
            // feature is stored.
            if (chkHarmonicMean.Checked)
            {
                tmpFieldPos = pFeat.Fields.FindField(harmT_name);// calc field
                if (tmpFieldPos >= 0)
                    pFeat.set_Value(tmpFieldPos, (double)results["harmT"]);
                else
                {
                    MessageBox.Show("Couldn't find field harmT in output layer.");
                    return;
                }
            }
            if (chkArithmeticMean.Checked)
            {
                tmpFieldPos = pFeat.Fields.FindField(meanT_name);// calc field
                if (tmpFieldPos > 0)
                    pFeat.set_Value(tmpFieldPos, (double)results["meanT"]);
                else
                {
                    MessageBox.Show("Couldn't find field meanT in output layer.");
                    return;
                }
            }
            if (results.Contains("transList"))
            {
                List<double> tmpList = (List<double>)results["transList"];
                if (tmpList != null)
                {
                    // Sample lists are kept by FID, which becomes the column header in the CSV.
                    tmpFieldPos = pFeat.Fields.FindField("FID");// record field
                    if (tmpFieldPos >= 0)
                        tmpDict[(long)(int)pFeat.get_Value(tmpFieldPos)] = tmpList;
                }
            }
                
            // Store writes this feature's edited values back to the feature class.
            pFeat.Store();
            pFeat = pFC.NextFeature();
        }
        // Writes a CSV to the temp folder with one column per point: a header row of FIDs, then a
        // row i holding each point's i-th sample or an empty cell. Example: FID 3 with samples 5
        // and 6 and FID 7 with sample 8 give '3,7,', '5,8,', '6,,', and then ',,' once every list
        // is exhausted. The file is then opened by starting excel.exe through the shell.
        if (chkDisplayCalculations.Checked)
        {
            string excelPath = Path.GetTempPath();
            string outputFile = excelPath + "\\output.csv";
            StreamWriter pWriter = new System.IO.StreamWriter(outputFile);

            foreach (long key in tmpDict.Keys)
            {
                pWriter.Write(key.ToString() + ",");
            }
            pWriter.WriteLine();
            int count = 0;
            while (count >= 0)
            {
                string tmpString = "";
                bool allDone = true;
                foreach (long key in tmpDict.Keys)
                {
                    if (tmpDict[key].Count > count)
                    {
                        tmpString += tmpDict[key][count];
                        allDone = false;
                    }
                    tmpString += ",";
                }
                pWriter.WriteLine(tmpString);
                if (allDone)
                    count = -1;
                else
                    count++;
            }
            pWriter.Close();
            Process pProcess = new Process();
            pProcess.StartInfo = new System.Diagnostics.ProcessStartInfo();
            pProcess.StartInfo.Arguments = "\"" + outputFile + "\"";
            pProcess.StartInfo.FileName = "excel.exe";
            pProcess.StartInfo.UseShellExecute = true;
            pProcess.Start();
        }
        MessageBox.Show("Finished.");
    }
    /// <summary>
    /// The field names encode the options used, so runs with different settings write to different
    /// columns. _wt marks a chosen water table and _t chosen tributaries. B gets _wt (water table,
    /// flow mode), _180 (no water table, flow mode) or nothing (shortest distance). Example: a
    /// water table and tributaries in flow mode give R_wt_t, B_wt_t, Tharm_wt_t and Tmean_wt_t;
    /// nothing chosen gives R, B_180, Tharm and Tmean.
    /// </summary>
    public void GetFieldNames(out string rdist_name, out string bdist_name, out string harmT_name, out string meanT_name)
    {
        string ts = "";
        if (HasValue(cmbTributaries))
            ts = "_t";
        rdist_name = "R";
        if (HasValue(cmbWaterTable))
            rdist_name += "_wt";
        rdist_name += ts;
        bdist_name = "B";
        if (HasValue(cmbWaterTable) && !(this.chkUseShortestDist.Checked))
            bdist_name += "_wt";
        else if (!(this.chkUseShortestDist.Checked))
            bdist_name += "_180";
        bdist_name += ts;
        harmT_name = "Tharm";
        meanT_name = "Tmean";
        if (HasValue(cmbWaterTable))
        {
            harmT_name += "_wt";
            meanT_name += "_wt";
        }
        harmT_name += ts;
        meanT_name += ts;
    }

    /// <summary>
    /// Adds each output field only when FindField reports it missing, as a double with precision 10
    /// and scale 2, so repeated runs with the same options reuse existing columns. The mean fields
    /// are added only for checked boxes, matching what ProcessWells writes.
    /// </summary>
    public void AddWellFields(IFeatureLayer pWellLayer)
    {
        IFeatureClass pWDClassEdit = pWellLayer.FeatureClass;
        IFieldEdit pField;
        string rdist_name;
        string bdist_name;
        string meanT_name;
        string harmT_name;
        GetFieldNames(out rdist_name, out bdist_name, out harmT_name, out meanT_name);
        if (pWDClassEdit.Fields.FindField(rdist_name) == -1)
        {
            pField = new FieldClass() as IFieldEdit;
            pField.Name_2 = rdist_name;
            pField.Type_2 = esriFieldType.esriFieldTypeDouble;
            pField.Precision_2 = 10;
            pField.Length_2 = 11;
            pField.Scale_2 = 2;
            pWDClassEdit.AddField(pField);
        }
        if (pWDClassEdit.Fields.FindField(bdist_name) == -1)
        {
            pField = new FieldClass() as IFieldEdit;
            pField.Name_2 = bdist_name;
            pField.Type_2 = esriFieldType.esriFieldTypeDouble;
            pField.Precision_2 = 10;
            pField.Length_2 = 11;
            pField.Scale_2 = 2;
            pWDClassEdit.AddField(pField);
        }
        if (pWDClassEdit.Fields.FindField("T") == -1)
        {
            pField = new FieldClass() as IFieldEdit;
            pField.Name_2 = "T";
            pField.Type_2 = esriFieldType.esriFieldTypeDouble;
            pField.Precision_2 = 10;
            pField.Length_2 = 11;
            pField.Scale_2 = 2;
            pWDClassEdit.AddField(pField);
        }
        if (chkHarmonicMean.Checked == true)
        {

            if (pWDClassEdit.Fields.FindField(harmT_name) == -1)
            {
                pField = new FieldClass() as IFieldEdit;
                pField.Name_2 = harmT_name;
                pField.Type_2 = esriFieldType.esriFieldTypeDouble;
                pField.Precision_2 = 10;
                pField.Length_2 = 11;
                pField.Scale_2 = 2;
                pWDClassEdit.AddField(pField);
            }
        }
        if (chkArithmeticMean.Checked == true)
        {
            if (pWDClassEdit.Fields.FindField(meanT_name) == -1)
            {
                pField = new FieldClass() as IFieldEdit;
                pField.Name_2 = meanT_name;
                pField.Type_2 = esriFieldType.esriFieldTypeDouble;
                pField.Precision_2 = 10;
                pField.Length_2 = 11;
                pField.Scale_2 = 2;
                pWDClassEdit.AddField(pField);
            }
        }
    }

        /// <summary>
        /// Hands the chosen water-table raster to hydroUtils only when the flag shows the combo has
        /// changed since the last hand-over.
        /// </summary>
        public void UpdateWaterTableLayer()
        {
            if (waterTableLayerNeedsUpdate)
            {
                hydroUtils.WaterTableRL = ArcGIS_utils.GetLayer(Map, cmbWaterTable.Text) as IRasterLayer;
                waterTableLayerNeedsUpdate = false;
            }
        }

        /// <summary>
        /// The mean checkboxes are enabled only when a transmissivity grid is chosen, and the
        /// substitute text box follows its radio button.
        /// </summary>
        public void SetUI()
        {
            chkArithmeticMean.Enabled = HasValue(cmbTransGrid);
            chkHarmonicMean.Enabled = HasValue(cmbTransGrid);
            updateTransSubUI();
        }
        /// <summary>
        /// A combo counts as chosen unless it shows "&lt;ignore&gt;" or nothing. This reads Text,
        /// while CalcRiverDistTrib checks SelectedIndex &gt; 0 instead.
        /// </summary>
        private bool HasValue(ComboBox cmb)
        {
            return cmb.Text != "<ignore>" && cmb.Text != "";
        }
        /// <summary>
        /// Stores the combos as layer names and the checkboxes as "1" or "0" under a key in the
        /// current user's registry hive; LoadState reads the same value names.
        /// </summary>
        public void SaveState()
        {
            RegistryKey key;
            // CreateSubKey opens the key if it already exists and creates it otherwise, so saving
            // works on first use.
            key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\PELRIMEX\\AWAS_ARCGIS");
            if (key != null)
            {
                key.SetValue("TransGrid", cmbTransGrid.Text);
                key.SetValue("River", cmbRiver.Text);
                key.SetValue("Boundary", cmbBoundary.Text);
                key.SetValue("Tributaries", cmbTributaries.Text);
                key.SetValue("WaterTableGrid", cmbWaterTable.Text);
                key.SetValue("PointTheme", cmbWell.Text);
                key.SetValue("UseShortestDist", (chkUseShortestDist.Checked?"1":"0"));
                key.SetValue("CheckRiverBetweenBoundary", (chkRiverBetweenBoundary.Checked ? "1" : "0"));
                key.SetValue("DeleteOldGraphics", (chkDeleteGraphics.Checked ? "1" : "0"));
                key.SetValue("ArithmeticMean", (chkArithmeticMean.Checked ? "1" : "0"));
                key.SetValue("HarmonicMean", (chkHarmonicMean.Checked ? "1" : "0"));
                key.SetValue("TransmissivityKeepZeroVals", (rbTransUseZero.Checked ? "1" : "0"));
                key.Close();
            }
        }
        /// <summary>
        /// Restores a saved layer name only when it is still in the freshly filled combo; otherwise
        /// the "&lt;ignore&gt;" entry chosen by LoadCombos stays.
        /// </summary>
        public void LoadState()
        {
            RegistryKey key;
            // With nothing saved yet there is no key, and the panel keeps its defaults.
            key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\PELRIMEX\\AWAS_ARCGIS");
            if (key != null)
            {
                int idx;
                idx = cmbTransGrid.FindStringExact(Convert.ToString(key.GetValue("TransGrid")));
                if (idx >= 0)
                {
                    cmbTransGrid.SelectedIndex = idx;
                }
                idx = cmbRiver.FindStringExact(Convert.ToString(key.GetValue("River")));
                if (idx >= 0)
                {
                    cmbRiver.SelectedIndex = idx;
                }
                idx = cmbBoundary.FindStringExact(Convert.ToString(key.GetValue("Boundary")));
                if (idx >= 0)
                {
                    cmbBoundary.SelectedIndex = idx;
                }
                idx = cmbTributaries.FindStringExact(Convert.ToString(key.GetValue("Tributaries")));
                if (idx >= 0)
                {
                    cmbTributaries.SelectedIndex = idx;
                }
                idx = cmbWaterTable.FindStringExact(Convert.ToString(key.GetValue("WaterTableGrid")));
                if (idx >= 0)
                {
                    cmbWaterTable.SelectedIndex = idx;
                }
                idx = cmbWell.FindStringExact(Convert.ToString(key.GetValue("PointTheme")));
                if (idx >= 0)
                {
                    cmbWell.SelectedIndex = idx;
                }
                // Convert.ToString of a missing value gives an empty string, so any absent flag
                // leaves its box unchecked.
                chkUseShortestDist.Checked = (Convert.ToString(key.GetValue("UseShortestDist")) == "1" ? true : false);
                chkRiverBetweenBoundary.Checked = (Convert.ToString(key.GetValue("CheckRiverBetweenBoundary")) == "1" ? true : false);
                chkDeleteGraphics.Checked = (Convert.ToString(key.GetValue("DeleteOldGraphics")) == "1" ? true : false);
                chkArithmeticMean.Checked = (Convert.ToString(key.GetValue("ArithmeticMean")) == "1" ? true : false);
                chkHarmonicMean.Checked = (Convert.ToString(key.GetValue("HarmonicMean")) == "1" ? true : false);
                // Any value other than "1", including one that was never saved, checks the
                // substitute-value button in its place.
                rbTransUseZero.Checked = (Convert.ToString(key.GetValue("TransmissivityKeepZeroVals")) == "1" ? true : false);
                rbTransSubValue.Checked = !rbTransUseZero.Checked;
                key.Close();
            }
            // SetUI runs whether or not a key was found, so control enabling always matches the
            // restored combos.
            SetUI();
        }


        /// <summary>
        /// Closing the panel clears the application's current tool.
        /// </summary>
        private void CP_Closing(object sender, CancelEventArgs e)
        {
            Appl.CurrentTool = null;
        }

        private void cmbTransGrid_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetUI();
        }

        private void cmbTributaries_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetUI();
        }

        /// <summary>
        /// Only marks the raster stale; the hand-over to hydroUtils waits for the next ProcessWells
        /// call.
        /// </summary>
        private void cmbWaterTable_SelectedIndexChanged(object sender, EventArgs e)
        {
            waterTableLayerNeedsUpdate = true;
        }

        private void rbTransUseZero_CheckedChanged(object sender, EventArgs e)
        {
            updateTransSubUI();
        }

        private void rbTransSubValue_CheckedChanged(object sender, EventArgs e)
        {
            updateTransSubUI();
        }
        private void updateTransSubUI()
        {
            txtTransSubVal.Enabled = rbTransSubValue.Checked;
        }
}
}
