/*
 * Turns a text-serialized rich document into an HTML fragment and adds any embedded images to the
 * caller's list. The input is split at a fixed marker into a style header and a body. Text styles,
 * list styles and paragraph alignments are read from the header. Each body record line is then
 * paired with the text up to the next record line, and its first number picks how it is handled: a
 * text run, an image, a paragraph break or a list item. The open paragraph (paraStarted) and the
 * stack of open lists (numbers) carry over from record to record, so closing tags are written
 * innermost first.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace MySword.RTF2MySword {
   class RVF2MySwordHTML {
      /// <summary>
      /// When false, styles get no colors, and the final pass that removes blue spans around links
      /// is skipped.
      /// </summary>
      public bool RVFColor = true;
      /// <summary>
      /// When false, every style gets size 10, so no font-size spans are written.
      /// </summary>
      public bool RVFFontSize = true;
      /// <summary>
      /// Maps each character to exactly one byte, so binary fields embedded in the header text can
      /// be read back as raw byte values.
      /// </summary>
      private Encoding IsoEncoding = Encoding.GetEncoding("ISO-8859-1"); // 28591

      /// <summary>
      /// Returns the HTML. Each image found is appended to Images, and its file name in the HTML is
      /// based on how many images the list already holds.
      /// </summary>
      public string ConvertRVF2MySword(string rvf, List<Image> Images) {
        var content = rvf;
        string styles = "";
        // The 14-character marker ends the style header. The body text starts right after it, so p
        // + 15 skips the marker and its trailing character. If the marker is missing, styles stays
        // empty and the whole input is read as body.
        int p = content.IndexOf("-9 0 0 0 0 0 7"); // end of StyleTemplate in Header
        // The test is p > 0, so a marker at position 0 counts as not found.
        if (p > 0) {
          styles = content.Substring(0, p);
          content = content.Substring(p + 15);
        }
        // if no p>0 then something is wrong!

        // Get Styles
        List<Style> StyleItems = new List<Style>();
        // parts[0] is the text before the first "StyleName", so the loop starts at 1 and style
        // number n comes from parts[n + 1]. Every chunk in the whole header becomes a Style,
        // including chunks after "List Style".
        var parts = Regex.Split(styles, "StyleName");
        for (int i = 1; i < parts.Length; i++) {
          Style mys = new Style();
          var part = parts[i];
          mys.Bold = (part.IndexOf("fsBold") >= 0);
          mys.Italic = (part.IndexOf("fsItalic") >= 0);
          mys.Underline = (part.IndexOf("fsUnderline") >= 0);
          mys.Link = (part.IndexOf("Jump") >= 0);
          mys.Unicode = part.IndexOf("Unicode") >= 0;
          // Size is in tenths of an em, and 10 means no size span.
          mys.size = (RVFFontSize ? getSize(part) : 10);
          if (RVFColor) {
            mys.color = getColor(part, "Color", false);
            mys.backgroundColor = getColor(part, "BackColor", true);
          }
          StyleItems.Add(mys);
        }
        // Get List-Styles
        var ListStyleItems = new List<ListStyle>();
        // When true, list items whose list style is not found open <ul> rather than <ol>. It is
        // cleared only when there is no list section but the header mentions rvlstDecimal.
        bool numberIsDefault = true;
        p = styles.IndexOf("List Style");
        if (p > 0) {
          var liststyles = styles.Substring(p);
          parts = Regex.Split(liststyles, "StyleName");
          for (int i = 1; i < parts.Length; i++) {
            var li = new ListStyle();
            var part = parts[i];
            li.Bullets = (part.IndexOf("Symbol") >= 0);
            li.Numbers = (part.IndexOf("rvlstDecimal") >= 0);
            ListStyleItems.Add(li);
          }
        } else {
          if (styles.IndexOf("rvlstDecimal") >= 0) numberIsDefault = false;
        }
        // Get Paragraph-Styles
        var ParagraphStyleItems = new List<string>();
        p = styles.IndexOf("Paragraph Style");
        if (p > 0) {
          // When rvsDyna is present, the first chunk after the split is skipped, so
          // ParagraphStyleItems[k] then holds chunk k + 2.
          bool isDyna = styles.Contains("rvsDyna"); // first is default
          var paraStyles = styles.Substring(p);
          parts = Regex.Split(paraStyles, "Paragraph Style");
          for (int i = 1; i < parts.Length; i++) {
            if (isDyna && i == 1) continue;
            var align = "left";
            var part = parts[i];
            // Center is checked first, so a chunk that mentions both alignments becomes centered.
            if (part.IndexOf("rvaCenter") >= 0) align = "center";
            else if (part.IndexOf("rvaRight") >= 0) align = "right";
            ParagraphStyleItems.Add(align);
          }
        }

        // Now extract text
        bool paraStarted = false;
        // A record line has an optional ") " prefix, then 5 to 10 space-separated signed integers,
        // then the rest of the line up to CRLF.
        var RVFTextEntry = new Regex(@"(\) )?(-?\d+ ){4,9}-?\d+[^\r\n]*\r\n"); // match FontSize UnicodeStyle ParaStyle 
        var RVFTextEntryParts = new Regex(@"-?\d+");
        // Takes the first run of at least two space-separated integers, so a leading ")" is not
        // part of attribs.
        var RVFTextEntryNumbering = new Regex(@"-?\d+( -?\d+)+");
        var RVFTextEntryImageDelim = new [] { '|', '\r', '"' };
        var RVFTextEntryHypertextDelim = new [] { '#', '\r', '"' };
        var RVFEntries = RVFTextEntry.Matches(content);
        var numbers = "";
        if (RVFEntries.Count > 0) {
          var str = new StringBuilder();
          foreach (Match match in RVFEntries) {
            var entry = match.Value;
            var text = "";
            // A record's payload is everything between the end of its line and the start of the
            // next record line. The last record takes the rest of the input.
            var next = match.NextMatch();
            var next_i = match.Index + match.Length;
            if (next == null || !next.Success) {
              if (next_i < content.Length) text = content.Substring(next_i);
            } else {
              if (next_i < next.Index) text = content.Substring(next_i, next.Index - next_i);
            }

            var attribs = RVFTextEntryNumbering.Match(entry).Value.Split(new char[] { ' ' });
            // Non-negative values index StyleItems. -3 is an image, -12 a paragraph break and -11
            // a list item. Any other negative value is ignored.
            var styIndex = Convert.ToInt32(attribs[0]);
            if (styIndex >= 0) {
            // Detect additional data in text
            p = text.IndexOf("\0\0");
            // The payload is cut at the first double NUL. A double NUL at position 0 is not cut.
            if (p > 0) {
              // Hot-Spots
              text = text.Substring(0, p);
            }
            // the text line's own line break is no part of the text
            if (text.EndsWith("\r\n")) text = text.Substring(0, text.Length - 2);
            // Example: attribs "0 1 2 0" gives numIndex 2, which opens a new paragraph aligned by
            // ParagraphStyleItems[1]. A paraIndex with bit value 4 set writes <br/> instead.
            var paraIndex = Convert.ToInt32(attribs[3]);
            var numIndex = Convert.ToInt32(attribs[2]);
            if ((paraIndex & 4) > 0) {
              // New Line
              str.Append("<br/>");
            } else {
              if (numIndex > -1) {
                // A new paragraph first closes all open lists, starting from the innermost, which
                // is the last character of numbers.
                if (numbers.Length > 0) {
                  p = numbers.Length;
                  while (--p >= 0) {
                    if (numbers[p] == '*') str.Append("</li></ul>"); else str.Append("</li></ol>");
                  }
                  numbers = "";
                }

                if (paraStarted) str.Append("</p>");
                if (numIndex > 0 && numIndex <= ParagraphStyleItems.Count) {
                  if (ParagraphStyleItems[numIndex - 1] != "left") str.Append("<p style='text-align:").Append(ParagraphStyleItems[numIndex - 1]).Append("'>");
                  else str.Append("<p>");
                } else str.Append("<p>");
                paraStarted = true;
              }
            }
            // Empty payloads still produce the paragraph or line-break tags above, but no text
            // spans.
            if (text.Length == 0)
              continue;
            // Throws when styIndex is beyond the number of parsed styles.
            var style = StyleItems[styIndex];
            // Each character is taken as one byte and the bytes are decoded as UTF-16
            // little-endian. For example, the characters 'A','\0' become "A".
            if (style.Unicode) {
              byte[] bytes = new byte[text.Length];
              for (int i = 0; i < text.Length; i++) {
                bytes[i] = (byte)text[i];
              }
              text = Encoding.Unicode.GetString(bytes);
            }
            // Escaping runs first, so the <br/> put in for U+2029 is not escaped itself.
            text = encodeText(text).Replace(Char.ConvertFromUtf32(0x2029), "<br/>");
            if (style.size != 10) {
              // Example: size 12 writes font-size:1.2em. The invariant culture keeps the decimal
              // point a dot.
              str.Append("<span style='font-size:").Append((style.size / 10.0).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("em'>");
            }
            // Values starting with '#' go into an inline style, and other values are used as class
            // names. Text and background color share one span, so a single </span> closes both.
            var colStr = style.color != null && style.color.Length > 0;
            var bgStr = style.backgroundColor != null && style.backgroundColor.Length > 0;
            if (colStr) {
              if (style.color[0] == '#') {
                str.Append("<span style='color:").Append(style.color);
                if (bgStr) {
                  if (style.backgroundColor[0] == '#') str.Append(";background-color:").Append(style.backgroundColor).Append("'>");
                  else str.Append("' class='").Append(style.backgroundColor).Append("'>");
                } else {
                  str.Append("'>");
                }
              } else {
                str.Append("<span class='").Append(style.color);
                if (bgStr) {
                  if (style.backgroundColor[0] == '#') str.Append("' style='background-color:").Append(style.backgroundColor).Append("'>");
                  else str.Append(' ').Append(style.backgroundColor).Append("'>");
                } else {
                  str.Append("'>");
                }
              }
            } else if (bgStr) {
              if (style.backgroundColor[0] == '#') str.Append("<span style='background-color:").Append(style.backgroundColor).Append("'>");
              else str.Append("<span class='").Append(style.backgroundColor).Append("'>");
            }
            // These are opened in the order bold, italic, underline and closed in the reverse
            // order, so the tags nest correctly.
            if (style.Bold) str.Append("<strong>");
            if (style.Italic) str.Append("<em>");
            if (style.Underline) str.Append("<u>");
            if (style.Link) {
              str.Append("<a class='");
              var typ = "";
              // This keeps the low byte of each UTF-32 code unit, which is the low 8 bits of each
              // character, and decodes those bytes as UTF-8. For example, the characters U+00C3
              // U+00A9 become "é".
              var raw = Encoding.UTF32.GetBytes(entry);
              var nr = new byte[raw.Length / 4];
              for (int i = 0; i < nr.Length; i++) nr[i] = raw[i * 4];
              entry = Encoding.UTF8.GetString(nr);
              // p += 17 skips the 13-character marker plus four more characters. The target ends
              // at '|', CR or '"'. Quotes and '>' are percent-escaped so the href attribute stays
              // closed.
              p = entry.IndexOf("\"tw://bible.*");
              if (p > 0) {
                p += 17;
                typ = "bible' href='#b" + entry.Substring(p).Split(RVFTextEntryImageDelim)[0].Replace("'", "%27").Replace(">", "%3E");
              } else {
                p = entry.IndexOf("\"tw://[self]");
                if (p > 0) {
                  p += 13;
                  var uri = entry.Substring(p).Split(RVFTextEntryHypertextDelim)[0];
                  // Example: "tid=abc&popup=1" becomes "abc", giving href "#dabc". '%' is escaped
                  // first so the %27 and %3E added after it are not escaped twice.
                  if (uri.StartsWith("tid=")) uri = uri.Substring(4);
                  p = uri.IndexOf("&popup");
                  if (p > 0) uri = uri.Substring(0, p);
                  uri = uri.Replace("%", "%25").Replace("'", "%27").Replace(">", "%3E");
                  typ = "dict' href='#d" + uri;
                } else {
                  p = entry.IndexOf("\"tw://");
                  if (p > 0) {
                    p += 1;
                    var uri = entry.Substring(p).Split(RVFTextEntryHypertextDelim)[0];
                    uri = uri.Replace("%", "%25").Replace("'", "%27").Replace(">", "%3E");
                    typ = "ref' href='r" + uri;
                  }
                }
              }
              // If no marker matched, typ stays empty and the link gets class=''.
              str.Append(typ);
              str.Append("'>");
              str.Append(text);
              str.Append("</a>");
            } else {
              str.Append(text);
            }
            if (style.Underline) str.Append("</u>");
            if (style.Italic) str.Append("</em>");
            if (style.Bold) str.Append("</strong>");
            if (colStr | bgStr) {
              str.Append("</span>");
            }
            if (style.size != 10) {
              str.Append("</span>");
            }

          } else if (styIndex == -3) {
            // Image data
            p = text.IndexOf("\r\n");
            // The payload needs at least two CRLF-terminated lines, and the image type is on the
            // second line.
            if (p == -1 || p + 2 >= text.Length) continue;
            //  A imagem vem como nos sugerindo as informações de cada imagem, mas sua localização
            // é da segunda linha em diante, ou seja, o primeiro indice foi 'p'. Vamos
            // então localizar a segunda linha. A segunda informação do cabeçalho é
            // o tipo de imagem, sendo:
            // TJPEGImage
            // TBitmap
            // TGifImage
            // TPngObject
            int st = p + 2;
            p = text.IndexOf("\r\n", p + 2);
            if (p == -1 || p + 2 >= text.Length) continue;
            // Example: "TJPEGImage" becomes "tjpegimage", which the switch below matches.
            string imgType = text.Substring(st, p - st).Trim().ToLower();
            // attribs[1] is the number of header lines. Each line past the third moves p one more
            // CRLF forward. After the loop, p + 6 skips the CRLF and four more characters before
            // the image bytes.
            int descLength = Convert.ToInt32(attribs[1]);
            if (descLength > 3) {
              for (var i = 3; i < descLength; i++) {
                p = text.IndexOf("\r\n", p + 2);
                if (p == -1) break;
              }
              if (p == -1 || p + 6 >= text.Length) continue; // skip invalid image
            }
            text = text.Substring(p + 6);
            byte[] data = new byte[text.Length];
            for (var i = 0; i < text.Length; i++) {
              // Each character is cast to a byte, which keeps its low 8 bits.
              data[i] = (byte)Char.ConvertToUtf32(text, i);
            }
            // Example: with two images already in the list, the next one is named "3.jpg". An
            // unknown type leaves the record out without adding an image.
            var imgNr = Images.Count + 1;
            var name = imgNr.ToString() + ".";
            switch (imgType) {
              case "tjpegimage" :
                name += "jpg";
                break;
              case "tpngimage" :
              case "tpngobject" :
                name += "png";
                break;
              case "tgifimage" :
                name += "gif";
                break;
              case "tbitmap" :
                name += "bmp";
                break;
              default:
                continue;
            }
            Images.Add(new Image(name, data));
            // The image goes in its own paragraph, so any open paragraph is closed first and none
            // stays open after it.
            if (paraStarted) {
              str.Append("</p>");
              paraStarted = false;
            }
            str.Append("<p><img src='" + name + "'/></p>");
          } else if (styIndex == -12) {
            // Only a record with the ") " prefix starts a new paragraph.
            if (entry.StartsWith(") ")) {
              if (paraStarted) str.Append("</p>");
              str.Append("<p>");
              paraStarted = true;
            }
          } else if (styIndex == -11) {
            if (paraStarted) {
              // Close open paragraph
              str.Append("</p>");
              paraStarted = false;
            }
            var listFields = entry.Split(' ');
            var styleField = 6;
            // The ") " prefix adds one field to the split, so the list fields move one place to
            // the right.
            if (entry.StartsWith(") ")) styleField++;
            // The list style number is 1-based and is clamped at 0. tp is the nesting level plus
            // one, which is the depth the numbers stack should have.
            var nr = Convert.ToInt32(listFields[styleField]) - 1;
            if (nr < 0) nr = 0;
            var tp = Convert.ToInt32(listFields[styleField + 1]) + 1;
            var lsb = numberIsDefault;
            if (nr < ListStyleItems.Count) lsb = ListStyleItems[nr].Bullets;
            // Going deeper writes no </li>, so the nested list sits inside the previous item.
            // Example: numbers "**" with tp 1 writes one "</li></ul>", leaves "*", then closes the
            // previous item.
            if (tp > numbers.Length) {
              // Start new inner list
              if (lsb) str.Append("<ul>"); else str.Append("<ol>");
              numbers += lsb ? '*' : '#';
            } else if (tp < numbers.Length) {
              // Close inner lists
              p = numbers.Length;
              while (--p >= tp) {
                if (numbers[p] == '*') str.Append("</li></ul>"); else str.Append("</li></ol>");
              }
              numbers = numbers.Substring(0, tp);
              str.Append("</li>");
            } else {
              str.Append("</li>");
            }
            str.Append("<li>");
          }
        }
        // At the end, the open paragraph is closed and then every open list, innermost first.
        if (paraStarted) str.Append("</p>");
        p = numbers.Length;
        while (--p >= 0) {
          if (numbers[p] == '*') str.Append("</li></ul>");
          else str.Append("</li></ol>");
        }
        content = str.ToString();
        
        // A trailing "<br/></p>" (9 characters) is shortened to "</p>", and a <br/> right after an
        // opening <p> is removed.
        if (content.EndsWith("<br/></p>")) content = content.Substring(0, content.Length - 9) + "</p>";
        content = content.Replace("<p><br/>", "<p>");
        if (RVFColor) {
          // A blue span that wraps exactly one link is removed, and the link is kept.
          var bluepart = new Regex(@"<span style='color:#0000FF'>(<a .+?</a>)</span>");
          content = bluepart.Replace(content, m => m.Groups[1].Value);
        }
      }
      return content;
    }

    /// <summary>
    /// '&amp;' is replaced first so the ampersands of the entities added after it are not escaped
    /// again.
    /// </summary>
    private static string encodeText(string text) {
      return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    private int getSize(string entry) {
      int p = entry.IndexOf("Size");
      // With no "Size" in the chunk, the default of 10 is used.
      if (p == -1) return 10;
      int size = 10;
      string bytes = entry.Substring(p + 4, 2);
      var arr = IsoEncoding.GetBytes(bytes);
      // Takes the two characters after "Size" as a little-endian 16-bit value and divides by 250
      // (integer division). Example: bytes 0xC4,0x09 give 9*256+196 = 2500, and 2500/250 = 10.
      // This throws if fewer than two characters follow "Size".
      size = (arr[1] * 256) + arr[0];
      size /= 250;
      return size;
    }

    /// <summary>
    /// Returns "#RRGGBB" or null. For the foreground color, a match preceded by 'k', as in
    /// "BackColor", moves the search on to the next occurrence.
    /// </summary>
    private string getColor(string entry, string color, bool background) {
      int p = entry.IndexOf(color);
      if (!background && p > 1) {
        if (entry[p - 1] == 'k') p = entry.IndexOf(color, p + 1);
      }
      if (p > 0) {
        var eLen = entry.Length;
        var cLen = color.Length;
        // Returns null when fewer than cLen + 5 characters follow the match.
        if (p + cLen + 4 >= eLen) return null;
        // "cl" two characters after the key marks a color name, which is read as letters only.
        if (entry[p + cLen + 2] == 'c' && entry[p + cLen + 3] == 'l') {
          // Named Color
          StringBuilder SB = new StringBuilder();
          var i = p + cLen + 2;
          while (i < eLen) {
            var c = entry[i++];
            if (Char.IsLetter(c)) SB.Append(c); else break;
          }
          return mapNamedColor(SB.ToString(),background);
        }
        // Otherwise the three bytes after the key become red, green and blue in that order. For
        // example, FF 00 00 gives "#FF0000".
        var bytes = entry.Substring(p + cLen + 1, 3);
        var arr = IsoEncoding.GetBytes(bytes);
        return "#" + byteToHex(arr);
      }
      return null;
    }

    /// <summary>
    /// Writes two uppercase hex digits per byte. For example, {0x0A, 0xFF} gives "0AFF".
    /// </summary>
    public static string byteToHex(byte[] bytes) {
      StringBuilder builder = new StringBuilder();
      foreach (byte b in bytes) {
        int i = b & 0xFF;
        string hex = i.ToString("X2");
        builder.Append(hex);
      }
      return builder.ToString();
    }

    /// <summary>
    /// Names not in the list give null, so no color is applied.
    /// </summary>
    private string mapNamedColor(string color, bool background) {
      string result = null;
      switch (color) {
        case "clBlue": result = "#0000FF"; break;
        case "clNavy": result = "#000080"; break;
        case "clLime": result = "#00FF00"; break;
        case "clGreen": result = "#008000"; break;
        case "clMaroon": result = "#800000"; break;
        case "clRed": result = "#FF0000"; break;
        case "clOlive": result = "#808000"; break;
        case "clYellow": result = "#FFFF00"; break;
        case "clPurple": result = "#800080"; break;
        case "clAqua": result = "#00FFFF"; break;
        case "clTeal": result = "#008080"; break;
        case "clSilver": result = "#C0C0C0"; break;
        case "clGray": result = "#808080"; break;
        case "clWhite": result = "#FFFFFF"; break;
        case "clFuchsia": result = "#FF00FF"; break;
        case "clSkyBlue": result = "#87CEEB"; break;
      }
      return result;
    }
   }

  /// <summary>
  /// Holds the flags, colors and size parsed from one style chunk. ToString joins the set flag
  /// names and the colors.
  /// </summary>
  public class Style {
    public override string ToString() {
      return (Bold ? "Bold" : "") + (Italic ? "Italic" : "") + (Underline ? "Underline" : "") + (Unicode ? "Unicode" : "") + (Link ? "Link" : "") + color + backgroundColor;
    }
    public bool Bold = false;
    public bool Italic = false;
    public bool Underline = false;
    public bool Link = false;
    public bool Unicode = false;
    public string color;
    public string backgroundColor;
    public int size;
  }

  /// <summary>
  /// Bullets is set when the chunk mentions "Symbol", and Numbers when it mentions rvlstDecimal.
  /// </summary>
  public class ListStyle {
    public override string ToString() {
      return (Bullets ? "Bullets" : "") + (Numbers ? "Numbers" : "");
    }
    public bool Bullets = false;
    public bool Numbers = false;
  }
}
