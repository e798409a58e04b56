/*
 * Regex helper for pulling one captured value out of page HTML.
 */
using System.Text.RegularExpressions;

namespace THCommon
{
    public static class Utility
    {
        // パターンに一致すれば true、value は最初のグループ (なければ "")
        public static bool IsValueExist(string input, string pattern, out string value)
        {
            // Singleline lets the dot span line breaks, so a pattern can cross tags that sit on
            // different lines.
            Match match = Regex.Match(input, pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            value       = match.Groups[1].Value;

            return match.Success;
        }
    }
}
