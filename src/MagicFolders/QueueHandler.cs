/*
 * Holds the work queue, keyed by string, and picks out the items that are ready to run. Adding an
 * item under an existing key replaces the old item instead of throwing. The number of items
 * already Processing limits whether anything is handed out at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncludeDotNet;

namespace MagicFolders
{
	internal class QueueHandler : Dictionary<string, QueueItem>
	{
		public void AddOrReplace(string key, QueueItem value)
		{
			if (this.ContainsKey(key))
			{
				this[key] = value;
				return;
			}
			this.Add(key, value);
		}

		public QueueItem[] GetNextPendingQueueItems()
		{
			// With the default MaxThreads of 1, a single Processing item holds back all others;
			// below the limit, every due item is returned, however many there are.
			if (this.Count(i => i.Value.Status == QueueItem.State.Processing) >= this.MaxThreads)
			{
				return new QueueItem[0];
			}
			// Items whose TimeDue is still in the future are left out; the rest are ordered with
			// the earliest due first.
			var dueItems = from i in this
				where i.Value.Status == QueueItem.State.Pending && i.Value.TimeDue <= DateTime.Now
				orderby i.Value.TimeDue
				select i;
			if (dueItems != null && dueItems.Any())
			{
				return (from i in dueItems
					select i.Value).ToArray();
			}
			return new QueueItem[0];
		}

		public int MaxThreads { get; set; } = 1;
	}
}
