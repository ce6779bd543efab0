using System.Collections.Generic;
using System.Linq;

namespace App.PhoneSettings
{
    /// <summary>
    /// Small list helpers of the phone settings.
    /// </summary>
    internal static class NameListUtils
    {
        /// <summary>
        /// A new list of the trimmed, non-blank names, in their order; null gives an empty list.
        /// </summary>
        public static List<string> CopyTrimmedNonBlank(IEnumerable<string> values)
        {
            if (values == null)
            {
                return new List<string>();
            }

            return values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToList();
        }
    }
}
