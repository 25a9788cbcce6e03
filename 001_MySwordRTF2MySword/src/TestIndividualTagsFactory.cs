/*
 * Supplies NUnit cases that pair a fragment of RTF with the HTML it must convert to, covering
 * inline formatting, escapes, Unicode, hyperlink fields, verse references, indents, headings,
 * Semitic font spans and tables. Each TestCaseData carries one input string and sets its expected
 * result through Returns. Most expectations wrap text in <p> and omit empty paragraphs; the
 * closing quotes and inline plain-text references expect bare text. Two cases are marked Ignore,
 * so NUnit skips them without checking their results.
 */
using System.Collections;
using NUnit.Framework;

namespace MySword.RTF2MySword
{
    public class TestIndividualTagsFactory
    {
        /// <summary>
        /// Static, so NUnit reads it without an instance; the iterator rebuilds the cases on every
        /// enumeration.
        /// </summary>
        public static IEnumerable TestCases
        {
            // The last cases cover tables: \trowd with \cellx opens a row, each \cell closes a td,
            // \row closes the tr, the line break between rows survives as \r\n, and a \pard
            // without \intbl after the last row closes the table before the next <p>.
            get
            {
                // A lone \par has no text, so no empty <p> is expected.
                yield return new TestCaseData(@"\par").Returns(@"");
                yield return new TestCaseData(@"{\i italic}").Returns("<p><em>italic</em></p>");
                yield return new TestCaseData(@"{\b bold}").Returns("<p><strong>bold</strong></p>");
                // The trailing colon is expected after </strong>, outside the bold run.
                yield return new TestCaseData(@"{\b bold:}").Returns("<p><strong>bold</strong>:</p>");
                // Nested groups nest the tags with the outer \b outermost, and the colon still
                // ends up outside both.
                yield return new TestCaseData(@"{\b {\i bold-italic:}}").Returns("<p><strong><em>bold-italic</em></strong>:</p>");
                // Here \bi yields both tags, but the colon stays inside them, unlike the
                // nested-group case.
                yield return new TestCaseData(@"{\bi bold-italic:}}").Returns("<p><strong><em>bold-italic:</em></strong></p>");
                // Escaped braces are dropped instead of being emitted as literal braces.
                yield return new TestCaseData(@"\{curly\}").Returns(@"<p>curly</p>");
                yield return new TestCaseData(@"\u1488\u1489").Returns(@"<p>אב</p>");

                // *Bookmarks*
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://[self]?H1""}{\fldrslt H1}}").Returns(@"<p><a class='dict' href='#dH1'>H1</a></p>");
                // The bracketed target picks class and href prefix: [self] gives class dict with
                // #d, [strong] gives class strong with #s, each followed by the query value H1.
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://[strong]?H1""}{\fldrslt H1}}").Returns(@"<p><a class='strong' href='#sH1'>H1</a></p>");
                yield return new TestCaseData(@"\{{\field{\*\fldinst HYPERLINK ""tw://[strong]?H1""}{\fldrslt H1}}\}").Returns(@"<p><a class='strong' href='#sH1'>H1</a></p>");
                // Expects the link rebuilt from the txt value, discarding the field result Od.;
                // marked Ignore, as is the bold variant below.
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://*.*?txt=Odyssey""}{\fldrslt Od.}}").Returns(@"<p><a class='dict' href='#dOdyssey'>Odyssey</a></p>").Ignore("another version: the converter builds a ref link with the link's text");
                yield return new TestCaseData(@"{\b {\field{\*\fldinst HYPERLINK ""tw://*.*?txt=Odyssey""}{\fldrslt Od.}}}").Returns(@"<p><strong><a class='dict' href='#dOdyssey'>Odyssey</a></strong></p>").Ignore("another version: the converter builds a ref link with the link's text");

                // *Verse References*
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2.3""}{\fldrslt\cf2 [vref]}}").Returns(@"<p><a class='bible' href='#b1.2.3'>Gen 2:3</a></p>");
                // id is book.chapter.verse with an optional end; the href is b plus the raw id,
                // and the [vref] placeholder becomes a formatted reference, so 1.2.3-7 gives Gen
                // 2:3-7.
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2.3-7""}{\fldrslt\cf2 [vref]}}").Returns(@"<p><a class='bible' href='#b1.2.3-7'>Gen 2:3-7</a></p>");
                // Fewer id parts shorten the text: 1.2 gives Gen 2, and 1 alone gives just Gen.
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2""}{\fldrslt\cf2 [vref]}}").Returns(@"<p><a class='bible' href='#b1.2'>Gen 2</a></p>");
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2-7""}{\fldrslt\cf2 [vref]}}").Returns(@"<p><a class='bible' href='#b1.2-7'>Gen 2-7</a></p>");
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1""}{\fldrslt\cf2 [vref]}}").Returns(@"<p><a class='bible' href='#b1'>Gen</a></p>");
                // Full start and end ids collapse shared parts: 1.2.3-1.2.4 shares book and
                // chapter, so only verse 4 follows the dash; a new chapter gives 3:4, a new book
                // Exo 2:4.
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2.3-1.2.4""}{\fldrslt [vref]}}").Returns(@"<p><a class='bible' href='#b1.2.3-1.2.4'>Gen 2:3-4</a></p>");
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2.3-1.3.4""}{\fldrslt [vref]}}").Returns(@"<p><a class='bible' href='#b1.2.3-1.3.4'>Gen 2:3-3:4</a></p>");
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2.3-2.2.4""}{\fldrslt [vref]}}").Returns(@"<p><a class='bible' href='#b1.2.3-2.2.4'>Gen 2:3-Exo 2:4</a></p>");
        
                // With book 0 the href and text come from the field result instead, with Ge turned
                // into Gen and the rest kept, so the href is #bGen 2.
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=0.2.3""}{\fldrslt Ge 2}}").Returns(@"<p><a class='bible' href='#bGen 2'>Gen 2</a></p>");
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=0.2.3""}{\fldrslt Ge 2:3}}").Returns(@"<p><a class='bible' href='#bGen 2:3'>Gen 2:3</a></p>");
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=0.2.3""}{\fldrslt Ge 2-3}}").Returns(@"<p><a class='bible' href='#bGen 2-3'>Gen 2-3</a></p>");
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=0.2.3""}{\fldrslt Ge 2:1-3:2}}").Returns(@"<p><a class='bible' href='#bGen 2:1-3:2'>Gen 2:1-3:2</a></p>");
                // The second abbreviation, Ex, is left as written; only the leading Ge changes.
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=0.2.3""}{\fldrslt Ge 2:1-Ex 3:2}}").Returns(@"<p><a class='bible' href='#bGen 2:1-Ex 3:2'>Gen 2:1-Ex 3:2</a></p>");

                // An underlined \cf11 group holding Book_chapter:verse becomes a bible link: the
                // underscore turns into a space and the reference into an id, so Gen_1:2 gives
                // #b1.1.2.
                yield return new TestCaseData(@" {\cf11\ul Gen_1:2}").Returns(@"<p><a class='bible' href='#b1.1.2'>Gen 1:2</a></p>");
                yield return new TestCaseData(@" {\cf11\ul Gen_1:2-7}").Returns(@"<p><a class='bible' href='#b1.1.2-7'>Gen 1:2-7</a></p>");
                yield return new TestCaseData(@" {\cf11\ul Gen_2}").Returns(@"<p><a class='bible' href='#b1.2'>Gen 2</a></p>");
                yield return new TestCaseData(@" {\cf11\ul Gen_2-7}").Returns(@"<p><a class='bible' href='#b1.2-7'>Gen 2-7</a></p>");
                yield return new TestCaseData(@" {\cf11\ul Gen}").Returns(@"<p><a class='bible' href='#b1'>Gen</a></p>");
                // A digit-led abbreviation also matches: 2Ki gives book 12.
                yield return new TestCaseData(@" {\cf11\ul 2Ki_5:12}").Returns(@"<p><a class='bible' href='#b12.5.12'>2Ki 5:12</a></p>");

                // *Autodetection*
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2.3|_AUTODETECT_|""}{\fldrslt Gen. 2:3}}").Returns(@"<p><a class='bible' href='#b1.2.3'>Gen. 2:3</a></p>");
                // With |_AUTODETECT_| after the id, the link text is the field result as written,
                // Gen. 2:3-4, and the marker is left out of the href.
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2.3-1.2.4|_AUTODETECT_|""}{\fldrslt Gen. 2:3-4}}").Returns(@"<p><a class='bible' href='#b1.2.3-1.2.4'>Gen. 2:3-4</a></p>");
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=1.2.3-1.3.4|_AUTODETECT_|""}{\fldrslt Gen. 2:3-3:4}}").Returns(@"<p><a class='bible' href='#b1.2.3-1.3.4'>Gen. 2:3-3:4</a></p>");
                // \plain, \f1, \fs20 and \cf2 inside the result leave no trace in the link text,
                // and a verse part of 0 stays in the href.
                yield return new TestCaseData(@"{\field{\*\fldinst HYPERLINK ""tw://bible.*?id=19.92.0|_AUTODETECT_|""}{\fldrslt \plain \f1\fs20\cf2 Psalm 92}}").Returns(@"<p><a class='bible' href='#b19.92.0'>Psalm 92</a></p>");



                // \plain ends the italic run begun by \i, closing </em>; since the first space
                // after a control word is only its delimiter, \fs20 followed by two spaces leaves
                // one.
                yield return new TestCaseData(@"The effect produced--\plain \f0\i\fs20 the heaven and the earth,\plain \f0\fs20  that is, the world\plain").Returns(@"<p>The effect produced--<em>the heaven and the earth,</em> that is, the world</p>");

                // Special tags tested so that they're not in TestIgnoredTags which are ignored completely in the converter.
                // The consequence of this if that these tags always needs to be tested.

                // 2012-02-05: Rounded quotes
                yield return new TestCaseData(@"\ldblquote").Returns("<p>“</p>");
                // The closing quotes are expected as bare characters with no <p>, unlike the
                // opening ones.
                yield return new TestCaseData(@"\rdblquote").Returns("”");
                yield return new TestCaseData(@"\lquote").Returns("<p>‘</p>");
                yield return new TestCaseData(@"\rquote").Returns("’");

                // 2012-02-05: Deal with multiple multiple special chars in a group
                yield return new TestCaseData(@"\'b1\'b2").Returns("<p>±²</p>"); // plus minus and squared

                // \li is scaled by 1/200 into em, so 250 gives 1.25em and 500 gives 2.5em; each
                // \par closes a paragraph carrying the current indent.
                yield return new TestCaseData(@"\par \li250 1. One\par \li250 2. Two\par \li500 a. Sub one\par").Returns("<p style='margin-left:1.25em'>1. One</p><p style='margin-left:1.25em'>2. Two</p><p style='margin-left:2.5em'>a. Sub one</p>");
                // Text before any \li gets no style, and \pard clears the indent, so Next par is a
                // plain <p>.
                yield return new TestCaseData(@"\par List:\par \li250 1. One\par \li250 2. Two\par \li500 a. Sub one\par \pard Next par").Returns("<p>List:</p><p style='margin-left:1.25em'>1. One</p><p style='margin-left:1.25em'>2. Two</p><p style='margin-left:2.5em'>a. Sub one</p><p>Next par</p>");

                // A plain-text reference such as Joh_3:16 becomes a link with no RTF markup around
                // it, and the result expects no surrounding <p>.
                yield return new TestCaseData(@"Check this Joh_3:16 out.").Returns("Check this <a class='bible' href='#b43.3.16'>Joh 3:16</a> out.");
                // Jam is shown as Jas in the link text, while the href uses book 59.
                yield return new TestCaseData(@"Check this Jam_3:16 out.").Returns("Check this <a class='bible' href='#b59.3.16'>Jas 3:16</a> out.");

                // Don't linkify within <a> tags
                yield return new TestCaseData(@"Check this <a class='bible' href='#b43.3.16'>Joh_3:16</a> out.").Returns("Check this <a class='bible' href='#b43.3.16'>Joh_3:16</a> out.");
                
                // Assume appendix_a, already worked on previously
                yield return new TestCaseData(@"Check this John_3:16 out.").Returns("Check this John_3:16 out.");

                // Check header support and that it works even if there's formatting in the start of the header
                yield return new TestCaseData(@"\s1\b\i Lexicon Format\par").Returns("<h1><em>Lexicon Format</em></h1>");

                // \s3 turns the paragraph into <h3>, with \keepn, \sb, \sa, \qj and \fs leaving no
                // mark. The font table names f1, f2 and f3 Semitic Early, Modern and Middle, and
                // text in them is expected in spans of class semear, semmod and semmid, closed
                // when \f0 returns.
                yield return new TestCaseData(@"{\rtf1\ansi\ansicpg1252\deff0\deflang1033{\fonttbl{\f0\fnil Times New Roman;}{\f1\fttruetype\fcharset2 Semitic Early;}{\f2\fttruetype\fcharset2 Semitic Modern;}{\f3\fttruetype\fcharset2 Semitic Middle;}}
\pard\keepn\s3\sb240\sa60\qj\b\fs24 The original Hebrew\par
\pard\qj\cf1\b0\fs20 The word \f2 lle\f0  would have been written as \f1 lle\f0  in the Early Hebrew script (over 3200 years ago) or as \f3 lle\f0  in the Middle Hebrew script (between 3200 and 2500 years ago).").Returns(@"<h3>The original Hebrew</h3><p>The word <span class='semmod'>lle</span> would have been written as <span class='semear'>lle</span> in the Early Hebrew script (over 3200 years ago) or as <span class='semmid'>lle</span> in the Middle Hebrew script (between 3200 and 2500 years ago).</p>");

                // Source line breaks after \par appear as \r\n at the start of the next <p>. A \b
                // run keeps its inner spaces, as in <strong> Stand </strong>, while \fs16 and
                // \fs20 around AB produce no tags.
                yield return new TestCaseData(@"{\rtf1\ansi\ansicpg1252\deff0\deflang1033{\fonttbl{\f0\fnil Times New Roman;}{\f1\fnil\fcharset2 Semitic Early;}{\f2\fnil\fcharset2 Semitic Modern;}}
\viewkind4\uc1\pard\nowidctlpar\qj\tx540\tx1260\b\f0\fs20 Strongs #1: AHLB#: 1002-A (N)\par
\par
1002) \f1 Ba%\b0\f0  (\f2 Ba%\f0  \fs16 AB\fs20 )\b  \b0 ac:\b  Stand \b0 co:\b  Pole \b0 ab:\b  ?: \b0 The pictograph \f1 a\f0  represents strength, the \f1 b\f0  represents the tent.").Returns("<p>\r\n<strong>Strongs #1: AHLB#: 1002-A (N)</strong></p><p>\r\n1002) <span class='semear'>Ba%</span> (<span class='semmod'>Ba%</span> AB) ac:<strong> Stand </strong>co:<strong> Pole </strong>ab:<strong> ?: </strong>The pictograph <span class='semear'>a</span> represents strength, the <span class='semear'>b</span> represents the tent.</p>");

                // Basic table generation
                yield return new TestCaseData(@"\trowd\trgaph108\trleft-108\cellx1530\cellx7164\pard\intbl\i0\fs20 Col1\cell\b0 Col2\cell\row
\trowd\trgaph108\trleft-108\cellx1530\cellx7164\intbl data 1\cell\b0 data 2\cell\row").Returns("<table><tr><td>Col1</td><td>Col2</td></tr>\r\n<tr><td>data 1</td><td>data 2</td></tr></table>");
    
                // Beginning of table generation
                yield return new TestCaseData(@"\s1\b\i Lexicon Format\par
\trowd\trgaph108\trleft-108\cellx1530\cellx7164\pard\intbl\i0\fs20 Col1\cell\b0 Col2\cell\row
\trowd\trgaph108\trleft-108\cellx1530\cellx7164\intbl data 1\cell\b0 data 2\cell\row
\pard Hello\par").Returns("<h1><em>Lexicon Format</em></h1><table><tr><td>Col1</td><td>Col2</td></tr>\r\n<tr><td>data 1</td><td>data 2</td></tr>\r\n</table><p>Hello</p>");

            }
        }
    }
}
