/*
 * Converts RTF text into MySword-style HTML, and hands other inputs (OpenOffice-based RTF
 * conversion, RVF, raw image blobs) to helper objects that share this instance's Images list. The
 * main path, ConvertRTF2MySword, first upper-cases caps runs and turns font size and colour runs
 * into spans through ProcessFontStyle, which reads the colour table through extractColors. It then
 * makes five passes over the working text: passes 0 and 1 turn HYPERLINK field groups into
 * anchors, and passes 2 to 4 split the text with tagspat and translate each control word into
 * paragraphs, headings, tables, emphasis, characters or images. The book-number tables built in
 * the constructor, the bold and italic flags, the current alignment and the image list live in
 * fields shared by all these methods. Link text is converted by a second instance of this class
 * that is created on first use, and regex clean-ups then tidy tables, punctuation and plain verse
 * references such as Joh_3:16.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MySword.RTF2MySword
{
    #region Public Classes
    /// <summary>
    /// Conversion state lives in fields rather than locals, so every call on one instance shares
    /// it. textAlign and Images carry over from one call to the next, while bold and italic are
    /// reset at the start of each ConvertRTF2MySword call.
    /// </summary>
    public class RTF2MySwordHTML
    {
        #region Constants
        /// <summary>
        /// Sixty-six abbreviations, one per line, which the constructor splits on whitespace. Each
        /// name's position plus one becomes its book number, so Gen is 1, Mat is 40 and Rev is 66.
        /// Reordering or inserting lines would renumber every later book in booknumber, bookname
        /// and biblenames.
        /// </summary>
        const string BIBLEABBREVIATIONS = @"Gen
Exo
Lev
Num
Deu
Jos
Jdg
Rth
1Sa
2Sa
1Ki
2Ki
1Ch
2Ch
Ezr
Neh
Est
Job
Psa
Pro
Ecc
Son
Isa
Jer
Lam
Eze
Dan
Hos
Joe
Amo
Oba
Jon
Mic
Nah
Hab
Zep
Hag
Zec
Mal
Mat
Mar
Luk
Joh
Act
Rom
1Co
2Co
Gal
Eph
Phi
Col
1Th
2Th
1Ti
2Ti
Tit
Phm
Heb
Jas
1Pe
2Pe
1Jn
2Jn
3Jn
Jud
Rev";
        #endregion

        #region Fields
        // regular expression pattern for matching RTF
        Regex tagspat;
        /// <summary>
        /// Matches a brace group whose content starts with HYPERLINK. Before the passes start, the
        /// group is replaced by a space plus its content, so a field instruction written as
        /// {HYPERLINK "x"} takes the flat form that taglinkpat expects.
        /// </summary>
        Regex linksimplifypat;
        /// <summary>
        /// Matches a whole hyperlink field from {\field up to the first double closing brace.
        /// Passes 0 and 1 use it on its own, so links are converted before any other control word
        /// is touched.
        /// </summary>
        Regex taglinkpat;
        Regex linkpat;
        /// <summary>
        /// Group 1 is the visible text of the field result, taken up to the first closing brace.
        /// Text that contains nested groups is therefore cut at the first inner brace.
        /// </summary>
        Regex linktextpat;
        Regex fulllinkPat;
        /// <summary>
        /// Matches one font-table entry. Group 1 is the font number and group 3 is the optional
        /// \fcharset number. When no charset is present, group 3 is empty and the font-table
        /// handler falls back to charset 0.
        /// </summary>
        Regex fontpat;
        /// <summary>
        /// Tested against the trimmed text that follows a \pard. If only paragraph defaults such as
        /// \ql or \li0 come before \intbl, the paragraph is still inside a table and the table is
        /// kept open.
        /// </summary>
        Regex pardtablepat;
        /// <summary>
        /// An empty paragraph, including one with attributes or only whitespace inside, such as
        /// &lt;p style='text-align:center'&gt; &lt;/p&gt;.
        /// </summary>
        Regex emptyparPat;

        // bible info
        string[] biblenames;
        /// <summary>
        /// Maps the canonical abbreviations and the extra aliases added in the constructor to book
        /// numbers. Keys are case-sensitive.
        /// </summary>
        Dictionary<string, int> booknumber;
        /// <summary>
        /// Maps a book number back to its canonical abbreviation only, so output links always show
        /// forms such as Psa, even when the input used Ps.
        /// </summary>
        Dictionary<int, string> bookname;
        // font info
        string[] fonts;
        /// <summary>
        /// Matched to fonts by position. A font with no class at the same index uses its own name
        /// as the class, with spaces turned into hyphens.
        /// </summary>
        string[] fontclasses;

        // two converter variables
        RTF2MySwordHTML rtf2mysword;
        /// <summary>
        /// Built in the constructor with this instance's book tables, so both converters number
        /// books the same way.
        /// </summary>
        public RTFOO2MySwordHTML rtfOO2MySword;

        // the data variable
        private string data;
        /// <summary>
        /// Hex RRGGBB strings in colour-table order, filled by extractColors. \cfN and \chcbpatN
        /// look up entry N-1.
        /// </summary>
        private List<string> colors;
        #endregion

        #region Constructors
        // constructor
        public RTF2MySwordHTML() : this("", "")
        {
        }

        /// <summary>
        /// Matches an unlinked reference written with an underscore, such as Joh_3:16, 1 Co_13 or
        /// Psa_23:1-6. Group 2 is the chapter, verse and range part. FormatVerse links only those
        /// whose book text is a key of booknumber, so a long name such as Genesis_1:1 matches here
        /// but is left unchanged.
        /// </summary>
        private Regex versePat = new Regex(@"(Gen?|Genesis|Exo?|Exod|Exodus|Lev?|Leviticus|Num?|Numbers|Deu?|Deut|Deuteronomy|Josh?|Joshua|Jdg|Judg|Judges|Rut?|Rth|Ruth|[12] ?(Sam?|Samuel|Ki|Kings|Chr?|Chron?|Chronicles|Cor?|Corinthians|Th|Thes|Thessalonians|Tim?|Timothy|Pet?|Peter|Jo|John?|Jn)|3 ?(Jo|John?|Jn)|Ezr?|Ezra|Neh?|Nehemiah|Est?|Esther|Job|Psa?|Pss|Psalms?|Pro?|Prov|Proverbs?|Ecc?|Eccl|Ecclesiastes|Song?|Song of Songs|Isa?|Isaiah|Jer?|Jeremiah|Lam?|Lamentations|Eze?|Ezekiel|Dan?|Daniel|Hos?|Hosea|Joel?|Amo?|Amos|Oba?|Obad|Obadiah|Jon|Jonah|Mic|Micah|Nah?|Nahum|Hab|Habakkuk|Zep|Zephaniah|Hag|Haggai|Zech?|Zechariah|Mal|Malachi|Matt?|Mt|Matthew|Mark?|Mk|Luk?|Luke|Lk|John?|Jn|Act?|Acts|Rom?|Rm|Romans|Gal?|Galatians|Eph|Ephesians|Phil?|Php|Philippians|Col|Colossians|Tit|Titus|Phm|Philemon|Heb|Hebrews|Jam|Jas|James|Jud|Jde|Jude|Rev?|Revelation)_(\d{1,3}(:\d{1,3})?((-\d{1,3})?(:\d{1,3})?))");
        #endregion

        #region Properties
        /// <summary>
        /// Tracks an open &lt;strong&gt; started by a toggle word (\b or \b1), so that \par, \plain
        /// and \b0 can close it. Reset at the start of each call.
        /// </summary>
        private bool bold = false;
        /// <summary>
        /// Same as bold, for an &lt;em&gt; opened by \i or \i1.
        /// </summary>
        private bool italic = false;

        /// <summary>
        /// Used to decode \'hh escapes when the current font has no encoding mapping. It also
        /// serves charset 2 and is copied into the nested converter when that is created.
        /// </summary>
        public Encoding RTFEncoding = Encoding.GetEncoding("Windows-1252");
        /// <summary>
        /// Turns on colour spans for \cf and \chcbpat, the reading of the colour table, and the
        /// final removal of blue spans inside links.
        /// </summary>
        public bool RTFColor = true;
        /// <summary>
        /// Turns on conversion of \fsN runs into font-size spans.
        /// </summary>
        public bool RTFFontSize = true;
        /// <summary>
        /// A size applies from \fsN to the next \plain, optionally preceded by \par. The lazy
        /// middle group stops at the first such terminator, and Singleline lets the run cross line
        /// breaks.
        /// </summary>
        private Regex fontSizePat = new Regex(@"\\fs(\d+)(.*?)((\\par )?\\plain )", RegexOptions.Singleline);
        /// <summary>
        /// Same run shape as fontSizePat, keyed by a foreground colour index.
        /// </summary>
        private Regex fontColorPat = new Regex(@"\\cf(\d+)(.*?)((\\par )?\\plain )", RegexOptions.Singleline);
        /// <summary>
        /// Same run shape again, keyed by a background colour index.
        /// </summary>
        private Regex backColorPat = new Regex(@"\\chcbpat(\d+)(.*?)((\\par )?\\plain )", RegexOptions.Singleline);
        /// <summary>
        /// One explicit colour-table entry. An entry with no components, such as the bare ';' often
        /// found first, does not match, so indexes in colors are one lower than RTF colour numbers.
        /// </summary>
        private Regex tblColorPat = new Regex(@"\\red(\d+)\\green(\d+)\\blue(\d+);", RegexOptions.Singleline);
        /// <summary>
        /// Text without '/' that sits between a &lt;/tr&gt; and the next &lt;tr&gt;&lt;td&gt;. The
        /// replacement moves it into the first cell of the following row and trims it.
        /// </summary>
        private Regex tableCleanerpat1 = new Regex(@"(</tr>\s*)([^/]*?)(<tr><td>)");
        /// <summary>
        /// Text between &lt;tr&gt; and &lt;td&gt; is moved after the &lt;td&gt;. For example,
        /// &lt;tr&gt;x&lt;td&gt; becomes &lt;tr&gt;&lt;td&gt;x.
        /// </summary>
        private Regex tableCleanerpat2 = new Regex(@"(<tr>)([^/]+?)(<td>)");
        /// <summary>
        /// Text between &lt;/td&gt; and the next &lt;td&gt; is moved into the next cell.
        /// </summary>
        private Regex tableCleanerpat3 = new Regex(@"(</td>)([^/]+?)(<td>)");
        /// <summary>
        /// Closing span, em or strong tags that come after one or more empty &lt;/td&gt;&lt;td&gt;
        /// boundaries are moved before them, so inline tags close inside the cell where they
        /// opened.
        /// </summary>
        private Regex tableCleanerpat4 = new Regex(@"((</td><td>)+)((</span>|</em>|</strong>)+)");
        /// <summary>
        /// Removes whitespace between a closing a, em or strong tag and the punctuation after it.
        /// For example, &lt;/a&gt; , becomes &lt;/a&gt;,.
        /// </summary>
        private Regex cleanerpat1 = new Regex(@"(</(a|em|strong)>)\s+([.,;:)?!])");
        /// <summary>
        /// Inserts a space between punctuation and a link that follows it directly, even when em or
        /// strong tags come in between.
        /// </summary>
        private Regex cleanerpat2 = new Regex(@"([.,;:?!])((<em>|<strong>)*<a )");
        /// <summary>
        /// Set by \ql, \qc and \qr and never reset here. paragraphOpenIfClosed writes it only for
        /// paragraphs that have no left indent.
        /// </summary>
        private string textAlign = "left";
        /// <summary>
        /// Shared with the OpenOffice and RVF converters and appended to by ConvertBlob2MySword.
        /// File names in blob tags come from this list's count.
        /// </summary>
        public List<Image> Images = new List<Image>();
        /// <summary>
        /// One RVF converter per instance; its colour and size flags are copied on each call.
        /// </summary>
        private RVF2MySwordHTML rvf2MySword = new RVF2MySwordHTML();
        #endregion

        #region Public methods
        #region Constructors
        /// <summary>
        /// fontlist and fontclasslist are comma-separated lists matched by position. If fontlist is
        /// null or empty, both arrays are empty and fontclasslist is ignored. Otherwise
        /// fontclasslist must not be null, because it is split at once.
        /// </summary>
        public RTF2MySwordHTML(string fontlist, string fontclasslist)
        {
            // parse font list
            if (fontlist == null || fontlist == "")
            {
                // With no fonts configured, the font-table handler never adds a style class, so
                // \fN never opens a span.
                this.fonts = new string[0];
                this.fontclasses = new string[0];
            }
            else
            {
                // Names are kept exactly as split, spaces included. The font-table handler tests
                // them with Contains against each raw font-table entry.
                this.fonts = fontlist.Split(',');
                this.fontclasses = fontclasslist.Split(',');
            }

            // initiate the tagspat to a regular expression that matches paragraph and bold
            tagspat = new Regex(@"{\\i .+?}|{\\b(\\[^ ]*)? .*?}|{\\bi .+?}|{\\field{\\\*\\fldinst HYPERLINK .+?}}|{\\\*\\bkmkstart .+?}|\\[lr](dbl|)quote |\\{|\\}|{\\cf11\\ul [1-3A-Za-z]{3}(_\d+(:\d+)?(-\d+)?)?}|\\u\d+[ ?]?|\\[a-zA-Z][a-zA-Z0-9\-;]* ?|\\[-~]|(\\'[0-9A-Fa-f]{2})+|{\\pict[^ ]* [0-9A-Fa-f]+}|{\\fonttbl(\r?\n?{\\f\d.+?})+}|{\\f[^ ]* |{\\colortbl.*?}|{\\\*[^}]*?}|{\\stylesheet.*?}}|{\\level(text|numbers)[^}]+}");
            linksimplifypat = new Regex(@"{(HYPERLINK .+?)}");
            // The same field shape as the hyperlink alternative in tagspat.
            taglinkpat = new Regex(@"{\\field{\\\*\\fldinst HYPERLINK .+?}}");
            fulllinkPat = new Regex(@"""tw://(.+?)\\?(.+?)=(.+?)""}{(\\[a-zA-Z0-9]+ ?)*([^\\\\].*?)}}");
            linkpat = new Regex(@"""tw://.+?""| tw://.+?}|"".+?""");
            // The result text is converted separately and used as the visible link text.
            linktextpat = new Regex(@"{\\fldrslt (.+?)}");
            // Both captures are parsed with try/catch, so a malformed number becomes 0.
            fontpat = new Regex(@"{\\f(\d+).*?(\\fcharset(\d+).*?)?}");
            // Splitting on whitespace also covers the CR/LF line ends of the verbatim string,
            // giving one abbreviation per element.
            biblenames = Regex.Split(BIBLEABBREVIATIONS, @"\s+");
            // Runs after all passes, since the passes can open a paragraph that then receives no
            // text.
            emptyparPat = new Regex("<p[^>]*>\\s*</p>");
            // Anchored with ^, so only controls at the very start of the following text count.
            pardtablepat = new Regex(@"^(\\(keepn|fi0|li0|ql|ri0|sb0|sa0))*\\intbl");

            // Filled here only. After construction both dictionaries are only read.
            booknumber = new Dictionary<string, int>();
            bookname = new Dictionary<int, string>();
            // initiate the bible names and numbers
            for (int i = 0; i < biblenames.Length; i++)
            {
                // Position i gives book i+1, for example biblenames[0] = Gen gives 1.
                booknumber.Add(biblenames[i], i + 1);
                // Only canonical names go into bookname, which keeps display names consistent.
                bookname.Add(i + 1, biblenames[i]);
            }
            // Aliases are added after the canonical names. Dictionary.Add throws on a repeated
            // key, so a new alias must not repeat an existing one. Keys are case-sensitive, so NEh
            // and Neh are different keys.
            booknumber.Add("Rut", 8);
            booknumber.Add("Php", 50);
            booknumber.Add("Jam", 59);
            booknumber.Add("1Jo", 62);
            booknumber.Add("2Jo", 63);
            booknumber.Add("3Jo", 64);
            booknumber.Add("Jde", 65);
            // A lower-case i for the leading 1 is accepted as its own key for book 13.
            booknumber.Add("iCh", 13 );
            booknumber.Add("NEh", 16);

            booknumber.Add("Ge", 1);
            booknumber.Add("Ex", 2);
            booknumber.Add("Le", 3);
            booknumber.Add("Nu", 4);
            booknumber.Add("De", 5);
            booknumber.Add("Ru", 8);
            booknumber.Add("Ne", 16);
            booknumber.Add("Es", 17);
            booknumber.Add("Ps", 19);
            booknumber.Add("Pr", 20);
            booknumber.Add("Ec", 21);
            booknumber.Add("Is", 23);
            booknumber.Add("Je", 24);
            booknumber.Add("La", 25);
            booknumber.Add("Da", 26);
            booknumber.Add("Ho", 28);
            booknumber.Add("Am", 30);
            booknumber.Add("Ob", 31);
            booknumber.Add("Na", 34);
            booknumber.Add("Mt", 40);
            booknumber.Add("Mk", 41);
            booknumber.Add("Lk", 42);
            booknumber.Add("Jn", 43);
            booknumber.Add("Ac", 44);
            booknumber.Add("Ro", 45);
            // Two keys lead to book 45 here.
            booknumber.Add("Rm", 45);
            booknumber.Add("Ga", 48);
            booknumber.Add("Re", 66);
            // Built after every alias is added, so the OpenOffice converter sees the complete
            // tables.
            rtfOO2MySword = new RTFOO2MySwordHTML(biblenames, booknumber, bookname);
        }
        #endregion

        /// <summary>
        /// Delegates to the OpenOffice-based converter, passing the shared Images list, and trims
        /// the result.
        /// </summary>
        public string ConvertRTF2MySwordViaOpenOffice(string rtf)
        {
            // Images is passed in, so pictures found there end up in the same list
            // ConvertBlob2MySword uses.
            string html = rtfOO2MySword.ConvertRTF2MySwordViaOpenOffice(rtf, Images);
            // Trim removes leading and trailing whitespace around the returned HTML.
            html = html.Trim();
            return html;

        }

        /// <summary>
        /// Hands the whole entry list and the shared Images list to the OpenOffice-based converter.
        /// Nothing is returned here.
        /// </summary>
        public void ConvertRTF2MySwordViaOpenOffice(List<Entry> entries)
        {
            // The same Images list as the single-string overload.
            rtfOO2MySword.ConvertRTF2MySwordViaOpenOffice(entries, Images);
        }

        /// <summary>
        /// Stores a picture and returns an img tag that refers to it by a generated file name. type
        /// becomes the extension, for example png.
        /// </summary>
        public string ConvertBlob2MySword(byte[] blob, string type)
        {
            // The index is computed before Add, so names are numbered from one. With three images
            // already stored, the new image is named 4.png.
            int picIndex = Images.Count + 1;
            string name = picIndex.ToString() + "." + type;
            // Single-quoted src; the name contains only digits, a dot and type.
            string imgtag = "<img src='" + name + "'/>";

            // The returned tag and the stored Image use the same name string.
            Images.Add(new Image(name, blob));
            return imgtag;
        }
        // converter function
        public string ConvertRTF2MySword(string rtf)
        {
            // process RTF caps in a different way than other RTF tags, because no conversion can take place when a cap is encountered 
            // rather than just before displaying it
            // first find \caps1 text \caps0
            rtf = new Regex(@"\\caps1 ?(.*?)\\caps0 ?").Replace(rtf, m => m.Groups[1].Value.ToUpper());
            // 2) find \caps text \plain
            rtf = new Regex(@"\\caps ?(.*?\\plain ?)").Replace(rtf, m => m.Groups[1].Value.ToUpper());

            // convert font style and size
            rtf = ProcessFontStyle(rtf);

            // set the working data variable
            data = rtf;
            // text variables
            double indent = 0;
            // Both flags are fields and may still be set from a previous call on this instance, so
            // they are cleared before any tag is read. indent, by contrast, is local and starts at
            // 0.
            bold = false;
            italic = false;
            // Guards the \li value, which is parsed only when the digits are the whole rest of the
            // token.
            var digitsPat = new Regex(@"^\d+$");
            // Reset at the start of every pass, because each pass rebuilds the text from scratch.
            bool paragraphopen = false;
            // Set by the first \cell, not by \trowd. It stays true until \pard, a heading or the
            // end of a pass closes the table.
            bool newtable = false; // indicates that we are between a \trowd and a \row
            // True while a <tr><td> row is open, from \trowd (or text after a closed row) until
            // \row.
            bool tableopen = false; // indicates we have an open table tag
            // Holds the open heading level, so each closing point writes </hN> instead of </p> and
            // then resets it to 0.
            int heading = 0; // when a heading needs to be closed, (1-5) indicates that it is open

            // dictionary of language encodings
            Dictionary<int, Encoding> chrset2encoding = new Dictionary<int, Encoding>();
            // some default encodings
            chrset2encoding.Add(0, Encoding.GetEncoding("Windows-1252"));
            // Charsets 0 and 1 both decode as Windows-1252.
            chrset2encoding.Add(1, Encoding.GetEncoding("Windows-1252"));
            // Charset 2 follows the configurable RTFEncoding.
            chrset2encoding.Add(2, RTFEncoding);
            // try adding other encodings, but don't worry if we cannot find them
            try { chrset2encoding.Add(128, Encoding.GetEncoding("Windows-932")); } catch { }
            // These CJK code pages are added only if the runtime provides them. When one is
            // missing, fonts with that charset fall back to RTFEncoding and a message is written
            // to the console.
            try { chrset2encoding.Add(130, Encoding.GetEncoding("Windows-1361")); } catch { }
            try { chrset2encoding.Add(134, Encoding.GetEncoding("Windows-936")); } catch { }
            try { chrset2encoding.Add(136, Encoding.GetEncoding("Windows-950")); } catch { }
            // Single-byte code pages. Unlike the four above, a lookup failure here is not caught
            // and would end the conversion.
            chrset2encoding.Add(161, Encoding.GetEncoding("Windows-1253"));
            chrset2encoding.Add(162, Encoding.GetEncoding("Windows-1254"));
            chrset2encoding.Add(163, Encoding.GetEncoding("Windows-1258"));
            chrset2encoding.Add(177, Encoding.GetEncoding("Windows-1255"));
            chrset2encoding.Add(178, Encoding.GetEncoding("Windows-1256"));
            chrset2encoding.Add(186, Encoding.GetEncoding("Windows-1257"));
            chrset2encoding.Add(204, Encoding.GetEncoding("Windows-1251"));
            chrset2encoding.Add(222, Encoding.GetEncoding("Windows-874"));
            chrset2encoding.Add(238, Encoding.GetEncoding("Windows-1250"));

            // font encoding
            Dictionary<int, Encoding> font2encoding = new Dictionary<int, Encoding>();
            // some defaults
            font2encoding.Add(0, Encoding.GetEncoding("Windows-1252"));
            font2encoding.Add(1, Encoding.GetEncoding("Windows-1253"));
            font2encoding.Add(2, Encoding.GetEncoding("Windows-1255"));
            // Changed by each \fN tag and used for every \'hh escape that follows it.
            Encoding encoding = RTFEncoding;            // the current font encoding
            // Set by the first \trowd and never cleared within the call. It enables the table
            // clean-up patterns after the passes.
            bool tablefound = false; // set when a table row definition was encountered

            // when converting font names to font style classes, this is reset when the curreny font is converted to Bible names
            bool wasfontstyle = false; // we need font style open tags
            // Font number to CSS class, filled from the font table. A later \fN wraps the text
            // that follows it in a span of that class.
            Dictionary<int, string> font2fontstyle = new Dictionary<int, string>();   // dictionary to keep track of them

            // convert any hyperlink into simpler form using \ and {}
            data = linksimplifypat.Replace(data, m => " " + m.Groups[1].Value);

            // do some preprocessing to simplify the tags we must read
            for (int pass = 0; pass < 5; pass++)
            {
                #region while pass<=1 find all hyperlinks tags (taglinkpat) otherwise find all tags (tagspat) and carry out conversions
                // Each pass starts with no open paragraph. Text wrapped in <p> by an earlier pass
                // is seen again as plain text and may be wrapped a second time; the doubled <p> at
                // the start and </p> at the end are stripped after the loop.
                paragraphopen = false; // hack to fix \par tags that appears at the end of lea tables
                // Passes 0 and 1 match only hyperlink fields. Passes 2 to 4 match every tag, so
                // text a pass leaves behind, for example escapes produced inside link results, is
                // still handled by a later pass.
                MatchCollection ms = null;
                // find all links
                if (pass <= 1) ms = taglinkpat.Matches(data);
                // find all tags
                else ms = tagspat.Matches(data);

                // convert tags with ms as the matches in data
                if (ms.Count > 0)
                {
                    // open a new string builder
                    StringBuilder newdata = new StringBuilder();
                    // End of the previous match. Text between that point and the next match is the
                    // before segment.
                    int index = 0;
                    foreach (Match m in ms)
                    {
                        // data before the tag
                        string before = data.Substring(index, m.Index - index);

                        // start paragraph if it has not been started
                        if (before.Length > 0 && !paragraphopen && before.Trim().Length > 0)
                        {
                            // A paragraph is opened only for text that is not blank, so whitespace
                            // between control words never creates an empty <p>.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);
                        }
                        // add data if paragraph is open, or if we are in a table
                        if (before.Length > 0 && (paragraphopen || newtable))
                        {
                            // Inside a table, a before segment that is only a closing brace is
                            // dropped.
                            if (!newtable || before.Trim() != "}")
                            {
                                // skip too many } in the end of rows with many cells, link in 2 Chr. 34 demonstrate the issue
                                if (newtable && !tableopen && before.Trim().Length > 0)
                                {
                                    // Text that arrives after \row has closed a row, but before
                                    // the next \trowd, starts a new row, so it lands in a cell
                                    // instead of between rows.
                                    newdata.Append("<tr><td>");
                                    tableopen = true;
                                }
                                // Text that appears while no paragraph is open and no table is
                                // active is not copied.
                                newdata.Append(before);
                            }
                        }

                        // handle the tag
                        string tag = m.Value.Trim();
                        // new paragraph - finish off all open tags
                        if (tag == "\\par")
                        {
                            // close italic and bold tags since \par resets fonts
                            if (italic) { newdata.Append("</em>"); italic = false; }
                            // \par closes the character state that was opened by toggle words:
                            // </em>, then </strong>, then the font span. Later text needs new
                            // toggles to reopen them.
                            if (bold) { newdata.Append("</strong>"); bold = false; }
                            // The font-class span opened by \fN is closed here, so a paragraph
                            // never ends with a span still open.
                            if (wasfontstyle) { newdata.Append("</span>"); wasfontstyle = false; }
                            // close open paragraph
                            if (paragraphopen)
                            {
                                // The element is closed with the same kind of tag that opened it:
                                // </p> for a paragraph, </hN> for a heading.
                                if (heading == 0)
                                {
                                    newdata.Append("</p>");
                                }
                                else
                                {
                                    // For example, an open <h2> is closed with </h2>, and heading
                                    // returns to 0.
                                    newdata.Append("</h" + heading.ToString() + ">");
                                    heading = 0;
                                }
                                // The next text opens a fresh paragraph with the indent and
                                // alignment in force at that time.
                                paragraphopen = false;
                            }
                        }
                        // new paragraph or table row but not a new table - finish off table if it was started
                        else if (tag == "\\pard")
                        {
                            // \pard returns to default paragraph settings, so the left indent is
                            // cleared. textAlign is kept.
                            indent = 0;
                            // Checked only after a row has been closed; \pard inside an open row
                            // leaves the table alone.
                            if (newtable && !tableopen)
                            {
                                // The table is closed unless the text that follows shows that the
                                // next paragraph is still in a table.
                                var finishtable = true;
                                // Position just after the \pard token.
                                var j = m.Index + m.Length;
                                // we need to check whether this is a table after all
                                if (j + 6 < data.Length)
                                {
                                    // For example, \pard\intbl\ql cell text keeps the table open,
                                    // while \pard\ql text closes it. With fewer than seven
                                    // characters left, the table is closed without looking.
                                    var next = data.Substring(j).Trim();
                                    finishtable = !pardtablepat.IsMatch(next);
                                }
                                if (finishtable)
                                {
                                    // Closing the table also clears paragraphopen, so the next
                                    // text opens a new paragraph outside the table.
                                    newdata.Append("</table>");
                                    newtable = false;
                                    paragraphopen = false;
                                }
                            }
                        }
                        // change alignment
                        else if (tag == "\\ql") textAlign = "left";
                        else if (tag == "\\qc") textAlign = "center";
                        else if (tag == "\\qr") textAlign = "right";
                        // convert to a MySword reference
                        else if (tag.StartsWith(@"{\field{\*\fldinst HYPERLINK"))
                        {
                            // A link needs an open paragraph, or it would be written between block
                            // elements.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // parse reference
                            var hyperlink = linkpat.Match(tag).Value;
                            // Only the g21 branch reads these groups.
                            var detailedlink = fulllinkPat.Match(tag);
                            // Dictionary links within the same module, given either with a quote
                            // or with a leading space.
                            if (hyperlink.StartsWith("\"tw://[self]") || hyperlink.StartsWith(" tw://[self]"))
                            {
                                // internal link - make sure it follows known forms
                                string j = hyperlink.Substring(13, hyperlink.Length - 14);
                                int k = j.IndexOf("&popup");
                                if (k > 0) j = j.Substring(0, k);
                                // Without a result text, the target itself is shown.
                                var textlink = linktextpat.Match(tag);
                                string text = j;
                                if (textlink.Success)
                                {
                                    // The result text can contain RTF, so it is converted by the
                                    // nested instance, and the outer <p> that conversion adds is
                                    // then removed by cleanInline.
                                    text = textlink.Groups[1].Value;
                                    initLocalRTF2MySwordHTML();
                                    text = rtf2mysword.ConvertRTF2MySword(text);
                                    text = cleanInline(text);
                                }
                                // Written as a dictionary link whose href starts with #d, followed
                                // by the target with single quotes escaped.
                                newdata.Append("<a class='dict' href='#d" + quotedAttribute(j) + "'>" + text + "</a>");
                            }
                            else if (hyperlink.StartsWith("\"tw://*.*?txt") || hyperlink.StartsWith(" tw://*.*?txt"))
                            {
                                var reference = hyperlink.Substring(14, hyperlink.Length - 15);
                                initLocalRTF2MySwordHTML();
                                // The target itself may hold RTF escapes, so it is converted
                                // before it is used as both the href and the default text.
                                reference = rtf2mysword.ConvertRTF2MySword(reference);
                                var textlink = linktextpat.Match(tag);
                                string text = reference;
                                if (textlink.Success)
                                {
                                    text = textlink.Groups[1].Value;
                                    // Here the result text goes only through cleanInline; it is
                                    // not converted.
                                    text = cleanInline(text);
                                }
                                // % is encoded first, so the %27 and %3E added after it are not
                                // encoded again. Escaping ' and > keeps the single-quoted href and
                                // its tag intact.
                                reference = reference.Replace("%", "%25").Replace("'", "%27").Replace(">", "%3E");
                                newdata.Append(@"<a class='ref' href='r" + reference + "'>" + text + "</a>");
                            }
                            else if (hyperlink.StartsWith(@"""tw://g21"))
                            {
                                // Group 3 is the value after the first '=' in the target. Group 5
                                // is the visible text from the field result.
                                string reference = detailedlink.Groups[3].Value;
                                string text = detailedlink.Groups[5].Value;
                                newdata.Append("<a class='dict' href='#j " + quotedAttribute(reference) + "'>" + text + "</a>");
                            }
                            else if (hyperlink.StartsWith(@"""tw://[strong]"))
                            {
                                var reference = hyperlink.Substring(15, hyperlink.Length - 16);
                                newdata.Append("<a class='strong' href='#s" + quotedAttribute(reference) + "'>" + reference + "</a>");
                            }
                            else if (hyperlink.StartsWith("\"tw://bible.*") || hyperlink.StartsWith(" tw://bible.*"))
                            {
                                // internal link - always display book numbers
                                string reference = hyperlink.Substring(17, hyperlink.Length - 18);
                                // it is possible to have the | sign indicating a Bible reference that displays something else
                                string displaytext = "";
                                // Any failure below, such as a non-number book, an index outside
                                // biblenames or an abbreviation not in booknumber, falls back to a
                                // plain #t link built from the raw reference.
                                try
                                {
                                    // Only the part before | is used as the numeric reference, for
                                    // example 43.3.16|note gives 43.3.16.
                                    int pos = reference.IndexOf('|');
                                    // A | at position 0 is not cut, and the whole string then
                                    // fails the number conversion below.
                                    if (pos > 0) reference = reference.Substring(0, pos);
                                    string[] refs = reference.Split('.');
                                    // only link to book, chapter and verse
                                    int bknr = Convert.ToInt32(refs[0]);
                                    // A book number above 0 means the target holds numbers. Book 0
                                    // switches to reading the reference from the visible text.
                                    if (bknr > 0)
                                    {
                                        // A result text is shown as written, unless it converts to
                                        // the literal [vref]. In that case, or when there is no
                                        // result text, the label is built from the numbers.
                                        var textlink = linktextpat.Match(tag);
                                        bool convertreference = false;
                                        if (textlink.Success)
                                        {
                                            displaytext = textlink.Groups[1].Value;
                                            initLocalRTF2MySwordHTML();
                                            displaytext = rtf2mysword.ConvertRTF2MySword(displaytext);
                                            displaytext = cleanInline(displaytext);
                                            // For example, a result text of "see John 3" keeps
                                            // that label, while [vref] asks for a generated one.
                                            convertreference = displaytext != "[vref]";
                                        }
                                        if (!convertreference)
                                        {
                                            // Built from the numbers. For example, 43.3.16 gives
                                            // Joh, then Joh 3, then Joh 3:16.
                                            displaytext = biblenames[bknr - 1];
                                            if (refs.Length > 1)
                                            {
                                                // always show chapter
                                                displaytext = displaytext + " " + refs[1];
                                                if (refs.Length > 2)
                                                {
                                                    // add verse
                                                    displaytext = displaytext + ":" + refs[2];
                                                    if (refs.Length > 4)
                                                    {
                                                        // add to end chapter and verse
                                                        string[] temp = displaytext.Split('-');
                                                        displaytext = temp[0];
                                                        if (temp.Length > 1)
                                                        {
                                                            if (refs[0] == temp[1])
                                                            {
                                                                if (refs[1] == refs[3])
                                                                {
                                                                    displaytext = displaytext + "-" + refs[4];
                                                                }
                                                                else
                                                                {
                                                                    displaytext = displaytext + "-" + refs[3] + ":" + refs[4];
                                                                }
                                                            }
                                                            else
                                                            {
                                                                bknr = Convert.ToInt32(temp[1]);
                                                                displaytext = displaytext + "-" + biblenames[bknr - 1] + " ";
                                                                displaytext = displaytext + refs[3] + ":" + refs[4];
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Book 0: the text after {\fldrslt and its first space,
                                        // minus the last two characters, is read as abbreviation
                                        // plus reference. For example, Ps 23:1 looks up Ps (19)
                                        // and becomes Psa 23:1, which is then used both as the
                                        // href and as the label.
                                        int j = tag.IndexOf(@"{\fldrslt");
                                        j = tag.IndexOf(' ', j);
                                        displaytext = tag.Substring(j + 1, tag.Length - j - 3);
                                        j = displaytext.IndexOf(' ');
                                        if (j < 0) reference = displaytext;
                                        else reference = displaytext.Substring(0, j);
                                        // An abbreviation that is not a key throws here and ends
                                        // up in the fallback below.
                                        bknr = booknumber[reference];
                                        displaytext = bookname[bknr] + displaytext.Substring(j);
                                        reference = displaytext;
                                    }

                                    // A verse of 0 means the whole chapter, so Joh 3:0 is shown as
                                    // Joh 3.
                                    if (displaytext.EndsWith(":0")) displaytext = displaytext.Substring(0, displaytext.Length - 2);
                                    // The href starts with #b and holds the numeric or rebuilt
                                    // reference. The visible text is the display label.
                                    newdata.Append("<a class='bible' href='#b" + quotedAttribute(reference) + "'>" + displaytext + "</a>");
                                }
                                catch (Exception)
                                {
                                    // Logs the tag and the first 20 characters of the input, so
                                    // the failing entry can be found.
                                    Console.WriteLine(tag + " : error converting hyperlink to Bible reference for " + (rtf.Length < 20 ? rtf : rtf.Substring(0, 20) + "..."));
                                    // The fallback uses the #t prefix and shows the raw reference
                                    // as the text.
                                    newdata.Append("<a class='bible' href='#t" + quotedAttribute(reference) + "'>" + reference + "</a>");
                                }
                            }
                            else if (hyperlink.StartsWith(@"""http"))
                            {
                                // external link - always http
                                string reference = hyperlink.Substring(1);
                                // Removes the closing quote; the opening one was dropped by
                                // Substring(1).
                                if (reference.EndsWith("\"")) reference = reference.Substring(0, reference.Length - 1);
                                // The result text here is taken as it is and passed through
                                // cleanInline only.
                                var textlink = linktextpat.Match(tag);
                                string text = reference;
                                if (textlink.Success)
                                {
                                    text = textlink.Groups[1].Value;
                                    initLocalRTF2MySwordHTML();
                                    text = cleanInline(text);
                                }
                                // External links get no class, and their address is written with
                                // single quotes escaped.
                                newdata.Append("<a href='" + quotedAttribute(reference) + "'>" + text + "</a>");
                            }
                            else if (hyperlink.StartsWith(@""""))
                            {
                                // internal RTF marked link
                                var reference = hyperlink.Substring(1);
                                // Any other quoted target is treated like the txt form: converted,
                                // percent-encoded and written as an 'ref' class link with an r
                                // prefix.
                                if (reference.EndsWith("\"")) reference = reference.Substring(0, reference.Length - 1);
                                initLocalRTF2MySwordHTML();
                                // The target can hold RTF markup, so it goes through the nested
                                // converter.
                                reference = rtf2mysword.ConvertRTF2MySword(reference); // we do not know if it's multiple terms
                                var textlink = linktextpat.Match(tag);
                                string text = reference;
                                if (textlink.Success)
                                {
                                    text = textlink.Groups[1].Value;
                                    text = cleanInline(text);
                                }
                                // The same encoding order as the txt branch, with % first.
                                reference = reference.Replace("%", "%25").Replace("'", "%27").Replace(">", "%3E");
                                newdata.Append(@"<a class='ref' href='r" + reference + "'>" + text + "</a>");
                            }
                        }
                        // begin anchor
                        else if (tag.StartsWith(@"{\*\bkmkstart"))
                        {
                            // An anchor is written at the bookmark's position, inside a paragraph.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // start anchor
                            var anchor = tag.Substring(14, tag.Length - 15);
                            newdata.Append("<a name='" + quotedAttribute(anchor) + "'></a>");
                        }
                        // convert PC-Study Bible references to MySword form
                        else if (tag.StartsWith(@"{\cf11\ul "))
                        {
                            // Handles underlined references in colour 11, which tagspat accepts
                            // only as three letters or digits, optionally followed by
                            // _chapter[:verse][-n].
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // start link
                            var reference = tag.Substring(10, tag.Length - 11);

                            // convert reference to mysword form 3.16.16
                            var refs = reference.Split('_');
                            // An unknown abbreviation is logged and the link falls back to book 1.
                            int j = 1;
                            if (booknumber.ContainsKey(refs[0]))
                            {
                                j = booknumber[refs[0]];
                            }
                            else
                            {
                                Console.WriteLine("Bible reference " + refs[0] + " not known");
                            }
                            // Example: Joh_3:16 splits into Joh and 3:16, giving href #b43.3.16
                            // and the text Joh 3:16.
                            string display = j.ToString();
                            if (refs.Length > 1)
                            {
                                refs = refs[1].Split(':');
                                display = display + "." + refs[0];
                                // A range part such as -18 stays attached to the verse, so
                                // Joh_3:16-18 gives 43.3.16-18.
                                if (refs.Length > 1) display = display + "." + refs[1];
                            }
                            newdata.Append(@"<a class='bible' href='#b" + display + "'>" + reference.Replace('_', ' ') + "</a>");
                        }
                        // start bold italic
                        else if (tag.StartsWith(@"{\bi "))
                        {
                            // {\bi plus its space is 5 characters; the final brace is removed and
                            // the text is wrapped in both tags at once.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // write bold + italic text
                            var bi = tag.Substring(5, tag.Length - 6);
                            newdata.Append("<strong><em>" + bi + "</em></strong>");
                        }
                        // start bold, possible italic when if
                        else if (tag.StartsWith(@"{\b ") || tag.StartsWith(@"{\b\"))
                        {
                            // Covers {\b text} and {\b\cfN text}, where extra control words come
                            // before the first space.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // add bold text and possibly italic
                            string b = "";
                            if (tag.StartsWith(@"{\b "))
                            {
                                // {\b plus its space is 4 characters; the final brace is removed.
                                b = tag.Substring(4, tag.Length - 5);
                            }
                            else
                            {
                                // handle colored text
                                int k = tag.IndexOf(' ');
                                // When control words follow \b, the text starts after the first
                                // space. With no space, b stays empty and nothing is written.
                                if (k > 0) b = tag.Substring(k + 1, tag.Length - k - 2);
                            }

                            if (b != "")
                            {
                                // A nested italic group at the start of the text makes the whole
                                // text bold italic. Its own closing brace is left in the text, and
                                // later braces are removed after the passes.
                                if (b.StartsWith(@"{\i "))
                                {
                                    b = b.Substring(4, b.Length - 4);
                                    // A trailing colon is moved outside the tags. For example, {\b
                                    // Note:} gives <strong>Note</strong>:.
                                    var j = b.EndsWith(":");
                                    if (j) b = b.Substring(0, b.Length - 1);
                                    newdata.Append("<strong><em>" + b + "</em></strong>");
                                    if (j) newdata.Append(":");
                                }
                                else
                                {
                                    var j = b.EndsWith(":");
                                    if (j) b = b.Substring(0, b.Length - 1);
                                    newdata.Append("<strong>" + b + "</strong>");
                                    if (j) newdata.Append(":");
                                }
                            }
                        }
                        // start italic
                        else if (tag.StartsWith(@"{\i "))
                        {
                            // {\i plus its space is 4 characters; the final brace is removed.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // write italic text
                            var i = tag.Substring(4, tag.Length - 5);
                            newdata.Append("<em>" + i + "</em>");
                        }
                        // write unicode
                        else if (tag.StartsWith(@"\u") && tag.Length > 2 && char.IsDigit(tag[2]))
                        {
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // get unicode value
                            string unicode = tag.Substring(2, tag.Length - 2);
                            if (unicode.EndsWith("?") || unicode.EndsWith(" ")) unicode = unicode.Substring(0, unicode.Length - 1);
                            newdata.Append(Convert.ToChar(Convert.ToInt32(unicode)));
                        }
                        // \~ = &nbsp;
                        else if (tag == @"\~")
                        {
                            // Written as an HTML entity rather than a raw character.
                            newdata.Append("&nbsp;");
                        }
                        // start italic tag
                        else if (tag == "\\i")
                        {
                            // The toggle form opens <em> and sets italic, so \par, \plain or \i0
                            // can close it later.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);
                            newdata.Append("<em>");
                            italic = true;
                        }

                        // start bold
                        else if (tag == "\\b")
                        {
                            // Inside a heading \b writes nothing, because a heading is already
                            // bold.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);
                            if (heading == 0)
                            {
                                newdata.Append("<strong>");
                                bold = true;
                            }
                        }
                        // end italic
                        else if (tag == "\\i0")
                        {
                            // \i0 writes </em> only when an <em> opened by a toggle is open, which
                            // keeps the tags balanced.
                            if (italic)
                            {
                                newdata.Append("</em>");
                                italic = false;
                            }
                        }
                        // end bold
                        else if (tag == "\\b0")
                        {
                            // Same as \i0, for bold.
                            if (bold)
                            {
                                newdata.Append("</strong>");
                                bold = false;
                            }
                        }
                        // line break
                        else if (tag == "\\line")
                        {
                            // A manual line break stays inside the current paragraph.
                            newdata.Append("<br/>");
                        }
                        // left indent
                        else if (tag.StartsWith("\\li"))
                        {
                            // Twips are divided by 200 to get em. For example, \li720 gives 3.6em.
                            // The new value affects only paragraphs opened afterwards.
                            var i = tag.Substring(3);
                            if (digitsPat.IsMatch(i)) indent = Convert.ToInt32(i) / 200.0;
                        }
                        // write bold or italic normal and beginning paragraph
                        else if (tag == "\\plain")
                        {
                            // \plain resets character formatting, so any open <em> and <strong>
                            // from toggles are closed. Font spans and paragraphs stay open.
                            if (italic)
                            {
                                newdata.Append("</em>");
                                italic = false;
                            }
                            if (bold)
                            {
                                newdata.Append("</strong>");
                                bold = false;
                            }
                        }
                        // write bold or italic normal and beginning paragraph
                        else if (tag.StartsWith("\\b") && tag.Length == 3)
                        {
                            // Three-character forms such as \b1 and \b0. Any other digit opens a
                            // paragraph and writes nothing else.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // we detected a paragraph where normal text starts a line, so we use <strong>text</strong>
                            if (!bold && tag[2] == '1')
                            {
                                // write bold tag
                                newdata.Append("<strong>");
                                bold = true;
                            }
                            // close bold tag
                            else if (bold && tag[2] == '0')
                            {
                                // Reached only when bold is already true, so the check inside
                                // always passes.
                                if (bold) newdata.Append("</strong>");
                                bold = false;
                            }
                        }
                        // write bold or italic normal and beginning paragraph
                        else if (tag.StartsWith("\\i") && tag.Length == 3)
                        {
                            // Same rules as \b1 and \b0, for italic.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // start italic
                            if (!italic && tag[2] == '1')
                            {
                                // write italic tag
                                newdata.Append("<em>");
                                italic = true;
                            }
                            // close italic tag
                            else if (italic && tag[2] == '0')
                            {
                                // close <em> tag if necessary
                                if (italic) newdata.Append("</em>");
                                italic = false;
                            }
                        }
                        // left dbl quote “
                        else if (tag.StartsWith("\\ldblquote"))
                        {
                            // Left quotes can start text, so they open a paragraph. Right quotes
                            // are written without that check.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // write the dbl quote
                            newdata.Append("“");
                        }
                        // right dbl quote ”
                        else if (tag.StartsWith("\\rdblquote"))
                        {
                            // write the dbl quote
                            newdata.Append("”");
                        }
                        // left single quote ‘
                        else if (tag.StartsWith("\\lquote"))
                        {
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            // write the single quote
                            newdata.Append("‘");
                        }
                        // right single quote ’
                        else if (tag.StartsWith("\\rquote"))
                        {
                            // write the single quote
                            newdata.Append("’");
                        }
                        // escape {
                        else if (tag.StartsWith("\\{"))
                        {
                            // do nothing
                        }
                        // escape }
                        else if (tag.StartsWith("\\}"))
                        {
                            // do nothing
                        }
                        // \'09
                        else if (tag.StartsWith("\\'"))
                        {
                            // The token may hold several escapes, for example \'93\'fa. They are
                            // decoded together with the current font's encoding, so double-byte
                            // characters stay whole.
                            paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);

                            var hex = tag.Replace("\\'", "");
                            var code = StringToByteArray(hex);
                            var text = encoding.GetString(code);
                            newdata.Append(text);
                        }
                        // embedded pictures
                        else if (tag.StartsWith("{\\pict"))
                        {
                            // The control words before the first space hold the format, and the
                            // hex data follows.
                            var j = tag.IndexOf(' ');
                            if (j > 0)
                            {
                                var type = tag.Substring(0, j);
                                // The position is above 0 because index 0 is the opening brace.
                                // Formats other than PNG and JPEG are logged and left out of the
                                // output.
                                if (type.IndexOf("\\pngblip") > 0) type = "png";
                                else if (type.IndexOf("\\jpegblip") > 0) type = "jpg";
                                else Console.WriteLine("RTF picture not supported: " + type);
                                if (type == "png" || type == "jpg")
                                {
                                    // read data
                                    var hex = tag.Substring(j + 1, tag.Length - j - 2);
                                    var code = StringToByteArray(hex);
                                    hex = Convert.ToBase64String(code, Base64FormattingOptions.None);

                                    // close the paragraph unless we are in a heading
                                    if (paragraphopen)
                                    {
                                        // The image gets its own paragraph, so any open paragraph
                                        // or heading is closed first.
                                        if (heading == 0)
                                        {
                                            newdata.Append("</p>");
                                        }
                                        else
                                        {
                                            newdata.Append("</h" + heading.ToString() + ">");
                                            heading = 0;
                                        }
                                        paragraphopen = false;
                                    }

                                    // output data
                                    newdata.Append("<p><img src='data:image/" + type + ";base64," + hex + "' style='max-width:100%'/></p>");
                                }
                            }
                        }
                        // \f1 or \f0 W\fs20 
                        else if (tag.StartsWith("\\f") && tag.Length > 2 && char.IsDigit(tag[2]))
                        {
                            // Only one or two digits are used. For example, \f3 gives 3, \f12
                            // gives 12 and \f123 also gives 12.
                            var ft = tag.Substring(2);
                            if (ft.Length > 1)
                            { // some codes have three digits
                                if (char.IsDigit(ft[1])) ft = ft.Substring(0, 2);
                                else ft = ft.Substring(0, 1);
                            }
                            var j = Convert.ToInt32(ft);
                            // Fonts that are not in the map decode with RTFEncoding.
                            if (font2encoding.ContainsKey(j)) encoding = font2encoding[j];
                            else encoding = RTFEncoding;
                            // the first font is always keyed 0 and set to default, so other font are automatically set
                            // we must space out tags such as </strong><strong>
                            if (wasfontstyle)
                            {
                                // The previous font's span is closed before switching, so spans
                                // never nest.
                                newdata.Append("</span>");
                                wasfontstyle = false;
                            }
                            // Font 0 never gets a span.
                            if (j > 0)
                            {
                                if (font2fontstyle.ContainsKey(j))
                                {
                                    var fc = font2fontstyle[j];
                                    newdata.Append("<span class='" + fc + "'>");
                                    wasfontstyle = true;
                                }
                            }
                        }
                        // font table
                        else if (tag.StartsWith("{\\fonttbl"))
                        {
                            // no more fonts? now we update the font to style dictionary
                            font2encoding.Clear();

                            // find all font encodings
                            var ms2 = fontpat.Matches(tag);
                            // Each entry updates two maps: font number to encoding, taken from its
                            // charset, and font number to style class, taken from the configured
                            // names.
                            foreach (Match m2 in ms2)
                            {
                                // read key and value
                                var key2 = 0;
                                // If the number fails to parse, the key is 0.
                                try { key2 = Convert.ToInt32(m2.Groups[1].Value); }
                                catch { }
                                var value = 0;
                                // An entry with no \fcharset parses as 0, which maps to
                                // Windows-1252.
                                try { value = Convert.ToInt32(m2.Groups[3].Value); }
                                catch { }

                                // add font language to dictionary
                                var code = RTFEncoding;
                                // An unknown charset is logged, and the font decodes with
                                // RTFEncoding.
                                if (chrset2encoding.ContainsKey(value)) code = chrset2encoding[value];
                                else Console.WriteLine("Charset " + value.ToString() + " not supported");
                                // Dictionary.Add throws if a font number appears twice in the map.
                                font2encoding.Add(key2, code);

                                // add font style
                                int index2 = 0;
                                // The first configured name found anywhere in the entry's text
                                // wins. For example, with fonts "Times New Roman" and no classes,
                                // the class becomes Times-New-Roman.
                                foreach (string f in fonts)
                                {
                                    if (m2.Value.Contains(f))
                                    {
                                        string fc = f;
                                        // If the class list is shorter than the font list, the
                                        // font name itself is used as the class.
                                        if (index2 < fontclasses.Length) fc = fontclasses[index2];
                                        // Spaces are not allowed in a class name, so they become
                                        // hyphens.
                                        font2fontstyle.Add(key2, fc.Replace(' ', '-'));
                                        break;
                                    }
                                    index2++;
                                }
                            }
                        }
                        // new table or new row
                        else if (tag == "\\trowd")
                        {
                            // set new table (and new row)
                            if (!newtable)
                            {
                                // close paragraph
                                if (paragraphopen)
                                {
                                    // Before a new table starts, an open paragraph or heading is
                                    // closed with its own tag.
                                    if (heading == 0)
                                    {
                                        newdata.Append("</p>");
                                    }
                                    else
                                    {
                                        newdata.Append("</h" + heading.ToString() + ">");
                                        heading = 0;
                                    }
                                }
                                else paragraphopen = true;
                                //write new table
                                newdata.Append("<table>");
                            }
                            // set new row
                            if (!tableopen)
                            {
                                // write new row
                                newdata.Append("<tr><td>");
                                // Marks an open row, so text and \cell tags are written inside it.
                                tableopen = true;
                            }
                            // Switches on the table clean-up regexes after the passes.
                            tablefound = true;
                        }
                        // new table cell (store newtable in case we already finished a row)
                        else if (tag == "\\cell")
                        {
                            // Only from this point does \trowd stop opening a new <table>, so
                            // later rows of the same table join it.
                            newtable = true;
                            // finish off old table cell
                            newdata.Append("</td>");
                            int j = m.Index + m.Length;
                            // A new cell is opened unless \row follows right away. For example,
                            // \cell\row gives </td></tr>, not an empty extra cell.
                            if (j + 4 < data.Length && data.Substring(j, 4) != @"\row") newdata.Append("<td>");
                        }
                        // new table row
                        else if (tag == "\\row")
                        {
                            // finish off table row
                            int j = m.Index - 5;
                            // Closes the last cell only if the five characters before \row are not
                            // \cell, which already closed it.
                            if (j > 0 && data.Substring(j, 5) != @"\cell") newdata.Append("</td>");
                            newdata.Append("</tr>");
                            // The row is closed, but the table stays open until \pard, a heading
                            // or the end of the pass closes it.
                            tableopen = false;
                        }
                        // heading
                        else if (tag.StartsWith("\\s") && tag.Length > 2 && char.IsDigit(tag[2]))
                        {
                            // close paragraph (unless we are in a table or in a heading)
                            if (paragraphopen && !newtable)
                            {
                                // An open paragraph or heading is closed with its own tag, except
                                // while a table is being built.
                                if (heading == 0)
                                {
                                    newdata.Append("</p>");
                                }
                                else
                                {
                                    newdata.Append("</h" + heading.ToString() + ">");
                                    heading = 0;
                                }
                                paragraphopen = false;
                            }
                            // close table if we found a table
                            if (newtable && !tableopen)
                            {
                                // A finished table is closed before the heading starts.
                                newdata.Append("</table>");
                                newtable = false;
                                paragraphopen = false;
                            }

                            // start paragraph or table, but do not close an open paragraph (should not happen)
                            int j = Convert.ToInt32(tag.Substring(2, 1));
                            // If a heading is already open, no second one is opened.
                            if (heading == 0)
                            {
                                // headings go up to h6
                                if (j > 6) j = 6;
                                newdata.Append("<h" + j.ToString() + ">");
                                heading = j;
                                paragraphopen = true;
                            }
                        }
                        // update index
                        index = m.Index + m.Length;
                    }
                    // add ending data
                    string after = data.Substring(index);
                    // Trailing text that is only whitespace is dropped and opens no paragraph.
                    var onlywhitespace = Regex.IsMatch(after, "^\\s+$");
                    if (after.Length > 0 && !paragraphopen && !onlywhitespace)
                    {
                        // Other trailing text gets a paragraph, so it is not left outside any
                        // block.
                        paragraphopen = paragraphOpenIfClosed(newdata, paragraphopen, indent);
                    }
                    // close open tags
                    if (!onlywhitespace) newdata.Append(after);
                    // The next pass scans this output, HTML tags included.
                    data = newdata.ToString();
                }
                // At the end of each pass an open paragraph or heading is closed, unless the text
                // is inside a table.
                if (paragraphopen && !newtable)
                {
                    if (heading == 0)
                    {
                        // Added to the finished string, after the text that was built.
                        data += "</p>";
                    }
                    else
                    {
                        data = data + "</h" + heading.ToString() + ">";
                        heading = 0;
                    }
                    paragraphopen = false;
                }
                // A table whose last row has been closed is closed at the end of the pass.
                if (newtable && !tableopen)
                {
                    data += "</table>";
                    newtable = false;
                    paragraphopen = false;
                }
                #endregion
            }
            #region utility
            // remove any remaining RTF tags
            data = Regex.Replace(data, @"{(\\['\d]*)?|}", "").Trim();
            // remove multiple white space
            data = Regex.Replace(data, @"( |\r\n|\t){2,}", " ").Trim();
            // remove empty paragraphs
            data = emptyparPat.Replace(data, "");
            // remove extra starting <p>
            if (data.StartsWith("<p><p>")) data = data.Substring(3);
            // remove extra ending </p>
            if (data.EndsWith("</p></p>")) data = data.Substring(0, data.Length - 4);
            // A lone empty paragraph becomes an empty result.
            if (data == "<p></p>") data = "";

            // since the introduction of local tables: 
            // outdent totally out of sync table rows like in 1 Chr. 9:26-31
            if (tablefound)
            {
                // table rows written in a terrible sequence
                data = tableCleanerpat1.Replace(data, m => m.Groups[1].Value + m.Groups[3].Value + m.Groups[2].Value.Trim());
                // For example, <tr>x<td> becomes <tr><td>x.
                data = tableCleanerpat2.Replace(data, m => m.Groups[1].Value + m.Groups[3].Value + m.Groups[2].Value);
                // For example, </td>x<td> becomes </td><td>x.
                data = tableCleanerpat3.Replace(data, m => m.Groups[1].Value + m.Groups[3].Value + m.Groups[2].Value);
                // fix links before end cells
                data = tableCleanerpat4.Replace(data, m => m.Groups[3].Value + m.Groups[1].Value);
            }
            // convert unlinked bible names into linked bible names
            data = versePat.Replace(data, m => FormatVerse(data, m));

            // clean up links with punctuation before ending tags
            data = cleanerpat1.Replace(data, m => m.Groups[1].Value + m.Groups[3].Value);
            // clean up links with punctuation after ending tags
            data = cleanerpat2.Replace(data, m => m.Groups[1].Value + " " + m.Groups[2].Value);

            // ensure that LORD is all in caps
            data = data.Replace("L <strong> ORD</strong>", "LORD");
            // A bold or italic wrapper that holds only a space is replaced by the space.
            data = data.Replace("<strong> </strong>", " ");
            data = data.Replace("<em> </em>", " ");
            // remove color formatting inside links
            if (RTFColor)
            {
                // Unwraps a blue span that comes first inside a link, after optional em or span
                // tags, so links do not carry the link colour in a span.
                var bleedPat = new Regex(@"(<a [^>]+>(?:<em>|</em>|</span>)*)<span style='color:#0000FF'>(.+?)</span>", RegexOptions.Singleline);
                data = bleedPat.Replace(data, m => m.Groups[1].Value + m.Groups[2].Value);
                // Run twice because a lazy match stops at the first </span>. With nested blue
                // spans, the first run leaves the inner span in front of the text, and the second
                // run removes it.
                data = bleedPat.Replace(data, m => m.Groups[1].Value + m.Groups[2].Value);
            }
            #endregion

            // The clean-ups above run once, after all five passes.
            return data;
        }

        // helper function to extract font colors in the header
        private void extractColors(string rtf)
        {
            // With colour off, colors is not touched.
            if (!RTFColor) return;

            // Only text from the colour table onwards is searched, so \red, \green and \blue
            // elsewhere in the header are not read as entries.
            var j = rtf.IndexOf(@"{\colortbl");
            if (j == -1) return;
            rtf = rtf.Substring(j);
            // Each call builds a new list.
            colors = new List<String>();
            MatchCollection ms = tblColorPat.Matches(rtf);
            foreach (Match m in ms)
            {
                // Packs the three components into one number. For example, \red255\green0\blue0
                // gives 16711680, written as FF0000.
                var color = Convert.ToInt32(m.Groups[1].Value) * 65536 + Convert.ToInt32(m.Groups[2].Value) * 256 +
                    Convert.ToInt32(m.Groups[3].Value);
                // X6 writes six upper-case hex digits with leading zeros, so the black test
                // compares with 000000.
                colors.Add(color.ToString("X6"));
            }
        }

        // process font style
        private string ProcessFontStyle(string rtf)
        {
            // convert font style
            if (RTFFontSize) rtf = fontSizePat.Replace(rtf, m =>
            {
                // \fs counts half-points, so 20 is the normal size. Sizes 19 to 21 keep the text
                // without a span, and the others become em relative to 20. For example, \fs24
                // gives 1.2em and \fs16 gives 0.8em.
                var i = Convert.ToInt32(m.Groups[1].Value); var text = m.Groups[2].Value;
                // A size run with no text keeps only its terminator, so \par and \plain stay for
                // the later passes.
                if (text.Length == 0) return m.Groups[3].Value;
                else if (i >= 19 && i <= 21) return m.Groups[2].Value + m.Groups[3].Value;
                else
                    return @"<span style='font-size:" + (i / 20.0).ToString() + "em'>" +
                         m.Groups[2].Value + "</span>" + m.Groups[3].Value;
            });

            // Runs after the size step, so colour spans can wrap size spans but cannot be wrapped
            // by them.
            if (RTFColor)
            {
                // Reads the table before replacing, because \cfN looks up colors[N-1].
                extractColors(rtf);
                rtf = fontColorPat.Replace(rtf, m =>
                {
                    // \cf0, meaning the default colour, gives -1 and fails the range check, so its
                    // text is kept without a span.
                    var i = Convert.ToInt32(m.Groups[1].Value) - 1; var text = m.Groups[2].Value;
                    if (text.Length == 0) return m.Groups[3].Value;
                    else
                    {
                        if (i >= 0 && i < colors.Count)
                        {
                            // Black text is not wrapped, which leaves the reader's default colour
                            // in place.
                            if (colors[i] != "000000")
                                return @"<span style='color:#" + colors[i] + "'>" + m.Groups[2].Value + "</span>" + m.Groups[3].Value;
                        }
                        return m.Groups[2].Value + m.Groups[3].Value;
                    }
                });
                rtf = backColorPat.Replace(rtf, m =>
                {
                    var i = Convert.ToInt32(m.Groups[1].Value) - 1; var text = m.Groups[2].Value;
                    if (text.Length == 0) return m.Groups[3].Value;
                    else
                    {
                        if (i >= 0 && i < colors.Count)
                        {
                            // White backgrounds are not wrapped either.
                            if (colors[i] != "FFFFFF")
                                return @"<span style='background-color:#" + colors[i] + "'>" + m.Groups[2].Value + "</span>" + m.Groups[3].Value;
                        }
                        return m.Groups[2].Value + m.Groups[3].Value;
                    }
                });
            }

            // The returned text is the input with span tags added. The \par and \plain terminators
            // are kept for the later passes.
            return rtf;
        }

        // convert from markup in RTF sometimes used in links so we can call bible function recursively
        private void initLocalRTF2MySwordHTML()
        {
            // Created once and then reused for all link conversions of this instance. It uses the
            // default constructor, so it has no font classes.
            if (rtf2mysword == null)
            {
                rtf2mysword = new RTF2MySwordHTML();
                // RTFEncoding is copied only when the instance is created; later changes to it
                // here do not reach the nested converter.
                rtf2mysword.RTFEncoding = RTFEncoding;
            }
        }

        // helper function to write a value inside a single-quoted HTML attribute
        private static string quotedAttribute(string value)
        {
            // Only single quotes are escaped, which is enough for attribute values written inside
            // single quotes. For example, O'Neil becomes O&#39;Neil.
            return value.Replace("'", "&#39;");
        }

        // helper function to clean inline MySwordHTML string
        private string cleanInline(string text)
        {
            // remove extra paragraph tag
            if (text.StartsWith("<p>"))
            {
                // Removes the paragraph wrapper that a nested conversion adds, so the link text
                // stays inline.
                text = text.Substring(3).Trim();
                if (text.EndsWith("</p>"))
                    text = text.Substring(0, text.Length - 4).Trim();
            }
            // fix open tags
            if (text.IndexOf("<em>") >= 0 && text.IndexOf("</em>") == -1) text += "</em>";
            if (text.IndexOf("<strong>") >= 0 && text.IndexOf("</strong>") == -1) text += "</strong>";
            return text;
        }

        // helper function that formats a Bible verse (such as John_3:16) as a link to mysword
        public string FormatVerse(string data, Match match)
        {
            // skip verse if this is already a hyperlink
            if (match.Index + match.Length < data.Length && data.Substring(match.Index + match.Length).Trim().StartsWith("</a>"))
                return match.Value;

            // match.Index refers to the string the caller searched. A match followed, after
            // whitespace, by </a> is already link text and is returned unchanged. Otherwise
            // Joh_3:16 gives book 43, chapter 3, verse 16 and <a class='bible'
            // href='#b43.3.16'>Joh 3:16</a>.
            var p = match.Value.Split('_');
            // A match without an underscore is returned unchanged.
            if (p.Length == 1) return match.Value;
            // Only keys of booknumber are linked, so John_3:16 matches the pattern but is returned
            // unchanged, while Joh_3:16 is linked.
            if (!booknumber.ContainsKey(p[0])) return match.Value;
            var b = booknumber[p[0]];
            if (b <= 0) return match.Value;
            p = p[1].Split(':');
            // A chapter without a verse, such as Joh_3, is left as plain text.
            if (p.Length == 1) return match.Value;
            var c = 0;
            // A chapter that is not a number leaves the text unchanged.
            try { c = Convert.ToInt32(p[0]); }
            catch { return match.Value; }
            // The verse part is copied as it is, so a range such as 16-18 appears in both the href
            // and the label.
            var vr = p[1];
            return "<a class='bible' href='#b" + b.ToString() + "." + c.ToString() + "." + vr + "'>" + bookname[b] + " " + c.ToString() + ":" + vr + "</a>";
        }

        /// <summary>
        /// Writes an opening &lt;p&gt; only when no paragraph is open, and returns true in every
        /// case, so callers assign the result back to their flag. A positive indent wins over
        /// alignment. For example, an indent of 3.6 gives &lt;p style='margin-left:3.6em'&gt;, and
        /// with no indent and centred text the tag is &lt;p style='text-align:center'&gt;.
        /// </summary>
        public bool paragraphOpenIfClosed(StringBuilder newtext, bool paropen, double indent)
        {
            // write paragraph start tag
            if (!paropen)
            {
                newtext.Append("<p");
                if (indent > 0)
                {
                    newtext.Append(" style='margin-left:");
                    newtext.Append(indent);
                    newtext.Append("em'");
                }
                else
                {
                    if (textAlign != "left")
                    {
                        newtext.Append(" style='text-align:");
                        newtext.Append(textAlign);
                        newtext.Append("'");
                    }
                }
                newtext.Append(">");
            }
            paropen = true;
            return paropen;
        }

        /// <summary>
        /// Turns pairs of hex digits into bytes. For example, 4a6b gives 0x4A, 0x6B. The input must
        /// have an even length made only of hex digits; otherwise Substring or Convert.ToByte
        /// throws.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int length = hex.Length;
            byte[] bytes = new byte[length / 2];
            for (int i = 0; i < length; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Copies the current colour and size flags into the RVF converter on every call, then
        /// passes the shared Images list so its pictures are numbered together with the others.
        /// </summary>
        public string ConvertRVF2MySword(string rvf)
        {
            rvf2MySword.RVFColor = this.RTFColor;
            rvf2MySword.RVFFontSize = this.RTFFontSize;
            return rvf2MySword.ConvertRVF2MySword(rvf, this.Images);
        }

        #endregion

    }
    #endregion

}
