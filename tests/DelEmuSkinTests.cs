/*
 * Runs DelEmuSkin.exe as its own process under mono and checks its exit code, what it prints and
 * the bytes it writes. RemovesSkinPath expects only the eight bytes of "skinlist" to become a
 * quoted blank of the same length, with every other byte unchanged. The other tests expect exit
 * code 1 and a message for bad arguments or an unreadable input.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using Xunit;

namespace Tests
{
	public class DelEmuSkinTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
		/// deletes it with everything in it.
		/// </summary>
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "delemuskin-" + Guid.NewGuid().ToString("N"))).FullName;

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		/// <summary>Runs DelEmuSkin.exe as a user does; its entry assembly names it in the usage line.</summary>
		static int Main(out string output, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DelEmuSkin.exe") + "\" " + string.Join(" ", args));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (Process program = Process.Start(start))
			{
				// Reading all the output before WaitForExit keeps the child from blocking on a
				// full pipe.
				output = program.StandardOutput.ReadToEnd();
				program.WaitForExit();
				return program.ExitCode;
			}
		}

		/// <summary>
		/// CR LF lines of filler around the skin line, with "skinlist" at the given offset; 2040
		/// cuts the pattern at the 2048-byte boundary.
		/// </summary>
		[Theory]
		[InlineData(3000)]
		[InlineData(2040)]
		public void RemovesSkinPath(int offset)
		{
			StringBuilder text = new StringBuilder();
			while (text.Length < offset - 100)
				text.Append("Registry, HKLM, Software\\Emulator, name, \"REG_SZ\", value\r\n");
			// Each filler line is 58 bytes, so the first loop stops below offset - 42 and the run
			// of x's is never negative. "\r\nReg, 2, " is 10 bytes, so "skinlist" starts exactly
			// at offset. For 3000, 50 lines make 2900 bytes and 90 x's follow; for 2040, 34 lines
			// make 1972 bytes and 58 x's follow.
			text.Append('x', offset - 10 - text.Length).Append("\r\nReg, 2, skinlist, \"REG_SZ\", [SKINDIR]\r\n");
			// Filler continues for 3000 bytes past the match, so the file goes on well beyond it.
			while (text.Length < offset + 3000)
				text.Append("Registry, HKLM, Software\\Emulator, name, \"REG_SZ\", value\r\n");
			byte[] input = Encoding.ASCII.GetBytes(text.ToString());
			string inPath = Path.Combine(folder, "in.msi"), outPath = Path.Combine(folder, "out.msi");
			File.WriteAllBytes(inPath, input);

			string output;
			Assert.Equal(0, Main(out output, inPath, outPath));
			Assert.Contains("Done!", output);
			byte[] expected = (byte[])input.Clone();
			Encoding.ASCII.GetBytes("\"      \"").CopyTo(expected, offset);
			Assert.Equal(expected, File.ReadAllBytes(outPath));
		}

		[Theory]
		[InlineData()]
		[InlineData("in.msi")]
		[InlineData("/?", "out.msi")]
		public void PrintsUsage(params string[] args)
		{
			string output;
			Assert.Equal(1, Main(out output, args));
			// None of these argument lists is an input and output pair, so each one prints the
			// usage line and returns 1.
			Assert.Contains("Usage:  DelEmuSkin <OriginalMsiFile> <NewMsiFile>", output);
		}

		[Fact]
		public void UnreadableInputFails()
		{
			string missing = Path.Combine(folder, "missing.msi"), output;
			Assert.Equal(1, Main(out output, missing, Path.Combine(folder, "out.msi")));
			Assert.Contains("Couldn't read file " + missing, output);
		}
	}
}
