/*
 * Represents one file event waiting to be handled by its folder, and tracks its status, due time,
 * number of attempts and last error. An item starts Pending and due at once. ProcessingBegins
 * marks it Processing and counts an attempt. After that, PostponeProcessing sends it back to
 * Pending with a later due time, while ProcessingEnded or FailPermanently gives it a final state.
 * Execute passes the item to its folder handler.
 */
using System;
using System.IO;

namespace MagicFolders
{
	internal class QueueItem
	{
		public MagicFolder FolderHandler { get; }

		public DateTime TimeDue { get; private set; }

		public DateTime TimeProcessingStarted { get; private set; }

		public DateTime TimeProcessingEnded { get; private set; }

		public State Status { get; private set; }

		public int Retries { get; private set; }

		public FileSystemEventArgs FileInfo { get; }

		public string ErrorMessage { get; private set; }

		/// <summary>
		/// Status is not set, so it starts at its default value, Pending; with TimeDue set to now,
		/// the item is picked on the next check.
		/// </summary>
		public QueueItem(MagicFolder parentFolder, FileSystemEventArgs fileInfo)
		{
			this.FolderHandler = parentFolder;
			this.FileInfo = fileInfo;
			this.ErrorMessage = string.Empty;
			this.TimeDue = DateTime.Now;
			this.TimeProcessingStarted = DateTime.MinValue;
			this.TimeProcessingEnded = DateTime.MinValue;
		}

		public void Execute()
		{
			this.FolderHandler.Execute(this);
		}

		public void ProcessingBegins()
		{
			// Only the first attempt sets the start time, so retries keep the original start.
			if (this.TimeProcessingStarted == DateTime.MinValue)
			{
				this.TimeProcessingStarted = DateTime.Now;
			}
			this.Status = State.Processing;
			this.ErrorMessage = string.Empty;
			// Counts attempts including the first, so after the first call this is 1.
			this.Retries++;
		}

		public void PostponeProcessing(string errorMessage, int seconds)
		{
			this.Status = State.Pending;
			// For example, with seconds = 5 the item becomes due again 5 seconds from now and is
			// skipped until then.
			this.TimeDue = DateTime.Now.AddSeconds(seconds);
			this.ErrorMessage = errorMessage;
		}

		public void ProcessingEnded(string errorMessage)
		{
			this.TimeProcessingEnded = DateTime.Now;
			// A null or empty message means Done, and any text means FailedPermanently.
			this.Status = ((!string.IsNullOrEmpty(errorMessage)) ? State.FailedPermanently : State.Done);
			this.ErrorMessage = errorMessage;
		}

		public void FailPermanently(string errorMessage)
		{
			this.Status = State.FailedPermanently;
			this.ErrorMessage = errorMessage;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1} ({2})", this.Status, this.FileInfo.Name, this.ErrorMessage);
		}

		public enum State
		{
			Pending,
			Processing,
			FailedPermanently,
			Done
		}
	}
}
