/*
 * Finds a key's position in the dictionary's enumeration order, or -1 when the key is absent or
 * the dictionary is empty.
 */
using System.Collections.Generic;

namespace selbevex.Helpers
{
    public static class DictionaryHelpers
    {
        public static int GetKeyIndex<T>(this Dictionary<string, T> tempDict, string key)
        {
            int index = -1;
            foreach (var dictKey in tempDict.Keys)
            {
                index++;
                if (key == dictKey) return index;
            }
            return -1;
        }
    }
}
