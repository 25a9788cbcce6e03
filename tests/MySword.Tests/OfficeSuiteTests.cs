using System.Collections.Generic;
using MySword.RTF2MySword;
using NUnit.Framework;

namespace MySword.Tests
{
    public class OfficeSuiteTests
    {
        const string Header = @"{\rtf1\ansi\deff0{\fonttbl{\f0 Times New Roman;}}{\colortbl;\red0\green0\blue0;\red153\green0\blue0;}";

        static RTF2MySwordHTML NewConverter()
        {
            var converter = new RTF2MySwordHTML();
            converter.rtfOO2MySword.CleanFonts = true;
            converter.rtfOO2MySword.ThemeColor = true;
            return converter;
        }

        [Test]
        public void ConvertsTextWithColourListAndLink()
        {
            var converter = NewConverter();

            var html = converter.ConvertRTF2MySwordViaOpenOffice(Header + @"\pard A {\cf2 red} word and {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=43.3.16""}{\fldrslt [vref]}}.\par
\pard\fi-360\li720{\pntext\f0 \'95\tab}{\*\pn\pnlvlblt\pnf0\pnindent360{\pntxtb\'95}}First item\par
{\pntext\f0 \'95\tab}Second item\par}");

            Assert.That(html, Does.Contain("<span class='_990000'>red</span>"));
            Assert.That(html, Does.Contain("<a class='bible' href='#b43.3.16'>Joh 3:16</a>"));
            Assert.That(html, Does.Match(@"<ul>\s*<li>"));
            Assert.That(converter.rtfOO2MySword.getCustomCSS(), Is.EqualTo("._990000{color:@red;}\n"));
        }

        [Test]
        public void ConvertsBookNameLinkAndCapsUntilPlain()
        {
            var html = NewConverter().ConvertRTF2MySwordViaOpenOffice(Header + @"\pard See {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=0.2.3""}{\fldrslt Ge 2:3}}.\par
\pard\b\caps loud \plain quiet\par}");

            Assert.That(html, Does.Contain("<a class='bible' href='#bGen 2:3'>Gen 2:3</a>"));
            Assert.That(html, Does.Contain("<b>LOUD </b>quiet"));
        }

        [Test]
        public void ConvertsBatchIntoOnePartPerEntry()
        {
            var converter = NewConverter();
            var entries = new List<Entry> {
                new Entry { key = "one", content = Header + @"\pard Before\par\pard\fi-360\li360{\listtext\f0 \'95\tab}First item\par{\listtext\f0 \'95\tab}Second item\par\pard After\par}" },
                new Entry { key = "two", content = Header + @"\pard Second {\b entry}\par}" } };

            converter.ConvertRTF2MySwordViaOpenOffice(entries);

            Assert.That(entries[0].content, Does.Contain("<ul><li>First item</li> <li>Second item</li> </ul>"));
            Assert.That(entries[0].content, Does.Not.Contain("Second <b>entry</b>").And.Not.Contain(converter.rtfOO2MySword.OPENOFFICE_BREAK));
            Assert.That(entries[1].content, Does.Contain("Second <b>entry</b>").And.Not.Contain("item"));
        }
    }
}
