/*
 * Runs a Windows Forms front end for a SQL Server text archive: entries are typed into the left
 * text box, and entry lists or search results are rendered as HTML into a local page file that an
 * embedded web browser shows. Every database call goes through a Dal_ method that builds its own
 * connection from asConn, opens it for one stored procedure and closes it afterwards. Render
 * methods rewrite the page file, and their callers then navigate the browser to it. Links in that
 * page are about: URLs, which the NavigateComplete2 handler turns into view, remove, search-page
 * and list-page actions. The fields ixPage, sWordSearch and lPageUnit carry paging and search
 * state between the handlers and the procedures.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Text;
using System.Reflection;    // For Assembly
namespace pritaZa
{
	/// <summary>
	/// The single form of the program: it holds the controls, the database calls and the HTML
	/// rendering.
	/// </summary>
	public class frmAppTest : System.Windows.Forms.Form
	{
        //--------------------------VARs
        //--SQL service configuration
        private int lPageUnit;
        /// <summary>
        /// Connection string for every Dal_ call, built once by Dal_ConnStrBuild.
        /// </summary>
        private string asConn;
        /// <summary>
        /// Largest number of characters sent to the database in one call by Dal_EntryAddText. It is
        /// set in Dal_ConnStrBuild.
        /// </summary>
        private int CHUNKSTRINGSIZE;
        //--HTML render
        private int ixPage = 0;
        private string sCurrentPath;
        /// <summary>
        /// Trimmed search text. It is kept after a search so that later search-page links rerun the
        /// same query.
        /// </summary>
        private string sWordSearch = "";
        /// <summary>
        /// HTML list shown on an empty search and under the error message. It is built in
        /// Dal_ConnStrBuild.
        /// </summary>
        private string sMemo = "";

        private System.Windows.Forms.GroupBox grpLeft;
		private System.Windows.Forms.TextBox txtSubmit;
		private System.Windows.Forms.Label lblSign;
		private System.Windows.Forms.Label lblEntryNum;
		private System.Windows.Forms.TextBox txtSearch;
		private System.Windows.Forms.Button btnSearch;
		private AxSHDocVw.AxWebBrowser axWebBrowser;
		private System.Windows.Forms.Button btnNewView;
		private System.Windows.Forms.Button btnList;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label lblTotal;
		private System.Windows.Forms.Label lblIndexed;
		private System.Windows.Forms.Label lblIndexing;
		private System.Windows.Forms.LinkLabel btnLnk;
		private System.Windows.Forms.GroupBox grpRight;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.Button btnIndex;
		/// Required designer variable.
		private System.ComponentModel.Container components = null;

		public frmAppTest()
		{
			// The controls must exist before SwapAddView and the event wiring below touch them.
			InitializeComponent();

            // Sets asConn, lPageUnit and CHUNKSTRINGSIZE, which the database calls below depend
            // on.
            Dal_ConnStrBuild();

            string asRunningDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string s = asRunningDir+"\\ax.htm";
			sCurrentPath = "file://"+s;
			// The render methods open ax.htm with FileMode.Truncate, which needs an existing file,
			// so an empty one is created here.
			if (!File.Exists(s))
			{
				FileStream fileStream= new FileStream(s,FileMode.CreateNew);
				fileStream.Close();
			}
			// Starts in add mode: the entry number is blank and the button reads "Add New Entry".
			SwapAddView(0);
			//Events
			btnNewView.Click += new System.EventHandler(this.btnNewView_Click);
			btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
			btnList.Click += new System.EventHandler(this.btnList_Click);
			btnIndex.Click += new System.EventHandler(this.btnIndex_Click);
			btnLnk.LinkClicked +=new LinkLabelLinkClickedEventHandler(btnLnk_LinkClicked);
			axWebBrowser.NavigateComplete2 += new AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(axWebBrowser_NavigateComplete2);

            try
            {
				string ss = asRunningDir+"\\DB_Attach.bat";
                // The database is queried only after the batch file has attached it. Any failure to
                // start it or to query the database falls to RenderAppError, which disables the buttons.
                Process p2 = Process.Start(ss);
                p2.WaitForExit();
                // The list opens on page Dal_MaxPageNum, and that same number is marked as the
                // current page.
                ixPage = Dal_MaxPageNum();
                RenderEntryList(Dal_DtEntryList(ixPage));
            }
            catch
            {
                RenderAppError();
            }

			// The browser shows whatever the try block left in ax.htm: the entry list or the error
			// message.
			axWebBrowser.Navigate(sCurrentPath);

		}

		/// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing )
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmAppTest));
			this.grpLeft = new System.Windows.Forms.GroupBox();
			this.btnLnk = new System.Windows.Forms.LinkLabel();
			this.lblEntryNum = new System.Windows.Forms.Label();
			this.lblSign = new System.Windows.Forms.Label();
			this.txtSubmit = new System.Windows.Forms.TextBox();
			this.btnNewView = new System.Windows.Forms.Button();
			this.grpRight = new System.Windows.Forms.GroupBox();
			this.btnIndex = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.lblIndexed = new System.Windows.Forms.Label();
			this.lblTotal = new System.Windows.Forms.Label();
			this.lblIndexing = new System.Windows.Forms.Label();
			this.btnList = new System.Windows.Forms.Button();
			this.axWebBrowser = new AxSHDocVw.AxWebBrowser();
			this.btnSearch = new System.Windows.Forms.Button();
			this.txtSearch = new System.Windows.Forms.TextBox();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.grpLeft.SuspendLayout();
			this.grpRight.SuspendLayout();
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser)).BeginInit();
			this.SuspendLayout();
			// 
			// grpLeft
			// 
			this.grpLeft.Controls.Add(this.btnLnk);
			this.grpLeft.Controls.Add(this.lblEntryNum);
			this.grpLeft.Controls.Add(this.lblSign);
			this.grpLeft.Controls.Add(this.txtSubmit);
			this.grpLeft.Controls.Add(this.btnNewView);
			this.grpLeft.Dock = System.Windows.Forms.DockStyle.Left;
			this.grpLeft.Location = new System.Drawing.Point(0, 0);
			this.grpLeft.Name = "grpLeft";
			this.grpLeft.Size = new System.Drawing.Size(213, 342);
			this.grpLeft.TabIndex = 3;
			this.grpLeft.TabStop = false;
			this.grpLeft.Text = "New/View";
			// 
			// btnLnk
			// 
			this.btnLnk.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.btnLnk.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.btnLnk.Location = new System.Drawing.Point(9, 301);
			this.btnLnk.Name = "btnLnk";
			this.btnLnk.Size = new System.Drawing.Size(184, 33);
			this.btnLnk.TabIndex = 5;
			this.btnLnk.TabStop = true;
			this.btnLnk.Text = "www.evsatro.example";
			this.btnLnk.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// lblEntryNum
			// 
			this.lblEntryNum.Location = new System.Drawing.Point(20, 16);
			this.lblEntryNum.Name = "lblEntryNum";
			this.lblEntryNum.Size = new System.Drawing.Size(135, 14);
			this.lblEntryNum.TabIndex = 4;
			// 
			// lblSign
			// 
			this.lblSign.Location = new System.Drawing.Point(8, 16);
			this.lblSign.Name = "lblSign";
			this.lblSign.Size = new System.Drawing.Size(13, 15);
			this.lblSign.TabIndex = 3;
			this.lblSign.Text = "#";
			// 
			// txtSubmit
			// 
			this.txtSubmit.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.txtSubmit.Location = new System.Drawing.Point(5, 38);
			this.txtSubmit.MaxLength = 300000;
			this.txtSubmit.Multiline = true;
			this.txtSubmit.Name = "txtSubmit";
			this.txtSubmit.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtSubmit.Size = new System.Drawing.Size(204, 233);
			this.txtSubmit.TabIndex = 3;
			this.txtSubmit.Text = "";
			// 
			// btnNewView
			// 
			this.btnNewView.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnNewView.Location = new System.Drawing.Point(38, 281);
			this.btnNewView.Name = "btnNewView";
			this.btnNewView.Size = new System.Drawing.Size(120, 19);
			this.btnNewView.TabIndex = 4;
			// 
			// grpRight
			// 
			this.grpRight.Controls.Add(this.btnIndex);
			this.grpRight.Controls.Add(this.panel1);
			this.grpRight.Controls.Add(this.lblIndexing);
			this.grpRight.Controls.Add(this.btnList);
			this.grpRight.Controls.Add(this.axWebBrowser);
			this.grpRight.Controls.Add(this.btnSearch);
			this.grpRight.Controls.Add(this.txtSearch);
			this.grpRight.Dock = System.Windows.Forms.DockStyle.Fill;
			this.grpRight.Location = new System.Drawing.Point(213, 0);
			this.grpRight.Name = "grpRight";
			this.grpRight.Size = new System.Drawing.Size(293, 342);
			this.grpRight.TabIndex = 4;
			this.grpRight.TabStop = false;
			this.grpRight.Text = "Search";
			// 
			// btnIndex
			// 
			this.btnIndex.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.btnIndex.Location = new System.Drawing.Point(65, 281);
			this.btnIndex.Name = "btnIndex";
			this.btnIndex.Size = new System.Drawing.Size(72, 19);
			this.btnIndex.TabIndex = 100;
			this.btnIndex.Text = "Index Now";
			// 
			// panel1
			// 
			this.panel1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel1.Controls.Add(this.lblIndexed);
			this.panel1.Controls.Add(this.lblTotal);
			this.panel1.Location = new System.Drawing.Point(152, 281);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(119, 48);
			this.panel1.TabIndex = 99;
			// 
			// lblIndexed
			// 
			this.lblIndexed.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.lblIndexed.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblIndexed.Location = new System.Drawing.Point(9, 25);
			this.lblIndexed.Name = "lblIndexed";
			this.lblIndexed.Size = new System.Drawing.Size(94, 13);
			this.lblIndexed.TabIndex = 8;
			this.lblIndexed.Text = "Indexed:";
			this.lblIndexed.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblTotal
			// 
			this.lblTotal.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.lblTotal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblTotal.Location = new System.Drawing.Point(9, 8);
			this.lblTotal.Name = "lblTotal";
			this.lblTotal.Size = new System.Drawing.Size(93, 13);
			this.lblTotal.TabIndex = 7;
			this.lblTotal.Text = "Total:";
			this.lblTotal.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblIndexing
			// 
			this.lblIndexing.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.lblIndexing.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblIndexing.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblIndexing.Location = new System.Drawing.Point(65, 315);
			this.lblIndexing.Name = "lblIndexing";
			this.lblIndexing.Size = new System.Drawing.Size(72, 14);
			this.lblIndexing.TabIndex = 6;
			this.lblIndexing.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// btnList
			// 
			this.btnList.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btnList.Location = new System.Drawing.Point(247, 14);
			this.btnList.Name = "btnList";
			this.btnList.Size = new System.Drawing.Size(39, 18);
			this.btnList.TabIndex = 2;
			this.btnList.Text = "List";
			// 
			// axWebBrowser
			// 
			this.axWebBrowser.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.axWebBrowser.ContainingControl = this;
			this.axWebBrowser.Enabled = true;
			this.axWebBrowser.Location = new System.Drawing.Point(6, 38);
			this.axWebBrowser.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWebBrowser.OcxState")));
			this.axWebBrowser.Size = new System.Drawing.Size(283, 229);
			this.axWebBrowser.TabIndex = 2;
			this.axWebBrowser.TabStop = false;
			// 
			// btnSearch
			// 
			this.btnSearch.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btnSearch.Location = new System.Drawing.Point(191, 14);
			this.btnSearch.Name = "btnSearch";
			this.btnSearch.Size = new System.Drawing.Size(50, 18);
			this.btnSearch.TabIndex = 1;
			this.btnSearch.Text = "Search";
			// 
			// txtSearch
			// 
			this.txtSearch.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.txtSearch.Location = new System.Drawing.Point(6, 14);
			this.txtSearch.Name = "txtSearch";
			this.txtSearch.Size = new System.Drawing.Size(177, 20);
			this.txtSearch.TabIndex = 0;
			this.txtSearch.Text = "Exchange forgiveness with me";
			// 
			// splitter1
			// 
			this.splitter1.Location = new System.Drawing.Point(213, 0);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(2, 342);
			this.splitter1.TabIndex = 5;
			this.splitter1.TabStop = false;
			// 
			// frmAppTest
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(506, 342);
			this.Controls.Add(this.splitter1);
			this.Controls.Add(this.grpRight);
			this.Controls.Add(this.grpLeft);
			this.Name = "frmAppTest";
			this.Text = "Full Text Care (FTC) Demo For MSDE/MS SQL Server    www.evsatro.example";
			this.grpLeft.ResumeLayout(false);
			this.grpRight.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// The main entry point for the application.
		[STAThread]
		static void Main() 
		{
			// STAThread is needed for the ActiveX web browser control hosted on the form.
			Application.Run(new frmAppTest());
		}
	
		//------------------------------------------------------------------------
		//----ADO.NET
		private void Dal_ConnStrBuild()
		{
            CHUNKSTRINGSIZE = 3000; //Any change should consider the paired value
                                    //in up_EntryAddStringChunk
            asConn = System.Configuration.ConfigurationSettings.AppSettings["CONNSTR"];
            // Convert.ToInt32 turns a missing (null) setting into 0.
            lPageUnit = System.Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["PAGEUNIT"]);

            // Each occurrence of "blank" in the configured string is replaced by this computer's
            // name.
            asConn = asConn.Replace("blank", System.Environment.MachineName);

            sMemo = "<font size=2>" +
                "<li>Easy and Fast</li>" +
                "<li>Multiple languages</li>" +
                "<li>Running on MSDE and MS SQL server</li>" +
                "<li>No hidden services."+
                "You control the whole procedure</li>" +
                "<li>Get the Full Text Care(FTC) Learning Kit"+
                " from www.evsatro.example</li>";
		}
		//----
		//------------------------------------------------------------------------
		//-----DATABASE-TABLE-END
		//-------------------------------------------------------------------------
		//-----DATABASE-SP-BEGIN
		private void Dal_EntryReadyToIndex(int _ixArchiveEntry)
		{
			// Runs after all text chunks of the entry are stored (see btnNewView_Click).
			SqlConnection conn = new SqlConnection();
			conn.ConnectionString = asConn;
			SqlCommand cmd = new SqlCommand("up_EntryReadyToIndex",conn);
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add("@ixArchiveEntry",_ixArchiveEntry);
			cmd.Parameters["@ixArchiveEntry"].Direction = ParameterDirection.Input;

			conn.Open();
			cmd.ExecuteNonQuery();
			conn.Close();
		}
		//
		public DataSet Dal_DsWordSearch()
		{
			// Reads the fields sWordSearch, ixPage and lPageUnit rather than taking parameters, so
			// callers must set them first. RenderSearchResult expects three tables: the matching
			// rows, a one-row table with maxPageNum and millisec, and the phrases to highlight.
			DataSet ds = new DataSet();
			SqlConnection cnn = new SqlConnection ();
			cnn.ConnectionString = asConn;
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText="up_WordSearch";
			cmd.Parameters.Add("@sWordSearch",sWordSearch);
			cmd.Parameters["@sWordSearch"].Direction=ParameterDirection.Input;
			cmd.Parameters.Add("@ixPage",ixPage);
			cmd.Parameters["@ixPage"].Direction=ParameterDirection.Input;
			cmd.Parameters.Add("@lPageUnit",lPageUnit);
			cmd.Parameters["@lPageUnit"].Direction=ParameterDirection.Input;

			SqlDataAdapter da = new SqlDataAdapter(cmd);
			cnn.Open();
			da.Fill(ds);
			cnn.Close();
			return ds;
		}
		//
		private string Dal_sEntryText(int _ixArchiveEntry)
		{
			string sEntryText;
			SqlConnection cnn = new SqlConnection ();
			cnn.ConnectionString = asConn;
			cnn.Open();
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText="up_EntryContent";
			cmd.Parameters.Add("@ixArchiveEntry",_ixArchiveEntry);
			cmd.Parameters["@ixArchiveEntry"].Direction=ParameterDirection.Input;
			// Convert.ToString returns an empty string for a null or DBNull result, so an entry
			// with no content shows an empty text box.
			sEntryText = System.Convert.ToString(cmd.ExecuteScalar());
			cnn.Close();
            return sEntryText;
		}
		//
		private int Dal_IxEntryAdd()
		{
			int ixReturned;
			SqlConnection cnn = new SqlConnection ();
			cnn.ConnectionString = asConn;
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText="up_EntryAdd";
			cnn.Open();
			// The new entry's number is the first column of the first row returned by up_EntryAdd.
			ixReturned = System.Convert.ToInt32(cmd.ExecuteScalar());
			cnn.Close();
			return ixReturned;
		}
		//
		private int Dal_MaxPageNum()
		{
			int maxPage;
			SqlConnection cnn= new SqlConnection();
			cnn.ConnectionString = asConn;
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText="up_MaxPageNum";
			cmd.Parameters.Add("@lPageUnit",lPageUnit);
			cmd.Parameters["@lPageUnit"].Direction=ParameterDirection.Input;
			cnn.Open();
			// The highest page number for lPageUnit entries per page; the list page links count
			// down from it.
			maxPage = System.Convert.ToInt32(cmd.ExecuteScalar());
			cnn.Close();
			return maxPage;
		}
		//
		private DataTable Dal_DtWordIndexProgress()
		{
			DataTable dt = new DataTable();
			SqlConnection cnn = new SqlConnection ();
			cnn.ConnectionString = asConn;
			cnn.Open();
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText="up_WordIndexProgress";
			SqlDataAdapter da = new SqlDataAdapter(cmd);
			da.Fill(dt);
			cnn.Close();
			return dt;
		}
		//
		private void Dal_WordIndexStartOver()
		{
			SqlConnection cnn = new SqlConnection ();
			cnn.ConnectionString = asConn;
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText="up_WordIndexStartOver";
			cnn.Open();
			cmd.ExecuteNonQuery();
			cnn.Close();
		}
		private void Dal_WordIndexControl(string _ynDoIndex)
		{
			SqlConnection cnn = new SqlConnection ();
			cnn.ConnectionString = asConn;
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText="up_WordIndexControl";
			cmd.Parameters.Add("@ynDoIndex",_ynDoIndex);
			cmd.Parameters["@ynDoIndex"].Direction=ParameterDirection.Input;
			cnn.Open();
			cmd.ExecuteNonQuery();
			cnn.Close();
		}
		private void Dal_EntryRemove(int _ixArchiveEntry)
		{
			SqlConnection cnn = new SqlConnection ();
			cnn.ConnectionString = asConn;
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText="up_EntryRemove";
			cmd.Parameters.Add("@ixArchiveEntry",_ixArchiveEntry);
			cmd.Parameters["@ixArchiveEntry"].Direction=ParameterDirection.Input;
			cnn.Open();
			cmd.ExecuteNonQuery();
			cnn.Close();
		}
		/// <summary>
		/// Sends the text in pieces of at most CHUNKSTRINGSIZE characters over one open connection,
		/// reusing one command whose chunk value changes each time.
		/// </summary>
		private void Dal_EntryAddText(int _ixArchiveEntry, string _sInput)
		{
			int lLength = _sInput.Length;
			int lCounter = 0;
			string sChunk = "";
			SqlConnection cnn = new SqlConnection();
			cnn.ConnectionString = asConn;
			SqlCommand cmd = new SqlCommand("up_EntryAddStringChunk",cnn);
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add("@ixArchiveEntry",_ixArchiveEntry);
			cmd.Parameters["@ixArchiveEntry"].Direction=ParameterDirection.Input;
			cmd.Parameters.Add("@sStringChunk",SqlDbType.NVarChar);
			cmd.Parameters["@sStringChunk"].Direction=ParameterDirection.Input;
			cnn.Open();

			// The loop sends a full chunk only while more text than one chunk remains. With 7000
			// characters and size 3000, it sends 0–2999 and 3000–5999, and the call below sends
			// the last 1000. With exactly 6000, the loop sends one chunk and the call below sends
			// 3000. So the final call always gets between 1 and CHUNKSTRINGSIZE characters for
			// non-empty input.
			for(;lCounter+CHUNKSTRINGSIZE<lLength;lCounter=lCounter+CHUNKSTRINGSIZE)
			{
				sChunk = _sInput.Substring(lCounter,CHUNKSTRINGSIZE);
				cmd.Parameters["@sStringChunk"].Value = sChunk;
				cmd.ExecuteNonQuery();
			}
			sChunk = _sInput.Substring(lCounter);
			cmd.Parameters["@sStringChunk"].Value = sChunk;
			cmd.ExecuteNonQuery();
			cnn.Close();
		}
		private DataTable Dal_DtEntryList(int _ixPage)
		{
			DataTable dt = new DataTable();
			SqlConnection cnn = new SqlConnection();
			cnn.ConnectionString=asConn;
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText="up_EntryList";
			cmd.Parameters.Add("@ixPage",_ixPage);
			cmd.Parameters["@ixPage"].Direction=ParameterDirection.Input;
			cmd.Parameters.Add("@lPageUnit",lPageUnit);
			cmd.Parameters["@lPageUnit"].Direction=ParameterDirection.Input;
			SqlDataAdapter da = new SqlDataAdapter(cmd);
			cnn.Open();
			da.Fill(dt);
			cnn.Close();

			return dt;
		}
		//-------------------------------------------------------------------------
		//-----DATABASE-SP-END
		//-------------------------------------------------------------------------
		//--------------------------------
		//-----INTERFACE------BEGIN
		private void SwapAddView(int _ixArchiveEntry)
		{
			// Entry number 0 selects add mode. btnNewView_Click then tells the modes apart by
			// whether lblEntryNum is blank, so this label must stay empty only in add mode.
			if (_ixArchiveEntry == 0)
			{
				lblEntryNum.Text = "";
				txtSubmit.Text = "";
				btnNewView.Text = "Add New Entry";
			}
			else
			{
				// The text box is not cleared here. The caller fills it with the entry's text
				// after the switch.
				lblEntryNum.Text = _ixArchiveEntry.ToString();
				btnNewView.Text = "Back";
			}
		}

		private void btnLnk_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("http://www.evsatro.example");
		}

		private void btnList_Click(object sender, System.EventArgs e)
		{
			// The List button always jumps back to page Dal_MaxPageNum, whatever page was shown.
			ixPage = Dal_MaxPageNum();
			RenderEntryList(Dal_DtEntryList(ixPage));
			axWebBrowser.Navigate(sCurrentPath);
		}
		
		private void btnSearch_Click(object sender, System.EventArgs e)
		{
			sWordSearch = txtSearch.Text.Trim();
			if ("" != sWordSearch)
			{
				// Searching with page 0 marks a new search. RenderSearchResult then sets ixPage to
				// the returned last page.
				ixPage = 0; //reset
				RenderSearchResult(Dal_DsWordSearch());
				axWebBrowser.Navigate(sCurrentPath);
			}
			else
			{
				sWordSearch = "";
				// With no search text, the browser shows sMemo as an about: page. Its text after
				// "about:" is not a number, so the navigation handler ignores it.
				axWebBrowser.Navigate("about:" + sMemo);
			}
		}
		private void btnIndex_Click(object sender, System.EventArgs e)
		{
            string s = "";
            try
            {
                // Starts the indexing batch file from the program folder without waiting. Failures
                // to start it are reported in a message box.
                s = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DB_startindex.bat";
                Process.Start(s);
            }
            catch (Exception e2) { MessageBox.Show(e2.Message); }

		}

		private void btnNewView_Click(object sender, System.EventArgs e)
		{
			string sInput = txtSubmit.Text.Trim();
			// In view mode, the button only switches back to add mode, and the viewed text is
			// cleared.
			if ("" == lblEntryNum.Text ) 
				//if entry number is blank, it must be on "Add New" mode
			{
				if (sInput.Length == 0)
					MessageBox.Show("Text can't be blank.");
				else
				{
					// The steps go in this order: create the entry to get its number, store its
					// text in chunks, then run up_EntryReadyToIndex once all the text is stored.
					int ixArchiveEntry = Dal_IxEntryAdd(); 
					Dal_EntryAddText(ixArchiveEntry, sInput);
					Dal_EntryReadyToIndex(ixArchiveEntry);
					MessageBox.Show("Done.");
					ixPage = Dal_MaxPageNum();
					RenderEntryList(Dal_DtEntryList(ixPage));
					axWebBrowser.Navigate(sCurrentPath);
					SwapAddView(0);
				}
			}
			else SwapAddView(0);
			// Runs in both modes, so the Total/Indexed counters update after every use of the
			// button.
			RefreshIndexProgress();
		}

		//---handler of the about: links in the rendered pages
		private void axWebBrowser_NavigateComplete2(object sender, AxSHDocVw.DWebBrowserEvents2_NavigateComplete2Event e)
		{
			string sURL = axWebBrowser.LocationURL;
			string sFirstChar;
			sFirstChar=sURL.Substring(0,1);//1=start
			int ixArchiveEntry;
			// Links look like "about:v123": index 6 holds the action letter and the rest from
			// index 7 is the number. The memo page is an about: page too, and is not a link.
			if("a" == sFirstChar && Int32.TryParse(sURL.Substring(7), out ixArchiveEntry))
			{
				axWebBrowser.Visible = false;
				if ("v" == sURL.Substring(6,1))
				{
					SwapAddView(ixArchiveEntry);
					txtSubmit.Text = Dal_sEntryText(ixArchiveEntry);
					// Returns the browser to the page the View link was clicked on, so the list
					// stays in place while the text appears on the left.
					axWebBrowser.GoBack();
				}
				else if ("r" == sURL.Substring(6,1))		        
				{
					DialogResult result = MessageBox.Show("Really remove this?", "Confirm remove", MessageBoxButtons.OKCancel);
					// The list is re-rendered even when the user cancels, so the browser leaves
					// the about:r URL.
					if(result == DialogResult.OK) 	    Dal_EntryRemove(ixArchiveEntry); 
					RenderEntryList(Dal_DtEntryList(ixPage));
					axWebBrowser.Navigate(sCurrentPath);
				}
				else if ("s" == sURL.Substring(6,1))  
				{
					// For "about:s2", the number is a page of the current search, not an entry
					// number. The search reruns with the stored sWordSearch.
					ixPage = ixArchiveEntry;
					RenderSearchResult(Dal_DsWordSearch());
					axWebBrowser.Navigate(sCurrentPath);
				}
				else //p = page
				{
					// Any other letter is treated as a list page link. For example, "about:p3"
					// shows list page 3.
					ixPage = ixArchiveEntry;
                    RenderEntryList(Dal_DtEntryList(ixPage));
					axWebBrowser.Navigate(sCurrentPath);
				}

				// The browser is hidden while it passes through the about: URL and shown again
				// once the new page has been requested.
				axWebBrowser.Visible = true;
			}
			RefreshIndexProgress();
		}
		//

		private void RenderAppError()
		{
			FileStream fileStream= null;
			TextWriter textWriter= null;
			try
			{
				fileStream = new FileStream("ax.htm",FileMode.Truncate);
				textWriter = new StreamWriter(fileStream,Encoding.UTF8);
				textWriter.Write("<h4><font color=blue>"+
					"The database is not setup properly."+
					"<br> Please close this program and refer to the user guide."
					+"</font></h4><br><br>" + sMemo);
				// The buttons are disabled only after the message has been written, so all four
				// stay off for the rest of the run.
				btnNewView.Enabled = false;
				btnIndex.Enabled = false;
				btnSearch.Enabled = false;
				btnList.Enabled = false;
			}
			catch(Exception e2){MessageBox.Show(e2.Message);}


			finally
			{
				if(textWriter!=null)textWriter.Close();
				if(fileStream!=null)fileStream.Close();
			}
		}
		private void RenderEntryList(DataTable _dtEntryList)
		{
			StringBuilder sb = new StringBuilder();
			FileStream fileStream= null;
			TextWriter textWriter= null;
			string sPostDate;
			int ixArchiveEntry;
			// The page count is queried again here, apart from the caller's own Dal_MaxPageNum
			// call.
			int maxPage = Dal_MaxPageNum();

			string sEntryText;

			string sTableCells1 = "style = \"font: statusbar;color:black;text-align: left;\"";
			string sTableCells2 = "style = \"font: statusbar;color:green;background-color:whitesmoke;text-align: left;\"";
			//---page links		
			string sPageLinks = 
				"<table width=100%><tr><td "+sTableCells1+">&nbsp;Entry List Page:";
			// Links run from the last page down to 1, and the current page is plain text. With
			// maxPage 3 and ixPage 2, the row reads "3" (link), "2", "1" (link).
			for (int i=maxPage; i >0 ; i--)   
				if   (ixPage != i)
					sPageLinks = sPageLinks + " <a href=about:p" +
						i.ToString()+">" + i.ToString() +"</a>";
				else
					sPageLinks = sPageLinks + " " + i.ToString();			


			sPageLinks = sPageLinks + "</td></tr></table>";
			//---------------Entries
			sb.Append("<table width=100%>");
			for (int i = 0; i < _dtEntryList.Rows.Count; i++)   
			{
				DataRow dr = _dtEntryList.Rows[i];
			    	sb.Append("<tr><td align=left>");
				sb.Append("<table width=100% cellpadding=1 cellspacing=0>");
				sb.Append("<tr><td "+sTableCells2+">");
				sPostDate = dr["sPostDate"].ToString();
				ixArchiveEntry = System.Convert.ToInt32(dr["ixArchiveEntry"]);
				// The text is HTML-escaped before it is placed in the page, so entry text cannot
				// add tags to it.
				sEntryText = StringParse(dr["sEntryTextFirstChunk"].ToString());
				sb.Append("#"+ixArchiveEntry+ "</td><td "+sTableCells2+">");
				sb.Append("post@"+sPostDate + "</td><td "+sTableCells2+">");
				sb.Append("[<a href=about:v"+ixArchiveEntry+">View</a>]</td><td "+sTableCells2+">");
				sb.Append("[<a href=about:r"+ixArchiveEntry+">Delete</a>]</td></tr>");
				sb.Append("</table>");
				sb.Append("</td></tr>");
				sb.Append("<tr><td align=left>");
				sb.Append(sEntryText + "</td></tr>");
			}
			sb.Append("</table>");

			//----write the page file-----
			try
			{
				fileStream = new FileStream("ax.htm",FileMode.Truncate);
				textWriter = new StreamWriter(fileStream,Encoding.UTF8);
				// The page-link row appears both above and below the entries.
				textWriter.Write(sPageLinks+"-----------"+sb.ToString()+"<br>-----------"+sPageLinks);
			}
			catch(Exception e2){MessageBox.Show(e2.Message);}


			finally
			{
				if(textWriter!=null)textWriter.Close();
				if(fileStream!=null)fileStream.Close();
			}

		}
		private void RenderSearchResult(DataSet _dsWordSearch)
		{
			StringBuilder sb = new StringBuilder();
			FileStream fileStream= null;
			TextWriter textWriter= null;
			//---data---BEGIN
			DataTable dtSearch = _dsWordSearch.Tables[0];
			DataTable dtPageRoll = _dsWordSearch.Tables[1];
			DataTable dtPhraseFromInput = _dsWordSearch.Tables[2];
			DataRow drPageRoll = dtPageRoll.Rows[0];
			int maxPage = System.Convert.ToInt32(drPageRoll["maxPageNum"]);
			// The query time is given in milliseconds. For example, 250 becomes 0.25 seconds.
			float fSec = System.Convert.ToSingle(drPageRoll["millisec"])/1000.0f;
			string sPostDate;
			int ixArchiveEntry;
			string sEntryText;
			string sBypassHtml;
			string sPhraseFromInput;
			//---tags for tables
			string sTableCells1 = "style = \"font: statusbar;color:black;text-align: left;\"";
			string sTableCells2 = "style = \"font: statusbar;color:green;background-color:whitesmoke;text-align: left;\"";

			// This runs after the query that used page 0. It only makes the links mark the last
			// page as current and makes later s-links start from there.
			if(ixPage==0)ixPage=maxPage; //for new search

			//---page links
			string sPageLinks = 
				"<table width=100%><tr><td "+sTableCells1+">&nbsp;Searched Result Page:";
			for (int i=maxPage; i >0 ; i--)   
				if   (ixPage != i)
					sPageLinks = sPageLinks + " <a href=about:s" +
						i.ToString()+">" + i.ToString() +"</a>";
				else
					sPageLinks = sPageLinks + " "+i.ToString();
			sPageLinks = sPageLinks + "</td></tr><tr><td "+sTableCells1+">&nbsp;";
			sPageLinks = sPageLinks + "("+fSec.ToString()+
				" seconds)</td></tr></table><br>"; 
			//---------------Entries
			sb.Append("<table width=100%>");
			for (int i = 0; i < dtSearch.Rows.Count; i++)   
			{
				DataRow drSearch = dtSearch.Rows[i];
				sb.Append("<tr><td align=left>");
				sb.Append("<table width=100% cellpadding=1 cellspacing=0>");
				sb.Append("<tr><td "+sTableCells2+">");
				sPostDate = drSearch["sPostDate"].ToString();
				ixArchiveEntry = System.Convert.ToInt32(drSearch["ixArchiveEntry"]);
				sEntryText = StringParse(drSearch["sStringBrief"].ToString());
				// Highlighting is applied to the already escaped text with String.Replace, which
				// matches case-sensitively. A phrase is marked only where it appears exactly as
				// given.
				for(int j=0;j<dtPhraseFromInput.Rows.Count;j++) 
				{
					DataRow drPhraseFromInput = dtPhraseFromInput.Rows[j];
					sPhraseFromInput=drPhraseFromInput["sPhraseFromInput"].ToString();
					sEntryText = sEntryText.Replace(
						sPhraseFromInput,
						"<font style=\"background-color: yellow;\">"+
						sPhraseFromInput+"</font>");					
				}
				sb.Append("#"+ixArchiveEntry+ "</td><td "+sTableCells2+">");
				sb.Append("post@"+sPostDate + "</td><td "+sTableCells2+">");
				sb.Append("[<a href=about:v"+ixArchiveEntry+">View</a>]</td>");
				sb.Append("</tr></table>");
				sb.Append("<tr><td align=left>");
				sb.Append(sEntryText + "</td></tr>");
			}
			//----------
			sb.Append("</table>");

			//----write the page file-----
			try
			{

				fileStream = new FileStream("ax.htm",FileMode.Truncate);
				textWriter = new StreamWriter(fileStream,Encoding.UTF8);
				textWriter.Write(sPageLinks+"-----------"+sb.ToString()+"<br>-----------"+sPageLinks);
			}
			catch(Exception e2){MessageBox.Show(e2.Message);}


			finally
			{
				if(textWriter!=null)textWriter.Close();
				if(fileStream!=null)fileStream.Close();
			}

		}
		//
		private string StringParse(string _sString)
		{
			// Escapes text for the rendered page and turns carriage returns into <br> and tabs
			// into three spaces. For example, "a<b" becomes "a&lt;b". A "\r\n" pair becomes "<br>"
			// followed by "\n", which HTML shows as a space.
			StringBuilder sb =new StringBuilder(_sString);
			// Ampersands must be replaced first, or the entities added below would be escaped
			// again ("<" would become "&amp;lt;").
			sb.Replace("&","&amp;");
			sb.Replace("\"","&quot;");
			sb.Replace("'","&#39;");
			sb.Replace("<","&lt;");
			sb.Replace(">","&gt;");
			sb.Replace("\\","&#92;");
			sb.Replace("/","&#47;");
			sb.Replace("\r","<br>");
			sb.Replace("\t","&nbsp;&nbsp;&nbsp;");
			// Trimming happens after replacement, so a leading tab, now "&nbsp;&nbsp;&nbsp;", is
			// kept.
			return sb.ToString().Trim();
		}
		//-------------------BEGIN
		private void RefreshIndexProgress()
		{
			// Reads only the first row of up_WordIndexProgress. It runs after every navigation and
			// after the Add/Back button.
			DataTable dt = Dal_DtWordIndexProgress();
			DataRow dr = dt.Rows[0];
			int cntTotal = System.Convert.ToInt32(dr["cntTotal"]);
			int cntIndexed = System.Convert.ToInt32(dr["cntIndexed"]);
			int ixIndexing = System.Convert.ToInt32(dr["ixIndexing"]);
			lblTotal.Text = "Total: " + cntTotal.ToString();
			lblIndexed.Text = "Indexed: " + cntIndexed.ToString();
			// lblIndexing shows the number from the ixIndexing column after a "#".
			lblIndexing.Text = "#" + ixIndexing.ToString();
		}
		//---------------------END
		//-----INTERFACE------END
		//---------------------------
	

	}
}
