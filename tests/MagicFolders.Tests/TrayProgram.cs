using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tray tests share PATH, VISUAL and the X display, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagicFolders.Tests
{
	internal static class TestFolders
	{
		public static string New()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		}

		/// <summary>
		/// Reads until the value is done or 20 seconds have passed, and returns the last value read.
		/// </summary>
		public static T WaitFor<T>(Func<T> read, Func<T, bool> done)
		{
			T value = read();
			for (Stopwatch watch = Stopwatch.StartNew(); !done(value) && watch.Elapsed.TotalSeconds < 20; value = read())
			{
				Thread.Sleep(100);
			}
			return value;
		}
	}

	/// <summary>
	/// Runs MagicFolders.exe's own Main from a copy of the build in a new folder, beside the given
	/// MagicFolders.ini (or the one the build ships), in an AppDomain of its own: there the exe is
	/// the entry assembly, as when it is started from the command line.
	/// </summary>
	internal sealed class TrayProgram : IDisposable
	{
		public readonly string Folder = TestFolders.New();

		private readonly Thread _main;

		private readonly Inside _inside;

		public TrayProgram(string ini = null)
		{
			string build = AppDomain.CurrentDomain.BaseDirectory;
			foreach (string file in Directory.GetFiles(build, "*.dll").Concat(new[] { "MagicFolders.exe", "MagicFolders.ini" }))
			{
				File.Copy(Path.Combine(build, file), Path.Combine(this.Folder, Path.GetFileName(file)));
			}
			if (ini != null)
			{
				File.WriteAllText(Path.Combine(this.Folder, "MagicFolders.ini"), ini);
			}
			AppDomain domain = AppDomain.CreateDomain(this.Folder, null, new AppDomainSetup { ApplicationBase = this.Folder });
			this._main = new Thread(() => domain.ExecuteAssembly(Path.Combine(this.Folder, "MagicFolders.exe"))) { IsBackground = true };
			this._main.SetApartmentState(ApartmentState.STA);
			this._main.Start();
			this._inside = (Inside)domain.CreateInstanceAndUnwrap(typeof(Inside).Assembly.FullName, typeof(Inside).FullName);
		}

		public string Tooltip => this._inside.Tooltip();

		public string WaitForTooltip(string expected)
		{
			return TestFolders.WaitFor(() => this.Tooltip, text => text == expected);
		}

		public string Icon => this._inside.Icon();

		public string[] MenuCaptions => this._inside.MenuCaptions();

		public void Click(string caption) => this._inside.Click(caption);

		public void OpenMenu() => this._inside.OpenMenu();

		public string CloseMessageBox() => this._inside.CloseMessageBox();

		public bool HasEnded => this._main.Join(10000);

		public void Dispose()
		{
			if (this._main.IsAlive)
			{
				this.Click("Exit");
				this._main.Join(10000);
			}
		}

		/// <summary>
		/// Lives in the program's AppDomain and reaches its forms there.
		/// </summary>
		public sealed class Inside : MarshalByRefObject
		{
			/// <summary>
			/// Set once the message loop runs, after OnLoad, which under Mono recreates the handle.
			/// </summary>
			private static volatile bool looping;

			public Inside()
			{
				Application.Idle += (sender, e) => looping = true;
			}

			private static Form Find(string typeName)
			{
				try
				{
					return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName);
				}
				catch (InvalidOperationException)
				{
					return null;
				}
			}

			private static object Field(object owner, string name)
			{
				return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
			}

			private static Form Tray => TestFolders.WaitFor(() => looping ? Find("SysTrayApp") : null, form => form != null && form.IsHandleCreated);

			private static ContextMenu Menu => (ContextMenu)Field(Tray, "_trayMenu");

			public string Tooltip() => ((NotifyIcon)Field(Tray, "_trayIcon")).Text;

			public string Icon()
			{
				Form tray = Tray;
				object icon = ((NotifyIcon)Field(tray, "_trayIcon")).Icon;
				return new[] { "_iconIdle", "_iconPending", "_iconProcessing" }.FirstOrDefault(name => Field(tray, name) == icon);
			}

			public string[] MenuCaptions() => Menu.MenuItems.Cast<MenuItem>().Select(item => item.Text).ToArray();

			public void Click(string caption)
			{
				MenuItem item = Menu.MenuItems.Cast<MenuItem>().Single(i => i.Text == caption);
				Tray.BeginInvoke(new MethodInvoker(item.PerformClick));
			}

			public void OpenMenu()
			{
				ContextMenu menu = Menu;
				MethodInfo onPopup = typeof(ContextMenu).GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance);
				Tray.BeginInvoke(new MethodInvoker(() => onPopup.Invoke(menu, new object[] { EventArgs.Empty })));
			}

			/// <summary>
			/// Waits for a message box, closes it, waits until it is gone and returns its text.
			/// </summary>
			public string CloseMessageBox()
			{
				Form box = TestFolders.WaitFor(() => Find("MessageBoxForm"), form => form != null && form.Visible);
				string text = (string)Field(box, "msgbox_text");
				box.BeginInvoke(new MethodInvoker(box.Close));
				TestFolders.WaitFor(() => Find("MessageBoxForm"), form => form == null);
				return text;
			}
		}
	}
}
