/*
 * Converts a TheWord Bible text file into a MySword SQLite Bible by copying a template database
 * and writing into it. The constructor does the whole conversion. It reads one verse line per
 * Bible row and stores it as that row's Scripture, after convertFont turns colored font tags into
 * class-named spans. It then parses the rest of the file as key=value metadata. Finally it trims
 * rows to the testament the file covers, commits, and rebuilds the Details table as one row built
 * from that metadata. Main runs the constructor once per file named or matched on the command
 * line, reporting each failure separately.
 */
using System;
using System.Text;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing;
using Microsoft.Extensions.Configuration;

namespace MySword.TheWordBible2MySword;

class TheWordBible2MySword
{
    /// <summary>
    /// Highest rowid treated as Old Testament: a .ot file fills rows 1 to this value, a .nt file
    /// starts at the next row, and the trimming deletes split the template at it.
    /// </summary>
    private static int ROWID_LAST_OT = 23145;
    /// <summary>
    /// Highest rowid written, so a full file must start with exactly this many verse lines; a .nt
    /// file needs 31102 - 23145 = 7957 of them before its metadata.
    /// </summary>
    private static int ROWID_LAST_NT = 31102;

    /// <summary>
    /// Returns the parameter so a caller can keep it and change its Value before each run, as the
    /// verse loop does. A null value becomes DBNull, which makes absent metadata such as publisher
    /// a SQL NULL.
    /// </summary>
    private DbParameter CreateParameter(DbCommand command, string name, object value) {
        DbParameter parameter = command.CreateParameter ();
        parameter.ParameterName = name;
        if (value != null)
            parameter.Value = value;
        else
            parameter.Value = DBNull.Value;
        
        command.Parameters.Add (parameter);
        
        return parameter;
    }
    
    /// <summary>
    /// Folder of the running assembly, taken from its code base URI as an unescaped local path; the
    /// constructor looks there for the template when the current directory lacks it.
    /// </summary>
    public static string AssemblyDirectory
    {
        get
        {
            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }
    }
    
    /// <summary>
    /// Group 2 is the six-digit hex color with its '#', group 3 the text up to the first closing
    /// tag, group 0 the whole match; quotes may be single or double and case is ignored.
    /// </summary>
    private Regex fontColorPat = new Regex(@"(<font color=['""](#[0-9a-f]{6})['""]>)(.+?)(</font>)", RegexOptions.IgnoreCase);
    
    public TheWordBible2MySword(string file)
    {
        // Any name ending in x, in any case, gets only the message: no output file is created.
        if (file.ToLower ().EndsWith ("x")) {
            Console.WriteLine ("Sorry, The Word ecrypted Bibles are not supported.");
            return;
        }
        
        // Rows are 1-based rowids in the template's Bible table; without a .ot or .nt ending the
        // file covers both testaments.
        int fromRow = 1;
        int toRow = ROWID_LAST_NT;
        bool ot = true, nt = true;
        
        if (file.ToLower ().EndsWith (".ot")) {
            toRow = ROWID_LAST_OT;
            nt = false;
        }
        else if (file.ToLower ().EndsWith (".nt")) {
            fromRow = ROWID_LAST_OT + 1;
            ot = false;
        }
        
        string biblebase = "biblebase.sqlite";
        if (!File.Exists(biblebase))
            biblebase = Path.Combine(AssemblyDirectory, biblebase);
        
        // The output name keeps everything up to the first dot of the file name itself, so
        // "dir/kjv.ont" gives "dir/kjv.bbl.mybible". A name with no dot makes IndexOf return -1
        // and Substring throw.
        int nameStart = file.LastIndexOfAny (new[] { '\\', '/' }) + 1;
        string outputFile = file.Substring (0, file.IndexOf ('.', nameStart)) + ".bbl.mybible";
        // An existing output file is overwritten, so every run starts from a fresh copy of the
        // template.
        File.Copy (biblebase, outputFile, true);
        
        using StreamReader streamReader = File.OpenText (file);
        
        using SqliteConnection sqlConnection = new SqliteConnection ("Data Source=" + outputFile);
        sqlConnection.Open ();
        
        // The verse updates, the trimming deletes and their commit form one transaction; the
        // Details rebuild runs after the commit.
        DbTransaction myTransaction = sqlConnection.BeginTransaction ();
        DbCommand sqlCommand;        
        sqlCommand = sqlConnection.CreateCommand ();

        sqlCommand.CommandText = @"Update Bible set Scripture=@text
                where rowid=@rowid";
        // Both parameters are created once and only their values change per row.
        DbParameter rowIdParam = CreateParameter(sqlCommand, "@rowid", 1);
        DbParameter textParam = CreateParameter(sqlCommand, "@text", "");

        // Each verse line maps to the next rowid in order. A file with fewer lines makes ReadLine
        // return null, and IsMatch then throws.
        for (int r = fromRow; r <= toRow; r++) {
            string line = streamReader.ReadLine ();
          	// A pass can leave a font tag inside a span it just produced, or leave an unconverted
          	// tag whole, so later passes retry on the result; three passes bound how deep this
          	// goes.
          	if (fontColorPat.IsMatch(line)) {
          	    line = fontColorPat.Replace(line, (m) => convertFont(m.Groups));
          	  	line = fontColorPat.Replace(line, (m) => convertFont(m.Groups));
          	  	line = fontColorPat.Replace(line, (m) => convertFont(m.Groups));
          	}
            
            textParam.Value = line;
            rowIdParam.Value = r;
            
            sqlCommand.ExecuteNonQuery ();
        }
        
        // Everything after the last verse line is metadata, one key=value per line.
        string inf = streamReader.ReadToEnd ();

        string abbr = "B";
        // Substring(12) drops the 12 characters of "short.title="; without the key the
        // abbreviation stays "B".
        Match m = Regex.Match(inf, @"short\.title=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            abbr = m.Value.Substring(12).Trim();
        
        string title = "Bible", desc;
        // A value may run on over lines ending in a backslash. Removing the backslashes keeps the
        // line breaks, so "A\\\nB" becomes "A\nB".
        m = Regex.Match(inf, @"description=[^\r\n\\]+([\\]\r?\n[^\r\n\\]+)*", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (m.Success)
            title = desc = m.Value.Substring(12).Replace("\\", "").Trim();
        desc = title;
        // A title= key must start a line and replaces the description as the title text; note that
        // @title later receives desc and @desc receives title.
        m = Regex.Match(inf, @"^title=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            desc = m.Value.Substring(6).Trim();
        
        string descr = "This is a Bible";
        // The value runs on over lines that end in a backslash, and stops at the first line that
        // does not. The replacement then joins backslash-continued lines with one space.
        m = Regex.Match(inf, @"about=(.*\\\r?\n)*.+", RegexOptions.IgnoreCase);
        if (m.Success) {
            descr = m.Value.Substring(6).Trim();
            // Joins continued lines with one space, so "a \\\r\nb" becomes "a b".
            descr = Regex.Replace(descr, @" ?\\[\r\n]+", " ");
        }
        
        bool strongsPresent = false;
        // The Strong flag is set when any keywords= line contains "Strongs" in any case.
        m = Regex.Match(inf, @"keywords=.*Strongs.*", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            strongsPresent = true;
        
        string version = "1.0";
        m = Regex.Match(inf, @"version\.major=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        // The minor number is read only when a major exists, so major 2 and minor 1 give "2.1",
        // and a lone minor leaves "1.0".
        if (m.Success) {
            version = m.Value.Substring (14).Trim ();
            m = Regex.Match(inf, @"version\.minor=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (m.Success)
                version = version+"."+m.Value.Substring (14).Trim ();
        }
        
        DateTime date = DateTime.Today;
        m = Regex.Match(inf, @"version\.date=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        // A date that does not parse is ignored, and the version date stays today's date.
        if (m.Success) {
            try {
                date = Convert.ToDateTime(m.Value.Substring (13).Trim ());
            }
            catch {}
        }
        
        string publishDateStr = null;
        DateTime? publishDate = null;
        // A parsable publish date is stored as a date; otherwise the raw text is kept and written
        // to PublishDate instead.
        m = Regex.Match(inf, @"publish\.date=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success) {
            publishDateStr = m.Value.Substring (13).Trim ();
            try {
                publishDate = Convert.ToDateTime(publishDateStr);
                publishDateStr = null;
            }
            catch {}
        }
        
        bool rtl = false;
        if (Regex.Match(inf, @"r2l=1", RegexOptions.Multiline | RegexOptions.IgnoreCase).Success)
            rtl = true;
        
        string lang = null;
        // The match is not anchored, so it takes the first "lang=" anywhere in the metadata.
        m = Regex.Match(inf, @"lang=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            lang = m.Value.Substring(5).Trim ();
        
        string publisher = null;
        m = Regex.Match(inf, @"publisher=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            publisher = m.Value.Substring(10).Trim ();
        
        string author = null;
        m = Regex.Match(inf, @"author=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            author = m.Value.Substring(7).Trim ();
        
        string creator = null;
        m = Regex.Match(inf, @"creator=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            creator = m.Value.Substring(8).Trim ();
        
        string source = null;
        m = Regex.Match(inf, @"source=.+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            source = m.Value.Substring(7).Trim ();
        
        string editorialComments = null;
        m = Regex.Match(inf, @"editorial.comments=(.+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            editorialComments = m.Groups[1].Value.Trim ();
        
        string rules = null;
        // Group 1 is the first quoted string and group 3 the second, with "" standing for a quote
        // inside either; group 5 is the rest of the line.
        var matches = Regex.Matches(inf, @"^verse\.rule=""(([^""]|"""")+)"" ""(([^""]|"""")+)""(.*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        foreach (Match ruleMatch in matches) {
            string line = ruleMatch.Groups[5].Value;
            if (line != null && line.Contains("toggle"))
                continue;
            
            string regex = ruleMatch.Groups[3].Value;
            if (regex.Contains("tw://"))
                continue;
            
            // Only the second string is unescaped. A rule "a" "say ""hi""" is stored as a, a tab,
            // then say "hi", with rules separated by newlines.
            regex = regex.Replace("\"\"", "\"");
            string replacement = ruleMatch.Groups[1].Value;
            
            if (rules == null)
                rules = replacement+"\t"+regex;
            else
                rules = rules+"\n"+replacement+"\t"+regex;
        }
        
        string customCss = null;
        m = Regex.Match(inf, @"custom.css=(.+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (m.Success)
            customCss = m.Groups[1].Value.Trim ();
        
        // appsettings.json is read from the program's folder. A missing RTF:EncodingAbout makes
        // GetEncoding fail, and code page names work only because Main registers the CodePages
        // provider.
        IConfigurationRoot configuration = new ConfigurationBuilder ().AddJsonFile ("appsettings.json").Build ();
        var converter = new RTF2MySword.RTF2MySwordHTML();

        var section = configuration.GetSection ("RTF");
        var encName = section.GetValue<string> ("EncodingAbout");
        converter.RTFEncoding = Encoding.GetEncoding (encName);
        // The about text goes through the RTF converter before being stored in Details.Comments.
        descr = converter.ConvertRTF2MySword (descr);

        // For a .nt file the Old Testament rows are deleted, for a .ot file those after
        // ROWID_LAST_OT; a full file keeps all rows.
        if (!ot || !nt) {
            sqlCommand = sqlConnection.CreateCommand ();
            if (!ot)
                sqlCommand.CommandText = @"delete from Bible where rowid<=@rowid";
            else
                sqlCommand.CommandText = @"delete from Bible where rowid>@rowid";
            CreateParameter (sqlCommand, "@rowid", ROWID_LAST_OT);
            sqlCommand.ExecuteNonQuery ();
        }
        
        // VACUUM cannot run inside an open SQLite transaction, so the commit must come first.
        myTransaction.Commit ();
        
        sqlCommand = sqlConnection.CreateCommand ();
        // The template's details table is dropped and recreated, which lets the CustomCSS column
        // appear only when the metadata has custom.css.
        sqlCommand.CommandText = @"drop table details";
        sqlCommand.ExecuteNonQuery ();
        
        sqlCommand = sqlConnection.CreateCommand ();
        sqlCommand.CommandText = @"vacuum;";
        sqlCommand.ExecuteNonQuery ();
        
        sqlCommand = sqlConnection.CreateCommand ();
        // The column list and the placeholder row's 18 values must stay in step, each gaining one
        // entry when CSS is present.
        string createSql = @"CREATE TABLE ""Details"" (""Title"" NVARCHAR(255), ""Description"" TEXT, ""Abbreviation"" NVARCHAR(50), ""Comments"" TEXT, ""Version"" TEXT, ""VersionDate"" DATETIME, ""PublishDate"" DATETIME, ""Publisher"" TEXT, ""Author"" TEXT, ""Creator"" TEXT, ""Source"" TEXT, ""EditorialComments"" TEXT, ""Language"" NVARCHAR(3), ""RightToLeft"" BOOL, ""OT"" BOOL, ""NT"" BOOL, ""Strong"" BOOL, ""VerseRules"" TEXT";
        if (customCss != null)
            createSql += @", ""CustomCSS"" TEXT)";
        else
            createSql += @")";
        sqlCommand.CommandText = createSql;
        sqlCommand.ExecuteNonQuery ();
        
        sqlCommand = sqlConnection.CreateCommand ();
        // Inserts the single placeholder row that the following UPDATE, which has no WHERE clause,
        // fills in.
        string insertSql = @"INSERT INTO ""Details"" VALUES('Bible','Bible','B','This is a bible','1.0',null,null,null,null,null,null,null,null,0,1,1,0,null";
        if (customCss != null)
            insertSql += @", null)";
        else
            insertSql += @")";
        sqlCommand.CommandText = insertSql;
        sqlCommand.ExecuteNonQuery ();

        sqlCommand = sqlConnection.CreateCommand ();
        string sql = @"Update Details set Title=@title, Description=@desc, Abbreviation=@abbr,
                Comments=@comments, Version=@version, VersionDate=@date, PublishDate=@pubdate,
                Publisher=@publisher, Author=@author, Creator=@creator, Source=@source, EditorialComments=@editorialcomments, Language=@language,
                OT=@ot, NT=@nt, Strong=@strong, RightToLeft=@rtl, VerseRules=@rules";
        if (customCss != null)
            sql += @", CustomCSS=@css";
        sqlCommand.CommandText = sql;

        CreateParameter (sqlCommand, "@title", desc);
        CreateParameter (sqlCommand, "@desc", title);
        CreateParameter (sqlCommand, "@abbr", abbr);
        CreateParameter (sqlCommand, "@comments", descr);
        CreateParameter (sqlCommand, "@version", version);
        CreateParameter (sqlCommand, "@date", date);
        // Exactly one @pubdate parameter is added: the parsed date, or else the unparsed text or
        // NULL.
        if (publishDate != null)
            CreateParameter (sqlCommand, "@pubdate", publishDate);
        else
            CreateParameter (sqlCommand, "@pubdate", publishDateStr);
        CreateParameter (sqlCommand, "@publisher", publisher);
        CreateParameter (sqlCommand, "@author", author);
        CreateParameter (sqlCommand, "@creator", creator);
        CreateParameter (sqlCommand, "@source", source);
        // Text with no "<p" tag is wrapped in paragraphs, each newline starting a new one, so "x"
        // becomes "<p>x</p>".
        if (editorialComments != null && editorialComments.IndexOf("<p")<0) {
            editorialComments = "<p>"+editorialComments.Replace("\n", "</p><p>")+"</p>";
        }
        CreateParameter (sqlCommand, "@editorialcomments", editorialComments);
        CreateParameter (sqlCommand, "@language", lang);
        CreateParameter (sqlCommand, "@ot", ot);
        CreateParameter (sqlCommand, "@nt", nt);
        CreateParameter (sqlCommand, "@strong", strongsPresent);
        CreateParameter (sqlCommand, "@rtl", rtl);
        CreateParameter (sqlCommand, "@rules", rules);
        if (customCss != null)
            CreateParameter (sqlCommand, "@css", customCss);
        sqlCommand.ExecuteNonQuery ();
        
        sqlConnection.Close ();
        
        streamReader.Close ();
    }
    
    /// <summary>
    /// Maps a font color to a CSS class by the HSL values of System.Drawing.Color: hue in degrees
    /// from 0 to 360, saturation and brightness from 0 to 1. For example, #ffa500 has hue 38.8,
    /// saturation 1 and brightness 0.5, so it becomes class orange.
    /// </summary>
    private string convertFont(GroupCollection group)
    {
        string val = null;
        Color rgb = ColorTranslator.FromHtml(group[2].Value);
        float hue = rgb.GetHue();
        float saturation = rgb.GetSaturation();
        float brightness = rgb.GetBrightness();
        
        // Near-black text loses its tag and keeps only the inner text.
        if (brightness <= 0.15) {
            val = group[3].Value;
        }
        else {
            // Low-saturation mid or dark colors become gray; #808080 has saturation 0 and
            // brightness about 0.5.
            if (saturation <= 0.15 && brightness <= 0.7) {
              val = "<span class='gray'>" + group[3].Value + "</span>";
            }
            else if (saturation >= 0.2 && brightness >= 0.2) {
                string cls = null;
                // Hues from 40 up to 50 fall in no band, so cls stays null.
                if (hue >= 12 && hue <= 40) {
                  if (brightness >= 0.3)
                    cls = "orange";
                  else
                    cls = "brown";
                }
                else if (hue >= 50 && hue < 90)
                  cls =  "yellowgreen";
                else if (hue >= 90 && hue < 150)
                  cls = "green";
                else if (hue >= 150 && hue < 190)
                  cls = "bluegreen";
                else if (hue >= 190 && hue < 250)
                  cls = "blue";
                else if (hue >= 250 && hue < 298)
                  cls = "violet";
                else if (hue >= 298 && hue < 320)
                  cls = "purple";
                else if (hue >= 320 && hue < 345)
                  cls = "pink";
                else if (hue >= 345 || hue < 12)
                  cls = "red";
                if (cls != null)
                    val = "<span class='" + cls + "'>" + group[3].Value + "</span>";
            }
        }
        // Any color that got no class, such as a pale gray or a hue from 40 up to 50, keeps its
        // original font tag unchanged.
        if (val == null) {
          val = group[0].Value;
        }
        return val;
    }
    
    static void Main (string[] args)
    {
        if (args.Length == 0) {
            Console.WriteLine ("TheWord Bible to SQLite converter");
            Console.WriteLine ("Usage:");
            Console.WriteLine ("\tTheWordBible2MySword <TheWord file(s)>");
            return;
        }
        
        // Registers code page encodings, which the constructor's Encoding.GetEncoding call needs
        // for names such as Windows code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        
        bool abort = false;
        foreach (string arg in args) {
            string[] files = { arg };
            // Only arguments with * or ? are expanded, and only in the current directory; a plain
            // name goes straight to the constructor, which fails if the file is missing.
            if (arg.Contains ('*') || arg.Contains ('?'))
                files = Directory.GetFiles (Directory.GetCurrentDirectory (), arg);
            
            // Reached only when a wildcard matched nothing.
            if (files.Length == 0) {
                Console.WriteLine ("File " + arg + " does not exist");
                continue;
            }
            
            foreach (string fileName in files) {
                // A failing file is reported and the loop moves on to the next one.
                try {
                    Console.WriteLine ("Migrating " + fileName);
                    new TheWordBible2MySword (fileName);
                }
                catch (Exception ex) {
                    Console.WriteLine ("Failed migrating " + fileName + ". " + ex.ToString ());
                    abort = true;
                }
            }
        }
        
        // The program waits for a key press before exiting only when some file failed.
        if (abort) {
            Console.WriteLine ("Press any key to exit...");
            Console.ReadKey (true);
        }
    }
}
