/*
 * A desktop window that prepares a remote device over one TCP connection. It connects to the
 * address the user types, sends numeric commands as ASCII decimal text, and moves files both ways
 * with a chunked, acknowledged protocol. The Connect button runs the whole sequence: DoConnect,
 * then DoPrepDevice, then DoLaunchConman. DoPrepDevice exchanges key files through the native
 * CryptoAPIWrapper.dll and keeps the provider and exchange key handles in fields. DoLaunchConman
 * sends platform-specific files from a folder found at load time. The Connect button's Enabled
 * flag doubles as the connected state that the disconnect and closing paths check.
 */
using System; 
using System.Drawing; 
using System.ComponentModel; 
using System.Windows.Forms; 
using System.Data;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Resources;
using System.Reflection;

namespace Microsoft.SDAuthUtil
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		// Commands to send to the target
		private const int COMMAND_DISCONNECT=							1;	 // Disconnect the connection manager from the active device connection
		/// <summary>
		/// Each command goes to the device as the ASCII decimal text of its value; for example,
		/// COMMAND_PREP is sent as the single character 3.
		/// </summary>
		private const int COMMAND_UNPREP=								2;	 // Remove any files placed on the device
		private const int COMMAND_PREP=									3;	 // Copy files to the device to set it up as a target
		private const int COMMAND_LAUNCH_CONMAN=						4;	 // Copy the connection manager files to the device and launch them

		// Platforms for COMMAND_LAUNCH_CONMAN
		private const int UNRECOGNIZED_PLATFORM=						-1;
		/// <summary>
		/// The device answers COMMAND_LAUNCH_CONMAN with one of these values as text, and
		/// DoLaunchConman maps each one to a subfolder of the Target directory, so these numbers
		/// must match what the device sends.
		/// </summary>
		private const int WINCE_3_ARM=									0;
		private const int WINCE_3_MIPS=									1;
		private const int WINCE_3_SH3=									2;
		private const int WINCE_3_X86=									3;
		private const int WINCE_4_ARMV4=								4;
		private const int WINCE_4_ARMV4T=								5;
		private const int WINCE_4_MIPS16=								6;
		private const int WINCE_4_MIPS_II=								7;
		private const int WINCE_4_MIPS_II_FP=							8;
		private const int WINCE_4_MIPS_IV=								9;
		private const int WINCE_4_MIPS_IV_FP=							10;
		private const int WINCE_4_SH3=									11;
		private const int WINCE_4_SH4=									12;
		private const int WINCE_4_X86=									13;

		// Used to locate the application data folder
		private const int CSIDL_LOCAL_APPDATA =							0x001c;
		private const int CSIDL_COMMON_APPDATA =						0x0023;
		/// <summary>
		/// Asks SHGetFolderPath for the folder's current location rather than its default one.
		/// </summary>
		private const int SHGFP_TYPE_CURRENT =							0x0000;  

		#region Standard dlls which are used
		/// <summary>
		/// These exports take and return crypto handles as uint and file names as byte arrays; the
		/// callers below pass ASCII bytes with an explicit trailing NUL so the native side receives
		/// a terminated string.
		/// </summary>
		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint Wrap_CryptAcquireContext();

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint Wrap_CryptCreateHash(uint hCryptProv);

		[DllImport("CryptoAPIWrapper.dll")] 
		public static extern uint Wrap_GetExchangeKey(uint hCryptProv);

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint LoadPrivateKey(uint hCryptProv, byte[] fileName);

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern void DoDryRun();

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint Wrap_CryptStoreKeyToLocalFile( uint hProv, uint hKey, [In, Out, MarshalAs(UnmanagedType.LPArray)] byte [] fileName, uint hXchgKey );
		
		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint ProcessFileFromDevice([In, Out, MarshalAs(UnmanagedType.LPArray)] byte [] targetPath, [In, Out, MarshalAs(UnmanagedType.LPArray)] byte [] sourceFileName );
		
		[DllImport("CryptoAPIWrapper.dll")]
		public static extern void DumpBlobToFile( [In, Out, MarshalAs(UnmanagedType.LPArray)] sbyte[] keyBytes, [In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] fileName, uint keyLength );

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint DropPublicKeyAndUserMachineInfoToFile( byte[] fileName, uint hCryptProv, uint hXchgKey );

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern string Wrap_CryptDecrypt(uint hKey, [In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] cipherText, [In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] someBytes, uint bufSize );

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint Wrap_GetPublicKey(uint hProv, [In, Out, MarshalAs(UnmanagedType.LPArray)] sbyte[] keyBytes );

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint Wrap_GetPublicKeyPassXchg(uint hProv, [In, Out, MarshalAs(UnmanagedType.LPArray)] sbyte[] keyBytes, uint hXchgKey );

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint Wrap_ImportSessionKey(uint hProv, uint keyLength, [In, Out, MarshalAs(UnmanagedType.LPArray)] byte [] keyBytes );
		
		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint Wrap_CryptEncrypt(uint hKey, byte[] plainText, [In, Out, MarshalAs(UnmanagedType.LPArray)] sbyte[] cipherText, uint bufSize );

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern void GetUserMachineName([In, Out, MarshalAs(UnmanagedType.LPArray)]byte [] userMachineNameAsSBytes, uint bufSize );

		[DllImport("shell32.dll")]  
		public static extern int SHGetFolderPath( int hWnd,  int nFolder,  int hToken,  int dwFlags,System.Text.StringBuilder szRet );
		#endregion

		/// <summary>
		/// SHGetFolderPath returns an HRESULT, and only 0 (S_OK) counts as success, so any other
		/// result makes this return false.
		/// </summary>
		public static bool GetCurrentUserAppData(System.Text.StringBuilder szRet)
		{
			int Ret;
			Ret = SHGetFolderPath( 0, CSIDL_LOCAL_APPDATA, 0, SHGFP_TYPE_CURRENT,szRet );
			if( Ret == 0 )
				return true;
			return false;
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Label lblInstructions;
		private System.Windows.Forms.Button btnConnect;
		private System.Windows.Forms.Button btnDisconnect;
		private System.Windows.Forms.TextBox txtIPAddress;
		private System.Windows.Forms.Label label1;
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// The single connection shared by every command and file transfer; DoConnect creates it
		/// and DoDisconnect closes it.
		/// </summary>
		private Socket connSocket = null;
		/// <summary>
		/// Native handles filled in by DoPrepDevice and passed back into the wrapper calls made
		/// there.
		/// </summary>
		uint hCryptProv=0;
		uint hXchgKey=0;
		/// <summary>
		/// Root folder of the per-platform connection manager files; Form1_Load builds it and
		/// DoLaunchConman appends a platform subfolder.
		/// </summary>
		string m_pathToTargetDirectory;
		private ResourceManager m_localizationResourceManager;
		private string APP_NAME;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			m_localizationResourceManager = new ResourceManager("KeymanDesktopProject.WinFormStrings", Assembly.GetExecutingAssembly());
			// Layout stays suspended until the ResumeLayout call at the end of
			// InitializeComponent.
			this.SuspendLayout();
			// Read before InitializeComponent, which sets the window title from APP_NAME and reads
			// every control text from the resource table created just above.
			APP_NAME = this.m_localizationResourceManager.GetString("APP_NAME");
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
			this.lblStatus = new System.Windows.Forms.Label();
			this.lblInstructions = new System.Windows.Forms.Label();
			this.btnConnect = new System.Windows.Forms.Button();
			this.btnDisconnect = new System.Windows.Forms.Button();
			this.txtIPAddress = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			// 
			// lblStatus
			// 
			this.lblStatus.Location = new System.Drawing.Point(10,172);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(184,24);
			this.lblStatus.Text = m_localizationResourceManager.GetString("lblStatus_Text");
			// 
			// lblInstructions
			// 
			this.lblInstructions.Location = new System.Drawing.Point(10,10);
			this.lblInstructions.Name = "lblInstructions";
			this.lblInstructions.Size = new System.Drawing.Size(346,54);
			this.lblInstructions.Text = m_localizationResourceManager.GetString("lblInstructions_Text");
			// 
			// btnConnect
			// 
			this.btnConnect.Location = new System.Drawing.Point(110,127);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(110,24);
			this.btnConnect.TabIndex = 5;
			this.btnConnect.Text = m_localizationResourceManager.GetString("btnConnect_Text");
			this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
			// 
			// btnDisconnect
			// 
			this.btnDisconnect.Location = new System.Drawing.Point(230,127);
			this.btnDisconnect.Name = "btnDisconnect";
			this.btnDisconnect.Size = new System.Drawing.Size(110,24);
			this.btnDisconnect.TabIndex = 10;
			this.btnDisconnect.Text = m_localizationResourceManager.GetString("btnDisconnect_Text");
			this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
			// 
			// txtIPAddress
			// 
			this.txtIPAddress.Location = new System.Drawing.Point(140,75);
			this.txtIPAddress.Name = "txtIPAddress";
			this.txtIPAddress.Size = new System.Drawing.Size(120,20);
			this.txtIPAddress.TabIndex = 4;
			this.txtIPAddress.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10,80);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(120,16);
			this.label1.TabIndex = 3;
			this.label1.Text = m_localizationResourceManager.GetString("label1_Text");
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5,13);
			this.ClientSize = new System.Drawing.Size(360,202);
			this.Controls.Add( this.txtIPAddress);
			this.Controls.Add( this.label1);
			this.Controls.Add( this.btnDisconnect );
			this.Controls.Add( this.btnConnect );
			this.Controls.Add( this.lblStatus );
			this.Controls.Add( this.lblInstructions );
			this.Name = "Form1";
			this.Text = APP_NAME;
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}

		/// <summary>
		/// Runs the base handlers first, then, if still connected (Connect disabled), tells the
		/// device to disconnect before the window goes away.
		/// </summary>
		protected override void OnClosing( CancelEventArgs e )
		{
			base.OnClosing(e);
			if( btnConnect.Enabled == false )
			{
				DoDisconnect();
			}
		}
		#region Private Keyman methods
		/// <summary>
		/// Finds the folder of connection manager target files from the SDK install root in the
		/// registry; a missing key or value throws inside the try, which shows a message and exits.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			string[] pathToSDK;
			string pathToSDKStr;

			RegistryKey key = Registry.LocalMachine;
			try
			{
				RegistryKey subkey = key.OpenSubKey(@"Software\Microsoft\.NETFramework");
				pathToSDKStr = subkey.GetValue("sdkInstallRootv1.1").ToString();
			}
			catch
			{
				MessageBox.Show(this.m_localizationResourceManager.GetString("MB_NeedVisualStudio2003"), APP_NAME);
				Application.Exit();
				return;
			}
		
			pathToSDK = pathToSDKStr.Split('\\');
			
			// Build path to target directories
			m_pathToTargetDirectory = "";
			// Escape triggers Disconnect, which also exits the application, and Enter triggers
			// Connect.
			this.btnDisconnect.Enabled=true;
			this.CancelButton=this.btnDisconnect;
			this.AcceptButton=this.btnConnect;
			try
			{
				// Keeps the first two path pieces and then every piece except the last three. For
				// example, a root of C:\A\B\SDK\v1.1\ splits into C:, A, B, SDK, v1.1 and an empty
				// piece; the loop runs only for i = 2, giving
				// C:\A\B\CompactFrameworkSDK\ConnectionManager\Target. A root with fewer than two
				// pieces throws on this line and the path stays empty.
				m_pathToTargetDirectory = pathToSDK[0] + "\\" + pathToSDK[1] + "\\";

				for( int i=2; i<pathToSDK.Length-3; i++ )
				{
					m_pathToTargetDirectory+=pathToSDK[i]+"\\";
				}

				m_pathToTargetDirectory+="CompactFrameworkSDK\\ConnectionManager\\Target";
			}
			catch(Exception)
			{
			}
			// The form starts in the not-connected state with Connect enabled.
			DisableConnectedRequiredButtons();
		}

		/// <summary>
		/// Connect disabled means connected: OnClosing and btnDisconnect_Click read
		/// btnConnect.Enabled to decide whether to send a disconnect.
		/// </summary>
		private void EnableConnectedRequiredButtons()
		{
			this.btnConnect.Enabled=false;
		}

		private void DisableConnectedRequiredButtons()
		{
			this.btnConnect.Enabled=true;
		}

		// Connect to the device running the target program
		private bool DoConnect()
		{
			// Holds true on success and false after any failure; btnConnect_Click treats true as
			// connected.
			bool bErrorCode=true;
			try
			{
				lblStatus.Text=this.m_localizationResourceManager.GetString("TryingToConnect");

				// IPAddress.Parse throws FormatException on text that is not an address; that
				// lands in the general catch below before any socket is created.
				EndPoint destination = new IPEndPoint(IPAddress.Parse(txtIPAddress.Text), 9840);
				connSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
				 
				connSocket.Connect(destination);


				lblStatus.Text=this.m_localizationResourceManager.GetString("Connected");
				EnableConnectedRequiredButtons();

			}
			catch(SocketException e)
			{
				bErrorCode=false;
				connSocket.Close();
				MessageBox.Show(this.m_localizationResourceManager.GetString("DeviceIPNotFound")+e.ToString(), APP_NAME);
				lblStatus.Text=this.m_localizationResourceManager.GetString("ConnectFailed");
			}
			catch( Exception e)
			{
				bErrorCode=false;
				MessageBox.Show(this.m_localizationResourceManager.GetString("UnknownConnectFailure")+e.ToString(), APP_NAME);
				lblStatus.Text=this.m_localizationResourceManager.GetString("ConnectFailed");
			}

			return bErrorCode;
		}

		private void btnConnect_Click(object sender, System.EventArgs e)
		{
			// Only empty text is rejected here; anything else is left to IPAddress.Parse in
			// DoConnect.
			if(txtIPAddress.Text == "")
			{
				MessageBox.Show(this.m_localizationResourceManager.GetString("MustEnterIPAddress"), APP_NAME);
				return;
			}
			try
			{
				
				bool bError=true;
				// Each step returns true on success, and the next step runs only when the one
				// before it succeeded.
				bError=DoConnect();
				if( bError==true ) 
				{
					// At the point, the target is connected.  
					// Three steps remain to be done:
					// prep device
					// launch connection manager
					// prep host
					bError=DoPrepDevice();
					if( bError==true ) 
					{
						// A failed launch shows its own message in place of the success message.
						// Exceptions from the launch step surface through the outer catch.
						if( DoLaunchConman() )
						{
							MessageBox.Show(this.m_localizationResourceManager.GetString("PrepSuccess"), APP_NAME);
						}
					}
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(this.m_localizationResourceManager.GetString("DeviceSetupFailed")+ex.ToString(), APP_NAME);
			}
		}

		private void DoDisconnect()
		{
			try
			{
				// Sends COMMAND_DISCONNECT as the text 1 before shutting down, so the device is
				// told to drop its session while the socket is still open.
				connSocket.Send(Encoding.ASCII.GetBytes(Convert.ToString(COMMAND_DISCONNECT)));
				if( connSocket.Connected==true ) 
				{
					connSocket.Shutdown(SocketShutdown.Both);
				}
			}			
			catch(SocketException e)
			{
				MessageBox.Show(this.m_localizationResourceManager.GetString("DisconnectFailed")+e.ToString(), APP_NAME);
			}
			catch( Exception e)
			{
				MessageBox.Show(this.m_localizationResourceManager.GetString("UnknownDisconnectFailure")+e.ToString(), APP_NAME);
			}
			finally
			{
				// Runs whether or not the send succeeded, returning the form to the not-connected
				// state with Connect enabled.
				connSocket.Close();
				lblStatus.Text="Status:  Not Connected";
				DisableConnectedRequiredButtons();
			}

		}
		/// <summary>
		/// This is also the form's Cancel button; it disconnects only when connected, and in every
		/// case it then exits the application.
		/// </summary>
		private void btnDisconnect_Click(object sender, System.EventArgs e)
		{
			if( btnConnect.Enabled== false )
			{
				DoDisconnect();
			}
		
			Application.Exit();
		}


		/// <summary>
		/// Sends a file with a length-then-data handshake. The total size goes first as ASCII
		/// decimal text. Each chunk then goes as its length in text followed by its bytes. After
		/// every send the method waits for a reply of up to 4 bytes, whose content is not
		/// inspected.
		/// </summary>
		private void TCPFileToDevice( string localFileName)
		{

			// Determine the file size
			long fileSize=(new FileInfo(localFileName)).Length;
	
			// Choose minimal buffer size to shove in the entire file.  Depending on the 
			// target machine, this could be as small as 2K.  
			BinaryReader r = new BinaryReader(new FileStream(localFileName, FileMode.Open, FileAccess.Read));
			try
			{
			connSocket.Send(Encoding.ASCII.GetBytes(Convert.ToString(fileSize)));
			byte[] messageBuffer=new byte[4];
			connSocket.Receive(messageBuffer);

			int bytesReadSoFar=0;
			while( bytesReadSoFar<fileSize )
			{
				byte[] buffer;
				// Chunks are at most 2048 bytes; a 5000-byte file goes as 2048, 2048 and 904, and
				// a zero-byte file sends only its size.
				if( ((int)fileSize-bytesReadSoFar)>2048 )
				{
					buffer = r.ReadBytes(2048);
					connSocket.Send(Encoding.ASCII.GetBytes(Convert.ToString(2048)));
					messageBuffer=new byte[4];
					connSocket.Receive(messageBuffer);
					bytesReadSoFar=bytesReadSoFar+2048;
				}
				else
				{
					buffer = r.ReadBytes((int)fileSize-bytesReadSoFar);
					connSocket.Send(Encoding.ASCII.GetBytes(Convert.ToString((int)(fileSize-bytesReadSoFar))));
					messageBuffer=new byte[4];
					connSocket.Receive(messageBuffer);
					// Adds exactly the remainder, so bytesReadSoFar ends equal to fileSize and the
					// loop stops.
					bytesReadSoFar=bytesReadSoFar+((int)fileSize-bytesReadSoFar);
				}
			
				connSocket.Send(buffer);
				messageBuffer=new byte[4];
				connSocket.Receive(messageBuffer);

			}
			}
			finally
			{
				r.Close();
			}
		}

		/// <summary>
		/// Receives a file with the mirror of TCPFileToDevice's protocol. The total size arrives as
		/// text in one read of up to 20 bytes. Each chunk arrives as its length in text, answered
		/// with OK, then its bytes, answered with another OK.
		/// </summary>
		private void TCPFileFromDevice( string localFileName )
		{

			byte[] recvMessage=new byte[20];
			connSocket.Receive(recvMessage);
			string fileSizeStr = Encoding.ASCII.GetString(recvMessage);

			int fileSize = Convert.ToInt32(fileSizeStr);
			// A negative size is refused; a size of 0 skips the loop and leaves an empty file at
			// localFileName.
			if( fileSize < 0 )
			{
				throw(new Exception(this.m_localizationResourceManager.GetString("SocketTransportFailure")));
			}
			connSocket.Send(Encoding.ASCII.GetBytes("OK"));
			BinaryWriter w = new BinaryWriter(new FileStream(localFileName, FileMode.Create));
			try
			{
			int tempLen;
			int numBytesRead=0;
			while( numBytesRead<fileSize )
			{
				recvMessage=new byte[20];
				connSocket.Receive(recvMessage);
				fileSizeStr = Encoding.ASCII.GetString(recvMessage);
				// Chunk lengths are parsed as Int16, so length text above 32767 throws. The check
				// below also refuses zero, negative lengths and lengths beyond the bytes still
				// expected.
				tempLen=Convert.ToInt16(fileSizeStr);
				if( tempLen <= 0 || tempLen > fileSize-numBytesRead )
				{
					w.Close();
					throw(new Exception(this.m_localizationResourceManager.GetString("SocketTransportFailure")));
				}
				connSocket.Send(Encoding.ASCII.GetBytes("OK"));
				// A chunk can arrive in several pieces; ReadBytes waits for all of them.
				recvMessage = new BinaryReader(new NetworkStream(connSocket)).ReadBytes(tempLen);

				w.Write(recvMessage);
				w.Flush();
				numBytesRead+=recvMessage.Length;
				connSocket.Send(Encoding.ASCII.GetBytes("OK"));		
			}
			}
			finally
			{
				w.Close();
			}
		}

		/// <summary>
		/// Returns true on success. A socket failure shows a message and disconnects; any other
		/// failure only shows a message and leaves the connection open.
		/// </summary>
		private bool DoPrepDevice()
		{
			// Now that we're connected, prep the device
			// 1) Load the exchange key pair
			// 2) Get the public part of the exchange key pair and send it to the target
			// 3) Receive a session key which we encrypted with the exchange public key
			// 4) Decrypt session key with exchange priv key
			// 5) Import session key, key handle to be stored in global variable in dll
			bool bError=true;

			try {
				connSocket.Send(Encoding.ASCII.GetBytes(Convert.ToString(COMMAND_PREP)));
				// Capacity given to SHGetFolderPath for the application data path.
				int maxPathSize = 400;

				
				// Load the key, and fill up hCryptProv
				hCryptProv = Wrap_CryptAcquireContext();
				// The exchange key is taken from the provider acquired on the line above, so this
				// order must hold.
				hXchgKey = Wrap_GetExchangeKey(hCryptProv);

				// Grab app path, then drop pub key blob using app path to file
				StringBuilder szPath = new StringBuilder(maxPathSize);

				if( GetCurrentUserAppData( szPath ) == false )
				{
					throw(new Exception(this.m_localizationResourceManager.GetString("SocketTransportFailure")));
				}
		
				// Paths for native calls are ASCII bytes ending in NUL; the managed file calls
				// below use the same paths without it.
				DropPublicKeyAndUserMachineInfoToFile( Encoding.ASCII.GetBytes(szPath.ToString()+"\\PubKey.blb\0"), hCryptProv, hXchgKey);

				// Sent PubKey to target
				TCPFileToDevice( szPath.ToString()+"\\PubKey.blb");

				// Receive encoded session key from target
				TCPFileFromDevice( szPath.ToString()+"\\TempEncodedSessionKey.blb");

				// Process the received encrypted session key
				if( ProcessFileFromDevice(Encoding.ASCII.GetBytes(szPath.ToString()+"\0"), 
					Encoding.ASCII.GetBytes(szPath.ToString()+"\\TempEncodedSessionKey.blb\0")) == 0 )
				{
					// ProcessFileFromDevice returns 0 on failure; the general catch then reports
					// it without disconnecting.
					throw(new Exception(this.m_localizationResourceManager.GetString("ProcessPREPInfoFailure")));
				}
				// The two temporary files are removed only after the received session key file has
				// been processed.
				File.Delete( szPath.ToString()+"\\PubKey.blb");
				File.Delete( szPath.ToString()+"\\TempEncodedSessionKey.blb");
			}
			catch( SocketException e )
			{
				bError=false;
				MessageBox.Show(this.m_localizationResourceManager.GetString("NetworkFailWhilePrep")+e.ToString(), APP_NAME);
				DoDisconnect();
			}
			catch( Exception e )
			{
				bError=false;
				MessageBox.Show(this.m_localizationResourceManager.GetString("UnknownPrepFailure")+e.ToString(), APP_NAME);
			}

			return bError;
		}

		/// <summary>
		/// Asks the device for its platform code, then sends the three connection manager files
		/// from the matching folder. Finally it reads the launch result, where 0 means failure.
		/// Returns false when the platform is unknown or the launch failed.
		/// </summary>
		private bool DoLaunchConman()
		{
			int iErrorCode;

			connSocket.Send(Encoding.ASCII.GetBytes(Convert.ToString(COMMAND_LAUNCH_CONMAN)));

			byte []message;
			message=new byte[200];
			// Only the bytes actually received are decoded, so a reply of 4 parses to
			// WINCE_4_ARMV4; text that is not a number throws, and btnConnect_Click reports it.
			int recv=connSocket.Receive(message);
			string receivedMessage = Encoding.ASCII.GetString(message,0,recv);
			int platform = Convert.ToInt32(receivedMessage);

			StringBuilder path;
			string platformStr="";
			switch( platform )
			{
				case WINCE_3_ARM:
					platformStr="\\wce300\\arm\\";
					break;
				case WINCE_3_MIPS:
					platformStr="\\wce300\\mips\\";
					break;
				case WINCE_3_SH3:
					platformStr="\\wce300\\sh3\\";
					break;
				case WINCE_3_X86:
					platformStr="\\wce300\\x86\\";
					break;
				case WINCE_4_ARMV4:
					platformStr="\\wce400\\armv4\\";
					break;
				case WINCE_4_ARMV4T:
					platformStr="\\wce400\\armv4t\\";
					break;
				case WINCE_4_MIPS16:
					platformStr="\\wce400\\MIPS16\\";
					break;
				case WINCE_4_MIPS_II:
					platformStr="\\wce400\\MIPSII\\";
					break;
				case WINCE_4_MIPS_II_FP:
					platformStr="\\wce400\\MIPSII_FP\\";
					break;
				case WINCE_4_MIPS_IV:
					platformStr="\\wce400\\MIPSIV\\";
					break;
				case WINCE_4_MIPS_IV_FP:
					platformStr="\\wce400\\MIPSIV_FP\\";
					break;
				case WINCE_4_SH3:
					platformStr="\\wce400\\SH3\\";
					break;
				case WINCE_4_SH4:
					platformStr="\\wce400\\SH4\\";
					break;
				case WINCE_4_X86:
					platformStr="\\wce400\\X86\\";
					break;
				// An unknown code returns before any file is sent.
				default:
					MessageBox.Show(this.m_localizationResourceManager.GetString("UnrecognizedDevice"), APP_NAME);
					return false;
			}

			// For example, platform 4 with a Target folder of
			// C:\A\B\CompactFrameworkSDK\ConnectionManager\Target gives Target\wce400\armv4\,
			// followed by each file name below.
			path = new StringBuilder(this.m_pathToTargetDirectory+platformStr);
			// Send conman related files
			TCPFileToDevice( path.ToString()+"ConmanClient.exe");
			// The three files go in this order, each with its own size handshake, before the
			// device reports the launch result.
			TCPFileToDevice( path.ToString()+"cmtnpt_TcpConnect.dll");
			TCPFileToDevice( path.ToString()+"cmtnpt_TcpAccept.dll");

			// Run the conmanclient on the target
			message=new byte[10];
			// The launch result is read in one receive of up to 10 bytes and parsed as a number.
			connSocket.Receive(message);
			receivedMessage=Encoding.ASCII.GetString(message);
			iErrorCode = Convert.ToInt32(receivedMessage);
			if( iErrorCode == 0 )
			{
				MessageBox.Show(this.m_localizationResourceManager.GetString("FailToLaunchConmanClient"), APP_NAME);
			}
			return iErrorCode != 0;
		}
		#endregion
	}
}
