/*
 * Splits a string on a whole separator string, keeping empty entries, so "a\n\nb" gives three
 * parts.
 */
using System;

namespace ng2app
{
    public static class StringExtension
    {
        public static string[] Split(this string str, string splitter)
        {
            return str.Split(new string[] { splitter }, StringSplitOptions.None);
        }
    }
}
