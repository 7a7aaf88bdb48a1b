/*
 * Adds signatures, disclaimers and inline images to messages as Exchange routing submits them. For
 * each message the handler packs the sender, recipients, subject, date, body and message kind into
 * an ExSignLib.Mail object, serializes it to JSON and passes it to ExSignLib.ExSign.SignatureEx,
 * whose JSON reply becomes a SigEx saying what to apply. Text and HTML bodies are rewritten in
 * place through the body's write stream. The signature goes before the first reply marker found,
 * and the disclaimer is added as a converter footer. RTF bodies are decompressed to HTML by
 * GetBody, edited the same way, then turned back into compressed RTF. Listed images become inline
 * attachments with a Content-ID, or, for TNEF messages, are marked by AttachmentFromTNEF; a
 * SignatureEx failure is logged to a daily CSV file and the message continues with nothing
 * applied.
 */
namespace ExSignTransportAgent
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Microsoft.Exchange.Data.ContentTypes.Tnef;
    using Microsoft.Exchange.Data.Globalization;
    using Microsoft.Exchange.Data.Mime;
    using Microsoft.Exchange.Data.TextConverters;
    using Microsoft.Exchange.Data.Transport.Email;
    using Microsoft.Exchange.Data.Transport.Routing;
    using Microsoft.Win32;
    using Newtonsoft.Json;

    /// <summary>
    /// Factory that creates the routing agent.
    /// </summary>
    public sealed class ExSignAgentFactory : RoutingAgentFactory
    {
        /// <summary>
        /// The server argument is not used; each call returns a new agent, so agents share no state
        /// through the factory.
        /// </summary>
        public override RoutingAgent CreateAgent(Microsoft.Exchange.Data.Transport.SmtpServer server)
        {
            return new TransportAgent();
        }
    }

    /// <summary>
    /// The routing agent that appends signatures, disclaimers and inline images to submitted messages.
    /// </summary>
    public class TransportAgent : RoutingAgent
    {
        /// <summary>
        /// Class constructor to bind the message submitted event to an event handler.
        /// </summary>
        public TransportAgent()
        {
            // Only the submitted-message event is hooked, so every piece of work the agent does
            // starts from SubmittedMessageHandler.
            this.OnSubmittedMessage += new SubmittedMessageEventHandler(this.SubmittedMessageHandler);
        }

        /// <summary>
        /// The event handler for a new message.
        /// </summary>
        /// <param name="source">Message submitted event source.</param>
        /// <param name="eodArgs">Queued message event arguments.</param>
        private void SubmittedMessageHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs eodArgs)
        {
            // The message is edited in place and nothing is returned; any early return leaves the
            // body as it was.
            EmailMessage Email = eodArgs.MailItem.Message;
            // Both streams are declared outside the try so the finally block can close them on
            // every path, including early returns and exceptions.
            Stream MsgStream = null;
            Stream WriteStream = null;

            try
            {
                // Get basic email properties
                string MessageID = Email.MessageId;
                EmailRecipient Sender = Email.From;
                EmailRecipientCollection ToRecipient = Email.To;
                EmailRecipientCollection CcRecipient = Email.Cc;
                EmailRecipientCollection BccRecipient = Email.Bcc;
                string Subject = Email.Subject;
                DateTime SentDateTime = Email.Date;
                Body MessageBody = Email.Body;
                BodyFormat MessageBodyFormat = MessageBody.BodyFormat;

                ExSignLib.Mail eSign = new ExSignLib.Mail();
                eSign.MsgId = MessageID;
                eSign.Testing = false;
                eSign.Sender = Sender.SmtpAddress;
                // Addresses go in as To, then Cc, then Bcc, with duplicates kept, so an address
                // listed twice is sent to SignatureEx twice.
                eSign.Recipient = new List<string>();
                foreach (var to in ToRecipient)
                {
                    eSign.Recipient.Add(to.SmtpAddress);
                }
                for (int i = 0; i < CcRecipient.Count; i++)
                {
                    eSign.Recipient.Add(CcRecipient[i].SmtpAddress);
                }
                for (int i = 0; i < BccRecipient.Count; i++)
                {
                    eSign.Recipient.Add(BccRecipient[i].SmtpAddress);
                }

                eSign.Subject = Subject;
                // The date is formatted and then parsed back under the current culture, which
                // drops the fraction of a second; 10:15:30.250 becomes 10:15:30.
                eSign.Timings = Convert.ToDateTime(SentDateTime.ToString("dd-MMM-yyyy HH:mm:ss K"));

                #region Get Message Body
                // Get message body for further manipulation
                if (!MessageBody.TryGetContentReadStream(out MsgStream))
                {
                    // A body whose content stream cannot be opened passes through unchanged, and
                    // no format branch runs.
                    return;
                }

                // The three format tests exclude each other, so at most one branch runs; a body in
                // any other format is left untouched.
                if (MessageBodyFormat == BodyFormat.Text)
                {
                    #region Append Signature & Disclaimer (Text)
                    // SignatureType tells SignatureEx which body form it is given: 0 for text
                    // here, 1 for HTML and 2 for RTF.
                    eSign.SignatureType = 0;

                    string CharsetName = MessageBody.CharsetName;
                    Encoding Encoding;
                    if (CharsetName == null || !Charset.TryGetEncoding(CharsetName, out Encoding))
                    {
                        // The return comes before any write stream is opened, so a missing or
                        // unknown charset leaves the text body unchanged.
                        return;
                    }
                    // This is a second read stream, separate from MsgStream, which stays open
                    // until the finally block closes it.
                    Stream sourceStream = MessageBody.GetContentReadStream();
                    // The content stream is read in the body's own charset; a BOM at the start
                    // overrides it.
                    StreamReader reader = new StreamReader(sourceStream, Encoding, true);
                    // The write stream is opened before the read stream is used up, and the
                    // rebuilt body is written to it in the same charset before the converter runs, so the
                    // converter's output is appended after those bytes on the same stream.
                    Stream destinationStream = MessageBody.GetContentWriteStream(CharsetName);
                    // Rebuilding the body line by line gives every line a CRLF ending, so "a\nb"
                    // becomes "a\r\nb\r\n", and a last line without a terminator gains one.
                    string bodys = string.Empty;

                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        bodys += line + "\r\n";
                    }

                    // SignatureEx is given the full body text, so its reply can depend on what the
                    // message already contains.
                    eSign.Body = bodys;

                    ExSignLib.ExSign e = new ExSignLib.ExSign();
                    ExSignLib.SigEx SigEx = new ExSignLib.SigEx();
                    // All three flags start false, so if SignatureEx or the JSON parse throws, the
                    // later steps add no signature, no disclaimer and no images.
                    SigEx.SigApplied = false;
                    SigEx.DisApplied = false;
                    SigEx.ImageApplied = false;

                    bool IsEmailReply = false;
                    // Upper-casing here, as in the HTML and RTF branches, makes the prefix tests
                    // case-insensitive. Substring throws on subjects shorter than the prefix; the
                    // catch turns that into false.
                    Subject = Subject.ToUpper();

                    // Each test compares exact leading characters after upper-casing, so "re: x"
                    // matches but "RE:x", with no space, does not.
                    try { IsEmailReply = Subject.Substring(0, 4) == "RE: "; } catch (Exception) { IsEmailReply = false; }

                    bool IsEmailForward = false;
                    try { IsEmailForward = Subject.Substring(0, 4) == "FW: "; } catch (Exception) { IsEmailForward = false; }

                    bool IsEmailFwd = false;
                    try { IsEmailFwd = Subject.Substring(0, 5) == "FWD: "; } catch (Exception) { IsEmailFwd = false; }

                    bool IsOOO = false;
                    // The 17-character slice is the length of "AUTOMATIC REPLY: ", so only a
                    // subject with exactly that prefix counts as out of office.
                    try { IsOOO = Subject.Substring(0, 17) == "AUTOMATIC REPLY: "; } catch (Exception) { IsOOO = false; }


                    if (IsEmailReply || IsEmailForward || IsEmailFwd)
                    {
                        // Replies and forwards share one branch, and only a "RE: " prefix gives
                        // "Reply"; for "FWD: X" the first four characters are "FWD:", so the
                        // result is "Forward".
                        eSign.MessageType = Subject.Substring(0, 4) == "RE: " ? "Reply" : "Forward";
                    }
                    else if (IsOOO)
                    {
                        eSign.MessageType = "Out of Office";
                    }
                    else
                    {
                        // Any other subject, including an empty one whose Substring calls all
                        // throw and are caught, is sent as "New Email".
                        eSign.MessageType = "New Email";
                    }
                    // The whole Mail object goes to SignatureEx as one JSON string, and its JSON
                    // reply replaces the default SigEx.
                    string eSignSerializedString = JsonConvert.SerializeObject(eSign);
                    try
                    {
                        String signature = e.SignatureEx(eSignSerializedString);
                        SigEx = JsonConvert.DeserializeObject<ExSignLib.SigEx>(signature);
                    }
                    catch (Exception ex1)
                    {
                        #region Write Exception to Log File
                        // After a failure the flags are set false again, so none of the signature,
                        // disclaimer or images is applied.
                        SigEx.SigApplied = false;
                        SigEx.DisApplied = false;
                        SigEx.ImageApplied = false;

                        RegistryKey registryKey = Registry.LocalMachine;
                        RegistryKey childKey = registryKey.OpenSubKey(@"SOFTWARE\ExSign");
                        String logFolder;

                        // The log folder is read from the LogFolder value under
                        // HKLM\SOFTWARE\ExSign each time an error is logged.
                        logFolder = childKey.GetValue(@"LogFolder").ToString();
                        childKey.Close();
                        registryKey.Close();

                        // The name has the form "<LogFolder>\Exception-dd-MMM-yyyy.csv" using the
                        // local date, so all failures on one day go to the same file.
                        String logFilename = string.Format("{0}\\{1}-{2}.csv",
                            logFolder, "Exception", DateTime.Now.ToString("dd-MMM-yyyy"));
                        ExSignLib.Logging l;
                        l = new ExSignLib.Logging(logFilename, ExSignLib.Logging.logType.strm_FILE);
                        // The entry records the call name "SignatureEx" and the exception message,
                        // and the log is closed right after so the file is not held open.
                        l.Log(ExSignLib.Logging.actType.log_VERBOSE, "SignatureEx", ex1.Message, ExSignLib.Logging.resType.log_MAJOR);
                        if (l != null) { l.Close(); }
                        #endregion
                    }

                    // The signature and the disclaimer are controlled separately, so either can be
                    // applied without the other.
                    if (SigEx.SigApplied)
                    {
                        bool Found = false;
                        // The "-----Original Message-----" separator line is looked for first, and
                        // a "From: " line only if it is absent. Because the body was rebuilt with
                        // CRLF endings, these CRLF patterns also match bodies that used bare LF.
                        string searchText = "\r\n-----Original Message-----\r\n";

                        if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            searchText = "\r\nFrom: ";
                            if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                Found = true;
                            }
                        }
                        else
                        {
                            Found = true;
                        }

                        // Example: "Thanks\r\n-----Original Message-----\r\nFrom: A" becomes
                        // "Thanks\r\nSig\r\n-----Original Message-----\r\nFrom: A", because the
                        // matched separator is replaced by the CRLF, the signature and the
                        // separator itself.
                        if (Found)
                        {
                            // searchText is used as a regular expression without escaping; the
                            // text search strings hold no metacharacters, but adding one with
                            // characters such as "." or "(" would change what it matches. It
                            // ignores case, as the IndexOf search above does.
                            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(searchText, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            // The count of 1 limits insertion to the first match, so a thread with
                            // several quoted parts gets the signature only above the newest one.
                            // The matched text ($0) is written back after the signature, so the
                            // separator stays in place; a "$" in the signature is doubled so it
                            // stays literal.
                            bodys = rgx.Replace(bodys, string.Format("\r\n{0}$0", SigEx.Signature.Replace("$", "$$")), 1);
                        }
                        else
                        {
                            // With no quoted part the signature goes at the end; since the rebuilt
                            // body already ends in CRLF, "Hi\r\n" becomes "Hi\r\n\r\nSig".
                            bodys += string.Format("\r\n{0}", SigEx.Signature);
                        }
                    }

                    // GetBytes writes no byte-order mark, so the stream gets only the encoded text
                    // in the body's charset.
                    byte[] bodyBytes = Encoding.GetBytes(bodys);

                    // These bytes are the rebuilt body plus the signature; the disclaimer comes
                    // only from the converter run that follows.
                    destinationStream.Write(bodyBytes, 0, bodyBytes.Length);

                    // The reader has already read sourceStream to its end, so the converter does
                    // not copy the body a second time, and its output after the written bytes is
                    // built around the footer.
                    TextToText textConverter = new TextToText();
                    textConverter.InputEncoding = Encoding;
                    // With a Text header and footer format, the Footer string is inserted as plain
                    // text, not as markup.
                    textConverter.HeaderFooterFormat = HeaderFooterFormat.Text;

                    if (SigEx.DisApplied)
                    {
                        // The two leading CRLFs leave a blank line between the body and the
                        // disclaimer.
                        textConverter.Footer = string.Format("\r\n\r\n{0}", SigEx.Disclaimer);
                    }

                    // A conversion failure is ignored; the rebuilt body written above stays, but
                    // the disclaimer may be missing.
                    try
                    {
                        textConverter.Convert(sourceStream, destinationStream);
                    }
                    catch (TextConvertersException)
                    {
                    }

                    if (sourceStream != null) sourceStream.Close();
                    // Flush and then Close finish the new body content; MsgStream is left for the
                    // finally block.
                    destinationStream.Flush();
                    if (destinationStream != null) destinationStream.Close();
                    #endregion
                }

                if (MessageBodyFormat == BodyFormat.Html)
                {
                    #region Append Signature & Disclaimer (HTML)
                    // SignatureType 1 marks an HTML body for SignatureEx.
                    eSign.SignatureType = 1;

                    string CharsetName = MessageBody.CharsetName;
                    Encoding Encoding;
                    if (CharsetName == null || !Charset.TryGetEncoding(CharsetName, out Encoding))
                    {
                        // As in the text branch, the return comes before the write stream is
                        // opened, so the HTML body stays unchanged.
                        return;
                    }

                    Stream sourceStream = MessageBody.GetContentReadStream();
                    // The write stream is opened right after the read stream, in the same order as
                    // the text branch, and new content is written to it before the converter runs.
                    Stream destinationStream = MessageBody.GetContentWriteStream(CharsetName);

                    // The buffer is sized from the stream's reported Length, so the read stream
                    // must support Length.
                    byte[] bytes = new byte[sourceStream.Length];
                    int numBytesRead = 0;
                    int numBytesToRead = bytes.Length;

                    while (numBytesToRead > 0)
                    {
                        // Read may return fewer bytes than asked, so each call resumes at the
                        // offset already filled. For a 10,000-byte body, a first read of 4,096
                        // bytes makes the next call ask for 5,904 bytes starting at 4,096.
                        int read = sourceStream.Read(bytes, numBytesRead, bytes.Length - numBytesRead);
                        if (read <= 0)
                        {
                            break;
                        }
                        numBytesRead += read;
                        numBytesToRead -= read;
                    }
                    // The HTML bytes are decoded in the body's own charset, and are encoded back
                    // in it further down.
                    string bodys = Encoding.GetString(bytes);
                    // As in the text branch, SignatureEx receives the complete decoded body.
                    eSign.Body = bodys;

                    ExSignLib.ExSign e = new ExSignLib.ExSign();
                    ExSignLib.SigEx SigEx = new ExSignLib.SigEx();
                    SigEx.SigApplied = false;
                    SigEx.DisApplied = false;
                    SigEx.ImageApplied = false;

                    Subject = Subject.ToUpper();

                    bool IsEmailReply = false;
                    try { IsEmailReply = Subject.Substring(0, 4) == "RE: "; } catch (Exception) { IsEmailReply = false; }

                    bool IsEmailForward = false;
                    try { IsEmailForward = Subject.Substring(0, 4) == "FW: "; } catch (Exception) { IsEmailForward = false; }

                    bool IsEmailFwd = false;
                    try { IsEmailFwd = Subject.Substring(0, 5) == "FWD: "; } catch (Exception) { IsEmailFwd = false; }

                    bool IsOOO = false;
                    try { IsOOO = Subject.Substring(0, 17) == "AUTOMATIC REPLY: "; } catch (Exception) { IsOOO = false; }


                    // Message-kind detection works exactly as in the text branch: the subject is
                    // upper-cased and the same prefixes are tested in the same order.
                    if (IsEmailReply || IsEmailForward || IsEmailFwd)
                    {
                        eSign.MessageType = Subject.Substring(0, 4) == "RE: " ? "Reply" : "Forward";
                    }
                    else if (IsOOO)
                    {
                        eSign.MessageType = "Out of Office";
                    }
                    else
                    {
                        eSign.MessageType = "New Email";
                    }

                    // The HTML body goes to SignatureEx inside the same JSON shape, with only
                    // SignatureType and Body differing from the text case.
                    string eSignSerializedString = JsonConvert.SerializeObject(eSign);
                    try
                    {
                        String signature = e.SignatureEx(eSignSerializedString);
                        SigEx = JsonConvert.DeserializeObject<ExSignLib.SigEx>(signature);
                    }
                    catch (Exception ex2)
                    {
                        #region Write Exception to Log File
                        SigEx.SigApplied = false;
                        SigEx.DisApplied = false;
                        SigEx.ImageApplied = false;

                        RegistryKey registryKey = Registry.LocalMachine;
                        RegistryKey childKey = registryKey.OpenSubKey(@"SOFTWARE\ExSign");
                        String logFolder;

                        logFolder = childKey.GetValue(@"LogFolder").ToString();
                        childKey.Close();
                        registryKey.Close();

                        String logFilename = string.Format("{0}\\{1}-{2}.csv",
                            logFolder, "Exception", DateTime.Now.ToString("dd-MMM-yyyy"));
                        ExSignLib.Logging l;
                        l = new ExSignLib.Logging(logFilename, ExSignLib.Logging.logType.strm_FILE);
                        l.Log(ExSignLib.Logging.actType.log_VERBOSE, "SignatureEx", ex2.Message, ExSignLib.Logging.resType.log_MAJOR);
                        if (l != null) { l.Close(); }
                        #endregion
                    }

                    if (SigEx.SigApplied)
                    {
                        bool Found = false;
                        string searchText = "<hr style=\"display:inline-block;";

                        // Markers are tried in a fixed order and the first one present wins, so a
                        // body that holds both "<div dir=\"ltr\">" and "<br><br>" gets the
                        // signature before the div. Matching ignores case but is otherwise exact,
                        // so "<br/><br/>" or "<br>\n<br>" do not match.
                        if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            searchText = "<hr tabindex=\"-1\" style=\"display:inline-block;";
                            if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                searchText = "<div dir=\"ltr\">";
                                if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                {
                                    searchText = "<div><div";
                                    if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                    {
                                        searchText = "<div>\r\n<div";
                                        if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                        {
                                            searchText = "<br><br>";
                                            if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                            {
                                                searchText = "<br>\r\n<br>";
                                                if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                                                {
                                                    Found = true;
                                                }
                                            }
                                            else
                                            {
                                                Found = true;
                                            }
                                        }
                                        else
                                        {
                                            Found = true;
                                        }
                                    }
                                    else
                                    {
                                        Found = true;
                                    }
                                }
                                else
                                {
                                    Found = true;
                                }
                            }
                            else
                            {
                                Found = true;
                            }
                        }
                        else
                        {
                            Found = true;
                        }

                        // Example: "<p>Hi</p><div dir=\"ltr\">quoted" becomes
                        // "<p>Hi</p><br/><p>Sig</p><div dir=\"ltr\">quoted", because only the
                        // first match is replaced.
                        if (Found)
                        {
                            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(searchText, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            // As in the text branch, searchText is used as an unescaped pattern
                            // that ignores case, and the matched marker is written back after the
                            // signature paragraph.
                            bodys = rgx.Replace(bodys, string.Format("<br/><p>{0}</p>$0", SigEx.Signature.Replace("$", "$$")), 1);
                        }
                        else
                        {
                            // With no marker, the signature paragraph is added to the end of the
                            // HTML text.
                            bodys += string.Format("<br/><p>{0}</p>", SigEx.Signature);
                        }
                    }
                    // The edited HTML is encoded back in the body's own charset, matching the
                    // charset given to GetContentWriteStream.
                    byte[] bodyBytes = Encoding.GetBytes(bodys);

                    destinationStream.Write(bodyBytes, 0, bodyBytes.Length);

                    // As with the text converter, the read stream is already at its end, so
                    // HtmlToHtml contributes the footer after the bytes already written.
                    HtmlToHtml htmlConverter = new HtmlToHtml();
                    htmlConverter.InputEncoding = Encoding;
                    // With an HTML footer format, the disclaimer is inserted as markup inside a
                    // paragraph and is not escaped.
                    htmlConverter.HeaderFooterFormat = HeaderFooterFormat.Html;

                    if (SigEx.DisApplied)
                    {
                        htmlConverter.Footer = string.Format("<p>{0}</p>", SigEx.Disclaimer);
                    }

                    try
                    {
                        // Conversion failures are ignored, leaving the edited HTML written above
                        // in place.
                        htmlConverter.Convert(sourceStream, destinationStream);
                    }
                    catch (TextConvertersException)
                    {
                    }

                    if (sourceStream != null) sourceStream.Close();
                    destinationStream.Flush();
                    if (destinationStream != null) destinationStream.Close();
                    #endregion

                    #region Include Image
                    // Images are added only in the HTML and RTF branches; text bodies never get
                    // attachments.
                    if (SigEx.ImageApplied)
                    {
                        foreach (ExSignLib.Guidpathlist gpl in SigEx.ImageList)
                        {
                            String file = gpl.Location;

                            // Example: Location "C:\Sig\logo.png" gives filename "logo.png" and
                            // ext "png", so the type is "image/png". A name with no dot gives
                            // LastIndexOf -1 and Substring(0), so "logo" yields "image/logo".
                            int fpos = file.LastIndexOf('\\');
                            String filename = file.Substring(fpos + 1);

                            fpos = filename.LastIndexOf('.');
                            String ext = filename.Substring(fpos + 1);
                            String GUID = gpl.Guid;

                            // A missing file or an empty file is skipped silently, and the HTML
                            // branch leaves the image files in place.
                            if (File.Exists(file))
                            {
                                var imagefile = File.ReadAllBytes(file);
                                if (imagefile.Length != 0)
                                {
                                    // The attachment gets the file's own name and a content type
                                    // built from its extension.
                                    Attachment att = Email.Attachments.Add(filename, string.Format("image/{0}", ext));
                                    Stream s = att.GetContentWriteStream();
                                    s.Write(imagefile, 0, imagefile.Length);
                                    s.Flush();
                                    s.Close();

                                    // For a MIME attachment, the disposition is set to inline and
                                    // a Content-ID header "<GUID>" is appended; an HTML body
                                    // refers to such a part with "cid:" followed by the GUID.
                                    if (att.MimePart != null)
                                    {
                                        att.MimePart.Headers.FindFirst(HeaderId.ContentDisposition).Value = "inline";
                                        Header header = Header.Create(HeaderId.ContentId);
                                        header.Value = "<" + GUID + ">";
                                        att.MimePart.Headers.AppendChild(header);
                                    }
                                    else if (Email.TnefPart != null)
                                    {
                                        // Without a MIME part, a TNEF message gets its attachment
                                        // marked inside the TNEF data. Email is passed by
                                        // reference, but AttachmentFromTNEF does not reassign it.
                                        AttachmentFromTNEF(GUID, ref Email);
                                    }

                                }
                            }
                        }
                    }
                    #endregion
                }

                #region Append Signature & Disclaimer (RTF)
                if (MessageBodyFormat == BodyFormat.Rtf)
                {
                    // SignatureType 2 marks an RTF body for SignatureEx, although the body text it
                    // receives is HTML.
                    eSign.SignatureType = 2;
                    // GetBody decompresses the RTF and converts it to HTML; if the charset is
                    // unknown or conversion fails it returns "", and the steps below then work on
                    // an empty string.
                    string bodys = GetBody(Email, "HTML", MessageBody.CharsetName);
                    eSign.Body = bodys;
                    ExSignLib.ExSign e = new ExSignLib.ExSign();
                    ExSignLib.SigEx SigEx = new ExSignLib.SigEx();
                    SigEx.SigApplied = false;
                    SigEx.DisApplied = false;
                    SigEx.ImageApplied = false;

                    Subject = Subject.ToUpper();

                    bool IsEmailReply = false;
                    try { IsEmailReply = Subject.Substring(0, 4) == "RE: "; } catch (Exception) { IsEmailReply = false; }

                    bool IsEmailForward = false;
                    try { IsEmailForward = Subject.Substring(0, 4) == "FW: "; } catch (Exception) { IsEmailForward = false; }

                    bool IsEmailFwd = false;
                    try { IsEmailFwd = Subject.Substring(0, 5) == "FWD: "; } catch (Exception) { IsEmailFwd = false; }

                    bool IsOOO = false;
                    try { IsOOO = Subject.Substring(0, 17) == "AUTOMATIC REPLY: "; } catch (Exception) { IsOOO = false; }


                    if (IsEmailReply || IsEmailForward || IsEmailFwd)
                    {
                        // Message-kind detection is the same as in the other two branches.
                        eSign.MessageType = Subject.Substring(0, 4) == "RE: " ? "Reply" : "Forward";
                    }
                    else if (IsOOO)
                    {
                        eSign.MessageType = "Out of Office";
                    }
                    else
                    {
                        eSign.MessageType = "New Email";
                    }

                    string eSignSerializedString = JsonConvert.SerializeObject(eSign);
                    try
                    {
                        String signature = e.SignatureEx(eSignSerializedString);
                        SigEx = JsonConvert.DeserializeObject<ExSignLib.SigEx>(signature);
                    }
                    catch (Exception ex3)
                    {
                        #region Write Exception to Log File
                        SigEx.SigApplied = false;
                        SigEx.DisApplied = false;
                        SigEx.ImageApplied = false;

                        RegistryKey registryKey = Registry.LocalMachine;
                        RegistryKey childKey = registryKey.OpenSubKey(@"SOFTWARE\ExSign");
                        String logFolder;

                        logFolder = childKey.GetValue(@"LogFolder").ToString();
                        childKey.Close();
                        registryKey.Close();

                        String logFilename = string.Format("{0}\\{1}-{2}.csv",
                            logFolder, "Exception", DateTime.Now.ToString("dd-MMM-yyyy"));
                        ExSignLib.Logging l;
                        l = new ExSignLib.Logging(logFilename, ExSignLib.Logging.logType.strm_FILE);
                        l.Log(ExSignLib.Logging.actType.log_VERBOSE, "SignatureEx", ex3.Message, ExSignLib.Logging.resType.log_MAJOR);
                        if (l != null) { l.Close(); }
                        #endregion
                    }

                    // The marker search matches the HTML branch, with the one extra fallback
                    // described below.
                    if (SigEx.SigApplied)
                    {
                        bool Found = false;
                        string searchText = "<hr style=\"display:inline-block;";

                        if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            searchText = "<hr tabindex=\"-1\" style=\"display:inline-block;";
                            if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                searchText = "<div dir=\"ltr\">";
                                if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                {
                                    searchText = "<div><div";
                                    if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                    {
                                        searchText = "<div>\r\n<div";
                                        if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                        {
                                            // The RTF branch has one extra fallback that the HTML
                                            // branch lacks, because RTF converted to HTML shows
                                            // empty paragraphs as "<div>&nbsp;</div>".
                                            searchText = "<div>&nbsp;</div";
                                            if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                            {
                                                searchText = "<br><br>";
                                                if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                                {
                                                    searchText = "<br>\r\n<br>";
                                                    if (bodys.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                                                    {
                                                        Found = true;
                                                    }
                                                }
                                                else
                                                {
                                                    Found = true;
                                                }
                                            }
                                            else
                                            {
                                                Found = true;
                                            }
                                        }
                                        else
                                        {
                                            Found = true;
                                        }
                                    }
                                    else
                                    {
                                        Found = true;
                                    }
                                }
                                else
                                {
                                    Found = true;
                                }
                            }
                            else
                            {
                                Found = true;
                            }
                        }
                        else
                        {
                            Found = true;
                        }

                        if (Found)
                        {
                            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(searchText, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            // The replacement works as in the HTML branch: the signature paragraph
                            // is placed right before the first match of whichever marker was
                            // chosen.
                            bodys = rgx.Replace(bodys, string.Format("<br/><p>{0}</p>$0", SigEx.Signature.Replace("$", "$$")), 1);
                        }
                        else
                        {
                            // With no marker, the signature paragraph is appended to the end of
                            // the converted HTML.
                            bodys += string.Format("<br/><p>{0}</p>", SigEx.Signature);
                        }
                    }

                    RtfToRtfCompressed RtfToRtfCompressed = new RtfToRtfCompressed();
                    // Compressed mode makes the converter write compressed RTF, the form GetBody
                    // read the body in.
                    RtfToRtfCompressed.CompressionMode = RtfCompressionMode.Compressed;

                    // WriteStream is declared before the outer try so that its finally closes it if
                    // an exception occurs before it is closed below.
                    WriteStream = Email.Body.GetContentWriteStream();
                    // This HtmlToHtml is used only to add the disclaimer footer, as markup, to the
                    // edited HTML before it becomes RTF.
                    HtmlToHtml HtmlConverter = new HtmlToHtml();
                    HtmlConverter.HeaderFooterFormat = HeaderFooterFormat.Html;

                    if (SigEx.DisApplied)
                    {
                        HtmlConverter.Footer = string.Format("<p>{0}</p>", SigEx.Disclaimer);
                    }
                    // The chain runs: the edited string, then HtmlToHtml adding the footer, then
                    // HtmlToRtf, then ReadFully pulling all the RTF into memory.
                    ConverterReader SourceReader = new ConverterReader(new StringReader(bodys), HtmlConverter);
                    HtmlToRtf HtmlToRtf = new HtmlToRtf();
                    // The edited HTML, with the disclaimer footer, is converted to RTF, and that
                    // RTF alone is compressed into the body, the form the body was read in.
                    var ByteArr = ReadFully(new ConverterStream(SourceReader, HtmlToRtf));

                    try
                    {
                        // A compression failure is ignored; the body keeps whatever was written to
                        // WriteStream before the failure.
                        RtfToRtfCompressed.Convert(new MemoryStream(ByteArr), WriteStream);
                    }
                    catch (TextConvertersException)
                    {
                    }

                    // Closing MsgStream here, and again in finally, relies on Close being safe to
                    // call more than once.
                    if (MsgStream != null) MsgStream.Close();
                    // WriteStream is closed here and again in finally, which relies on Close being
                    // callable more than once.
                    WriteStream.Flush();
                    if (WriteStream != null) WriteStream.Close();

                    // Images are handled as in the HTML branch: each existing, non-empty file
                    // becomes an inline attachment.
                    if (SigEx.ImageApplied)
                    {
                        foreach (ExSignLib.Guidpathlist gpl in SigEx.ImageList)
                        {
                            String file = gpl.Location;

                            int fpos = file.LastIndexOf('\\');
                            String filename = file.Substring(fpos + 1);

                            fpos = filename.LastIndexOf('.');
                            String ext = filename.Substring(fpos + 1);
                            String GUID = gpl.Guid;

                            if (File.Exists(file))
                            {
                                var imagefile = File.ReadAllBytes(file);
                                if (imagefile.Length != 0)
                                {
                                    Attachment att = Email.Attachments.Add(filename, string.Format("image/{0}", ext));
                                    Stream s = att.GetContentWriteStream();
                                    s.Write(imagefile, 0, imagefile.Length);
                                    s.Flush();
                                    s.Close();

                                    if (att.MimePart != null)
                                    {
                                        att.MimePart.Headers.FindFirst(HeaderId.ContentDisposition).Value = "inline";
                                        Header header = Header.Create(HeaderId.ContentId);
                                        header.Value = "<" + GUID + ">";
                                        att.MimePart.Headers.AppendChild(header);
                                    }
                                    else if (Email.TnefPart != null)
                                    {
                                        AttachmentFromTNEF(GUID, ref Email);
                                    }

                                }
                                // Unlike the HTML branch, each existing image file is deleted
                                // after it is handled, even when it was empty and no attachment
                                // was added.
                                File.Delete(file);
                            }
                        }
                    }
                }
                #endregion
                #endregion
            }
            finally
            {
                // MsgStream comes from TryGetContentReadStream and is closed here on every path;
                // WriteStream is set only by the RTF branch.
                if (MsgStream != null)
                {
                    MsgStream.Close();
                }
                if (WriteStream != null)
                {
                    WriteStream.Close();
                }
            }
        }

        /// <summary>
        /// Rewrites the message's TNEF part attribute by attribute, copying each one from a reader
        /// to a writer on the same part and keeping the reader's attachment key. Extra properties
        /// go on the attachment whose file name occurs within ContentID and on the message-level
        /// MAPI properties. Every exception is swallowed, and the writer and then the reader are
        /// closed.
        /// </summary>
        private void AttachmentFromTNEF(string ContentID, ref EmailMessage emailMessage)
        {
            TnefReader tnefReader = new TnefReader(emailMessage.TnefPart.GetContentReadStream(), 0, TnefComplianceMode.Strict);
            Int16 attachmentKey = tnefReader.AttachmentKey;
            TnefWriter tnefWriter = new TnefWriter(emailMessage.TnefPart.GetContentWriteStream("Binary"), attachmentKey);
            // attachLvlCount counts attachment blocks as each AttachRenderData opens one, and
            // attachIdxCount holds the number of the block whose file name matched, or 0 for none.
            int attachLvlCount = 0; // Track main attachment block index
            int attachIdxCount = 0; // Track matched attachment index

            try
            {
                while (tnefReader.ReadNextAttribute())
                {
                    // Only interested in attachment level attributes & modified AttributeTag.MapiProperties
                    if (tnefReader.AttributeLevel == TnefAttributeLevel.Attachment)
                    {
                        if (tnefReader.AttributeTag == TnefAttributeTag.AttachRenderData)
                        {
                            attachLvlCount++;
                        }

                        if (tnefReader.AttributeTag == TnefAttributeTag.AttachTitle)
                        {
                            // The title attribute is started on the writer before its properties,
                            // so the properties copied below belong to it.
                            tnefWriter.StartAttribute(tnefReader.AttributeTag, tnefReader.AttributeLevel);
                            // Only do it when there is some attachment
                            if (attachLvlCount > 0)
                            {
                                // Find Attachment file name
                                while (tnefReader.PropertyReader.ReadNextProperty())
                                {
                                    if (tnefReader.PropertyReader.PropertyTag.Id == TnefPropertyId.AttachFilename)
                                    {
                                        string contentID = tnefReader.PropertyReader.ReadValueAsString();
                                        // The match holds when the attachment's file name appears
                                        // within ContentID. Example: with three attachments and a
                                        // match in the second, attachIdxCount becomes 2.
                                        if (ContentID.Contains(contentID))
                                        {
                                            attachIdxCount = attachLvlCount;
                                        }
                                        // The file-name property is written back unchanged, so
                                        // only the match is recorded here.
                                        tnefWriter.WriteProperty(tnefReader.PropertyReader.PropertyTag, contentID);
                                    }
                                    else
                                    {
                                        tnefWriter.WriteProperty(tnefReader.PropertyReader);
                                    }
                                }
                            }
                            else
                            {
                                // Copy all other attributes
                                tnefWriter.WriteAllProperties(tnefReader.PropertyReader);
                            }
                        }
                        else if (tnefReader.AttributeTag == TnefAttributeTag.Attachment)
                        {
                            // The extra properties go only on the Attachment attribute of the
                            // matched block. In the three-attachment example, block 2 has both
                            // counts at 2 and is extended, while block 3 has 3 against 2 and is
                            // copied as is.
                            if ((attachIdxCount == attachLvlCount) & (attachIdxCount > 0))
                            {
                                tnefWriter.StartAttribute(tnefReader.AttributeTag, tnefReader.AttributeLevel);
                                tnefWriter.WriteAllProperties(tnefReader.PropertyReader);
                                // The attachment's own properties are copied first, then
                                // AttachContentId is set to ContentID as an 8-bit string.
                                tnefWriter.StartProperty(new TnefPropertyTag(TnefPropertyId.AttachContentId, TnefPropertyType.String8));
                                tnefWriter.WritePropertyValue(ContentID);

                                int PR_ATTACHMENT_HIDDEN = 0x7FFE000B;
                                tnefWriter.StartProperty(new TnefPropertyTag(PR_ATTACHMENT_HIDDEN));
                                // The properties named PR_ATTACHMENT_HIDDEN and
                                // PR_ATTACHMENT_FLAGS are written as true and 4, taking their tags
                                // from the numbers in the code.
                                tnefWriter.WritePropertyValue(true);

                                int PR_ATTACHMENT_FLAGS = 0x37140003;
                                tnefWriter.StartProperty(new TnefPropertyTag(PR_ATTACHMENT_FLAGS));
                                tnefWriter.WritePropertyValue(4);
                            }
                            else
                            {
                                // Copy all other attributes
                                tnefWriter.WriteAttribute(tnefReader);
                            }
                        }
                        else
                        {
                            tnefWriter.WriteAttribute(tnefReader);
                        }
                    }
                    else if (tnefReader.AttributeTag == TnefAttributeTag.MapiProperties)
                    {
                        // Mark the message as having no visible attachments
                        tnefWriter.StartAttribute(TnefAttributeTag.MapiProperties, TnefAttributeLevel.Message);

                        // Every existing message property is copied before the named property is
                        // added, so the extra property is written after all the original ones.
                        tnefWriter.WriteAllProperties(tnefReader.PropertyReader);

                        int PR_SMART_NO_ATTACH = unchecked((int)0x8514000B);
                        int PR_SMART_NO_ATTACH_LID = 0x8514;
                        Guid PSETID_COMMON = new Guid("00062008-0000-0000-C000-000000000046");

                        // The named property is written with the PSETID_COMMON set and the LID
                        // 0x8514, as given in the code, and set to true.
                        tnefWriter.StartProperty(new TnefPropertyTag(PR_SMART_NO_ATTACH), PSETID_COMMON, PR_SMART_NO_ATTACH_LID);
                        tnefWriter.WritePropertyValue(true);
                    }
                    else
                    {
                        // Copy all other attributes
                        tnefWriter.WriteAttribute(tnefReader);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The writer is closed even after a swallowed exception, so whatever was written
                // up to that point goes to the TNEF part.
                tnefWriter.Close();
                tnefReader.Close();
            }
        }

        /// <summary>
        /// Copies the stream into memory in 16 KB chunks until Read returns 0; a 40 KB input is
        /// read as 16, 16 and 8 KB. The input stream is not closed.
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// With a null converter the stream is read as text with StreamReader's default UTF-8
        /// decoding; otherwise it is read through a read-access ConverterStream using the given
        /// converter. Disposing the readers also disposes the stream passed in, and any exception
        /// yields "".
        /// </summary>
        private string ConvertBody(Stream Stream, Object Converter)
        {
            try
            {
                string Response = string.Empty;

                if (Converter == null)
                {
                    System.IO.StreamReader ReadStream = new StreamReader(Stream);

                    Response = ReadStream.ReadToEnd();

                    ReadStream.Dispose();
                }
                else
                {
                    Stream ReadStream = new ConverterStream(Stream, (TextConverter)Converter, ConverterStreamAccess.Read);
                    StreamReader StreamReader = new StreamReader(ReadStream);

                    Response = StreamReader.ReadToEnd();

                    StreamReader.Dispose();
                    ReadStream.Dispose();
                }
                return Response;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Only "TEXT" and "HTML" are recognised, in any case; any other BodyType returns "". The
        /// body stream holds compressed RTF, as in the RTF branch, so it is decompressed before
        /// the converters read it.
        /// </summary>
        private string GetBody(EmailMessage Message, string BodyType, string CharsetName)
        {
            try
            {
                Encoding Encoding = null;
                // With a missing or unknown charset the body is not read at all and "" is
                // returned.
                if (CharsetName == null || !Charset.TryGetEncoding(CharsetName, out Encoding)) { return ""; }

                string Response = string.Empty;
                if (BodyType.ToUpper() == "TEXT")
                {
                    RtfToText RtfToText = new RtfToText();
                    RtfToText.OutputEncoding = Encoding;

                    // The body stream is decompressed by RtfCompressedToRtf and then converted by
                    // RtfToText, whose output is encoded in the body's charset.
                    Response = this.ConvertBody(new ConverterStream(Message.Body.GetContentReadStream(), new RtfCompressedToRtf(), ConverterStreamAccess.Read), RtfToText);
                    RtfToText = null;
                }
                else if (BodyType.ToUpper() == "HTML")
                {
                    RtfToHtml RtfToHtml = new RtfToHtml();
                    RtfToHtml.OutputEncoding = Encoding;

                    // Same chain as the text case, but RtfToHtml produces the HTML that the RTF
                    // branch searches for markers.
                    Response = this.ConvertBody(new ConverterStream(Message.Body.GetContentReadStream(), new RtfCompressedToRtf(), ConverterStreamAccess.Read), RtfToHtml);
                    RtfToHtml = null;
                }
                return Response;
            }
            catch (Exception)
            {
                // Any failure while opening or converting yields "", the same result as an
                // unrecognised BodyType.
                return "";
            }
        }
    }
}
