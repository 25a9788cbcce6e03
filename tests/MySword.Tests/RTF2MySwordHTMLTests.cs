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
    }
}
