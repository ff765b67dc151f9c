/*
 * Watches a folder and, for each file it reports, queues a QueueItem, then later runs the folder's
 * configured action on that file. The watcher's Created and Changed events go through
 * EnqueueNewFile, which adds items to the shared QueueHandler under a static lock, keyed by full
 * path. Execute is then called with an item: it postpones files it cannot open exclusively, fills
 * placeholders in Command, runs a cmd.exe command line or a manual copy, optionally deletes the
 * source, and reports the outcome through the QueueItem. Placeholder values are escaped for
 * cmd.exe unless they sit inside double quotes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MagicFolders
{
    class MagicFolder
    {
        /// <summary>
        /// QueueHandler given by the caller; EnqueueNewFile adds items to it.
        /// </summary>
        private readonly QueueHandler _queue;
        /// <summary>
        /// Counts files that reach processing in this instance. It is incremented before
        /// substitution, so the first file gets 1, and postponed attempts are not counted.
        /// </summary>
        private int fileCounter = 0;

        private ManualFileCopyHandler _manualFileCopyHandler;

        /// <summary>
        /// The constructor wires the events but sets no path; a FileSystemWatcher raises nothing
        /// until EnableRaisingEvents is set.
        /// </summary>
        public FileSystemWatcher Watcher { get; private set; }
        public string SectionName { get; set; }
        public string OutputPath { get; set; }
        public Action FolderAction { get; set; }
        public string Command { get; set; }
        public bool DeleteSourceFile { get; set; }
        /// <summary>
        /// Delay passed to PostponeProcessing while the file is still locked.
        /// </summary>
        public int RetryDelaySeconds { get; set; }

        public enum Action
        {
            None,               // just monitor the folder, perform no action (for debugging purposes)
            CommandLine,        // execute a command-line control with the filename and path
            CopyToManualTarget  // show a form asking for a folder, to copy files to
        }

        // One lock for every folder: all of them add to the same queue from their watchers' threads.
        private static object padlock = new object();

        public MagicFolder(QueueHandler queueHandler)
        {
            _queue = queueHandler;
            Watcher = new FileSystemWatcher();
            // Created and Changed share one handler, which filters by ChangeType.
            Watcher.Created += EnqueueNewFile;
            Watcher.Changed += EnqueueNewFile;
            _manualFileCopyHandler = new ManualFileCopyHandler();
        }


        /// <summary>
        /// A null item is ignored, an item owned by another folder fails permanently, and a locked
        /// file is postponed. Every other item ends with ProcessingEnded, given an empty string on
        /// success or the error text.
        /// </summary>
        public void Execute(QueueItem queueItem)
        {
            if (queueItem == null)
                return;

            if(queueItem.FolderHandler != this)
            {
                queueItem.FailPermanently("FATAL BUG: Queue item ended up being processed by the wrong folder handler.");
                return;
            }

            try
            {
                FileSystemEventArgs fileEv = queueItem.FileInfo;

                if (IsFileLocked(fileEv.FullPath))
                {
                    // This path skips ProcessingBegins and the counter increment, so a retry
                    // starts over cleanly.
                    queueItem.PostponeProcessing("File is either locked or still being written to.", RetryDelaySeconds);
                    return;
                }

                queueItem.ProcessingBegins();
                                
                // f.ex. {INPUT_FILE}  =>  FILE_123.JPG

                fileCounter++;

                string commandReplaced = Command;
                // Each pattern ends with its closing brace, so "{INPUT_FILE}" cannot match inside
                // "{INPUT_FILE_RELATIVE}" and the order of these passes does not matter.
                commandReplaced = ReplacePlaceholder(commandReplaced, "{INPUT_FILE}", fileEv.FullPath);
                commandReplaced = ReplacePlaceholder(commandReplaced, "{INPUT_FILE_RELATIVE}", fileEv.Name);

                // For C:\in\photo.jpg: INPUT_FILE_NOEXT gives C:\in\photo, INPUT_FILE_NOEXT_NOPATH
                // gives photo, INPUT_PATH gives C:\in and INPUT_FILE_EXT gives .jpg.
                commandReplaced = ReplacePlaceholder(commandReplaced, "{INPUT_FILE_NOEXT}", Path.Combine(Path.GetDirectoryName(fileEv.FullPath), Path.GetFileNameWithoutExtension(fileEv.Name)));
                commandReplaced = ReplacePlaceholder(commandReplaced, "{INPUT_FILE_NOPATH}", Path.GetFileName(fileEv.Name));
                commandReplaced = ReplacePlaceholder(commandReplaced, "{INPUT_FILE_NOEXT_NOPATH}", Path.GetFileNameWithoutExtension(fileEv.Name));
                commandReplaced = ReplacePlaceholder(commandReplaced, "{INPUT_FILE_NO_EXT_NOPATH}", Path.GetFileNameWithoutExtension(fileEv.Name));
                commandReplaced = ReplacePlaceholder(commandReplaced, "{INPUT_PATH}", Path.GetDirectoryName(fileEv.FullPath));

                commandReplaced = ReplacePlaceholder(commandReplaced, "{INPUT_FILE_EXT}", Path.GetExtension(fileEv.Name));
                // MakeNice output holds only letters, digits, dots, commas, hyphens and spaces,
                // and counters and dates hold only digits, hyphens and underscores. That is why
                // these use plain Replace without cmd escaping.
                commandReplaced = commandReplaced.Replace("{FILENAME_NICE}", MakeNice(Path.GetFileNameWithoutExtension(fileEv.Name)));
                commandReplaced = commandReplaced.Replace("{PATH_NICE}", MakeNice(Path.GetDirectoryName(fileEv.FullPath)));
                // With fileCounter at 7, {COUNTER} and {COUNTER:1} give 7 and {COUNTER:3} gives
                // 007; longer values are not cut, so 1234 stays 1234 under {COUNTER:2}.
                commandReplaced = commandReplaced.Replace("{COUNTER}", $"{fileCounter}");
                commandReplaced = commandReplaced.Replace("{COUNTER:1}", $"{fileCounter:0}");
                commandReplaced = commandReplaced.Replace("{COUNTER:2}", $"{fileCounter:00}");
                commandReplaced = commandReplaced.Replace("{COUNTER:3}", $"{fileCounter:000}");
                commandReplaced = commandReplaced.Replace("{COUNTER:4}", $"{fileCounter:0000}");
                commandReplaced = commandReplaced.Replace("{COUNTER:5}", $"{fileCounter:00000}");
                commandReplaced = commandReplaced.Replace("{YEAR_NOW}", DateTime.Now.ToString("yyyy"));
                commandReplaced = commandReplaced.Replace("{DATE_NOW}", DateTime.Now.ToString("yyyy-MM-dd"));
                commandReplaced = commandReplaced.Replace("{DATETIME_NOW}", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                // The FILE tokens use the file's creation time in local time, while the NOW tokens
                // above use the current local time.
                commandReplaced = commandReplaced.Replace("{YEAR_FILE}", File.GetCreationTime(fileEv.FullPath).ToString("yyyy"));
                commandReplaced = commandReplaced.Replace("{DATE_FILE}", File.GetCreationTime(fileEv.FullPath).ToString("yyyy-MM-dd"));
                commandReplaced = commandReplaced.Replace("{DATETIME_FILE}", File.GetCreationTime(fileEv.FullPath).ToString("yyyy-MM-dd_HH-mm-ss"));
                commandReplaced = commandReplaced.Replace("{DATE_FILE_SHORT}", File.GetCreationTime(fileEv.FullPath).ToString("yyyyMMdd"));


                string errorMessage = string.Empty;

                switch(FolderAction)
                {
                    case Action.CommandLine:
                        errorMessage = ExecuteCommand(commandReplaced, OutputPath);
                        break;

                    // The dialog receives the source path, the output path and the delete flag
                    // before CopyFile runs; CopyFile's return value is taken as the error text.
                    case Action.CopyToManualTarget:

                        _manualFileCopyHandler.Dialog.Configure(fileEv.FullPath, OutputPath, DeleteSourceFile);

                        errorMessage = _manualFileCopyHandler.CopyFile(fileEv.FullPath);

                        break;

                    case Action.None:
                        break;
                }

                // Deletion happens only when the action reported no error; for Action.None
                // errorMessage stays empty, so the file is deleted whenever DeleteSourceFile is
                // true.
                if (DeleteSourceFile && string.IsNullOrEmpty(errorMessage))
                {
                    File.Delete(fileEv.FullPath);
                }



                queueItem.ProcessingEnded(errorMessage);

                return;
            }
            catch (Exception ex)
            {
                // Any exception, including one from File.Delete or a path or date lookup, ends the
                // item with the exception message as its error.
                queueItem.ProcessingEnded(ex.Message);
            }
        }


        /// <summary>
        /// Runs the text through cmd.exe /C in the given working directory with no window. Stdout
        /// is read asynchronously while stderr is read to the end, so a full stdout pipe cannot
        /// stall the child. The result is the trimmed stderr, or an exit-code message when stderr
        /// is blank and the code is nonzero, so an empty result means success.
        /// </summary>
        public static string ExecuteCommand(string commandToRun, string workingDirectory)
        {

            using (var proc = new Process { StartInfo = { Arguments = "/C " + commandToRun, FileName = "cmd.exe", RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = workingDirectory } })
            {
                proc.Start();
                proc.BeginOutputReadLine();

                // Blocks until the child closes stderr, which normally happens when it exits.
                var error = proc.StandardError.ReadToEnd();

                proc.WaitForExit();

                // A nonzero exit code is a failure too, even when nothing was written to stderr.
                if (proc.ExitCode != 0 && string.IsNullOrWhiteSpace(error))
                    return "Command failed with exit code " + proc.ExitCode;

                return error.Trim();
            }
        }

        public static void EnqueueNewFileTS(object sender, FileSystemEventArgs e)
        {
        }

        /// <summary>
        /// Runs on the watcher's thread. A Created event always queues the file, while a Changed
        /// event queues it only for CopyToManualTarget folders; AddOrReplace is keyed by full path.
        /// Exceptions here are caught and dropped.
        /// </summary>
        private void EnqueueNewFile(object sender, FileSystemEventArgs e)
        {
            try
            {
                lock (padlock)
                {
                    // this event can be triggered with e.ChangeType = Changed several times. If a file is big it might be necessary to reprocess the file once more.
                    if (e.ChangeType == WatcherChangeTypes.Created ||
                        (e.ChangeType == WatcherChangeTypes.Changed && FolderAction == Action.CopyToManualTarget))
                    {
                        _queue.AddOrReplace(e.FullPath, new QueueItem(this, e));
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Reports a file as locked when it cannot be opened for reading with FileShare.None.
        /// FileNotFoundException is an IOException, so a file that has vanished also counts as
        /// locked, while other exception types reach Execute's catch.
        /// </summary>
        private bool IsFileLocked(string filename)
        {
            FileInfo fileInfo = new FileInfo(filename);
            FileStream stream = null;

            try
            {
                stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return false;
        }

        /// <summary>
        /// Builds the command from left to right, so a value that contains the placeholder text is
        /// never scanned again. Each occurrence is judged by its own position: inside quotes the
        /// value is inserted as is, and outside quotes it is escaped.
        /// </summary>
        private static string ReplacePlaceholder(string command, string placeholder, string value)
        {
            var result = new StringBuilder();
            int start = 0;
            int index;
            while ((index = command.IndexOf(placeholder, start, StringComparison.Ordinal)) >= 0)
            {
                result.Append(command, start, index - start);
                result.Append(IsQuotedForCmd(command, index) ? value : EscapeForCmd(value));
                start = index + placeholder.Length;
            }
            result.Append(command, start, command.Length - start);
            return result.ToString();
        }

        // cmd.exe /C drops the first and the last quote of a command line that starts with a quote
        private static bool IsQuotedForCmd(string command, int index)
        {
            // Counts the quotes before the placeholder; an odd count means it lies inside a quoted
            // span. Example: copy "{INPUT_FILE}" x has one quote before the placeholder, so the
            // value goes in raw.
            int quotes = 0;
            for (int i = 0; i < index; i++)
            {
                if (command[i] == '"')
                    quotes++;
            }

            int first = command.IndexOf('"');
            int last = command.LastIndexOf('"');
            // When the command starts with a quote, that quote, and the last quote if it lies
            // before index, are not counted. For "{INPUT_FILE}" alone, the one quote before index
            // 1 is discounted, the count becomes 0, and the value is escaped.
            if (first >= 0 && first < index && command.Substring(0, first).Trim().Length == 0)
            {
                quotes--;
                if (last > first && last < index)
                    quotes--;
            }

            return quotes % 2 == 1;
        }

        /// <summary>
        /// Puts ^ before each ^, &amp;, |, &lt;, &gt;, ( and ), so a&amp;b(1) becomes
        /// a^&amp;b^(1^).
        /// </summary>
        private static string EscapeForCmd(string value)
        {
            return System.Text.RegularExpressions.Regex.Replace(value, @"[\^&|<>()]", "^$0");
        }

        /// <summary>
        /// Example: my_file (2) becomes "my file  2 " after the first pass, then "my file 2" after
        /// collapsing spaces and trimming, then "My file 2". An empty or all-symbol input gives an
        /// empty string.
        /// </summary>
        private static string MakeNice(string input)
        {
            input = System.Text.RegularExpressions.Regex.Replace(input, @"[^a-zA-Z0-9\.\,\-]", " ");
            input = System.Text.RegularExpressions.Regex.Replace(input, @" {2,}", " ").Trim();
            if (input.Length > 0)
                input = input.Substring(0, 1).ToUpper() + input.Substring(1);

            return input.Trim();
        }
    }
}
