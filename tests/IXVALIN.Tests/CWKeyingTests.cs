using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// CWKeying's translation rules: the "Elements" the Kenwood drivers post for keyed CW text.
    /// </summary>
    public class CWKeyingTests
    {
        [Theory]
        [InlineData("CQ DE", "-.-. --.-  -.. .")]              // one space between letters, two between words
        [InlineData("cq  de ", "-.-. --.-  -.. .")]            // any case; runs of spaces are one gap
        [InlineData("5NN ~ TU?", "..... -. -.  - ..- ..--..")] // numbers and punctuation; no code: left out
        [InlineData("", "")]
        public void TranslatesTextToElements(string text, string elements)
        {
            Assert.Equal(elements, CWKeying.TranslateCW(text));
        }

        [Theory]
        [InlineData("-.-. --.-  -.. .", "CQ DE")]
        [InlineData("-.-. ........ --.-   -.. . ", "CQ DE")]     // a group without a character is left out
        public void TranslatesElementsBackToText(string elements, string text)
        {
            Assert.Equal(text, CWKeying.TranslateElements(elements));
        }
    }
}
