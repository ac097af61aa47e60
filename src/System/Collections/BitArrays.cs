/*
 * Packs fixed-width unsigned integers into one BitArray and builds a tri-state nullable boolean
 * array on top of it. Each MultiBitArray item gets just enough bits for maxValue and is stored
 * most significant bit first. NullableBitArray stores null, true and false as codes 0, 1 and 2, so
 * its items are two bits wide and a new array reads as all null.
 */
namespace System.Collections
{
	using System;
	
	public class MultiBitArray
	{
		private int _count;
		private BitArray _bits;
		private int _bitsPerItem;
		
		public MultiBitArray(int count, int maxValue)
		{
			if (maxValue <= 0) {
				throw new ArgumentOutOfRangeException();
			}
			// bits is the first power of two above the range counted so far and doubles while
			// maxValue still reaches it, so maxValue 2 gives 2 bits and maxValue 4 gives 3.
			int bits = 2;
			_bitsPerItem = 1;
			for (; maxValue >= bits; bits <<= 1) {
				_bitsPerItem++;
			}
			// init
			_count = count;
			_bits = new BitArray(_count * _bitsPerItem);
		}
		
		public int this[int index]
		{
			get {
				index *= _bitsPerItem;
				int value = 0;
				for (int i = _bitsPerItem; i > 0; i--) {
					value = (value << 1) | (_bits[index] ? 1 : 0);
					index++;
				}
				return value;
			}
			set {
				// Writes from the item's last bit backwards, lowest bit first, which the getter's
				// forward read reverses; bits above the item width are dropped, so 5 stored in a
				// 2-bit item reads back as 1.
				index = (index + 1) * _bitsPerItem - 1;
				for (int i = _bitsPerItem; i > 0; i--) {
					_bits[index] = ((value & 1) != 0);
					value >>= 1;
					index--;
				}
			}
		}
		
		public int Count
		{
			get {
				return _count;
			}
		}
	}
	
	public class NullableBitArray
	{
		private class Value
		{
			public const int
				NotInitialized = 0,
				True = 1,
				False = 2,
				MinValue = NotInitialized,
				MaxValue = False;
		}
		
		private MultiBitArray _flags;
		
		public NullableBitArray(int count)
		{
			_flags = new MultiBitArray(count, Value.MaxValue);
		}
		
		public bool? this[int index]
		{
			get {
				// return nullable(true-false-null)
				switch (_flags[index]) {
					case Value.NotInitialized:
						return null;
					case Value.True:
						return true;
					case Value.False:
						return false;
					default:
						// never comes here
						throw new NotImplementedException();
				}
			}
			set {
				if (!value.HasValue) {
					_flags[index] = Value.NotInitialized;
				} else if (value.Value) {
					_flags[index] = Value.True;
				} else {
					_flags[index] = Value.False;
				}
			}
		}
		
		public int Count
		{
			get {
				return _flags.Count;
			}
		}
	}
}
