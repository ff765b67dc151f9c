using System;
using System.Collections.Generic;
using System.Linq;
using IncludeDotNet;

namespace MagicFolders
{
	internal class QueueHandler : Dictionary<string, QueueItem>
	{
		/// <summary>
		/// A new item for an existing key replaces the old one, so its status and retry count start
		/// over.
		/// </summary>
		public void AddOrReplace(string key, QueueItem value)
		{
			if (base.ContainsKey(key))
			{
				this[key] = value;
				return;
			}
			this.Add(key, value);
		}

		/// <summary>
		/// Returns nothing while MaxThreads items are Processing. Otherwise it returns every due
		/// Pending item, earliest due first, as a non-null array.
		/// </summary>
		public QueueItem[] GetNextPendingQueueItems()
		{
			if (this.Count((KeyValuePair<string, QueueItem> i) => i.Value.Status == QueueItem.State.Processing) >= this.MaxThreads)
			{
				return new QueueItem[0];
			}
			IOrderedEnumerable<KeyValuePair<string, QueueItem>> orderedEnumerable = from i in this
				where i.Value.Status == QueueItem.State.Pending && i.Value.TimeDue <= DateTime.Now
				orderby i.Value.TimeDue
				select i;
			if (orderedEnumerable != null && orderedEnumerable.Any<KeyValuePair<string, QueueItem>>())
			{
				return (from i in orderedEnumerable
					select i.Value).ToArray<QueueItem>();
			}
			return new QueueItem[0];
		}

		public int MaxThreads { get; set; } = 1;
	}
}
