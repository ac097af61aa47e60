#region Using directives

using System;
using System.IO;

#endregion

namespace System.IO
{
	/// <summary>
	/// Represents a read-only input stream for which random read access is provided.
	/// </summary>
	/// <remarks>
	/// Any underlying input stream that supports sequential read access can be wrapped as
	/// a random access stream (for reading) by use of the SeekableInputStream class.
	/// 
	/// When random access is requested the internal state of the underlying stream is first
	/// reset to its initial state. If this initial reset is impossible (because the stream cannot
	/// be re-opened) then the random seek, of course, is not possible either and will
	/// throw a NotSupportedException.
	/// 
	/// Note that forward seeking is implemented by reading from the underlying stream.
	/// </remarks>
	public class SeekableInputStream : Stream
	{
		private Stream _base;
		private long _position;
		private long _baseLength;
		private StreamCreator _rewinder;

		/// <summary>
		/// Create a read-only input stream with full random read access.
		/// </summary>
		/// <param name="baseStream">
		/// The underlying sequential stream. If no rewinder is supplied, this stream
		/// can only seek forward.
		/// When a rewinder is supplied this stream instance will be closed at first call to Seek with 
		/// position set before the current position. In this case it is (re)created via the rewinder 
		/// before random access operation is done.
		/// </param>
		/// <param name="rewinder">
		/// An optional method that will be called in case random access is requested (seeking 
		/// before the current position). The method must rewind the stream to its initial state 
		/// such that the random seek can be done on the new stream.
		/// Must supply null if stream does not support random access.
		/// </param>
		/// <param name="baseLength">
		/// The length that will be reported on this stream. Supply -1 to report
		/// the base stream length.
		/// </param>
		public SeekableInputStream(Stream baseStream, StreamCreator rewinder, long baseLength)
		{
			_base = baseStream;
			_position = 0;
			_rewinder = rewinder;
			_baseLength = baseLength;
		}

		/// <summary>
		/// Create a read-only input stream with full random read access.
		/// </summary>
		/// <param name="baseStream">
		/// The underlying sequential stream. If no rewinder is supplied, this stream
		/// can only seek forward.
		/// When a rewinder is supplied this stream instance will be closed at first call to Seek with 
		/// position set before the current position. In this case it is (re)created via the rewinder 
		/// before random access operation is done.
		/// </param>
		/// <param name="rewinder">
		/// An optional method that will be called in case random access is requested (seeking 
		/// before the current position). The method must rewind the stream to its initial state 
		/// such that the random seek can be done on the new stream.
		/// Must supply null if stream does not support random access.
		/// </param>
		public SeekableInputStream(Stream baseStream, StreamCreator rewinder)
		{
			_base = baseStream;
			_position = 0;
			_rewinder = rewinder;
			_baseLength = -1L;
		}

		protected override void Dispose(bool disposing)
		{
			if (_base != null)
			{
				_base.Dispose();
				_base = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Gets a value indicating whether current stream supports reading.
		/// </summary>
		/// <value>
		/// Whether the base stream supports reading.
		/// </value>
		public override bool CanRead
		{
			get { return _base.CanRead; }
		}

		/// <summary>
		/// Gets a value indicating whether current stream supports seeking.
		/// </summary>
		/// <value>
		/// Always true.
		/// </value>
		public override bool CanSeek
		{
			get { return true; }
		}

		/// <summary>
		/// Gets a value indicating whether the current stream supports writing.
		/// </summary>
		/// <value>
		/// Always false.
		/// </value>
		public override bool CanWrite
		{
			get { return false; }
		}

		/// <summary>
		/// Closes the current stream, freeing any resources.
		/// </summary>
		public override void Close()
		{
			if (_base != null)
			{
				_base.Close();
				_base.Dispose();
				_base = null;
			}
		}

		/// <summary>
		/// Gets the length in bytes of the stream. 
		/// </summary>
		/// <value>
		/// The base stream length if the stream was constructed without specified base length, 
		/// otherwise the base length.
		/// </value>
		public override long Length
		{
			get
			{
				if (_baseLength < 0)
					return _base.Length;
				return _baseLength;
			}
		}

		/// <summary>
		/// Gets or sets the current position of the stream.
		/// </summary>
		public override long Position
		{
			get { return _position; }
			set
			{
				if (value != _position)
					Seek(value, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// Persists any buffered data to the underlying stream, and clears the buffer(s) used.
		/// </summary>
		public override void Flush()
		{
			// nop (always read-only)
		}

		/// <summary>
		/// Writes to the stream. Only a 0-length write is accepted.
		/// </summary>
		/// <param name="buffer">ignored</param>
		/// <param name="offset">ignored</param>
		/// <param name="count">
		/// must be 0
		/// </param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (count > 0)
				// Always read-only
				throw new NotSupportedException();
		}

		/// <summary>
		/// Sets the length of the stream.
		/// </summary>
		/// <param name="value">
		/// Must equal the current length.
		/// </param>
		public override void SetLength(long value)
		{
			if (value != Length)
				throw new NotSupportedException();
		}

		/// <summary>
		/// Sets the current position of this stream to the given value.
		/// In order to do this, the underlying stream must be rewound if the
		/// new position is earlier than the current position. If this is not 
		/// possible, a NotSupportedException is thrown.
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="origin">The seek origin.</param>
		/// <returns>
		/// The new position within the current stream.
		/// </returns>
		public override long Seek(long offset, SeekOrigin origin)
		{
			long oldPosition = this.Position;
			long newPosition;

			switch (origin)
			{
				case SeekOrigin.Begin:
					newPosition = offset;
					break;

				case SeekOrigin.Current:
					newPosition = oldPosition + offset;
					break;

				case SeekOrigin.End:
					newPosition = this.Length + offset;
					break;

				default:
					newPosition = oldPosition;
					break;
			}

			// An unchanged position returns early, so that neither a rewind nor a read takes
			// place.
			if (newPosition == oldPosition)
				return newPosition; // A common operation...

			if (newPosition < 0)
				throw new System.ArgumentException("Attempted seeking before the start of the stream");
			// The bound uses the reported Length. A baseLength passed to the constructor can
			// therefore limit seeking below the real end of the base stream.
			if (newPosition > this.Length)
				throw new System.ArgumentException("Attempted seeking after the end of the stream");

			// A backward seek cannot run on a sequential stream. The base is replaced by a new
			// stream from the rewinder, and the position is reached again by reading forward from
			// 0.
			if (newPosition < oldPosition)
			{
				if (_rewinder == null)
					throw new System.NotSupportedException();

				_base.Close();
				_base.Dispose();
				_base = null;
				_position = 0;

				_base = _rewinder();
				// (A trivial recursion, we know the Length at this point)
				return this.Seek(newPosition, SeekOrigin.Begin);
			}
			else
			{

				// Forward seeking reads and discards up to 1024 bytes at a time. Read advances
				// _position.
				byte[] buffer = new byte[1024];
				while (newPosition > oldPosition)
				{
					long bytesToRead = newPosition - oldPosition;
					if (bytesToRead > buffer.Length)
						bytesToRead = buffer.Length;
					int bytesRead = this.Read(buffer, 0, Convert.ToInt32(bytesToRead));
					// If the base stream ends early, Read returns 0 and the position stays at its end.
					if (bytesRead == 0)
						return _position;
					oldPosition += bytesRead;
				}
				return newPosition;

			}
		}

		/// <summary>
		/// Reads a block of bytes from the stream and writes the data in a given buffer.
		/// </summary>
		/// <param name="buffer">Buffer to write to.</param>
		/// <param name="offset">Offset to start writing.</param>
		/// <param name="count">Number of bytes to read.</param>
		/// <returns>
		/// The total number of bytes read into the buffer. 
		/// </returns>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (count <= 0)
				return 0;
			// Reads are limited to the reported Length, so that a caller-supplied baseLength acts
			// as the end of the stream.
			long bytesLeft = this.Length - _position;
			if (count > bytesLeft)
			{
				count = (int)bytesLeft;
				if (count <= 0)
					return 0;
			}
			int bytesReadFromBase = _base.Read(buffer, offset, count);
			_position += bytesReadFromBase;
			return bytesReadFromBase;
		}

		public delegate Stream StreamCreator();
	}
}
