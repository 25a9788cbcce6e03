using System.IO;
using System.Linq;
using NUnit.Framework;

namespace MySword.Tests
{
    public class DictionaryTests : ModuleTests
    {
        const string Config = "content.type=rtf\ntitle=Test Dictionary\nabbrev=TD\nversion.major=3\n";
        static readonly Topic[] topics = {
            new Topic(1, "Alpha", @"{\rtf1 First {\b meaning}\par}"),
            new Topic(2, "Alpha", @"{\rtf1 Second meaning\par}"),
            new Topic(3, "Beta", @"{\rtf1 See {\field{\*\fldinst HYPERLINK ""tw://[self]?tid=1""}{\fldrslt alpha}}\par}"),
            new Topic(4, "Gamma", "meta=_twmgc_\r\ntype=link\r\nid=3"),
            new Topic(5, "Picture", new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, "jpg") };

        string Convert(string config, params Topic[] topics)
        {
            var file = Modules.Create(Path.Combine(folder, "test.dct.twm"), config, topics);
            new MySword.TheWordDictionary2MySword.TheWordDictionary2MySword(file, false);
            return Path.Combine(folder, "test.dct.mybible");
        }

        [Test]
        public void ConvertsDictionaryWithLinksAndDetails()
        {
            var output = Convert(Config, topics);

            var words = Modules.Rows(output, "select word, data from dictionary order by relativeorder");
            Assert.That(words, Is.EqualTo(new[] {
                new object[] { "Alpha", "<p>First <strong>meaning</strong></p><hr><p>Second meaning</p>" },
                new object[] { "Beta", "<p>See <a class='dict' href='#dAlpha'>alpha</a></p>" },
                new object[] { "Gamma", "<p><a class='dict expand' href='dBeta'>Beta</a></p>" },
                new object[] { "Picture", "<img src='1.jpg'/>" } }));
            Assert.That(Modules.Rows(output, "select id, content from data").Single(), Is.EqualTo(new object[] { "1.jpg", new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 } }));
            var details = Modules.Rows(output, "select title, abbreviation, version, expanddictrefs, customcss from details").Single();
            Assert.That(details, Is.EqualTo(new object[] { "Test Dictionary", "TD", "3", 1L, System.DBNull.Value }));
            Assert.That(File.Exists(Path.Combine(folder, "test_lite.dct.mybible")), Is.False);
        }

        [Test]
        public void FollowsIdMapToModuleElsewhere()
        {
            var other = Modules.Create(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "other")).FullName, "words.dct.twm"), "abbrev=OW\n", new Topic(7, "Word", "{\\rtf1 word}"));
            File.WriteAllText(Path.Combine(folder, "TheWordIdMap.txt"), "words\t" + other + "\n");

            var output = Convert(Config, new Topic(1, "Link", @"{\rtf1 See {\field{\*\fldinst HYPERLINK ""tw://dct.words?tid=7""}{\fldrslt a word}}\par}"));

            Assert.That(Modules.Rows(output, "select data from dictionary").Single()[0], Is.EqualTo("<p>See <a class='dict' href='#d-OW Word'>a word</a></p>"));
        }

        [Test]
        public void FailsOnBrokenEntry()
        {
            // an RVF text item whose style the module never defines
            Assert.That(() => Convert("content.type=rvf\n", new Topic(1, "Broken", System.Text.Encoding.Latin1.GetBytes("0 1 0 0 0 0\r\ntext\r\n"))), Throws.Exception);
        }

        [Test]
        public void ExpandsMetaLinksAndWritesFontCSS()
        {
            Modules.Settings(settings =>
            {
                settings["Dictionary"]["ExpandMetaLink"] = true;
                settings["Dictionary"]["Fonts"] = "Semitic Modern";
                settings["Dictionary"]["FontClasses"] = "semmod";
            });
            var output = Convert(Config, topics.Append(new Topic(6, "Delta", @"{\rtf1{\fonttbl{\f0 Arial;}{\f1 Semitic Modern;}}\f1 abc\f0  def\par}")).ToArray());

            var words = Modules.Rows(output, "select word, data from dictionary where word in ('Gamma', 'Delta') order by relativeorder");
            Assert.That(words, Is.EqualTo(new[] {
                new object[] { "Gamma", "<p>See <a class='dict' href='#dAlpha'>alpha</a></p>" },
                new object[] { "Delta", "<p><span class='semmod'>abc</span> def</p>" } }));
            var details = Modules.Rows(output, "select expanddictrefs, customcss from details").Single();
            Assert.That(details, Is.EqualTo(new object[] { 0L, "@font-face{font-family:'semmod';src:url('semmod.ttf');} .semmod{font-family:'semmod';}" }));
        }

        [Test]
        public void WritesLiteStrongsModule()
        {
            Convert("content.type=rtf\ntitle=Strong\nabbrev=SG\nstrong=1\n",
                new Topic(1, "G1", @"{\rtf1 Alpha, the first letter \par{\b Total KJV Occurrences:} 3 {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=66.1.8""}{\fldrslt [vref]}}\par}"));

            var full = Path.Combine(folder, "test.dct.mybible");
            var lite = Path.Combine(folder, "test_lite.dct.mybible");
            Assert.That((string)Modules.Rows(full, "select data from dictionary").Single()[0], Does.Contain("<a class='bible' href='#b66.1.8'>Rev 1:8</a>"));
            Assert.That(Modules.Rows(lite, "select data from dictionary").Single()[0], Is.EqualTo("<p>Alpha, the first letter </p>"));
            Assert.That(Modules.Rows(lite, "select title, abbreviation from details").Single(), Is.EqualTo(new object[] { "Strong-Lite", "SG-Lite" }));
        }
    }
}
