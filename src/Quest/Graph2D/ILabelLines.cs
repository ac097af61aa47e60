using System.Collections.Generic;

namespace Quest.Graph2D
{
    /// <summary>
    /// Contains lines of label text of a given node
    /// </summary>
    public interface ILabelLines<TTag>
    {
        void Add(string line, TTag tag);
        void Add(string line);
        string GetLine(int index);
        TTag GetTag(int index);
        int Count { get; }
    }

    public interface IRawLabelLines
    {
        /// <summary>
        /// Gets the number of raw lines.
        /// </summary>
        int RawCount { get; }

        /// <summary>
        /// Gets a raw line with the given index.
        /// </summary>
        /// <param name="index">The index of the line.</param>
        /// <returns>The line.</returns>
        string GetRawLine(int index);

        /// <summary>
        /// Resets any cached display values of raw lines. This method does not erase the display values of the lines.
        /// </summary>
        void ResetRawLineDisplayValues();

        /// <summary>
        /// Gets a value indicating whether the display values stored for the raw lines should be used to displaying
        /// the lines. 
        /// </summary>
        /// <returns><value>true</value> if the display values for the raw lines should be used; otherwise, <value>false</value>.</returns>
        bool UsesRawLineDisplayValues();

        /// <summary>
        /// Sets a list of display values for a raw line with the given index.
        /// </summary>
        /// <param name="index">The index of the raw line.</param>
        /// <param name="value">The display values of the raw line.</param>
        void SetRawLineDisplayValue(int index, IEnumerable<string> value);
    }

    /// <summary>
    /// A popular implementation of the <see cref="ILabelLines{TTag}"/> interface.
    /// </summary>
    /// <typeparam name="TTag">The type of the tag object.</typeparam>
    public class LabelLines<TTag> : ILabelLines<TTag>, IRawLabelLines
    {
        /// <summary>
        /// One shared instance; anything added to it is seen by every user of Empty.
        /// </summary>
        public static LabelLines<TTag> Empty = new LabelLines<TTag>();        
        private List<RawLine> _rawLines;

        // For many scenarios, the raw lines will be equal to the display lines. However, for word-wrapping
        // scenarios, a raw line will consist of multiple display lines.
        private List<DisplayLine> _displayLines;
        /// <summary>
        /// True once some raw line has display values that differ from its raw value; while false,
        /// raw lines are used directly.
        /// </summary>
        private bool _displayLinesNeeded;

        public LabelLines()
        {
            _rawLines = new List<RawLine>();
        }

        private List<DisplayLine> DisplayLines
        {
            get
            {
                // '_displayLines' is a cache of the display lines; if it's empty, fill it. 'DisplayLines' is set to
                // null when any new value is added to the collection of raw lines, and also when the word-wrapping code
                // changes the display lines. So filling in '_displayLines' here should be 'safe'.
                // Also, look for '_displayLinesNeeded'; if it's false, then short-cut the entire display line considerations
                // because display line value equals raw line value.
                if (!_displayLinesNeeded)
                    return null;

                if (_displayLines != null)
                    return _displayLines;

                _displayLines = new List<DisplayLine>();
                foreach (var rawLine in _rawLines)
                {
                    var rawLineDisplayValues = rawLine.DisplayValues;
                    if (rawLineDisplayValues == null)
                        _displayLines.Add(new DisplayLine { Tag = rawLine.Tag, Value = rawLine.Value });
                    else
                    {
                        // Only the first wrapped piece keeps the raw line's tag; the rest get
                        // default(TTag), so a tag marks where a raw line starts.
                        _displayLines.Add(new DisplayLine { Tag = rawLine.Tag, Value = rawLineDisplayValues[0] });
                        for (var i = 1; i < rawLineDisplayValues.Count; i++)
                            _displayLines.Add(new DisplayLine { Tag = default(TTag), Value = rawLineDisplayValues[i] });
                    }
                }
                return _displayLines;
            }
        }

        public int Count
        {
            get
            {
                // Count and index access refer to display lines when wrapping is in effect, or to
                // raw lines otherwise.
                return DisplayLines == null ? _rawLines.Count : DisplayLines.Count;
            }
        }

        private void InvalidateDisplayLinesCache()
        {
            _displayLines = null;
        }

        public void Add(string line, TTag tag)
        {
            // Null is stored as an empty string, so GetLine never returns null.
            _rawLines.Add(new RawLine { Value = line ?? string.Empty, Tag = tag });
            InvalidateDisplayLinesCache();
        }

        public void Add(string line)
        {
            Add(line, default(TTag));
        }

        public string GetLine(int index)
        {
            return DisplayLines == null ? _rawLines[index].Value : DisplayLines[index].Value;
        }

        public TTag GetTag(int index)
        {
            return DisplayLines == null ? _rawLines[index].Tag : DisplayLines[index].Tag;
        }

        public int RawCount
        {
            get { return _rawLines.Count; }
        }

        public string GetRawLine(int index)
        {
            return _rawLines[index].Value;
        }

        public void ResetRawLineDisplayValues()
        {
            // Don't do anything if there's no display values set.
            if (!_displayLinesNeeded)
                return;

            foreach (var rawLine in _rawLines)
                rawLine.DisplayValues = null;
            _displayLinesNeeded = false;
            InvalidateDisplayLinesCache();
        }

        public bool UsesRawLineDisplayValues()
        {
            return _displayLinesNeeded;
        }

        public void SetRawLineDisplayValue(int index, IEnumerable<string> value)
        {
            List<string> displayValues;
            // Null, like a sequence with no pieces, is treated as a single empty line.
            if (value == null)
                displayValues = new List<string>(new[] { string.Empty });
            else
                displayValues = new List<string>(value);
            if (displayValues.Count == 0)
                displayValues.Add(string.Empty);

            // A single piece equal to the raw value needs no display lines. This never clears
            // _displayLinesNeeded; only ResetRawLineDisplayValues does.
            if (displayValues.Count == 1 && _rawLines[index].Value == displayValues[0])
                _rawLines[index].DisplayValues = null;
            else
            {
                _rawLines[index].DisplayValues = displayValues;
                _displayLinesNeeded = true;
            }

            InvalidateDisplayLinesCache();
        }

        private class RawLine
        {
            public TTag Tag;
            public string Value;
            public List<string> DisplayValues;
        }

        private class DisplayLine
        {
            public TTag Tag;
            public string Value;
        }
    }
}
