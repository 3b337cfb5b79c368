/*
 * Static helpers that build reversed copies of a string, a char array, or the value order of a
 * sorted dictionary, each filling a new container from its last slot backwards.
 */
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Text;

namespace IXVALIN
{
    public class Helpers
    {

        public static string Reverse(string value)
        {
            char[] charArray = new char[value.Length];
            int len = value.Length;

            foreach (char c in value)
            {
                // Pre-decrement writes the first character to index Length-1 and the last to 0; an
                // empty input leaves an empty array, and a null input throws on the Length read.
                charArray[--len] = c;
            }

            // Generate a string out of the collected characters
            StringBuilder sb = new StringBuilder();
            foreach (char c in charArray)
            {
                sb.Append(c.ToString());
            }

            return sb.ToString();
        }


        public static char[] Reverse(char[] data)
        {
            char[] charArray = new char[data.Length];
            int len = data.Length;

            foreach (char c in data)
            {
                charArray[--len] = c;
            }

            return charArray;
        }


        /// <summary>
        /// Keys are replaced by Count-1 down to 0 in the input's ascending key order, so keys {5,
        /// 9, 12} become 12→0, 9→1, 5→2; the string arrays are shared by reference, not copied.
        /// </summary>
        public static SortedDictionary<int, string[]> Reverse(
           SortedDictionary<int, string[]> data
       )
        {
            SortedDictionary<int, string[]> dict = new SortedDictionary<int, string[]>();
            int len = data.Count;

            foreach (KeyValuePair<int, string[]> entry in data)
            {
                dict[--len] = entry.Value;
            }
            return dict;
        }


    }
}
