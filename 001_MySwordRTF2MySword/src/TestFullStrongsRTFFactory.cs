using System.Collections;
using NUnit.Framework;

namespace MySword.RTF2MySword
{
	/// <summary>
	/// Supplies NUnit test cases that pair a Strong's dictionary entry in RTF with the exact HTML
	/// the converter must produce; the expected strings are compared whole, so any change in
	/// spacing or markup breaks a case.
	/// </summary>
	public class TestFullStrongsRTFFactory
	{
		/// <summary>
		/// Yields one TestCaseData per entry; a consuming test reads the input from the case and
		/// checks its return value against Returns, so the property must stay static and
		/// enumerable.
		/// </summary>
		public static IEnumerable TestCases
		{
			get
			{
				yield return new TestCaseData(@"\pard\sb40\cf3\f0 - Original: {\f2 \u1488?\u1489?}\par\cf3\f0 - Transliteration: \cf0{\b 'ab (Aramaic)}\par\cf3\f0 - Phonetic: \cf0{\b ab}\par\cf3\f0 - Definition:\cf0 \uc0  \par\li260{\b\fs20\ 1.} father \par\sb200\cf3\f0\li0 - Origin:\cf0  corresponding to {\field{\*\fldinst HYPERLINK ""tw://[self]?H1""}{\fldrslt H1}}\pard\sb40\par\cf3\f0\li0 - TWOT entry:\cf0  2553\par\cf3\f0\li0 - Part(s) of speech:\cf0  Noun Masculine \par\par\cf3\f0\li0 - Strong's:\cf0  (Chaldee); corresponding to {\field{\*\fldinst HYPERLINK ""tw://[self]?H1""}{\fldrslt\cf2 H1}}: - father. \par\sb80 {\b Total KJV Occurrences:} 9 \par\sb10\sa10\li0  {\b\'95 }father, 6\par\f0\sb10\sa10\li180  {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=27.5.2""}{\fldrslt\cf2 [vref]}}; {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=27.5.11""}{\fldrslt\cf2 [vref]}}(3); {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=27.5.13""}{\fldrslt\cf2 [vref]}}; {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=27.5.18""}{\fldrslt\cf2 [vref]}} \par\sb10\sa10\li-360  \par\sb10\sa10\li0  {\b\'95 }fathers, 3\par\f0\sb10\sa10\li180  {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=15.4.15""}{\fldrslt\cf2 [vref]}}; {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=15.5.12""}{\fldrslt\cf2 [vref]}}; {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=27.2.23""}{\fldrslt\cf2 [vref]}} \par\sb10\sa10\li-360  ")
					.Returns(@"<p>- Original: אב</p><p>- Transliteration: <strong>'ab (Aramaic)</strong></p><p>- Phonetic: <strong>ab</strong></p><p>- Definition: </p><p style='margin-left:1.3em'><strong>1.</strong> father </p><p>- Origin: corresponding to <a class='dict' href='#dH1'>H1</a></p><p>- TWOT entry: 2553</p><p>- Part(s) of speech: Noun Masculine </p><p>- Strong's: (Chaldee); corresponding to <a class='dict' href='#dH1'>H1</a>: - father. </p><p><strong>Total KJV Occurrences</strong>: 9 </p><p>father, 6</p><p style='margin-left:0.9em'> <a class='bible' href='#b27.5.2'>Dan 5:2</a>; <a class='bible' href='#b27.5.11'>Dan 5:11</a>(3); <a class='bible' href='#b27.5.13'>Dan 5:13</a>; <a class='bible' href='#b27.5.18'>Dan 5:18</a> </p><p>fathers, 3</p><p style='margin-left:0.9em'> <a class='bible' href='#b15.4.15'>Ezr 4:15</a>; <a class='bible' href='#b15.5.12'>Ezr 5:12</a>; <a class='bible' href='#b27.2.23'>Dan 2:23</a> </p>");

				// Checks inline formatting: "{\i green}" becomes <em> and "{\b plant:}" becomes
				// <strong>plant</strong>: with the trailing colon moved outside the tag, matching
				// "Total KJV Occurrences".
				yield return new TestCaseData(@"\pard\sb40\cf3\f0 - Original: {\f2 \u1488?\u1489?}\par\cf3\f0 - Transliteration: \cf0{\b 'eb}\par\cf3\f0 - Phonetic: \cf0{\b abe}\par\cf3\f0 - Definition:\cf0 \uc0  \par\li260{\b\fs20\ 1.} freshness, fresh green, green shoots, or greenery \par\sb200\cf3\f0\li0 - Origin:\cf0  from the same as {\field{\*\fldinst HYPERLINK ""tw://[self]?H24""}{\fldrslt H24}}\pard\sb40\par\cf3\f0\li0 - TWOT entry:\cf0  1a\par\cf3\f0\li0 - Part(s) of speech:\cf0  Noun Masculine \par\par\cf3\f0\li0 - Strong's:\cf0  From the same as {\field{\*\fldinst HYPERLINK ""tw://[self]?H24""}{\fldrslt\cf2 H24}}; a {\i green} {\b plant:} - greenness fruit. \par\sb80 {\b Total KJV Occurrences:} 2 \par\sb10\sa10\li0  {\b\'95 }fruits, 1\par\f0\sb10\sa10\li180  {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=22.6.11""}{\fldrslt\cf2 [vref]}} \par\sb10\sa10\li-360  \par\sb10\sa10\li0  {\b\'95 }greenness, 1\par\f0\sb10\sa10\li180  {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=18.8.12""}{\fldrslt\cf2 [vref]}} \par\sb10\sa10\li-360  ")
					.Returns(@"<p>- Original: אב</p><p>- Transliteration: <strong>'eb</strong></p><p>- Phonetic: <strong>abe</strong></p><p>- Definition: </p><p style='margin-left:1.3em'><strong>1.</strong> freshness, fresh green, green shoots, or greenery </p><p>- Origin: from the same as <a class='dict' href='#dH24'>H24</a></p><p>- TWOT entry: 1a</p><p>- Part(s) of speech: Noun Masculine </p><p>- Strong's: From the same as <a class='dict' href='#dH24'>H24</a>; a <em>green</em> <strong>plant</strong>: - greenness fruit. </p><p><strong>Total KJV Occurrences</strong>: 2 </p><p>fruits, 1</p><p style='margin-left:0.9em'> <a class='bible' href='#b22.6.11'>Son 6:11</a> </p><p>greenness, 1</p><p style='margin-left:0.9em'> <a class='bible' href='#b18.8.12'>Job 8:12</a> </p>");

				yield return new TestCaseData(
						@"\uc0\pard\sb40\cf3\f0 - Original: {\f1\b \u913 }\par\cf3\f0 - Transliteration: \cf0{\b A}\par\cf3\f0 - Phonetic: \cf0{\b al'-fah}\par\cf3\f0 - Definition:\cf0 \uc0  \par\li260{\b\fs20\ 1.} first letter of Greek alphabet \par\li260{\b\fs20\ 2.} christ is the alpha to indicate that he is the beginning and the end \par\sb200\cf3\f0\li0 - Origin:\cf0  of hebrew origin\pard\sb40\par\cf3\f0\li0 - TDNT entry:\cf0  1:1,*\par\cf3\f0\li0 - Part(s) of speech:\cf0  Letter \par\par\cf3\f0\li0 - Strong's:\cf0  Of hebrew origin; the first letter of the {\b alphabet:} figuratively only (from its use as a numeral) the {\i first}. Often used (usually an before a vowel) also in composition (as a contraction from {\field{\*\fldinst HYPERLINK ""tw://[self]?G427""}{\fldrslt\cf2 G427}}) in the sense of {\i privation}; so in many words beginning with this letter; occasionally in the sense of {\i union} (as a contraction of G260): - Alpha.")
					.Returns(
						@"<p>- Original: Α</p><p>- Transliteration: <strong>A</strong></p><p>- Phonetic: <strong>al'-fah</strong></p><p>- Definition: </p><p style='margin-left:1.3em'><strong>1.</strong> first letter of Greek alphabet </p><p style='margin-left:1.3em'><strong>2.</strong> christ is the alpha to indicate that he is the beginning and the end </p><p>- Origin: of hebrew origin</p><p>- TDNT entry: 1:1,*</p><p>- Part(s) of speech: Letter </p><p>- Strong's: Of hebrew origin; the first letter of the <strong>alphabet</strong>: figuratively only (from its use as a numeral) the <em>first</em>. Often used (usually an before a vowel) also in composition (as a contraction from <a class='dict' href='#dG427'>G427</a>) in the sense of <em>privation</em>; so in many words beginning with this letter; occasionally in the sense of <em>union</em> (as a contraction of G260): - Alpha.</p>");

				yield return new TestCaseData(
						@"\uc0\pard\sb40\cf3\f0 - Original: {\f1\b \u913 \u787 \u945 \u961 \u969 \u769 \u957 }\par\cf3\f0 - Transliteration: \cf0{\b Aaron}\par\cf3\f0 - Phonetic: \cf0{\b ah-ar-ohn'}\par\cf3\f0 - Definition:\cf0 \uc0  Aaron = ""light-bringer"" \par\li260{\b\fs20\ 1.} the brother of Moses, the first high priest of Israel and head of the whole priestly order \par\sb200\cf3\f0\li0 - Origin:\cf0  of hebrew origin {\field{\*\fldinst HYPERLINK ""tw://[self]?H175""}{\fldrslt H175}}\pard\sb40\par\cf3\f0\li0 - TDNT entry:\cf0  01:03,1\par\cf3\f0\li0 - Part(s) of speech:\cf0  Proper Name Masculine \par\par\cf3\f0\li0 - Strong's:\cf0  Of hebrew origin [{\field{\*\fldinst HYPERLINK ""tw://[self]?H175""}{\fldrslt\cf2 H175}}];\line {\i Aaron} the brother of {\b Moses:} - Aaron. \par\sb80 {\b Total KJV Occurrences:} 5 \par\sb10\sa10\li0  {\b\'95 }Aaron, 5\par\f0\sb10\sa10\li180  {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=42.1.5""}{\fldrslt\cf2 [vref]}}; {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=44.7.40""}{\fldrslt\cf2 [vref]}}; {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=58.5.4""}{\fldrslt\cf2 [vref]}}; {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=58.7.11""}{\fldrslt\cf2 [vref]}}; {\field{\*\fldinst HYPERLINK ""tw://bible.*?id=58.9.4""}{\fldrslt\cf2 [vref]}} \par\sb10\sa10\li-360  ")
					.Returns(
						@"<p>- Original: Ἀαρών</p><p>- Transliteration: <strong>Aaron</strong></p><p>- Phonetic: <strong>ah-ar-ohn'</strong></p><p>- Definition: Aaron = ""light-bringer"" </p><p style='margin-left:1.3em'><strong>1.</strong> the brother of Moses, the first high priest of Israel and head of the whole priestly order </p><p>- Origin: of hebrew origin <a class='dict' href='#dH175'>H175</a></p><p>- TDNT entry: 01:03,1</p><p>- Part(s) of speech: Proper Name Masculine </p><p>- Strong's: Of hebrew origin [<a class='dict' href='#dH175'>H175</a>];<em>Aaron</em> the brother of <strong>Moses</strong>: - Aaron. </p><p><strong>Total KJV Occurrences</strong>: 5 </p><p>Aaron, 5</p><p style='margin-left:0.9em'> <a class='bible' href='#b42.1.5'>Luk 1:5</a>; <a class='bible' href='#b44.7.40'>Act 7:40</a>; <a class='bible' href='#b58.5.4'>Heb 5:4</a>; <a class='bible' href='#b58.7.11'>Heb 7:11</a>; <a class='bible' href='#b58.9.4'>Heb 9:4</a> </p>");

			}


		}
	}
}
