/*
 * Runs the transport agent end to end against a fresh install. Each test first stores rules
 * through the inherited helpers. It then builds a message in one body format and charset and
 * raises the agent's submitted-message event on it. Finally it reads the body back and checks
 * where the signature and disclaimer landed and which attachments were added. Submit and BodyOf
 * form the round trip: Submit encodes and submits the body, and BodyOf decodes it with whatever
 * charset the body reports afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ExSignTransportAgent;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Xunit;

namespace ExSign.Tests
{
    public class AgentTests : Install
    {
        /// <summary>
        /// Fills in sender, one recipient, subject and a fixed date, writes the body, and passes
        /// the message through a newly created agent. It returns the same EmailMessage object, so
        /// the caller sees every change the agent made to its body and attachments.
        /// </summary>
        private static EmailMessage Submit(BodyFormat format, string body, string subject = "Report", string charset = "utf-8")
        {
            EmailMessage message = EmailMessage.Create(format, charset);
            // A new Message-ID per call keeps every submitted message distinct.
            message.MessageId = "<" + Guid.NewGuid() + "@example.com>";
            message.From = new EmailRecipient("Alice", "alice@example.com");
            message.To.Add(new EmailRecipient("Bob", "bob@example.com"));
            message.Subject = subject;
            message.Date = new DateTime(2026, 3, 2, 10, 30, 0);
            // The stream is opened with the same charset used to encode the bytes, and the using
            // block closes it before the agent is raised.
            using (Stream stream = message.Body.GetContentWriteStream(charset))
            {
                byte[] bytes = Encoding.GetEncoding(charset).GetBytes(body);
                stream.Write(bytes, 0, bytes.Length);
            }
            // A new factory, server and agent are made for every submission.
            new ExSignAgentFactory().CreateAgent(new SmtpServer()).RaiseSubmittedMessage(new MailItem(message));
            return message;
        }

        /// <summary>
        /// Reads CharsetName after submission, so the decode follows the charset the body carries
        /// once the agent has finished with it.
        /// </summary>
        private static string BodyOf(EmailMessage message)
        {
            return new StreamReader(message.Body.GetContentReadStream(), Encoding.GetEncoding(message.Body.CharsetName)).ReadToEnd();
        }

        private string Image(string name, int length)
        {
            string file = Path.Combine(InstallPath, name);
            File.WriteAllBytes(file, new byte[length]);
            return "<img src=\"file:///" + file + "\">";
        }

        /// <summary>
        /// Text bodies get the signature on its own line before the first line that opens a quoted
        /// part, matched in any case. Line endings become CRLF with one after the last line, and
        /// the disclaimer follows after a blank line. Example: "Hi\nFrom: Bob\n&gt; old" becomes
        /// "Hi\r\nSIG\r\nFrom: Bob\r\n&gt; old\r\n\r\n\r\nDISC". With no quote marker, the
        /// signature goes after a blank line instead.
        /// </summary>
        [Theory]
        [InlineData("Hi\r\n-----Original Message-----\r\nold", "Hi\r\nSIG\r\n-----Original Message-----\r\nold\r\n")]
        [InlineData("Hi\nFrom: Bob\n> old", "Hi\r\nSIG\r\nFrom: Bob\r\n> old\r\n")]
        [InlineData("Hi\nFROM: Bob\n> old", "Hi\r\nSIG\r\nFROM: Bob\r\n> old\r\n")]
        [InlineData("Hi", "Hi\r\n\r\nSIG")]
        public void TextSignatureGoesAboveTheQuotedPartAndTheDisclaimerBelow(string body, string stamped)
        {
            // Priority 1 before 2; the type argument decides whether the text fills the signature
            // or the disclaimer slot.
            AddRule("Signature", "<p>SIG</p>", "SIG", 1);
            AddRule("Disclaimer", "<p>DISC</p>", "DISC", 2);
            Assert.Equal(stamped + "\r\n\r\nDISC", BodyOf(Submit(BodyFormat.Text, body)));
        }

        [Fact]
        public void HtmlSignatureGoesBeforeTheReplyMarkerWithItsImageInline()
        {
            AddRule("Signature", "SIG" + Image("logo.png", 3), "SIG", 1);
            AddRule("Disclaimer", "DISC", "DISC", 2);
            // The div with dir="ltr" is the reply marker: the signature goes in front of it as
            // "<br/><p>…</p>", and the disclaimer is appended after the closing html tag.
            EmailMessage message = Submit(BodyFormat.Html, "<html><body>Hi<br><br><div dir=\"ltr\">old</div></body></html>");

            // The only attachment is the image copy. Its Content-ID is its file name in angle
            // brackets, its type comes from the .png extension, and it is marked inline with the 3
            // bytes Image wrote.
            Attachment image = Assert.Single(message.Attachments);
            string contentId = image.MimePart.Headers.FindFirst(HeaderId.ContentId).Value;
            Assert.Equal("<html><body>Hi<br><br><br/><p>SIG<img src=\"cid:" + image.FileName + "\"></p><div dir=\"ltr\">old</div></body></html><p>DISC</p>", BodyOf(message));
            Assert.Equal("<" + image.FileName + ">", contentId);
            Assert.Equal("image/png", image.ContentType);
            Assert.Equal("inline", image.MimePart.Headers.FindFirst(HeaderId.ContentDisposition).Value);
            Assert.Equal(3, image.GetContentReadStream().Length);
        }

        [Fact]
        public void RtfBodyIsRebuiltWithTheSignatureAndTheImageCopyIsDeleted()
        {
            AddRule("Signature", "SIG" + Image("logo.gif", 2), "SIG", 1);
            AddRule("Disclaimer", "DISC", "DISC", 2);
            EmailMessage message = Submit(BodyFormat.Rtf, @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}Hi\par\par Old}");

            // The body is rebuilt under a new header that drops the font table. The signature
            // replaces the first paragraph break pair and the disclaimer closes the document.
            string rtf = BodyOf(message);
            Assert.StartsWith(@"{\rtf1\ansi\deff0 Hi\par SIG\par ", rtf);
            Assert.True(rtf.IndexOf("Old") < rtf.IndexOf("DISC"));
            Assert.EndsWith(@"DISC\par }", rtf);
            Assert.Single(message.Attachments);
            // The Temp folder under the install path must be empty after submission, so the image
            // copy made while stamping is gone.
            Assert.Empty(Directory.GetFiles(Path.Combine(InstallPath, "Temp")));
        }

        /// <summary>
        /// ISO-8859-1 stores ü and ß as single bytes, so decoding would give the wrong characters
        /// if the agent rewrote the body in another encoding. The HTML case has no reply marker, so
        /// the signature is appended at the end.
        /// </summary>
        [Theory]
        [InlineData(BodyFormat.Text, "Grüße\r\n\r\nSIG")]
        [InlineData(BodyFormat.Html, "Grüße<br/><p>SIG</p>")]
        public void BodyIsReadAndWrittenInItsOwnCharset(BodyFormat format, string stamped)
        {
            AddRule("Signature", "SIG", "SIG", 1);
            Assert.Equal(stamped, BodyOf(Submit(format, "Grüße", charset: "iso-8859-1")));
        }

        /// <summary>
        /// Subject prefixes are matched in any case: re: and Re: mean Reply, FWD: means Forward,
        /// "Automatic Reply:" means Out of Office, and no prefix means New Email.
        /// </summary>
        [Theory]
        [InlineData("re: Report", "Reply", BodyFormat.Html)]
        [InlineData("Re: Report", "Reply", BodyFormat.Text)]
        [InlineData("FWD: Report", "Forward", BodyFormat.Html)]
        [InlineData("Automatic Reply: away", "Out of Office", BodyFormat.Html)]
        [InlineData("Report", "New Email", BodyFormat.Html)]
        public void SubjectPrefixSetsTheMessageType(string subject, string messageType, BodyFormat format)
        {
            // The arguments after priority are enable, stop, then one Field, Operator, Value
            // triple; the expected type is the operator and the value is empty.
            AddRule("Signature", "SIG", "SIG", 1, true, false, "Message Type", messageType, "");
            Assert.Contains("SIG", BodyOf(Submit(format, "<p>Hi</p>", subject)));
        }

        [Fact]
        public void MailThatNoRuleMatchesKeepsItsBody()
        {
            // The Sender Is condition names an address other than the message's sender, so no rule
            // applies.
            AddRule("Signature", "SIG", "SIG", 1, true, false, "Sender", "Is", "carol@example.com");
            EmailMessage message = Submit(BodyFormat.Html, "<p>Hi</p>");
            // An unmatched HTML body comes back byte for byte, with no line ending added.
            Assert.Equal("<p>Hi</p>", BodyOf(message));
            Assert.Empty(message.Attachments);
        }

        [Fact]
        public void EmptyImageFileIsNotAttached()
        {
            // A zero-length image file yields no attachment.
            AddRule("Signature", "SIG" + Image("empty.png", 0), "SIG", 1);
            Assert.Empty(Submit(BodyFormat.Html, "<p>Hi</p>").Attachments);
        }

        [Fact]
        public void EngineFailureIsLoggedAndTheBodyKept()
        {
            // Without rules.db the engine fails. The text body then comes back with only a CRLF
            // added and no signature.
            File.Delete(Path.Combine(InstallPath, "rules.db"));
            Assert.Equal("Hi\r\n", BodyOf(Submit(BodyFormat.Text, "Hi")));
            // Exactly one Exception-*.csv log must exist, and it must name the failing engine call
            // in quotes.
            string log = Directory.GetFiles(Path.Combine(InstallPath, "Logs"), "Exception-*.csv").Single();
            Assert.Contains("\"SignatureEx\"", File.ReadAllText(log));
        }
    }
}
