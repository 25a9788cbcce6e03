/*
 * Converts RTF text into HTML for MySword modules by round-tripping it through an office suite
 * reached via OOLib, then rewriting the exported HTML with regular expressions. The single-string
 * conversion writes the RTF to a temp folder, has the suite load it and save it as HTML, and keeps
 * only the body. It then turns links into dictionary, Bible, Strong and reference anchors,
 * extracts images into the caller's list, maps font sizes and units to em, and replaces colours
 * with classes. The list overload batches entries, splits the result back per entry and can
 * rebuild indented paragraphs as HTML lists. The Colors, BackColors and ListStyleWithParenthesis
 * values gathered across calls feed getCustomCSS, and the office connection stays open from the
 * first conversion until DisposeOO or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using OOLib;

namespace MySword.RTF2MySword
{
	/// <summary>
	/// Holds one office connection and the compiled patterns for reuse across conversions; dispose
	/// it to terminate the office desktop.
	/// </summary>
	public class RTFOO2MySwordHTML : IDisposable
	{
		/// <summary>
		/// Office connection state: null until the first conversion, and reset to null by DisposeOO
		/// so the next conversion reconnects.
		/// </summary>
		ServiceManager serviceManager;
		Desktop desktop;
		TextDocument textDoc;
		/// <summary>
		/// Patterns compiled together on the first conversion and reused afterwards.
		/// </summary>
		Regex htmllinkPat;
		Regex imagePat;
		Regex fontSizePat;
		Regex colorPat;
		Regex bgColorPat;
		Regex backColorPat;
		Regex unitSizePat;
		Regex cleanPat;
		Regex cleanPat2;
		Regex emptySpanPat;
		Regex cleanFontPat;
		Regex underlineRefPat;
		Regex newlinePat;
		Regex cleanEmptyParPat;
		/// <summary>
		/// Display names indexed by book number minus one, so book 1 is at index 0.
		/// </summary>
		string[] biblenames;
		/// <summary>
		/// Maps a book name or abbreviation found in text to its number, and the next field maps
		/// that number back to the name used in output.
		/// </summary>
		Dictionary<string, int> booknumber;
		Dictionary<int, string> bookname;
		Regex reformatParPat;

		public RTFOO2MySwordHTML(string[] biblenames, Dictionary<string, int> booknumber, Dictionary<int, string> bookname)
		{
			this.biblenames = biblenames;
			this.booknumber = booknumber;
			this.bookname = bookname;
		}

		/// <summary>
		/// Options that change the output; CleanTopBottomMargins takes effect only if it is set
		/// before the first conversion, because it is baked into cleanPat then.
		/// </summary>
		public bool CleanFonts;
		public bool CleanTopBottomMargins;
		public bool CleanEmptyParagraphs;
		public bool ThemeColor;

		/// <summary>
		/// Hex colour codes seen so far, stored as both key and value so each code appears once in
		/// sorted order; they fill up across calls until getCustomCSS reads them.
		/// </summary>
		public SortedList<string, string> Colors = new SortedList<string, string>();
		public SortedList<string, string> BackColors = new SortedList<string, string>();
		/// <summary>
		/// Theme palette, built on the first GetThemedColor call.
		/// </summary>
		HSLColor gray;
		List<HSLColor> colors;

		/// <summary>
		/// Text placed between entries when several go through one conversion and searched for
		/// afterwards to split them, so it must never occur in an entry's own content.
		/// </summary>
		public string OPENOFFICE_BREAK = "TheWord2MySwordRTFMigrationToolBreak_90551a001e99f30a7bfdf449b3ac1d22dfd5b5e0";

		/// <summary>
		/// Set by GetListStyleType when a numbered list uses parentheses; getCustomCSS then appends
		/// the CSS below.
		/// </summary>
		public bool ListStyleWithParenthesis = false;
		/// <summary>
		/// Each class keeps its own counter and draws the marker itself; the classes ending in 2
		/// add an opening parenthesis before the number.
		/// </summary>
		public string CSSListStyleWithParenthesis = @"
ol.li-no-par{ list-style:none; counter-reset:li1; position:relative; }
ol.li-no-par > li:before { counter-increment:li1; content: counter(li1, decimal) ')'; position:absolute; left:0.5em; }
ol.li-al-par{ list-style:none; counter-reset:li2; position:relative; }
ol.li-al-par > li:before { counter-increment:li2; content: counter(li2, upper-alpha) ')'; position:absolute; left:0.5em; }
ol.li-ro-par{ list-style:none; counter-reset:li3; position:relative; }
ol.li-ro-par > li:before { counter-increment:li3; content: counter(li3, upper-roman) ')'; position:absolute; left:0.2em; }
ol.li-lal-par{ list-style:none; counter-reset:li4; position:relative; }
ol.li-lal-par > li:before { counter-increment:li4; content: counter(li4, lower-alpha) ')'; position:absolute; left:0.6em; }
ol.li-lro-par{ list-style:none; counter-reset:li5; position:relative; }
ol.li-lro-par > li:before { counter-increment:li5; content: counter(li5, lower-roman) ')'; position:absolute; left:0.4em; }
ol.li-no-par2{ list-style:none; counter-reset:li6; position:relative; }
ol.li-no-par2 > li:before { counter-increment:li6; content: '(' counter(li6, decimal) ')'; position:absolute; left:0; }
ol.li-al-par2{ list-style:none; counter-reset:li7; position:relative; }
ol.li-al-par2 > li:before { counter-increment:li7; content: '(' counter(li7, upper-alpha) ')'; position:absolute; left:0; }
ol.li-ro-par2{ list-style:none; counter-reset:li8; position:relative; }
ol.li-ro-par2 > li:before { counter-increment:li8; content: '(' counter(li8, upper-roman) ')'; position:absolute; left:0; }
ol.li-lal-par2{ list-style:none; counter-reset:li9; position:relative; }
ol.li-lal-par2 > li:before { counter-increment:li9; content: '(' counter(li9, lower-alpha) ')'; position:absolute; left:0; }
ol.li-lro-par2{ list-style:none; counter-reset:li10; position:relative; }
ol.li-lro-par2 > li:before { counter-increment:li10; content: '(' counter(li10, lower-roman) ')'; position:absolute; left:0; }
";

		/// <summary>
		/// MaxRetrySaveHTML counts retries after the first save, so 3 allows up to four attempts.
		/// </summary>
		public bool ReformatHTMLList = true;
		public int MaxRetrySaveHTML = 3;
		/// <summary>
		/// In tenths of an em: with 10, any computed size of 1.0em or less loses its wrapper and is
		/// left at normal size.
		/// </summary>
		public int MinFontSize = 10;

		/// <summary>
		/// Returns the body HTML as a single trimmed line; images found are appended to Images,
		/// which is shared across calls so their numbering continues.
		/// </summary>
		public string ConvertRTF2MySwordViaOpenOffice(string rtf, List<Image> Images)
		{
			string html = rtf;

			// Both this block and the connection run only when no connection exists, which is also
			// the case after a failed conversion has called DisposeOO.
			if (serviceManager == null)
			{
				serviceManager = new ServiceManager();
				desktop = serviceManager.CreateDesktop();
				htmllinkPat = new Regex("<A HREF=\"([^\"]+)\">(.*?)</A>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				imagePat = new Regex("<IMG SRC=\"([^\"]+)\"([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				fontSizePat = new Regex(@"<FONT SIZE=""?(\d+)""?([^>]*)>(.*?)</FONT>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				// Removes language and class attributes, fixed widths and heights, column tags,
				// border colours and DL/DD tags, plus margin and line-height declarations when
				// that option is on.
				cleanPat = new Regex(" LANG=\"en-(GB|US)\"| CLASS=\"western\"| (WIDTH|HEIGHT)=\\d+|<COL [^>]+>\\s*| BORDERCOLOR=\"[^\"]+\"|</?D[DL]>\\s*" + (CleanTopBottomMargins ? @"|(margin-(top|bottom)|line-height):\s?\d+(\.\d+)?(\w+|%);?\s*" : ""), RegexOptions.IgnoreCase);
				cleanPat2 = new Regex(@" (LANG|STYLE)=""""", RegexOptions.IgnoreCase);
				emptySpanPat = new Regex("<SPAN>(.*?)</SPAN>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				cleanFontPat = new Regex("<FONT FACE=\"([^\"]+)\">(.*?)</FONT>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				cleanEmptyParPat = new Regex(@"<P[^>]*>\s*(<BR/?>\s*)?</P>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				unitSizePat = new Regex(@"(margin-top|margin-bottom|margin-left|text-indent):\s*(-?\d+([.]\d+)?)(in|cm)", RegexOptions.IgnoreCase);
				colorPat = new Regex(@"<FONT COLOR=""#([0-9a-f]+)"">(.*?)</FONT>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				backColorPat = new Regex(@"<SPAN STYLE=""background:\s*#([0-9a-f]+)"">(.*?)</SPAN>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				bgColorPat = new Regex(@"BGCOLOR=""#([0-9a-f]+)""", RegexOptions.IgnoreCase);
				// Matches underlined references written as book_chapter:verse, optionally with a
				// verse range, such as Name_3:16-18.
				underlineRefPat = new Regex("<U>(([^_]+)_(\\d+):(\\d+(-\\d+)?))</U>", RegexOptions.IgnoreCase);
				newlinePat = new Regex(@" *[\r\n]+ *");
			}

			// Removes list-text control words, and the caps controls are applied by uppercasing
			// the text directly, before the RTF goes to the office suite. The empty group in their
			// place ends a control word just before them, which would otherwise run into the text.
			rtf = rtf.Replace("\\listtext", "");
			rtf = new Regex(@"\\caps1 ?(.*?)\\caps0 ?").Replace(rtf, m => "{}" + m.Groups[1].Value.ToUpper());
			rtf = new Regex(@"\\caps ?(.*?)(?=\\plain)").Replace(rtf, m => "{}" + m.Groups[1].Value.ToUpper());
			// The office suite needs a full RTF document, so bare fragments get a header and
			// closing brace.
			if (!rtf.StartsWith("{\\rtf1")) rtf = "{\\rtf1\n" + rtf + "\n}";

			// The relative folder is emptied on every call so old exports and images can't be
			// mistaken for this call's; files that can't be deleted are ignored.
			string tempFolder = "temp";
			if (!Directory.Exists(tempFolder))
			{
				Directory.CreateDirectory(tempFolder);
			}
			else
			{
				try
				{
					Array.ForEach(Directory.GetFiles(tempFolder), File.Delete);
				}
				catch { }
			}

			string tempFilename = "";
			// A second file name is tried once if the first write fails, for example when a
			// previous export still holds the file; a second failure is rethrown.
			for (int attempts = 0; attempts < 2; attempts++)
			{
				try
				{
					if (attempts < 1) tempFilename = Path.Combine(tempFolder, "rtf.rtf"); else tempFilename = Path.Combine(tempFolder, "rtf1.rtf");
					File.WriteAllText(tempFilename, rtf);
				}
				catch (Exception ex)
				{
					if (attempts < 1)
					{
						Console.WriteLine("Retrying save RTF " + (attempts + 1));
						continue;
					}
					throw ex;
				}
				break;
			}

			string rtfpath = Path.GetFullPath(tempFilename);

			try
			{
				// The exported HTML and any image files it refers to end up in the same temp
				// folder, where the image step below reads them.
				textDoc = desktop.LoadComponentFromFile<TextDocument>(rtfpath, "_blank", FrameSearchFlag.None, true);
				var property = new[] { ServiceManager.Instance.CoreReflection.CreateProperty("Overwrite", true),
					ServiceManager.Instance.CoreReflection.CreateProperty("FilterName", "HTML (StarWriter)") };
				rtfpath = Path.GetFullPath(Path.Combine(tempFolder, "html.html"));
				// Attempts run from 0 to MaxRetrySaveHTML inclusive; only the last failure is
				// rethrown.
				for (int attempts = 0; attempts <= MaxRetrySaveHTML; attempts++)
				{
					try
					{
						textDoc.StoreAsFileName(rtfpath, property);
					}
					catch (Exception ex)
					{
						if (attempts < MaxRetrySaveHTML)
						{
							Console.WriteLine("Retrying save as HTML " + (attempts + 1));
							continue;
						}
						throw ex;
					}
					break;
				}

				// Only the document is closed here; the desktop stays open for the next call.
				textDoc.OODispose();
				textDoc = null;
			}
			catch (Exception ex)
			{
				// Any office failure tears down the whole connection so the next call starts
				// fresh.
				DisposeOO();
				throw ex;
			}

			html = File.ReadAllText(rtfpath);
			// Keeps the text between the end of the opening body tag and the closing body tag; if
			// either tag is missing, that side is left uncut.
			int pos = html.IndexOf("<BODY");
			if (pos == -1) pos = html.IndexOf("<body");
			if (pos > 0)
			{
				pos = html.IndexOf(">", pos);
				if (pos > 0) html = html.Substring(pos + 1);
			}
			pos = html.LastIndexOf("</BODY>");
			if (pos == -1) pos = html.IndexOf("</body>");
			if (pos > 0) html = html.Substring(0, pos);

			// Link text is stripped of coloured FONT wrappers first, so colours inside links don't
			// become colour classes later.
			html = htmllinkPat.Replace(html, delegate(Match m)
			{
				string href = m.Groups[1].Value;
				string content = m.Groups[2].Value;
				content = colorPat.Replace(content, k => k.Groups[2].Value);
				string value;
				if (href.StartsWith("tw://[self]"))
				{
					//dictionary
					string key = href.Substring(12, href.Length - 12);
					// The key starts after the prefix and one more character; a trailing
					// &amp;popup option is cut off.
					pos = key.IndexOf("&amp;popup");
					if (pos > 0) key = key.Substring(0, pos);
					value = @"<a class='dict' href='#d" + key + "'>" + content + "</a>";
				}
				else if (href.StartsWith("tw://*.*?txt"))
				{
					string url = href.Substring(13, href.Length - 13);
					value = @"<a class='ref' href='r" + url + "'>" + content + "</a>";
				}
				else if (href.StartsWith("tw://[strong]"))
				{
					// Strong links show the number itself rather than the original link text.
					string url = href.Substring(14, href.Length - 14);
					value = @"<a class='strong' href='#s" + url + "'>" + url + "</a>";
				}
				else if (href.StartsWith("tw://bible.*"))
				{
					//bible
					string url = href.Substring(16, href.Length - 16);
					string br = content;
					try
					{
						// Anything after a pipe, written either literally or URL-encoded as %7C,
						// is not part of the reference.
						pos = url.IndexOf("%7C");
						if (pos == -1) pos = url.IndexOf("|");
						if (pos > 0) url = url.Substring(0, pos);
						string[] key = url.Split('.');
						int bn = Convert.ToInt32(key[0]);
						if (bn > 0)
						{
							if (br.IndexOf("[vref]") >= 0)
							{
								br = biblenames[bn - 1];
								if (key.Length > 1)
								{
									br += " " + key[1];
									if (key.Length > 2)
									{
										br += ":" + key[2];
										if (key.Length > 4)
										{
											string[] k = br.Split('-');
											br = k[0];
											if (k.Length > 1)
											{
												if (key[0] == k[1])
												{
													if (key[1] == key[3])
													{
														br += "-" + key[4];
													}
													else
													{
														br += "-" + key[3] + ":" + key[4];
													}
												}
												else
												{
													bn = Convert.ToInt32(k[1]);
													br += "-" + biblenames[bn - 1] + " ";
													br += key[3] + ":" + key[4];
												}
											}
										}
									}
								}
							}
							else
							{
								// Link text other than the [vref] placeholder is kept as written,
								// without underline tags.
								br = br.Replace("<U>", "").Replace("</U>", "");
							}
						}
						else
						{
							// Book number 0: the reference is read from the link text instead,
							// whose first word is looked up in booknumber and replaced by the name
							// from bookname; the rewritten text becomes both the href and the
							// shown text.
							br = newlinePat.Replace(br, " ");
							pos = br.IndexOf(' ');
							if (pos < 0) url = br; else url = br.Substring(0, pos);
							bn = booknumber[url];
							br = bookname[bn] + br.Substring(pos);
							url = br;
						}
						// A verse of 0 means a whole chapter, so Psalms 23:0 is shown as Psalms 23
						// while the href keeps its form.
						if (br.EndsWith(":0")) br = br.Substring(0, br.Length - 2);
						value = @"<a class='bible' href='#b" + url + "'>" + br + "</a>";
					}
					catch (Exception)
					{
						// Any parse failure, such as a non-numeric book, an unknown name or a
						// missing array entry, falls back to a link marked with #t and logs the
						// first 20 characters of the RTF.
						Console.WriteLine(href + " : error converting hyperlink to Bible reference for " + (rtf.Length < 20 ? rtf : rtf.Substring(0, 20) + "..."));
						value = @"<a class='bible' href='#t" + url + "'>" + url + "</a>";
					}
				}
				else if (href.StartsWith("http"))
				{
					value = "<a href=\"" + href + "\">" + content + "</a>";
				}
				else
				{
					string url = href;
					value = @"<a class='ref' href='r" + url + "'>" + content + "</a>";
				}
				return value;
			});

			// Each image is copied into Images under the next sequence number with its extension
			// kept: with two images already stored, pic.gif becomes 3.gif. Its other attributes
			// are dropped.
			html = imagePat.Replace(html, delegate(Match m)
			{
				string src = m.Groups[1].Value;
				string attr = m.Groups[2].Value;

				byte[] bytes = File.ReadAllBytes(Path.Combine(tempFolder, src));
				string destFilename = src;
				pos = destFilename.LastIndexOf('.');
				if (pos > 0)
				{
					destFilename = (Images.Count + 1) + destFilename.Substring(pos);
				}

				Images.Add(new Image(destFilename, bytes));

				string value = "<img src='" + destFilename + "'/>";
				return value;
			});

			html = cleanPat.Replace(html, "");
			// A point size in the style attribute wins and is divided by ten, so 12pt gives 1.2em.
			// Otherwise the HTML size attribute N gives N/2*2.5/3 em: SIZE=4 gives 1.67em, and
			// SIZE=2 gives 0.83em, which is at or below the minimum and so unwrapped.
			html = fontSizePat.Replace(html, delegate(Match m)
			{
				string attr = m.Groups[2].Value;
				pos = attr.IndexOf("font-size: ");
				if (pos > 0)
				{
					pos += "font-size: ".Length;
					int posEnd = attr.IndexOf("pt", pos);
					if (posEnd > pos)
					{
						double fsize = Convert.ToInt32(attr.Substring(pos, posEnd - pos)) / 10.0;
						if (fsize <= MinFontSize / 10.0) return m.Groups[3].Value;
						return "<span style='font-size:" + fsize.ToString("0.##") + "em;line-height:1em'>" + m.Groups[3].Value + "</span>";
					}
				}
				else
				{
					double fsize = Convert.ToInt32(m.Groups[1].Value) / 2.0 * 2.5 / 3.0;
					if (fsize <= MinFontSize / 10.0) return m.Groups[3].Value;
					return "<span style='font-size:" + fsize.ToString("0.##") + "em;line-height:1em'>" + m.Groups[3].Value + "</span>";
				}
				return m.Groups[3].Value;
			});
			if (CleanFonts)
			{
				html = cleanFontPat.Replace(html, m => m.Groups[2].Value);
			}
			// Runs after cleanPat because removing margins can leave STYLE attributes empty.
			html = cleanPat2.Replace(html, "");
			html = emptySpanPat.Replace(html, m => m.Groups[1].Value);
			// Symbol-font bullet code points and the o-tab sublist marker become real bullet
			// glyphs, which ReformatOOHTMLList looks for when rebuilding lists.
			html = html.Replace("\xf0b7", "•");
			html = html.Replace("\xF0A7", "▪");
			html = html.Replace("\no\t", "\n◦\t");
			// Inches and centimetres become em: centimetres are first divided by 2.54, then left
			// margin and indent are multiplied by 5 and top and bottom margins by 6. So 0.5in of
			// margin-left gives 2.5em and 2.54cm of margin-top gives 6.0em.
			html = unitSizePat.Replace(html, delegate(Match m)
			{
				string text = m.Groups[1].Value.ToLower();
				double num = Convert.ToDouble(m.Groups[2].Value);
				if (m.Groups[4].Value.ToLower().Equals("cm")) num /= 2.54;
				if (text.Equals("text-indent") || text.Equals("margin-left"))
					num *= 5;
				else num *= 6;
				return text + ": " + num.ToString("0.0#") + "em";
			});
			// Black text needs no class; any other colour becomes class _hex and is recorded for
			// getCustomCSS.
			html = colorPat.Replace(html, delegate(Match m)
			{
				string color = m.Groups[1].Value;
				if (color == "000000") return m.Groups[2].Value;
				else
				{
					Colors[color] = color;
					return "<span class='_" + color + "'>" + m.Groups[2].Value + "</span>";
				}
			});
			html = backColorPat.Replace(html, delegate(Match m)
			{
				string color = m.Groups[1].Value;
				BackColors[color] = color;
				return "<span class='__" + color + "'>" + m.Groups[2].Value + "</span>";
			});
			// A BGCOLOR attribute is swapped in place for the matching class attribute.
			html = bgColorPat.Replace(html, delegate(Match m)
			{
				string color = m.Groups[1].Value;
				BackColors[color] = color;
				return "class='__" + color + "'";
			});
			// With booknumber mapping Name to 43, Name_3:16 becomes href #b43.3.16 with the text
			// Name 3:16; unknown book names are left untouched.
			html = underlineRefPat.Replace(html, delegate(Match m)
			{
				string s = m.Groups[2].Value;
				int n = 1;
				if (booknumber.ContainsKey(s))
				{
					n = booknumber[s];
				}
				else
				{
					Console.WriteLine("Bible reference " + s + " not known");
					return m.Value;
				}
				string url = n + "." + m.Groups[3].Value + "." + m.Groups[4].Value;
				return "<a class='bible' href='#b" + url + "'>" + m.Groups[1].Value.Replace('_', ' ') + "</a>";
			});
			// Only these named entities are decoded; &amp;, &lt; and &gt; stay encoded.
			html = html.Replace("&quot;", "\"");
			html = html.Replace("&lsquo;", "‘");
			html = html.Replace("&rsquo;", "’");
			html = html.Replace("&ldquo;", "“");
			html = html.Replace("&rdquo;", "”");
			html = html.Replace("&ndash;", "–");
			html = html.Replace("&mdash;", "—");
			html = html.Replace("&hellip;", "…");
			if (CleanEmptyParagraphs)
			{
				html = cleanEmptyParPat.Replace(html, "");
			}
			// Every line break and the spaces around it collapse to one space, so each entry's
			// HTML ends up on one line.
			html = newlinePat.Replace(html, " ");
			return html.Trim();
		}

		/// <summary>
		/// A batch runs from entry i until the next entry's colour table differs from entry i's,
		/// and the batch goes through the office suite once. Each entry's content is then replaced
		/// by its HTML.
		/// </summary>
		public void ConvertRTF2MySwordViaOpenOffice(List<Entry> entries, List<Image> Images)
		{
			for (int i = 0; i < entries.Count; )
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(@"{\rtf1" + "\n");

				int j = 0;
				string rtfheading = GetRTFColorTable(entries[i].content);
				for (j = i; j < entries.Count; j++)
				{
					Entry entry = entries[j];
					string t = entry.content.Trim();
					if (t.StartsWith("{\\rtf1"))
					{
						// Removes the leading {\rtf1 and the last character, which closes that
						// group, so the entry can be nested in the batch document.
						t = t.Substring(6, t.Length - 7);
					}
					sb.Append(t);
					if (j < entries.Count - 1)
					{
						string rtfheading2 = GetRTFColorTable(entries[j + 1].content);
						if (rtfheading2 != rtfheading) { break; }
					}

					// The marker goes only between entries of one batch; a break above skips it,
					// so no marker follows the batch's last entry.
					if (j < entries.Count - 1) sb.Append("\n" + @"\par " + OPENOFFICE_BREAK + @"\par" + "\n");
				}
				sb.Append("\n}");
				// After a break, j is the batch's last entry; after a full run, j equals the
				// count, so end is clamped to it.
				int end = Math.Min(j + 1, entries.Count);

				var t2 = ConvertRTF2MySwordViaOpenOffice(sb.ToString(), Images);

				// The concatenated result is split back on the marker, so piece j belongs to
				// entries[i] in order; a marker occurring inside an entry's own text yields extra
				// pieces, and the i >= end guard then warns and stops consuming at the batch's end.
				var arrHtml = Regex.Split(t2, OPENOFFICE_BREAK);
				for (j = 0; j < arrHtml.Length; j++)
				{
					string html = arrHtml[j];
					if (i >= end)
					{
						Console.WriteLine("Warning: " + OPENOFFICE_BREAK + " found in the content");
						break;
					}

					// The outer loop has no increment; i moves only here, one step per HTML piece.
					entries[i].content = ReformatHTMLList ? ReformatOOHTMLList(html.Trim()) : html.Trim();
					i++;
				}
			}
		}

		/// <summary>
		/// Returns the text from {\colortbl; through the next closing brace, or an empty string, so
		/// entries without a table compare equal to each other.
		/// </summary>
		public string GetRTFColorTable(string text)
		{
			int posStart = text.IndexOf(@"{\colortbl;");
			if (posStart < 0) return "";
			int posEnd = text.IndexOf('}', posStart + @"{\colortbl;".Length);
			if (posEnd < 0) return "";
			return text.Substring(posStart, posEnd - posStart + 1);
		}

		/// <summary>
		/// The pattern either matches a paragraph with an em left margin, an optional em text
		/// indent and a bullet or number marker followed by a tab, or matches any other tag in
		/// group 6. The indent string is a stack of open lists, with '*' for ul and '#' for ol.
		/// </summary>
		public string ReformatOOHTMLList(string text)
		{
			if (reformatParPat == null)
			{
				reformatParPat = new Regex(@"<P[^>]*margin-left: (\d+(?:\.\d+)?)em;([^>]*text-indent: (-?\d+(?:\.\d+)?)em;)?[^>]*>\s*([•◦▪]|\(?(?:\d+|[A-Z]+)[.)])\t(.*?)</P>|(<[^>]+>)",
					RegexOptions.IgnoreCase | RegexOptions.Singleline);
			}
			string indent = "";
			return reformatParPat.Replace(text, delegate(Match m)
			{
				string w = m.Groups[6].Value;
				if (w.Length == 0)
				{
					string z = m.Groups[4].Value;
					string b = m.Groups[5].Value;
					double textIndent = 0.0;
					if (m.Groups[2].Success) textIndent = Convert.ToDouble(m.Groups[3].Value);
					// Level is round((margin-left + text-indent) / 2 + 1): 2.5em with -2.5em gives
					// 1, and 5.0em with -2.5em gives 2.25, which rounds to 2.
					int level = (int)Math.Round((Convert.ToDouble(m.Groups[1].Value) + textIndent) / 2 + 1);
					char ch = '*';
					// A one-character marker is a bullet and opens ul; longer markers such as 1.,
					// A) or (iv) open ol.
					if (z.Length > 1) ch = '#';
					string prefix = z.Replace("(", "").Replace(")", "").Replace(".", "");
					// A deeper level pushes and opens only one list, even when the level jumps by
					// more than one.
					if (level > indent.Length)
					{
						indent += ch;
						string s = "<ul>";
						if (ch == '#')
						{
							if (z != "1.")
								s = "<ol " + GetListStyleType(prefix, z) + ">";
							else s = "<ol>";
						}
						return s + "<li>" + b + "</li>";
					}
					else if (level < indent.Length)
					{
						string s = "";
						// Closes lists from innermost down to the new level, then adds the item to
						// the list now on top.
						for (int i = indent.Length - 1; i >= level; i--)
						{
							char ch2 = indent[i];
							s += ch2 == '*' ? "</ul>" : "</ol>";
						}
						indent = indent.Substring(0, level);
						return s + "\n<li>" + b + "</li>";
					}
					else
					{
						char ch2 = indent[indent.Length - 1];
						if (ch2 == ch)
						{
							return "<li>" + b + "</li>";
						}
						else
						{
							// Same depth but a different kind: the current list is closed and one
							// of the other kind is opened in its place.
							string s = ch2 == '*' ? "</ul>" : "</ol>";
							indent = indent.Substring(0, level - 1) + ch;
							string s2 = "<ul>";
							if (ch == '#')
							{
								if (z != "1.")
									s2 = "<ol " + GetListStyleType(prefix, z) + ">";
								else s2 = "<ol>";
							}
							return s + "\n" + s2 + "<li>" + b + "</li>";
						}
					}
				}
				else
				{
					// Any other tag closes every open list before it; plain text between tags is
					// never matched and passes through unchanged.
					if (indent.Length > 0)
					{
						string b = "";
						for (int i = indent.Length - 1; i >= 0; i--)
						{
							char ch = indent[i];
							b += ch == '*' ? "</ul>" : "</ol>";
						}
						indent = "";
						return b + "\n" + w;
					}
					else return w;
				}
			});
		}

		public string GetListStyleType(string prefix, string text)
		{
			string typ;
			bool begin_parenthesis = text.StartsWith("(");
			bool end_parenthesis = text.EndsWith(")");
			if (begin_parenthesis | end_parenthesis)
			{
				ListStyleWithParenthesis = true;
				switch (prefix)
				{
					case "A": typ = "li-al-par"; break;
					case "a": typ = "li-lal-par"; break;
					case "I": typ = "li-ro-par"; break;
					case "i": typ = "li-lro-par"; break;
					default: typ = "li-no-par"; break;
				}
				if (begin_parenthesis) typ += "2";
				return "class='" + typ + "'";
			}
			else
			{
				switch (prefix)
				{
					case "A": typ = "upper-latin"; break;
					case "a": typ = "lower-latin"; break;
					case "I": typ = "upper-roman"; break;
					case "i": typ = "lower-roman"; break;
					default: typ = "decimal"; break;
				}
				return "style='list-style-type:" + typ + "'";
			}
		}

		/// <summary>
		/// Returns null when no colours or parenthesized lists were collected. Otherwise it returns
		/// a rule per colour, ._hex for text and .__hex for background, matching the classes
		/// written during conversion.
		/// </summary>
		public string getCustomCSS()
		{
			string result = null;
			if (Colors.Count > 0)
			{
				StringBuilder sb = new StringBuilder();
				foreach (string color in Colors.Values)
				{
					string realcolor = "#" + color;
					if (ThemeColor)
					{
						// With ThemeColor the hex value is turned into an HSLColor and replaced by
						// a palette reference rather than a literal colour.
						var hslCol = (HSLColor)System.Drawing.ColorTranslator.FromHtml(realcolor);
						realcolor = GetThemedColor(hslCol);
					}
					sb.Append("._" + color + "{color:" + realcolor + ";}\n");
				}
				result = sb.ToString();
			}
			if (BackColors.Count > 0)
			{
				StringBuilder sb = new StringBuilder();
				foreach (string color in BackColors.Values)
				{
					string realcolor = "#" + color;
					if (ThemeColor)
					{
						var hslCol = (HSLColor)System.Drawing.ColorTranslator.FromHtml(realcolor);
						realcolor = GetThemedColor(hslCol);
					}
					sb.Append(".__" + color + "{background-color:" + realcolor + ";}\n");
				}
				if (result == null) result = sb.ToString(); else result += sb.ToString();
			}
			if (ListStyleWithParenthesis)
			{
				if (result == null) result = CSSListStyleWithParenthesis; else result += CSSListStyleWithParenthesis;
			}
			return result;
		}

		/// <summary>
		/// Very dark colours (luminosity up to 0.1) map to gray. Otherwise it picks whichever
		/// palette neighbour is nearer by hue, with hue treated as a fraction of a turn: past the
		/// last entry, the first entry's hue plus one is compared.
		/// </summary>
		private string GetThemedColor(HSLColor acolor)
		{
			if (gray == null)
			{
				gray = new HSLColor(128, 128, 128, "gray");
				colors = new List<HSLColor>();
				colors.Add(new HSLColor(153, 0, 0, "red"));
				colors.Add(new HSLColor(230, 126, 0, "orange"));
				colors.Add(new HSLColor(108, 144, 35, "yellowgreen"));
				colors.Add(new HSLColor(0, 128, 0, "green"));
				colors.Add(new HSLColor(51, 139, 139, "bluegreen"));
				colors.Add(new HSLColor(0, 0, 204, "blue"));
				colors.Add(new HSLColor(128, 0, 128, "purple"));
			}
			HSLColor matchedColor;
			if (acolor.Luminosity <= 0.1)
			{
				matchedColor = gray;
			}
			else
			{
				int i = 0;
				for (i = 0; i < colors.Count; i++)
				{
					HSLColor c = colors[i];
					if (c.Hue > acolor.Hue) { break; }
				}
				matchedColor = colors[i - 1];
				if (i < colors.Count)
				{
					HSLColor c = colors[i];
					if (acolor.Hue - matchedColor.Hue > c.Hue - acolor.Hue) matchedColor = c;
				}
				else
				{
					HSLColor c = colors[0];
					if (acolor.Hue - matchedColor.Hue > (c.Hue + 1) - acolor.Hue) matchedColor = c;
				}
			}
			// Differences are scaled to percent and degrees; a luminosity difference under 5
			// points gives just @name, otherwise an @adjust expression with the hue, saturation
			// and luminosity offsets.
			int adjLum = (int)((acolor.Luminosity - matchedColor.Luminosity) * 100);
			int adjSat = (int)((acolor.Saturation - matchedColor.Saturation) * 100);
			int adjHue = (int)((acolor.Hue - matchedColor.Hue) * 360);
			if (Math.Abs(adjLum) < 5)
				return "@" + matchedColor.Name;
			else
				return "@adjust(@" + matchedColor.Name + "," + adjHue + "," + adjSat + "%," + adjLum + "%)";
		}

		/// <summary>
		/// Releases the document, desktop and service manager in that order, skipping any already
		/// disposed, and nulls them so the next conversion reconnects.
		/// </summary>
		public void DisposeOO()
		{
			if (textDoc != null)
			{
				if (!textDoc.IsDisposed) textDoc.OODispose();
				textDoc = null;
			}
			if (desktop != null)
			{
				desktop.Terminate();
				if (!desktop.IsDisposed) desktop.Dispose();
				desktop = null;
			}
			if (serviceManager != null)
			{
				if (!serviceManager.IsDisposed) serviceManager.Dispose();
				serviceManager = null;
			}
		}

		public void Dispose()
		{
			DisposeOO();
			GC.SuppressFinalize(this);
		}
	}
}
