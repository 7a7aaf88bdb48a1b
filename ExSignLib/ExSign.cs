/*
 * Picks a mail's signature and disclaimer from the rules in rules.db, and keeps the log of stamped
 * mails that the Sent Items update later works through. SignatureEx walks the enabled rules by
 * priority and tests each rule's conditions against the mail and, only when needed, the sender's
 * directory entry. It fills in the data tags in the text of each matching rule, copies local
 * images to the Temp folder as cid: references, and stops after a rule marked StopProcessing. A
 * stamped mail with a message id is then logged in tblSentSignature, where GetMsgSenders,
 * GetMsgIds, GetMsgIdDetails and UpdateSentMsg read and mark its row. Settings come from the
 * registry key, and each public call opens its own database connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ExSignLib
{
    /// <summary>
    /// The rules engine: picks the signature and disclaimer of a mail from the rules in rules.db,
    /// and keeps the log of stamped mails (tblSentSignature) that the Sent Items sync works through.
    /// </summary>
    public class ExSign
    {
        /// <summary>
        /// Under HKLM; holds InstallPath, Domain, Username, Password and SentItemsMailboxes, each
        /// read through ReadKey, which gives "" when the key or the value is absent.
        /// </summary>
        private const string RegPath = @"SOFTWARE\ExSign";

        // Data tags and the directory attributes they become.
        private static readonly string[,] tagMap = {
            {"{FirstName}", "givenName"},
            {"{LastName}", "sn"},
            {"{Initials}", "initials"},
            {"{DisplayName}", "displayName"},
            {"{Office}", "physicalDeliveryOfficeName"},
            {"{TelephoneWork}", "telephoneNumber"},
            {"{Email}", "mail"},
            {"{SAMAccountName}", "SAMAccountName"},
            {"{WebPage}", "wWWHomePage"},
            {"%7bWebPage%7d", "wWWHomePage"},
            {"%7BWebPage%7D", "wWWHomePage"},
            {"{Street}", "street"},
            {"{POBox}", "postOfficeBox"},
            {"{City}", "l"},
            {"{State}", "st"},
            {"{PostalCode}", "postalCode"},
            {"{Country}", "c"},
            {"{TelephoneHome}", "homePhone"},
            {"{Pager}", "pager"},
            {"{Mobile}", "mobile"},
            {"{Fax}", "facsimileTelephoneNumber"},
            {"{IPPhone}", "ipPhone"},
            {"{JobTitle}", "title"},
            {"{Department}", "department"},
            {"{Company}", "company"},
            {"{ThumbnailPhoto}", "thumbnailPhoto"}
        };

        /// <summary>
        /// Group 1 is the "&lt;img ... src=" prefix, group 2 the opening quote, and group 3 the
        /// path up to the matching quote through the \2 backreference. For &lt;img alt="a"
        /// src='C:\s\logo.png'&gt;, group 3 is C:\s\logo.png.
        /// </summary>
        private static readonly Regex imgSrc = new Regex("(<img\\b[^>]*?\\bsrc\\s*=\\s*)([\"'])(.*?)\\2", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Read once in the constructor, so a changed InstallPath needs a new instance; when it is
        /// missing, the database and Temp paths start at "\rules.db" and "\Temp".
        /// </summary>
        private readonly string installPath;
        private readonly string dbAddress;

        /// <summary>
        /// The sender's directory entry: its distinguished name and the attributes the tags use.
        /// </summary>
        private class DirectoryUser
        {
            public string Dn = "";
            /// <summary>
            /// Holds the first value of each tag attribute the entry has; attributes with no value
            /// are absent, so their tags become "".
            /// </summary>
            public Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public ExSign()
        {
            installPath = ReadKey("InstallPath");
            dbAddress = @"Data Source=" + installPath + @"\rules.db;Version=3;New=True;Compress=True;Read Only= False;datetimeformat=CurrentCulture";
        }

        /// <summary>
        /// Takes the JSON of a Mail and returns the JSON of a SigEx: the texts of the matching rules
        /// in the mail's format, with data tags filled in and local images turned into cid: links.
        /// </summary>
        public string SignatureEx(string mailJson)
        {
            Mail mail = JsonConvert.DeserializeObject<Mail>(mailJson);
            SigEx sig = new SigEx { Signature = "", Disclaimer = "", ImageList = new List<Guidpathlist>() };
            // SignatureType 0 reads the text column and 1 the HTML column; any other value, such
            // as 2, reads SigRTF.
            string column = mail.SignatureType == 0 ? "SigTEXT" : mail.SignatureType == 1 ? "SigHTML" : "SigRTF";
            // The directory is searched at most once per mail, and only when a condition or a tag
            // reads sender.Value; a null result is kept as well.
            Lazy<DirectoryUser> sender = new Lazy<DirectoryUser>(() => FindSender(mail.Sender));

            using (SQLiteConnection con = Open())
            {
                // Rules with a lower Priority number are applied first and are first to end the
                // walk through StopProcessing.
                DataTable rules = Query(con, "SELECT tblRuleConditionsId, tblSignatureId, Type, StopProcessing FROM tblRules WHERE IsDeleted IS false AND Enable = 'True' ORDER BY Priority ASC");
                foreach (DataRow rule in rules.Rows)
                {
                    // Every condition row whose Id equals the rule's tblRuleConditionsId belongs
                    // to the rule.
                    DataTable conditions = Query(con, "SELECT Field, Operator, Value FROM tblRuleConditions WHERE Id = @p0", rule[0]);
                    // All over no rows is true, so a rule without condition rows matches every
                    // mail.
                    if (!conditions.Rows.Cast<DataRow>().All(c => Holds(c[0].ToString(), c[1].ToString(), c[2].ToString(), mail, sender)))
                    {
                        continue;
                    }

                    // The column name comes only from the three constants chosen above; the
                    // signature id is bound as a parameter.
                    DataTable text = Query(con, "SELECT " + column + " FROM tblSignature WHERE Id = @p0", rule[1]);
                    string part = text.Rows.Count > 0 ? text.Rows[0][0].ToString() : "";
                    // Tags are filled in before EmbedImages runs, so the photo's cid: src is not
                    // an existing file and EmbedImages leaves it as it is.
                    part = ReplaceTags(part, mail.SignatureType, sender, sig.ImageList);
                    if (mail.SignatureType != 0)
                    {
                        part = EmbedImages(part, sig.ImageList);
                    }

                    // Any Type other than "Signature" adds to the disclaimer.
                    if (rule[2].ToString() == "Signature")
                    {
                        sig.Signature += part;
                    }
                    else
                    {
                        sig.Disclaimer += part;
                    }

                    // The stop takes effect only after this rule's text has been added, and only
                    // for a rule that matched.
                    if (rule[3].ToString() == "True")
                    {
                        break;
                    }
                }

                // The flags follow the combined text, so matching rules whose text is empty leave
                // them false.
                sig.SigApplied = sig.Signature != "";
                sig.DisApplied = sig.Disclaimer != "";
                sig.ImageApplied = sig.ImageList.Count > 0;

                // Test mails and mails without a message id are not logged, since the Sent Items
                // update finds its rows by MsgId.
                if (!mail.Testing && mail.MsgId != null && (sig.SigApplied || sig.DisApplied))
                {
                    LogSentMsg(con, mail, sig);
                }
            }

            return JsonConvert.SerializeObject(sig);
        }

        /// <summary>
        /// The senders that have stamped mails still to update in their Sent Items.
        /// </summary>
        public List<string> GetMsgSenders()
        {
            // Rows marked 1 (done) or 2 (out of scope) are left out, and DISTINCT returns each
            // sender once.
            return Column("SELECT DISTINCT EmailSender FROM tblSentSignature WHERE SentUpdated = 0");
        }

        public List<string> GetMsgIds(string sender)
        {
            return Column("SELECT MsgId FROM tblSentSignature WHERE SentUpdated = 0 AND EmailSender = @p0", sender);
        }

        /// <summary>
        /// The JSON of the SentMsgData logged for one message.
        /// </summary>
        public string GetMsgIdDetails(string msgId)
        {
            using (SQLiteConnection con = Open())
            {
                // When several rows share a MsgId, only the first one returned is used.
                DataTable dt = Query(con, "SELECT MsgId, SignatureApplied, DisclaimerApplied, SignatureType, TimeApplied, EmailSender, ImageList FROM tblSentSignature WHERE MsgId = @p0", msgId);
                if (dt.Rows.Count == 0)
                {
                    // An unknown id gives the JSON text "null".
                    return JsonConvert.SerializeObject(null);
                }

                DataRow row = dt.Rows[0];
                // ImageList holds the JSON that LogSentMsg wrote; a JSON null becomes an empty
                // list.
                SentMsgData data = new SentMsgData
                {
                    MsgId = row[0].ToString(),
                    SignatureApplied = row[1].ToString(),
                    DisclaimerApplied = row[2].ToString(),
                    SignatureType = Convert.ToInt32(row[3]),
                    TimeApplied = Convert.ToDateTime(row[4]),
                    EmailSender = row[5].ToString(),
                    ImageList = JsonConvert.DeserializeObject<List<Guidpathlist>>(row[6].ToString()) ?? new List<Guidpathlist>()
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>
        /// Marks a message as updated in the sender's Sent Items.
        /// </summary>
        public void UpdateSentMsg(string msgId)
        {
            using (SQLiteConnection con = Open())
            {
                // Marks every row with this MsgId; an unknown id changes nothing.
                Command(con, "UPDATE tblSentSignature SET SentUpdated = 1 WHERE MsgId = @p0", msgId).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One row per stamped mail; SentUpdated 0 when the sender is within the Sent Items scope
        /// (SentItemsMailboxes: 0 every mailbox, 1 only the listed ones, 2 all but the listed ones),
        /// else 2.
        /// </summary>
        private void LogSentMsg(SQLiteConnection con, Mail mail, SigEx sig)
        {
            string mailboxes = ReadKey("SentItemsMailboxes");
            // A missing value counts as 0, every mailbox.
            int scope = mailboxes == "" ? 0 : Convert.ToInt32(mailboxes);
            // COLLATE NOCASE makes the mailbox list match regardless of ASCII letter case.
            bool listed = Convert.ToInt32(Command(con, "SELECT COUNT(*) FROM tblSentMailboxes WHERE MailBox = @p0 COLLATE NOCASE", mail.Sender).ExecuteScalar()) > 0;
            // Any scope other than 1 or 2 counts as every mailbox. With scope 2 and a listed
            // sender, inScope is false and the row is stored with SentUpdated 2.
            bool inScope = scope == 1 ? listed : scope == 2 ? !listed : true;

            // TimeApplied is stored as local time text.
            Command(con, "INSERT INTO tblSentSignature (MsgId, SignatureApplied, DisclaimerApplied, SignatureType, TimeApplied, SentUpdated, EmailSender, ImageList) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                mail.MsgId, sig.Signature, sig.Disclaimer, mail.SignatureType, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                inScope ? 0 : 2, mail.Sender, JsonConvert.SerializeObject(sig.ImageList)).ExecuteNonQuery();
        }

        /// <summary>
        /// field and op are the stored texts of a condition; an unknown field or operator gives
        /// false, which fails the whole rule.
        /// </summary>
        private bool Holds(string field, string op, string value, Mail mail, Lazy<DirectoryUser> sender)
        {
            // A null list counts as empty: Message Direction then gives Internal, and every
            // Recipient condition fails.
            List<string> recipients = mail.Recipient ?? new List<string>();
            switch (field)
            {
                case "Timings":
                    if (op == "Days")
                    {
                        // Compares with the English day names of DayOfWeek; "Monday, Friday"
                        // matches a mail sent on a Friday.
                        return value.Split(',').Any(d => d.Trim() == mail.Timings.DayOfWeek.ToString());
                    }
                    if (op == "Active Hours")
                    {
                        // For "From 09:00 To 17:00", from is the index just after "From" and to is
                        // the index of the last "To", so start is 09:00 and end is 17:00; both are
                        // parsed with the current culture.
                        int from = value.IndexOf("From") + 4;
                        int to = value.LastIndexOf("To");
                        TimeSpan start = Convert.ToDateTime(value.Substring(from, to - from)).TimeOfDay;
                        TimeSpan end = Convert.ToDateTime(value.Substring(to + 2)).TimeOfDay;
                        TimeSpan now = mail.Timings.TimeOfDay;
                        // A window whose end is before its start runs over midnight.
                        return start <= end ? now >= start && now <= end : now >= start || now <= end;
                    }
                    if (op == "Date Range")
                    {
                        // The value is a comma-separated list of dates, and the condition holds
                        // only when the mail's date equals one of them; days between two listed
                        // dates do not match.
                        return value.Split(',').Where(d => d.Trim() != "").Any(d => Convert.ToDateTime(d).Date == mail.Timings.Date);
                    }
                    return false;
                case "Message Type":
                    // The operator itself holds the message type to match.
                    return op == mail.MessageType;
                case "Message Direction":
                    // Internal only when every recipient's domain equals the sender's; one outside
                    // recipient makes the mail External.
                    bool isInternal = recipients.All(r => string.Equals(DomainOf(r), DomainOf(mail.Sender), StringComparison.OrdinalIgnoreCase));
                    return op == (isInternal ? "Internal" : "External");
                case "Sender":
                    switch (op)
                    {
                        case "Exists in OU":
                            // Reading sender.Value runs the directory search; a sender that is not
                            // found is in no OU, so "Not Exists in OU" holds.
                            return InOu(sender.Value, value);
                        case "Not Exists in OU":
                            return !InOu(sender.Value, value);
                        case "In Department":
                            return IsDepartment(sender.Value, value);
                        case "Not in Department":
                            return !IsDepartment(sender.Value, value);
                    }
                    // The remaining operators ("Is", "Contains") compare the sender's address.
                    return Matches(op, mail.Sender, value);
                case "Recipient":
                    return recipients.Any(r => Matches(op, r, value));
                case "Subject":
                    // Only "Contains" is accepted for the subject.
                    return op == "Contains" && Matches(op, mail.Subject, value);
            }
            return false;
        }

        /// <summary>
        /// "Is" compares both texts trimmed, ignoring case; "Contains" looks for the untrimmed
        /// value anywhere in the text; any other operator gives false.
        /// </summary>
        private static bool Matches(string op, string text, string value)
        {
            text = text ?? "";
            if (op == "Is")
            {
                return string.Equals(text.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            return op == "Contains" && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string DomainOf(string address)
        {
            return (address ?? "").Substring((address ?? "").LastIndexOf('@') + 1).Trim();
        }

        /// <summary>
        /// The stored value is a distinguished name, possibly still carrying the LDAP://host/ prefix
        /// of the directory path it was picked from.
        /// </summary>
        private static bool InOu(DirectoryUser user, string ou)
        {
            string dn = StripLdapPrefix(ou);
            return user != null && dn != "" &&
                (user.Dn.Equals(dn, StringComparison.OrdinalIgnoreCase) || user.Dn.EndsWith("," + dn, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsDepartment(DirectoryUser user, string department)
        {
            // Only the condition's value is trimmed; the directory value is compared as stored,
            // ignoring case.
            return user != null && user.Values.ContainsKey("department") &&
                string.Equals(user.Values["department"].ToString(), department.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string StripLdapPrefix(string path)
        {
            int scheme = path.IndexOf("://");
            return (scheme < 0 ? path : path.Substring(path.IndexOf('/', scheme + 3) + 1)).Trim();
        }

        /// <summary>
        /// Replaces each data tag with the sender's directory attribute; a tag with no value becomes
        /// "". The photo becomes an inline image in the HTML formats.
        /// </summary>
        private string ReplaceTags(string text, int signatureType, Lazy<DirectoryUser> sender, List<Guidpathlist> images)
        {
            // Tags are matched with case, so "{firstname}" is left unchanged; the web page tag is
            // also listed in its URL-encoded forms.
            for (int i = 0; i < tagMap.GetLength(0); i++)
            {
                // Skipping absent tags keeps a signature without tags from triggering the
                // directory search.
                if (!text.Contains(tagMap[i, 0]))
                {
                    continue;
                }

                object value = null;
                if (sender.Value != null)
                {
                    sender.Value.Values.TryGetValue(tagMap[i, 1], out value);
                }

                string replacement = "";
                // thumbnailPhoto is read as bytes; in text signatures it becomes "", and in the
                // other formats it is saved with a .jpg extension.
                if (value is byte[] photo)
                {
                    if (signatureType != 0)
                    {
                        replacement = "<img src=\"cid:" + SaveImage(photo, ".jpg", images) + "\">";
                    }
                }
                else if (value != null)
                {
                    replacement = value.ToString();
                }
                // Replace changes every occurrence of the tag.
                text = text.Replace(tagMap[i, 0], replacement);
            }
            return text;
        }

        /// <summary>
        /// Copies each local image to Temp under a new name and points its src at cid:name.
        /// </summary>
        private string EmbedImages(string html, List<Guidpathlist> images)
        {
            return imgSrc.Replace(html, m =>
            {
                string path = m.Groups[3].Value;
                if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    // "file:///C:/x" leaves "C:/x"; "file:///tmp/x" leaves "tmp/x", rooted again here.
                    path = Uri.UnescapeDataString(Regex.Replace(path, "^file:/*", "", RegexOptions.IgnoreCase));
                    if (!File.Exists(path))
                    {
                        path = "/" + path;
                    }
                }
                // Sources that are not existing files, such as http links or cid: references, are
                // left as they are.
                if (!File.Exists(path))
                {
                    return m.Value;
                }
                // Keeps the original quote character; each occurrence gets its own copy and name,
                // even when several point at the same file.
                return m.Groups[1].Value + m.Groups[2].Value + "cid:" + SaveImage(File.ReadAllBytes(path), Path.GetExtension(path), images) + m.Groups[2].Value;
            });
        }

        private string SaveImage(byte[] content, string extension, List<Guidpathlist> images)
        {
            // A new GUID name keeps copies from different mails apart; the name also serves as the
            // cid: reference and, in EWSWrapper, as the attachment's content id.
            string name = Guid.NewGuid().ToString() + extension;
            string location = installPath + @"\Temp\" + name;
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(installPath + @"\Temp");
            File.WriteAllBytes(location, content);
            images.Add(new Guidpathlist { Guid = name, Location = location });
            return name;
        }

        /// <summary>
        /// Looks the sender up by mail in the directory named in the registry; null when there is
        /// no directory or no such user.
        /// </summary>
        private DirectoryUser FindSender(string address)
        {
            string domain = ReadKey("Domain");
            string username = ReadKey("Username");
            // With no Domain setting or an empty address, the directory is not contacted.
            if (domain == "" || string.IsNullOrEmpty(address))
            {
                return null;
            }

            DirectoryUser user = null;
            try
            {
                using (DirectoryEntry de = new DirectoryEntry(string.Format("LDAP://{0}", domain), username,
                    CryptoHelper.Decrypt(ReadKey("Password"), username),
                    AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing))
                using (DirectorySearcher searcher = new DirectorySearcher(de))
                {
                    // The user is found by the mail attribute; FindOne returns the first match.
                    searcher.Filter = string.Format("(&(objectClass=user)(mail={0}))", address);
                    // Only the attributes that the tags use are requested.
                    for (int i = 0; i < tagMap.GetLength(0); i++)
                    {
                        searcher.PropertiesToLoad.Add(tagMap[i, 1]);
                    }
                    SearchResult result = searcher.FindOne();
                    if (result == null)
                    {
                        return null;
                    }

                    user = new DirectoryUser { Dn = StripLdapPrefix(result.Path) };
                    for (int i = 0; i < tagMap.GetLength(0); i++)
                    {
                        ResultPropertyValueCollection values = result.Properties[tagMap[i, 1]];
                        // Only the first value of a multi-valued attribute is kept.
                        if (values != null && values.Count > 0 && values[0] != null)
                        {
                            user.Values[tagMap[i, 1]] = values[0];
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Mono's LDAP client can throw while closing the connection after the search; a
                // user read before that is kept.
            }
            return user;
        }

        private List<string> Column(string sql, params object[] values)
        {
            using (SQLiteConnection con = Open())
            {
                // Returns the first column as text; a database NULL becomes "".
                return Query(con, sql, values).Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            }
        }

        /// <summary>
        /// The caller owns the open connection and disposes it.
        /// </summary>
        private SQLiteConnection Open()
        {
            SQLiteConnection con = new SQLiteConnection(dbAddress);
            con.Open();
            return con;
        }

        private static DataTable Query(SQLiteConnection con, string sql, params object[] values)
        {
            DataTable dt = new DataTable();
            new SQLiteDataAdapter(Command(con, sql, values)).Fill(dt);
            return dt;
        }

        private static SQLiteCommand Command(SQLiteConnection con, string sql, params object[] values)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, con);
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return cmd;
        }

        private static string ReadKey(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegPath))
            {
                // The key is reopened on every call, so a changed value is picked up on the next
                // read.
                return key?.GetValue(name)?.ToString() ?? "";
            }
        }
    }
}
