using System;

namespace IXVALIN
{
    /// <summary>
    /// Helpers for the comma separated lists that name a radio's buttons, dropdowns, sliders and
    /// list items, e.g. "TX,NB,VFO A".
    /// </summary>
    public static class CommaSeparatedValues
    {
        /// <summary>
        /// Splits a list into its items; an empty or null list gives an empty array.
        /// </summary>
        public static string[] Split(string list)
        {
            if (string.IsNullOrEmpty(list))
                return new string[0];
            return list.Split(',');
        }

        /// <summary>
        /// Returns the item at a zero based index, or null when the index is outside the list.
        /// </summary>
        public static string ElementAt(string list, int index)
        {
            string[] items = Split(list);
            if (index < 0 || index >= items.Length)
                return null;
            return items[index];
        }

        /// <summary>
        /// Returns the zero based index of an item, or -1 when the list does not hold it.
        /// </summary>
        public static int KeyFrom(string list, string item)
        {
            return Array.IndexOf(Split(list), item);
        }

        public static int Count(string list)
        {
            return Split(list).Length;
        }

        public static bool Contains(string list, string item)
        {
            return KeyFrom(list, item) >= 0;
        }

        public static string FromStringArray(string[] items)
        {
            return string.Join(",", items);
        }
    }
}
