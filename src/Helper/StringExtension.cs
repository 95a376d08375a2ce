/*
 * String helpers for escaping backslashes in paths, trimming trailing backslashes and upper-casing
 * the first character.
 */
using System;

namespace bnNETElasticSearchManagementService.Helper
{
    internal static class StringExtension
    {
        /// <summary>
        /// -1 turns each backslash into "/", 2 doubles it and 4 quadruples it; any other count
        /// returns the value unchanged. With 2, "C:\a" becomes "C:\\a".
        /// </summary>
        internal static string Escape(this string value, int count = 4)
        {
            return count switch
            {
                -1 => value.Replace("\\", "/"),
                2 => value.Replace("\\", "\\\\"),
                4 => value.Replace("\\", "\\\\\\\\"),
                _ => value
            };
        }

        internal static string TrimBackslash(this string value) => value.TrimEnd('\\');

        /// <summary>
        /// The value must be non-empty, since value[0] is read directly.
        /// </summary>
        internal static string Capitalize(this string value) => $"{char.ToUpper(value[0])}{value.Substring(1)}";
    }
}
