using System;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace ExSignLib
{
    /// <summary>
    /// Talks to Exchange through EWS: checks that the server answers, and puts the applied
    /// signature and disclaimer into the copy of a stamped mail in the sender's Sent Items.
    /// </summary>
    public class EWSWrapper
    {
        private readonly string adminUser;
        private readonly string adminPassword;

        // Where the signature goes in a body that quotes earlier mails, as in the transport agent.
        private static readonly string[] htmlMarkers = { "<hr style=\"display:inline-block;", "<hr tabindex=\"-1\" style=\"display:inline-block;", "<div dir=\"ltr\">", "<div><div", "<div>\r\n<div", "<br><br>", "<br>\r\n<br>" };
        private static readonly string[] textMarkers = { "\r\n-----Original Message-----\r\n", "\r\nFrom: " };

        /// <summary>
        /// Connects with the credentials of the account that runs the program.
        /// </summary>
        public EWSWrapper()
        {
        }

        public EWSWrapper(string adminUser, string adminPassword)
        {
            this.adminUser = adminUser;
            this.adminPassword = adminPassword;
        }

        public bool CheckEWSconnectivity(string ewsServer, bool useSsl, ExchangeVersion version)
        {
            try
            {
                Folder.Bind(Connect(ewsServer, useSsl, version), WellKnownFolderName.SentItems);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the mail in the mailbox's Sent Items by its Internet message id, keeps a copy of
        /// it first when makeCopy is set, and saves it with the signature, the disclaimer and the
        /// signature's images. False when the server or the mail is not found.
        /// </summary>
        public bool UpdateSentMsg(string mailbox, SentMsgData data, string ewsServer, bool makeCopy, bool useSsl, ExchangeVersion version)
        {
            try
            {
                ExchangeService service = Connect(ewsServer, useSsl, version);
                service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);
                FindItemsResults<Item> found = service.FindItems(WellKnownFolderName.SentItems,
                    new SearchFilter.IsEqualTo(EmailMessageSchema.InternetMessageId, data.MsgId), new ItemView(1));
                if (found.Items.Count == 0)
                {
                    return false;
                }

                EmailMessage message = EmailMessage.Bind(service, found.Items[0].Id);
                if (makeCopy)
                {
                    message.Copy(WellKnownFolderName.SentItems);
                }

                bool html = message.Body.BodyType == BodyType.HTML;
                message.Body = new MessageBody(message.Body.BodyType, Stamp(message.Body.Text ?? "", data.SignatureApplied ?? "", data.DisclaimerApplied ?? "", html));
                foreach (Guidpathlist image in data.ImageList ?? Enumerable.Empty<Guidpathlist>())
                {
                    if (html && File.Exists(image.Location))
                    {
                        FileAttachment attachment = message.Attachments.AddFileAttachment(image.Guid, image.Location);
                        attachment.IsInline = true;
                        attachment.ContentId = image.Guid;
                    }
                }
                message.Update(ConflictResolutionMode.AlwaysOverwrite);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private ExchangeService Connect(string ewsServer, bool useSsl, ExchangeVersion version)
        {
            ExchangeService service = new ExchangeService(version);
            if (adminUser == null)
            {
                service.UseDefaultCredentials = true;
            }
            else
            {
                service.Credentials = new WebCredentials(adminUser, adminPassword);
            }
            service.Url = ewsServer.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new Uri(ewsServer)
                : new Uri((useSsl ? "https://" : "http://") + ewsServer + "/EWS/Exchange.asmx");
            return service;
        }

        /// <summary>
        /// The signature goes before the first quoted part, else at the end; the disclaimer goes
        /// at the end.
        /// </summary>
        private static string Stamp(string body, string signature, string disclaimer, bool html)
        {
            if (signature != "")
            {
                signature = html ? "<br/><p>" + signature + "</p>" : "\r\n" + signature;
                int at = (html ? htmlMarkers : textMarkers).Select(m => body.IndexOf(m, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).DefaultIfEmpty(-1).First();
                body = at >= 0 ? body.Insert(at, signature) : Append(body, signature, html);
            }
            if (disclaimer != "")
            {
                body = Append(body, html ? "<p>" + disclaimer + "</p>" : "\r\n\r\n" + disclaimer, html);
            }
            return body;
        }

        private static string Append(string body, string text, bool html)
        {
            int end = html ? body.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase) : -1;
            return end >= 0 ? body.Insert(end, text) : body + text;
        }
    }
}
