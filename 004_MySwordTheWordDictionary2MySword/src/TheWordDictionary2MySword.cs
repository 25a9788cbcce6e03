using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using MySword.RTF2MySword;

namespace MySword.TheWordDictionary2MySword
{
    /// <summary>
    /// Converts a TheWord Dictionary module to the MySword format
    /// </summary>
    internal class TheWordDictionary2MySword
    {
        /// <summary>
        /// Time interval (in seconds) for updating console display with progress information
        /// </summary>
        private const int TIMER_UPDATE_SECONDS = 5;

        /// <summary>
        /// Adds a parameter to a command (prepared statement)
        /// </summary>
        /// <param name="command">The command to add this argument to</param>
        /// <param name="name">Parameter name</param>
        /// <param name="value">Initial value</param>
        private DbParameter CreateParameter(DbCommand command, String name, object? value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            if (value != null)
                parameter.Value = value;
            else
                parameter.Value = DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }
        private Encoding IsoEncoding = Encoding.GetEncoding("ISO-8859-1");
        private Encoding RTFLinkEncoding = Encoding.GetEncoding("Windows-1252");
        private Regex twUTF8Links = new Regex("\"tw://(.*?)\\\\'(.*?)\"", RegexOptions.Singleline);
        private Regex utf8Escape = new Regex("(\\\\'([0-9a-f]{2}))+");

        /// <summary>
        /// Main, does the migration of one file
        /// </summary>
        /// <param name="file">The TheWord dictionary file</param>
        /// <param name="stronglite"><code>true</code> if additional "lite" version should also be created<br/>
        /// Normally called with <code>false</code></param>
        public TheWordDictionary2MySword(string file, bool stronglite)
        {
            var fileResult = file.Substring(0, file.IndexOf('.', Math.Max(file.LastIndexOf('\\'), file.LastIndexOf('/')) + 1));
            string outputFile = fileResult;
            if (stronglite)
                outputFile += "_lite.dct.mybible";
            else
                outputFile += ".dct.mybible";
            if (File.Exists(outputFile))
                File.Delete(outputFile);
            var thewordconnection = new SqliteConnection("Data Source=" + file);
            thewordconnection.Open();
            var mySwordConnection = new SqliteConnection("Data Source=" + outputFile);
            mySwordConnection.Open();
            var command = thewordconnection.CreateCommand();
            command.CommandText = "select value from config where name='content.type'";
            string contentType = "";
            try
            {
                contentType = (String)command.ExecuteScalar();
            }
            catch
            {
            }
            if (contentType!="") Console.WriteLine("Content type: " + contentType);

            bool compressed = false;
            command.CommandText = @"select coalesce((select 1 from config where name='compressed' and value>0),0) * 2 +
                coalesce((select 1 from config where name='secure' and value>0),0)";
            try
            {
                int result = Convert.ToInt32(command.ExecuteScalar());
                if (result > 0)
                {
                    if ((result & 1) == 1)
                    {
                        Console.WriteLine("The module data is encrypted and cannot be imported.");
                        mySwordConnection.Close();
                        thewordconnection.Close();
                        return;
                    }
                    compressed = true;
                    Console.WriteLine("Module is compressed");
                }
            }
            catch
            {
                // Ignore, probably doesn't exist
            }

            var iniConfig = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .Build();

            bool dumpFonts = iniConfig.GetValue<string>("Dictionary:Fonts")!=null;

            command.CommandText = @"select subject, data, content_type, cast(data as blob), rel_order
                from topics t inner join content c on t.id=c.topic_id
                order by rel_order";

            var comlookup = thewordconnection.CreateCommand();
            comlookup.CommandText = "select subject from topics where id=@id";
            var comid = CreateParameter(comlookup, "@id", 0);

            var twDictLinks = new Regex("<a class='dict' href='#d(tid=)?(\\d+)(#[^']+)?'>(tid=)?(.+?)</a>");
            var twRefLinks = new Regex("<a class='ref' href='rtw://(bk|dct|cmt|bible)\\.([^?]+)\\?(.+?)'>(.+?)</a>", RegexOptions.Singleline);
            var extmods = new Dictionary<String, ExtModule>();

            // For TheWord links, sometimes the referenced file has no extension so files cannot
            // be located automatically. This code checks if there's a TheWordIdMap.txt in the current
            // directory. This file can be constructed by going to the directory where files are stored
            // and doing a dir /s /b>c:\temp\TheWordIdMap (caution: will delete TheWord API dev files which are
            // inside TheWord already and don't need to be imported)
            // The file consists of pair of strings separated by tab, first is the id without directory nor
            // extension or directory or extension (xxx.twm or xxx.dictmod) and second is the full path
            var twIdMap = new Dictionary<string, string>();
            var filepath = "";
            var idx= file.LastIndexOfAny(new[] { '\\', '/' });
            if (idx>0) filepath = file.Substring(0, idx + 1);
            filepath += "TheWordIdMap.txt";
            if (File.Exists(filepath))
            {
                foreach(var line in File.ReadAllLines(filepath))
                {
                    idx= line.IndexOf('\t');
                    if (idx>0)
                    {
                        twIdMap.TryAdd(line.Substring(0, idx), line.Substring(idx + 1));
                    }
                }
            }

            var twDictToDictLinks = new Regex("<a class='dict' href='#dt=(.+?)'>(.+?)</a>", RegexOptions.Singleline);

            var tran = mySwordConnection.BeginTransaction();

            // Create 'dictionary' and 'details' table
            var comm = mySwordConnection.CreateCommand();
            comm.CommandText = @"Create table dictionary(
                relativeorder INTEGER,
                word TEXT primary key collate nocase,
                data TEXT)";
            comm.ExecuteNonQuery();

            comm.CommandText = @"Create table details(
                title TEXT,
                abbreviation TEXT,
                description TEXT,
                comments TEXT,
                author TEXT,
                strong INTEGER,
                version TEXT,
                versiondate DATETIME,
                publishdate TEXT, publisher TEXT, creator TEXT, source TEXT, language NVARCHAR(3),
                editorialcomments TEXT,
                righttoleft INT default 0,
                customcss TEXT,
                expanddictrefs INT default 0)";
            comm.ExecuteNonQuery();

            // Create index dictionary_relativeorder
            comm.CommandText = "Create index dictionary_relativeorder on dictionary(relativeorder asc)";
            comm.ExecuteNonQuery();

            // Create dictionary element insert command
            var dictentryinsert = mySwordConnection.CreateCommand();
            dictentryinsert.CommandText = @"Insert into dictionary(relativeorder, word, data)
                values(@relativeorder, @word, @data)";
            var parmWord = CreateParameter(dictentryinsert, "@word", "");
            var parmData = CreateParameter(dictentryinsert, "@data", "");
            var parmRelOrder = CreateParameter(dictentryinsert, "@relativeorder", 0);

            // Create dictionary element update command (for duplicate entries)
            var dictentryupdate = mySwordConnection.CreateCommand();
            dictentryupdate.CommandText = @"Update dictionary set data = data || @data
                where word = @word";
            var parmKey = CreateParameter(dictentryupdate, "@word", "");
            var parmData2 = CreateParameter(dictentryupdate, "@data", "");

            var reader = command.ExecuteReader();

            var section = iniConfig.GetSection("Dictionary");
            var rtf2html = new RTF2MySwordHTML(
                section.GetValue<string>("Fonts"),
                section.GetValue<string>("FontClasses")
            );

            var expandMetaLink = section.GetValue<bool>("ExpandMetaLink");

            section = iniConfig.GetSection("RTF");
            var encName = section.GetValue<string>("EncodingContent");
            rtf2html.RTFEncoding = Encoding.GetEncoding(encName);
            rtf2html.RTFColor = section.GetValue<bool>("Color");
            rtf2html.RTFFontSize = section.GetValue<bool>("FontSize");

            section = iniConfig.GetSection("RTF2HTMLViaOpenOffice");
            bool useOpenOffice = section.GetValue<bool>("Enabled");
            int groupCount = 1; // Number of entries to process at a time
            int originalEntryCount = 0; // How many entries there were before ungrouping
            if (useOpenOffice)
            {
                groupCount = section.GetValue<int>("GroupCount");
                var conv = rtf2html.rtfOO2MySword;
                conv.ReformatHTMLList = section.GetValue<bool>("ReformatLists");
                conv.CleanFonts = section.GetValue<bool>("CleanFont");
                conv.CleanTopBottomMargins = section.GetValue<bool>("CleanTopBottomMargins");
                conv.CleanEmptyParagraphs = section.GetValue<bool>("CleanEmptyParagraphs");
                conv.ThemeColor = section.GetValue<bool>("ThemeColor");
                conv.MinFontSize = section.GetValue<int>("MinFontSize");
                conv.MaxRetrySaveHTML = section.GetValue<int>("MaxRetrySaveHTML");

                var commcount = thewordconnection.CreateCommand();
                commcount.CommandText = "select count(*) from topics";
                originalEntryCount = Convert.ToInt32(commcount.ExecuteScalar());
            }

            var headerOfEntryRegex = new Regex(@"^(</[a-z]+>\s*)*(<p[^>]*>\s*(<br/?>\s*)*</p>\s*)*", RegexOptions.IgnoreCase);
            var footerOfEntryRegex = new Regex(@"(<p[^>]*>(<br/?>|\s)*\s*</p>\s*)*(<[a-z][^>]*(?<!/)>\s*)*$", RegexOptions.IgnoreCase);

            int entryprocessed = 0;
            var entrieswithduplicates = new HashSet<string>();

            // Time to display early messages
            string word = null;
            System.Diagnostics.Stopwatch clk = null;
            if (useOpenOffice)
            {
                clk = new System.Diagnostics.Stopwatch();
                clk.Start();
            }
            long laststatusupdate = 0;

            var entries = new List<Entry>();
            int relorder = -1;
            bool withmetalinks = false;
            try
            {
                while (true)
                {
                    string topicContentType = ""; // rtf or rvf or jpg or png (currently not handled, assumes rtf)
                    string content;
                    byte[]? blob = null;

                    // Read up to 'groupCount' entries to process at a time
                    while (entries.Count < groupCount && reader.Read())
                    {
                        word = reader.GetString(0).Trim();
                        relorder = reader.GetInt32(4);
                        content = "";
                        blob = null;
                        topicContentType = contentType;
                        var entryContentType = "";
                        if (!reader.IsDBNull(2))
                            entryContentType = reader.GetString(2);

                        if (entryContentType == "jpg" || entryContentType == "png" || (entryContentType == "" && (topicContentType == "jpg" || topicContentType == "png")))
                        {
                            // Image entry
                            content = "";
                            var obj = reader.GetValue(3);
                            if (obj.GetType().Name == "Byte[]")
                                blob = (byte[])obj;
                            if (entryContentType != "")
                                topicContentType = entryContentType;
                        }
                        else if (topicContentType != "rvf" || entryContentType == "rtf")
                        {
                            // RTF format entry or TheWord override RTF entry within RVF (pagebreak)
                            if (entryContentType != "rvf")
                            {
                                if (reader.IsDBNull(1))
                                {
                                    // Empty entries are not allowed
                                    continue;
                                }
                                // Read standard RTF entry
                                if (compressed)
                                    content = decompress((byte[])reader.GetValue(3));
                                else
                                    content = reader.GetString(1);
                                topicContentType = "rtf";
                            }
                            else
                            {
                                // Read RTF override within RVF
                                if (compressed)
                                    content = decompress((byte[])reader.GetValue(3));
                                else
                                    content = GetBlobAsString(reader, 3);
                                topicContentType = "rvf";
                            }
                        }
                        else
                        {
                            // RVF format. TheWord calls all RTF in RVF as HTML
                            content = GetBlobAsString(reader, 3);
                        }
                        if (stronglite)
                        {
                            var p = content.IndexOf(@"{\b Total KJV Occurrences:}");
                            if (p > 0)
                                content = content.Substring(0, p);
                        }

                        if (topicContentType != "rvf")
                        {
                            // Handle UTF8 encoded links
                            if (!useOpenOffice)
                                content = fixRTFUTF8Links(content);
                            else
                                content = fixRTFUTF8LinksOpenOffice(content);
                        }
                        var entry = new Entry();
                        entry.key = word;
                        entry.content = content;
                        entry.relativeorder = relorder;
                        entry.blob = blob;
                        if (useOpenOffice && topicContentType != "rtf" && groupCount>1)
                        {
                            // For command line converter, group count is set to 1
                            // Not possible to handle several entries together, if they're not all RTF
                            throw new Exception("Group count > 1 for Use OpenOffice requires all entries be in RTF and " + word + " is not");
                        }

                        // Add to collection of (one or more) entries to process together
                        entries.Add(entry);
                    }
                    if (entries.Count == 0)
                    {
                        // No entries to process
                        break;
                    }
                    content = entries[0].content;
                    blob = entries[0].blob;

                    // Convert content from RTF (or RVF) to MySword HTML
                    if (blob != null)
                    {
                        // Image entry, 'jpg' or 'png'
                        content = rtf2html.ConvertBlob2MySword(blob, topicContentType);
                        entries[0].content = content;
                    }
                    else
                    {
                        if (topicContentType != "rvf")
                        {
                            // entries in RTF (includes RVF override)
                            if (useOpenOffice)
                            {
                                rtf2html.ConvertRTF2MySwordViaOpenOffice(entries);
                            }
                            else
                            {
                                content = rtf2html.ConvertRTF2MySword(content);
                                entries[0].content = content;
                            }
                        }
                        else
                        {
                            content = rtf2html.ConvertRVF2MySword(content);
                            entries[0].content = content;
                        }
                    }

                    // For all entries, clean them and insert to dictionary
                    foreach (var entry in entries)
                    {
                        word = entry.key;
                        content = entry.content;
                        relorder = entry.relativeorder;
                        content = headerOfEntryRegex.Replace(content, "");
                        content = footerOfEntryRegex.Replace(content, "");

                        // Reformat hyperrefs
                        var m = twDictLinks.Matches(content);
                        if (m.Count > 0)
                        {
                            var newcontent = new StringBuilder();
                            int p = 0;
                            foreach (Match m2 in m)
                            {
                                var before = content.Substring(p, m2.Index - p);
                                if (before.Length > 0)
                                {
                                    newcontent.Append(before);
                                }
                                comid.Value = m2.Groups[2].Value; // tid
                                var title = (String?)comlookup.ExecuteScalar();
                                if (title != null && title.Length > 0)
                                {
                                    String visibletitle = m2.Groups[5].Value;
                                    var refvalue = m2.Groups[3].Value; // #reftitle
                                    if (refvalue.Length > 0)
                                    {
                                        title += refvalue;
                                    }

                                    if (m2.Groups[4].Value=="tid=") visibletitle = title;

                                    // Replace character(s) that would break URI parsing in the getHanldeHyperLink in Dictionary.pas
                                    title = title.Replace("%", "%25").Replace("'", "%27").Replace(">", "%3E");
                                    newcontent.Append("<a class='dict' href='#d" + title + "'>" + visibletitle + "</a>");
                                }
                                else
                                    Console.WriteLine("Ignored invalid link: " + m2.Groups[0].ToString());
                                p = m2.Index + m2.Length;
                            }
                            var after = content.Substring(p);
                            if (after.Length > 0)
                            {
                                newcontent.Append(after);
                            }
                            content = newcontent.ToString();
                        }

                        // Process other entry types, bible, dictionary, commentaries and journals
                        content = twRefLinks.Replace(content, m =>
                        {
                            var type = m.Groups[1].Value;
                            var module = m.Groups[2].Value;
                            var r = m.Groups[3].Value;
                            var desc = m.Groups[4].Value;
                            if (useOpenOffice)
                                r = r.Replace("'", "%27");
                            ExtModule? ext = null;
                            if (type == "bible")
                            {
                                // Handle bible reference.
                                // Format is rtw://bible.file'bible_name?Btttt.ccc.vvv.qqq'
                                // Translate to #btttt.ccc.vvv.qqq
                                string mappedModule = module;
                                if (twIdMap.ContainsKey(module))
                                    mappedModule = twIdMap[module];
                                return "<a class='bible' href='#b" + r.Substring(3) + "." + mappedModule + "'>" + desc + "</a>";
                            }
                            else
                            {
                                // Handle commentary, dictionary or journal references
                                // Get reference to other module (lazy cache)
                                if (!extmods.TryGetValue(module, out ext))
                                {
                                    // Not cached, create reference and cache it
                                    SqliteConnection tc = new SqliteConnection();
                                    string filepath = "";
                                    var idx2 = file.LastIndexOfAny(new[] { '\\', '/' });
                                    if (idx2 > 0) filepath = file.Substring(0, idx2 + 1);

                                    // Handle references without extension, use map if available
                                    if (twIdMap.ContainsKey(module))
                                    {
                                        filepath = Path.Combine(filepath, twIdMap[module]);
                                        if (!File.Exists(filepath))
                                        {
                                            Console.WriteLine("Ignored invalid link, file not found: " + filepath);
                                            return m.Value;
                                        }
                                    }
                                    else
                                    {
                                        // Not in map, search for non mapped paths
                                        string filepath2 = filepath + module + ".twm";
                                        if (!File.Exists(filepath2))
                                        {
                                            // Try with byte encoded file name
                                            var filebytes = RTFLinkEncoding.GetBytes(module);
                                            filepath2 = filepath + Encoding.UTF8.GetString(filebytes) + ".twm";
                                            if (!File.Exists(filepath2))
                                            {
                                                Console.WriteLine("Ignored invalid link, file not found: " + filepath);
                                                return m.Value;
                                            }
                                        }
                                        filepath = filepath2;
                                    }
                                    var modtype = "j";
                                    if (module.EndsWith("dct") || filepath.EndsWith("dct.twm"))
                                        modtype = "d";
                                    else if (module.EndsWith("cmt") || filepath.EndsWith("cmt.twm"))
                                        modtype = "c";

                                    tc.ConnectionString = "Data Source=" + filepath;
                                    tc.Open();
                                    var abbr = tc.CreateCommand();
                                    abbr.CommandText = "select value from config where name='abbrev'";
                                    var twAbbr = (string?)abbr.ExecuteScalar();

                                    ext = new ExtModule();
                                    ext.type = modtype;
                                    ext.connection = tc;
                                    ext.abbreviation = twAbbr;
                                    abbr = tc.CreateCommand();
                                    if (modtype == "c")
                                        abbr.CommandText = "select bi||'.'||ci||'.'||fvi from bible_refs where topic_id=@id";
                                    else
                                        abbr.CommandText = "select subject from topics where id=@id";
                                    var trefid = CreateParameter(abbr, "@id", 0);
                                    ext.command = abbr;
                                    ext.parameter = trefid;
                                    extmods.Add(module, ext);
                                }
                                if (r.StartsWith("tid="))
                                {
                                    // Entry by Id: follows pattern tid=1234
                                    ext.parameter.Value = r.Substring(4);
                                    var title = (string?)ext.command.ExecuteScalar();
                                    if (title == null)
                                    {
                                        Console.WriteLine("Ignored invalid link, id not found: " + r);
                                        return m.Value;
                                    }
                                    else
                                        r = title;
                                }
                                else if (r.StartsWith("t="))
                                {
                                    r = r.Substring(2);
                                }
                                else
                                {
                                    Console.WriteLine("Ignored invalid/unsupported link format: " + r);
                                    return m.Value;
                                }
                                return "<a class='dict' href='#" + ext.type + "-" + ext.abbreviation + " " + r + "'>" + desc + "</a>";
                            }
                        });

                        // Internal links
                        content = twDictToDictLinks.Replace(content, m =>
                        {
                            var val = m.Groups[1].Value;

                            // Replace character(s) that would break URI parsing in the getHanldeHyperLink in Dictionary.pas
                            if (!useOpenOffice)
                                val = val.Replace("%", "%25").Replace("'", "%27").Replace(">", "%3E");
                            else
                                val = val.Replace("'", "%27");
                            var desc = m.Groups[2].Value;
                            return "<a class='dict' href='#d" + val + "'>" + desc + "</a>";
                        });

                        // All links
                        if (content.StartsWith("meta=_twmgc_\r\ntype=link\r\nid="))
                        {
                            var id = content.Substring(28);
                            comid.Value = id;
                            var title = (String?)comlookup.ExecuteScalar();
                            if (title != null && title.Length > 0)
                            {
                                if (expandMetaLink)
                                {
                                    content = "TheWordMetaLink\t" + title;
                                }
                                else
                                {
                                    withmetalinks = true;
                                    content = "<p><a class='dict expand' href='d" + title.Replace("'", "%27") + "'>" + title + "</a></p>";
                                }
                            }
                        }

                        var key = word;
                        var duplicate = entrieswithduplicates.Contains(key);
                        if (duplicate)
                        {
                            // Duplicate entry (same word) in dictionary, append at the end
                            content = "<hr>" + content;
                            Console.WriteLine("Duplicate entry for " + word + " appended at the end separated by horizontal rule");
                        }

                        // Add to dictionary
                        if (!duplicate)
                        {
                            entrieswithduplicates.Add(word);
                            parmWord.Value = key;
                            parmData.Value = content;
                            parmRelOrder.Value = relorder;
                            try
                            {
                                dictentryinsert.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.IndexOf("constraint failed") >= 0)
                                {
                                    // This is not supposed to happen as we should be
                                    // handling duplicates earlier
                                    Console.WriteLine("Duplicate entry for " + word + ". Second entry was dropped.");
                                }
                                else
                                    throw ex;
                            }
                        }
                        else
                        {
                            parmKey.Value = key;
                            parmData2.Value = content;
                            dictentryupdate.ExecuteNonQuery();
                        }
                        entryprocessed++;

                        // Update display with status report every 'x' entries processed
                        if (clk != null && entryprocessed >= groupCount/2 && clk.ElapsedMilliseconds > laststatusupdate + 1000 * TIMER_UPDATE_SECONDS)
                        {
                            laststatusupdate = clk.ElapsedMilliseconds;
                            var t = clk.Elapsed;
                            var remaining = TimeSpan.FromMilliseconds(laststatusupdate * originalEntryCount / entryprocessed - laststatusupdate);
                            Console.SetCursorPosition(0, Console.CursorTop);
                            Console.Write(string.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                                + " " + entryprocessed.ToString()
                                + " of " + originalEntryCount.ToString()
                                + ". Est. remaining: " + string.Format("{0:00}:{1:00}:{2:00}", (int)remaining.TotalHours, remaining.Minutes, remaining.Seconds)
                                + " ");
                        }
                    }
                    entries.Clear();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error processing " + word + " rel.order " + relorder);
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                throw;
            }
            reader.Close();

            // For the ExpandMetaLink option, need to resolve the links
            if (expandMetaLink)
            {
                var metaLinkPat = new Regex("TheWordMetaLink\\t([^<]+)");
                dictentryupdate = mySwordConnection.CreateCommand();
                dictentryupdate.CommandText = @"Update dictionary set data = @data
                    where word = @word";
                parmKey = CreateParameter(dictentryupdate, "@word", "");
                parmData2 = CreateParameter(dictentryupdate, "@data", "");

                comlookup = mySwordConnection.CreateCommand();
                comlookup.CommandText = "select data from dictionary where word=@word";
                comid = CreateParameter(comlookup, "@word", "");

                command = mySwordConnection.CreateCommand();
                command.CommandText = @"select word, data from dictionary
                    where data like 'TheWordMetaLink%'
                    order by relativeorder";
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var key = reader.GetString(0);
                    var str = reader.GetString(1);
                    int count = 0;
                    var prevResult = "";
                    str = metaLinkPat.Replace(str, m =>
                    {
                        var id = m.Groups[1].Value;
                        comid.Value = id;
                        var result = (String?)comlookup.ExecuteScalar();
                        // Suppress consecutive duplicates
                        if (result == prevResult)
                            return "";
                        if (count > 0)
                            result = "\n" + result;
                        count++;
                        prevResult = result;
                        return result;
                    });
                    parmKey.Value = key;
                    parmData2.Value = str;
                    dictentryupdate.ExecuteNonQuery();
                }
            }

            reader.Close();
            if (clk != null)
                clk.Stop();

            // If there are images, import them
            if (rtf2html.Images.Count > 0)
            {
                // Create data table structures
                comm.CommandText = @"CREATE TABLE data(rowid INTEGER primary key autoincrement, id TEXT collate nocase, filename TEXT, content BLOB)";
                comm.ExecuteNonQuery();
                comm.CommandText = @"CREATE UNIQUE INDEX idx_data_id on data(id)";
                comm.ExecuteNonQuery();
                var dbimageins = mySwordConnection.CreateCommand();
                dbimageins.CommandText = @"insert into data(id,filename,content)
                    values(@filename,@filename,@content)";
                var dbimageins_id = CreateParameter(dbimageins, "@filename", "");
                var dbimageins_data = CreateParameter(dbimageins, "@content", new byte[0]);

                foreach (var img in rtf2html.Images)
                {
                    // Execute the insert image
                    dbimageins_id.Value = img.Filename;
                    dbimageins_data.Value = img.Data;
                    dbimageins.ExecuteNonQuery();

                    if (img.Filename.EndsWith(".bmp"))
                    {
                        Console.WriteLine("BMP format is not compressed, it is advisable to convert it to JPEG: " + img.Filename);
                    }
                }
            }

            var css = rtf2html.rtfOO2MySword.getCustomCSS();

            // Get module details
            var moduleTitle = fileResult;
            /// Module abbreviation
            String? abbr = null;
            var description = fileResult;
            String? author = null;
            var strong = false;
            var notes = fileResult;

            /// Module version
            var version = "";
            /// Version date
            DateTime? versiondate = null;
            /// Publish date
            String? publishdate = null;
            /// Publisher
            String? publisher = null;
            /// Creator
            String? creator = null;
            /// Source
            String? source = null;
            /// Language
            String? lang = null;
            /// Right-to-left order
            bool r2l = false;
            /// Editorial comments
            String? editorialcomments = null;

            command = thewordconnection.CreateCommand();
            command.CommandText = "select name, value from config order by name";
            reader = command.ExecuteReader();
            section = iniConfig.GetSection("RTF");
            encName = section.GetValue<string>("EncodingAbout");
            rtf2html.RTFEncoding = Encoding.GetEncoding(encName);
            while (reader.Read())
            {
                String? value = null;
                if (!reader.IsDBNull(1))
                {
                    value = reader.GetString(1);
                    switch (reader.GetString(0).ToLower())
                    {
                        case "title":
                            moduleTitle = value;
                            break;
                        case "description":
                            description = value;
                            break;
                        case "about":
                            // HTML scripting not allowed in dictionary
                            notes = rtf2html.ConvertRTF2MySword(value);
                            break;
                        case "abbrev":
                            abbr = value;
                            break;
                        case "strong":
                            strong = value.Equals("1");
                            break;
                        case "author":
                            author = value;
                            break;
                        case "version.major":
                            version = value;
                            break;
                        case "version.minor":
                            version = version + "." + value;
                            break;
                        case "version.date":
                            versiondate = Convert.ToDateTime(value);
                            break;
                        case "publish.date":
                            publishdate = value;
                            break;
                        case "publisher":
                            publisher = value;
                            break;
                        case "creator":
                            creator = value;
                            break;
                        case "source":
                            source = value;
                            break;
                        case "lang":
                            lang = value.ToLower();
                            if (lang.Length > 3)
                                lang = lang.Substring(0, 3);
                            break;
                        case "r2l":
                            r2l = value == "1";
                            break;
                        case "editorial.comments":
                            editorialcomments = value;
                            break;
                    }
                }
            }
            reader.Close();
            if (abbr == null)
                abbr = moduleTitle;
            if (stronglite)
            {
                description = description + " - Lite version (no verse references)";
                notes = notes + " - Lite version (no verse references)";
                abbr = abbr + "-Lite";
                moduleTitle = moduleTitle + "-Lite";
            }
            description = rtf2html.ConvertRTF2MySword(description);
            notes = rtf2html.ConvertRTF2MySword(notes);

            comm = mySwordConnection.CreateCommand();
            comm.CommandText = @"Insert into details(title, abbreviation, description, comments, strong, author, version, versiondate, publishdate, publisher, creator, source, editorialcomments, language, righttoleft, customcss, expanddictrefs)
				values(@title, @abbreviation, @description, @comments, @strong, @author, @version, @versiondate, @publishdate, @publisher, @creator, @source, @editorialcomments, @language, @rtl, @customcss, @expanddictrefs)";
            CreateParameter(comm, "@title", moduleTitle);
            CreateParameter(comm, "@description", description);
            CreateParameter(comm, "@comments", notes);
            CreateParameter(comm, "@abbreviation", abbr);
            CreateParameter(comm, "@strong", strong);
            CreateParameter(comm, "@author", author);
            CreateParameter(comm, "@version", version);
            CreateParameter(comm, "@versiondate", versiondate);
            CreateParameter(comm, "@publishdate", publishdate);
            CreateParameter(comm, "@publisher", publisher);
            CreateParameter(comm, "@creator", creator);
            CreateParameter(comm, "@source", source);
            if (editorialcomments != null && editorialcomments.IndexOf("<p") < 0)
            {
                editorialcomments = "<p>" + editorialcomments.Replace("\n", "</p><p>") + "</p>";
            }
            CreateParameter(comm, "@editorialcomments", editorialcomments);
            CreateParameter(comm, "@language", lang);
            CreateParameter(comm, "@rtl", r2l);
            if (dumpFonts)
            {
                String fontinfo = "";
                foreach (var cls in iniConfig.GetValue<string>("Dictionary:FontClasses").Split(','))
                {
                    if (fontinfo.Length > 0)
                        fontinfo += "\n";
                    fontinfo += "@font-face{font-family:'" + cls + '\'' +
                        ";src:url('" + cls + ".ttf');} ." + cls + "{font-family:'" + cls + "';}";
                }
                if (css == null)
                    css = fontinfo;
                else
                    css = css + "\n" + fontinfo;
            }
            CreateParameter(comm, "@customcss", css);
            CreateParameter(comm, "@expanddictrefs", withmetalinks);

            comm.ExecuteNonQuery();

            tran.Commit();
            mySwordConnection.Close();

            thewordconnection.Close();
            foreach (var extmod in extmods.Values)
                extmod.connection.Close();
            if (!stronglite & strong & moduleTitle == "Strong")
            {
                new TheWordDictionary2MySword(file, true);
            }
        }
        /// <summary>
        /// Decompress entry contents
        /// </summary>
        /// <param name="data">The compressed content</param>
        /// <returns>The uncompressed content</returns>
        private String decompress(byte[] data)
        {
            System.IO.Stream msi = new System.IO.MemoryStream(data);
            var gs = new System.IO.Compression.ZLibStream(msi, System.IO.Compression.CompressionMode.Decompress);
            var sr = new System.IO.StreamReader(gs, IsoEncoding);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Convert UTF8 encoded hex octets with \' escape for RTF
        /// within tw:// links, required by RTF2MySwordHTML.ConvertRTF2MySword
        /// and also by HTML encoded UTF8 links
        /// </summary>
        /// <param name="text">The input text</param>
        private string fixRTFUTF8Links(string text)
        {
            // Example of sequence inside the link:
            // "This is <a href=\"tw://p=Aeneas' sister\'d0\'b4\">hep</a>"
            return twUTF8Links.Replace(text, m =>
            {
                var newvalue = m.Value;
                // Convert every sequence of UTF8 encoded octets into the right characters
                newvalue = utf8Escape.Replace(newvalue, n =>
                    Encoding.UTF8.GetString(RTF2MySwordHTML.StringToByteArray(n.Value.Replace("\\'", ""))));
                return newvalue;
            });
        }
        /// <summary>
        /// Convert UTF8 encoded hex octets with \' escape for RTF
        /// within tw:// links, required by OpenOffice to provide proper UTF8
        /// characters in link
        /// </summary>
        /// <param name="text">The input text</param>
        private string fixRTFUTF8LinksOpenOffice(string text)
        {
            // Example of sequence inside the link:
            // "This is <a href=\"tw://p=Aeneas' sister\'d0\'b4\">hep</a>"
            return twUTF8Links.Replace(text, m =>
            {
                var newvalue = m.Value;
                // Convert every sequence of UTF8 encoded octets into the right characters
                newvalue = utf8Escape.Replace(newvalue, n =>
                {
                    var ret = new StringBuilder();
                    var str2 = Encoding.UTF8.GetString(RTF2MySwordHTML.StringToByteArray(n.Value.Replace("\\'", "")));
                    foreach (char chr in str2)
                    {
                        ret.Append('\\').Append('u');
                        ret.Append((int)chr);
                        ret.Append(' ');
                    }
                    return ret.ToString();
                });
                return newvalue;
            });
        }
        /// <summary>
        /// Converts the value of a blob (read directly by Data reader) as a String
        /// with byte encoding
        /// </summary>
        /// <param name="field">field to read value</param>
        private static string GetBlobAsString(DbDataReader reader, int field)
        {
            if (reader.IsDBNull(field))
                return "";
            var obj = reader.GetValue(field);
            if (obj.GetType().Name == "Byte[]")
            {
                var ba = (byte[])obj;
                var sb2 = new StringBuilder();
                foreach (var b in ba)
                {
                    sb2.Append((char)b);
                }
                return sb2.ToString();
            }
            else if (obj.GetType().Name == "String")
            {
                return (string)obj;
            }
            else
                return "";
        }
        /// <summary>
        /// Main, does the parameter parsing and calls the migration for each file
        /// </summary>
        /// <param name="args">Command line parameters (files to process)</param>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("TheWord Dictionary to MySword converter");
                Console.WriteLine("Usage:");
                Console.WriteLine("\tTheWordDictionary2MySword <TheWord file>");
                return;
            }
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            bool hasErrors = false;

            foreach (var f in args)
            {
                var files = new String[] { f };
                if (f.Contains('*') || f.Contains('?'))
                    files = Directory.GetFiles(Directory.GetCurrentDirectory(), f);
                if (files.Length == 0)
                {
                    Console.WriteLine("File " + f + " does not exist");
                    continue;
                }
                foreach (var file in files)
                {
                    try
                    {
                        Console.WriteLine("Migrating " + file);
                        new TheWordDictionary2MySword(file, false);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed migrating " + file + ". " + ex.ToString());
                        hasErrors = true;
                    }
                }
            }
            // Pause to read in case of errors
            if (hasErrors)
            {
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey(true);
            }
        }
    }
}
