using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VALMELIN;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALMELIN.Tests
{
	/// <summary>
	/// The program's statics are set up per test: a new user folder under a temporary $XDG_CONFIG_HOME,
	/// chosen by the /USER argument as Program.Main does; the program folder is the test output.
	/// </summary>
	static class TestEnv
	{
		/// <summary>
		/// Made once per test process, so every test's user folders land under one fresh directory
		/// and never mix with an earlier run's.
		/// </summary>
		static readonly string root = Path.Combine(Path.GetTempPath(), "valmelin-tests-" + Guid.NewGuid().ToString("N"));

		static TestEnv()
		{
			// Mono's system sounds spin a thread for ever where ALSA finds no sound card: give them a null device
			Directory.CreateDirectory(root);
			File.WriteAllText(Path.Combine(root, "asound.conf"), "pcm.!default { type null }\n");
			// Set in the static constructor, so it is in place before any test builds a window
			// that could play a sound.
			Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.Combine(root, "asound.conf"));
		}

		/// <summary>PrefTool.SetupPrefPath and PrefTool.Setup for a fresh user; returns the user folder.</summary>
		public static string Setup(string user)
		{
			// Set again on each call, so the user folder always lands under root, whatever an
			// earlier test left in the environment.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
			// Six characters of a new GUID make each call a new, empty user folder, even when two
			// tests pass the same name.
			PrefTool.SetupPrefPath(new[] { "/" + user + Guid.NewGuid().ToString("N").Substring(0, 6) });
			Assert.True(PrefTool.Setup(out var msg), msg);
			return PrefTool.path_dir_user;
		}

		/// <summary>The main window as Program.Main makes it, shown and with its first page loaded.</summary>
		public static MainWindow StartMain(string user)
		{
			Setup(user);
			var db = new Database();		// before the UI context, as in Program.Main
			// Set after the database and before the window, so posted continuations run on this
			// thread when Pump calls DoEvents.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			var win = new MainWindow(db);
			win.Show();
			// The first page counts as loaded once the browser has a source and is no longer busy.
			Pump(() => Get<BrowserClass>(win, "Browser").Source != null && !Get<BrowserClass>(win, "Browser").browser_busy);
			return win;
		}

		/// <summary>Runs the message loop until the condition holds (fails after the timeout).</summary>
		public static void Pump(Func<bool> until, int timeoutMs = 20000)
		{
			var end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (!until())
			{
				// Checked before each round, so a condition already true returns at once without
				// pumping.
				Assert.True(DateTime.Now < end, "timed out waiting");
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>Answers the next modal window of type T (of the given type name, if any) from a timer that ticks in its modal loop.</summary>
		public static void Answer<T>(Action<T> act, string typeName = null) where T : Form
		{
			// A Windows Forms timer ticks from the message queue, so it still fires inside the
			// modal loop that the caller's next step starts.
			var timer = new System.Windows.Forms.Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (typeName == null || x.GetType().Name == typeName));
				if (f == null) return;
				// Disposed before act runs, so a nested loop inside act cannot tick it again and
				// answer a second form.
				timer.Dispose();
				act(f);
			};
			timer.Start();
		}

		public static void Pump(int ms)
		{
			var end = DateTime.Now.AddMilliseconds(ms);
			while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
		}

		const BindingFlags ALL = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>A field of the program's object (its controls are private fields, as the designer makes them).</summary>
		public static T Get<T>(object o, string name)
		{
			// Passing a Type reads a static member, with a null target.
			var t = o as Type ?? o.GetType();
			// Walks up the base types because GetField on a derived type does not return a base
			// class's private fields.
			for (; t != null; t = t.BaseType)
			{
				var f = t.GetField(name, ALL);
				if (f != null) return (T)f.GetValue(o is Type ? null : o);
				var p = t.GetProperty(name, ALL);
				if (p != null) return (T)p.GetValue(o is Type ? null : o);
			}
			throw new MissingMemberException(name);
		}

		/// <summary>Calls a method of the program's object by name.</summary>
		public static object Call(object o, string name, params object[] args)
		{
			var t = o as Type ?? o.GetType();
			for (; t != null; t = t.BaseType)
			{
				foreach (var m in t.GetMethods(ALL))
				{
					// Takes the first method with this name and argument count in the order
					// GetMethods lists them; overloads are not told apart by parameter type.
					if (m.Name == name && m.GetParameters().Length == args.Length)
					{
						return m.Invoke(o is Type ? null : o, args);
					}
				}
			}
			throw new MissingMethodException(name);
		}
	}
}
