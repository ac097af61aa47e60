using System;
using System.Collections;
using System.Windows.Forms;

namespace System.Windows.Forms
{
	/// <summary>
	/// Runs queued idle tasks once, when the application next goes idle.
	/// </summary>
	internal class IdleQueue
	{
		private Queue entries = new Queue();

		public IdleQueue()
		{
			Application.Idle += new EventHandler(HandleIdle);
		}

		public void Add(IdleTask task)
		{
			QueueEntry entry = new QueueEntry();
			entry.Task = task;
			task.entry = entry;
			entries.Enqueue(entry);
		}

		/// <summary>
		/// A disposed task has left its entry without a Task and is skipped. Only the entries
		/// queued before this Idle event run; tasks they add wait for the next one.
		/// </summary>
		private void HandleIdle(object sender, EventArgs e)
		{
			for (int count = entries.Count; count > 0; count--)
			{
				QueueEntry entry = (QueueEntry)entries.Dequeue();
				if (entry.Task != null)
					entry.Task.Execute();
			}
		}
	}
}
