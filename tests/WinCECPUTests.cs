/*
 * Drives WinCECPU's Form1 through FormDriver, with a datastore.xml copied into the folder the
 * program reads under XDG_DATA_HOME. The RAPI_DEVICE_CPU variable gives the connected device's
 * processor type, and null means no device. Tests choose an architecture, answer the confirmation
 * boxes, and check the boxes, the current-CPU label and what Mapped reads back from the saved
 * file. Each test gets a fresh datastore and its own folder, and Dispose deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Form1 = WinCECPU.Form1;

namespace Tests
{
	public class WinCECPUTests : IDisposable
	{
		const string Caption = "Select Window CE Device CPU";
		string appData = Path.Combine(Path.GetTempPath(), "wincecpu-" + Guid.NewGuid().ToString("N"));
		string datastore;

		public WinCECPUTests()
		{
			string folder = Directory.CreateDirectory(Path.Combine(appData, "Microsoft/VisualStudio/devices/7.1/conman_ds")).FullName;
			datastore = Path.Combine(folder, "datastore.xml");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../stubs/conman_ds/datastore.xml"), datastore);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
			// Environment variables are shared by the whole process, so each test starts with no
			// device, whatever an earlier test set.
			Device(null);
		}

		public void Dispose()
		{
			Directory.Delete(appData, true);
		}

		static void Device(string cpuType)
		{
			Environment.SetEnvironmentVariable("RAPI_DEVICE_CPU", cpuType);
		}

		static string Current(Form f)
		{
			return FormDriver.Get<Label>(f, "labelCurrentCPU").Text;
		}

		static void Choose(Form f, string arch)
		{
			FormDriver.Get<ComboBox>(f, "comboBox1").SelectedItem = arch;
		}

		/// <summary>Chooses the architecture, clicks Configure and reads the label.</summary>
		static List<string> Configure(string arch, DialogResult answer, Action<string> label = null)
		{
			// The single answer goes to the first box and any later box gets OK. The second step
			// runs only once no box is open, so it reads the label after configuring.
			return FormDriver.Run(typeof(Form1), new[] { answer }, f =>
			{
				Choose(f, arch);
				FormDriver.Click(f, "buttonConfig");
			}, f =>
			{
				label?.Invoke(Current(f));
				f.Close();
			});
		}

		string Mapped(string cpuType)
		{
			XmlDocument document = new XmlDocument();
			document.Load(datastore);
			// The file is loaded fresh on each call, so only what Form1 saved is seen; the result
			// is null when the type has no property.
			XmlElement property = (XmlElement)document.SelectSingleNode("//property[@name='" + cpuType + "']");
			return property?.GetAttribute("value");
		}

		[Fact]
		public void OpensWithArchitecturesAndCurrentConfiguration()
		{
			Device("2577");
			object[] items = null;
			bool[] enabled = new bool[2];
			string current = null;
			FormDriver.Run(typeof(Form1), new DialogResult[0], f =>
			{
				items = FormDriver.Get<ComboBox>(f, "comboBox1").Items.Cast<object>().ToArray();
				current = Current(f);
				enabled[0] = FormDriver.Get<Button>(f, "buttonConfig").Enabled;
				Choose(f, "SH3");
				enabled[1] = FormDriver.Get<Button>(f, "buttonConfig").Enabled;
				f.Close();
			});
			// The empty first item leaves Configure disabled until a real architecture such as SH3
			// is chosen.
			Assert.Equal(new[] { "", "ARMV4", "ARMV4I", "ARMV4T", "MIPSII", "SH3", "X86" }, items);
			Assert.Equal(new[] { false, true }, enabled);
			Assert.Equal("ARMV4", current);
		}

		[Fact]
		public void RefreshShowsTheDevicesArchitecture()
		{
			List<string> labels = new List<string>();
			Action<Form> refresh = f =>
			{
				FormDriver.Click(f, "buttonRefresh");
				labels.Add(Current(f));
			};
			// Each device change is its own step, so each refresh sees the new value: no device,
			// the unmapped type 1234, then 586.
			FormDriver.Run(typeof(Form1), new DialogResult[0], refresh, f => Device("1234"), refresh, f => Device("586"), refresh, f => f.Close());
			Assert.Equal(new[] { "(Device not connected)", "(Not configured)", "X86" }, labels);
		}

		[Fact]
		public void ConfigureNewProcessorTypeSavesOnYesOnly()
		{
			Device("1234");
			Assert.Single(Configure("MIPSII", DialogResult.No));
			// Answering No closes the only box and nothing is written to the datastore.
			Assert.Null(Mapped("1234"));

			string label = null, reopened = null;
			List<string> boxes = Configure("MIPSII", DialogResult.Yes, l => label = l);
			Assert.StartsWith("Are you sure you want to configure the device for the MIPSII", boxes[0]);
			Assert.StartsWith("Configuration succeeded. The device is now configured for the MIPSII", boxes[1]);
			Assert.Equal("MIPSII", label);
			Assert.Equal("MIPSII", Mapped("1234"));
			// A new run of the program reads the saved mapping back from the file.
			FormDriver.Run(typeof(Form1), new DialogResult[0], f => { reopened = Current(f); f.Close(); });
			Assert.Equal("MIPSII", reopened);
		}

		[Fact]
		public void ConfigureMappedProcessorType()
		{
			Device("2577");
			List<string> boxes = Configure("ARMV4", DialogResult.Yes);
			// Choosing the architecture already mapped gives only this box, so the Yes answer
			// changes nothing.
			Assert.Equal(new[] { "The device is already configured for this version of the .NET Compact Framework." }, boxes);

			boxes = Configure("SH3", DialogResult.Yes);
			Assert.StartsWith("The device is currently configured for the ARMV4 version", boxes[0]);
			Assert.Equal("SH3", Mapped("2577"));

			Configure("ARMV4I", DialogResult.Yes);
			Assert.Equal("ARMV4T", Mapped("2577"));
		}

		[Fact]
		public void ConfigureWithoutDeviceFails()
		{
			string before = File.ReadAllText(datastore);
			Assert.Equal(new[] { "Connection attempt failed. Make sure the device is connected using ActiveSync." }, Configure("SH3", DialogResult.OK));
			// With no device, Configure fails before saving, so the file stays byte for byte the
			// same.
			Assert.Equal(before, File.ReadAllText(datastore));
		}

		[Fact]
		public void MissingDatastoreIsReported()
		{
			File.Delete(datastore);
			Device("2577");
			bool[] enabled = null;
			string current = null;
			List<string> boxes = FormDriver.Run(typeof(Form1), new DialogResult[0], f =>
			{
				enabled = new[] { FormDriver.Get<Button>(f, "buttonConfig").Enabled, FormDriver.Get<ComboBox>(f, "comboBox1").Enabled };
				FormDriver.Click(f, "buttonRefresh");
				current = Current(f);
				f.Close();
			});
			Assert.Equal(new[] { "You must open a Smart Device application\nbefore run this Add-In." }, boxes);
			Assert.Equal(new[] { false, false }, enabled);
			// With the datastore missing, even type 2577 has no mapping, and both controls stay
			// disabled.
			Assert.Equal("(Not configured)", current);
		}

		[Fact]
		public void CloseAndEscapeCloseTheForm()
		{
			bool[] closed = new bool[2];
			FormDriver.Run(typeof(Form1), new DialogResult[0], f =>
			{
				f.FormClosed += delegate { closed[0] = true; };
				FormDriver.Click(f, "button2");
			});
			FormDriver.Run(typeof(Form1), new DialogResult[0], f =>
			{
				f.FormClosed += delegate { closed[1] = true; };
				// OnKeyPress is protected, so reflection raises an Escape key press (char 27) on
				// the combo box.
				typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(FormDriver.Get<ComboBox>(f, "comboBox1"), new object[] { new KeyPressEventArgs((char)27) });
			});
			Assert.Equal(new[] { true, true }, closed);
		}
	}
}
