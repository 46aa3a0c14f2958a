using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
	/// <summary>
	/// Runs a program's Main while a Windows Forms timer plays a script: each message box that
	/// opens is read and answered in turn (OK once the answers run out), and while none is open
	/// the next step acts on the program's window. Returns the texts of the boxes.
	/// </summary>
	static class FormDriver
	{
		public static List<string> Run(Type program, DialogResult[] answers, params Action<Form>[] steps)
		{
			List<string> boxes = new List<string>();
			int step = 0, answer = 0;
			Form answered = null;
			Stopwatch clock = Stopwatch.StartNew();
			Timer timer = new Timer();
			timer.Interval = 250;
			timer.Tick += delegate
			{
				Form[] open = Application.OpenForms.Cast<Form>().ToArray();
				Form box = open.FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
				Form window = open.FirstOrDefault(f => f.Visible && f != box);
				if (box != null && box != answered)
				{
					answered = box;
					boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
					box.DialogResult = answer < answers.Length ? answers[answer++] : DialogResult.OK;
				}
				else if (box == null && window != null && step < steps.Length)
				{
					window.BeginInvoke(steps[step++], window);
				}
				else if (clock.Elapsed.TotalSeconds > 60)
				{
					boxes.Add("timed out");
					Application.Exit();
				}
			};
			timer.Start();
			program.Assembly.EntryPoint.Invoke(null, null);
			timer.Dispose();
			return boxes;
		}

		public static T Get<T>(object form, string field)
		{
			return (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(form);
		}

		public static void Click(Form form, string button)
		{
			Get<Button>(form, button).PerformClick();
		}
	}
}
