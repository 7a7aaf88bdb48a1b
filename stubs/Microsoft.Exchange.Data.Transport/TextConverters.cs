// Stand-in for Exchange's text converters (Microsoft.Exchange.Data.TextConverters), with only
// the types and members that the ExSign transport agent calls. TextToText and HtmlToHtml copy
// their input to their output and add the Footer. The RTF converters do very little:
// compression and decompression copy the RTF unchanged (this stand-in keeps RTF bodies
// uncompressed), RtfToText and RtfToHtml keep only the document's text and paragraph breaks,
// and HtmlToRtf keeps only the text and line breaks of the HTML in a minimal RTF document.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Exchange.Data.TextConverters
{
    public enum HeaderFooterFormat { Text, Html }

    public enum RtfCompressionMode { Uncompressed, Compressed }

    public enum ConverterStreamAccess { Read, Write }

    public class TextConvertersException : Exception
    {
        public TextConvertersException(string message) : base(message)
        {
        }
    }

    public abstract class TextConverter
    {
        public Encoding InputEncoding { get; set; }
        public Encoding OutputEncoding { get; set; }

        internal Encoding ReadEncoding { get { return InputEncoding ?? Encoding.UTF8; } }
        internal Encoding WriteEncoding { get { return OutputEncoding ?? InputEncoding ?? Encoding.UTF8; } }

        internal abstract string Transform(string input);

        internal string TransformStream(Stream sourceStream)
        {
            return Transform(new StreamReader(sourceStream, ReadEncoding, false).ReadToEnd());
        }

        internal byte[] Encode(string text)
        {
            return WriteEncoding.GetBytes(text);
        }

        public void Convert(Stream sourceStream, Stream destinationStream)
        {
            byte[] output = Encode(TransformStream(sourceStream));
            destinationStream.Write(output, 0, output.Length);
        }
    }

    public class TextToText : TextConverter
    {
        public HeaderFooterFormat HeaderFooterFormat { get; set; }
        public string Footer { get; set; }

        internal override string Transform(string input)
        {
            return input + (Footer ?? "");
        }
    }

    public class HtmlToHtml : TextConverter
    {
        public HeaderFooterFormat HeaderFooterFormat { get; set; }
        public string Footer { get; set; }

        internal override string Transform(string input)
        {
            int end = input.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            return end < 0 ? input + (Footer ?? "") : input.Insert(end, Footer ?? "");
        }
    }

    public class RtfCompressedToRtf : TextConverter
    {
        internal override string Transform(string input)
        {
            return input;
        }
    }

    public class RtfToRtfCompressed : TextConverter
    {
        public RtfCompressionMode CompressionMode { get; set; }

        internal override string Transform(string input)
        {
            return input;
        }
    }

    public class RtfToText : TextConverter
    {
        internal override string Transform(string input)
        {
            return Rtf.Text(input, "\r\n");
        }
    }

    public class RtfToHtml : TextConverter
    {
        internal override string Transform(string input)
        {
            return "<html><body>" + WebUtility.HtmlEncode(Rtf.Text(input, "\n")).Replace("\n", "<br>") + "</body></html>";
        }
    }

    public class HtmlToRtf : TextConverter
    {
        internal override string Transform(string input)
        {
            string text = Regex.Replace(input, @"<br\s*/?>|</p>|</div>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            StringBuilder rtf = new StringBuilder(@"{\rtf1\ansi\deff0 ");
            foreach (char c in text.Replace("\r", ""))
            {
                if (c == '\n') rtf.Append(@"\par ");
                else if (c == '\\' || c == '{' || c == '}') rtf.Append('\\').Append(c);
                else if (c > 127) rtf.Append(@"\u").Append((int)(short)c).Append('?');
                else rtf.Append(c);
            }
            return rtf.Append('}').ToString();
        }
    }

    /// <summary>
    /// The text of an RTF document: \par and \line become breaks, \'hh and \uN become characters,
    /// and destination groups ({\* ...}, font and colour tables, ...) are left out.
    /// </summary>
    internal static class Rtf
    {
        public static string Text(string rtf, string newLine)
        {
            StringBuilder text = new StringBuilder();
            int depth = 0, skipFrom = int.MaxValue;
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{') { depth++; continue; }
                if (c == '}') { if (--depth < skipFrom) skipFrom = int.MaxValue; if (depth == 0) break; continue; }
                if (c == '\r' || c == '\n') continue;
                if (c != '\\') { if (depth < skipFrom) text.Append(c); continue; }

                Match m = Regex.Match(rtf.Substring(i), @"^\\(?:([a-z]+)(-?\d+)? ?|'([0-9a-fA-F]{2})|(.))");
                i += m.Length - 1;
                string word = m.Groups[1].Value;
                if (m.Groups[4].Value == "*" || word == "fonttbl" || word == "colortbl" || word == "stylesheet" || word == "info")
                {
                    skipFrom = Math.Min(skipFrom, depth);
                }
                if (depth >= skipFrom) continue;
                if (word == "par" || word == "line") text.Append(newLine);
                else if (word == "tab") text.Append('\t');
                else if (word == "u") { text.Append((char)int.Parse(m.Groups[2].Value)); if (i + 1 < rtf.Length && rtf[i + 1] == '?') i++; }
                else if (m.Groups[3].Success) text.Append((char)System.Convert.ToInt32(m.Groups[3].Value, 16));
                else if (m.Groups[4].Success && m.Groups[4].Value != "*") text.Append(m.Groups[4].Value);
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// A stream over the converted content of a stream or a reader.
    /// </summary>
    public class ConverterStream : MemoryStream
    {
        public ConverterStream(Stream sourceStream, TextConverter converter, ConverterStreamAccess access)
            : base(converter.Encode(converter.TransformStream(sourceStream)), false)
        {
        }

        public ConverterStream(TextReader sourceReader, TextConverter converter)
            : base(converter.Encode(converter.Transform(sourceReader.ReadToEnd())), false)
        {
        }
    }

    /// <summary>
    /// A reader over the converted text of a stream or a reader.
    /// </summary>
    public class ConverterReader : StringReader
    {
        public ConverterReader(Stream sourceStream, TextConverter converter)
            : base(converter.TransformStream(sourceStream))
        {
        }

        public ConverterReader(TextReader sourceReader, TextConverter converter)
            : base(converter.Transform(sourceReader.ReadToEnd()))
        {
        }
    }
}
