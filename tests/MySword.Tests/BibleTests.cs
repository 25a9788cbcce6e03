using System.IO;
using System.Linq;
using NUnit.Framework;

namespace MySword.Tests
{
    public class BibleTests : ModuleTests
    {
        [Test]
        public void ConvertsNewTestamentWithDetails()
        {
            var verses = Enumerable.Range(1, 7957).Select(n => "Verse " + n).ToArray();
            verses[0] = "The book of the <font color='#ff0000'>generation</font> of Jesus Christ";
            var file = Path.Combine(folder, "kjv.nt");
            File.WriteAllLines(file, verses.Concat(new[] {
                "short.title=KJVT", "description=King James Test", "version.major=2", "version.minor=1", "lang=en",
                @"verse.rule=""<b>$1</b>"" ""\*(.+?)\*""", @"about={\rtf1 A {\b test}\", "Bible}", "custom.css=.red{color:#c00;}" }));

            new TheWordBible2MySword.TheWordBible2MySword(file);

            var output = Path.Combine(folder, "kjv.bbl.mybible");
            // the rows of verses 23146 to 31102 (vacuum numbers their rowids anew)
            var rows = Modules.Rows(output, "select Book, Chapter, Verse, Scripture from Bible order by rowid");
            Assert.That(rows, Has.Count.EqualTo(7957));
            Assert.That(rows[0], Is.EqualTo(new object[] { 40L, 1L, 1L, "The book of the <span class='red'>generation</span> of Jesus Christ" }));
            Assert.That(rows[7956], Is.EqualTo(new object[] { 66L, 22L, 21L, "Verse 7957" }));
            var details = Modules.Rows(output, "select Title, Description, Abbreviation, Comments, Version, Language, OT, NT, VerseRules, CustomCSS from Details").Single();
            Assert.That(details, Is.EqualTo(new object[] { "King James Test", "King James Test", "KJVT", "<p>A <strong>test</strong> Bible</p>",
                "2.1", "en", 0L, 1L, "<b>$1</b>\t\\*(.+?)\\*", ".red{color:#c00;}" }));
        }

        [Test]
        public void RefusesEncryptedBible()
        {
            var file = Path.Combine(folder, "kjv.ntx");
            File.WriteAllText(file, "secret");

            new TheWordBible2MySword.TheWordBible2MySword(file);

            Assert.That(Directory.GetFiles(folder), Is.EqualTo(new[] { file }));
        }
    }
}
