using System;

namespace IXVALIN {
    /// <summary>
    /// Method helpers for numerical data.
    /// </summary>
    public class Numeric {
        /// <summary>
        /// Returns true if string contains only numeric chars.
        /// </summary>
        /// <param name="data">Source string</param>
        /// <returns>true if string contains only numeric chars.</returns>
        public static bool IsNumeric(string data) {
            // Null is not accepted: reading Length on null throws before the try block is reached.
            // An empty string counts as not numeric.
            if (data.Length == 0)
                return false;
            else {
                char[] chars = data.ToCharArray();

                try {
                    int decPointCount = 0;

                    foreach (char c in chars) {
                        if (c == '.')
                            decPointCount++;

                        // Char.IsNumber also accepts non-ASCII digits and other Unicode numerals.
                        // Signs, commas and spaces fail, so "-5" and "1,000" return false.
                        if (!Char.IsNumber(c) && c != '.') {
                            return false;
                        }
                    }

                    // At most one decimal point passes: "1.5" and "." are numeric, but "1.2.3" is
                    // not.
                    if (decPointCount < 2)
                        return true;

                } catch (Exception) {
                    return false;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true if string is an IPv4-style address "x.x.x.x".
        /// </summary>
        /// <param name="data">Source string</param>
        /// <returns>true if string is an IPv4-style address "x.x.x.x".</returns>
        public static bool IsIPv4Address(string data) {
            // Each of the four dot-separated groups must pass IsNumeric, so an empty group as in
            // "1..2.3" fails. Group values are not compared with 255.
            string[] groups = data.Split(new char[] { '.' });

            if (groups.Length == 4) {
                if (IsNumeric(groups[0]))
                    if (IsNumeric(groups[1]))
                        if (IsNumeric(groups[2]))
                            if (IsNumeric(groups[3]))
                                return true;
            }

            return false;
        }

        /// <summary>
        /// Convert a bool to string.  Returns "1" if true, else "0".
        /// </summary>
        /// <param name="str">Source value.</param>
        /// <returns>string</returns>
        public static string FromBool(bool str) {
            return str ? "1" : "0";
        }

        /// <summary>
        /// Convert a string to bool.  Returns true if string contains "1", "yes", "on", or "t".
        /// </summary>
        /// <param name="str">Source value.</param>
        /// <returns>bool</returns>
        public static bool ToBool(string str) {
            // These are case-insensitive substring tests. Any "1", "yes", "on" or letter "t"
            // anywhere gives true, so "true" and "On" give true, while null, "0" and "no" give
            // false.
            if (str != null)
                if (!(!str.Contains("1") && !str.ToLower().Contains("yes") && !str.ToLower().Contains("on")) || str.ToLower().Contains("t"))
                    return true;

            return false;
        }

        /// <summary>
        /// Converts a string to an integer.
        /// </summary>
        /// <param name="data">Source string.</param>
        /// <returns>int</returns>
        public static int ToInt(string data) {
            if (IsNumeric(data)) {
                try {
                    // A decimal point passes IsNumeric but makes Convert.ToInt32 throw, so "12.5"
                    // returns 0. Any value outside the int range also returns 0.
                    return Convert.ToInt32(data);
                } catch (Exception) {
                    return 0;
                }
            } else
                return 0;
        }

        /// <summary>
        /// Converts a string to a double.
        /// </summary>
        /// <param name="data">Source string.</param>
        /// <returns>double</returns>
        public static double ToDouble(string data) {
            // Negative and other rejected strings return 0, so a result of 0 cannot tell a real
            // zero from a rejected string.
            if (IsNumeric(data)) {
                try {
                    return Convert.ToDouble(data);
                } catch (Exception) {
                    return 0;
                }
            } else
                return 0;
        }

        /// <summary>
        /// Returns true if source contains no data.
        /// </summary>
        /// <param name="data">Source string.</param>
        /// <returns>true if source contains no data.</returns>
        public static bool Empty(string data) {
            if (data == null)
                return true;
            else if (data.Length > 0)
                return false;

            return true;
        }

        /// <summary>
        /// Returns true if source is 0 or less.
        /// </summary>
        /// <param name="data">Source value.</param>
        /// <returns>true if source is 0 or less.</returns>
        public static bool Empty(int data) {
            // Zero and negative values both count as empty.
            return data <= 0;
        }

        /// <summary>
        /// Returns true if source is 0 or less.
        /// </summary>
        /// <param name="data">Source value.</param>
        /// <returns>true if source is 0 or less.</returns>
        public static bool Empty(double data) {
            return data <= 0;
        }

        /// <summary>
        /// Converts a string, representing a number value, to a rounded off version.
        /// </summary>
        /// <param name="number">source number</param>
        /// <returns>rounded number string</returns>
        public static string Round(string number) {
            // Math.Round sends halves to the even neighbour, so "2.5" gives "2" and "3.5" gives
            // "4". Non-numeric input gives "0".
            return Math.Round(ToDouble(number)).ToString().Split(new char[] { '.' })[0];
        }
    }
}
