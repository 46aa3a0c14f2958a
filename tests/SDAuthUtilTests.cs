using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SDAuthDevice;
using Xunit;
using Form1 = Microsoft.SDAuthUtil.Form1;

namespace Tests
{
	public class SDAuthUtilTests : IDisposable
	{
		static ResourceManager strings = new ResourceManager("KeymanDesktopProject.WinFormStrings", typeof(Form1).Assembly);
		string root = Path.Combine(Path.GetTempPath(), "sdauth-" + Guid.NewGuid().ToString("N"));
		string target, appData, deviceFolder;
		Thread device;

		public SDAuthUtilTests()
		{
			target = Path.Combine(root, "CompactFrameworkSDK/ConnectionManager/Target/wce400/armv4");
			appData = Directory.CreateDirectory(Path.Combine(root, "appdata")).FullName;
			deviceFolder = Directory.CreateDirectory(Path.Combine(root, "device")).FullName;
			Directory.CreateDirectory(target);
			// 5000 bytes of binary pattern are more than one 2048-byte chunk, and the byte
			// comparison in SetUpDeviceSendsKeyAndFiles checks their order.
			File.WriteAllBytes(Path.Combine(target, "ConmanClient.exe"), Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
			File.WriteAllText(Path.Combine(target, "cmtnpt_TcpConnect.dll"), "connect");
			File.WriteAllText(Path.Combine(target, "cmtnpt_TcpAccept.dll"), "accept");
			// Form1's session and temporary key files land here, where the tests look for
			// SessionKey.blb, PubKey.blb and TempEncodedSessionKey.blb.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
			// The value is written with backslashes and ends in SDK\v1.1\, under the same root as
			// the target folder.
			Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\.NETFramework")
				.SetValue("sdkInstallRootv1.1", root.Replace('/', '\\') + @"\SDK\v1.1\");
		}

		public void Dispose()
		{
			device?.Join(10000);
			Directory.Delete(root, true);
		}

		static string S(string key)
		{
			return strings.GetString(key);
		}

		/// <summary>A device on 127.0.0.1:9840 that runs the script on one connection.</summary>
		void Device(Action<Device, Socket> script)
		{
			// The previous device thread must finish and stop its listener before port 9840 can be
			// bound again; ReuseAddress allows the bind while the old socket is still closing.
			device?.Join(10000);
			TcpListener listener = new TcpListener(IPAddress.Loopback, 9840);
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			device = new Thread(() =>
			{
				using (Socket socket = listener.AcceptSocket())
				{
					// The thread swallows exceptions, so a client that hangs up partway through a
					// script ends the thread without an error; tests check the outcome through the
					// boxes and files.
					try { script(new Device(socket, deviceFolder), socket); }
					catch (Exception) { }
				}
				listener.Stop();
			});
			device.Start();
		}

		static List<string> SetUpDevice(params Action<Form>[] then)
		{
			Action<Form> setUp = f =>
			{
				FormDriver.Get<TextBox>(f, "txtIPAddress").Text = "127.0.0.1";
				FormDriver.Click(f, "btnConnect");
			};
			// With no answers, FormDriver answers every box with OK, and the later steps run only
			// after those boxes are closed.
			return FormDriver.Run(typeof(Form1), new DialogResult[0], new[] { setUp }.Concat(then).ToArray());
		}

		static void Close(Form f)
		{
			f.Close();
		}

		[Fact]
		public void OpensWithResourceCaptions()
		{
			string title = null, status = null, button = null;
			FormDriver.Run(typeof(Form1), new DialogResult[0], f =>
			{
				title = f.Text;
				status = FormDriver.Get<Label>(f, "lblStatus").Text;
				button = FormDriver.Get<Button>(f, "btnConnect").Text;
				f.Close();
			});
			Assert.Equal("Smart Device Authentication Utility", title);
			Assert.Equal("Status:  Not Connected", status);
			Assert.Equal("&Set Up Device", button);
		}

		[Fact]
		public void EmptyAddressAsksForOne()
		{
			List<string> boxes = FormDriver.Run(typeof(Form1), new DialogResult[0], f => FormDriver.Click(f, "btnConnect"), Close);
			Assert.Equal(new[] { S("MustEnterIPAddress") }, boxes);
		}

		[Fact]
		public void NoDeviceListeningFailsToConnect()
		{
			string status = null;
			List<string> boxes = SetUpDevice(f => { status = FormDriver.Get<Label>(f, "lblStatus").Text; f.Close(); });
			Assert.Single(boxes);
			// Nothing listens on the port, so the connection fails; StartsWith allows for the text
			// that follows the resource string.
			Assert.StartsWith(S("DeviceIPNotFound"), boxes[0]);
			Assert.Equal(S("ConnectFailed"), status);
		}

		[Fact]
		public void CloseWithoutConnectionExits()
		{
			// If the form stayed open, FormDriver would record "timed out" after 60 seconds, so an
			// empty list shows that the program exited.
			Assert.Empty(FormDriver.Run(typeof(Form1), new DialogResult[0], f => FormDriver.Click(f, "btnDisconnect")));
		}

		[Fact]
		public void MissingSdkInstallExits()
		{
			Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\.NETFramework", true).DeleteValue("sdkInstallRootv1.1");
			// No steps are given: the program must show this one box and exit by itself.
			Assert.Equal(new[] { S("MB_NeedVisualStudio2003") }, FormDriver.Run(typeof(Form1), new DialogResult[0]));
		}

		[Fact]
		public void SetUpDeviceSendsKeyAndFiles()
		{
			string status = null;
			Device((d, s) => d.Serve("4"));
			List<string> boxes = SetUpDevice(f => { status = FormDriver.Get<Label>(f, "lblStatus").Text; FormDriver.Click(f, "btnDisconnect"); });
			// Join returns true only once Serve has seen command '1' or the closed connection
			// after Disconnect.
			Assert.True(device.Join(10000));
			Assert.Equal(new[] { S("PrepSuccess") }, boxes);
			Assert.Equal(S("Connected"), status);
			foreach (string name in new[] { "ConmanClient.exe", "cmtnpt_TcpConnect.dll", "cmtnpt_TcpAccept.dll" })
				Assert.Equal(File.ReadAllBytes(Path.Combine(target, name)), File.ReadAllBytes(Path.Combine(deviceFolder, name)));
			// The device keeps the session key it generated and encrypted; an equal file in app
			// data shows that Form1 decrypted it with its own key pair.
			Assert.Equal(File.ReadAllBytes(Path.Combine(deviceFolder, "SessionKey.blb")), File.ReadAllBytes(Path.Combine(appData, "SessionKey.blb")));
			Assert.False(File.Exists(Path.Combine(appData, "PubKey.blb")));
			Assert.False(File.Exists(Path.Combine(appData, "TempEncodedSessionKey.blb")));
		}

		[Fact]
		public void SetUpDeviceOnlyReadsTheSdkFiles()
		{
			Device((d, s) => d.Serve("4"));
			List<string> boxes;
			// Another reader that allows only reading, as a read-only install does.
			using (new FileStream(Path.Combine(target, "ConmanClient.exe"), FileMode.Open, FileAccess.Read, FileShare.Read))
				boxes = SetUpDevice(f => FormDriver.Click(f, "btnDisconnect"));
			Assert.Equal(new[] { S("PrepSuccess") }, boxes);
		}

		[Fact]
		public void UnknownPlatformIsUnrecognized()
		{
			Device((d, s) => d.Serve("99"));
			List<string> boxes = SetUpDevice(Close);
			Assert.Equal(S("UnrecognizedDevice"), boxes[0]);
		}

		[Fact]
		public void BadSizesFromDeviceFailPrep()
		{
			// Three bad answers to the session-key transfer: a negative total, a zero-length
			// chunk, and an 11-byte chunk for a 10-byte total.
			foreach (string[] sizes in new[] { new[] { "-1" }, new[] { "10", "0" }, new[] { "10", "11" } })
			{
				Device((d, s) =>
				{
					d.ReceiveCommand();
					d.ReceiveFile();
					d.Send(sizes[0], 20);
					if (sizes.Length > 1)
					{
						d.ReceiveAck();
						d.Send(sizes[1], 20);
					}
					// This waits for the client to close the connection, so the socket stays open
					// until Form1 gives up.
					d.ReceiveCommand();
				});
				AssertPrepFailure("SocketTransportFailure", SetUpDevice(Close));
			}
		}

		[Fact]
		public void UndecryptableSessionKeyFailsPrep()
		{
			Device((d, s) =>
			{
				d.ReceiveCommand();
				d.ReceiveFile();
				// 128 zero bytes cannot be decrypted, so the transfer succeeds and processing the
				// key fails.
				d.SendFile(new byte[128]);
				d.ReceiveCommand();
			});
			AssertPrepFailure("ProcessPREPInfoFailure", SetUpDevice(Close));
		}

		[Fact]
		public void ChunkArrivingInPiecesIsReceivedWhole()
		{
			Device((d, s) =>
			{
				d.ReceiveCommand();
				d.ReceiveFile();
				d.Send("10", 20);
				d.ReceiveAck();
				d.Send("10", 20);
				d.ReceiveAck();
				// The 10-byte chunk arrives as two sends 500 ms apart, so a single receive would
				// get only the first 5 bytes.
				s.Send(Encoding.ASCII.GetBytes("01234"));
				Thread.Sleep(500);
				s.Send(Encoding.ASCII.GetBytes("56789"));
				d.ReceiveAck();
				d.ReceiveCommand();
			});
			AssertPrepFailure("ProcessPREPInfoFailure", SetUpDevice(Close));
			// The failed decryption leaves the temporary file in place, so the test can see that
			// all ten bytes arrived.
			Assert.Equal("0123456789", File.ReadAllText(Path.Combine(appData, "TempEncodedSessionKey.blb")));
		}

		static void AssertPrepFailure(string key, List<string> boxes)
		{
			Assert.Single(boxes);
			// The box starts with the UnknownPrepFailure text, then the exception's type and
			// message; the key names that message.
			Assert.StartsWith(S("UnknownPrepFailure") + "System.Exception: " + S(key), boxes[0]);
		}

		[Fact]
		public void LaunchFailureIsReported()
		{
			Device((d, s) =>
			{
				d.ReceiveCommand();
				d.SendSessionKey(d.ReceiveFile());
				d.ReceiveCommand();
				// Platform code 4 takes one byte here, and the launch result "0" takes the 10
				// bytes that Serve uses for it.
				d.Send("4", 1);
				d.ReceiveFile();
				d.ReceiveFile();
				d.ReceiveFile();
				d.Send("0", 10);
				d.ReceiveCommand();
			});
			Assert.Equal(new[] { S("FailToLaunchConmanClient") }, SetUpDevice(Close));
		}

		[Fact]
		public void CloseWhileConnectedDisconnectsDevice()
		{
			byte[] received = new byte[2];
			int first = -1, after = -1;
			Device((d, s) =>
			{
				d.ReceiveCommand();
				d.ReceiveFile();
				d.Send("-1", 20);
				// The buffer holds 2 bytes, so an ack would arrive as 2; one byte '1' is just the
				// disconnect command, and the next receive returning 0 shows the client closed.
				first = s.Receive(received);
				after = s.Receive(new byte[1]);
			});
			SetUpDevice(f => FormDriver.Click(f, "btnDisconnect"));
			Assert.True(device.Join(10000));
			Assert.Equal(1, first);
			Assert.Equal((byte)'1', received[0]);
			Assert.Equal(0, after);
		}
	}
}
