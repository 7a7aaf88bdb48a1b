// Stand-in for Exchange's transport service, in its part that hosts the ExSign routing agent:
// it builds a message from its arguments, gets the agent from ExSignAgentFactory, raises the
// submitted-message event as the transport would, and prints the resulting body and attachments.
using System;
using System.IO;
using System.Linq;
using System.Text;
using ExSignTransportAgent;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;

namespace TransportHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: TransportHost.exe <from> <to>[,<to>...] <subject> <body file> <text|html|rtf> [charset, default utf-8]");
                return 1;
            }
            string charset = args.Length > 5 ? args[5] : "utf-8";
            BodyFormat format = (BodyFormat)Enum.Parse(typeof(BodyFormat), args[4], true);

            EmailMessage message = EmailMessage.Create(format, charset);
            message.MessageId = "<" + Guid.NewGuid() + "@" + args[0].Split('@').Last() + ">";
            message.From = new EmailRecipient(args[0], args[0]);
            foreach (string to in args[1].Split(','))
            {
                message.To.Add(new EmailRecipient(to, to));
            }
            message.Subject = args[2];
            message.Date = DateTime.Now;
            using (Stream body = message.Body.GetContentWriteStream(charset))
            {
                byte[] content = Encoding.GetEncoding(charset).GetBytes(File.ReadAllText(args[3]));
                body.Write(content, 0, content.Length);
            }

            new ExSignAgentFactory().CreateAgent(new SmtpServer()).RaiseSubmittedMessage(new MailItem(message));

            using (StreamReader reader = new StreamReader(message.Body.GetContentReadStream(), Encoding.GetEncoding(message.Body.CharsetName)))
            {
                Console.WriteLine(reader.ReadToEnd());
            }
            foreach (Attachment attachment in message.Attachments)
            {
                Header contentId = attachment.MimePart?.Headers.FindFirst(HeaderId.ContentId);
                Console.WriteLine("Attachment: {0} ({1}) Content-ID: {2}", attachment.FileName, attachment.ContentType, contentId?.Value);
            }
            return 0;
        }
    }
}
