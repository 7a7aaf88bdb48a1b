/*
 * Shows product information and license state in a dialog, and lets the user activate or refresh a
 * serial key and submit a usage report. The constructor fills the static text, makes sure an
 * install ID exists under the SOFTWARE\ExSign registry key, then calls LicensingLimitations.
 * LicensingLimitations queries the licensing object with that ID and sets the status label, serial
 * box, limit and synced-user count. BtnActivate_Click either refreshes or sets the key, depending
 * on the button caption that LicensingLimitations last wrote, and rebuilds the display after
 * success. BtnSPLA_Click submits the XML packet built by GetSPLAReportPacket; its button is only
 * made visible once the license is locally activated.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Data.SQLite;
using System.Text;
using System.Security.Principal;
using Microsoft.Win32;
using ExSignRules.Classes;
using System.Xml;
using ExSignLib;
using Microsoft.Exchange.WebServices.Data;
using System.Data;

namespace ExSignRules
{
    /// <summary>
    ///     Class that implements the dialog of for  about exsign licence window   
    /// </summary>
    public partial class About : Window
    {
        //! install_GUID string.
        /*!
          uniqe install ID is strigeds here.
        */
        string install_GUID;
        

        /// <summary>
        /// About Constuctor.
        /// </summary>
        public About()
        {
            // InitializeComponent must run first, because the named controls used below are
            // created by it.
            InitializeComponent();


            // Static product text; the verbatim string keeps its line breaks, and each doubled
            // quote appears as a single quote on screen.
            about_txt.Text = "ExSign \n"
                                                + @"Copyright © 2019 Contoso Software Ltd.

ExSign is a tool used for stamping Signatures or Disclaimers for any outgoing 
email for your organization running Microsoft Exchange Server.It is a
server side rule based application. The utility provides the 
following options:

   o. Multiple server side rules
   o. Separate rules for Signatures and Disclaimers
   o. Enable/Disable rules as per requirement
   o. Apply multiple rules or single rule at a time
   o. Set rules priority as per requirement
   o. Time based rules management
   o. Detailed audit logs
   o. Test your rules
   o. User profile pull from specified DC
   o. Make copy of the rule with single click
   o. Update emails with signatures and disclaimers in ""Sent Items""
   o. Option to make copy of email in ""Sent Items"" before update
   o. Option to start / stop ExSign Service
   o. Manually trigger ExSign Service
";
            

            //Licensing and limitations implementation
            String InstallReg_path = "SOFTWARE\\ExSign\\";
            // ReadKey returns null when the value is absent, which is the first-run case handled
            // below. install_GUID is read once here, and every licensing call made through the
            // field uses it.
            install_GUID = database_con.ReadKey(InstallReg_path, "InstallGUID");
            if (install_GUID == null)
            {
                // Stores Guid.Empty as the install ID so the registry value exists on later reads;
                // BtnSPLA_Click reads it back from the registry rather than from the field.
                install_GUID = Guid.Empty.ToString();
                database_con.Write_reg(InstallReg_path, "InstallGUID", install_GUID);

            }
            // Runs only after install_GUID is set, because each licensing query is keyed by it.
            LicensingLimitations();


        }


        /// <summary>
        /// LicensingLimitations method is to show licensing and SPLA information
        /// </summary>
        private void LicensingLimitations()
        {

            // These defaults describe an unlicensed state. If CheckLicenseKey reports failure,
            // only these resets apply, and the text fields keep whatever they held before.
            bool IsDemoExpired = true;//by default it will be true
            bool IsLocallyActivated = false;
            int IsDemoExpiredRemainingDays = 0;
            int TotalMigration = 0;
            // Re-enabling editing and resetting the caption matters when this method runs again
            // after an activation: a state that is no longer locally activated returns to the
            // editable Activate Serial mode with the report button hidden.
            textBox3.IsReadOnly = false;//by default it will be false
            btnActivate.Content = "Activate Serial";//by default it will be Activate Serial
            btnSPLA.Visibility = Visibility.Hidden;
            try
            {
                ElvoTra.Licensing hccloudapi;
                hccloudapi = new ElvoTra.Licensing();

                // The flag properties below are read only after this check succeeds; each is
                // passed through Convert.ToBoolean or Convert.ToInt32 before use.
                bool IsSuccess = Convert.ToBoolean(hccloudapi.CheckLicenseKey(install_GUID));
                if (IsSuccess == true)
                {
                    bool IsDemoLicense = Convert.ToBoolean(hccloudapi.IsDemoLicense);
                    IsDemoExpired = Convert.ToBoolean(hccloudapi.IsDemoExpired);
                    IsDemoExpiredRemainingDays = hccloudapi.DemoExpiredRemainingDays;
                    IsLocallyActivated = Convert.ToBoolean(hccloudapi.IsLocallyActivated);

                    // The mailbox limit is read only when migration is enabled; otherwise
                    // TotalMigration stays 0 and the limit shows 0.
                    if (Convert.ToBoolean(hccloudapi.IsMigrationEnabled))
                    {
                        TotalMigration = Convert.ToInt32(hccloudapi.ExchangeMailboxes);
                    }

                    // For a paid license the stored key is shown. Only a locally activated key
                    // switches the button to Refresh Serial, locks the box and shows the report
                    // button.
                    if (IsDemoLicense == false)
                    {
                        textBox3.Text = hccloudapi.GetLicenseKey(install_GUID);
                        SerialLimits.Text = TotalMigration.ToString();
                        if (IsLocallyActivated == true)
                        {
                            btnActivate.Content = "Refresh Serial";
                            lblLicStatus.Text = "Activated";
                            lblLicStatus.Foreground = Brushes.Green;
                            textBox3.IsReadOnly = true;
                            // Clears the application-wide license status string once local
                            // activation is confirmed.
                            App.LicenseStatus = "";
                            btnSPLA.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            lblLicStatus.Text = "Not Activated";
                            lblLicStatus.Foreground = Brushes.Red;
                        }
                    }
                    else //Demo
                    {

                        // For a demo license, the box shows DEMO. When expired, the limit shows 0;
                        // otherwise, for example, 12 remaining days gives the label DEMO (12 Days
                        // to Expire) in green.
                        if (IsDemoExpired)
                        {
                            textBox3.Text = "DEMO";
                            SerialLimits.Text = "0";
                            lblLicStatus.Text = "DEMO (Expired)";
                            lblLicStatus.Foreground = Brushes.Red;
                        }
                        else
                        {
                            textBox3.Text = "DEMO";
                            SerialLimits.Text = TotalMigration.ToString();
                            lblLicStatus.Text = "DEMO (" + IsDemoExpiredRemainingDays.ToString() + " Days to Expire)";
                            lblLicStatus.Foreground = Brushes.Green;
                        }

                    }

                    // ExSign.GetMsgSenders is called before counting distinct senders in
                    // tblSentSignature. The row count, for example 3 distinct addresses, becomes
                    // the synced-user figure.
                    ExSign ex = new ExSign();
                    ex.GetMsgSenders();

                    DataTable dt = database_con.Reading_table("SELECT DISTINCT EmailSender FROM tblSentSignature");
                    TotalSyncUsers.Text = dt.Rows.Count.ToString();
                }
            }
            catch(Exception ex)
            {
                (Owner as MainWindow)?.St_bar_message(ex.Message.ToString());
                // Any exception, whether from the licensing object or the database, falls back to
                // the expired-demo display and blanks the user count. The status-bar message is
                // only sent when Owner is a MainWindow.
                textBox3.Text = "DEMO";
                SerialLimits.Text = "0";
                lblLicStatus.Text = "DEMO (Expired)";
                TotalSyncUsers.Text = "";
                lblLicStatus.Foreground = Brushes.Red;
            }

        }

        /// <summary>
        /// BtnActivate_Click is to refresh and set license key
        /// </summary>
        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {

            // The wait cursor covers the licensing and network calls below and is set back to the
            // arrow at the end of the method.
            this.Cursor = System.Windows.Input.Cursors.Wait;
            StringBuilder s = new StringBuilder(256); //for reading


            // The caption set by LicensingLimitations picks the path: Refresh Serial only appears
            // after a local activation. Both sides are upper-cased, so the comparison ignores
            // case.
            if (btnActivate.Content.ToString().ToUpper() == "Refresh Serial".ToUpper())
            {
                try
                {

                    ElvoTra.Licensing hccloudapi = new ElvoTra.Licensing();
                    // A refresh is keyed by the install ID alone; on success the whole display is
                    // rebuilt from the refreshed license state.
                    bool status = Convert.ToBoolean(hccloudapi.RefreshLicenseKey(install_GUID));
                    if (status)
                    {

                        LicensingLimitations();
                        (Owner as MainWindow).St_bar_message("Serial key is Successfully refreshed.");
                    }
                    else
                    {
                        (Owner as MainWindow).St_bar_message("Serial key is not Successfully refreshed.");
                    }
                }
                catch (Exception)
                {
                    (Owner as MainWindow).St_bar_message("An unknown exception has occurred. Please contact support@vendor.example for further assistance.");
                }
            }
            else
            {
                // Otherwise the text box content is the key to activate.
                string RegisterKeyFlag = textBox3.Text;
                bool IsSuccess = false;

                if (RegisterKeyFlag != "")
                {
                    String rk = Environment.MachineName;
                    string ipadd = "";
                    foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()).Where(ip => ip.AddressFamily == AddressFamily.InterNetwork))
                        ipadd = ip.ToString();

                    try
                    {

                        ElvoTra.Licensing hccloudapi;
                        hccloudapi = new ElvoTra.Licensing();

                        bool result =
                        Convert.ToBoolean(hccloudapi.SetLicenseKey(install_GUID, string.Format("{0}:{1}", rk, ipadd), RegisterKeyFlag, ""));
                        // On false, ErrorReason from the same licensing object supplies the text
                        // shown in the status bar.
                        if (result == false)
                        {
                            (Owner as MainWindow).St_bar_message(hccloudapi.ErrorReason);
                        }
                        else
                        {
                            LicensingLimitations();
                            IsSuccess = true;
                        }

                    }
                    catch (Exception)
                    {

                        (Owner as MainWindow).St_bar_message("An unknown exception has occurred. Please contact support@vendor.example for further assistance.");
                    }
                }
                else
                {
                    // An empty box stops here with a message box and makes no licensing call.
                    MessageBox.Show("Please enter a valid license key.");
                    return;
                }

                // IsSuccess stays false both when the key is rejected and when an exception
                // occurs, so both cases also end with the invalid-key message after their own
                // message.
                if (IsSuccess == true)
                {
                    LicensingLimitations();
                    (Owner as MainWindow).St_bar_message("Serial key has been activated successfuly.");
                    // Clears the shared license status, as LicensingLimitations does for an
                    // activated key.
                    App.LicenseStatus = "";
                }
                else
                {
                    (Owner as MainWindow).St_bar_message("Serial key is invalid.");
                }

            }
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }


        /// <summary>
        /// GetSPLAReportPacket method is to generate XML packet for SPLA report
        /// </summary>
        private string GetSPLAReportPacket()
        {
            // Returns an empty string if any step below throws, so the caller then submits an
            // empty packet.
            string SPLAReportPacket = ""; ;
            // Packet Structure
            //<Parameters>
            //  <Parameter Name="SPLAReport">
            //    <ReportRecord>
            //       <OrganizationName>myorg.com</OrganizationName>
            //       <TotalObjects>3225</TotalObjects>
            //    </ReportRecord>
            //  </Parameter>
            //</Parameters>

            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                XmlNode rootNode = xmlDoc.CreateNode(XmlNodeType.Element, "Parameters", "http://tempuri.org");//root node


                XmlNode Parameter_node;

                Parameter_node = xmlDoc.CreateNode(XmlNodeType.Element, "Parameter", "http://tempuri.org");
                XmlAttribute Parameter_Attrib = xmlDoc.CreateAttribute("Name");
                Parameter_Attrib.Value = "SPLAReport";
                Parameter_node.Attributes.Append(Parameter_Attrib);

                // OrganizationName comes from the registry Domain value. TotalObjects uses the
                // same distinct-sender count the window shows, so 3 senders gives
                // <TotalObjects>3</TotalObjects>.
                string domainstr = database_con.ReadKey("SOFTWARE\\ExSign\\", "Domain");
                int TotalMailboxes = database_con.Reading_table("SELECT DISTINCT EmailSender FROM tblSentSignature").Rows.Count;

                XmlNode ReportRecord_node = xmlDoc.CreateNode(XmlNodeType.Element, "ReportRecord", "http://tempuri.org");
                XmlNode OrganizationName_node = xmlDoc.CreateNode(XmlNodeType.Element, "OrganizationName", "http://tempuri.org");
                OrganizationName_node.InnerText = domainstr;
                XmlNode TotalMailboxes_subNode = xmlDoc.CreateNode(XmlNodeType.Element, "TotalObjects", "http://tempuri.org");
                TotalMailboxes_subNode.InnerText = TotalMailboxes.ToString();
                ReportRecord_node.AppendChild(OrganizationName_node);
                ReportRecord_node.AppendChild(TotalMailboxes_subNode);
                Parameter_node.AppendChild(ReportRecord_node);

                rootNode.AppendChild(Parameter_node);

                // OuterXml serialises the detached root together with all of its children,
                // matching the structure sketched above.
                SPLAReportPacket = rootNode.OuterXml;

            }

            catch (Exception ex)
            {
                SPLAReportPacket = "";
            }

            return SPLAReportPacket;
        }


        /// <summary>
        /// BtnSPLA_Click method is to submit spla report
        /// </summary>
        private void BtnSPLA_Click(object sender, RoutedEventArgs e)
        {

            this.Cursor = System.Windows.Input.Cursors.Wait;
            StringBuilder s = new StringBuilder(256); //for reading

            ElvoTra.Licensing hccloudapi = new ElvoTra.Licensing();

            string XMLPacket = GetSPLAReportPacket();
            // The install ID is read again from the registry here instead of using the field set
            // in the constructor.
            string InstallGUID = database_con.ReadKey("SOFTWARE\\ExSign\\", "InstallGUID");

            // Success is signalled only by a return value of 1; any other value shows the
            // licensing object's ErrorReason.
            if (hccloudapi.SubmitSPLA(Convert.ToString(InstallGUID), XMLPacket, "ExSign") == 1)
            {
                (Owner as MainWindow).St_bar_message("SPLA report submitted successfully.");
            }
            else
            {
                (Owner as MainWindow).St_bar_message(hccloudapi.ErrorReason);
            }
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }
    }
}
