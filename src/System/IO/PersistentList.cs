/*
 * Stores byte or string values in a file of fixed-size records kept in two doubly linked chains,
 * one of live data records and one of free records left by removals. A six-field header holds the
 * record count and each chain's head and tail. Public operations bracket their work in Connect and
 * Disconnect, and only the outermost pair opens and closes the file. The enumerator locks the
 * record it stands on, and removing a locked record only marks it until its last lock is released.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

#endregion

namespace System.IO
{
	public class PersistentList : IEnumerable<uint>
	{
		public IEnumerator<uint> GetEnumerator()
		{
			return new Enumerator(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new Enumerator(this);
		}

		#region Private classes

		/// <summary>
		/// Walks the data chain in link order and keeps the record it stands on locked. A Remove of
		/// that record is then deferred, so its next link stays valid. Dispose or Reset releases
		/// the lock.
		/// </summary>
		private class Enumerator : IEnumerator<uint>
		{
			private uint _current;
			private PersistentList _container;

			internal Enumerator(PersistentList container)
			{
				_container = container;
				Reset();
			}

			public uint Current
			{
				get { return _current; }
			}

			object System.Collections.IEnumerator.Current
			{
				get { return _current; }
			}

			public void Dispose()
			{
				_container.UnLockRecord(_current);
				_current = NoRecord;
			}

			/// <summary>
			/// From NoRecord it starts at the chain head, otherwise it follows the current record's
			/// next link, moving the lock to each record reached and stepping over records deleted
			/// while locked. At the tail it returns false and leaves the last record current and
			/// locked.
			/// </summary>
			public bool MoveNext()
			{
				_container.Connect();
				try
				{

					do
					{
						uint next;

						if (_current == NoRecord)
						{
							next = _container._header.FirstDataRecord;
							if (next == NoRecord)
								return false;
							_container.UnLockRecord(_current);
							_current = next;
							_container.LockRecord(_current);
						}
						else
						{
							Record buffer = _container.ReadRecord(_current, false);
							next = buffer.NextRecordNumber;
							if (next == NoRecord)
								return false;
							_container.UnLockRecord(_current);
							_current = next;
							_container.LockRecord(_current);
						}

					} while (_container.IsDeleted(_current));

					return true;

				}
				finally
				{
					_container.Disconnect();
				}
			}

			public void Reset()
			{
				_container.UnLockRecord(_current);
				_current = NoRecord;
			}
		}

		/// <summary>
		/// Written field by field in this order by WriteHeader and read back in the same order by
		/// Connect, 24 bytes in all.
		/// </summary>
		private struct Header
		{
			public uint Signature;
			public uint RecordCount;
			public uint FirstDataRecord;
			public uint LastDataRecord;
			public uint FirstFreeRecord;
			public uint LastFreeRecord;
		}

		/// <summary>
		/// On disk a record is PreviousRecordNumber, NextRecordNumber, Flags and DataSize as
		/// four-byte values, then a data area of the maximum data size; RecordNumber is only the
		/// slot index and is not stored.
		/// </summary>
		private struct Record
		{
			public uint RecordNumber;
			public uint PreviousRecordNumber;
			public uint NextRecordNumber;
			public uint Flags;
			public uint DataSize;
			public byte[] Data;
		}

		private class RecordFlags
		{
			public static uint GetLockCount(uint flags)
			{
				return (flags >> 8) & 0xffff;
			}

			public static void SetLockCount(ref uint flags, uint value)
			{
				// The mask keeps the low byte and the top byte and clears the count field before
				// the new count is shifted in; a count of 3 on flags 0x05 gives 0x305.
				flags = (flags & 0xff0000ff) | (value << 8);
			}

			public static void SetBit(ref uint flags, uint bitMask, bool value)
			{
				if (value)
					flags |= bitMask;
				else
					flags &= ~bitMask;
			}

			public static bool GetBit(uint flags, uint bitMask)
			{
				return (flags & bitMask) != 0;
			}

			public RecordFlags()
			{
			}

			public const uint Deleted = 0x00000001;
			public const uint ContainsStringData = 0x00000002;
			public const uint Locked = 0x00000004;
		}

		#endregion

		#region State info

		private const uint NoRecord = 0u;
		private const uint SizeOfHeader = 4 * 6;

		private Header _header = new Header();

		private Stream _stream = null;
		private string _fileName = null;

		private uint _maxDataSize;

		private int _connectCount = 0;

		private uint HeaderSignature
		{
			// The maximum data size is XORed into the signature, so each size gives its own
			// signature, and a file opened with a different maxDataSize is rejected in Connect.
			get { return 0xa3b51c00u ^ _maxDataSize; }
		}

		private uint SizeOfRecord
		{
			get
			{
				// Four four-byte link, flag and size fields plus the data area; a maximum data
				// size of 100 gives 116 bytes.
				return 4 * 4 + _maxDataSize;
			}
		}

		#endregion

		#region ctor

		public PersistentList(string fileName, uint maxDataSize)
		{
			_fileName = Path.GetFullPath(fileName);
			_maxDataSize = maxDataSize;
		}

		#endregion

		#region I/O

		private void SeekToHeader()
		{
			_stream.Position = 0L;
		}

		private void SeekToRecord(uint recordNumber)
		{
			// Record 1 starts right after the 24-byte header; with 116-byte records, record 3
			// starts at 24 + 2 * 116 = 256. A position past the end first extends the file to it.
			long pos = SizeOfHeader + (long)(recordNumber - 1) * SizeOfRecord;
			if (pos > _stream.Length)
				_stream.SetLength(pos);
			_stream.Position = pos;
		}

		private Record ReadRecord(uint recordNumber, bool readData)
		{
			Record buffer = new Record();

			// For NoRecord a default record numbered 0 is returned without touching the file, so
			// chain code can treat a missing neighbour like any other record.
			if (recordNumber != NoRecord)
			{
				SeekToRecord(recordNumber);
				buffer.RecordNumber = recordNumber;
				Read(out buffer.PreviousRecordNumber);
				Read(out buffer.NextRecordNumber);
				Read(out buffer.Flags);
				Read(out buffer.DataSize);
				if (readData && buffer.DataSize > 0)
				{
					buffer.Data = new byte[buffer.DataSize];
					Read(buffer.Data, buffer.DataSize);
				}
			}

			return buffer;
		}

		private bool IsDeleted(uint recordNumber)
		{
			if (recordNumber == NoRecord)
				return true;
			// Check the flags
			return RecordFlags.GetBit(ReadRecord(recordNumber, false).Flags, RecordFlags.Deleted);
		}

		/// <summary>
		/// The lock count lives in the record's own flags in the file, not in this object.
		/// </summary>
		private void LockRecord(uint recordNumber)
		{
			if (recordNumber == NoRecord)
				return;
			Connect();
			try
			{
				Record buffer = ReadRecord(recordNumber, false);
				RecordFlags.SetLockCount(ref buffer.Flags, RecordFlags.GetLockCount(buffer.Flags) + 1);
				RecordFlags.SetBit(ref buffer.Flags, RecordFlags.Locked, true);
				WriteRecord(ref buffer, false);
			}
			finally
			{
				Disconnect();
			}
		}

		/// <summary>
		/// When the count reaches zero the Locked bit clears, and a record marked deleted while
		/// locked is finally moved from the data chain to the free chain. Unlocking an unlocked
		/// record changes nothing.
		/// </summary>
		private void UnLockRecord(uint recordNumber)
		{
			if (recordNumber == NoRecord)
				return;

			Connect();
			try
			{

				Record buffer = ReadRecord(recordNumber, false);
				if (RecordFlags.GetBit(buffer.Flags, RecordFlags.Locked))
				{
					uint lockCount = RecordFlags.GetLockCount(buffer.Flags) - 1;
					RecordFlags.SetLockCount(ref buffer.Flags, lockCount);
					if (lockCount == 0)
					{
						RecordFlags.SetBit(ref buffer.Flags, RecordFlags.Locked, false);
						if (RecordFlags.GetBit(buffer.Flags, RecordFlags.Deleted))
						{
							// Perform the removal that was attempted and postponed when the record was locked
							InternalRemoveFromChain(ref buffer, ref _header.FirstDataRecord, ref _header.LastDataRecord);
							InternalAddToChain(ref buffer, ref _header.FirstFreeRecord, ref _header.LastFreeRecord);
						}
					}
					WriteRecord(ref buffer, false);
				}
			}
			finally
			{
				Disconnect();
			}
		}

		/// <summary>
		/// Without writeData only the two links and the flags are rewritten, leaving the stored
		/// size and data of the slot as they are.
		/// </summary>
		private void WriteRecord(ref Record buffer, bool writeData)
		{
			if (buffer.RecordNumber != NoRecord)
			{
				SeekToRecord(buffer.RecordNumber);
				Write(buffer.PreviousRecordNumber);
				Write(buffer.NextRecordNumber);
				Write(buffer.Flags);
				if (writeData)
				{
					Write(buffer.DataSize);
					if (buffer.DataSize > 0)
						Write(buffer.Data, buffer.DataSize);
				}
			}
		}

		#endregion

		#region Public interface

		public uint Add(byte[] data)
		{
			return InternalAdd(data, 0);
		}

		/// <summary>
		/// A null string stores an empty record flagged as string data. An empty string also stores
		/// no data bytes, so both read back from GetDataAsString as null.
		/// </summary>
		public uint Add(string data)
		{
			if (data == null)
				return InternalAdd(null, RecordFlags.ContainsStringData);
			else
				return InternalAdd(data != null ? Encoding.Unicode.GetBytes(data) : null, RecordFlags.ContainsStringData);
		}

		public byte[] GetData(uint recordNumber)
		{
			uint flags;
			return InternalGetData(recordNumber, out flags);
		}

		public string GetDataAsString(uint recordNumber)
		{
			uint flags;
			byte[] buffer = InternalGetData(recordNumber, out flags);
			if (buffer != null && RecordFlags.GetBit(flags, RecordFlags.ContainsStringData))
				return Encoding.Unicode.GetString(buffer);
			return null;
		}

		/// <summary>
		/// Yields null for NoRecord, for numbers past the record count, for deleted records and for
		/// records with no data bytes; flags are set only for a live record.
		/// </summary>
		private byte[] InternalGetData(uint recordNumber, out uint flags)
		{
			flags = 0;

			if (recordNumber == NoRecord)
				return null;

			Connect();
			try
			{

				if (recordNumber > _header.RecordCount)
					return null;
				Record buffer = ReadRecord(recordNumber, true);
				if (RecordFlags.GetBit(buffer.Flags, RecordFlags.Deleted))
					return null;
				flags = buffer.Flags;
				return buffer.Data;
			}
			finally
			{
				Disconnect();
			}
		}

		/// <summary>
		/// Returns false for NoRecord, for numbers past the record count and for records already
		/// deleted. The Deleted bit is set even on a locked record, so GetData and enumeration skip
		/// it at once.
		/// </summary>
		public bool Remove(uint recordNumber)
		{
			if (recordNumber == NoRecord)
				return false;

			Connect();
			try
			{

				if (recordNumber > _header.RecordCount)
					return false;
				Record buffer = ReadRecord(recordNumber, false);
				if (!RecordFlags.GetBit(buffer.Flags, RecordFlags.Deleted))
				{
					// Set deleted flag
					RecordFlags.SetBit(ref buffer.Flags, RecordFlags.Deleted, true);
					if (!RecordFlags.GetBit(buffer.Flags, RecordFlags.Locked))
					{
						// This is not a locked record: Remove it from the data chain en put it
						// in the 'free' chain.
						// For records that are locked now, this procedure will take palce when
						// the record is unlocked (as a result of a call to UnLockRecord).
						InternalRemoveFromChain(ref buffer, ref _header.FirstDataRecord, ref _header.LastDataRecord);
						InternalAddToChain(ref buffer, ref _header.FirstFreeRecord, ref _header.LastFreeRecord);
					}
					WriteRecord(ref buffer, false);
					// Succeeded
					return true;
				}
				return false;
			}
			finally
			{
				Disconnect();
			}
		}

		/// <summary>
		/// The neighbours are relinked around the item, and the head or tail moves past it when it
		/// sits at an end. The item's own links are left for InternalAddToChain to overwrite.
		/// </summary>
		private void InternalRemoveFromChain(ref Record item, ref uint head, ref uint tail)
		{
			Record p = ReadRecord(item.PreviousRecordNumber, false);
			Record n = ReadRecord(item.NextRecordNumber, false);

			p.NextRecordNumber = item.NextRecordNumber;
			n.PreviousRecordNumber = item.PreviousRecordNumber;
			WriteRecord(ref p, false);
			WriteRecord(ref n, false);

			// New head/tail?
			if (head == item.RecordNumber)
				head = item.NextRecordNumber;
			if (tail == item.RecordNumber)
				tail = item.PreviousRecordNumber;
		}

		/// <summary>
		/// Only the passed item gets its new links; the caller must write it afterwards.
		/// </summary>
		private void InternalAddToChain(ref Record item, ref uint head, ref uint tail)
		{
			if (tail == NoRecord)
			{
				item.PreviousRecordNumber = NoRecord;
				item.NextRecordNumber = NoRecord;
				head = item.RecordNumber;
				tail = item.RecordNumber;
			}
			else
			{
				Record tailRec = ReadRecord(tail, false);
				tailRec.NextRecordNumber = item.RecordNumber;
				item.PreviousRecordNumber = tailRec.RecordNumber;
				WriteRecord(ref tailRec, false);
				item.NextRecordNumber = NoRecord;
				tail = item.RecordNumber;
			}
		}

		private uint InternalAdd(byte[] data, uint flags)
		{

			if (data != null && data.LongLength > _maxDataSize)
				throw new ArgumentOutOfRangeException();

			Connect();
			try
			{
				Record buffer = new Record();

				if (data == null)
					buffer.DataSize = 0;
				else
				{
					buffer.DataSize = (uint)data.Length;
					buffer.Data = data;
				}
				buffer.Flags = flags;

				// Free slots are reused before the file grows. The record count counts slots, free
				// ones included, so it only rises.
				if (_header.LastFreeRecord == NoRecord)
				{
					// Add at the end
					buffer.RecordNumber = 1 + _header.RecordCount;
					_header.RecordCount++;
				}
				else
				{
					// Use a deleted record from the free chain
					Record freeRecord = ReadRecord(_header.FirstFreeRecord, false);
					// The free head is taken first. Only the links of freeRecord are read, so the old data
					// of that slot is overwritten later by WriteRecord with writeData true.
					InternalRemoveFromChain(ref freeRecord, ref _header.FirstFreeRecord, ref _header.LastFreeRecord);
					buffer.RecordNumber = freeRecord.RecordNumber;
				}

				// Add the new record to the end of the 'data' chain
				InternalAddToChain(ref buffer, ref _header.FirstDataRecord, ref _header.LastDataRecord);
				WriteRecord(ref buffer, true);

				buffer.Data = null;
				return buffer.RecordNumber;
			}
			finally
			{
				Disconnect();
			}
		}

		#endregion

		#region Load/Save values (for streams)

		private void Read(byte[] buffer, uint count)
		{

			int delta = (int)count;
			int n = 0;
			do
			{
				int nRead = _stream.Read(buffer, n, delta);
				delta -= nRead;
				n += nRead;
			} while (delta > 0);
		}

		private byte ReadByte()
		{
			return (byte)_stream.ReadByte();
		}

		private void Read(out byte buffer)
		{
			buffer = ReadByte();
		}

		private void Read(out uint buffer)
		{
			buffer = 0;

			int shift = 0;
			int n = 0;
			do
			{
				buffer |= ((uint)ReadByte() << shift);
				n++;
				shift += 8;
			} while (n < 4);
		}

		private void Read(out ulong buffer)
		{
			uint lo;
			Read(out lo);
			uint hi;
			Read(out hi);
			buffer = ((ulong)hi << 32) | lo;
		}

		private void Write(byte[] buffer, uint count)
		{
			_stream.Write(buffer, 0, (int)count);
		}

		private void Write(byte value)
		{
			_stream.WriteByte(value);
		}

		private void Write(uint value)
		{
			for (int i = 0; i < 4; i++)
			{
				_stream.WriteByte((byte)value);
				value = value >> 8;
			}
		}

		private void Write(ulong value)
		{
			Write((uint)value);
			Write((uint)(value >> 32));
		}

		#endregion

		#region Load/Save (file/blob)

		private void WriteHeader()
		{
			SeekToHeader();
			Write(_header.Signature);
			Write(_header.RecordCount);
			Write(_header.FirstDataRecord);
			Write(_header.LastDataRecord);
			Write(_header.FirstFreeRecord);
			Write(_header.LastFreeRecord);
		}

		#endregion

		#region Multi-Usage Control

		/// <summary>
		/// An empty file starts a new header with the signature. Otherwise the stored header is
		/// read, and a signature that does not match the maximum data size throws. On failure the
		/// stream closes and the count is unchanged, so no Disconnect is owed.
		/// </summary>
		private void Connect()
		{
			if (_connectCount > 0)
			{
				_connectCount++;
				return;
			}

			_stream = new FileStream(_fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			try
			{
				if (_stream.Length == 0L)
				{
					// New
					_header = new Header();
					_header.Signature = HeaderSignature;
				}
				else
				{
					// Existing
					Read(out _header.Signature);
					if (_header.Signature != HeaderSignature)
						throw new NotSupportedException();
					Read(out _header.RecordCount);
					Read(out _header.FirstDataRecord);
					Read(out _header.LastDataRecord);
					Read(out _header.FirstFreeRecord);
					Read(out _header.LastFreeRecord);
				}
			}
			catch (Exception)
			{
				_stream.Close();
				_stream = null;
				throw;
			}
			_connectCount++;
		}

		/// <summary>
		/// The outermost Disconnect writes the in-memory header back before closing; only there do
		/// header changes such as a new record count reach the file.
		/// </summary>
		private void Disconnect()
		{
			_connectCount--;
			if (_connectCount <= 0 && _stream != null)
			{
				WriteHeader();
				_stream.Close();
				_stream = null;
			}
		}

		#endregion

	}
}
