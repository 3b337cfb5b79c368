using System;
using System.Collections.Generic;
using System.Text;

namespace IXVALIN
{
    /// <summary>
    /// Morse code: text to elements and back. Elements are dots '.' and dashes '-', letters are
    /// separated by a space and words by " / ".
    /// </summary>
    public static class CWKeying
    {
        private static readonly Dictionary<char, string> Codes = new Dictionary<char, string>
        {
            { 'A', ".-" }, { 'B', "-..." }, { 'C', "-.-." }, { 'D', "-.." }, { 'E', "." }, { 'F', "..-." },
            { 'G', "--." }, { 'H', "...." }, { 'I', ".." }, { 'J', ".---" }, { 'K', "-.-" }, { 'L', ".-.." },
            { 'M', "--" }, { 'N', "-." }, { 'O', "---" }, { 'P', ".--." }, { 'Q', "--.-" }, { 'R', ".-." },
            { 'S', "..." }, { 'T', "-" }, { 'U', "..-" }, { 'V', "...-" }, { 'W', ".--" }, { 'X', "-..-" },
            { 'Y', "-.--" }, { 'Z', "--.." },
            { '0', "-----" }, { '1', ".----" }, { '2', "..---" }, { '3', "...--" }, { '4', "....-" },
            { '5', "....." }, { '6', "-...." }, { '7', "--..." }, { '8', "---.." }, { '9', "----." },
            { '.', ".-.-.-" }, { ',', "--..--" }, { '?', "..--.." }, { '/', "-..-." }, { '=', "-...-" },
            { '+', ".-.-." }, { '-', "-....-" }, { '@', ".--.-." }, { ':', "---..." }, { '\'', ".----." },
            { '(', "-.--." }, { ')', "-.--.-" }, { '"', ".-..-." }, { '!', "-.-.--" }, { '&', ".-..." },
        };

        /// <summary>
        /// Text to elements; characters without a code are left out.
        /// </summary>
        public static string TranslateCW(string text)
        {
            List<string> words = new List<string>();
            foreach (string word in (text ?? "").ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<string> letters = new List<string>();
                foreach (char c in word)
                {
                    string code;
                    if (Codes.TryGetValue(c, out code)) letters.Add(code);
                }
                if (letters.Count > 0) words.Add(string.Join(" ", letters));
            }
            return string.Join(" / ", words);
        }

        /// <summary>
        /// Elements to text; an element group without a letter is left out.
        /// </summary>
        public static string TranslateElements(string elements)
        {
            StringBuilder text = new StringBuilder();
            string[] words = (elements ?? "").Split('/');
            for (int w = 0; w < words.Length; w++)
            {
                foreach (string group in words[w].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    foreach (KeyValuePair<char, string> code in Codes)
                    {
                        if (code.Value == group) { text.Append(code.Key); break; }
                    }
                }
                if (w < words.Length - 1) text.Append(' ');
            }
            return text.ToString();
        }
    }
}
