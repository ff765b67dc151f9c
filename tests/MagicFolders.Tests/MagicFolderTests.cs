/*
 * Tests of MagicFolder actions and QueueHandler ordering, using temporary input and output
 * folders. Most tests build a QueueItem by hand for a dropped file and call Execute directly on
 * the test thread, so the watcher and the queue's timing stay out of the way. The commands run
 * here are Unix tools such as tr, ls and false. The dialog tests reach the manual copy form
 * through reflection and answer it with simulated key presses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MagicFolders.Tests
{
	public class MagicFolderTests
	{
		private readonly string _input = TestFolders.New();

		private readonly string _output = TestFolders.New();

		private readonly QueueHandler _queue = new QueueHandler();

		/// <summary>
		/// A folder set up as SysTrayApp.ConfigureListeners sets it up, with its watcher off.
		/// </summary>
		private MagicFolder Folder(MagicFolder.Action action, string command = "", bool deleteSourceFile = false)
		{
			// RetryDelaySeconds is 5 so the locked-file test can check how far TimeDue moves
			// ahead.
			var folder = new MagicFolder(this._queue) { FolderAction = action, OutputPath = this._output, Command = command, DeleteSourceFile = deleteSourceFile, RetryDelaySeconds = 5 };
			folder.Watcher.Path = this._input;
			return folder;
		}

		private QueueItem Drop(MagicFolder folder, string name, string content = "hello\n")
		{
			File.WriteAllText(Path.Combine(this._input, name), content);
			// A hand-made Created event stands where the watcher's event would be, so Execute can
			// run without enabling the watcher.
			return new QueueItem(folder, new FileSystemEventArgs(WatcherChangeTypes.Created, this._input, name));
		}

		[Fact]
		public void CommandLine_runs_the_command_on_each_new_file_and_deletes_the_source()
		{
			MagicFolder folder = this.Folder(MagicFolder.Action.CommandLine, "tr a-z A-Z < \"{INPUT_FILE}\" > \"{INPUT_FILE_NOEXT_NOPATH}.up\"", true);
			folder.Watcher.EnableRaisingEvents = true;
			File.WriteAllText(Path.Combine(this._input, "a b&c.txt"), "hello\n");
			// Waits up to 20 seconds for the watcher to put the new file on the queue.
			QueueItem item = TestFolders.WaitFor(() => this._queue.GetNextPendingQueueItems().FirstOrDefault(), i => i != null);
			item.Execute();
			Assert.Equal(QueueItem.State.Done, item.Status);
			Assert.Equal("HELLO\n", File.ReadAllText(Path.Combine(this._output, "a b&c.up")));
			Assert.False(File.Exists(Path.Combine(this._input, "a b&c.txt")));
		}

		[Fact]
		public void CommandLine_counts_output_on_stderr_or_a_nonzero_exit_code_as_a_failure_and_keeps_the_source()
		{
			// ls writes its error to stderr, so the error message holds that text, and the source
			// stays even though DeleteSourceFile is set.
			QueueItem item = this.Drop(this.Folder(MagicFolder.Action.CommandLine, "ls /nonexistent", true), "a.txt");
			item.Execute();
			Assert.Equal(QueueItem.State.FailedPermanently, item.Status);
			Assert.Contains("/nonexistent", item.ErrorMessage);
			Assert.True(File.Exists(Path.Combine(this._input, "a.txt")));

			// false prints nothing and exits with 1, so the exit code alone makes it a failure.
			QueueItem silent = this.Drop(this.Folder(MagicFolder.Action.CommandLine, "false", true), "b.txt");
			silent.Execute();
			Assert.Equal(QueueItem.State.FailedPermanently, silent.Status);
			Assert.Equal("Command failed with exit code 1", silent.ErrorMessage);
			Assert.True(File.Exists(Path.Combine(this._input, "b.txt")));
		}

		[Fact]
		public void Placeholders_are_replaced_and_unquoted_values_escaped_for_cmd()
		{
			MagicFolder folder = this.Folder(MagicFolder.Action.CommandLine, "echo {INPUT_FILE_NOPATH} {COUNTER:3} {FILENAME_NICE} {INPUT_FILE_EXT} {DATE_NOW} > out.txt");
			// The first drop uses up counter value 1, so the second file gets {COUNTER:3} as
			// "002".
			this.Drop(folder, "x.txt").Execute();
			QueueItem item = this.Drop(folder, "a b&c(1).txt");
			item.Execute();
			Assert.Equal(QueueItem.State.Done, item.Status);
			// The expected line shows FILENAME_NICE turning "a b&c(1)" into "A b c 1", and
			// INPUT_FILE_EXT keeping the dot.
			Assert.Equal("a b&c(1).txt 002 A b c 1 .txt " + DateTime.Now.ToString("yyyy-MM-dd") + "\n", File.ReadAllText(Path.Combine(this._output, "out.txt")));

			// cmd /C drops the first and the last quote of a command line that starts with a quote.
			MethodInfo replace = typeof(MagicFolder).GetMethod("ReplacePlaceholder", BindingFlags.NonPublic | BindingFlags.Static);
			// Calls the private static ReplacePlaceholder with a command, a placeholder and a
			// value.
			Func<string, string> replaced = command => (string)replace.Invoke(null, new object[] { command, "{V}", "a&b" });
			// Inside quotes the value stays as it is; outside quotes the '&' gets a '^'.
			Assert.Equal("echo \"a&b\" a^&b", replaced("echo \"{V}\" {V}"));
			// The value is escaped in these two cases even though it sits inside quotes, because
			// cmd drops the leading and trailing quote of such a line.
			Assert.Equal("\"a^&b\"", replaced("\"{V}\""));
			Assert.Equal("\"tool\" \"a^&b\"", replaced("\"tool\" \"{V}\""));
		}

		private static ManualFileCopyForm DialogOf(MagicFolder folder)
		{
			// The dialog sits behind the private _manualFileCopyHandler field of the folder.
			var handler = (ManualFileCopyHandler)typeof(MagicFolder).GetField("_manualFileCopyHandler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(folder);
			return handler.Dialog;
		}

		private static void PressKey(Form form, char key)
		{
			typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyPressEventArgs(key) });
		}

		[Fact]
		public void CopyToManualTarget_suggests_folder_and_name_and_Enter_moves_the_file_there()
		{
			MagicFolder folder = this.Folder(MagicFolder.Action.CopyToManualTarget, deleteSourceFile: true);
			ManualFileCopyForm dialog = DialogOf(folder);
			string target = TestFolders.New();
			var shown = new List<string>();
			// This runs every time the dialog is shown. It records the path box, the file box and
			// the caption of the copy button, then confirms with Enter.
			dialog.VisibleChanged += (sender, e) =>
			{
				if (!dialog.Visible)
				{
					return;
				}
				shown.Add(dialog.textBoxPath.Text + "|" + dialog.textBoxFile.Text + "|" + dialog.Controls.Find("buttonCopy", true)[0].Text);
				if (shown.Count == 1)
				{
					// Only the first showing points the dialog at the target folder. The second
					// showing must suggest that folder by itself.
					dialog.textBoxPath.Text = target;
				}
				PressKey(dialog, '\r');
			};
			QueueItem item = this.Drop(folder, "a.txt");
			item.Execute();
			Assert.Equal(QueueItem.State.Done, item.Status);
			Assert.Equal("hello\n", File.ReadAllText(Path.Combine(target, "a.txt")));
			Assert.False(File.Exists(Path.Combine(this._input, "a.txt")));

			// The dialog shows again 2 seconds after it closed, for the next file.
			Thread.Sleep(2100);
			QueueItem second = this.Drop(folder, "b.txt", "second\n");
			second.Execute();
			// The first suggestion is OutputPath and the second is the last target used. The
			// button reads "Move" because DeleteSourceFile is set.
			Assert.Equal(new[] { this._output + "|a.txt|Move", target + "|b.txt|Move" }, shown);
			Assert.Equal(QueueItem.State.Done, second.Status);
			Assert.Equal("hello\n", File.ReadAllText(Path.Combine(target, "a.txt")));
			Assert.Equal("second\n", File.ReadAllText(Path.Combine(target, "b.txt")));
		}

		[Fact]
		public void CopyToManualTarget_Escape_cancels_and_counts_as_failed()
		{
			MagicFolder folder = this.Folder(MagicFolder.Action.CopyToManualTarget, deleteSourceFile: true);
			ManualFileCopyForm dialog = DialogOf(folder);
			// Escape is pressed as soon as the dialog is shown.
			dialog.Shown += (sender, e) => PressKey(dialog, '\u001b');
			QueueItem item = this.Drop(folder, "a.txt");
			item.Execute();
			Assert.Equal(QueueItem.State.FailedPermanently, item.Status);
			Assert.Equal("Copy/move canceled by user", item.ErrorMessage);
			Assert.True(File.Exists(Path.Combine(this._input, "a.txt")));
			Assert.False(File.Exists(Path.Combine(this._output, "a.txt")));
		}

		[Fact]
		public void CopyToManualTarget_confirmed_with_an_empty_File_box_keeps_the_source_and_counts_as_failed()
		{
			MagicFolder folder = this.Folder(MagicFolder.Action.CopyToManualTarget, deleteSourceFile: true);
			ManualFileCopyForm dialog = DialogOf(folder);
			dialog.Shown += (sender, e) =>
			{
				// With an empty file name, Enter gives up rather than copying.
				dialog.textBoxFile.Text = string.Empty;
				PressKey(dialog, '\r');
			};
			QueueItem item = this.Drop(folder, "a.txt");
			item.Execute();
			Assert.Equal(QueueItem.State.FailedPermanently, item.Status);
			Assert.Equal("No target path or file name given", item.ErrorMessage);
			Assert.True(File.Exists(Path.Combine(this._input, "a.txt")));
			Assert.Empty(Directory.GetFiles(this._output));
		}

		[Fact]
		public void None_only_monitors_and_clears_the_file_as_done()
		{
			// Action None with DeleteSourceFile off leaves the file; with it on, the file is
			// deleted. Both count as Done and nothing reaches the output folder.
			QueueItem kept = this.Drop(this.Folder(MagicFolder.Action.None), "kept.txt");
			kept.Execute();
			QueueItem deleted = this.Drop(this.Folder(MagicFolder.Action.None, deleteSourceFile: true), "deleted.txt");
			deleted.Execute();
			Assert.Equal(QueueItem.State.Done, kept.Status);
			Assert.True(File.Exists(Path.Combine(this._input, "kept.txt")));
			Assert.Equal(QueueItem.State.Done, deleted.Status);
			Assert.False(File.Exists(Path.Combine(this._input, "deleted.txt")));
			Assert.Empty(Directory.GetFiles(this._output));
		}

		[Fact]
		public void A_locked_file_is_postponed_by_the_retry_delay_and_tried_again()
		{
			MagicFolder folder = this.Folder(MagicFolder.Action.None);
			QueueItem item = this.Drop(folder, "a.txt");
			// FileShare.None blocks all other access while Execute runs, so the file looks locked.
			using (new FileStream(Path.Combine(this._input, "a.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
			{
				item.Execute();
			}
			Assert.Equal(QueueItem.State.Pending, item.Status);
			Assert.Equal("File is either locked or still being written to.", item.ErrorMessage);
			// TimeDue lies about RetryDelaySeconds ahead; the range from 4 to 5 seconds allows for
			// the time the call took.
			Assert.InRange((item.TimeDue - DateTime.Now).TotalSeconds, 4, 5);
			Assert.Equal(0, item.Retries);
			// Calling Execute directly skips the wait for TimeDue. The lock is released, so this
			// attempt succeeds and Retries becomes 1.
			item.Execute();
			Assert.Equal(QueueItem.State.Done, item.Status);
			Assert.Equal(1, item.Retries);
		}

		[Fact]
		public void An_item_of_another_folder_fails_permanently()
		{
			QueueItem item = this.Drop(this.Folder(MagicFolder.Action.None, deleteSourceFile: true), "a.txt");
			// A different MagicFolder is given the item, so the item is rejected and its file is
			// left alone.
			this.Folder(MagicFolder.Action.None, deleteSourceFile: true).Execute(item);
			Assert.Equal(QueueItem.State.FailedPermanently, item.Status);
			Assert.StartsWith("FATAL BUG", item.ErrorMessage);
			Assert.True(File.Exists(Path.Combine(this._input, "a.txt")));
		}

		[Fact]
		public void The_queue_hands_out_due_items_earliest_first_within_MaxThreads()
		{
			MagicFolder folder = this.Folder(MagicFolder.Action.None);
			QueueItem later = this.Drop(folder, "later.txt"), first = this.Drop(folder, "first.txt"), notDue = this.Drop(folder, "notdue.txt");
			// Moving first 10 seconds into the past puts it ahead of later, and notDue, 60 seconds
			// ahead, is not yet due.
			first.PostponeProcessing(string.Empty, -10);
			notDue.PostponeProcessing(string.Empty, 60);
			this._queue.AddOrReplace("later", later);
			this._queue.AddOrReplace("first", first);
			this._queue.AddOrReplace("notDue", notDue);
			Assert.Equal(new[] { first, later }, this._queue.GetNextPendingQueueItems());

			first.ProcessingBegins();
			// With one item processing, the default limit hands out nothing more until MaxThreads
			// is raised to 2.
			Assert.Empty(this._queue.GetNextPendingQueueItems());
			this._queue.MaxThreads = 2;
			Assert.Equal(new[] { later }, this._queue.GetNextPendingQueueItems());

			// A new item for the same key starts over as Pending.
			QueueItem again = this.Drop(folder, "first.txt");
			// The key is replaced, not added, so Count stays 3.
			this._queue.AddOrReplace("first", again);
			Assert.Equal(3, this._queue.Count);
			Assert.Equal(QueueItem.State.Pending, this._queue["first"].Status);
		}
	}
}
