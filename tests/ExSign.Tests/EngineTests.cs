/*
 * Tests the rule engine through its JSON interface, the way the agent calls it. Run serialises a
 * Mail, calls SignatureEx and deserialises the SigEx result. NewMail gives one fixed baseline: a
 * Monday-morning reply, with a subject containing "report", between two addresses in the same
 * domain. Each Conditions row is judged against that baseline, so changing a NewMail default
 * changes which rows hold. SignatureType selects the stored text: 0 the text column, 1 HTML, 2
 * SigRTF. The last tests cover the tblSentSignature log and the calls that list pending mails and
 * mark them updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExSignLib;
using Newtonsoft.Json;
using Xunit;

namespace ExSign.Tests
{
    public class EngineTests : Install
    {
        // A Monday morning reply from alice (OU Sales, department Sales) to bob, both example.com.
        private static Mail NewMail(int signatureType = 1, bool testing = true, string msgId = null, string sender = "alice@example.com")
        {
            return new Mail
            {
                Testing = testing,
                SignatureType = signatureType,
                MsgId = msgId,
                Sender = sender,
                Recipient = new List<string> { "bob@example.com" },
                Subject = "RE: Quarterly report",
                Body = "Hello",
                MessageType = "Reply",
                Timings = new DateTime(2026, 3, 2, 10, 30, 0)
            };
        }

        private static SigEx Run(Mail mail)
        {
            // A new engine is created for each call.
            return JsonConvert.DeserializeObject<SigEx>(new ExSignLib.ExSign().SignatureEx(JsonConvert.SerializeObject(mail)));
        }

        [Fact]
        public void SignatureRuleGivesItsTextInTheMailsFormat()
        {
            int id = AddRule("Signature", "<b>Regards</b>", "Regards", 1);
            // AddRule stores the HTML text in both SigRTF and SigHTML, so this update is needed to
            // tell type 2 apart from type 1.
            Sql("UPDATE tblSignature SET SigRTF = '<i>Regards</i>' WHERE Id = @p0", id);

            SigEx text = Run(NewMail(0));
            Assert.True(text.SigApplied);
            Assert.Equal("Regards", text.Signature);
            Assert.False(text.DisApplied);
            // A disclaimer that did not apply comes back as an empty string, not null.
            Assert.Equal("", text.Disclaimer);
            Assert.Equal("<b>Regards</b>", Run(NewMail(1)).Signature);
            Assert.Equal("<i>Regards</i>", Run(NewMail(2)).Signature);
        }

        [Fact]
        public void DisclaimerRuleFillsTheDisclaimer()
        {
            AddRule("Disclaimer", "<p>Confidential</p>", "Confidential", 1);
            SigEx sig = Run(NewMail(0));
            Assert.True(sig.DisApplied);
            Assert.Equal("Confidential", sig.Disclaimer);
            Assert.False(sig.SigApplied);
            Assert.Equal("", sig.Signature);
        }

        [Fact]
        public void NoMatchingRuleGivesEmptyTexts()
        {
            SigEx sig = Run(NewMail(1));
            Assert.False(sig.SigApplied || sig.DisApplied || sig.ImageApplied);
            Assert.Equal("", sig.Signature);
            Assert.Equal("", sig.Disclaimer);
            Assert.Empty(sig.ImageList);
        }

        /// <summary>
        /// Rules run in ascending priority and their texts are joined with no separator, giving
        /// C(1) B(2) A(3) = "CBA".
        /// </summary>
        [Fact]
        public void RulesRunByPriorityUntilOneStopsProcessing()
        {
            AddRule("Signature", "A", "A", 3);
            int b = AddRule("Signature", "B", "B", 2);
            AddRule("Signature", "C", "C", 1);
            Assert.Equal("CBA", Run(NewMail(0)).Signature);

            // StopProcessing is stored as the string 'True', and the stopping rule is still
            // applied, so the result is "CB".
            Sql("UPDATE tblRules SET StopProcessing = 'True' WHERE tblRuleConditionsId = @p0", b);
            Assert.Equal("CB", Run(NewMail(0)).Signature);
        }

        [Fact]
        public void DisabledAndDeletedRulesAreSkipped()
        {
            AddRule("Signature", "off", "off", 1, enable: false);
            int deleted = AddRule("Signature", "deleted", "deleted", 2);
            // IsDeleted is set directly because AddRule has no parameter for it.
            Sql("UPDATE tblRules SET IsDeleted = true WHERE tblRuleConditionsId = @p0", deleted);
            AddRule("Signature", "on", "on", 3);
            Assert.Equal("on", Run(NewMail(0)).Signature);
        }

        [Fact]
        public void ARuleAppliesOnlyWhenAllItsConditionsHold()
        {
            // The conditions of one rule must all hold. The first rule fails on "invoice", so only
            // "one" applies.
            AddRule("Signature", "both", "both", 1, true, false, "Message Type", "Reply", "", "Subject", "Contains", "invoice");
            AddRule("Signature", "one", "one", 2, true, false, "Message Type", "Reply", "", "Subject", "Contains", "report");
            Assert.Equal("one", Run(NewMail(0)).Signature);
        }

        /// <summary>
        /// Each row is field, operator, value and the expected SigApplied for the baseline mail at
        /// 10:30. Days and Date Range values are comma-terminated lists. Active Hours is
        /// "From&lt;datetime&gt;To&lt;datetime&gt;" in the current culture's format. 20 to 11 wraps
        /// past midnight and holds because 10:30 is before 11. 22 to 6 also wraps but leaves 10:30
        /// out. OU values match in any case, with or without an LDAP URL prefix, and department,
        /// sender and subject matching ignore case.
        /// </summary>
        public static IEnumerable<object[]> Conditions()
        {
            // Same calendar day as the NewMail timestamp.
            DateTime day = new DateTime(2026, 3, 2);
            return new List<object[]>
            {
                new object[] { "Timings", "Days", "Friday,Monday,", true },
                new object[] { "Timings", "Days", "Tuesday,", false },
                new object[] { "Timings", "Active Hours", "From" + day.AddHours(9) + "To" + day.AddHours(17), true },
                new object[] { "Timings", "Active Hours", "From" + day.AddHours(11) + "To" + day.AddHours(12), false },
                new object[] { "Timings", "Active Hours", "From" + day.AddHours(20) + "To" + day.AddHours(11), true },
                new object[] { "Timings", "Active Hours", "From" + day.AddHours(22) + "To" + day.AddHours(6), false },
                new object[] { "Timings", "Date Range", day.AddDays(-1) + "," + day + ",", true },
                new object[] { "Timings", "Date Range", day.AddDays(1) + ",", false },
                new object[] { "Sender", "Exists in OU", "OU=Sales,DC=example,DC=com", true },
                new object[] { "Sender", "Exists in OU", "ldap://127.0.0.1:" + LdapPort + "/ou=Support,dc=example,dc=com", false },
                new object[] { "Sender", "Not Exists in OU", "ou=Support,dc=example,dc=com", true },
                new object[] { "Sender", "Not Exists in OU", "ou=Sales,dc=example,dc=com", false },
                new object[] { "Sender", "In Department", "sales", true },
                new object[] { "Sender", "In Department", "Support", false },
                new object[] { "Sender", "Not in Department", "Support", true },
                new object[] { "Sender", "Not in Department", "Sales", false },
                new object[] { "Message Type", "Reply", "", true },
                new object[] { "Message Type", "Forward", "", false },
                new object[] { "Message Direction", "Internal", "", true },
                new object[] { "Message Direction", "External", "", false },
                new object[] { "Sender", "Is", "ALICE@example.com", true },
                new object[] { "Sender", "Contains", "bob", false },
                new object[] { "Recipient", "Is", "bob@example.com", true },
                new object[] { "Recipient", "Contains", "carol", false },
                new object[] { "Subject", "Contains", "REPORT", true },
                new object[] { "Subject", "Contains", "invoice", false },
            };
        }

        [Theory]
        [MemberData(nameof(Conditions))]
        public void ConditionDecidesWhetherTheRuleApplies(string field, string op, string value, bool applies)
        {
            AddRule("Signature", "sig", "sig", 1, true, false, field, op, value);
            Assert.Equal(applies, Run(NewMail(0)).SigApplied);
        }

        [Fact]
        public void MailToAnotherDomainIsExternal()
        {
            AddRule("Signature", "ext", "ext", 1, true, false, "Message Direction", "External", "");
            Mail mail = NewMail(0);
            // One recipient outside the sender's domain is enough to make the mail External.
            mail.Recipient.Add("someone@elsewhere.org");
            Assert.True(Run(mail).SigApplied);
        }

        [Fact]
        public void DataTagsBecomeTheSendersDirectoryAttributes()
        {
            // Brace tags become the sender's directory attributes, including the percent-encoded
            // tag inside the href. An attribute the sender lacks (Pager) becomes empty. For an
            // unknown sender every tag is empty, leaving only the two separating spaces.
            AddRule("Signature", "{DisplayName}, {JobTitle} <a href=\"http://%7BWebPage%7D\">{Company}</a> [{Pager}]", "{FirstName} {LastName} {Mobile}", 1);
            Assert.Equal("Alice Archer, Sales Manager <a href=\"http://www.example.com\">Example Ltd</a> []", Run(NewMail(1)).Signature);
            Assert.Equal("Alice Archer +1 555 0101", Run(NewMail(0)).Signature);
            Assert.Equal("  ", Run(NewMail(0, sender: "nobody@example.com")).Signature);
        }

        [Fact]
        public void LocalImageBecomesACidLinkToItsCopy()
        {
            string image = Path.Combine(InstallPath, "my logo.png");
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            // The path carries %20 for the space, and the tag is upper case. The http image must
            // stay untouched.
            AddRule("Signature", "<IMG src=\"file:///" + image.Replace(" ", "%20") + "\"><img src='http://example.com/x.png'>", "text", 1);

            SigEx sig = Run(NewMail(1));
            Assert.True(sig.ImageApplied);
            Guidpathlist copy = Assert.Single(sig.ImageList);
            Assert.EndsWith(".png", copy.Guid);
            // Only the local image is rewritten, to cid: plus the copy's name. That name keeps the
            // .png extension.
            Assert.Equal("<IMG src=\"cid:" + copy.Guid + "\"><img src='http://example.com/x.png'>", sig.Signature);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(copy.Location));
            // Location may use backslashes, so they are turned into slashes before the full path
            // is compared with the Temp folder.
            Assert.Equal(Path.Combine(InstallPath, "Temp", copy.Guid), Path.GetFullPath(copy.Location.Replace('\\', '/')));
            // A text signature produces no image copies.
            Assert.Empty(Run(NewMail(0)).ImageList);
        }

        /// <summary>
        /// Testing mails and mails without MsgId are never logged. Without a SentItemsMailboxes
        /// value every logged mail gets SentUpdated 0. With 1, only listed mailboxes get 0 and
        /// others get 2, and the listing matches in any case. With 2, listed mailboxes get 2.
        /// TimeApplied starts with the local date as yyyy-MM-dd.
        /// </summary>
        [Fact]
        public void StampedMailIsLoggedWithinTheSentItemsScope()
        {
            AddRule("Signature", "sig", "sig", 1);
            Sql("INSERT INTO tblSentMailboxes (MailBox) VALUES ('Alice@Example.com')");

            Run(NewMail(1, testing: true, msgId: "<test@x>"));
            Run(NewMail(1, testing: false, msgId: null));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM tblSentSignature"));

            Run(NewMail(1, testing: false, msgId: "<all@x>"));
            SetKey("SentItemsMailboxes", 1);
            Run(NewMail(1, testing: false, msgId: "<listed@x>"));
            Run(NewMail(1, testing: false, msgId: "<unlisted@x>", sender: "bob@example.com"));
            SetKey("SentItemsMailboxes", 2);
            Run(NewMail(1, testing: false, msgId: "<excluded@x>"));
            SetKey("SentItemsMailboxes", null);
            Run(NewMail(1, testing: false, msgId: "<missing@x>"));

            Assert.Equal(0L, Sql("SELECT SentUpdated FROM tblSentSignature WHERE MsgId = '<all@x>'"));
            Assert.Equal(0L, Sql("SELECT SentUpdated FROM tblSentSignature WHERE MsgId = '<listed@x>'"));
            Assert.Equal(2L, Sql("SELECT SentUpdated FROM tblSentSignature WHERE MsgId = '<unlisted@x>'"));
            Assert.Equal(2L, Sql("SELECT SentUpdated FROM tblSentSignature WHERE MsgId = '<excluded@x>'"));
            Assert.Equal(0L, Sql("SELECT SentUpdated FROM tblSentSignature WHERE MsgId = '<missing@x>'"));
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), Sql("SELECT substr(TimeApplied, 1, 10) FROM tblSentSignature WHERE MsgId = '<all@x>'"));
        }

        /// <summary>
        /// Senders and ids come back in no fixed order, hence the OrderBy calls.
        /// </summary>
        [Fact]
        public void LogCallsListPendingMailsAndMarkThemUpdated()
        {
            ExSignLib.ExSign engine = new ExSignLib.ExSign();
            Assert.Empty(engine.GetMsgSenders());
            Assert.Empty(engine.GetMsgIds("alice@example.com"));

            string image = Path.Combine(InstallPath, "logo.gif");
            File.WriteAllBytes(image, new byte[] { 7 });
            AddRule("Signature", "<img src=\"" + image + "\">Alice", "Alice", 1);
            AddRule("Disclaimer", "Confidential", "Confidential", 2);
            Run(NewMail(1, testing: false, msgId: "<1@x>"));
            Run(NewMail(0, testing: false, msgId: "<2@x>"));
            Run(NewMail(0, testing: false, msgId: "<3@x>", sender: "bob@example.com"));

            Assert.Equal(new[] { "alice@example.com", "bob@example.com" }, engine.GetMsgSenders().OrderBy(s => s));
            Assert.Equal(new[] { "<1@x>", "<2@x>" }, engine.GetMsgIds("alice@example.com").OrderBy(s => s));

            SentMsgData data = JsonConvert.DeserializeObject<SentMsgData>(engine.GetMsgIdDetails("<1@x>"));
            Assert.Equal("<1@x>", data.MsgId);
            Assert.StartsWith("<img src=\"cid:", data.SignatureApplied);
            Assert.Equal("Confidential", data.DisclaimerApplied);
            Assert.Equal(1, data.SignatureType);
            Assert.Equal(DateTime.Today, data.TimeApplied.Date);
            Assert.Equal("alice@example.com", data.EmailSender);
            // The engine leaves the image copy on disk; its location is kept in the log.
            Assert.True(File.Exists(Assert.Single(data.ImageList).Location));

            // Marking a mail updated sets SentUpdated to 1 and removes it from that sender's
            // pending ids.
            engine.UpdateSentMsg("<1@x>");
            Assert.Equal(new[] { "<2@x>" }, engine.GetMsgIds("alice@example.com"));
            Assert.Equal(1L, Sql("SELECT SentUpdated FROM tblSentSignature WHERE MsgId = '<1@x>'"));
        }
    }
}
