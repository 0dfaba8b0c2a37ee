using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The installer's tests share the process's working directory and its one Windows Forms loop.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	static class Helpers
	{
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

		/// <summary>Runs a program's Main with the args and returns what it wrote to the console.</summary>
		public static string RunMain(Type program, params string[] args)
		{
			TextWriter console = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			try
			{
				program.GetMethod("Main", Private).Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		public static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, Private).GetValue(owner);
		}

		/// <summary>Raises the Click handler of the form's button, enabled or not.</summary>
		public static void Click(Form form, string button)
		{
			form.GetType().GetMethod(button + "_Click", Private).Invoke(form, new object[] { form, EventArgs.Empty });
		}

		/// <summary>
		/// Runs the action while a timer answers every MessageBox it shows, and returns their texts.
		/// Under Mono a MessageBox is a modal MessageBoxForm whose text is in msgbox_text.
		/// </summary>
		public static List<string> AnsweringMessageBoxes(Action action, DialogResult answer = DialogResult.OK)
		{
			var texts = new List<string>();
			var answered = new HashSet<Form>();
			using (var timer = new Timer { Interval = 50 })
			{
				timer.Tick += delegate
				{
					foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
					{
						if (!answered.Add(box))
							continue;
						texts.Add(Field<string>(box, "msgbox_text"));
						box.DialogResult = answer;
						box.Close();
					}
				};
				timer.Start();
				action();
			}
			return texts;
		}
	}
}
