using System;
using System.Collections.Generic;
using System.Text;

namespace IXVALIN
{
    /// <summary>
    /// Morse code: text to elements (dots and dashes) and back. In element text, letters are
    /// separated by one space and words by two, as the drivers post it in the "Elements" message.
    /// </summary>
    public static class CWKeying
    {
        private static readonly Dictionary<char, string> codes = new Dictionary<char, string>
        {
            { 'A', ".-" }, { 'B', "-..." }, { 'C', "-.-." }, { 'D', "-.." }, { 'E', "." }, { 'F', "..-." },
            { 'G', "--." }, { 'H', "...." }, { 'I', ".." }, { 'J', ".---" }, { 'K', "-.-" }, { 'L', ".-.." },
            { 'M', "--" }, { 'N', "-." }, { 'O', "---" }, { 'P', ".--." }, { 'Q', "--.-" }, { 'R', ".-." },
            { 'S', "..." }, { 'T', "-" }, { 'U', "..-" }, { 'V', "...-" }, { 'W', ".--" }, { 'X', "-..-" },
            { 'Y', "-.--" }, { 'Z', "--.." },
            { '0', "-----" }, { '1', ".----" }, { '2', "..---" }, { '3', "...--" }, { '4', "....-" },
            { '5', "....." }, { '6', "-...." }, { '7', "--..." }, { '8', "---.." }, { '9', "----." },
            { '.', ".-.-.-" }, { ',', "--..--" }, { '?', "..--.." }, { '/', "-..-." }, { '=', "-...-" },
            { '+', ".-.-." }, { '-', "-....-" }, { '(', "-.--." }, { ')', "-.--.-" }, { '\'', ".----." },
            { ':', "---..." }, { ';', "-.-.-." }, { '"', ".-..-." }, { '@', ".--.-." }, { '!', "-.-.--" },
            { '&', ".-..." }
        };

        /// <summary>
        /// Text to elements, e.g. "CQ DE" gives "-.-. --.-  -.. .". Characters without a code
        /// are left out.
        /// </summary>
        public static string TranslateCW(string text)
        {
            List<string> words = new List<string>();
            foreach (string word in (text ?? "").ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<string> letters = new List<string>();
                foreach (char c in word)
                    if (codes.ContainsKey(c))
                        letters.Add(codes[c]);
                if (letters.Count > 0)
                    words.Add(string.Join(" ", letters));
            }
            return string.Join("  ", words);
        }

        /// <summary>
        /// Elements to text, the inverse of TranslateCW. Element groups without a character are
        /// left out.
        /// </summary>
        public static string TranslateElements(string elements)
        {
            List<string> words = new List<string>();
            foreach (string word in (elements ?? "").Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries))
            {
                StringBuilder sb = new StringBuilder();
                foreach (string letter in word.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    foreach (KeyValuePair<char, string> code in codes)
                        if (code.Value == letter)
                            sb.Append(code.Key);
                if (sb.Length > 0)
                    words.Add(sb.ToString());
            }
            return string.Join(" ", words);
        }
    }
}
