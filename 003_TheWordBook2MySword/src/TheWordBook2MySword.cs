using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using MySword.RTF2MySword;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;

namespace TheWordBook2MySword
{
    class TheWordBook2MySword
    {
        private const int TIMER_UPDATE_SECONDS = 5;

        /// <summary>
        /// Null is stored as DBNull.Value because a provider parameter cannot carry a plain null.
        /// Columns left unset in the details row therefore become SQL NULL.
        /// </summary>
        private DbParameter CreateParameter(DbCommand command, string name, object value) {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            if (value!=null)
                parameter.Value = value;
            else
                parameter.Value = DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        private Encoding IsoEncoding = Encoding.GetEncoding("ISO-8859-1");
        private Encoding RTFLinkEncoding = Encoding.GetEncoding("Windows-1252");
        private Regex twUTF8Links = new Regex("\"tw://(.*?)\\\\'(.*?)\"",RegexOptions.Singleline);
        private Regex utf8Escape = new Regex("(\\\\'([0-9a-f]{2}))+");
        private Regex tagPat = new Regex("<[^<]*?>", RegexOptions.Multiline);
        private Regex spacePat = new Regex("\\s+", RegexOptions.Multiline);

        public TheWordBook2MySword(string file)
        {
            // The output name is the input path cut at the first dot after the last (back)slash, so
            // "C:\m\abc.gbk.twm" becomes "C:\m\abc" and the output is "C:\m\abc.bok.mybible". A
            // file name without a dot makes IndexOf return -1 and Substring throw, so input names
            // must contain a dot.
            string fn = file.Substring(0, file.IndexOf(
				'.', file.LastIndexOfAny(new[] { '\\', '/' }) + 1));
            string outFile = fn + ".bok.mybible";
            // The output file is removed first because the CREATE TABLE and CREATE UNIQUE INDEX
            // statements below fail if the tables already exist.
            if (File.Exists(outFile))
                File.Delete(outFile);

            SqliteConnection twSqlite = new SqliteConnection("Data Source=" + file);
            twSqlite.Open();
            SqliteConnection mybibleSqlite = new SqliteConnection("Data Source=" + outFile);
            mybibleSqlite.Open();
            DbCommand twReCmd = twSqlite.CreateCommand();            
            twReCmd.CommandText = "select value from config where name='content.type'";
            string contentType = "";
            try
            {
                contentType = (string)twReCmd.ExecuteScalar();
            }
            catch { }

            if (contentType!="")
                Console.WriteLine("Content type: " + contentType);

            bool zipped = false;
            // This packs two flags into one number: compressed counts 2 and secure counts 1. So 0
            // is plain, 1 is secure, 2 is compressed and 3 is both. Any odd value stops the import
            // before the compressed flag is looked at.
            twReCmd.CommandText = @"select coalesce((select 1 from config where name='compressed' and value>0),0) * 2 +
                coalesce((select 1 from config where name='secure' and value>0),0)";
            try
            {
	            int int_status = Convert.ToInt32(twReCmd.ExecuteScalar());
	            if (int_status > 0)
	            {
	                if ((int_status & 1) == 1) {
	                    Console.WriteLine("The module data is encrypted and cannot be imported.");
	                    mybibleSqlite.Close();
	                    twSqlite.Close();
	                    return;
	                }
	
	                zipped = true;
	                Console.WriteLine("Module is compressed");
	            }
            } catch
            {}
            bool hasFlags = false;
            twReCmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='topics_flags'";
            try
            {
                hasFlags = (Convert.ToInt32(twReCmd.ExecuteScalar())>0);
                if (hasFlags)
                {
                    twReCmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='topics_flags'";
                    string schema = (string)twReCmd.ExecuteScalar();
                    // The flags table is used only when its schema text mentions "hidden".
                    // Otherwise the topic query below has no column to read from.
                    hasFlags = schema.ToLower().Contains("hidden");
                }
            } catch {
            }
            if (hasFlags)
            {
	            twReCmd.CommandText = @"select subject, data, rel_order,
                        coalesce((select hidden from topics_flags f where t.id=f.id),0), content_type
                    from topics t inner join content c on t.id=c.topic_id
                    order by rel_order";
            } else
            {
	            twReCmd.CommandText = @"select subject, data, rel_order, 0, content_type
                    from topics t inner join content c on t.id=c.topic_id
                    order by rel_order";
				
	        }
            DbCommand getTopicIdFromKeyCmd = twSqlite.CreateCommand();
            getTopicIdFromKeyCmd.CommandText = "select subject from topics where id=@id";
            DbParameter parTopicId = CreateParameter(getTopicIdFromKeyCmd,"@id",0);

            Regex twDictLinks = new Regex("<a class='dict' href='#d(tid=)?(\\d+)(#[^']+)?'>(tid=)?(.+?)</a>", RegexOptions.Singleline);
            Regex twRefLinks = new Regex("<a class='ref' href='rtw://(bk|dct|cmt|bible)\\.([^?]+)\\?(.+?)'>(.+?)</a>", RegexOptions.Singleline);
            Dictionary<string,ExtModule> extmods = new Dictionary<string,ExtModule>();

            // TheWordIdMap.txt may be provided by the user to map the long TheWord id names into short MyBible id names
            Dictionary <string,string> twIdMap = new Dictionary<string,string>();
            string twIdMapFile = "";
            int lastbackslash = file.LastIndexOfAny(new[] { '\\', '/' });
            if (lastbackslash > 0)  
                twIdMapFile = file.Substring(0,lastbackslash+1);
            twIdMapFile += "TheWordIdMap.txt";
            if (File.Exists(twIdMapFile))
            {
                foreach (string line in File.ReadAllLines(twIdMapFile))
                {
                    int tabPos = line.IndexOf('\t');
                    if (tabPos > 0)
                    {
                        // Each line is split at its first tab, so "Long Name\tshort" maps "Long
                        // Name" to "short". Lines with no tab, or with a tab in the first
                        // position, are skipped. A key that repeats keeps its first mapping.
                        twIdMap.TryAdd(line.Substring(0,tabPos), line.Substring(tabPos+1));
                    }
                }
            }

            Regex twDictToDictLinks = new Regex("<a class='dict' href='#dt=(.+?)'>(.+?)</a>", RegexOptions.Singleline);

            // Every journal, FTS, data and details insert runs inside this one transaction and is
            // committed only at the end. If the run is interrupted, none of the rows are kept.
            var myBibleTransaction = mybibleSqlite.BeginTransaction();

            var createTablesCmd = mybibleSqlite.CreateCommand();
            createTablesCmd.CommandText = "CREATE TABLE details(name TEXT, title TEXT, abbreviation TEXT, author TEXT, description TEXT, comments TEXT, version TEXT, versiondate DATETIME, publishdate TEXT, publisher TEXT, creator TEXT, source TEXT, editorialcomments TEXT, language NVARCHAR(3), readonly BOOL, customcss TEXT, righttoleft INT default 0)";
            createTablesCmd.ExecuteNonQuery();
            createTablesCmd.CommandText = "CREATE TABLE journal(rowid INTEGER primary key autoincrement, id TEXT collate nocase, title TEXT collate nocase, date DATETIME, tags TEXT, content TEXT, relativeorder INT default 0, hidden INT default 0)";
            createTablesCmd.ExecuteNonQuery();
            createTablesCmd.CommandText = "CREATE UNIQUE INDEX idx_journal_id on journal(id)";
            createTablesCmd.ExecuteNonQuery();
            // Titles are unique without regard to case, so two topics whose subjects differ only
            // in letter case collide. The insert below reports that as a duplicate.
            createTablesCmd.CommandText = "CREATE UNIQUE INDEX idx_journal_title on journal(title)";
            createTablesCmd.ExecuteNonQuery();
            createTablesCmd.CommandText = "CREATE VIRTUAL TABLE journalFTS USING FTS3(title, content, tags, tokenize=porter)";
            createTablesCmd.ExecuteNonQuery();
            createTablesCmd.CommandText = "CREATE TABLE data(rowid INTEGER primary key autoincrement, id TEXT collate nocase, description TEXT collate nocase, date DATETIME, filename TEXT, content BLOB)";
            createTablesCmd.ExecuteNonQuery();
            createTablesCmd.CommandText = "CREATE UNIQUE INDEX idx_data_id on data(id)";
            createTablesCmd.ExecuteNonQuery();
            createTablesCmd.CommandText = "CREATE UNIQUE INDEX idx_data_description on data(description)";
            createTablesCmd.ExecuteNonQuery();

            var myBibleJournalCmd = mybibleSqlite.CreateCommand();
            myBibleJournalCmd.CommandText = @"insert into journal(id,title,content,relativeorder,hidden)
                values(@id,@title,@content,@order,@hidden)";
            DbParameter parId = CreateParameter(myBibleJournalCmd, "@id", "");
            DbParameter parTitle = CreateParameter(myBibleJournalCmd, "@title", "");
            DbParameter parContent = CreateParameter(myBibleJournalCmd, "@content", "");
            DbParameter parOrder = CreateParameter(myBibleJournalCmd, "@order", 0);
            DbParameter parHidden = CreateParameter(myBibleJournalCmd, "@hidden", 0);

            var myBibleJournalGetRowIdCmd = mybibleSqlite.CreateCommand();
            myBibleJournalGetRowIdCmd.CommandText = "select rowid from journal where id = @id";
            DbParameter parEntryId = CreateParameter(myBibleJournalGetRowIdCmd, "@id", "");

            var myBibleJournalFTSCmd = mybibleSqlite.CreateCommand();
            myBibleJournalFTSCmd.CommandText = @"insert into journalFTS(docid,title,tags,content)
                values(@docid,@title,@tags,@content)";
            DbParameter parRowid = CreateParameter(myBibleJournalFTSCmd, "@docid", 0);
            DbParameter parTitleFTS = CreateParameter(myBibleJournalFTSCmd, "@title", "");
            DbParameter parTagsFTS = CreateParameter(myBibleJournalFTSCmd, "@tags", "");
            DbParameter parContentFTS = CreateParameter(myBibleJournalFTSCmd, "@content", "");

            var myBibleDataCmd = mybibleSqlite.CreateCommand();
            // One value fills id, description and filename. The two unique indexes on data
            // therefore reject a second image that has the same file name.
            myBibleDataCmd.CommandText = @"insert into data(id,description,filename,content)
                values(@filename,@filename,@filename,@content)";
            DbParameter parDescrData = CreateParameter(myBibleDataCmd, "@filename", "");
            DbParameter parContentData = CreateParameter(myBibleDataCmd, "@content", new byte[0]);

            var reader = twReCmd.ExecuteReader();
            var builder = new ConfigurationBuilder().AddJsonFile("appsettings.json");
            var config = builder.Build();
            var convRTF2MySword = new RTF2MySwordHTML();
            var cfgRTF = config.GetSection("RTF");
            string encodingContent = cfgRTF.GetValue<string>("EncodingContent");
            convRTF2MySword.RTFEncoding = Encoding.GetEncoding(encodingContent);
            convRTF2MySword.RTFColor = cfgRTF.GetValue<bool>("Color");
            convRTF2MySword.RTFFontSize = cfgRTF.GetValue<bool>("FontSize");
            var cfgRTF2HTML = config.GetSection("RTF2HTMLViaOpenOffice");
            bool useOpenOffice = cfgRTF2HTML.GetValue<bool>("Enabled");
            int groupCount = 1;
            int numRecords = 0;
            if (useOpenOffice)
            {
                // When the OpenOffice path is on, up to GroupCount entries are gathered and
                // converted together. The topic count is read only to drive the progress estimate.
                groupCount = cfgRTF2HTML.GetValue<int>("GroupCount");
	            var rtfOpenOfficeConverter = convRTF2MySword.rtfOO2MySword;
	            rtfOpenOfficeConverter.ReformatHTMLList = cfgRTF2HTML.GetValue<bool>("ReformatLists");
                rtfOpenOfficeConverter.CleanFonts = cfgRTF2HTML.GetValue<bool>("CleanFont");
                rtfOpenOfficeConverter.CleanTopBottomMargins = cfgRTF2HTML.GetValue<bool>("CleanTopBottomMargins");
                rtfOpenOfficeConverter.CleanEmptyParagraphs = cfgRTF2HTML.GetValue<bool>("CleanEmptyParagraphs");
                rtfOpenOfficeConverter.ThemeColor = cfgRTF2HTML.GetValue<bool>("ThemeColor");
                rtfOpenOfficeConverter.MinFontSize = cfgRTF2HTML.GetValue<int>("MinFontSize");
                rtfOpenOfficeConverter.MaxRetrySaveHTML = cfgRTF2HTML.GetValue<int>("MaxRetrySaveHTML");
                DbCommand countRecordsCmd = twSqlite.CreateCommand();
                countRecordsCmd.CommandText = "select count(*) from topics";
                numRecords = Convert.ToInt32(countRecordsCmd.ExecuteScalar());
            }
            // This strips leading closing tags and empty paragraphs, including ones that hold only
            // line breaks, from the start of the converted HTML.
            var headerOfEntryRegex = new Regex("^(</[a-z]+>\\s*)*(<p[^>]*>\\s*(<br/?>\\s*)*</p>\\s*)*", RegexOptions.IgnoreCase);
            // This strips trailing empty paragraphs and a final unclosed "<p ...>" from the end of
            // the converted HTML.
            var footerOfEntryRegex = new Regex("(<p[^>]*>(<br/?>\\s*)*\\s*</p>\\s*)*(<p[^>]*>)?$", RegexOptions.IgnoreCase);

            int recordCount = 0;
            string topicId = null;
            Stopwatch stopWatch = null;
            if (useOpenOffice)
            {
                stopWatch = new Stopwatch();
                stopWatch.Start();
            }
            var updateTimer = 0L;
            var entries = new List<Entry>();
            try
            {
                while (true)
                {
                    string topicContentType = "";
                    string entryContent = "";
                    byte[] entryBlob = null;
                    // This fills a batch of up to groupCount entries. With the default of 1,
                    // each pass handles a single topic.
                    while (entries.Count < groupCount && reader.Read())
                    {
                        topicId = reader.GetString(0).Trim();
                        int relOrder = reader.GetInt32(2);
                        int hidden = reader.GetInt32(3);
                        entryContent = "";
                        entryBlob = null;
                        topicContentType = contentType;
                        string entryContentType = "";
                        if (!reader.IsDBNull(4))
                            entryContentType = reader.GetString(4);

                        // An image entry is detected from its own content_type or, when that is
                        // empty, from the module-wide type. The data column is kept only when it
                        // is really a byte array.
                        if (entryContentType == "jpg" || entryContentType=="png" ||
                            (entryContentType=="" && (topicContentType == "jpg" || topicContentType == "png")))
                        {
                            entryContent = "";
                            var blob = reader.GetValue(1);
                            if (blob.GetType().Name == "Byte[]")
                                entryBlob = (byte[])blob;
                            if (entryContentType != "")
                                topicContentType = entryContentType;
                        }
                        else if (topicContentType != "rvf" || entryContentType == "rtf")
                        {
                            if (entryContentType != "rvf")
                            {
                                if (reader.IsDBNull(1))
                                    continue;
                                if (zipped)
                                    entryContent = decompress((byte[])reader.GetValue(1));
                                else
                                    entryContent = reader.GetString(1);
                                topicContentType = "rtf";
                            }
                            else
                            {
                                if (zipped)
                                    entryContent = decompress((byte[])reader.GetValue(1));
                                else
                                    entryContent = GetBlobAsString(reader, 1);
                                topicContentType = "rvf";
                            }
                        }
                        else
                        {
                            entryContent = GetBlobAsString(reader, 1);
                        }
                        if (topicContentType != "rvf")
                        {
                            if (!useOpenOffice)
                                entryContent = fixRTFUTF8Links(entryContent);
                            else
                                entryContent = fixRTFUTF8LinksOpenOffice(entryContent);
                        }
                        var entry = new Entry();
                        entry.key = topicId;
                        entry.content = entryContent;
                        entry.relativeorder = relOrder;
                        entry.hidden = hidden;
                        entry.blob = entryBlob;
                        if (useOpenOffice && topicContentType != "rtf" && groupCount > 1)
                        {
                            // A group larger than 1 is converted in a single OpenOffice pass, so
                            // every entry in it must be RTF.
                            throw new Exception("Group count > 1 for Use OpenOffice requires all entries be in RTF and " + topicId + " is not");
                        }
                        entries.Add(entry);
                    }
                    if (entries.Count == 0)
                        break;
                    // Outside the OpenOffice path only the first entry is converted here, which
                    // matches the batch size of 1 used there.
                    entryContent = entries[0].content;
                    entryBlob = entries[0].blob;
                    if (entryBlob != null)
                    {
                        entryContent = convRTF2MySword.ConvertBlob2MySword(entryBlob, topicContentType);
                        entries[0].content = entryContent;
                    }
                    else
                    {
                        if (topicContentType != "rvf")
                        {
                            if (useOpenOffice)
                            {
                                convRTF2MySword.ConvertRTF2MySwordViaOpenOffice(entries);
                            }
                            else
                            {
                                entryContent = convRTF2MySword.ConvertRTF2MySword(entryContent);
                                entries[0].content = entryContent;
                            }
                        }
                        else
                        {
                            entryContent = convRTF2MySword.ConvertRVF2MySword(entryContent);
                            entries[0].content = entryContent;
                        }
                    }

                    foreach (var entry in entries)
                    {
                        topicId = entry.key;
                        entryContent = entry.content;
                        var relOrder = entry.relativeorder;
                        var hidden = entry.hidden;
                        entryContent = headerOfEntryRegex.Replace(entryContent, "");
                        entryContent = footerOfEntryRegex.Replace(entryContent, "");

                        MatchCollection matches = twDictLinks.Matches(entryContent);
                        if (matches.Count > 0) {
                            StringBuilder bld = new StringBuilder();
                            int index = 0;
                            foreach (Match m in matches) {
                                string before = entryContent.Substring(index, m.Index - index);
                                if (before.Length > 0) {
                                    bld.Append(before);
                                }
                                // Group 2 holds the numeric topic id. It is looked up in this same
                                // source module to get the subject, which is the journal key of
                                // the target entry.
                                parTopicId.Value = m.Groups[2].Value;
                                string linkTarget = (string)getTopicIdFromKeyCmd.ExecuteScalar();
                                if (linkTarget != null && linkTarget.Length > 0)
                                {
                                    string linkText = m.Groups[5].Value;
                                    string hashLoc = m.Groups[3].Value;
                                    if (hashLoc.Length > 0) {
                                        linkTarget += hashLoc;
                                    }
                                    // A "tid=" prefix in the link text means the text was a raw
                                    // id, so the resolved subject is shown instead.
                                    if (m.Groups[4].Value == "tid=")
                                        linkText = linkTarget;
                                    // "%" is encoded first so that the "%" signs added by the
                                    // later replacements are not encoded a second time. For
                                    // example, "50% 'x'" becomes "50%25 %27x%27".
                                    linkTarget = linkTarget.Replace("%", "%25").Replace("'", "%27").Replace(">", "%3E");
                                    bld.Append("<a class='dict' href='#j " + linkTarget + "'>" + linkText + "</a>");
                                }
                                else
                                    Console.WriteLine("Ignored invalid link: " + m.Groups[0]?.ToString());
                                index = m.Index + m.Length;
                            }
                            string rest = entryContent.Substring(index);
                            if (rest.Length > 0) {
                                bld.Append(rest);
                            }
                            entryContent = bld.ToString();
                        }
                        entryContent = twRefLinks.Replace(entryContent, delegate (Match m)
                        {
                            string type = m.Groups[1].Value;
                            string module = m.Groups[2].Value;
                            string location = m.Groups[3].Value;
                            string name = m.Groups[4].Value;
                            // The OpenOffice output only needs quotes escaped here, while the
                            // direct path leaves location untouched.
                            if (useOpenOffice)
                                location = location.Replace("'", "%27");

                            ExtModule extmod = null;
                            if (type=="bible")
                            {
                                string idModule = module;
                                if (twIdMap.ContainsKey(module))
                                    idModule = twIdMap[module];
                                // The first three characters of the location are dropped, and the
                                // rest is joined with the (possibly mapped) module id to form the
                                // "#b..." bible link.
                                return "<a class='bible' href='#b" + location.Substring(3) + "." + idModule + "'>" + name + "</a>";
                            } else {
                                if (!extmods.TryGetValue(module, out extmod)) {
                                    var conn = new SqliteConnection();
                                    string modFile = "";
                                    int lastbackslash = file.LastIndexOfAny(new[] { '\\', '/' });
                                    if (lastbackslash>0)
                                        modFile = file.Substring(0,lastbackslash+1);
                                    if (twIdMap.ContainsKey(module)) {
                                        modFile = Path.Combine(modFile, twIdMap[module]);
                                        if (!File.Exists(modFile))
                                        {
                                            Console.WriteLine("Ignored invalid link, file not found: " + modFile);
                                            return m.Value;
                                        }
                                    }
                                    else {
                                        string testFile = modFile + module + ".twm";
                                        if (!File.Exists(testFile)) {
                                            // If the name is not found as is, its characters are
                                            // turned back into Windows-1252 bytes and read as
                                            // UTF-8. This recovers names whose UTF-8 bytes were
                                            // read one byte per character.
                                            byte[] modBytes = RTFLinkEncoding.GetBytes(module);
                                            testFile = modFile + Encoding.UTF8.GetString(modBytes) + ".twm";
                                            if (!File.Exists(testFile)) {
                                                Console.WriteLine("Ignored invalid link, file not found: " + modFile);
                                                return m.Value;
                                            }
                                        }
                                        modFile = testFile;
                                    }
                                    string extmodType = "j";
                                    // The module kind is taken from the name suffix: "dct" gives a
                                    // dictionary ("d"), "cmt" gives a commentary ("c"), and
                                    // anything else is a book ("j").
                                    if (module.EndsWith("dct") || modFile.EndsWith("dct.twm")) 
                                        extmodType = "d";
                                    else if (module.EndsWith("cmt") || modFile.EndsWith("cmt.twm"))
                                        extmodType = "c";
                                    conn.ConnectionString = "Data Source=" + modFile;
                                    conn.Open();
                                    var readAbbrev = conn.CreateCommand();
                                    readAbbrev.CommandText = "select value from config where name='abbrev'";
                                    string abbrev = (string)readAbbrev.ExecuteScalar();
                                    extmod = new ExtModule();
                                    extmod.type = extmodType;
                                    extmod.connection = conn;
                                    extmod.abbreviation = abbrev;
                                    var cmd = conn.CreateCommand();
                                    if (extmodType=="c")
                                        cmd.CommandText = "select bi||'.'||ci||'.'||fvi from bible_refs where topic_id=@id";                                    
                                    else
                                        cmd.CommandText = "select subject from topics where id=@id";
                                    var par = CreateParameter(cmd, "@id", 0);
                                    extmod.command = cmd;
                                    extmod.parameter = par;
                                    // Opened modules are cached by name, so each linked module
                                    // file is opened and queried for its abbreviation only once
                                    // per run.
                                    extmods.Add(module, extmod);
                                }
                                if (location.StartsWith("tid=")) {
                                    extmod.parameter.Value = location.Substring(4);
                                    string linkTarget = (string)extmod.command.ExecuteScalar();
                                    if (linkTarget == null)
                                    {
                                        Console.WriteLine("Ignored invalid link, id not found: " + location);
                                        return m.Value;
                                    }
                                    location = linkTarget;
                                } else if (location.StartsWith("t=")) {
                                    location = location.Substring(2);
                                } else {
                                    Console.WriteLine("Ignored invalid/unsupported link format: " + location);
                                    return m.Value;
                                }
                                // The result looks like "#d-ABBR target". This is the type letter,
                                // a dash, the abbreviation of the linked module, a space, then the
                                // location.
                                return "<a class='dict' href='#" + extmod.type + "-" + extmod.abbreviation + " " + location + "'>" + name + "</a>";
                            }
                        });
                        entryContent = twDictToDictLinks.Replace(entryContent, delegate (Match m)
                        {
                            string title = m.Groups[1].Value;
                            if (!useOpenOffice)
                                title = title.Replace("%", "%25").Replace("'", "%27").Replace(">", "%3E");
                            else
                                title = title.Replace("'", "%27");

                            string linktext = m.Groups[2].Value;
                            return "<a class='dict' href='#j " + title + "'>" + linktext + "</a>";
                        });
                        parId.Value = topicId;
                        parTitle.Value = topicId;
                        parContent.Value = entryContent;
                        parOrder.Value = relOrder;
                        parHidden.Value = hidden;
                        try
                        {
                            myBibleJournalCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // A unique index on id or title rejects a repeated topic. The first
                            // row wins and the conversion continues. Any other error is rethrown.
                            if (ex.Message.IndexOf("constraint failed") >= 0)
                            {
                                Console.WriteLine("Duplicate entry for " + topicId + ". Second entry was dropped.");
                            }
                            else
                                throw ex;
                        }
                        // Hidden entries are stored but left out of the full-text index, so
                        // searches do not find them.
                        if (hidden==0)
                        {
                            parEntryId.Value = topicId;
                            // The FTS docid is set to the journal rowid so search hits can be
                            // joined back to the journal. The lookup is by id, so for a dropped
                            // duplicate it returns the earlier row.
                            var rowid = (long)myBibleJournalGetRowIdCmd.ExecuteScalar();
                            parRowid.Value = rowid;
                            parTitleFTS.Value = topicId;
                            // Tags are replaced by spaces and whitespace runs are collapsed, so
                            // words on either side of a tag stay separate in the index.
                            parContentFTS.Value = stripTags(entryContent).Trim();
                            try
                            {
                                myBibleJournalFTSCmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.IndexOf("constraint failed") >= 0)
                                {
                                    Console.WriteLine("Duplicate FTS entry for " + topicId + ". Second entry was dropped.");
                                }
                                else
                                    throw ex;
                            }
                        }
                        recordCount++;
						// A progress line is printed at most every TIMER_UPDATE_SECONDS seconds,
						// and only after half a group has been processed.
						if (stopWatch != null && recordCount >= groupCount/2 && 
							stopWatch.ElapsedMilliseconds > updateTimer + TIMER_UPDATE_SECONDS*1000)
                        {
                            updateTimer = stopWatch.ElapsedMilliseconds;
                            TimeSpan timeSpent = stopWatch.Elapsed;
                            // Remaining time is elapsed × total ÷ done − elapsed. For example, 10
                            // s for 100 of 400 gives 40 − 10 = 30 s.
                            var timeRemaining = TimeSpan.FromMilliseconds(updateTimer * numRecords / recordCount - updateTimer);
                            // The cursor is moved back to column 0 so each update overwrites the
                            // same console line.
                            Console.SetCursorPosition(0, Console.CursorTop);
                            Console.Write(String.Format("{0:00}:{1:00}:{2:00}", (int)timeSpent.TotalHours, timeSpent.Minutes, timeSpent.Seconds) + " " + recordCount + " of " + numRecords + ". Est. remaining: " + String.Format("{0:00}:{1:00}:{2:00}", (int)timeRemaining.TotalHours, timeRemaining.Minutes, timeRemaining.Seconds) + " ");
                        }
                    }
                    entries.Clear();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error processing " + topicId);
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                throw;
            }            
            reader.Close();
            if (useOpenOffice && stopWatch != null)
                stopWatch.Stop();

            // Images collected by the converter while processing entries are written only after
            // every entry has been handled.
            if (convRTF2MySword.Images.Count > 0)
            {
                foreach (Image image in convRTF2MySword.Images)
                {
                    parDescrData.Value = image.Filename;
                    parContentData.Value = image.Data;
                    myBibleDataCmd.ExecuteNonQuery();
                    if (image.Filename.EndsWith(".bmp"))
                    {
                        Console.WriteLine("BMP format is not compressed, it is advisable to convert it to JPEG: " + image.Filename);
                    }
                }
            }

            string detailCustomCSS = convRTF2MySword.rtfOO2MySword.getCustomCSS();

            string detailTitle = fn;
            string detailName = null;
            string description = fn;
            bool strong = false;
            string comments = fn;
            string author = null;
            string version = "";
            DateTime? versionDate = null;
            string publishDate = null;
            string publisher = null;
            string creator = null;
            string source = null;
            string language = null;
            bool rtl = false;
            string editorialComments = null;
            // Rows are ordered by name, so "version.major" is read before "version.minor" and the
            // minor part is appended after it. For example, 2 and 1 give "2.1".
            twReCmd.CommandText = "select name, value from config order by name";
            reader = twReCmd.ExecuteReader();
            // The about text may use a different code page from the entry content, so the
            // converter encoding is switched before the config values are converted.
            cfgRTF = config.GetSection("RTF");
            encodingContent = cfgRTF.GetValue<string>("EncodingAbout");
            convRTF2MySword.RTFEncoding = Encoding.GetEncoding(encodingContent);
            while (reader.Read()) {
                string val = null;
                if (!reader.IsDBNull(1)) {
                    val = reader.GetString(1);
                    switch (reader.GetString(0).ToLower()) {
                        case "title":
                            detailTitle = val;
                            break;
                        case "description":
                            description = val;
                            break;
                        case "about":
                            comments = convRTF2MySword.ConvertRTF2MySword(val);
                            break;
                        case "abbrev":
                            detailName = val;
                            break;
                        case "strong":
                            strong = val.Equals("1");
                            break;
                        case "author":
                            author = val;
                            break;
                        case "version.major":
                            version = val;
                            break;
                        case "version.minor":
                            version += "." + val;
                            break;
                        case "version.date":
                            versionDate = Convert.ToDateTime(val);
                            break;
                        case "publish.date":
                            publishDate = val;
                            break;
                        case "publisher":
                            publisher = val;
                            break;
                        case "creator":
                            creator = val;
                            break;
                        case "source":
                            source = val;
                            break;
                        case "lang":
                            language = val.ToLower();
                            // The language is cut to three characters to fit the NVARCHAR(3)
                            // column. For example, "english" becomes "eng".
                            if (language.Length > 3)
                                language = language.Substring(0, 3);
                            break;
                        case "r2l":
                            rtl = (val == "1");
                            break;
                        case "editorial.comments":
                            editorialComments = val;
                            break;
                    }
                }
            }
            reader.Close();

            // When there is no abbrev entry, the title is used as both the name and the
            // abbreviation.
            if (detailName==null)
                detailName = detailTitle;
            description = convRTF2MySword.ConvertRTF2MySword(description);
            comments = convRTF2MySword.ConvertRTF2MySword(comments);

            myBibleJournalCmd = mybibleSqlite.CreateCommand();
            myBibleJournalCmd.CommandText = @"Insert into details(name,title, abbreviation, description, comments, author, version, versiondate, publishdate, publisher, creator, source, editorialcomments, language, readonly, righttoleft, customcss)
                values(@name,@title, @abbreviation, @description, @comments, @author, @version, @versiondate, @publishdate, @publisher, @creator, @source, @editorialcomments, @language, 1, @rtl, @customcss)";
            CreateParameter(myBibleJournalCmd, "@name", detailName);
            CreateParameter(myBibleJournalCmd, "@title", detailTitle);
            CreateParameter(myBibleJournalCmd, "@description", description);
            CreateParameter(myBibleJournalCmd, "@comments", comments);
            CreateParameter(myBibleJournalCmd, "@abbreviation", detailName);
            CreateParameter(myBibleJournalCmd, "@author", author);
            CreateParameter(myBibleJournalCmd, "@version", version);
            CreateParameter(myBibleJournalCmd, "@versiondate", versionDate);
            CreateParameter(myBibleJournalCmd, "@publishdate", publishDate);
            CreateParameter(myBibleJournalCmd, "@publisher", publisher);
            CreateParameter(myBibleJournalCmd, "@creator", creator);
            CreateParameter(myBibleJournalCmd, "@source", source);
            // Plain text without paragraph tags is turned into paragraphs, one per line. For
            // example, "a\nb" becomes "<p>a</p><p>b</p>".
            if (editorialComments != null && editorialComments.IndexOf("<p") < 0)
            {
                editorialComments = "<p>" + editorialComments.Replace("\n", "</p><p>") + "</p>";
            }
            CreateParameter(myBibleJournalCmd, "@editorialcomments", editorialComments);
            CreateParameter(myBibleJournalCmd, "@language", language);
            CreateParameter(myBibleJournalCmd, "@rtl", rtl);
            CreateParameter(myBibleJournalCmd, "@customcss", detailCustomCSS);

            myBibleJournalCmd.ExecuteNonQuery();

            myBibleTransaction.Commit();

            mybibleSqlite.Close();
            twSqlite.Close();
            foreach (ExtModule extmod in extmods.Values)
                extmod.connection.Close();
        }

        /// <summary>
        /// ISO-8859-1 maps every byte to the character with the same code. The decompressed RTF
        /// therefore comes through byte for byte, and the RTF converter applies the real encoding
        /// later.
        /// </summary>
        private string decompress(byte[] data) {
            Stream strm = new MemoryStream(data);
            ZLibStream zlib = new ZLibStream(strm, CompressionMode.Decompress);
            StreamReader reader = new StreamReader(zlib, IsoEncoding);
            return reader.ReadToEnd();
        }

        private string fixRTFUTF8Links(string text) {
            return twUTF8Links.Replace(text, delegate(Match m)
            {
                string value = m.Value;
                value = utf8Escape.Replace(value, delegate(Match m1) {
                    // A run of \'xx escapes is joined into bytes and decoded as UTF-8. For
                    // example, "\'c3\'a9" gives the bytes C3 A9, which decode to "é".
                    return System.Text.Encoding.UTF8.GetString(RTF2MySwordHTML.StringToByteArray(m1.Value.Replace("\\'", "")));
                });
                return value;
            });
        }

        private string fixRTFUTF8LinksOpenOffice(string text)
        {
            return twUTF8Links.Replace(text, delegate (Match m)
            {
                string value = m.Value;
                value = utf8Escape.Replace(value, delegate (Match m1)
                {
                    var tmp = new StringBuilder();
                    string value = System.Text.Encoding.UTF8.GetString(RTF2MySwordHTML.StringToByteArray(m1.Value.Replace("\\'", "")));
                    for (int i = 0; i < value.Length; i++)
                    {
                        char c = value[i];
                        tmp.Append('\\').Append('u');
                        tmp.Append((int)c);
                        tmp.Append(' ');
                    }
                    return tmp.ToString();
                });
                return value;
            });
        }

        private static string GetBlobAsString(DbDataReader reader, int field)
        {
            if (reader.IsDBNull(field))
                return "";

            var blob = reader.GetValue(field);
            if (blob.GetType().Name == "Byte[]")
            {
                byte[] item = (byte[])blob;
                StringBuilder value = new StringBuilder();
                foreach (byte num in item)
                {
                    // Each byte becomes the character with the same code, which is the same
                    // byte-for-byte mapping as ISO-8859-1.
                    value.Append(char.ConvertFromUtf32(num));
                }
                return value.ToString();
            }
            else if (blob.GetType().Name == "String")
            {
                return (string)blob;
            }
            return "";
        }

        private string stripTags(string html)
        {
            // Tags are replaced with a space instead of being removed, so adjacent words do not
            // merge before whitespace is collapsed.
            string text = tagPat.Replace(html, " ").Trim();
            text = spacePat.Replace(text, " ");
            return text;
        }

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("TheWord Book to MySword converter");
                Console.WriteLine("Usage:");
                Console.WriteLine("\tTheWordBook2MySword <TheWord file>");
            }
            else
            {
                // The code-page provider has to be registered before the converter object is
                // created, because its field initializers call GetEncoding for ISO-8859-1 and
                // Windows-1252.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                bool anyErrors = false;
                foreach(string arg in args) {
                    string[] files;
                    files = new string[] { arg };
                    // A wildcard argument is expanded only against the current directory.
                    if (arg.Contains('*') || arg.Contains('?'))
                        files = Directory.GetFiles(Directory.GetCurrentDirectory(), arg);
                    if (files.Length == 0)
                        Console.WriteLine("File " + arg + " does not exist");
                    else
                    {
                        foreach (string file in files) {
                            try
                            {
                                Console.WriteLine("Migrating " + file);
                                // A failure on one file is reported, and the remaining files are
                                // still processed.
                                new TheWordBook2MySword(file);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Failed migrating " + file + ". " + ex.ToString());
                                anyErrors = true;
                            }
                        }
                    }
                }
                // The program waits for a key only when some file failed, so the error messages
                // stay visible.
                if (anyErrors) {
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey(true);
                }
            }
        }
    }
}
