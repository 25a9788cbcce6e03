/*
 * Supplies NUnit cases whose RTF input is made only of header groups, table-layout words or
 * formatting resets, each paired through Returns with the HTML expected from it. Every case
 * expects an empty string except the hard-space control \~, which expects &nbsp;. Font tables,
 * colour tables, list tables, stylesheets and generator groups appear alone and combined, both on
 * one line and spread over several.
 */
using System.Collections;
using NUnit.Framework;

namespace MySword.RTF2MySword
{
    /// <summary>
    /// Holds no state; its one member is the static case source.
    /// </summary>
    public class TestIgnoredTagsFactory
    {
        /// <summary>
        /// Static, so NUnit can enumerate it without an instance; each Returns value becomes the
        /// expected result that NUnit compares with the test method's return value.
        /// </summary>
        public static IEnumerable TestCases
        {
            get
            {
                // A lone \plain reset has no text of its own, so nothing is expected.
                yield return new TestCaseData(@"\plain").Returns(@"");

                // Users should never set hard spaces in a non-plaintext format in a dictionary.
                // EXCEPT if the person adds semnatic markup like bold etc. In which case we then interprettit as hardspace.
                yield return new TestCaseData(@"\~").Returns("&nbsp;");

                yield return new TestCaseData(@"{\rtf1\ansi\ansicpg0\uc1\deff0\deflang0\deflangfe0}").Returns(@"");
                yield return new TestCaseData(@"{\fonttbl{\f0\fnil\fcharset1 Tahoma;}}").Returns(@"");

                // Several font entries, each in its own group, still expect nothing.
                yield return new TestCaseData(@"{\fonttbl{\f0\fnil\fcharset1 Tahoma;}{\f1\fdecor Symbol;}{\f2\fswiss Helv;}}").Returns(@"");

                // Colour table whose first entry is empty, shown by the leading semicolon; every
                // entry is expected to be dropped.
                yield return new TestCaseData(@"{\colortbl;\red0\green0\blue0;\red0\green0\blue255;\red0\green255\blue255;\red0\green255\blue0;\red255\green0\blue255;\red255\green0\blue0;\red255\green255\blue0;\red255\green255\blue255;\red0\green0\blue128;\red0\green128\blue128;\red0\green128\blue0;\red128\green0\blue128;\red128\green0\blue0;\red128\green128\blue0;\red128\green128\blue128;\red192\green192\blue192;}").Returns(@"");

                // Header, font table and colour table in one input, so each group must be dropped
                // even when it follows another.
                yield return new TestCaseData(@"{\rtf1\ansi\ansicpg0\uc1\deff0\deflang0\deflangfe0{\fonttbl{\f0\fnil\fcharset1 Tahoma;}}{\colortbl;\red0\green0\blue0;\red0\green0\blue255;\red0\green255\blue255;\red0\green255\blue0;\red255\green0\blue255;\red255\green0\blue0;\red255\green255\blue0;\red255\green255\blue255;\red0\green0\blue128;\red0\green128\blue128;\red0\green128\blue0;\red128\green0\blue128;\red128\green0\blue0;\red128\green128\blue0;\red128\green128\blue128;\red192\green192\blue192;}").Returns(@"");

                // Row and cell layout words such as \cellx, \clvertalc and \intbl, with no cell
                // text and no \cell or \row, expect no output at all.
                yield return new TestCaseData(@"\trgaph30\trleft0\itap1\trpaddl15\trpaddt15\trpaddr15\trpaddb15\trpaddfl3\trpaddft3\trpaddfr3\trpaddfb3\trspdl15\trspdr15\trspdfl3\trspdfr3\trspdt15\trspdft3\trspdb15\trspdfb3\trwWidth5000\trftsWidth2\richviewtbw-100\clftsWidth1\richviewcbw0\richviewcbh0\clcbpat-1\clvertalc\cellx4470\clftsWidth1\richviewcbw0\richviewcbh0\clcbpat-1\clvertalc\cellx8955\pard\intbl\itap1").Returns(@"");

                // Includes \*\listtable and \*\listoverridetable destinations spread over several
                // lines; their nested groups and hex escapes are expected to vanish along with
                // them.
                yield return new TestCaseData( @"{\rtf1\ansi\ansicpg0\uc1\deff0\deflang0\deflangfe0{\fonttbl{\f0\fnil Arial;}{\f1\fnil Tahoma;}{\f2\fnil Georgia;}{\f3\fnil\fcharset0 Times New Roman;}{\f4\fnil\fcharset0 Arial;}}{\colortbl;\red0\green0\blue0;\red0\green0\blue255;\red0\green255\blue255;\red0\green255\blue0;\red255\green0\blue255;\red255\green0\blue0;\red255\green255\blue0;\red255\green255\blue255;\red0\green0\blue128;\red0\green128\blue128;\red0\green128\blue0;\red128\green0\blue128;\red128\green0\blue0;\red128\green128\blue0;\red128\green128\blue128;\red192\green192\blue192;}{\*\listtable{\list\listtemplateid1251425896\listsimple1
{\listlevel\levelnfc23\leveljc0\li0\fi0\jclisttab\tx150{\leveltext\'01\'b7;}{\levelnumbers;}\f0\fs16}
\listid745167885}
}
{\*\listoverridetable
{\listoverride\listid745167885\listoverridecount0\ls1}
}
").Returns(@"");

                // Line breaks between the font entries are dropped together with the table.
                yield return new TestCaseData(@"{\fonttbl
{\f0\fnil\fcharset0\fprq2 Arial;}
{\f1\froman\fcharset0\fprq2 Georgia;}
{\f2\fnil\fcharset0\fprq2 Georgia;}
{\f3\froman\fcharset2\fprq2 Symbol;}}").Returns(@"");

                // Adds \stylesheet and \*\generator groups; their text, such as [Normal], is not
                // emitted.
                yield return new TestCaseData(@"{\rtf1\ansi\ansicpg1252\uc1\deff0{\fonttbl
{\f0\fnil\fcharset0\fprq2 Arial;}
{\f1\froman\fcharset0\fprq2 Georgia;}
{\f2\fnil\fcharset0\fprq2 Georgia;}
{\f3\froman\fcharset2\fprq2 Symbol;}}
{\colortbl;\red0\green0\blue0;\red216\green216\blue216;\red0\green0\blue0;\red0\green128\blue0;}
{\stylesheet{\s0\itap0\nowidctlpar\f0\fs24 [Normal];}{\*\cs10\additive Default Paragraph Font;}}
{\*\generator TX_RTF32 16.0.534.502;}").Returns(@"");

            }
        }
    }
}
