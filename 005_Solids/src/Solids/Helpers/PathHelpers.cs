/*
 * Turns backslashes into forward slashes, then collapses doubled slashes in one pass.
 */
using System;

namespace selbevex.Helpers
{
    public static class PathHelper
    {
        public static string FixPath(this string input)
        {
            return input.Replace("\\","/").Replace("//","/");
        }
    }
}
