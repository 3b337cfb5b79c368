using System;

namespace IXVALIN {
    /// <summary>
    /// Has in memory item & data.
    /// </summary>
    public class ItemDataEventArgs : EventArgs {
        /// <summary>
        /// Both values are set only by the constructor and exposed read-only, so every handler of
        /// one event sees the same item and data.
        /// </summary>
        private string item;
        private string data;

        /// <summary>
        /// Has in memory item & data.
        /// </summary>
        /// <param name="i"></param>
        /// <param name="d"></param>
        public ItemDataEventArgs(string i, string d) {
            item = i;
            data = d;
        }

        /// <summary>
        /// Has in memory item & data.
        /// </summary>
        public string Item {
            get {
                return item;
            }
        }

        /// <summary>
        /// Has in memory item & data.
        /// </summary>
        public string Data {
            get {
                return data;
            }
        }
    }
}
