/*
 * Sets up audit logging into a SQLite database found via the registry install path, then makes
 * sure the tables and operator rows it needs exist. On first run it creates an install GUID and
 * registers a demo license. It then sets the shared LicenseStatus text from the license check and
 * a count of mail senders. The steps in OnStartup must stay in order: install_GUID is read before
 * Load so an empty value can mark a first run, and is read again afterwards so Check_License sees
 * the GUID Load just wrote.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Permissions;
using System.Windows;
using ExSignRules.Classes;
using ExSignLib;
using ElvoTra;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.ServiceProcess;
using System.Reflection;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Shared license text for the rest of the app. It stays empty when a non-demo license is
        /// locally activated and the sender limit is not exceeded, or when the license check fails.
        /// </summary>
        public static string LicenseStatus = "";

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Empty string from the registry means no install has been registered yet; Load relies on
        /// that.
        /// </summary>
        private string install_GUID;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Relative registry subkey, used for both the install path and the install GUID.
            string InstDir = @"SOFTWARE\ExSign\";

            //Usernames for audit logging
            log4net.Config.BasicConfigurator.Configure(Log_maker.SqLiteAppender.GetSqliteAppender(database_con.ReadKey(InstDir, "InstallPath") + @"\audit.db" ));
            // Reads any log4net settings from the application config on top of the SQLite appender
            // set just above.
            log4net.Config.XmlConfigurator.Configure();

            // log4net calls ToString on this object whenever an entry is rendered, so each audit
            // row gets the Windows user name current at that moment.
            log4net.GlobalContext.Properties["user"] = new HttpContextUserNameProvider();

            base.OnStartup(e);

            /* If the sent DB table does not exist, call the CreateSentDb() function*/
            DataTable dt = new DataTable();
            // The loop body runs at most once, because both paths end in break; it acts as a
            // single existence check.
            while (dt!=null)
            {
                // A null result is taken to mean the table is missing, which leads to
                // CreateSentDb.
                dt = database_con.Reading_table("SELECT * FROM tblSentSignature");
                if (dt!= null)
                {
                    break;
                }
                CreateSentDb();
                break;
            }

            /* If the Template DB table does not exist, call the CreateTemplateDb() function*/
            DataTable dtt = new DataTable();
            while (dtt != null)
            {
                dtt = database_con.Reading_table("SELECT * FROM tblTemplates");
                if (dtt != null)
                {
                    break;
                }
                CreateTemplateDb();
                break;
            }

            /* If the Sent Mailboxes DB table does not exist, call the CreateSentMailboxesDb() function*/
            DataTable dtsent = new DataTable();
            while (dtsent != null)
            {
                dtsent = database_con.Reading_table("SELECT * FROM tblSentMailboxes");
                if (dtsent != null)
                {
                    break;
                }
                CreateSentMailboxesDb();
                break;
            }

            /* If the OU operators do not exist, call the Add_OU_Operator() function*/
            DataTable dtou = new DataTable();
            while (dtou != null)
            {
                dtou = database_con.Reading_table("SELECT * FROM tblOperators where OperatorName = 'Exists in OU' OR OperatorName = 'Not Exists in OU'");
                // Finding either of the two OU operators counts as present, so if only one exists
                // nothing is added; if neither exists, both are inserted.
                if (dtou.Rows.Count >= 1)
                {
                    break;
                }
                Add_OU_Operator();
                break;
            }

            /* If the In Department does not exist, call the Add_Dep_Operator() function*/
            DataTable dtdep = new DataTable();
            while (dtdep != null)
            {
                // Same rule as the OU check; the Date Range operator is only added together with
                // the department operators, when neither of those exists.
                dtdep = database_con.Reading_table("SELECT * FROM tblOperators where OperatorName = 'In Department' OR OperatorName = 'Not in Department'");
                if (dtdep.Rows.Count >= 1)
                {
                    break;
                }
                Add_Dep_Operator();
                break;
            }

            // Read before Load so that an empty value marks a first run.
            install_GUID = database_con.ReadKey(InstDir, "InstallGUID");

            // Load the DB's
            Load();
            //Updated the install GUID
            install_GUID = database_con.ReadKey(InstDir, "InstallGUID");

            // Check License State
            Check_License();
        }

        protected override void OnExit(ExitEventArgs e)
        {
        base.OnExit(e);
        }

        private void CreateSentDb()
        {
            // Plain CREATE TABLE with no existence guard, so it relies on the caller's null check
            // above to avoid running twice.
            database_con.Insert_rule(@"CREATE TABLE tblSentSignature (
                                    MsgId         TEXT,
                                    SignatureApplied TEXT,
                                    DisclaimerApplied TEXT,
                                    SignatureType INTEGER,
                                    TimeApplied   DATETIME,
                                    SentUpdated   INTEGER,
                                    EmailSender   TEXT,
                                    ImageList   TEXT);");
        }
        private void CreateTemplateDb()
        {
            database_con.Insert_rule(@"CREATE TABLE tblTemplates (
                                    TemplateName  TEXT,
                                    SignatureHtml TEXT,
                                    SignatureRtf  TEXT,
                                    SignatureText TEXT);");
        }
        private void CreateSentMailboxesDb()
        {
            database_con.Insert_rule(@"CREATE TABLE tblSentMailboxes (
                                    MailBox  TEXT);");
        }
        private void Add_OU_Operator()
        {
            string OperatorNames = "Exists in OU";
            string Fields = "Sender";
            // Both OU operators are tied to the Sender field.
            database_con.Insert_rule(@" INSERT INTO tblOperators ( OperatorName, Field) VALUES ( '"+OperatorNames+"' , '"+Fields+"' );");

            OperatorNames = "Not Exists in OU";
            Fields = "Sender";
            database_con.Insert_rule(@" INSERT INTO tblOperators ( OperatorName, Field) VALUES ( '" + OperatorNames + "' , '" + Fields + "' );");
        }

        private void Add_Dep_Operator()
        {
            string OperatorNames = "In Department";
            string Fields = "Sender";
            database_con.Insert_rule(@" INSERT INTO tblOperators ( OperatorName, Field) VALUES ( '" + OperatorNames + "' , '" + Fields + "' );");

            OperatorNames = "Not in Department";
            Fields = "Sender";
            database_con.Insert_rule(@" INSERT INTO tblOperators ( OperatorName, Field) VALUES ( '" + OperatorNames + "' , '" + Fields + "' );");


            // Date Range works on the Timings field rather than Sender and is added only through
            // this method.
            OperatorNames = "Date Range";
            Fields = "Timings";
            database_con.Insert_rule(@" INSERT INTO tblOperators ( OperatorName, Field) VALUES ( '" + OperatorNames + "' , '" + Fields + "' );");
        }

        private void CreateExceptionDb()
        {
            database_con.Insert_rule(@"CREATE TABLE tblRuleExceptions(
                                    Id INTEGER,
                                    Field TEXT,
                                    Operator TEXT,
                                    Value TEXT);");
        }

        private void Load()
        {
            // First run only: a new GUID is written to the registry, and OnStartup reads it back
            // after Load returns.
            if (install_GUID == "")
            {
                string Reg_Path = @"SOFTWARE\ExSign\";
                Guid install_GUID_1 = Guid.NewGuid();
                database_con.Write_reg(Reg_Path, "InstallGUID", install_GUID_1.ToString());

                string hostName = Environment.MachineName;
                string myIP = "";
                // Only IPv4 addresses are considered and the last one wins; with addresses A then
                // B, myIP ends as B, and with none it stays empty.
                var addresses = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (var ip in addresses.Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                {
                    myIP = ip.ToString();
                }

                try
                {
                    Licensing l1 = new Licensing();
                    // Registers a demo license under the new GUID, labelled as host:ip. The
                    // boolean result is thrown away, and any exception is swallowed so startup
                    // goes on without a license.
                    Convert.ToBoolean(l1.SetLicenseKey(install_GUID_1.ToString(), $"{hostName}:{myIP}", "Demo", ""));
                }
                catch (Exception)
                {
                }
            }
        }
        private void Check_License()
        {
            // These defaults matter only inside the try; if the check fails or throws,
            // LicenseStatus keeps its previous value.
            bool IsDemoExpired = true;
            bool IsLocallyActivated = false;

            int DemoExpiredRemainingDays = 0;
            int ExchangeMailboxes = 0;

            try
            {
                Licensing l2 = new Licensing();

                // All status changes happen only when the key check returns true.
                if (Convert.ToBoolean(l2.CheckLicenseKey(install_GUID)) == true)
                {
                    bool IsDemoLicense = Convert.ToBoolean(l2.IsDemoLicense);
                    IsDemoExpired = Convert.ToBoolean(l2.IsDemoExpired);
                    DemoExpiredRemainingDays = l2.DemoExpiredRemainingDays;
                    IsLocallyActivated = Convert.ToBoolean(l2.IsLocallyActivated);

                    // With migration disabled, ExchangeMailboxes stays 0, so any sender at all in
                    // tblSentSignature triggers the limit message below.
                    if (Convert.ToBoolean(l2.IsMigrationEnabled) == true)
                    {
                        ExchangeMailboxes = l2.ExchangeMailboxes;
                    }

                    // A non-demo license that is activated sets no status here, leaving it empty.
                    if (IsDemoLicense == false)
                    {
                        if (IsLocallyActivated == false)
                        {
                            LicenseStatus = "Not Activated";
                        }
                    }
                    else
                    {
                        if (IsDemoExpired)
                        {
                            LicenseStatus = "DEMO (Expired)";
                        }
                        else
                        {
                            // For example, 12 remaining days gives "DEMO (12 Days to Expire)".
                            LicenseStatus = "DEMO (" + DemoExpiredRemainingDays.ToString() + " Days to Expire)";
                        }
                    }

                    //Check the number of users
                    var import = new ExSign();
                    import.GetMsgSenders();
                    // Distinct senders are counted after GetMsgSenders runs. If they outnumber
                    // ExchangeMailboxes, this message replaces any status set above; for example,
                    // 5 senders with a limit of 3 gives the exceeded text.
                    DataTable senders = database_con.Reading_table("SELECT DISTINCT EmailSender FROM tblSentSignature");
                    if (ExchangeMailboxes < senders.Rows.Count)
                    {
                        LicenseStatus = "You have exceeded the allowed limit.";
                    }
                }
            }
            catch (Exception)
            { 
            }
        }

        /// <summary>
        /// Used as a log4net global property: its ToString returns Environment.UserName each time
        /// it is called, not a value captured once at startup.
        /// </summary>
        public class HttpContextUserNameProvider
        {
            public override string ToString()
            {
                return Environment.UserName;
            }
        }
    }
}
