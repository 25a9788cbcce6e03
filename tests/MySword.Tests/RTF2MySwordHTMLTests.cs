using MySword.RTF2MySword;
using NUnit.Framework;

namespace MySword.Tests
{
    public class RTF2MySwordHTMLTests
    {
        static string Convert(string rtf)
        {
            var converter = new RTF2MySwordHTML("Semitic Early,Semitic Modern,Semitic Middle", "semear,semmod,semmid");
            return converter.ConvertRTF2MySword(rtf);
        }

        [TestCaseSource(typeof(TestIndividualTagsFactory), nameof(TestIndividualTagsFactory.TestCases))]
        [TestCaseSource(typeof(TestIgnoredTagsFactory), nameof(TestIgnoredTagsFactory.TestCases))]
        [TestCaseSource(typeof(TestFullStrongsRTFFactory), nameof(TestFullStrongsRTFFactory.TestCases))]
        public string ConvertsRTF(string rtf)
        {
            return Convert(rtf);
        }

        [Test]
        public void EndsItalicInsideBold()
        {
            Assert.That(Convert(@"\b Bold \i both\i0  bold\b0  plain\par Next\par"), Is.EqualTo("<p><strong>Bold <em>both</em> bold</strong> plain</p><p>Next</p>"));
        }
    }
}
