/*
 * A three-step Windows Forms setup wizard for a DSML SOAP service. Step 1 reads the application
 * folder from the target server's registry and creates an IIS virtual directory there that maps
 * the binary. Step 2 adds a virtualDirectory entry for that URL to the configuration file in the
 * local system directory. Step 3 optionally rewrites the sample XML files so their dn values point
 * at the domain's DN. Each step's controls sit in their own list, and EnableStep leaves at most
 * one list enabled, so the steps run in order. Step 1 fills appLocation, which step 3 needs to
 * find the samples; a test button posts an empty SOAP batchRequest to the displayed URL.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml;
using System.IO;
using System.Text;
using System.Net;
using System.DirectoryServices;
using Microsoft.Win32;

namespace DSFWInstall
{
	/// <summary>
	/// Summary description for InstallForm.
	/// </summary>
	public class InstallForm : System.Windows.Forms.Form
	{
		//
		// These are listed in IIS Resource Kit - Whitepaper - CreatingVirtualRootsVirtualServersandVirtualDirectories.doc
		//
		public const int MD_ACCESS_READ = 0x00000001;
		public const int MD_ACCESS_WRITE = 0x00000002;
		public const int MD_ACCESS_EXECUTE = 0x00000004;
		public const int MD_AUTH_NT = 0x00000004;
		//
		// Application Binary & Configuration File name
		//
		public const string APP_BINARY = "adssoap.dll";
		public const string APP_CONFIG = "dsmlv2.config";

		// Entire Control list
		ArrayList AllStepCtrls = new ArrayList();
		// ArrayLists of all controls in every step group
		ArrayList step1Ctls = new ArrayList();
		/// <summary>
		/// Each list holds the controls of one step, and its position in AllStepCtrls (1-based) is
		/// the step number that EnableStep compares against.
		/// </summary>
		ArrayList step2Ctls = new ArrayList();
		ArrayList step3Ctls = new ArrayList();

		/// <summary>
		/// Filled by a successful step 1 from the registry "Location" value and read again by step
		/// 3; while empty, step 3 cannot find its "\bin" marker and stops.
		/// </summary>
		string appLocation = string.Empty;
		/// <summary>
		/// Lower-case prefix searched for in sample dn attributes; ReplaceAttribute also tries its
		/// upper-case form, so both "dc=" and "DC=" match.
		/// </summary>
		string sampleDN = "dc=";

		/// <summary>
		/// Win32 call that writes the system directory into the buffer; WriteToConfigurationFile
		/// uses it to place the configuration file there.
		/// </summary>
		[DllImport("Kernel32.dll",CharSet=CharSet.Auto)]
		public static extern int GetSystemDirectory(StringBuilder sysDirBuffer,int size);

		private System.Windows.Forms.TextBox txtServerName;
		private System.Windows.Forms.TextBox txtLogicalName;
		private System.Windows.Forms.TextBox txtUrl;
		private System.Windows.Forms.Button cmdCreate;
		private System.Windows.Forms.Button cmdClose;
		private System.Windows.Forms.Label Step1Status;
		private System.Windows.Forms.Button cmdModifyConfig;
		private System.Windows.Forms.TextBox txtADServerName;
		private System.Windows.Forms.TextBox txtDN;
		private System.Windows.Forms.Button cmdModifySamples;
		private System.Windows.Forms.Button cmdTest;
		private System.Windows.Forms.Label Step3Status;
		private System.Windows.Forms.Label lblServerName;
		private System.Windows.Forms.Label lblLogicalName;
		private System.Windows.Forms.Label lblURL;
		private System.Windows.Forms.GroupBox Step1Group;
		private System.Windows.Forms.Label lblStatus1;
		private System.Windows.Forms.GroupBox Step2Group;
		private System.Windows.Forms.Label lblActiveDirectory;
		private System.Windows.Forms.GroupBox Step3Group;
		private System.Windows.Forms.Label Step2Status;
		private System.Windows.Forms.Label lblStatus2;
		private System.Windows.Forms.Label lblStatus3;
		private System.Windows.Forms.Label lblDN;
		private System.Windows.Forms.Button cmdReset;
  

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public InstallForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
			this.lblServerName = new System.Windows.Forms.Label();
			this.txtServerName = new System.Windows.Forms.TextBox();
			this.cmdCreate = new System.Windows.Forms.Button();
			this.lblLogicalName = new System.Windows.Forms.Label();
			this.lblURL = new System.Windows.Forms.Label();
			this.txtLogicalName = new System.Windows.Forms.TextBox();
			this.txtUrl = new System.Windows.Forms.TextBox();
			this.cmdClose = new System.Windows.Forms.Button();
			this.Step1Group = new System.Windows.Forms.GroupBox();
			this.Step1Status = new System.Windows.Forms.Label();
			this.lblStatus1 = new System.Windows.Forms.Label();
			this.Step2Group = new System.Windows.Forms.GroupBox();
			this.txtADServerName = new System.Windows.Forms.TextBox();
			this.cmdModifyConfig = new System.Windows.Forms.Button();
			this.Step2Status = new System.Windows.Forms.Label();
			this.lblStatus2 = new System.Windows.Forms.Label();
			this.lblActiveDirectory = new System.Windows.Forms.Label();
			this.Step3Group = new System.Windows.Forms.GroupBox();
			this.txtDN = new System.Windows.Forms.TextBox();
			this.cmdModifySamples = new System.Windows.Forms.Button();
			this.Step3Status = new System.Windows.Forms.Label();
			this.lblStatus3 = new System.Windows.Forms.Label();
			this.lblDN = new System.Windows.Forms.Label();
			this.cmdTest = new System.Windows.Forms.Button();
			this.cmdReset = new System.Windows.Forms.Button();
			this.Step1Group.SuspendLayout();
			this.Step2Group.SuspendLayout();
			this.Step3Group.SuspendLayout();
			this.SuspendLayout();
			// 
			// lblServerName
			// 
			this.lblServerName.Location = new System.Drawing.Point(24, 44);
			this.lblServerName.Name = "lblServerName";
			this.lblServerName.Size = new System.Drawing.Size(104, 16);
			this.lblServerName.TabIndex = 0;
			this.lblServerName.Text = "&Server Name:";
			// 
			// txtServerName
			// 
			this.txtServerName.Location = new System.Drawing.Point(136, 40);
			this.txtServerName.Name = "txtServerName";
			this.txtServerName.Size = new System.Drawing.Size(256, 20);
			this.txtServerName.TabIndex = 1;
			this.txtServerName.Text = "";
			this.txtServerName.TextChanged += new System.EventHandler(this.txtServerName_TextChanged);
			// 
			// cmdCreate
			// 
			this.cmdCreate.Location = new System.Drawing.Point(272, 152);
			this.cmdCreate.Name = "cmdCreate";
			this.cmdCreate.Size = new System.Drawing.Size(128, 24);
			this.cmdCreate.TabIndex = 7;
			this.cmdCreate.Text = "Execute";
			this.cmdCreate.Click += new System.EventHandler(this.cmdCreate_Click);
			// 
			// lblLogicalName
			// 
			this.lblLogicalName.Location = new System.Drawing.Point(24, 84);
			this.lblLogicalName.Name = "lblLogicalName";
			this.lblLogicalName.Size = new System.Drawing.Size(104, 16);
			this.lblLogicalName.TabIndex = 2;
			this.lblLogicalName.Text = "&Logical Name:";
			// 
			// lblURL
			// 
			this.lblURL.Location = new System.Drawing.Point(24, 124);
			this.lblURL.Name = "lblURL";
			this.lblURL.Size = new System.Drawing.Size(88, 16);
			this.lblURL.TabIndex = 4;
			this.lblURL.Text = "Your URL is: ";
			// 
			// txtLogicalName
			// 
			this.txtLogicalName.Location = new System.Drawing.Point(136, 80);
			this.txtLogicalName.Name = "txtLogicalName";
			this.txtLogicalName.Size = new System.Drawing.Size(256, 20);
			this.txtLogicalName.TabIndex = 3;
			this.txtLogicalName.Text = "dsml";
			this.txtLogicalName.TextChanged += new System.EventHandler(this.txtLogicalName_TextChanged);
			// 
			// txtUrl
			// 
			this.txtUrl.Location = new System.Drawing.Point(136, 120);
			this.txtUrl.Name = "txtUrl";
			this.txtUrl.ReadOnly = true;
			this.txtUrl.Size = new System.Drawing.Size(256, 20);
			this.txtUrl.TabIndex = 6;
			this.txtUrl.Text = "";
			// 
			// cmdClose
			// 
			this.cmdClose.Location = new System.Drawing.Point(432, 16);
			this.cmdClose.Name = "cmdClose";
			this.cmdClose.Size = new System.Drawing.Size(88, 24);
			this.cmdClose.TabIndex = 8;
			this.cmdClose.Text = "&Close";
			this.cmdClose.Click += new System.EventHandler(this.cmdClose_Click);
			// 
			// Step1Group
			// 
			this.Step1Group.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.Step1Status,
																					 this.lblStatus1});
			this.Step1Group.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Step1Group.Location = new System.Drawing.Point(8, 8);
			this.Step1Group.Name = "Step1Group";
			this.Step1Group.Size = new System.Drawing.Size(408, 200);
			this.Step1Group.TabIndex = 9;
			this.Step1Group.TabStop = false;
			this.Step1Group.Text = "Step 1 - Create an IIS Virtual Directory";
			// 
			// Step1Status
			// 
			this.Step1Status.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Step1Status.Location = new System.Drawing.Point(96, 176);
			this.Step1Status.Name = "Step1Status";
			this.Step1Status.Size = new System.Drawing.Size(304, 16);
			this.Step1Status.TabIndex = 1;
			this.Step1Status.Text = "[Not Completed]";
			// 
			// lblStatus1
			// 
			this.lblStatus1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblStatus1.Location = new System.Drawing.Point(16, 176);
			this.lblStatus1.Name = "lblStatus1";
			this.lblStatus1.Size = new System.Drawing.Size(72, 16);
			this.lblStatus1.TabIndex = 0;
			this.lblStatus1.Text = "Status: ";
			// 
			// Step2Group
			// 
			this.Step2Group.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.txtADServerName,
																					 this.cmdModifyConfig,
																					 this.Step2Status,
																					 this.lblStatus2,
																					 this.lblActiveDirectory});
			this.Step2Group.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Step2Group.Location = new System.Drawing.Point(8, 224);
			this.Step2Group.Name = "Step2Group";
			this.Step2Group.Size = new System.Drawing.Size(408, 128);
			this.Step2Group.TabIndex = 10;
			this.Step2Group.TabStop = false;
			this.Step2Group.Text = "Step 2 - Create/Modify the DSMLv2 Configuration File";
			// 
			// txtADServerName
			// 
			this.txtADServerName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtADServerName.Location = new System.Drawing.Point(144, 32);
			this.txtADServerName.Name = "txtADServerName";
			this.txtADServerName.Size = new System.Drawing.Size(248, 20);
			this.txtADServerName.TabIndex = 13;
			this.txtADServerName.Text = "";
			// 
			// cmdModifyConfig
			// 
			this.cmdModifyConfig.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.cmdModifyConfig.Location = new System.Drawing.Point(264, 64);
			this.cmdModifyConfig.Name = "cmdModifyConfig";
			this.cmdModifyConfig.Size = new System.Drawing.Size(128, 24);
			this.cmdModifyConfig.TabIndex = 12;
			this.cmdModifyConfig.Text = "Execute";
			this.cmdModifyConfig.Click += new System.EventHandler(this.cmdModifyConfig_Click);
			// 
			// Step2Status
			// 
			this.Step2Status.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Step2Status.Location = new System.Drawing.Point(96, 104);
			this.Step2Status.Name = "Step2Status";
			this.Step2Status.Size = new System.Drawing.Size(296, 16);
			this.Step2Status.TabIndex = 1;
			this.Step2Status.Text = "[Not Completed]";
			// 
			// lblStatus2
			// 
			this.lblStatus2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblStatus2.Location = new System.Drawing.Point(16, 104);
			this.lblStatus2.Name = "lblStatus2";
			this.lblStatus2.Size = new System.Drawing.Size(72, 16);
			this.lblStatus2.TabIndex = 0;
			this.lblStatus2.Text = "Status: ";
			// 
			// lblActiveDirectory
			// 
			this.lblActiveDirectory.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblActiveDirectory.Location = new System.Drawing.Point(16, 32);
			this.lblActiveDirectory.Name = "lblActiveDirectory";
			this.lblActiveDirectory.Size = new System.Drawing.Size(128, 24);
			this.lblActiveDirectory.TabIndex = 11;
			this.lblActiveDirectory.Text = "&Active Directory Domain or Server:";
			// 
			// Step3Group
			// 
			this.Step3Group.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.txtDN,
																					 this.cmdModifySamples,
																					 this.Step3Status,
																					 this.lblStatus3,
																					 this.lblDN});
			this.Step3Group.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Step3Group.Location = new System.Drawing.Point(8, 368);
			this.Step3Group.Name = "Step3Group";
			this.Step3Group.Size = new System.Drawing.Size(408, 128);
			this.Step3Group.TabIndex = 14;
			this.Step3Group.TabStop = false;
			this.Step3Group.Text = "Step 3 (Optional) - Modify Samples to point to the new DSML entry point";
			// 
			// txtDN
			// 
			this.txtDN.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtDN.Location = new System.Drawing.Point(144, 32);
			this.txtDN.Name = "txtDN";
			this.txtDN.Size = new System.Drawing.Size(248, 20);
			this.txtDN.TabIndex = 13;
			this.txtDN.Text = "";
			// 
			// cmdModifySamples
			// 
			this.cmdModifySamples.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.cmdModifySamples.Location = new System.Drawing.Point(264, 64);
			this.cmdModifySamples.Name = "cmdModifySamples";
			this.cmdModifySamples.Size = new System.Drawing.Size(128, 24);
			this.cmdModifySamples.TabIndex = 12;
			this.cmdModifySamples.Text = "Execute";
			this.cmdModifySamples.Click += new System.EventHandler(this.cmdModifySamples_Click);
			// 
			// Step3Status
			// 
			this.Step3Status.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Step3Status.Location = new System.Drawing.Point(88, 104);
			this.Step3Status.Name = "Step3Status";
			this.Step3Status.Size = new System.Drawing.Size(304, 16);
			this.Step3Status.TabIndex = 1;
			this.Step3Status.Text = "[Not Completed]";
			// 
			// lblStatus3
			// 
			this.lblStatus3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblStatus3.Location = new System.Drawing.Point(16, 104);
			this.lblStatus3.Name = "lblStatus3";
			this.lblStatus3.Size = new System.Drawing.Size(72, 16);
			this.lblStatus3.TabIndex = 0;
			this.lblStatus3.Text = "Status: ";
			// 
			// lblDN
			// 
			this.lblDN.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblDN.Location = new System.Drawing.Point(16, 36);
			this.lblDN.Name = "lblDN";
			this.lblDN.Size = new System.Drawing.Size(128, 16);
			this.lblDN.TabIndex = 11;
			this.lblDN.Text = "Distinguished Name: ";
			// 
			// cmdTest
			// 
			this.cmdTest.Location = new System.Drawing.Point(432, 48);
			this.cmdTest.Name = "cmdTest";
			this.cmdTest.Size = new System.Drawing.Size(88, 24);
			this.cmdTest.TabIndex = 15;
			this.cmdTest.Text = "Testing...";
			this.cmdTest.Click += new System.EventHandler(this.cmdTest_Click);
			// 
			// cmdReset
			// 
			this.cmdReset.Location = new System.Drawing.Point(432, 80);
			this.cmdReset.Name = "cmdReset";
			this.cmdReset.Size = new System.Drawing.Size(88, 24);
			this.cmdReset.TabIndex = 16;
			this.cmdReset.Text = "Reset";
			this.cmdReset.Click += new System.EventHandler(this.cmdReset_Click);
			// 
			// InstallForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(528, 510);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.cmdReset,
																		  this.cmdTest,
																		  this.cmdClose,
																		  this.txtUrl,
																		  this.txtLogicalName,
																		  this.lblURL,
																		  this.lblLogicalName,
																		  this.cmdCreate,
																		  this.txtServerName,
																		  this.lblServerName,
																		  this.Step1Group,
																		  this.Step2Group,
																		  this.Step3Group});
			this.Name = "InstallForm";
			this.Text = "Getting \"DSML Services for Windows\" Up and Running ";
			this.Load += new System.EventHandler(this.InstallForm_Load);
			this.Step1Group.ResumeLayout(false);
			this.Step2Group.ResumeLayout(false);
			this.Step3Group.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new InstallForm());
		}

		private void InstallForm_Load(object sender, System.EventArgs e)
		{
			// Fill ArrayList with ArrayList of controls for each step
			AllStepCtrls.Add(step1Ctls);
			// The step lists are added while still empty; since AllStepCtrls holds references, the
			// controls added below are still seen by EnableStep.
			AllStepCtrls.Add(step2Ctls);
			AllStepCtrls.Add(step3Ctls);
			// Make it a fixed size list
			AllStepCtrls.TrimToSize();
			
			step1Ctls.Add(txtServerName);
			step1Ctls.Add(txtLogicalName);
			step1Ctls.Add(txtUrl);
			step1Ctls.Add(cmdCreate);
			step1Ctls.Add(lblStatus1);
			step1Ctls.Add(Step1Group);
			step1Ctls.Add(Step1Status);
			step1Ctls.TrimToSize();

			step2Ctls.Add(txtADServerName);
			step2Ctls.Add(cmdModifyConfig);
			step2Ctls.Add(lblStatus2);
			step2Ctls.Add(Step2Group);
			step2Ctls.Add(Step2Status);
			step2Ctls.TrimToSize();

			step3Ctls.Add(txtDN);
			step3Ctls.Add(cmdModifySamples);
			step3Ctls.Add(lblStatus3);
			step3Ctls.Add(Step3Group);
			step3Ctls.Add(Step3Status);
			// cmdTest belongs to step 3, so it is enabled only while step 3 is active, or after
			// cmdModifySamples turns it back on.
			step3Ctls.Add(cmdTest);
			step3Ctls.TrimToSize();
			//
			// Initialize URL values
			//
			txtServerName.Text = SystemInformation.ComputerName.ToLower();
			// Setting the server text above already fires TextChanged, which rebuilds the URL;
			// this call makes sure the box is filled either way.
			DisplayUrl();

			// Only step 1 is usable at start; later steps unlock only through their predecessors'
			// handlers.
			EnableStep(1);
		}


		/// <summary>
		/// Enables/Disables controls depending on the step that needs to be available
		/// </summary>
		/// <param name="idx">Step to be enabled (All others will be disabled)</param>
		private void EnableStep(int idx)
		{
			{
				// i tracks the step number of the current list. Any idx outside 1 to 3 (the
				// samples handler passes 4) matches no list and disables every step's controls.
				int i = 1;
				foreach(ArrayList item in AllStepCtrls)
				{
					foreach(Control c in item)
					{
						c.Enabled = (i == idx);
					}
					i++;
				}
			}

		}

		/// <summary>
		/// Re display the URL box based on the latest values for Server and Logical Name
		/// </summary>
		private void DisplayUrl()
		{
			if(txtServerName.Text.Length > 0)
			{
				if (txtLogicalName.Text.Length > 0)
					txtUrl.Text                       = "http://"+txtServerName.Text
						                                + "/" +txtLogicalName.Text
						                                + "/" +APP_BINARY;
				else
					txtUrl.Text = "http://"+txtServerName.Text
						          + "/" +APP_BINARY;
			}
			else
				txtUrl.Text = "[Not Available]";
		}

		/// <summary>
		/// Handle Change of server name
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void txtServerName_TextChanged(object sender, System.EventArgs e)
		{
			DisplayUrl();
		}

		private void txtLogicalName_TextChanged(object sender, System.EventArgs e)
		{
			DisplayUrl();
		}

		private void cmdClose_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void cmdCreate_Click(object sender, System.EventArgs e)
		{
			//
			// Read application location from Registry
			//
			RegistryKey baseKey, dsFWKey;

			try
			{
				// Opening the remote hive works for the local machine name as well. If the subkey
				// is missing, OpenSubKey returns null and the next line throws, and the catch
				// below reports it.
				baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine,txtServerName.Text);
				dsFWKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\DSfW\\Parameters");

				appLocation = dsFWKey.GetValue("Location").ToString();
				dsFWKey.Close();
				baseKey.Close();
			}
			catch(Exception ex)
			{
				MessageBox.Show(this,ex.Message,this.Text);
				// Without a location there is nothing to point the virtual directory at, so no IIS
				// change is attempted.
				return;
			}

			//
			// Create Virtual Directory & define it as an Application at the same time
			// from IIS Resource Kit - Whitepaper - CreatingVirtualRootsVirtualServersandVirtualDirectories.doc
			//
			try
			{
				DirectoryEntry wwwRoot,vDirEntry;
				string vDirAdsiPath;

				// Binds to the root of the web site numbered 1 on the server the user typed.
				wwwRoot       = new DirectoryEntry("IIS://"+txtServerName.Text+"/"+"W3SVC/1/Root");
				// With an empty logical name no child is created, and the properties below are set
				// on the site root itself.
				vDirEntry     = wwwRoot;				

				//
				// Create Virtual Directory first if the user has provided a name
				// 
				if (txtLogicalName.Text.Length >0)
				{
					vDirEntry = wwwRoot.Children.Add(txtLogicalName.Text,"IIsWebVirtualDir");
					vDirEntry.CommitChanges();				
				}

				vDirAdsiPath = vDirEntry.Path;
				
				// The entry is reopened from its path and refreshed, so the property writes below
				// start from the stored metabase values.
				vDirEntry    = new DirectoryEntry(vDirAdsiPath);
				vDirEntry.RefreshCache();
                						
				vDirEntry.Properties["AppFriendlyName"].Value = "DSML Services for Windows Beta 1";						
				vDirEntry.Properties["Path"].Value            = appLocation;
				vDirEntry.Properties["AuthFlags"].Value       = MD_AUTH_NT;
				vDirEntry.Properties["AccessFlags"].Value     = MD_ACCESS_READ | MD_ACCESS_EXECUTE ;
				vDirEntry.Properties["CacheISAPI"].Value      = true;
				// Maps the ".dll" extension to the application binary in appLocation for POST
				// requests.
				vDirEntry.Properties["ScriptMaps"].Value      = ".dll," + appLocation + "\\"+APP_BINARY  + ",5" + ",POST";
					
				// The properties must be committed before AppCreate2 is invoked on the entry.
				vDirEntry.CommitChanges();

				//
				// IIS command 2 means that the application will be executed in its own process
				//
				vDirEntry.Invoke("AppCreate2",new Object[] {2});

			}
			catch(System.Runtime.InteropServices.COMException comexception)
			{
				// from winerror.h
				if(comexception.ErrorCode == unchecked((int)0x800700B7)) // ERROR_ALREADY_EXISTS
				{
					// Focusing the name box lets the user type another logical name and press
					// Execute again; step 1 stays enabled.
					MessageBox.Show(this,"The Virtual Directory exists already. Please pick a different name",this.Text);
					txtLogicalName .Focus();
					return;
				}
				else
				{
					MessageBox.Show(this,comexception.Message,this.Text);
					return;
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(this,ex.Message,this.Text);
				return;
			}
			
			Step1Status.Text = "Completed.";
			//
			// Handle cases where the user is not installing the product locally.  If this is the
			// case remind the user that the DSMLv2.config file has to be configured locally.
			//
			try
			{
				string srvName = SystemInformation.ComputerName;
				string userSrv = txtServerName.Text;
				// The configuration file is written under this machine's system directory, so step
				// 2 only makes sense when the target server is this computer (compared
				// case-insensitively). Otherwise step 1 stays active and the user is only told to
				// configure it locally.
				if (srvName.ToLower() != userSrv.ToLower())
				{
					MessageBox.Show(this,
						            "Setting up the IIS virtual directory for DSML Services was completed.\r\n" +
						             "However the DSMLv2 configuration (dsmlv2.config) needs to be configured locally",
						             this.Text);
				}
				else
				{
					// The AD box is pre-filled with the joined domain's name, or with a
					// placeholder when it cannot be read.
					txtADServerName.Text = GetDomainController();
					EnableStep(2);
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(this,ex.Message,this.Text);
				return;
			}		
		}

		/// <summary>
		/// Writes the values on the new virtual directory to the DSMLv2 configuration file
		/// </summary>
		/// <param name="vName">Logical Name</param>
		public bool WriteToConfigurationFile(string vName)
		{
			// For example, vName "dsml" gives "/dsml/adssoap.dll", and an empty vName, the site's
			// root, gives "/adssoap.dll".
			string vDirUrl  = (vName.Length > 0 ? "/"+vName : "")+"/"+APP_BINARY;
			XmlDocument doc = new XmlDocument();
			//
			// Since the user could fill in the DSML server name wrongly by mistake the first time on step 1, ajust is here.
			//
			string dsmlSrv = txtADServerName.Text;
			txtADServerName.Text    = dsmlSrv;
			
			StringBuilder buff = new StringBuilder(256);
			// The return value is ignored; a 256-character buffer is assumed to hold the system
			// directory path.
			GetSystemDirectory(buff,buff.Capacity);
			string configPath  = buff.ToString() +"\\"+APP_CONFIG;
			try
			{
				// The reader opens the file only when Load reads it, so a missing file surfaces as
				// FileNotFoundException from Load and is handled by the first catch.
				XmlTextReader reader = new XmlTextReader(configPath);
				reader.WhitespaceHandling = WhitespaceHandling.None;
				reader.XmlResolver = null;

				try
				{
					doc.Load(reader);
				}
				finally
				{
					reader.Close();
				}

				//
				// Check if the URL already exists
				//
				XmlNode node       = doc.DocumentElement;
				// Only direct children of the root are checked for a matching url, compared
				// case-insensitively; a match aborts with false and leaves the file unchanged.
				if ( node.HasChildNodes)
				{       
					node             = node.FirstChild;
					
					string uri       = string.Empty;
					while ( node != null)
					{
                        // Non-element children such as comments have no attribute collection, so
                        // they are skipped instead of being indexed.
                        if (node.Attributes != null)
						if(node.Attributes["url"] != null)
						{
							uri = node.Attributes["url"].Value;
							if (uri.ToLower() == vDirUrl.ToLower())
							{
								MessageBox.Show(this,"The configuration for this URL has been defined.",this.Text);
								return false;
							}
						}
						node = node.NextSibling;
					}
					
				}

				XmlNode newNode  = FillXmlConfigurationNode(doc,vDirUrl,dsmlSrv);
				doc.DocumentElement.AppendChild(newNode);

				// The whole document is rewritten as UTF-16, replacing the original file rather
				// than appending to it.
				XmlTextWriter writer = new XmlTextWriter(configPath,Encoding.Unicode);
				writer.Formatting    =  Formatting.Indented;

				doc.WriteTo(writer);
				writer.Flush();
				writer.Close();

			}
			catch(System.IO.FileNotFoundException)
			{
				try
				{
					// When no file exists, Load left doc empty, so a new extensionConfiguration
					// root is created to hold the single entry.
					XmlTextWriter writer = new XmlTextWriter(configPath,Encoding.Unicode);
					writer.Formatting    =  Formatting.Indented;

					XmlElement extensionC = doc.CreateElement("extensionConfiguration");
					XmlNode newNode       = FillXmlConfigurationNode(doc,vDirUrl,dsmlSrv);
					extensionC.AppendChild(newNode);
					doc.AppendChild(extensionC);
					
					doc.WriteTo(writer);
					writer.Flush();
					writer.Close();
				}
				catch(Exception ex)
				{
					MessageBox.Show(this,ex.Message,this.Text);
					return false;
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(this,ex.Message,this.Text);
				return false;
			}

			// True only when an entry was written to a new or existing file; cmdModifyConfig
			// relies on this before moving to step 3.
			return true;
		}

		/// <summary>
		/// Retrieves the domainDN of the specified domain
		/// </summary>
		/// <param name="serverName">Name of the server which is used to retrieve the information</param>
		/// <returns>Returns a string with the value of the distinguishedName property. e.g. DC=fabrikam,DC=Com</returns>
		private string GetDomainDN(string serverName)
		{
			DirectoryEntry rootDSE;
			string dn;
			
			try
			{
				// Binds to the root object of whatever server or domain name the user entered in
				// step 2.
				rootDSE = new DirectoryEntry("LDAP://"+serverName);

				rootDSE.RefreshCache(new string[]{"distinguishedName"});

				dn = rootDSE.Properties["distinguishedName"].Value.ToString();
			}
			catch(Exception)
			{
				// On any failure, such as an unreachable server or a missing property, a fixed
				// example DN is returned so the step 3 box still gets an editable value.
				dn = "DC=fabrikam,DC=com";
			}
			return dn;
		}

		/// <summary>
		/// Retrieves the name of the domain the local machine is joint to.  If it cannot be
		/// retrieved a placeholder text asking the user to type the server name is returned
		/// </summary>
		/// <returns>Name of the domain the local machine is joint to</returns>
		private string GetDomainController()
		{
			DirectoryEntry rootDSE;
			string  canonicalName = string.Empty;

			try
			{
				// Created without a path, so it binds to the default directory object of the
				// domain this machine belongs to.
				rootDSE       = new DirectoryEntry();
				rootDSE.RefreshCache(new string[]{"canonicalName"});

				canonicalName = rootDSE.Properties["canonicalName"].Value.ToString();
				
				// Strip off the last / 
				canonicalName = canonicalName.Substring(0,canonicalName.Length - 1);
			}
			catch(Exception)
			{
				canonicalName = "PleaseTypeYourActiveDirectoryServerNameHere";
			}

			return canonicalName;
		}
		/// <summary>
		/// Builds a new configuration node for the dsmlv2.config file
		/// </summary>
		/// <param name="dsmlConfig">The XML document the node is created for</param>
		/// <param name="vDirUrl">virtual directory url</param>
		/// <param name="domainController">Domain Controller name or IP address</param>
		/// <returns>The new virtualDirectory node</returns>
		private XmlNode FillXmlConfigurationNode(XmlDocument dsmlConfig,string vDirUrl, string domainController) 
		{
			// The new element is returned unattached, and the caller appends it under the root.
			// Children are written in this order: server, port, connectTimeout, operationTimeout,
			// maxConnections.
			//
			// Create a new node 
			//
			XmlElement newNode;
			// The element is created by the same document it will be appended to, which
			// XmlDocument requires for AppendChild.
			newNode       = dsmlConfig.CreateElement("virtualDirectory");
			
			XmlAttribute uriAttr;
			uriAttr       = dsmlConfig.CreateAttribute("url");
			uriAttr.InnerText = vDirUrl;

			newNode.Attributes.Append(uriAttr);			
			//
			// Create Links Nodes
			// Server Node
			//
			XmlElement serverNode;
			serverNode = dsmlConfig.CreateElement("server");
			serverNode.InnerText = domainController;
			//
			// Port node
			//
			XmlElement portNode;
			portNode   = dsmlConfig.CreateElement("port");
			// The LDAP port, written as text like the two timeouts and the connection limit below.
			portNode.InnerText = "389";
			//
			// connectTimeout node
			//
			XmlElement conNode;
			conNode   = dsmlConfig.CreateElement("connectTimeout");
			conNode.InnerText="30";
			//
			// operationTimeout node
			//
			XmlElement fctNode;
			fctNode   = dsmlConfig.CreateElement("operationTimeout");
			fctNode.InnerText="30";
			//
			// maxConnections node
			//
			XmlElement mcNode;
			mcNode    = dsmlConfig.CreateElement("maxConnections");
			mcNode.InnerText = "10";

			
			//
			// Append the child nodes to the "virtualDirectory" node. 
			//
			newNode.AppendChild(serverNode);
			newNode.AppendChild(portNode);
			newNode.AppendChild(conNode);
			newNode.AppendChild(fctNode);
			newNode.AppendChild(mcNode);
			
			return newNode;
		}

		private void cmdModifyConfig_Click(object sender, System.EventArgs e)
		{
			// The logical name is read again here, so the entry matches the current box, which
			// Reset or editing may have changed since step 1.
			if (WriteToConfigurationFile(txtLogicalName.Text))
			{
				// The DN is looked up before step 3 opens, so its box holds a value to replace
				// "dc=" with in the samples.
				txtDN.Text = GetDomainDN(txtADServerName.Text);
				Step2Status.Text = "Completed";
				EnableStep(3);
			}
		}

		private void cmdModifySamples_Click(object sender, System.EventArgs e)
		{
			string extensionsDirectory = appLocation;
			string sampleFileName      = string.Empty;
			string defaulthtmlPath     = string.Empty;
			// The samples are located relative to the part of appLocation before "\bin". For
			// example "C:\App\bin" gives "C:\App\documents\samples\". When step 1 has not run,
			// appLocation is empty and the handler stops here.
			int    emplace             = extensionsDirectory.IndexOf(@"\bin");
			if (emplace == -1)
			{
				MessageBox.Show("Internal Error -"+ appLocation);
				return;
			}
			
			//
			// Replace values on sample.config
			//

			try
			{
				sampleFileName     = extensionsDirectory.Substring(0,emplace) + @"\documents\samples\sample.config";
				defaulthtmlPath    = extensionsDirectory.Substring(0,emplace) + @"\documents\samples\default.html";
				extensionsDirectory= extensionsDirectory.Substring(0,emplace) + @"\documents\samples\";

				// Each folder is rewritten in turn. A missing folder makes GetFiles throw, which
				// aborts the remaining folders and leaves sample.config untouched.
				string[] filePaths = Directory.GetFiles(extensionsDirectory+"basic","*.xml");
				{
					foreach(string fileName in filePaths)
					{
						ModifySample(fileName);
					}
				}
			
				filePaths = Directory.GetFiles(extensionsDirectory+"advanced","*.xml");
				{
					foreach(string fileName in filePaths)
					{
						ModifySample(fileName);
					}
				}
			
				filePaths = Directory.GetFiles(extensionsDirectory+@"advanced\query","*.xml");
				{
					foreach(string fileName in filePaths)
					{
						ModifySample(fileName);
					}
				}

				filePaths = Directory.GetFiles(extensionsDirectory+@"programming\c#","*.xml");
				{
					foreach(string fileName in filePaths)
					{
						ModifySample(fileName);
					}
				}

				// sample.config is rewritten after the XML samples; its root's first child
				// receives the server name and the next sibling the logical name, so it depends on
				// that child order.
				XmlDocument sampleDoc = new XmlDocument();
				sampleDoc.XmlResolver = null;
				sampleDoc.Load(sampleFileName);

				XmlNode node       = sampleDoc.DocumentElement;
				node               = node.FirstChild;
				node.InnerText     = txtServerName.Text;
				node               = node.NextSibling;
				node.InnerText     = txtLogicalName.Text;

				XmlTextWriter writer = new XmlTextWriter(sampleFileName,Encoding.Unicode);
				writer.Formatting    =  Formatting.Indented;
				
				sampleDoc.WriteTo(writer);
				writer.Flush();
				writer.Close();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
				return;
			}

			Step3Status.Text = "Completed";
			// Passing 4 disables all three steps, which also disables cmdTest, so it is re-enabled
			// on the next line.
			EnableStep(4);
			cmdTest.Enabled = true;
			// Starting the HTML path opens it with whatever program the shell associates with it.
			if (MessageBox.Show(this,"Launch the samples Now?",this.Text,MessageBoxButtons.YesNo) == DialogResult.Yes)
				System.Diagnostics.Process.Start(defaulthtmlPath);
		}        

		private void cmdReset_Click(object sender, System.EventArgs e)
		{
			// Only the form state is reset; the IIS directory, configuration entry and appLocation
			// are kept, so step 1 can run again with a new name.
			EnableStep(1);

			// Clearing the logical name fires TextChanged, so the URL falls back to the site root
			// form until a new name is typed.
			txtLogicalName.Text  = string.Empty;
			txtLogicalName.Focus();

			Step1Status.Text     =  "[Not Completed]";
			Step2Status.Text     =  "[Not Completed]";
			Step3Status.Text     =  "[Not Completed]";
			
		}

		/// <summary>
		/// Opens an xml document and changes all instances of 'dn' like arguments
		/// </summary>
		/// <param name="fileName"></param>
		private void ModifySample(string fileName)
		{
			try
			{
				// The status label shows the file being processed; a file that fails is skipped
				// silently in the empty catch, so the remaining files are still processed.
				Step3Status.Text = "Processing " + fileName;
				XmlDocument doc  = new XmlDocument();
				doc.XmlResolver  = null;
				doc.Load(fileName);
				
				// The whole tree from the root element is walked, replacing the "dc=" tail of
				// every dn and newSuperior attribute with the DN from the step 3 box.
				ReplaceDNSamples(doc.DocumentElement,sampleDN,txtDN.Text);
				
				XmlTextWriter writer = new XmlTextWriter(fileName,Encoding.Unicode);
				writer.Formatting    =  Formatting.Indented;
				
				doc.WriteTo(writer);
				writer.Flush();
				writer.Close();
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Iterates over the Document Model replacing any occurances of a specific string as part of a 'dn' attribute
		/// </summary>
		/// <param name="node"></param>
		/// <param name="oldString"></param>
		/// <param name="newString"></param>
		private void ReplaceDNSamples(XmlNode node,string oldString,string newString)
		{
			if (node == null)
				return;
			
			XmlAttribute att;
			try
			{
				// Text and other non-element nodes have a null attribute collection, so indexing
				// it throws and the walk stops at them; they have no children to visit anyway.
				att = node.Attributes["dn"];
			}
			catch(Exception)
			{
				return;
			}

			// A missing dn attribute returns null here, and ReplaceAttribute ignores null.
			ReplaceAttribute(att,oldString,newString);

			if (node.Attributes["newSuperior"] != null)
				ReplaceAttribute(node.Attributes["newSuperior"],oldString,newString);
			
			if ( node.HasChildNodes)
			{
				node        = node.FirstChild;
				while ( node != null)
				{
					// Each child is visited recursively; the loop variable reuses node because the
					// parent is no longer needed.
					ReplaceDNSamples(node,oldString,newString);
					node = node.NextSibling;
				}
			}
        
		}

		private void ReplaceAttribute(XmlAttribute attr,string oldString,string newString)
		{
			try
			{
				if (attr == null)
					return;

				string tmpString = attr.Value;
				// Everything from the first match to the end of the value is replaced. For example
				// "cn=u,dc=old,dc=com" with new text "DC=a,DC=b" becomes "cn=u,DC=a,DC=b". A
				// mixed-case form such as "Dc=" matches neither search and is left alone.
				int emplace = tmpString.IndexOf(oldString);
				//
				// Handle situations where the string is found regardless if it is found
				// defined with upper characters or not.
				//
				if (emplace == -1)
					emplace = tmpString.IndexOf(oldString.ToUpper());


				if (emplace != -1)
				{
					string newValue = tmpString.Substring(0,emplace)
						+ newString;
					attr.Value = newValue;
				}
			}
			catch
			{
			}
		}

		private void cmdTest_Click(object sender, System.EventArgs e)
		{
            try
            {
                //
                // Create an empty SOAP message to send
                //
                WebRequest request = WebRequest.Create(txtUrl.Text);
                // The logged-on user's credentials are sent, matching the integrated Windows
                // authentication set on the virtual directory in step 1.
                request.Credentials = CredentialCache.DefaultCredentials;
					
                HttpWebRequest httprequest = (HttpWebRequest)request;

                // The SOAPAction header and POST method must be set before the request stream is
                // opened, because opening it starts sending the request.
                httprequest.Headers.Add("SOAPAction", "\"#batchRequest\"");
					
                httprequest.Method = "POST";

                Stream requestStream  = httprequest.GetRequestStream();
                StreamWriter requestWriter    = new StreamWriter(requestStream);

                string requestMessage =
                    "<se:Envelope xmlns:se=\"http://schemas.xmlsoap.org/soap/envelope/\"><se:Body xmlns=\"urn:oasis:names:tc:DSML:2:0:core\"><batchRequest/></se:Body></se:Envelope>";
					
                requestWriter.Write(requestMessage);
                requestWriter.Flush();
                // Closing the writer also closes the request stream, which must happen before
                // GetResponse can send the body.
                requestWriter.Close();

                //
                // Send Request and wait for response
                //
                WebResponse response     = httprequest.GetResponse();

                Stream responseStream    = response.GetResponseStream();
                StreamReader responseReader      = new StreamReader(responseStream);

                XmlDocument doc          = new XmlDocument();
                doc.XmlResolver          = null;
                doc.Load(responseReader);
                responseReader.Close();

                XmlElement root          = doc.DocumentElement;
                // Expects the response root to be the Envelope, its first child the Body, and that
                // element's first child the batchResponse. An empty batchResponse means the
                // service answered the empty request without error.
                XmlNode node             = root.FirstChild.FirstChild;
                string msg               = string.Empty;
                if(node.HasChildNodes)
                {
                    XmlNode err          = node.FirstChild;
                    // Only the first child of the batchResponse is shown, as raw XML, when it
                    // holds any content.
                    msg                  = "Failed with error message: " + err.OuterXml;
                }
                else
                    msg                  = "Connected succesfully!";

                MessageBox.Show(this,msg,this.Text);

            }
            catch(Exception ex)
            {
					
                // Network failures, HTTP errors and responses that don't match the expected shape
                // all end up here as a message box.
                MessageBox.Show(this,ex.Message,this.Text);
            }
		}
	}
}
