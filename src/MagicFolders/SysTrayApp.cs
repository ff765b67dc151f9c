/*
 * Runs the program as a hidden form that shows only a tray icon. The constructor reads the INI
 * configuration and creates one MagicFolder for each section whose input folder exists or can be
 * created, and all of them share a single QueueHandler. A 700 ms WinForms timer then works through
 * the queue on the UI thread. On each tick it runs due items, removes finished ones, and updates
 * the tray icon and tooltip with counts and the latest error. The tray menu toggles the timer,
 * opens the configuration file, shows the version, or exits. Listeners are built only in the
 * constructor, so configuration changes take effect after a restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IncludeDotNet;
using MagicFolders.Properties;

namespace MagicFolders
{
	public class SysTrayApp : Form
	{
		[STAThread]
		public static void Main()
		{
			// Lowers the priority of the UI thread, where timer ticks run the queue items.
			System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
			Application.Run(new SysTrayApp());
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern bool DestroyIcon(IntPtr handle);

		public SysTrayApp()
		{
			this.InitializeComponent();
			this._trayMenu = new ContextMenu();
			this._trayMenu.Popup += this.OnPopupMenu;
			this._startStopMenuItem = new MenuItem("Stop", this.OnStartStop);
			this._trayMenu.MenuItems.Add(this._startStopMenuItem);
			this._trayMenu.MenuItems.Add("Edit config", this.OnEditConfiguration);
			this._trayMenu.MenuItems.Add("About", this.OnAbout);
			this._trayMenu.MenuItems.Add("Exit", this.OnExit);
			// GetHicon creates a native icon handle, which Icon.FromHandle wraps without owning
			// it.
			this._iconIdle = Icon.FromHandle(Resources.disk_idle.GetHicon());
			this._iconPending = Icon.FromHandle(Resources.disk_checkmark.GetHicon());
			this._iconProcessing = Icon.FromHandle(Resources.disk_checkmark_orange.GetHicon());
			// Name is set from the assembly name in InitializeComponent, so that call must come
			// first; the Information icon shows only until the first tick.
			this._trayIcon = new NotifyIcon
			{
				Text = Name,
				Icon = SystemIcons.Information,
				ContextMenu = this._trayMenu,
				Visible =true
			};
			this._queue = new QueueHandler();
			this._config = new IniFile();
			this._config.Read();
			this._magicFolders = new List<MagicFolder>();
			this._myTimer = new Timer();
			this._myTimer.Tick += this.MyTimerTick;
			this._myTimer.Interval = this._millisecondsInterval;
			// The setter uses _myTimer and _startStopMenuItem, so both must exist first, and
			// ConfigureListeners builds nothing unless this is true.
			this.IsRunning = true;
			this.ConfigureListeners();
		}

		private bool IsRunning
		{
			get
			{
				return this._isRunning;
			}
			set
			{
				// Keeps the flag, the timer and the menu caption in step.
				this._isRunning = value;
				this._myTimer.Enabled = value;
				this._startStopMenuItem.Text = (this._isRunning ? "Stop" : "Start");
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			this.Visible = false;
			this.ShowInTaskbar = false;
			base.OnLoad(e);
		}

		private void OnPopupMenu(object sender, EventArgs e)
		{
			// Opening the menu clears the error, so the next tick drops the error line from the
			// tooltip.
			this.lastErrorMessage = string.Empty;
		}

		private void OnExit(object sender, EventArgs e)
		{
			this.IsRunning = false;
			Application.Exit();
		}

		private void OnStartStop(object sender, EventArgs e)
		{
			// Stopping only disables the timer; the watcher settings made in ConfigureListeners
			// are not changed.
			this.IsRunning = !this.IsRunning;
			// The timer does not tick while stopped, so the status is refreshed here once.
			this.MyTimerTick(this, EventArgs.Empty);
		}

		private void OnAbout(object sender, EventArgs e)
		{
			// Pauses the timer while the modal box is open, then restores the state it had before.
			bool isRunning = this.IsRunning;
			this.IsRunning = false;
			string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
			MessageBox.Show(Name + " v" + fileVersion + " - by Alex Sample.", "About", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			this.IsRunning = isRunning;
		}

		private void OnEditConfiguration(object sender, EventArgs e)
		{
			// The path is quoted so that spaces in it stay intact, and the configuration folder is
			// passed alongside it.
			MagicFolder.ExecuteCommand("\"" + this._config.IniFilePath + "\"", Path.GetDirectoryName(this._config.IniFilePath));
			MessageBox.Show("Remember to restart " + Name + " after editing the configuration.");
		}

		private void ConfigureListeners()
		{
			this._magicFolders.Clear();
			if (this._isRunning)
			{
				foreach (string sectionName in this._config.GetSections())
				{
					// "InputPath" is read first, and "Path" is used only when it is empty.
					string inputPath = this._config.GetParameter<string>(sectionName, "InputPath", string.Empty, false);
					if (string.IsNullOrEmpty(inputPath))
					{
						inputPath = this._config.GetParameter<string>(sectionName, "Path", string.Empty, true);
					}
					// When the input folder is missing it is created by default; if creation
					// throws, or AutoCreateFolder is false, the section is reported and skipped.
					bool autoCreateFolder = this._config.GetParameter<bool>(sectionName, "AutoCreateFolder", true, false);
					if (!Directory.Exists(inputPath))
					{
						if (autoCreateFolder)
						{
							try
							{
								Directory.CreateDirectory(inputPath);
								// OutputPath defaults to the input folder and is created together
								// with it.
								string outputPath = this._config.GetParameter<string>(sectionName, "OutputPath", inputPath, false);
								if (!string.IsNullOrEmpty(outputPath))
								{
									Directory.CreateDirectory(outputPath);
								}
							}
							catch (Exception)
							{
								MessageBox.Show("Cannot create folder \"" + inputPath + "\"", "Magic Folder [" + sectionName + "]", MessageBoxButtons.OK, MessageBoxIcon.Hand);
								continue;
							}
						}
						else
						{
							MessageBox.Show("Cannot access folder \"" + inputPath + "\"", "Magic Folder [" + sectionName + "]", MessageBoxButtons.OK, MessageBoxIcon.Hand);
							continue;
						}
					}
					// Checked again because the folder may just have been created above.
					if (Directory.Exists(inputPath))
					{
						MagicFolder magicFolder = new MagicFolder(this._queue);
						magicFolder.SectionName = sectionName;
						// Defaults when keys are absent: Action CommandLine, Filter empty,
						// OutputPath the input folder, no source deletion, a 5-second retry delay,
						// and subdirectories included.
						magicFolder.FolderAction = this._config.GetParameter<MagicFolder.Action>(sectionName, "Action", MagicFolder.Action.CommandLine, false);
						magicFolder.Watcher.Path = inputPath;
						magicFolder.Watcher.Filter = this._config.GetParameter<string>(sectionName, "Filter", string.Empty, false);
						magicFolder.OutputPath = this._config.GetParameter<string>(sectionName, "OutputPath", inputPath, false);
						magicFolder.Command = this._config.GetParameter<string>(sectionName, "Command", string.Empty, false);
						magicFolder.DeleteSourceFile = this._config.GetParameter<bool>(sectionName, "DeleteSourceFile", false, false);
						magicFolder.RetryDelaySeconds = this._config.GetParameter<int>(sectionName, "RetryDelaySeconds", 5, false);
						magicFolder.Watcher.IncludeSubdirectories = this._config.GetParameter<bool>(sectionName, "IncludeSubdirectories", true, false);
						// This is always true here, because the enclosing branch already checked
						// it.
						magicFolder.Watcher.EnableRaisingEvents = this._isRunning;
						this._magicFolders.Add(magicFolder);
					}
				}
			}
		}

		private void MyTimerTick(object sender, EventArgs e)
		{
			if (this._isRunning)
			{
				try
				{
					// If an exception other than InvalidOperationException leaves this method, the
					// tooltip shows this text instead of old counts.
					this._trayIcon.Text = "Problem";
					// Items run one after another on the UI thread, and the returned array lets
					// them change the queue during Execute.
					foreach (QueueItem queueItem in this._queue.GetNextPendingQueueItems())
					{
						queueItem.Execute();
						if (!string.IsNullOrEmpty(queueItem.ErrorMessage))
						{
							this.lastErrorMessage = queueItem.ErrorMessage;
						}
					}
					// The keys are copied to an array first, because removing from a Dictionary
					// while enumerating it throws.
					foreach (string key in (from i in this._queue
						where i.Value.Status == QueueItem.State.Done
						select i.Key).ToArray())
					{
						this._queue.Remove(key);
					}
				}
				catch (InvalidOperationException)
				{
				}
				// Runs even after an InvalidOperationException was swallowed above, so the status
				// still refreshes on that tick.
				bool isProcessing = this._queue.Any(i => i.Value.Status == QueueItem.State.Processing);
				// Processing items count as pending too; for example, 1 Processing and 2 Pending
				// gives "3 files pending".
				int pendingCount = this._queue.Count(i => i.Value.Status == QueueItem.State.Processing || i.Value.Status == QueueItem.State.Pending);
				int failedCount = this._queue.Count(i => i.Value.Status == QueueItem.State.FailedPermanently);
				string errorLine = (string.IsNullOrEmpty(this.lastErrorMessage) ? string.Empty : (this.lastErrorMessage.Trim() + "\n"));
				this.statusText = string.Format("{0}{1} files pending, {2} failed in {3} magic folders",
					errorLine,
					pendingCount,
					failedCount,
					this._magicFolders.Count);
				// The processing icon has priority over the pending icon, and idle shows only when
				// nothing is pending or processing.
				this._trayIcon.Icon = (isProcessing ? this._iconProcessing : ((pendingCount > 0) ? this._iconPending : this._iconIdle));
				// NotifyIcon text is limited to 63 characters, so an 80-character status is cut to
				// its first 63.
				this._trayIcon.Text = this.statusText.Substring(0, Math.Min(63, this.statusText.Length));
				return;
			}
			this.statusText = "Stopped";
			// While stopped, the icon reuses the processing image and the tooltip shows only
			// "Stopped".
			this._trayIcon.Icon = this._iconProcessing;
			this._trayIcon.Text = this.statusText;
		}

		protected override void Dispose(bool isDisposing)
		{
			if (isDisposing)
			{
				// Disposing the NotifyIcon removes it from the tray when the form is disposed.
				this._trayIcon.Dispose();
			}
			base.Dispose(isDisposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.Name = Assembly.GetExecutingAssembly().GetName().Name;
			this.ResumeLayout(false);
		}

		private IList<MagicFolder> _magicFolders;

		/// <summary>
		/// The timer period, in milliseconds, between queue passes.
		/// </summary>
		private readonly int _millisecondsInterval = 700;

		private readonly Timer _myTimer;

		private readonly NotifyIcon _trayIcon;

		private readonly ContextMenu _trayMenu;

		private readonly MenuItem _startStopMenuItem;

		private readonly FormConfig _configurationWindow;

		private readonly Icon _iconIdle;

		private readonly Icon _iconPending;

		private readonly Icon _iconProcessing;

		private string statusText;

		private IniFile _config;

		private DateTime _configFileTime;

		/// <summary>
		/// One queue is shared by every MagicFolder and read by the timer.
		/// </summary>
		private readonly QueueHandler _queue;

		/// <summary>
		/// Holds the newest error from any executed item until the tray menu is opened.
		/// </summary>
		private string lastErrorMessage;

		public const string FoldersSection = "FOLDERS";

		private bool _isRunning;
	}
}
