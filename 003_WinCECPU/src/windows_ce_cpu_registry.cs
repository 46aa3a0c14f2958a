using System;
using System.Drawing;
using System.Collections;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.VisualStudio.DeviceConnectivity;
using Win32 = Microsoft.SDAuthUtil.Form1;


namespace WinCECPU
{
	public class RapiProvider
	{
		//Implement the signatures of the RAPI functions that you need to use in your code. 
		[DllImport("rapi.Dll", EntryPoint="CeRapiInitEx")]
		//Must call CeRapiInitEx to initialize a session with the mobile device.
		public static extern uint CeRapiInitEx(ref RapiProvider.RAPIINIT rapiInit);

		[DllImport("rapi.Dll", EntryPoint="CeRapiUninit")]
		//Must call CeRapiUninit when ending a session.
		public static extern uint CeRapiUninit();

		[DllImport("rapi.Dll", EntryPoint="CeGetSystemInfo")]
		//Retrieves information about the current system.
		public static extern uint CeGetSystemInfo(ref RapiProvider.SYSTEM_INFO info);

		[DllImport("kernel32.Dll", EntryPoint="WaitForSingleObject")]
		//Waits until the specified object is in the signaled state or the time-out interval elapses.
		public static extern uint WaitForSingleObject(uint hObject, uint dwTimeout);

		//RAPI error return values. 
		public const uint NO_ERROR = 0;
		public const uint E_FAIL = 0x80004005;

		//Wait result constant
		public const uint WAIT_OBJECT_0 = 0;

		// Get Device CPU Type -
		// This function will return TRUE if successful otherwise FALSE
		// Therefore the third parameter nCPUType will be set with CPU Type on successful return
		// nTimeout - value to specify the time to wait
		public static bool GetDeviceCPUType(ref uint nCPUType, int nTimeout)
		{
			uint hResult;		// return code from RAPI call
			bool bResult = false;			// Return code for this function
			RapiProvider.SYSTEM_INFO rapi_info;	// structure info
			rapi_info = new RapiProvider.SYSTEM_INFO();

			RapiProvider.RAPIINIT rapi_init;
			rapi_init = new RapiProvider.RAPIINIT();
			// Marshal.SizeOf gives 12 here (three uint fields of 4 bytes), and cbSize has to be
			// filled in before CeRapiInitEx reads the structure.
			rapi_init.cbSize = (uint)Marshal.SizeOf(rapi_init);
			
			// Reset first so callers read 0 whenever the function returns false.
			nCPUType = 0;

			hResult = CeRapiInitEx(ref rapi_init);
			if ( hResult == NO_ERROR )
			{
				// nTimeout is in milliseconds. Any result other than WAIT_OBJECT_0, including a
				// timeout, or a failed initialization leaves bResult false.
				hResult = WaitForSingleObject(rapi_init.heRapiInit, (uint)nTimeout);
				if ( hResult == WAIT_OBJECT_0 && rapi_init.hrRapiInit == NO_ERROR )
				{
					//initialization succeeded
					CeGetSystemInfo(ref rapi_info);	// get system information
					CeRapiUninit();
					// The processor type is read after CeRapiUninit because rapi_info was already
					// filled by CeGetSystemInfo.
					nCPUType = rapi_info.dwProcessorType;
					bResult = true;
				}
				else
				{
					// The session was started, so it is ended even when the device did not answer.
					CeRapiUninit();
				}
			}

            //Cannot terminate/uninit failed initialization just return
			return( bResult );
		}//end of GetDeviceCPUType function

		public struct RAPIINIT
		{
			/// <summary>
			/// Layout must match the native structure field for field. CeRapiInitEx writes
			/// heRapiInit and hrRapiInit back through the ref argument.
			/// </summary>
			public uint cbSize; // Specifies the size, in bytes, of this structure. This
								// member is used for version checking and is required.

			public uint heRapiInit; // Specifies a handle to an event. The session
									// manager sets this event when the RAPI initialization
									// is complete. The application should use a function
									// like WaitForSingleObject to determine when
									// this event is set so the application knows when the
									// RAPI framework is ready for remote function calls.

			public uint hrRapiInit; // Contains the final result of the initialization
									// process. The application can safely use any RAPI
									// functions after the initialization event, heRapiInit,
									// is signaled and this member is written to.		
		}//end of RAPIINIT

		//crude struct definition of SYSTEM_INFO
        //Note: made everything 32bit. As this is an old SDK before 64bit became a reality.
		public struct SYSTEM_INFO
		{
			/// <summary>
			/// Field order and widths must match the native layout for marshalling: 2+2+7×4+2+2 =
			/// 36 bytes, with dwProcessorType at byte offset 24. Reordering or widening a field
			/// shifts every later value.
			/// </summary>
			public ushort wProcessorArchitecture; 
			public ushort wReserved; 
			public uint dwPageSize; 
			public uint lpMinimumApplicationAddress; 
			public uint lpMaximumApplicationAddress; 
			public uint dwActiveProcessorMask; 
			public uint dwNumberOfProcessors; 
			public uint dwProcessorType; //What we are really interested in this member.
			public uint dwAllocationGranularity; 
			public ushort wProcessorLevel; 
			public ushort wProcessorRevision; 
		}//end of SYSTEM_INFO
	}

	public class ConManHelper
	{
		[DllImport("kernel32.Dll", EntryPoint="GetLastError")]
		public static extern uint GetLastError();

		private IConManDataStore m_dataStore;
		private ITypeToArchitectureMap m_nodeArchMap;

		/// <summary>
		/// Returns false only when Load throws. A failure to find the application data folder is
		/// thrown to the caller instead.
		/// </summary>
		public bool LoadDataStore(string strPlatform)
		{
			bool bRet = true;
			m_dataStore = new ConManDataStore();

			m_dataStore.SetLocale(GetVSLocale());

			// Locate the datastore
			string userDataDir;

			// get the current user application data directory ("Application Data")
			System.Text.StringBuilder path = new System.Text.StringBuilder(1024, 1024);
            
			// retrieves the current user's application data folder
			if(!Win32.GetCurrentUserAppData(path))
			{
				Exception ex = new Exception("Can't get current user application data");
				ex.Source = "GetCurrentUserAppData";
				throw ex;
			}

			// now build the complete path and filename
			userDataDir = path.ToString() + @"\Microsoft\VisualStudio\devices\7.1\conman_ds";

			try
			{
				// Only if this load succeeds is m_nodeArchMap set, and AddArchMap and
				// RemoveArchMap check that field before doing anything.
				m_dataStore.Load(userDataDir);
			}
			catch(Exception)
			{
				bRet = false;
			}

			if( bRet )
			{
				IPlatformContainer pPlatformContainer;
				IPlatform pWindowsCEPlatform;
				pPlatformContainer = m_dataStore.Platforms;

				pWindowsCEPlatform = pPlatformContainer.FindPlatformByInvariantName(strPlatform);
		
				m_nodeArchMap = pWindowsCEPlatform.TypeToArchitectureMap;
			}
			return bRet;
		}

		public struct ArchMap
		{
			public String CPUType;
			public String Arch;
		}

		/// <summary>
		/// Two passes over the property names: the first counts them to size the array, the second
		/// fills it. Reset is required between passes. With no properties the result is an empty
		/// array, not null.
		/// </summary>
		public ArchMap[] GetArchMaps()
		{
			ArchMap[] archMaps = null;
			IEnumerator propertyNameEnumerator = ((INode) m_nodeArchMap).EnumeratePropertyNames().GetEnumerator();
			propertyNameEnumerator.Reset();
			int counter = 0;
			while(propertyNameEnumerator.MoveNext())
			{
				counter++;
			}
			archMaps = new ArchMap[counter];

			propertyNameEnumerator.Reset();
			int pos=0;
			while(propertyNameEnumerator.MoveNext())
			{		
				String strName;
				strName = propertyNameEnumerator.Current.ToString();
				// ArchMap is a struct, so its fields can be assigned directly on the array
				// element.
				archMaps[pos].CPUType = strName;
				archMaps[pos].Arch = ((INode) m_nodeArchMap).FindProperty(strName);

				pos++;
			}

			return archMaps;
		}

		/// <summary>
		/// Returns false when no map was loaded. The new property is marked protected and
		/// read-only.
		/// </summary>
		public bool AddArchMap(String strCPUType, String strArch)
		{
			bool bRet = false;
			if( m_nodeArchMap != null )
			{
				((INode) m_nodeArchMap).AddProperty(strCPUType, strArch);
				((INode) m_nodeArchMap).SetPropertyProtected(strCPUType, true);
				((INode) m_nodeArchMap).SetPropertyReadOnly(strCPUType, true);
				bRet = true;
			}
			return bRet;
		}

		/// <summary>
		/// Clears the protection that AddArchMap sets before removing. Any exception from either
		/// call is reported as false.
		/// </summary>
		public bool RemoveArchMap(String strCPUType)
		{
			bool bRet = false;
			if( m_nodeArchMap != null )
			{
				bRet = true;
				try
				{
					((INode) m_nodeArchMap).SetPropertyProtected(strCPUType, false);
					((INode) m_nodeArchMap).RemoveProperty(strCPUType);
				}
				catch( Exception )
				{
					bRet = false;
				}
			}
			return bRet;
		}

		/// <summary>
		/// Requires LoadDataStore to have run first, since m_dataStore is created there.
		/// </summary>
		public void SaveDataStore()
		{
			m_dataStore.Save();
		}

		private int GetVSLocale()
		{
			int nLocale = 0;

			// Returns 0 when the key is absent.
			Microsoft.Win32.RegistryKey RegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.1\General");
			if( RegKey != null )
			{
				nLocale = (int)RegKey.GetValue("UILanguage");
				RegKey.Close();
			}
            	
			return nLocale;
		}
	}

	public class Form1 : System.Windows.Forms.Form
	{
		// CPU name constants
		private const String cpuArmV4T = "ARMV4T";
		private const String cpuArmV4I = "ARMV4I";

		// Message string constants
		private const String msgAlreadyConfigured = "The device is already configured for this version of the .NET Compact Framework.";
		private const String msgBeforeConfigure1  = "Are you sure you want to configure the device for the ";
		private const String msgBeforeConfigure2  = " version of\nthe .NET Compact Framework?";
		private const String msgConnectionFailed  = "Connection attempt failed. Make sure the device is connected using ActiveSync.";
		private const String msgOverride1         = "The device is currently configured for the ";
		private const String msgOverride2         = " version of the .NET Compact Framework.\nDo you want to override it?";
		private const String msgSucceeded1        = "Configuration succeeded. The device is now configured for the ";
		private const String msgSucceeded2        = " version of the .NET Compact Framework.\nRestart Visual Studio for these changes to take effect.";
		private const String msgDataLoadFailed    = "You must open a Smart Device application\nbefore run this Add-In.";
		private const String msgCaption			  = "Select Window CE Device CPU";
		public bool DataStoreLoaded;
		public bool StatusOK;

		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.ComboBox comboBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private ConManHelper m_cmHelper;
		private System.Windows.Forms.Label label3;
		ConManHelper.ArchMap[] m_archMaps = new ConManHelper.ArchMap[0];
		private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button buttonConfig;
        private System.Windows.Forms.GroupBox groupBoxGetConfig;
        private System.Windows.Forms.Label labelCurrentCPU;
        private System.Windows.Forms.Button buttonRefresh;
		private System.Windows.Forms.Label label4;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			StatusOK = true;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Stays disabled until comboBox1_SelectedIndexChanged sees a non-empty selection.
			buttonConfig.Enabled = false;

			m_cmHelper = new ConManHelper();
			int i;
			int iIndex=0;
			DataStoreLoaded = m_cmHelper.LoadDataStore("Windows CE");
			if( DataStoreLoaded )
			{
				m_archMaps = m_cmHelper.GetArchMaps();
				labelCurrentCPU.Text = GetArchForCurrentDevice();
				// StatusOK is false only when rapi.dll could not be loaded. The list is not
				// filled, and Main does not run the form.
				if( StatusOK == false )
				{
					return;
				}

				// One slot more than the number of maps leaves room for the ARMV4I entry added in
				// front of ARMV4T. ARMV4T itself passes the duplicate check only once, so at most
				// one extra entry is added.
				String[] strCPUs = new String[m_archMaps.Length + 1];
				for(i = 0; i < m_archMaps.Length; i++)
				{
					int j;
					bool bFound = false;

					// See if the Arch is already in the list
					for(j = 0; j < iIndex; j++)
					{
						if( strCPUs[j] == m_archMaps[i].Arch )
						{
							bFound = true;
							break;
						}
					}

					// If not found, need to include it
					if( !bFound )
					{
						// Support for ARMV4T->ARMV4I mapping since ARMV4I really means all
						// armv4 based systems. Only support the currently deployed get SDK binaries
						// and GetSDKPE1 (evc4 based) versions. Assume the ARMV4T binaries will
						// become available eventually.
						if( String.Compare(m_archMaps[i].Arch, cpuArmV4T, true) == 0 )
						{
							// Add as an option ARMV4I
							strCPUs[iIndex] = cpuArmV4I;
							iIndex++;
						}

						// Enter the original architecture
						strCPUs[iIndex] = m_archMaps[i].Arch;
						iIndex++;
					}
				}

				// Adds a leading empty entry. For maps with ARMV4T and SH3, strCPUs is {ARMV4I,
				// ARMV4T, SH3}, iIndex goes from 3 to 4, and the sorted list is {"", ARMV4I,
				// ARMV4T, SH3}. The empty string sorts first, so the combo starts blank.
				iIndex++;
				String[] strCPUsSorted = new String[iIndex];
				strCPUsSorted[0] = "";
				for(i = 1; i < iIndex; i++)
				{
					strCPUsSorted[i] = strCPUs[i-1];
				}

				// Sort the items and set the datasource of the combox box
				Array.Sort(strCPUsSorted);
				comboBox1.DataSource = strCPUsSorted;
			}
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
            this.buttonConfig = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.groupBoxGetConfig = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.buttonRefresh = new System.Windows.Forms.Button();
            this.labelCurrentCPU = new System.Windows.Forms.Label();
            this.groupBoxGetConfig.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonConfig
            // 
            this.buttonConfig.Location = new System.Drawing.Point(300, 8);
            this.buttonConfig.Name = "buttonConfig";
            this.buttonConfig.Size = new System.Drawing.Size(96, 24);
            this.buttonConfig.TabIndex = 2;
            this.buttonConfig.Text = "&Configure";
            this.buttonConfig.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.keyHandler);
            this.buttonConfig.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(300, 40);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(96, 24);
            this.button2.TabIndex = 3;
            this.button2.Text = "Close";
            this.button2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.keyHandler);
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.Location = new System.Drawing.Point(24, 144);
            this.comboBox1.MaxDropDownItems = 20;
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(136, 21);
            this.comboBox1.TabIndex = 1;
            this.comboBox1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.keyHandler);
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 120);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(280, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "2. &Select the device architecture:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(280, 56);
            this.label2.TabIndex = 5;
            this.label2.Text = "Before you can deploy to a Windows CE device, you must first specify the architec" +
                "ture of the device. This will ensure the correct version of the .NET Compact Fra" +
                "mework is installed.";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(8, 80);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(280, 32);
            this.label3.TabIndex = 6;
            this.label3.Text = "1. Use ActiveSync to establish a connection between the development computer and" +
                " the device.";
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(300, 72);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(96, 24);
            this.button3.TabIndex = 7;
            this.button3.Text = "Help";
            this.button3.Visible = false;
            // 
            // groupBoxGetConfig
            // 
            this.groupBoxGetConfig.Controls.Add(this.label4);
            this.groupBoxGetConfig.Controls.Add(this.buttonRefresh);
            this.groupBoxGetConfig.Controls.Add(this.labelCurrentCPU);
            this.groupBoxGetConfig.Location = new System.Drawing.Point(8, 176);
            this.groupBoxGetConfig.Name = "groupBoxGetConfig";
            this.groupBoxGetConfig.Size = new System.Drawing.Size(392, 48);
            this.groupBoxGetConfig.TabIndex = 8;
            this.groupBoxGetConfig.TabStop = false;
            // 
            // label4
            // 
            this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.label4.Location = new System.Drawing.Point(8, 16);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(120, 15);
            this.label4.TabIndex = 2;
            this.label4.Text = "Current configuration:";
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // buttonRefresh
            // 
            this.buttonRefresh.Location = new System.Drawing.Point(288, 16);
            this.buttonRefresh.Name = "buttonRefresh";
            this.buttonRefresh.Size = new System.Drawing.Size(96, 24);
            this.buttonRefresh.TabIndex = 1;
            this.buttonRefresh.Text = "Refresh";
            this.buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
            // 
            // labelCurrentCPU
            // 
            this.labelCurrentCPU.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelCurrentCPU.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.labelCurrentCPU.Location = new System.Drawing.Point(128, 16);
            this.labelCurrentCPU.Name = "labelCurrentCPU";
            this.labelCurrentCPU.Size = new System.Drawing.Size(120, 15);
            this.labelCurrentCPU.TabIndex = 0;
            this.labelCurrentCPU.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(408, 237);
            this.Controls.Add(this.groupBoxGetConfig);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.buttonConfig);
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Select Windows CE CPU";
            this.groupBoxGetConfig.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		private void keyHandler( object sender, KeyPressEventArgs ex )
		{
			char key;
			key = ex.KeyChar;
			switch ( key )
			{
				case (char)27:	//escape
					Close();
					break;
				default:
					break;
			}
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			AddConfig();
		}

		private void AddConfig()
		{
			uint nCPUType = 0;
			String strCPUType = "";
			bool bResult = false;
			String strNewArchitecture;
			int iConnectTimeout = 5000;
			int iFound = -1;

			// establish a connection - please ensure that device/emulator is connected with active synch
			// when using the CE emulatore there is a bug in the CE emulator else message box would popup for new partnership.
			strNewArchitecture = comboBox1.GetItemText(comboBox1.SelectedItem);
			bool bAddConfig = false;
			DialogResult result;

			// Avoid this from being called within 5 seconds of the last call. Bypass
			// bug where if you click on the button a number of times and the device
			// isn't responding to the activesync connection.
			buttonConfig.Text = "Wait...";
			buttonConfig.Enabled = false;
			bResult = RapiProvider.GetDeviceCPUType(ref nCPUType, iConnectTimeout);

			buttonConfig.Enabled = true;
			buttonConfig.Focus();
			buttonConfig.Text = "&Configure";
			
			if ( bResult == false)
			{
				System.Windows.Forms.MessageBox.Show(msgConnectionFailed, msgCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Map keys are the processor type written as a decimal string, so the lookup compares
			// against nCPUType.ToString().
			strCPUType = nCPUType.ToString();

			// Check to see if new CPU type exists
			iFound = -1;
			for(int j = 0; j < m_archMaps.Length; j++)
			{
				if( m_archMaps[j].CPUType == strCPUType )
				{
					iFound = j;
					break;
				}
			}
			
			// Warning to the user if Windows CE device already exists in device conguration
			if( iFound < 0 )
			{
				// Configure for new device
				result = System.Windows.Forms.MessageBox.Show(msgBeforeConfigure1 + strNewArchitecture + msgBeforeConfigure2, msgCaption, MessageBoxButtons.YesNo);
				if( result == DialogResult.Yes )
				{
					bAddConfig = true;
				}
			}
			else
			{
				// Existing configuration found
				if( m_archMaps[iFound].Arch == strNewArchitecture || ( String.Compare(strNewArchitecture, cpuArmV4I, true) == 0 && m_archMaps[iFound].Arch == cpuArmV4T ) )
				{
					// Already configured for this architecture
					System.Windows.Forms.MessageBox.Show(msgAlreadyConfigured, msgCaption);
					bAddConfig = false;
				}
				else
				{
					result = System.Windows.Forms.MessageBox.Show(msgOverride1 + m_archMaps[iFound].Arch + msgOverride2, msgCaption, MessageBoxButtons.YesNo);
					if( result == DialogResult.Yes )
					{
						// The old entry is removed first, and only once that succeeds does AddArchMap
						// below write the new one under the same CPU type key.
						bAddConfig = m_cmHelper.RemoveArchMap(strCPUType);
					}
				}
			}

			// Now look to add the configuration
			if( bAddConfig )
			{
				// Support ARMV4T->ARMV4I mapping
				if( String.Compare(strNewArchitecture, cpuArmV4I, true) == 0 )
				{
					strNewArchitecture = cpuArmV4T;
				}
				m_cmHelper.AddArchMap(strCPUType, strNewArchitecture);
				m_cmHelper.SaveDataStore();

				// Re-read so later lookups in this form see the entry just saved.
				m_archMaps = m_cmHelper.GetArchMaps();
				System.Windows.Forms.MessageBox.Show(msgSucceeded1 + strNewArchitecture + msgSucceeded2, msgCaption);

				// Set the current device configuration results
				labelCurrentCPU.Text = strNewArchitecture;
			}
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		public void LoadDataStoreFailed()
		{
			buttonConfig.Enabled = false;
			comboBox1.Enabled = false;
			comboBox1.Text = "";
			System.Windows.Forms.MessageBox.Show(msgDataLoadFailed, msgCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		[STAThread]
		static void Main() 
		{
			Form1 oMainForm;
			oMainForm = new Form1();
			// If the constructor cleared StatusOK, the process ends without showing the form.
			if( oMainForm.StatusOK==true )
			{
				if( oMainForm.DataStoreLoaded==false ) oMainForm.LoadDataStoreFailed();
				Application.Run(oMainForm);
			}
		}

		private void comboBox1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			String strPlatformToAdd;
			bool buttonConfigEnabled;

			// get the string value of the item selected (which is a platform to add to VC7)
			strPlatformToAdd = comboBox1.Items[comboBox1.SelectedIndex].ToString();

			buttonConfigEnabled = true;

			if (strPlatformToAdd.Length == 0)
			{
				buttonConfigEnabled = false;
			} 

			buttonConfig.Enabled = buttonConfigEnabled;
		}

		private string GetArchForCurrentDevice()
		{
			bool ret = false;
			String strArch = "";
			uint nCPUType = 0;
			int iFound = -1;

			// establish a connection - please ensure that device/emulator is connected with active synch
			// when using the CE emulatore there is a bug in the CE emulator else message box would popup for new partnership.
			try
			{
				// A DllNotFoundException means rapi.dll could not be loaded. That case is the only
				// one that clears StatusOK; a device that is simply absent only returns false.
				ret = RapiProvider.GetDeviceCPUType(ref nCPUType, 4000);
			}
			catch(System.DllNotFoundException)
			{
				System.Windows.Forms.MessageBox.Show("Tool cannot initialize components. Please ensure ActiveSync is properly installed before running this tool", msgCaption);
				ret = false;
				StatusOK = false;
			}
			if( ret )
			{
				for(int j = 0; j < m_archMaps.Length; j++)
				{
					if( m_archMaps[j].CPUType == nCPUType.ToString() )
					{
						iFound = j;
						break;
					}
				}
				if( iFound >= 0 )
				{
					strArch = m_archMaps[iFound].Arch;
				}
				else
				{
					strArch = "(Not configured)";
				}
			}
			else
			{
				strArch = "(Device not connected)";
			}
			return strArch;
		}

		private void buttonRefresh_Click(object sender, System.EventArgs e)
		{
			labelCurrentCPU.Text = "Wait ...";
			// Forces "Wait ..." to paint before the blocking call of up to 4000 ms.
			labelCurrentCPU.Refresh();
			labelCurrentCPU.Text = GetArchForCurrentDevice();
		}
	}
}
