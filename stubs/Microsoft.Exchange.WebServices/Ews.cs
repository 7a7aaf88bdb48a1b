// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data) and for the Exchange
// server it talks to, with only the types and members that ExSignLib.EWSWrapper calls. The
// "server" is a folder on this machine, named by the environment variable
// EXCHANGE_STANDIN_STORE (default /var/lib/exchange-standin):
//   server                    the server's name; a URL with another host fails to connect
//   ApplicationImpersonation  the accounts holding that management role, one a line
//   <mailbox>/<folder>/<id>.xml  one message each (folder: SentItems, ...), in the XML form of
//                             StoredMessage: InternetMessageId, Subject, BodyType, Body,
//                             Attachments
// Impersonating a mailbox needs the ApplicationImpersonation role, as on Exchange; passwords are
// not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2013_SP1 }

    public enum WellKnownFolderName { SentItems }

    public enum ConnectingIdType { SmtpAddress }

    public enum BodyType { HTML, Text }

    public enum ConflictResolutionMode { AlwaysOverwrite }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message)
        {
        }
    }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message)
        {
        }
    }

    public abstract class ExchangeCredentials
    {
    }

    public class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password)
        {
            Username = username;
        }

        internal string Username { get; private set; }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }

    public class ExchangeService
    {
        /// <summary>
        /// The requested version is ignored in the stub, whereas the EWS client keeps it and sends
        /// it with each request.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
        }

        public ExchangeCredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public Uri Url { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        internal static string Store
        {
            get { return Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_STORE") ?? "/var/lib/exchange-standin"; }
        }

        /// <summary>
        /// The folder of a mailbox, after the checks Exchange makes on each request.
        /// </summary>
        internal string FolderPath(WellKnownFolderName folder)
        {
            string server = File.Exists(Path.Combine(Store, "server")) ? File.ReadAllText(Path.Combine(Store, "server")).Trim() : "";
            if (Url == null || !string.Equals(Url.Host, server, StringComparison.OrdinalIgnoreCase))
            {
                throw new ServiceRequestException("The request failed. Unable to connect to the remote server");
            }

            string user = UseDefaultCredentials ? Environment.UserName : (Credentials as WebCredentials)?.Username;
            string mailbox = user;
            if (ImpersonatedUserId != null)
            {
                string roles = Path.Combine(Store, "ApplicationImpersonation");
                if (!File.Exists(roles) || !File.ReadAllLines(roles).Any(l => string.Equals(l.Trim(), user, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServiceResponseException("The account does not have permission to impersonate the requested user.");
                }
                mailbox = ImpersonatedUserId.Id;
            }
            return Path.Combine(Store, (mailbox ?? "").ToLowerInvariant(), folder.ToString());
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, SearchFilter searchFilter, ItemView view)
        {
            string folder = FolderPath(parentFolderName);
            FindItemsResults<Item> results = new FindItemsResults<Item>();
            if (Directory.Exists(folder))
            {
                // Files are read in name order and the page fills from the first matches. With no
                // offset in this ItemView, a search never reaches past the first PageSize matches,
                // unlike EWS paging.
                foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f))
                {
                    if (results.Items.Count == view.PageSize)
                    {
                        break;
                    }
                    EmailMessage message = EmailMessage.Load(this, file);
                    if (searchFilter.Matches(message))
                    {
                        results.Items.Add(message);
                    }
                }
            }
            return results;
        }
    }

    public class ItemView
    {
        public ItemView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; private set; }
    }

    public class PropertyDefinition
    {
        internal PropertyDefinition(Func<EmailMessage, object> read)
        {
            Read = read;
        }

        internal Func<EmailMessage, object> Read { get; private set; }
    }

    public static class EmailMessageSchema
    {
        public static readonly PropertyDefinition InternetMessageId = new PropertyDefinition(m => m.InternetMessageId);
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(EmailMessage message);

        public class IsEqualTo : SearchFilter
        {
            private readonly PropertyDefinition property;
            private readonly object value;

            public IsEqualTo(PropertyDefinition propertyDefinition, object value)
            {
                property = propertyDefinition;
                this.value = value;
            }

            internal override bool Matches(EmailMessage message)
            {
                return Equals(property.Read(message), value);
            }
        }
    }

    public class FindItemsResults<T>
    {
        public FindItemsResults()
        {
            Items = new List<T>();
        }

        public List<T> Items { get; private set; }
        /// <summary>
        /// TotalCount here counts only the items on this page. EWS reports every matching item in
        /// the folder, which can exceed the page size.
        /// </summary>
        public int TotalCount { get { return Items.Count; } }
    }

    public class Folder
    {
        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            // Bind only runs the connection and permission checks and returns a Folder with no
            // properties, whereas EWS loads the folder from the server.
            service.FolderPath(name);
            return new Folder();
        }
    }

    public class ItemId
    {
        internal ItemId(string file)
        {
            File = file;
        }

        internal string File { get; private set; }
    }

    public class MessageBody
    {
        public MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }

        public BodyType BodyType { get; private set; }
        public string Text { get; private set; }
    }

    public class Item
    {
        public ItemId Id { get; internal set; }
    }

    public class FileAttachment
    {
        public string Name { get; set; }
        public string ContentId { get; set; }
        public bool IsInline { get; set; }
        internal byte[] Content { get; set; }
    }

    public class AttachmentCollection : List<FileAttachment>
    {
        public FileAttachment AddFileAttachment(string name, string fileName)
        {
            FileAttachment attachment = new FileAttachment { Name = name, Content = File.ReadAllBytes(fileName) };
            Add(attachment);
            return attachment;
        }
    }

    /// <summary>
    /// A message file as the store keeps it.
    /// </summary>
    public class StoredMessage
    {
        public string InternetMessageId;
        public string Subject;
        public BodyType BodyType;
        public string Body;
        public List<StoredAttachment> Attachments = new List<StoredAttachment>();
    }

    public class StoredAttachment
    {
        public string Name;
        public string ContentId;
        public bool IsInline;
        public byte[] Content;
    }

    public class EmailMessage : Item
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(StoredMessage));
        private ExchangeService service;

        public string InternetMessageId { get; private set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public AttachmentCollection Attachments { get; private set; }

        internal static EmailMessage Load(ExchangeService service, string file)
        {
            StoredMessage stored;
            using (Stream stream = File.OpenRead(file))
            {
                stored = (StoredMessage)serializer.Deserialize(stream);
            }
            EmailMessage message = new EmailMessage
            {
                service = service,
                Id = new ItemId(file),
                InternetMessageId = stored.InternetMessageId,
                Subject = stored.Subject,
                Body = new MessageBody(stored.BodyType, stored.Body),
                Attachments = new AttachmentCollection()
            };
            message.Attachments.AddRange(stored.Attachments.Select(a => new FileAttachment { Name = a.Name, ContentId = a.ContentId, IsInline = a.IsInline, Content = a.Content }));
            return message;
        }

        public static EmailMessage Bind(ExchangeService service, ItemId id)
        {
            // The checks always use SentItems whatever folder the item is in, and the item is read
            // straight from its file path rather than looked up by id as EWS does.
            service.FolderPath(WellKnownFolderName.SentItems);
            return Load(service, id.File);
        }

        /// <summary>
        /// Returns nothing in the stub, whereas the EWS Item.Copy returns the new copy. The copy
        /// gets a new file name but keeps the same InternetMessageId.
        /// </summary>
        public void Copy(WellKnownFolderName destinationFolderName)
        {
            string folder = service.FolderPath(destinationFolderName);
            Directory.CreateDirectory(folder);
            File.Copy(Id.File, Path.Combine(folder, Guid.NewGuid() + ".xml"));
        }

        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            service.FolderPath(WellKnownFolderName.SentItems);
            StoredMessage stored = new StoredMessage
            {
                InternetMessageId = InternetMessageId,
                Subject = Subject,
                BodyType = Body.BodyType,
                Body = Body.Text,
                Attachments = Attachments.Select(a => new StoredAttachment { Name = a.Name, ContentId = a.ContentId, IsInline = a.IsInline, Content = a.Content }).ToList()
            };
            using (Stream stream = File.Create(Id.File))
            {
                serializer.Serialize(stream, stored);
            }
        }
    }
}
