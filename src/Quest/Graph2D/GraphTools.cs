using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using System.Drawing;

namespace Quest.Graph2D
{
    /// <summary>
    /// Some extension methods when you go to wild with <see cref="Graph"/> API...
    /// </summary>
    public static class GraphTools
    {
        /// <summary>
        /// Split points: whitespace becomes its own piece, while '-' and ',' stay attached to the
        /// word before them.
        /// </summary>
        private static char[] WordSplitChars = { ' ', '-', '\t', ',' };

        /// <summary>
        /// Splits the specified <paramref name="label"/> into a list of sequences (string) of characters
        /// delimited either by line feeds or a combination of a line feed with a carriage return.
        /// </summary>
        /// <param name="label">Label to split.</param>
        /// <returns>The lines of text.</returns>
        public static string[] SplitLabel(string label)
        {
            // Null or empty input gives no lines. Otherwise "a\r\nb\n" gives "a", "b", "".
            return string.IsNullOrEmpty(label) ? new string[0] : label.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Normalizes the node ID of fusions. For example, converts the fusion node IDs such as 'NodeAlias(freeTextNodeAlias)' to 'NodeAlias/freeTextNodeAlias'.
        /// This ensures consistency in the Graph2D component.
        /// </summary>
        /// <param name="id">The node ID.</param>
        /// <returns>The normalized node ID.</returns>
        public static string NormalizedNodeID(string id)
        {
            if (string.IsNullOrEmpty(id))
                return id;

            int itemLength = id.Length;
            int index1 = id.IndexOf('(');
            if (index1 < 0)
                return id;

            // An ID with '(' must end with ')', otherwise it throws. Example: "A(b)" has length 4;
            // the ')' is dropped and '(' becomes '/', giving "A/b".
            if (id[itemLength - 1] != ')')
                throw new NotSupportedException();

            int newLength = itemLength - 1;
            var chars = new char[newLength];
            id.CopyTo(0, chars, 0, index1);
            chars[index1] = '/';
            id.CopyTo(index1 + 1, chars, index1 + 1, (newLength - 1) - index1);
            return new String(chars);
        }

        #region Word Wrap Methods

        /// <summary>
        /// The width of a word.
        /// </summary>
        /// <param name="canvas">A Graphics object used to measure the word</param>
        /// <param name="word"></param>
        /// <param name="font"></param>
        private static float GetWordWidth(Graphics canvas, String word, Font font)
        {
            // Int32.MaxValue as the layout width keeps MeasureString from wrapping while it
            // measures.
            return canvas.MeasureString(word, font, Int32.MaxValue, StringFormat.GenericDefault).Width;
        }

        /// <summary>
        /// Wrap a whole collection of lines to fit within the given max width
        /// </summary>
        /// <param name="lines">A collection of lines</param>
        /// <param name="culture"></param>
        /// <param name="font"></param>
        /// <param name="maxWidth">Valid value is Int as described <see cref="StringFormat.GenericDefault"/></param>
        public static bool WordWrap(IRawLabelLines lines, CultureInfo culture, Font font, float maxWidth)
        {
            if (lines == null)
                return false;

            // Only create the actual display lines if some of the raw lines is a word wrapped line; otherwise the
            // display lines will be exactly the same as the raw lines (and there's less costly cache procedures)
            lines.ResetRawLineDisplayValues();

            using (var canvas = CreateMeasurementGraphics())
            {
                for (var i = 0; i < lines.RawCount; i++)
                    lines.SetRawLineDisplayValue(i, WordWrap(canvas, lines.GetRawLine(i), culture, font, maxWidth));
            }

            // True only when at least one line was actually split or changed.
            return lines.UsesRawLineDisplayValues();
        }

        /// <remarks>
        /// <para>An alternative to <see cref="Graphics.FromHwnd"/> is to use <see cref="Graphics.FromImage"/>,
        /// however, we're using <see cref="Graphics.FromHwnd"/> because it's already optimized for graphics
        /// rendering - with <see cref="Graphics.FromImage"/> a whole bunch of adapters etc. are required to meet
        /// the interface declaration.</para>
        /// </remarks>
        private static Graphics CreateMeasurementGraphics()
        {
            // Measures against the screen DC; callers dispose it.
            return Graphics.FromHwnd(IntPtr.Zero);
        }

        /// <summary>
        /// Wraps a single line to fit within the given max width
        /// </summary>
        /// <param name="sentence">The sentence.</param>
        /// <param name="culture"></param>
        /// <param name="font"></param>
        /// <param name="maxWidth">Valid value is Int as described <see cref="StringFormat.GenericDefault"/></param>
        public static IEnumerable<string> WordWrap(string sentence, CultureInfo culture, Font font, float maxWidth)
        {
            if (string.IsNullOrEmpty(sentence))
                return new[] { String.Empty };

            using (var canvas = CreateMeasurementGraphics())
                return WordWrap(canvas, sentence, culture, font, maxWidth);
        }

        /// <summary>
        /// Removes the leading and trailing spaces from the <paramref name="sentence"/>
        /// </summary>
        /// <param name="sentence">The sentence from which to trim.</param>
        /// <returns>The trimmed sentence.</returns>
        private static string TrimSentence(string sentence)
        {
            return sentence.Trim();
        }

        /// <summary>
        /// Wrap a single line to fit within the given max width
        /// </summary>
        /// <param name="canvas">A Graphics object used to measure the words</param>
        /// <param name="sentence"></param>
        /// <param name="culture"></param>
        /// <param name="font"></param>
        /// <param name="maxWidth">Valid value is Int as described <see cref="StringFormat.GenericDefault"/></param>
        private static IEnumerable<String> WordWrap(Graphics canvas, string sentence, CultureInfo culture, Font font, float maxWidth)
        {
            if (string.IsNullOrEmpty(sentence))
                return new[] { String.Empty };

            // If the entire sentence fits, then don't bother iterating.
            if (GetWordWidth(canvas, sentence, font) <= maxWidth)
                return new[] { TrimSentence(sentence) };

            var words = SplitSentenceToWords(sentence, culture);

            var result = new List<string>();
            var currentLine = new StringBuilder();
            var noWordsInCurrentLine = true;
            var currentLineWidth = 0F;
            float currentWordWidth;
            foreach (var word in words)
            {
                currentWordWidth = GetWordWidth(canvas, word, font);
                // Widths are summed per piece, including the space pieces, so spacing counts
                // toward the width.
                if (currentLineWidth + currentWordWidth > maxWidth)
                {
                    // A single word wider than maxWidth gets a line of its own instead of looping
                    // forever.
                    if (noWordsInCurrentLine)
                    {
                        // We're trying to fit a word that is longer than 'maxWidth'; add it to the current line
                        // and then start building a new line again.
                        currentLine.Append(word);
                        result.Add(TrimSentence(currentLine.ToString()));
                        currentLine.Clear();
                        noWordsInCurrentLine = true; // <-- set it to true because we have just cleared the words in the current line
                        currentLineWidth = 0;
                    }
                    else
                    {
                        // The 'result' doesn't contain a trailing space when a new line is started.
                        result.Add(TrimSentence(currentLine.ToString()));
                        currentLine.Clear();
                        currentLine.Append(word);
                        currentLineWidth = currentWordWidth;
                        noWordsInCurrentLine = false;
                    }
                }
                else
                {
                    currentLineWidth += currentWordWidth;
                    currentLine.Append(word);
                    noWordsInCurrentLine = false;
                }
            }
            if (!noWordsInCurrentLine)
                result.Add(TrimSentence(currentLine.ToString()));
            return result;
        }

        /// <summary>
        /// Gets the words from the unwordwrapped text.
        /// </summary>
        /// <param name="sentence">The sentence from which to split.</param>
        /// <returns>The words of the sentence.</returns>
        public static string[] SplitSentenceToWords(string sentence, CultureInfo culture)
        {
            var wordPieces = new List<string>();

            var indexOffset = 0;
            while (true)
            {
                var firstSplitCharIndex = sentence.IndexOfAny(WordSplitChars, indexOffset);
                if (firstSplitCharIndex == -1)
                {
                    // The text after the last split char; it is empty if the sentence ends with a
                    // split char.
                    var lastPiece = sentence.Substring(indexOffset);
                    if (!string.IsNullOrEmpty(lastPiece))
                        wordPieces.Add(lastPiece);
                    return wordPieces.ToArray();
                }

                var wordPiece = sentence.Substring(indexOffset, firstSplitCharIndex - indexOffset);
                var splitChar = sentence.Substring(firstSplitCharIndex, 1)[0];
                if (char.IsWhiteSpace(splitChar))
                {
                    if (!string.IsNullOrEmpty(wordPiece))
                        wordPieces.Add(wordPiece);
                    wordPieces.Add(splitChar.ToString());
                }
                else
                {
                    // Example: "well-known" gives "well-" and "known", so the line can break after
                    // the hyphen.
                    wordPieces.Add(wordPiece + splitChar);
                }

                indexOffset = firstSplitCharIndex + 1;
            }
        }
        #endregion
    }
}
