using System;
using System.Collections;
using System.Windows.Forms;

namespace System.Windows.Forms
{
	internal class QueueEntry
	{
		public IdleTask Task;
	}

	public class IdleTask : IDisposable
	{
		static IdleTask()
		{
			idleQueue = new IdleQueue();
		}

		// Idle queue, only one instance is necessary
		private static IdleQueue idleQueue;

		// Wrap-up shared queue entry of a queue item
		internal QueueEntry entry;

		protected Delegate handler;

		protected object[] args;

		// Bank to queue a task into idle queue
		public IdleTask()
		{
			// Every instance enters the shared queue as soon as it is constructed.
			idleQueue.Add(this);
		}

		~IdleTask()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposing clears the queue entry's task, so the queue holds no reference to this task
		/// afterwards.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing && entry != null)
			{
				entry.Task = null;
				entry = null;
			}
		}

		/// <summary>
		/// The returned IDisposable can be disposed to drop the task from the queue.
		/// </summary>
		public static IDisposable New(MethodInvoker handler)
		{
			return new IdleTask() { handler = handler };
		}

		/// <summary>
		/// Milord, please execute assigned method delegate!
		/// </summary>
		public virtual void Execute()
		{
			// Messaging overhead, but fine by FDD
			handler.DynamicInvoke(args);
		}
	}
}
