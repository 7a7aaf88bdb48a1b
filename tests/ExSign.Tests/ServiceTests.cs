/*
 * Tests the sync job that puts signatures into senders' Sent Items copies. Each test gets a store
 * folder with a server file, an impersonation grant for the administrator account,
 * SentItemsEnabled set, one signature rule, one disclaimer rule and one logged mail <1@x>. Sent
 * Items are XML-serialised StoredMessage files under store/sender/SentItems, found by
 * InternetMessageId. A sync rewrites the HTML body and sets SentUpdated to 1. The SentItemsCopy,
 * SentItemsEnabled and AdminPassword values change how the job behaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ExSignLib;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Xunit;

namespace ExSign.Tests
{
    /// <summary>
    /// SyncJob on a rules.db with logged mails and an Exchange stand-in store holding the senders'
    /// Sent Items copies.
    /// </summary>
    public class ServiceTests : Install
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(StoredMessage));
        private readonly string store;

        public ServiceTests()
        {
            store = Path.Combine(InstallPath, "exchange");
            Directory.CreateDirectory(store);
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_STORE", store);
            File.WriteAllText(Path.Combine(store, "server"), "exchange.example.com");
            File.WriteAllText(Path.Combine(store, "ApplicationImpersonation"), "administrator@example.com\n");
            SetKey("SentItemsEnabled", 1);

            AddRule("Signature", "<b>Alice</b>", "Alice", 1);
            AddRule("Disclaimer", "Confidential", "Confidential", 2);
            Stamp("<1@x>");
        }

        /// <summary>
        /// The tests rely on this creating a tblSentSignature row with SentUpdated 0, since Testing
        /// is left at its default.
        /// </summary>
        private static void Stamp(string msgId)
        {
            Mail mail = new Mail { MsgId = msgId, SignatureType = 1, Sender = "alice@example.com", Recipient = new List<string> { "bob@example.com" }, Subject = "Report", MessageType = "New Email", Timings = DateTime.Now };
            new ExSignLib.ExSign().SignatureEx(JsonConvert.SerializeObject(mail));
        }

        private string SentItems
        {
            get { return Path.Combine(store, "alice@example.com", "SentItems"); }
        }

        /// <summary>
        /// Each call adds a new file with a random name and an unsigned body.
        /// </summary>
        private void PutSentItem(string msgId)
        {
            Directory.CreateDirectory(SentItems);
            using (Stream stream = File.Create(Path.Combine(SentItems, Guid.NewGuid() + ".xml")))
            {
                serializer.Serialize(stream, new StoredMessage { InternetMessageId = msgId, Subject = "Report", BodyType = BodyType.HTML, Body = "<html><body><p>Hi Bob</p></body></html>" });
            }
        }

        private List<StoredMessage> SentItemsCopies()
        {
            return Directory.GetFiles(SentItems, "*.xml").Select(f => { using (Stream s = File.OpenRead(f)) return (StoredMessage)serializer.Deserialize(s); }).ToList();
        }

        private object SentUpdated(string msgId)
        {
            return Sql("SELECT SentUpdated FROM tblSentSignature WHERE MsgId = @p0", msgId);
        }

        /// <summary>
        /// With SentItemsCopy set, the original copy stays and a second copy gets
        /// "&lt;br/&gt;&lt;p&gt;signature&lt;/p&gt;&lt;p&gt;disclaimer&lt;/p&gt;" before
        /// &lt;/body&gt;.
        /// </summary>
        [Fact]
        public void SyncPutsTheSignatureIntoTheSentItemsCopyAndMarksItUpdated()
        {
            SetKey("SentItemsCopy", 1);
            PutSentItem("<1@x>");
            new ExSignService.SyncJob().DoSync(null);

            List<StoredMessage> copies = SentItemsCopies();
            Assert.Equal(2, copies.Count);
            Assert.Contains(copies, m => m.Body == "<html><body><p>Hi Bob</p></body></html>");
            Assert.Contains(copies, m => m.Body == "<html><body><p>Hi Bob</p><br/><p><b>Alice</b></p><p>Confidential</p></body></html>");
            Assert.Equal(1L, SentUpdated("<1@x>"));
        }

        [Fact]
        public void SyncWithoutCopyUpdatesTheMessageInPlace()
        {
            // Without SentItemsCopy there is still one item, now with the signature in its body.
            PutSentItem("<1@x>");
            new ExSignService.SyncJob().DoSync(null);
            Assert.Contains("<b>Alice</b>", Assert.Single(SentItemsCopies()).Body);
        }

        [Fact]
        public void SentItemsDisabledChangesNothing()
        {
            SetKey("SentItemsEnabled", 0);
            PutSentItem("<1@x>");
            new ExSignService.SyncJob().DoSync(null);
            Assert.DoesNotContain("Alice", Assert.Single(SentItemsCopies()).Body);
            Assert.Equal(0L, SentUpdated("<1@x>"));
        }

        [Fact]
        public void MissingRegistryValueStopsTheSync()
        {
            // Removing the AdminPassword value ends the pass before any mail is marked updated.
            SetKey("AdminPassword", null);
            PutSentItem("<1@x>");
            new ExSignService.SyncJob().DoSync(null);
            Assert.Equal(0L, SentUpdated("<1@x>"));
        }

        [Fact]
        public void FailedPassDoesNotStopTheNextOne()
        {
            PutSentItem("<1@x>");
            // With the table renamed the first pass fails. The same job object must then succeed
            // once it is restored.
            Sql("ALTER TABLE tblSentSignature RENAME TO tblSentSignatureAway");
            ExSignService.SyncJob job = new ExSignService.SyncJob();
            job.DoSync(null);
            Sql("ALTER TABLE tblSentSignatureAway RENAME TO tblSentSignature");
            job.DoSync(null);
            Assert.Equal(1L, SentUpdated("<1@x>"));
        }

        [Fact]
        public void MailNotInSentItemsStaysPending()
        {
            // Only <2@x> has a Sent Items copy, so <1@x> stays pending.
            Stamp("<2@x>");
            PutSentItem("<2@x>");
            new ExSignService.SyncJob().DoSync(null);
            Assert.Equal(0L, SentUpdated("<1@x>"));
            Assert.Equal(1L, SentUpdated("<2@x>"));
        }
    }
}
