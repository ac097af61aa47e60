/*
 * Lets separate processes, or separate instances, that open the same id exchange text messages
 * through a shared folder under the common application data directory. Each message is a Unicode
 * file named after a handle from a PersistentList queue, and the queue stores the sender's
 * signature under that handle. A named mutex, taken through Lock and UnLock, guards the folder and
 * the queue. The first instance to create the mutex empties the folder before it connects. Send
 * appends a message, and Receive walks one enumerator kept across calls, skipping the instance's
 * own messages and those addressed to someone else.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace System.Threading
{
	public class MessageBoard : IDisposable
	{
		public const string ToEveryone = "*";

		/// <summary>
		/// One message: sender, recipient, subject, body and the handle that names its file. When
		/// Receive returns a message addressed directly to this instance, it sets Discard, so
		/// disposing that message removes it for every instance.
		/// </summary>
		public class Entry : IDisposable
		{
			private bool _disposed;
			private MessageBoard _owner;
			private string _from, _to, _subject, _body;
			internal UInt32 Handle;
			private TextReader _reader;
			internal bool Discard;

			~Entry()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// Only an explicit Dispose deletes a message marked Discard. The finalizer path only
			/// clears the fields, so an undisposed direct message stays in the folder and the
			/// queue.
			/// </summary>
			private void Dispose(bool commit)
			{
				if (!_disposed)
				{
					_disposed = true;
					if (commit && Discard)
						Delete();
					From = null;
					To = null;
					Subject = null;
					Body = null;
				}
			}

			internal Entry(MessageBoard owner)
			{
				_owner = owner;
			}

			internal Entry(MessageBoard owner, UInt32 handle)
			{
				_owner = owner;
				Handle = handle;
			}

			public string From
			{
				get { return _from; }
				internal set { _from = value; }
			}

			public string To
			{
				get { return _to; }
				internal set { _to = value; }
			}

			public string Subject
			{
				get { return _subject; }
				internal set { _subject = value; }
			}

			public string Body
			{
				get { return _body; }
				internal set { _body = value; }
			}

			internal string FileName
			{
				get { return _owner.GetFullPath(Handle.ToString()); }
			}

			/// <summary>
			/// To and Subject each take one line and the body fills the rest of the file, which is
			/// the layout ReadHeader and ReadBody expect. A line break inside To or Subject would
			/// therefore move text into the next field.
			/// </summary>
			internal void Save()
			{
				TextWriter writer = new StreamWriter(
					FileName,
					false,
					Encoding.Unicode
				);
				try
				{
					writer.WriteLine(To);
					writer.WriteLine(Subject);
					writer.Write(Body);
				}
				finally
				{
					writer.Dispose();
				}
			}

			public void Delete()
			{
				Discard = false;
				_owner.InternalDelete(this);
			}

			internal void OpenReader()
			{
				_reader = new StreamReader(
					FileName,
					Encoding.Unicode,
					true
				);
			}

			internal void CloseReader()
			{
				_reader.Dispose();
				_reader = null;
			}

			internal void ReadHeader()
			{
				To = _reader.ReadLine();
				Subject = _reader.ReadLine();
			}

			internal void ReadBody()
			{
				Body = _reader.ReadToEnd();
			}
		}

		private Mutex _lock;
		private string _sharedFolder;
		private string _signature;
        private PersistentList _queue;
        /// <summary>
        /// Receive only moves this enumerator forward, so a message it has passed over is not
        /// offered again by this instance.
        /// </summary>
        private IEnumerator<UInt32> _queueReader;
        private int _lockCount;
		private bool _disposed;

		private MessageBoard()
		{
		}

		public MessageBoard(string id)
		{
			Initialize(id);
		}

		public MessageBoard(Guid id)
		{
			Initialize(id.ToString("N").ToLower());
		}

		private void Initialize(string id)
		{
			InitializeSharedFolder(id);
			bool initialized;
			// The creator of the mutex owns it at once, so it can clear the folder before any
			// other process connects. The mutex is named after the folder, so every form of one id
			// shares it.
			_lock = new Mutex(true, "MessageBoard" + Path.GetFileName(_sharedFolder), out initialized);
			// A new value is made for each instance, so two boards on one id in the same process
			// still tell their own messages apart.
			_signature = Guid.NewGuid().ToString("N").ToLower();
			if (initialized)
			{
				// The constructor already owns the mutex once, so the count starts at one, and the
				// UnLock in the finally releases that ownership.
				_lockCount = 1;
				try
				{
					string[] files = Directory.GetFiles(_sharedFolder, "*.*");
					foreach (string file in files)
						File.Delete(file);
					Initialize();
					Connect();
				}
				finally
				{
					UnLock();
				}
			}
			else
			{
				Lock();
				try
				{
					Connect();
				}
				finally
				{
					UnLock();
				}
			}
		}

		public string Signature
		{
			get { return _signature; }
		}

		/// <summary>
		/// A null or empty recipient becomes ToEveryone. The handle is taken and the file is
		/// written under one lock, so Receive, which also locks, never finds a queued handle
		/// without its file.
		/// </summary>
		public void Send(string to, string subject, string body)
		{
			Entry message = new Entry(this);
			try
			{
				message.From = _signature;
				if (string.IsNullOrEmpty(to))
					message.To = MessageBoard.ToEveryone;
				else
					message.To = to;
				message.Subject = subject;
				message.Body = body;
				Lock();
				try
				{
					message.Handle = _queue.Add(message.From);
					message.Save();
				}
				finally
				{
					UnLock();
				}
			}
			finally
			{
				message.Dispose();
			}
		}

		/// <summary>
		/// Deletes the file and the queue entry under the lock, then sets the handle to zero so
		/// that a second call does nothing.
		/// </summary>
		private void InternalDelete(Entry message)
		{
			if (message.Handle != 0)
			{
				Lock();
				try
				{
					File.Delete(message.FileName);
					_queue.Remove(message.Handle);
					message.Handle = 0;
				}
				finally
				{
					UnLock();
				}
			}
		}
		
		/// <summary>
		/// Returns null once the enumerator runs out. Example: with queued entries from this board,
		/// then from B to another signature, then from B to ToEveryone, one call skips the first by
		/// its sender. It reads only the header of the second, and returns the third.
		/// </summary>
		public Entry Receive()
		{
			Lock();
			try
			{
				while (_queueReader.MoveNext())
				{
					string from = _queue.GetDataAsString(_queueReader.Current);
					if (from != this.Signature)
					{
						Entry message = new Entry(this, _queueReader.Current);
						message.From = from;
						bool read = false;
						bool confirm = false;
						message.OpenReader();
						try
						{
							message.ReadHeader();
							// A broadcast is read but not marked, so it stays for other instances.
							// A direct message is deleted when the caller disposes it.
							if (message.To == MessageBoard.ToEveryone)
								read = true;
							else if (message.To == this.Signature)
							{
								read = true;
								confirm = true;
							}
							if (read)
								message.ReadBody();
						}
						finally
						{
							message.CloseReader();
						}
						if (read)
						{
							message.Discard = confirm;
							return message;
						}
					}
				}
				return null;
			}
			finally
			{
				UnLock();
			}
		}

		/// <summary>
		/// Braces and dashes are stripped, so a Guid string written with or without them maps to
		/// one folder. An empty common data path raises AccessViolationException.
		/// </summary>
		private void InitializeSharedFolder(string id)
		{
			id = id.Replace("{", "").Replace("}", "").Replace("-", "");
			
			string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			if (string.IsNullOrEmpty(folder))
				throw new AccessViolationException("Can not create shared folder");
			folder = Path.Combine(folder, "System.Threading.MessageBoard");
			Directory.CreateDirectory(folder);
			folder = Path.Combine(folder, id);
			Directory.CreateDirectory(folder);
			// The trailing separator is trimmed so that Path.GetFileName in Initialize yields the
			// id for the mutex name, not an empty string.
			if (folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
				folder = folder.Substring(0, folder.Length - 1);
			_sharedFolder = folder;
		}

		protected string GetFullPath(string fileName)
		{
			return Path.Combine(_sharedFolder, fileName);
		}

		/// <summary>
		/// Reentrant: the mutex counts the nested waits of the thread that owns it, so every level
		/// waits and releases, and another thread waits until the owner has released it. The
		/// count tracks nesting; the lock(this) keeps it consistent across threads.
		/// </summary>
		protected void Lock()
		{
			if (!_lock.WaitOne())
				throw new ApplicationException("Lock failed");
			lock (this)
			{
				_lockCount++;
			}
		}

		protected void UnLock()
		{
			lock (this)
			{
				_lockCount--;
			}
			_lock.ReleaseMutex();
		}

		protected virtual void Initialize()
		{
		}

		protected virtual void Connect()
		{
			_queue = new PersistentList(GetFullPath("messages.queue"), 64);
			_queueReader = _queue.GetEnumerator();
		}

		protected virtual void Disconnect()
		{
			if (_queueReader != null)
			{
				_queueReader.Dispose();
				_queueReader = null;
			}
			if (_queue != null)
			{
				_queue = null;
			}
		}

		~MessageBoard()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only explicit disposal takes the lock to disconnect, and any failure there is swallowed
		/// so the mutex is still closed.
		/// </summary>
		private void Dispose(bool commit)
		{
			if (!_disposed)
			{
				_disposed = true;
				if (commit)
				{
					try
					{
						Lock();
						try
						{
							Disconnect();
						}
						finally
						{
							UnLock();
						}
					}
					catch (Exception)
					{
					}
				}
				if (_lock != null)
				{
					_lock.Close();
					_lock = null;
				}
			}
		}
	}
}
