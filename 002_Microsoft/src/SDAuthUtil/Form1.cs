/*
 * Connects over TCP port 9840 to a device whose IP address is typed into the form, then runs a
 * setup exchange over that one socket. The exchange sends a prep command, has a native crypto
 * wrapper write a public key and user/machine file, sends that file, receives an encoded session
 * key file back and passes it to the wrapper. It then sends a launch command, reads the device's
 * platform number and sends three files from a platform-specific directory under an SDK path
 * worked out at load time from the registry. The shared connSocket carries every message, and
 * btnConnect being disabled marks the connected state that decides whether closing sends a
 * disconnect command. Files move as a size message followed by sized chunks, with a short reply
 * awaited after each message.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;


namespace SDAuthUtil
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		
		/// Commands
		private const int COMMAND_DISCONNECT	= 1;
		private const int COMMAND_UNPREP		= 2;
		/// <summary>
		/// Commands go out as the ASCII decimal text of the value, so COMMAND_PREP is sent as the
		/// single character 3.
		/// </summary>
		private const int COMMAND_PREP			= 3;
		private const int COMMAND_LAUNCH_CONMAN	= 4;
		
		
		/// Device Platforms
		private const int	UNRECOGNIZED_PLATFORM = -1;

		/// <summary>
		/// DoLaunchConman compares the integer the device reports with these values to choose a
		/// subdirectory below m_pathToTargetDirectory.
		/// </summary>
		private const int	WINCE_3_ARM				= 0;
		private const int	WINCE_3_MIPS			= 1;
		private const int	WINCE_3_SH3				= 2;
		private const int	WINCE_3_X86				= 3;

		private const int	WINCE_4_ARMV4			= 4;
		private const int	WINCE_4_ARMV4T			= 5;
		private const int	WINCE_4_MIPS16			= 6;
		private const int	WINCE_4_MIPS_II			= 7;
		private const int	WINCE_4_MIPS_II_FP		= 8;
		private const int	WINCE_4_MIPS_IV			= 9;
		private const int	WINCE_4_MIPS_IV_FP		= 10;
		private const int	WINCE_4_SH3				= 11;
		private const int	WINCE_4_SH4				= 12;
		private const int	WINCE_4_X86				= 13;
		
		
		private const string	APP_NAME = "Smart Device Authentication Utility";
		
		//LPITEMIDLIST from ShlObj.hp
		private const int CSIDL_LOCAL_APPDATA = 28;
		/// <summary>
		/// CSIDL_LOCAL_APPDATA is the folder GetCurrentUserAppData asks for; DoPrepDevice writes
		/// its temporary key files there.
		/// </summary>
		private const int CSIDL_COMMON_APPDATA = 35;//All Users\Application Data
		//SHGFP_TYPE (SHGetFolderPath) from ShlObj.hp
		private const int SHGFP_TYPE_CURRENT = 0;

		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Label lblInstructions;
		private System.Windows.Forms.Button btnConnect;
		private System.Windows.Forms.Button btnDisconnect;
		/// <summary>
		/// Handles returned by the native wrapper in DoPrepDevice and passed back to it when the
		/// public key file is written.
		/// </summary>
		private uint   hCryptProv;
		private uint   hXchgKey;
		/// <summary>
		/// Set in Form1_Load; if building the path throws, it stays empty and DoLaunchConman's file
		/// paths begin at the platform directory.
		/// </summary>
		private string m_pathToTargetDirectory;
		private System.Windows.Forms.TextBox txtIPAddress;
		private System.Windows.Forms.Label label1;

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
		public static extern uint Wrap_CryptStoreKeyToLocalFile(uint hProv, uint hKey, 
			[Out][In][MarshalAs(UnmanagedType.LPArray)]byte[] fileName, uint hXchgKey);

		/// <summary>
		/// DoPrepDevice treats a return of zero as failure and throws.
		/// </summary>
		[DllImport("CryptoAPIWrapper.dll")] 
		public static extern uint ProcessFileFromDevice(
			[Out][In][MarshalAs(UnmanagedType.LPArray)]byte[] targetPath,
			[Out][In][MarshalAs(UnmanagedType.LPArray)]byte[] sourceFileName);

		[DllImport("CryptoAPIWrapper.dll")] 
		public static extern void DumpBlobToFile(
			[Out][In][MarshalAs(UnmanagedType.LPArray)]sbyte[] keyBytes,
			[Out][In][MarshalAs(UnmanagedType.LPArray)]byte[] fileName, uint keyLength);

		/// <summary>
		/// A plain byte[] is passed as it is, so callers append the NUL terminator to the ASCII
		/// path text themselves.
		/// </summary>
		[DllImport("CryptoAPIWrapper.dll")] 
		public static extern uint DropPublicKeyAndUserMachineInfoToFile(byte[] fileName, uint hCryptProv, uint hXchgKey);

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern string Wrap_CryptDecrypt(uint hKey, [Out][In][MarshalAs(UnmanagedType.LPArray)]byte[] cipherText,
			[Out][In][MarshalAs(UnmanagedType.LPArray)]byte[] someBytes, uint bufSize);

		[DllImport("CryptoAPIWrapper.dll")] 
		public static extern uint Wrap_GetPublicKey(uint hProv, [Out][In][MarshalAs(UnmanagedType.LPArray)]sbyte[] keyBytes);

		[DllImport("CryptoAPIWrapper.dll")] 
		public static extern uint Wrap_GetPublicKeyPassXchg(uint hProv, [Out][In][MarshalAs(UnmanagedType.LPArray)]sbyte[] keyBytes, uint hXchgKey);

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern  uint Wrap_ImportSessionKey(uint hProv, uint keyLength, 
			[Out][In][MarshalAs(UnmanagedType.LPArray)]byte[] keyBytes);

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern uint Wrap_CryptEncrypt(uint hKey, byte[] plainText, [Out][In][MarshalAs(UnmanagedType.LPArray)]sbyte[] cipherText, uint bufSize);

		[DllImport("CryptoAPIWrapper.dll")]
		public static extern void GetUserMachineName([Out][In][MarshalAs(UnmanagedType.LPArray)]byte[] userMachineNameAsSBytes, uint bufSize);

		/// <summary>
		/// The StringBuilder must already have room for the path; DoPrepDevice gives it a capacity
		/// of 400.
		/// </summary>
		[DllImport("shell32.dll")] 
		public static extern int SHGetFolderPath(int hWnd,
			int nFolder, int hToken, int dwFlags, StringBuilder szRet);

		public static bool GetCurrentUserAppData(StringBuilder szRet)
			{ // http://msdn.microsoft.com/library/en-us/shellcc/platform/Shell/reference/Functions/SHGetFolderPath.asp
			  // The path does not include a trailing backslash
				int n = Form1.SHGetFolderPath(0, CSIDL_LOCAL_APPDATA, 0, Form1.SHGFP_TYPE_CURRENT, szRet); 
				// SHGetFolderPath returns an HRESULT, and only S_OK, which is zero, counts as
				// success here.
				return n == 0;
			}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Created by DoConnect and used by every send, receive and disconnect method that follows.
		/// </summary>
		private System.Net.Sockets.Socket connSocket = null;

		public Form1()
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
			this.SuspendLayout();
			//
			// lblStatus
			//
			this.lblStatus.Location = new System.Drawing.Point(10, 172);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(184, 24);
			this.lblStatus.Text = "Status:  Not Connected";
			//
			// lblInstructions
			//
			this.lblInstructions.Location = new System.Drawing.Point(10, 10);
			this.lblInstructions.Name = "lblInstructions";
			this.lblInstructions.Size = new System.Drawing.Size(346, 54);
			this.lblInstructions.Text = "Enter the IP address of the device you want to connect to. Then click Set Up Device to set up the device to listen for TCP connections. Click Close if you have no additional devices to set up.";
			//
			// btnConnect
			//
			this.btnConnect.Location = new System.Drawing.Point(110, 127);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(110, 24);
			this.btnConnect.TabIndex = 5;
			this.btnConnect.Text = "&Set Up Device";
			this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
			//
			// btnDisconnect
			//
			this.btnDisconnect.Location = new System.Drawing.Point(230, 127);
			this.btnDisconnect.Name = "btnDisconnect";
			this.btnDisconnect.Size = new System.Drawing.Size(110, 24);
			this.btnDisconnect.TabIndex = 10;
			this.btnDisconnect.Text = "Close";
			this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
			//
			// txtIPAddress
			//
			this.txtIPAddress.Location = new System.Drawing.Point(140, 75);
			this.txtIPAddress.Name = "txtIPAddress";
			this.txtIPAddress.Size = new System.Drawing.Size(120, 20);
			this.txtIPAddress.TabIndex = 4;
			this.txtIPAddress.Text = "";
			//
			// label1
			//
			this.label1.Location = new System.Drawing.Point(10, 80);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(120, 16);
			this.label1.TabIndex = 3;
			this.label1.Text = "&Device IP address:";
			//
			// Form1
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(360, 202);
			this.Controls.Add(this.txtIPAddress);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.btnDisconnect);
			this.Controls.Add(this.btnConnect);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.lblInstructions);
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
		/// A disabled btnConnect means a connection is open. DoDisconnect enables it again in its
		/// finally block, so a later close does not send the disconnect command a second time.
		/// </summary>
		protected override void  OnClosing(CancelEventArgs e)
		{
			base.OnClosing (e);
			if(btnConnect.Enabled == false)
			{
				DoDisconnect();
			}
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			Microsoft.Win32.RegistryKey hklmKey; // root HKLM key object
			Microsoft.Win32.RegistryKey  netCESDKReg; // Holds registry key for the VS CE SDK
			string tempRootPath;
				// get registry info for root  install path for VS.NET Compact Edition SDK
        try
        {
			hklmKey = Registry.LocalMachine;
			netCESDKReg = hklmKey.OpenSubKey("Software\\Microsoft\\.NETFramework");
			// A missing key or value makes OpenSubKey or GetValue yield null, and the
			// NullReferenceException lands in the catch below.
			tempRootPath = netCESDKReg.GetValue("sdkInstallRootv1.1").ToString();
        }
        catch
        {
          MessageBox.Show("You must have Visual Studio 2003 installed before running this application", APP_NAME);
          Application.Exit();
          return;
        }
				
			// The path is cut at each backslash and rebuilt without its last three pieces. For
			// example "C:\A\B\C\D\" splits into C:, A, B, C, D and an empty piece (length 6), the
			// loop adds only B, and the result is
			// C:\A\B\CompactFrameworkSDK\ConnectionManager\Target.
			string [] totalName = tempRootPath.Split('\\');
			m_pathToTargetDirectory = "";
			
			
			btnDisconnect.Enabled = true;
			CancelButton = btnDisconnect;
			AcceptButton = btnConnect;
			
			try
			{
				// With fewer than two pieces, indexing throws before the assignment and the empty
				// catch leaves the field as the empty string.
				m_pathToTargetDirectory = totalName[0] + "\\" + totalName[1] + "\\";
	
				for (int nPathPlace = 2; nPathPlace < totalName.Length - 3; nPathPlace++)
					m_pathToTargetDirectory = m_pathToTargetDirectory + totalName[nPathPlace] + "\\";
	
				m_pathToTargetDirectory = m_pathToTargetDirectory + "CompactFrameworkSDK\\ConnectionManager\\Target";
			}
			catch (System.Exception)
			{
			}			
			
			// Starts in the not-connected state, with btnConnect enabled.
			DisableConnectedRequiredButtons(); 
		}

		/// <summary>
		/// btnConnect.Enabled doubles as the connection flag read by OnClosing and
		/// btnDisconnect_Click, so these two methods must stay paired with connect and disconnect.
		/// </summary>
		private void EnableConnectedRequiredButtons() 
		{
			btnConnect.Enabled = false;
		}


		private void DisableConnectedRequiredButtons() 
		{
			btnConnect.Enabled = true;
		}


		private bool DoConnect()
		{
			bool bSuccess;
			bSuccess = true;
			try
			{
				
				lblStatus.Text = "Status:  Trying to connect....";

				// Text that is not an IP address makes IPAddress.Parse throw a FormatException
				// before any socket exists, which the general catch reports.
				EndPoint destination = new IPEndPoint(IPAddress.Parse(txtIPAddress.Text), 9840);
				
				connSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				connSocket.Connect(destination);

				lblStatus.Text = "Status:  Connected";
								
  				EnableConnectedRequiredButtons();
            }
			catch (System.Net.Sockets.SocketException socketExcep)
			{
				bSuccess=false;
				// Reached when Connect fails, after the socket has been created, so the new socket
				// is released here.
				connSocket.Close();
				MessageBox.Show("Device IP address not found. Run the device component of this utility to find the IP address of the device. " + "\n" + socketExcep.ToString(), APP_NAME);	
				lblStatus.Text = "Status:  Connection failed";

			}
			catch (System.Exception excep)
			{
				bSuccess=false;
				MessageBox.Show("Unknown failure occurred! " + excep.ToString(), APP_NAME);	
				lblStatus.Text = "Status:  Connection failed";

			}
			// False on any failure, which stops btnConnect_Click from going on to the prep step.
			return bSuccess;
		}

		private void btnConnect_Click(object sender, System.EventArgs e)
		{
			
			// Only empty input is caught here; malformed addresses fail inside DoConnect.
			if(txtIPAddress.Text == "")
			{
				MessageBox.Show("You must enter an IP address. " + "\n"+ "Help: the device running SDAuthUtilDevice.exe should show a valid IP address."
				                , APP_NAME);
			}
			else
			{
				bool bIsOK = true;
				try
				{
					bIsOK = DoConnect();						
					if(bIsOK)
					{
						// Prep runs only after a successful connect, and the launch only after a
						// successful prep. Exceptions from DoLaunchConman reach the catch below;
						// a failed launch shows its own message in place of the success message.
						bIsOK = DoPrepDevice();
						if(bIsOK)
						{
							if(DoLaunchConman())
								MessageBox.Show("Device has been prepped and ConmanClient.exe has been successfully launched!", APP_NAME);
						}
					}
				}
				catch(System.Exception excep)
				{
					bIsOK = false;
					MessageBox.Show("Device setup failed!  Common causes: device not running SDAuthUtilDevice.exe, network problems " + "\n"+ excep.ToString(), APP_NAME);
				}
			
			}
		
		}


		/// <summary>
		/// Sends the ASCII text 1, shuts the socket down if it still reports Connected, and in
		/// every case closes it and returns the form to the not-connected state.
		/// </summary>
		private void DoDisconnect()
		{

			//use control command
			try
			{
				//tell the device to disconnect
				connSocket.Send(System.Text.Encoding.ASCII.GetBytes(Convert.ToString(COMMAND_DISCONNECT)));
				
				//it should have disconnected already, but just in case...
				if(connSocket.Connected == true)
				{
					connSocket.Shutdown(SocketShutdown.Both);
				}
				
			}
			catch (System.Net.Sockets.SocketException socketExcep)
			{
				MessageBox.Show("Disconnect failed!  Common causes: device not running SDAuthUtilDevice.exe, network problems " + "\n" + socketExcep.ToString(), APP_NAME);
			}
			catch (System.Exception excep)
			{
				MessageBox.Show("Unknown error occured during disconnect!  " + "\n" + excep.ToString(), APP_NAME);
			
			}
			finally
			{
				// Even when a step above throws, the socket is released and btnConnect enabled again.
				connSocket.Close();
				lblStatus.Text = "Status:  Not Connected";
				DisableConnectedRequiredButtons(); 
			}
		
		
		}
		
		
		private void btnDisconnect_Click(object sender, System.EventArgs e)
		{
			if(btnConnect.Enabled == false)
			{
				DoDisconnect();
			}
			Application.Exit();
		}
		
		
		private void TCPFileToDevice(string localFileName)
		{
		
			// The size is taken before reading so the loop knows how many bytes to send; the file
			// is read through a BinaryReader closed in the finally block.
			long fileSize = (new FileInfo(localFileName)).Length;
			byte [] receiveBuffer = new byte[100];
			
			//open file to send to device
			BinaryReader fileReader = new BinaryReader(new FileStream(localFileName, FileMode.Open, FileAccess.Read));
			try
			{

			//inform the device how big the file is
			connSocket.Send(System.Text.Encoding.ASCII.GetBytes(Convert.ToString(fileSize)));

			//acknowledge "OK"
			receiveBuffer = new byte[4];
			// Each reply is read into a 4-byte buffer and its content is not checked; waiting for
			// it keeps every message apart from the next one on the stream.
			connSocket.Receive(receiveBuffer);
			
			byte[] fileReadChunkBuffer;
			int totalSent = 0;
			// Each pass sends a chunk length as ASCII text, waits for a reply, sends the chunk
			// bytes and waits again. A 5000-byte file goes as chunks of 2048, 2048 and 904.
			while(totalSent < fileSize)
			{
				//read in 2 KB chunks from the file
				if( (fileSize - totalSent) >= 2048)	
				{
					fileReadChunkBuffer = fileReader.ReadBytes(2048);
					connSocket.Send(System.Text.Encoding.ASCII.GetBytes(Convert.ToString(2048)));
					//acknowledge "OK"
					receiveBuffer = new byte[4];
					connSocket.Receive(receiveBuffer);
					totalSent = totalSent + 2048;
				}
				else
				{
					// Last partial chunk: the remaining count is both read from the file and
					// announced to the device, and adding it makes totalSent equal fileSize, which
					// ends the loop.
					fileReadChunkBuffer = fileReader.ReadBytes((int)fileSize - totalSent);
					connSocket.Send(System.Text.Encoding.ASCII.GetBytes(Convert.ToString((int)fileSize - totalSent)));
					//acknowledge "OK"
					receiveBuffer = new byte[4];
					connSocket.Receive(receiveBuffer);
					totalSent = totalSent + ((int)fileSize -  totalSent);
				}
	
				//and finally, send whatever was read...which can be less than 2 KB
				connSocket.Send(fileReadChunkBuffer);
			
				//acknowledge "OK"
				receiveBuffer = new byte[4];
				connSocket.Receive(receiveBuffer);
				
				}
			}
			finally
			{
				fileReader.Close();
			}
		}




		private void TCPFileFromDevice(string localFileName)
		{
		
			byte [] receiveBuffer = new byte[20];
			string receivedMessage;

			//Get the file size
			connSocket.Receive(receiveBuffer);
			// The size text is decoded from the whole 20-byte buffer, not just the bytes received.
			receivedMessage = System.Text.Encoding.ASCII.GetString(receiveBuffer);

			int fileSize = Convert.ToInt32(receivedMessage);
			
			//acknowledge "OK"
			connSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK"));


			// FileMode.Create replaces any existing file of that name.
			BinaryWriter fileWriter = new BinaryWriter( new FileStream( localFileName, FileMode.Create ));
			try
			{
		
			int fileDataSent = 0;
			int inCount;
			while(fileDataSent < fileSize) 
				{
					//get the size of the next chunk of data
					receiveBuffer = new byte[20];
					connSocket.Receive(receiveBuffer);
					receivedMessage = System.Text.Encoding.ASCII.GetString(receiveBuffer);
					// Convert.ToInt16 limits a chunk length to 32767 bytes.
					inCount = Convert.ToInt16(receivedMessage);
					
					//acknowledge "OK"
					connSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK"));
					
					//get a chunk of data, which can arrive in several pieces
					receiveBuffer = new BinaryReader(new NetworkStream(connSocket)).ReadBytes(inCount);
				
					//and write it 
					//description in MSDN states data is wriiten at current file position
					fileWriter.Write(receiveBuffer);
					fileWriter.Flush(); //after each incoming chunk

					// Progress counts the announced length, not the bytes actually returned by
					// ReadBytes.
					fileDataSent = fileDataSent + inCount;
					
					//acknowledge "OK"
					connSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK"));
					
				}
			}
			finally
			{
				fileWriter.Close();
			}
		}

		private bool DoPrepDevice()
		{
			bool result = true;
			try
			{
				// Sends the ASCII text 3, then performs the key exchange. The order matters: the
				// public key file must exist before it is sent, and the session key file must
				// arrive before ProcessFileFromDevice reads it.
				connSocket.Send(System.Text.Encoding.ASCII.GetBytes(Convert.ToString(COMMAND_PREP)));	

				hCryptProv = Wrap_CryptAcquireContext();
				hXchgKey = Wrap_GetExchangeKey(hCryptProv);


				StringBuilder szAppsDataFolderPath = new StringBuilder(400);
				if (!GetCurrentUserAppData(szAppsDataFolderPath))
					throw new System.Exception("SocketTransport failed to find user directory!");
	
				// The key file goes to the local application data folder; the trailing \0 ends the
				// string for the native side.
				DropPublicKeyAndUserMachineInfoToFile(System.Text.Encoding.ASCII.GetBytes(szAppsDataFolderPath.ToString() + "\\PubKey.blb\0"), hCryptProv, hXchgKey);

				TCPFileToDevice(	szAppsDataFolderPath.ToString() + "\\PubKey.blb");

				TCPFileFromDevice(	szAppsDataFolderPath.ToString() + "\\TempEncodedSessionKey.blb");

				// Takes the folder and the received file as separate NUL-terminated paths.
				if (ProcessFileFromDevice(System.Text.Encoding.ASCII.GetBytes(szAppsDataFolderPath.ToString() + "\0"), 
					System.Text.Encoding.ASCII.GetBytes(szAppsDataFolderPath.ToString() 
					+ "\\TempEncodedSessionKey.blb\0")) == 0)
					throw new System.Exception("Failure while processing PREP information from the device");

				// The temporary files are deleted only once every step above has succeeded.
				System.IO.File.Delete(szAppsDataFolderPath.ToString() + "\\PubKey.blb");
				System.IO.File.Delete(szAppsDataFolderPath.ToString() + "\\TempEncodedSessionKey.blb");

			}
			catch (System.Net.Sockets.SocketException socketExcep)
			{
				result=false;
				MessageBox.Show("Network Error while prepping device!  Attempting to disconnect now.  " + "\n" +
				                socketExcep.ToString(), APP_NAME);
				// DoDisconnect closes the socket and enables btnConnect again; other exceptions
				// below leave the connection open and btnConnect disabled.
				DoDisconnect();
			}
			catch (System.Exception excep)
			{
				result=false;
				MessageBox.Show("Unknown error occurred while prepping device! " + "\n" + excep.ToString(), APP_NAME);
			}

			
			return result;
		}

		private bool DoLaunchConman()
		{
			// Sends the ASCII text 4; the device answers with its platform number as decimal text.
			connSocket.Send(System.Text.Encoding.ASCII.GetBytes(Convert.ToString(COMMAND_LAUNCH_CONMAN)));

			//find out the processor type of the device
			int bytesReceived;
			string receivedMessage;
			byte [] receiveBuffer = new byte[200];
			bytesReceived = connSocket.Receive(receiveBuffer);
			// Only the bytes actually received are decoded, so unused buffer space does not reach
			// Convert.ToInt32; non-numeric text throws a FormatException, which btnConnect_Click's
			// catch reports.
			receivedMessage = System.Text.Encoding.ASCII.GetString(receiveBuffer, 0, bytesReceived);
			int deviceType = Convert.ToInt32(receivedMessage);
			StringBuilder sPathToConmanClient;
			string targetDirToUse = "";

			// The number the device reports must equal one of the platform constants. Any other
			// value shows the message and sends no files.
			switch (deviceType)
			{
				case WINCE_3_ARM:
					targetDirToUse = @"\wce300\arm\";
					break;
				case WINCE_3_MIPS :
					targetDirToUse = @"\wce300\mips\";
					break;
				case WINCE_3_SH3 :
					targetDirToUse = @"\wce300\sh3\";
					break;
				case WINCE_3_X86 :
					targetDirToUse = @"\wce300\x86\";
					break;
				case WINCE_4_ARMV4 :
					targetDirToUse = @"\wce400\armv4\";
					break;
				case WINCE_4_ARMV4T :
					targetDirToUse = @"\wce400\armv4t\";
					break;
				case WINCE_4_MIPS16 :
					targetDirToUse = @"\wce400\MIPS16\";
					break;
				case WINCE_4_MIPS_II :
					targetDirToUse = @"\wce400\MIPSII\";
					break;
				case WINCE_4_MIPS_II_FP :
					targetDirToUse = @"\wce400\MIPSII_FP\";
					break;
				case WINCE_4_MIPS_IV :
					targetDirToUse = @"\wce400\MIPSIV\";
					break;
				case WINCE_4_MIPS_IV_FP :
					targetDirToUse = @"\wce400\MIPSIV_FP\";
					break;
				case WINCE_4_SH3 :
					targetDirToUse = @"\wce400\SH3\";
					break;
				case WINCE_4_SH4 :
					targetDirToUse = @"\wce400\SH4\";
					break;
				case WINCE_4_X86 :
					targetDirToUse = @"\wce400\X86\";
					break;
				default :
					MessageBox.Show("Unrecognized device running SDAuthUtilDevice.exe", APP_NAME);
					return false;
				}
			// With m_pathToTargetDirectory ending in Target and platform 4, the files are read
			// from Target\wce400\armv4\, for example Target\wce400\armv4\ConmanClient.exe.
			sPathToConmanClient = new StringBuilder(m_pathToTargetDirectory + targetDirToUse);

	
			// The three files are sent one after another with the size-and-chunk exchange of
			// TCPFileToDevice, in this fixed order.
			TCPFileToDevice(sPathToConmanClient + "ConmanClient.exe");
			TCPFileToDevice(sPathToConmanClient + "cmtnpt_TcpConnect.dll");
			TCPFileToDevice(sPathToConmanClient + "cmtnpt_TcpAccept.dll");

			// The device's final status arrives as decimal text of up to 10 bytes; zero means the
			// launch failed, and any other value means success.
			receiveBuffer = new byte[10];
			connSocket.Receive(receiveBuffer);
			receivedMessage = System.Text.Encoding.ASCII.GetString(receiveBuffer);
			int successVal = Convert.ToInt32(receivedMessage);
			if (successVal == 0)
				MessageBox.Show("Failed to launch ConmanClient.exe", APP_NAME);
			return successVal != 0;
		}
    }
}
