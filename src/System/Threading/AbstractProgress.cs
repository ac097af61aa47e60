/*
 * Reports progress through a chain of IProgress objects. A SingleProgress maps its own range onto
 * a range of its parent and forwards Open, Write, Step and Close to it. A SlicedProgress splits
 * its range into child slices and reports the sum of their progress upward. A SingleProgress also
 * reports its parent's abort, so Step below an aborted object returns false.
 */
using System;
using System.Collections.Generic;

namespace System.Threading
{
	/// <summary>
	/// Abstractisizes the state functions of IProgress.
	/// </summary>
	public abstract class AbstractProgress : IProgress
	{
		#region IProgress Members

		public abstract void Open(UInt64 min, UInt64 max);

		public abstract void Write(string message);

		public abstract bool Step(UInt64 value);

		public abstract void Close();

		private bool _aborted;

		public virtual void Abort()
		{
			_aborted = true;
		}

		public virtual bool Aborted
		{
			get { return _aborted; }
		}

		#endregion

	}

	/// <summary>
	/// A null progress has no effect.
	/// </summary>
	public class NullProgress : AbstractProgress
	{
		#region IProgress Members

		public override void Open(UInt64 min, UInt64 max)
		{
		}

		public override void Close()
		{
		}

		public override void Write(string message)
		{
		}

		public override bool Step(UInt64 value)
		{
			// Keeps returning true until Abort is called.
			return !Aborted;
		}

		#endregion
	}

	/// <summary>
	/// A SingleProgress simply monitors one range of progress... 
	/// could be a part of the progress of a progress via a callback.
	/// </summary>
	public class SingleProgress : AbstractProgress
	{
		protected void SetParentRange(ulong min, ulong max)
		{
			_parentMin = min;
			_parentMax = max;
			_maxProgress = _parentMax - _parentMin;
			_parentRangeDefined = true;
		}

		private IProgress _parent;
		protected UInt64 _parentMin;
		protected UInt64 _parentMax;
		protected UInt64 _progress;
		protected UInt64 _maxProgress;
		protected bool _parentRangeDefined;

		protected UInt64 _min;
		protected UInt64 _max;
		
		public SingleProgress(IProgress parent, ulong min, ulong max)
		{
			_parent = parent;
			SetParentRange(min, max);
		}

		public SingleProgress(IProgress parent)
		{
			_parent = parent;
		}

		protected SingleProgress()
		{
		}

		public UInt64 Progress
		{
			get { return _progress; }
		}

		private double _scale;
		private bool _useScale;
		private ulong _lastStep;
		private ulong _lastStepIt;
		private bool _opened;

		public override void Open(UInt64 min, UInt64 max)
		{
			if (_opened)
			{
				// Opening again with the same range does nothing; a different range throws
				// ArgumentException.
				if (min != _min || max != _max)
					throw new System.ArgumentException();
				return;
			}
			
			_opened = true;
			_min = min;
			_max = max;

			// Without a parent range the parent is opened with this object's own range and values
			// pass through unscaled. With one, own range 0 to 50 on parent range 0 to 100 gives a
			// scale of 2.
			if (!_parentRangeDefined)
			{
				SetParentRange(_min, _max);
				_useScale = false;
			}
			else
			{
				_scale = (double)(_parentMax - _parentMin) / (double)(_max - _min);
				_useScale = true;
			}
			_lastStep = _min;
			_lastStepIt = _min;
			DoOpen(_parentMin, _parentMax);
		}

		public override void Write(string message)
		{
			DoWrite(message);
		}

		private UInt64 _treshold = 1;

		public UInt64 Treshold
		{
			get { return _treshold; }
			set { _treshold = value; }
		}

		private UInt64 _increment = 1;

		public UInt64 Increment
		{
			get { return _increment; }
			set { _increment = value; }
		}

		public bool StepIt()
		{
			_lastStepIt += _increment;
			return Step(_lastStepIt);
		}

		public override bool Step(UInt64 value)
		{
			if (value < _min)
				value = _min;
			if (value > _max)
				value = _max;

			// A value below the last forwarded one plus the threshold never reaches the parent.
			// With threshold 5 after Step(10), Step(12) is dropped and Step(15) passes.
			if (value < _lastStep + _treshold)
				return !Aborted;

			_lastStep = value;
			// With scale 2, Step(10) on range 0 to 50 gives progress 20, sent to the parent as
			// parent min plus 20.
			if (_useScale)
				_progress = Convert.ToUInt64((value - _min) * _scale);
			else
				_progress = Convert.ToUInt64(value - _min);
			if (_progress > _maxProgress)
				_progress = _maxProgress;
			return DoStep(_parentMin + _progress) && !Aborted;
		}

		public override void Close()
		{
			if (_opened)
			{
				_opened = false;
				_progress = _maxProgress;
				DoClose();
			}
			else
			{
				// Closing an unopened object marks it complete without calling the parent, so a
				// skipped slice counts in full; with no parent range, 0 to 10 is assumed.
				if (!_parentRangeDefined)
					SetParentRange(0, 10);
				_progress = _maxProgress;
			}
		}

		public override bool Aborted
		{
			get
			{
				if (_parent == null)
					return base.Aborted;
				return base.Aborted || _parent.Aborted;
			}
		}

		#region Do Wrappers

		protected virtual void DoOpen(UInt64 min, UInt64 max)
		{
			_parent.Open(min, max);
		}

		protected virtual void DoClose()
		{
			_parent.Close();
		}

		protected virtual void DoWrite(string message)
		{
			_parent.Write(message);
		}

		protected virtual bool DoStep(UInt64 value)
		{
			return _parent.Step(value);
		}

		#endregion
	}

	/// <summary>
	/// A SlicedProgress "incrementally" adds SingleProgress items, 
	/// and multiplexes their progress into something linear.
	/// </summary>
	public class SlicedProgress : SingleProgress
	{
		private UInt64 _addedMax;
		private bool _opened;
		
		public SlicedProgress(IProgress parent, ulong min, ulong max)
			: base(parent, min, max)
		{
		}

		public SlicedProgress(IProgress parent)
			: base(parent)
		{
		}

		protected SlicedProgress()
		{
		}

		private List<SingleProgress> _items = new List<SingleProgress>();

		public int Count
		{
			get { return _items.Count; }
		}

		public SingleProgress this[int index]
		{
			get { return _items[index]; }
		}

		/// <summary>
		/// Slices take consecutive parts of the total: adding 30 then 70 gives 0 to 30 and 30 to
		/// 100. The total is fixed at the first Open, so progress beyond it is clamped.
		/// </summary>
		public SingleProgress Add(UInt64 range)
		{
			SingleProgress p = new SingleProgress(this, _addedMax, _addedMax + range);
			_addedMax += range;
			_items.Add(p);
			return p;
		}

		/// <summary>
		/// Child progress is already relative to each slice's start, so a finished 30 slice plus 35
		/// of the 70 slice gives 65.
		/// </summary>
		private bool InternalStep()
		{
			UInt64 value = 0;
			foreach (SingleProgress item in _items)
			{
				value += item.Progress;
			}
			return base.Step(value);
		}

		/// <summary>
		/// A child's Open arrives here. The first one opens the base over 0 to the added total,
		/// whatever range is passed.
		/// </summary>
		public override void Open(UInt64 min, UInt64 max)
		{
			if (!_opened)
			{
				_opened = true;
				base.Open(0, _addedMax);
			}
			InternalStep();
		}

		public override bool Step(UInt64 value)
		{
			return InternalStep();
		}

		public override void Close()
		{
			InternalStep();
			ulong range;
			if (_parentRangeDefined)
				range = _maxProgress;
			else
				range = _addedMax;
			// Close reaches the parent only once the slices' progress adds up to the full range.
			if (_progress == range)
				base.Close();
		}

		public void Skip(SingleProgress item)
		{
			item.Close();
			Close();
		}

		/// <summary>
		/// Immediately close all increments... only use when the entire
		/// progress is not needed anymore.
		/// </summary>
		public void SkipAll()
		{
			foreach (SingleProgress item in _items)
			{
				Skip(item);
			}
		}
	}
}
