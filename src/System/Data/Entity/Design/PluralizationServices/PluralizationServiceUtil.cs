/*
 * Helpers that test whether a word ends with any of a set of suffixes, ignoring case under the
 * given culture, and apply a caller-supplied rewrite only when one matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace System.Data.Entity.Design.PluralizationServices
{
    internal static class PluralizationServiceUtil
    {
        internal static bool DoesWordContainSuffix(string word, IEnumerable<string> suffixes, System.Globalization.CultureInfo culture)
        {
            return suffixes.Any(s => word.EndsWith(s, true, culture));
        }

        /// <summary>
        /// On a match the whole word, not just its suffix, goes to operationOnWord. With no match,
        /// or an empty suffix list, the result is false and newWord stays null.
        /// </summary>
        internal static bool TryInflectOnSuffixInWord(string word, IEnumerable<string> suffixes, Func<string, string> operationOnWord, System.Globalization.CultureInfo culture , out string newWord)
        {
            newWord = null;
            if (DoesWordContainSuffix(word, suffixes, culture))
            {
                newWord = operationOnWord(word);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
