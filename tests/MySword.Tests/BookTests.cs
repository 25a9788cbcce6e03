using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using NUnit.Framework;

namespace MySword.Tests
{
    public class BookTests : ModuleTests
    {
        const string Config = "content.type=rtf\ntitle=Test Book\nabbrev=TB\nversion.major=1\nversion.minor=2\nlang=english\n";
        static readonly byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

        string Convert(string config, params Topic[] topics)
        {
            var file = Modules.Create(Path.Combine(folder, "test.gbk.twm"), config, topics);
            new TheWordBook2MySword.TheWordBook2MySword(file);
            return Path.Combine(folder, "test.bok.mybible");
        }

        [Test]
        public void ConvertsBookWithLinksImagesAndDetails()
        {
            Modules.Create(Path.Combine(folder, "other.dct.twm"), "abbrev=OD\n", new Topic(7, "Word", "{\\rtf1 word}"));
            var output = Convert(Config,
                new Topic(1, "Intro", @"{\rtf1 Read {\field{\*\fldinst HYPERLINK ""tw://[self]?tid=2""}{\fldrslt the next}} or {\field{\*\fldinst HYPERLINK ""tw://dct.other.dct?tid=7""}{\fldrslt a word}}.\par}"),
                new Topic(2, "Hidden part", @"{\rtf1 Not {\b indexed}\par}", Hidden: 1),
                new Topic(3, "Picture", png, "png"));

            var journal = Modules.Rows(output, "select id, content, hidden from journal order by relativeorder");
            Assert.That(journal.Select(row => row[0]), Is.EqualTo(new[] { "Intro", "Hidden part", "Picture" }));
            Assert.That(journal[0][1], Is.EqualTo("<p>Read <a class='dict' href='#j Hidden part'>the next</a> or <a class='dict' href='#d-OD Word'>a word</a>.</p>"));
            Assert.That(journal[1][2], Is.EqualTo(1L));
            Assert.That(journal[2][1], Is.EqualTo("<img src='1.png'/>"));
            Assert.That(Modules.Rows(output, "select title from journalFTS").Select(row => row[0]), Is.EqualTo(new[] { "Intro", "Picture" }));
            Assert.That(Modules.Rows(output, "select id, filename, content from data").Single(), Is.EqualTo(new object[] { "1.png", "1.png", png }));
            var details = Modules.Rows(output, "select title, abbreviation, version, language from details").Single();
            Assert.That(details, Is.EqualTo(new object[] { "Test Book", "TB", "1.2", "eng" }));
        }

        [Test]
        public void ConvertsCompressedModule()
        {
            var data = new MemoryStream();
            using (var zlib = new ZLibStream(data, CompressionLevel.Optimal))
                zlib.Write(Encoding.Latin1.GetBytes(@"{\rtf1 Packed {\i text}\par}"));

            var output = Convert(Config + "compressed=1\n", new Topic(1, "Packed", data.ToArray()));

            Assert.That(Modules.Rows(output, "select content from journal").Single()[0], Is.EqualTo("<p>Packed <em>text</em></p>"));
        }

        [Test]
        public void RefusesSecureModule()
        {
            var output = Convert(Config + "secure=1\n", new Topic(1, "Locked", "{\\rtf1 locked}"));

            Assert.That(Modules.Rows(output, "select count(*) from sqlite_master").Single()[0], Is.EqualTo(0L));
        }

        [Test]
        public void DropsTopicRepeatedInOtherCase()
        {
            var output = Convert(Config, new Topic(1, "Same", @"{\rtf1 first}"), new Topic(2, "same", @"{\rtf1 second}"), new Topic(3, "Other", @"{\rtf1 third}"));

            Assert.That(Modules.Rows(output, "select id, content from journal order by relativeorder"), Is.EqualTo(new[] {
                new object[] { "Same", "<p>first</p>" }, new object[] { "Other", "<p>third</p>" } }));
            Assert.That(Modules.Rows(output, "select title from journalFTS").Select(row => row[0]), Is.EqualTo(new[] { "Same", "Other" }));
        }

        [Test]
        public void FailsOnBrokenEntry()
        {
            // an RVF text item whose style the module never defines
            Assert.That(() => Convert("content.type=rvf\n", new Topic(1, "Broken", Encoding.Latin1.GetBytes("0 1 0 0 0 0\r\ntext\r\n"))), Throws.Exception);
        }

        [Test]
        public void ConvertsRVFEntry()
        {
            // text styles 0 normal, 1 bold, 2 red, 3 a jump link; a centred paragraph style; a bulleted list style
            var rvf = "StyleName\u0006\u0006Normal\r\nStyleName\u0006\u0004Bold fsBold\r\nStyleName\u0006\u0003Red Color\u0007\u0005clRed\r\n" +
                "StyleName\u0006\u0004Link Jump Color\u0007\u0006clBlue\r\nParagraph Style rvaLeft\r\nParagraph Style rvaCenter\r\n" +
                "List Style StyleName\u0006\u0007Bullets Symbol\r\n-9 0 0 0 0 0 7\r\n" +
                "0 1 2 0 0 0\r\nCentred \r\n1 1 -1 0 0 0\r\nbold\r\n0 1 -1 4 0 0\r\nnext line \r\n2 1 -1 0 0 0\r\nred\r\n" +
                "-11 1 -1 0 0 0 1 0\r\n0 1 -1 0 0 0\r\nitem\r\n" +
                "0 1 1 0 0 0\r\nSee \r\n3 1 -1 0 0 0 \"tw://bible.*?id=43.3.16\"\r\nJohn 3:16\r\n";

            var output = Convert("content.type=rvf\n", new Topic(1, "Styled", Encoding.Latin1.GetBytes(rvf)));

            Assert.That(Modules.Rows(output, "select content from journal").Single()[0], Is.EqualTo("<p style='text-align:center'>Centred <strong>bold</strong>" +
                "<br/>next line <span style='color:#FF0000'>red</span></p><ul><li>item</li></ul><p>See <a class='bible' href='#b43.3.16'>John 3:16</a></p>"));
        }

        [Test, SetCulture("de-DE")]
        public void ConvertsRVFFontSizes()
        {
            // text style 0 stored at ten points, 1 at twelve
            var rvf = "StyleName\u0006\u0006Normal Size\u00C4\u0009\r\nStyleName\u0006\u0005Large Size\u00B8\u000B\r\n" +
                "-9 0 0 0 0 0 7\r\n0 1 0 0 0 0\r\nText \r\n1 1 -1 0 0 0\r\nlarge\r\n";

            var output = Convert("content.type=rvf\n", new Topic(1, "Sized", Encoding.Latin1.GetBytes(rvf)));

            Assert.That(Modules.Rows(output, "select content from journal").Single()[0], Is.EqualTo("<p>Text <span style='font-size:1.2em'>large</span></p>"));
        }

        [TestCase(1)]
        [TestCase(3)]
        public void ConvertsThroughOfficeSuite(int groupCount)
        {
            Modules.Settings(settings =>
            {
                settings["RTF2HTMLViaOpenOffice"]["Enabled"] = true;
                settings["RTF2HTMLViaOpenOffice"]["GroupCount"] = groupCount;
            });
            const string colours = @"{\rtf1{\colortbl;\red0\green0\blue0;\red0\green0\blue255;}";

            var output = Convert(Config,
                new Topic(1, "One", colours + @"\pard One {\cf2 blue}\par}"),
                new Topic(2, "Two", colours + @"\pard Two {\field{\*\fldinst HYPERLINK ""tw://[self]?tid=1""}{\fldrslt first}}\par}"),
                new Topic(3, "Three", colours + @"\pard Three\par}"));

            var journal = Modules.Rows(output, "select content from journal order by relativeorder").Select(row => (string)row[0]).ToArray();
            Assert.That(journal, Has.Length.EqualTo(3));
            Assert.That(journal[0], Does.Match(@"^<p[^>]*>\s*One <span class='_0000ff'>blue</span></p>\s*$"));
            Assert.That(journal[1], Does.Match(@"^<p[^>]*>\s*Two <a class='dict' href='#j One'>first</a></p>\s*$"));
            Assert.That(journal[2], Does.Match(@"^<p[^>]*>\s*Three</p>\s*$"));
            Assert.That(Modules.Rows(output, "select customcss from details").Single()[0], Is.EqualTo("._0000ff{color:#0000ff;}\n"));
        }
    }
}
