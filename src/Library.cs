namespace IXVALIN
{
    /// <summary>
    /// Extension methods the drivers call on their data.
    /// </summary>
    public static class Library
    {
        /// <summary>
        /// The string as an integer, as Numeric.ToInt reads it (0 when it is not a whole number).
        /// </summary>
        public static int ToInt(this string data)
        {
            return Numeric.ToInt(data);
        }
    }
}
