/*
 * End-to-end tests that start the real program through TrayProgram with a generated
 * MagicFolders.ini. They watch the tray tooltip, icon, menu and message boxes, and they work the
 * folders through files on disk. Each using block clicks Exit on dispose if the program is still
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MagicFolders.Tests
{
	public class TrayProgramTests
	{
		[Fact]
		public void Start_creates_missing_folders_and_skips_a_folder_it_may_not_create()
		{
			string root = TestFolders.New();
			string input = Path.Combine(root, "in"), output = Path.Combine(root, "out"), absent = Path.Combine(root, "absent");
			// [Made] gives separate InputPath and OutputPath, while [Absent] uses Path with
			// AutoCreateFolder = no.
			using (var program = new TrayProgram($"[Made]\nInputPath = {input}\nOutputPath = {output}\n\n[Absent]\nPath = {absent}\nAutoCreateFolder = no\n"))
			{
				// The folder it may not create is reported in a message box and is then left out
				// of the count of magic folders.
				Assert.Equal($"Cannot access folder \"{absent}\"", program.CloseMessageBox());
				Assert.Equal("0 files pending, 0 failed in 1 magic folders", program.WaitForTooltip("0 files pending, 0 failed in 1 magic folders"));
				Assert.Equal("_iconIdle", program.Icon);
				Assert.True(Directory.Exists(input) && Directory.Exists(output));
				Assert.False(Directory.Exists(absent));
			}
		}

		[Fact]
		public void Tray_shows_pending_then_the_last_error_until_the_menu_opens()
		{
			string input = TestFolders.New();
			// The command writes "oops" to stderr, so each run fails. RetryDelaySeconds = 0 lets
			// the file be retried as soon as the lock goes.
			using (var program = new TrayProgram($"[Failing]\nPath = {input}\nCommand = sh -c \"echo oops >&2\"\nRetryDelaySeconds = 0\n"))
			{
				program.WaitForTooltip("0 files pending, 0 failed in 1 magic folders");
				// Creating the file with FileShare.None keeps it locked, so the tooltip shows the
				// postpone message and the icon shows pending.
				using (var locked = new FileStream(Path.Combine(input, "a.txt"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
				{
					Assert.StartsWith("File is either locked", TestFolders.WaitFor(() => program.Tooltip, text => text.StartsWith("File")));
					Assert.Equal("_iconPending", program.Icon);
				}
				// After the lock is released the stderr text heads the tooltip and counts as one
				// failed file.
				Assert.Equal("oops\n0 files pending, 1 failed in 1 magic folders", program.WaitForTooltip("oops\n0 files pending, 1 failed in 1 magic folders"));
				Assert.Equal("_iconIdle", program.Icon);
				// Opening the menu clears the last error from the tooltip.
				program.OpenMenu();
				Assert.Equal("0 files pending, 1 failed in 1 magic folders", program.WaitForTooltip("0 files pending, 1 failed in 1 magic folders"));
			}
		}

		[Fact]
		public void Stop_shows_stopped_and_Start_processes_what_was_queued_meanwhile()
		{
			string input = TestFolders.New();
			using (var program = new TrayProgram($"[Monitored]\nPath = {input}\nAction = None\nDeleteSourceFile = yes\n"))
			{
				program.WaitForTooltip("0 files pending, 0 failed in 1 magic folders");
				// Stop changes the tooltip, uses the processing icon and turns the first menu item
				// into Start.
				program.Click("Stop");
				Assert.Equal("Stopped", program.WaitForTooltip("Stopped"));
				Assert.Equal("_iconProcessing", program.Icon);
				Assert.Equal("Start", program.MenuCaptions[0]);
				string file = Path.Combine(input, "a.txt");
				File.WriteAllText(file, "a");
				// While stopped, the new file stays in place for at least 1.5 seconds.
				System.Threading.Thread.Sleep(1500);
				Assert.True(File.Exists(file));
				program.Click("Start");
				// After Start the file is processed and deleted.
				Assert.False(TestFolders.WaitFor(() => File.Exists(file), exists => !exists));
				Assert.Equal("Stop", program.MenuCaptions[0]);
				Assert.Equal("0 files pending, 0 failed in 1 magic folders", program.WaitForTooltip("0 files pending, 0 failed in 1 magic folders"));
			}
		}

		[Fact]
		public void Edit_config_opens_the_shipped_ini_and_reminds_to_restart()
		{
			string opened = TestFolders.New();
			// VISUAL is set to a cp command, so opening the config copies the ini into opened, and
			// the copy can be compared.
			Environment.SetEnvironmentVariable("VISUAL", "cp -t " + opened);
			using (var program = new TrayProgram())
			{
				// The shipped ini defines no folders.
				Assert.Equal("0 files pending, 0 failed in 0 magic folders", program.WaitForTooltip("0 files pending, 0 failed in 0 magic folders"));
				program.Click("Edit config");
				Assert.Equal("Remember to restart MagicFolders after editing the configuration.", program.CloseMessageBox());
				string copy = Path.Combine(opened, "MagicFolders.ini");
				Assert.True(TestFolders.WaitFor(() => File.Exists(copy), exists => exists));
				Assert.Equal(File.ReadAllText(Path.Combine(program.Folder, "MagicFolders.ini")), File.ReadAllText(copy));
			}
		}

		[Fact]
		public void About_names_the_program_and_its_file_version()
		{
			using (var program = new TrayProgram())
			{
				program.Click("About");
				// The expected version is read from the copied exe's file version.
				string version = FileVersionInfo.GetVersionInfo(Path.Combine(program.Folder, "MagicFolders.exe")).FileVersion;
				Assert.StartsWith("MagicFolders v" + version + " - ", program.CloseMessageBox());
			}
		}

		[Fact]
		public void Exit_ends_the_program()
		{
			using (var program = new TrayProgram())
			{
				program.Click("Exit");
				// HasEnded waits up to 10 seconds for the main thread to finish.
				Assert.True(program.HasEnded);
			}
		}
	}
}
