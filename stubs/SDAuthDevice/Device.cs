// Stand-in for the device that SDAuthUtil sets up (the agent on a Windows CE device): a plain
// console program, not a rebuild. It listens on 127.0.0.1:9840 and answers what Form1 sends:
// 3 takes the public key file and sends back a new session key encrypted with it, 4 answers the
// platform code and takes the three connection-manager files, 1 ends the connection.
// Usage: SDAuthDevice.exe [folder] [platform code]   (defaults: this folder, 4 = WINCE_4_ARMV4)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SDAuthDevice
{
	public class Device
	{
		private Socket conn;
		private string folder;

		public Device(Socket conn, string folder)
		{
			this.conn = conn;
			this.folder = folder;
		}

		static void Main(string[] args)
		{
			string folder = args.Length > 0 ? args[0] : ".";
			TcpListener listener = new TcpListener(IPAddress.Loopback, 9840);
			listener.Start();
			Console.WriteLine("Listening on 127.0.0.1:9840; files go to " + Path.GetFullPath(folder));
			while (true)
			{
				Socket conn = listener.AcceptSocket();
				try
				{
					new Device(conn, folder).Serve(args.Length > 1 ? args[1] : "4");
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
				conn.Close();
			}
		}

		public void Serve(string platform)
		{
			char command;
			while ((command = ReceiveCommand()) != '1')
			{
				Console.WriteLine("Command " + command);
				if (command == '3')
				{
					SendSessionKey(ReceiveFile());
				}
				else if (command == '4')
				{
					conn.Send(Encoding.ASCII.GetBytes(platform));
					bool whole = true;
					foreach (string name in new string[] { "ConmanClient.exe", "cmtnpt_TcpConnect.dll", "cmtnpt_TcpAccept.dll" })
					{
						byte[] file = ReceiveFile();
						whole &= file != null;
						if (file != null)
							File.WriteAllBytes(Path.Combine(folder, name), file);
					}
					Send(whole ? "1" : "0", 10);
				}
			}
			Console.WriteLine("Disconnected");
		}

		/// <summary>One digit, or '1' when the connection has closed.</summary>
		public char ReceiveCommand()
		{
			byte[] command = new byte[1];
			return conn.Receive(command) == 1 ? (char)command[0] : '1';
		}

		/// <summary>
		/// Makes a random session key, keeps its copy in SessionKey.blb and sends it encrypted
		/// with the public key at the start of the PUBLICKEYBLOB file.
		/// </summary>
		public void SendSessionKey(byte[] publicKeyFile)
		{
			byte[] blob = new byte[20 + BitConverter.ToInt32(publicKeyFile, 12) / 8];
			Array.Copy(publicKeyFile, blob, blob.Length);
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportCspBlob(blob);
			byte[] sessionKey = new byte[16];
			RandomNumberGenerator.Create().GetBytes(sessionKey);
			File.WriteAllBytes(Path.Combine(folder, "SessionKey.blb"), sessionKey);
			SendFile(rsa.Encrypt(sessionKey, false));
			Console.WriteLine("Session key sent to " + Encoding.ASCII.GetString(publicKeyFile, blob.Length, publicKeyFile.Length - blob.Length).Replace('\0', ' '));
		}

		/// <summary>
		/// Receives what Form1's TCPFileToDevice sends: the size as text, then for each chunk its
		/// length as text and the bytes, each answered with a 4-byte ack. Null when the chunks do
		/// not add up to the size.
		/// </summary>
		public byte[] ReceiveFile()
		{
			int size = int.Parse(ReceiveText());
			Send("OK", 4);
			MemoryStream file = new MemoryStream();
			while (file.Length < size)
			{
				byte[] chunk = new byte[int.Parse(ReceiveText())];
				Send("OK", 4);
				ReceiveAll(chunk);
				file.Write(chunk, 0, chunk.Length);
				Send("OK", 4);
			}
			return file.Length == size ? file.ToArray() : null;
		}

		/// <summary>
		/// Sends what Form1's TCPFileFromDevice reads: the size in 20 bytes, then for each chunk
		/// its length in 20 bytes and the bytes, each answered with "OK".
		/// </summary>
		public void SendFile(byte[] data)
		{
			Send(data.Length.ToString(), 20);
			ReceiveAck();
			for (int sent = 0; sent < data.Length; sent += 2048)
			{
				int length = Math.Min(2048, data.Length - sent);
				Send(length.ToString(), 20);
				ReceiveAck();
				conn.Send(data, sent, length, SocketFlags.None);
				ReceiveAck();
			}
		}

		/// <summary>Sends the text padded with NULs to the size that Form1 reads.</summary>
		public void Send(string text, int size)
		{
			byte[] message = new byte[size];
			Encoding.ASCII.GetBytes(text, 0, text.Length, message, 0);
			conn.Send(message);
		}

		public void ReceiveAck()
		{
			ReceiveAll(new byte[2]);
		}

		private void ReceiveAll(byte[] buffer)
		{
			for (int got = 0; got < buffer.Length; )
			{
				int n = conn.Receive(buffer, got, buffer.Length - got, SocketFlags.None);
				if (n == 0)
					throw new IOException("Connection closed");
				got += n;
			}
		}

		private string ReceiveText()
		{
			byte[] text = new byte[20];
			return Encoding.ASCII.GetString(text, 0, conn.Receive(text));
		}
	}
}
