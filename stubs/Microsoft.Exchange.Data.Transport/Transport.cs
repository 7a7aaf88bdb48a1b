// Stand-in for Exchange's transport API (Microsoft.Exchange.Data.Transport), which is not to be
// had outside an Exchange server. It holds only the types and members that the ExSign transport
// agent calls. A message keeps its body and attachments in memory: content streams read the
// current content and write streams replace it when they are closed. A host raises the
// submitted-message event through RoutingAgent.RaiseSubmittedMessage, as Exchange's transport
// service would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;

namespace Microsoft.Exchange.Data.Transport
{
    public class SmtpServer
    {
    }

    public class MailItem
    {
        public MailItem(EmailMessage message)
        {
            Message = message;
        }

        public EmailMessage Message { get; private set; }
    }

    /// <summary>
    /// The content of a body, an attachment or a MIME part: read streams see the current bytes,
    /// and a write stream replaces them when it is closed.
    /// </summary>
    internal class Content
    {
        private byte[] bytes = new byte[0];

        public Stream Read()
        {
            return new MemoryStream(bytes, false);
        }

        public Stream Write()
        {
            return new ContentWriteStream(written => bytes = written);
        }
    }

    /// <summary>
    /// A write stream that hands its bytes to its owner when it is closed.
    /// </summary>
    internal class ContentWriteStream : MemoryStream
    {
        private readonly Action<byte[]> commit;

        public ContentWriteStream(Action<byte[]> commit)
        {
            this.commit = commit;
        }

        protected override void Dispose(bool disposing)
        {
            if (CanWrite)
            {
                commit(ToArray());
            }
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);

    public class SubmittedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public abstract class RoutingAgent
    {
        protected event SubmittedMessageEventHandler OnSubmittedMessage;

        /// <summary>
        /// What the transport service does when a message is submitted.
        /// </summary>
        public void RaiseSubmittedMessage(MailItem mailItem)
        {
            OnSubmittedMessage?.Invoke(new SubmittedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public enum BodyFormat { None, Text, Rtf, Html }

    public class EmailRecipient
    {
        public EmailRecipient(string displayName, string smtpAddress)
        {
            DisplayName = displayName;
            SmtpAddress = smtpAddress;
        }

        public string DisplayName { get; private set; }
        public string SmtpAddress { get; private set; }
    }

    public class EmailRecipientCollection : IEnumerable<EmailRecipient>
    {
        private readonly List<EmailRecipient> recipients = new List<EmailRecipient>();

        public int Count { get { return recipients.Count; } }
        public EmailRecipient this[int index] { get { return recipients[index]; } }

        public void Add(EmailRecipient recipient)
        {
            recipients.Add(recipient);
        }

        public IEnumerator<EmailRecipient> GetEnumerator()
        {
            return recipients.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class EmailMessage
    {
        private EmailMessage(BodyFormat format, string charsetName, bool tnef)
        {
            Body = new Body(format, charsetName);
            Attachments = new AttachmentCollection(tnef);
            TnefPart = tnef ? new MimePart() : null;
            To = new EmailRecipientCollection();
            Cc = new EmailRecipientCollection();
            Bcc = new EmailRecipientCollection();
        }

        /// <summary>
        /// A new message with an empty body; a TNEF message carries its attachments in TnefPart,
        /// so they have no MIME part of their own.
        /// </summary>
        public static EmailMessage Create(BodyFormat format, string charsetName, bool tnef = false)
        {
            return new EmailMessage(format, charsetName, tnef);
        }

        public string MessageId { get; set; }
        public EmailRecipient From { get; set; }
        public EmailRecipientCollection To { get; private set; }
        public EmailRecipientCollection Cc { get; private set; }
        public EmailRecipientCollection Bcc { get; private set; }
        public string Subject { get; set; }
        public DateTime Date { get; set; }
        public Body Body { get; private set; }
        public AttachmentCollection Attachments { get; private set; }
        public MimePart TnefPart { get; private set; }
    }

    public class Body
    {
        private readonly Content content = new Content();

        internal Body(BodyFormat format, string charsetName)
        {
            BodyFormat = format;
            CharsetName = charsetName;
        }

        public BodyFormat BodyFormat { get; private set; }
        public string CharsetName { get; private set; }

        /// <summary>
        /// This always succeeds in the stub. Exchange's Body returns false when it cannot provide a
        /// read stream for the content.
        /// </summary>
        public bool TryGetContentReadStream(out Stream stream)
        {
            stream = GetContentReadStream();
            return true;
        }

        public Stream GetContentReadStream()
        {
            return content.Read();
        }

        public Stream GetContentWriteStream()
        {
            return content.Write();
        }

        public Stream GetContentWriteStream(string charsetName)
        {
            CharsetName = charsetName;
            return GetContentWriteStream();
        }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> attachments = new List<Attachment>();
        private readonly bool tnef;

        internal AttachmentCollection(bool tnef)
        {
            this.tnef = tnef;
        }

        public int Count { get { return attachments.Count; } }

        public Attachment Add(string fileName, string contentType)
        {
            Attachment attachment = new Attachment(fileName, contentType, tnef);
            attachments.Add(attachment);
            return attachment;
        }

        public IEnumerator<Attachment> GetEnumerator()
        {
            return attachments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Attachment
    {
        private readonly Content content = new Content();

        internal Attachment(string fileName, string contentType, bool tnef)
        {
            FileName = fileName;
            ContentType = contentType;
            if (!tnef)
            {
                MimePart = new MimePart();
                MimePart.Headers.AppendChild(new Header(HeaderId.ContentType, contentType));
                MimePart.Headers.AppendChild(new Header(HeaderId.ContentDisposition, "attachment; filename=\"" + fileName + "\""));
            }
        }

        public string FileName { get; private set; }
        public string ContentType { get; private set; }
        public MimePart MimePart { get; private set; }

        public Stream GetContentReadStream()
        {
            return content.Read();
        }

        public Stream GetContentWriteStream()
        {
            return content.Write();
        }
    }
}

namespace Microsoft.Exchange.Data.Mime
{
    public enum HeaderId { ContentType, ContentDisposition, ContentId }

    public class Header
    {
        internal Header(HeaderId headerId, string value)
        {
            HeaderId = headerId;
            Value = value;
        }

        public static Header Create(HeaderId headerId)
        {
            return new Header(headerId, "");
        }

        public HeaderId HeaderId { get; private set; }
        public string Value { get; set; }
    }

    public class HeaderList : IEnumerable<Header>
    {
        private readonly List<Header> headers = new List<Header>();

        public Header FindFirst(HeaderId headerId)
        {
            return headers.Find(h => h.HeaderId == headerId);
        }

        public void AppendChild(Header header)
        {
            headers.Add(header);
        }

        public IEnumerator<Header> GetEnumerator()
        {
            return headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MimePart
    {
        private readonly Microsoft.Exchange.Data.Transport.Content content = new Microsoft.Exchange.Data.Transport.Content();

        public MimePart()
        {
            Headers = new HeaderList();
        }

        public HeaderList Headers { get; private set; }

        public Stream GetContentReadStream()
        {
            return content.Read();
        }

        /// <summary>
        /// The transfer encoding is ignored and the bytes are stored exactly as written. Exchange's
        /// MimePart encodes content written through this stream with the given encoding, such as
        /// base64.
        /// </summary>
        public Stream GetContentWriteStream(string contentTransferEncoding)
        {
            return content.Write();
        }
    }
}

namespace Microsoft.Exchange.Data.Globalization
{
    public static class Charset
    {
        /// <summary>
        /// Asks .NET for the charset name and turns its ArgumentException into false. Exchange
        /// looks the name up in its own charset table, so a name known to only one of the two gives
        /// different results.
        /// </summary>
        public static bool TryGetEncoding(string name, out Encoding encoding)
        {
            try
            {
                encoding = Encoding.GetEncoding(name);
                return true;
            }
            catch (ArgumentException)
            {
                encoding = null;
                return false;
            }
        }
    }
}
