/*
 * A window that runs the signature rules against a sample message and previews the result.
 * BtnTest_Click builds a Mail from the form, marks it as a test and calls ExSign.SignatureEx three
 * times, once each with SignatureType 0, 1 and 2. The replies are shown as plain text, HTML and
 * RTF previews. The form values are kept in tblRuletest: the constructor loads them, and each test
 * writes them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ExSignLib;
using Newtonsoft.Json;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for Rule_tester.xaml
    /// </summary>
    public partial class Rule_tester : Window
    {
        string msg_type;
        string msg_dir;
        public Rule_tester()
        {
            InitializeComponent();
            // Seconds are dropped so the picker starts at the current whole minute.
            timepicker.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, 0);

            htmlEditor.hidetoolbar();
            rtfhtmlEditor.hidetoolbar();

            //Loading previously save value from DB
            string ss_qryString = "SELECT * FROM tblRuletest ";

            System.Data.DataTable dt = Classes.database_con.Reading_table(ss_qryString);
            // Index of the last row; with several rows the form shows the last one, while
            // BtnTest_Click updates only ROWID 1.
            int rtsize = dt.Rows.Count - 1;
            if (dt.Rows.Count > 0)
            {
                txtfrom.Text = dt.Rows[rtsize][0].ToString();
                txtTo.Text = dt.Rows[rtsize][1].ToString();
                txtSubject.Text = dt.Rows[rtsize][2].ToString();
                txtContent.Text = dt.Rows[rtsize][3].ToString();

            }
            txtfrom.Focus();
        

        }

       


        private void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            htmlEditor.ContentHtml = "";
            rtfhtmlEditor.ContentHtml = "";
            if (htmlEditor.Document != null) htmlEditor.Document.ClearUndoBuffer();
            if (rtfhtmlEditor.Document != null) rtfhtmlEditor.Document.ClearUndoBuffer();
            this.Cursor = Cursors.Wait;

            // The message type is chosen from the subject: containing "RE:" gives Reply, else
            // "FW:" gives Forward, else New Email. The match is case-sensitive and can be
            // anywhere, so "Fw: notes" counts as New Email.
            if (txtSubject.Text.Contains("RE:"))
            {
                msg_type = "Reply";

            }
            else if (txtSubject.Text.Contains("FW:"))
            {
                msg_type = "Forward";
            }
            else
            {
                msg_type = "New Email";
            }

            // A cleared time picker tests at the current time, the picker's starting value.
            DateTime TestingTime = Convert.ToDateTime((timepicker.Value ?? DateTime.Now).ToString());

            Mail mail = new Mail();
            var recipients = new List<string>();


            // The To box becomes the single recipient exactly as typed; several addresses in it
            // are not split.
            recipients.Add(txtTo.Text);

            mail.Testing = true;

            mail.SignatureType = 3;
            mail.Sender = txtfrom.Text;
            mail.Recipient = recipients;
            mail.Subject = txtSubject.Text;
            mail.Body = txtContent.Text;
            mail.MessageType = msg_type;
            mail.Timings = TestingTime;

            ExSign exSign = new ExSign();

            // Each call reuses the same Mail and changes only SignatureType before serializing
            // again; each reply is read as a SigEx, whose Signature and Disclaimer are joined
            // below.
            mail.SignatureType = 0;

            string mailJson = JsonConvert.SerializeObject(mail);
            var txtResult = JsonConvert.DeserializeObject<SigEx>(exSign.SignatureEx(mailJson));


            mail.SignatureType = 1;
            mailJson = JsonConvert.SerializeObject(mail);
            var htmlResult = JsonConvert.DeserializeObject<SigEx>(exSign.SignatureEx(mailJson));

            mail.SignatureType = 2;
            mailJson = JsonConvert.SerializeObject(mail);
            var rtfResult = JsonConvert.DeserializeObject<SigEx>(exSign.SignatureEx(mailJson));
            

            // Trim applies only to the literal, so the folder is InstallPath followed by "\Temp\"
            // with the trailing space removed.
            string tempPath = Classes.database_con.ReadKey("SOFTWARE\\ExSign\\", "InstallPath")+@"\Temp\ ".Trim();

            // Inline image references are pointed at that folder, so src="cid:abc" becomes
            // src="InstallPath\Temp\abc"; the text result gets no such replacement.
            string html_sig = htmlResult.Signature.Replace("cid:", tempPath);
            string rtf_sig = rtfResult.Signature.Replace("cid:", tempPath);
            string html = html_sig + htmlResult.Disclaimer;
            string rtf = rtf_sig + rtfResult.Disclaimer;
            string txt = txtResult.Signature + txtResult.Disclaimer;




            htmlEditor.ContentHtml = html;
            rtfhtmlEditor.ContentHtml = rtf;
            sig_tab_txtblk.Text = txt;

            // The form is saved only after the three calls succeed, with single quotes doubled for
            // the SQL string literals.
            Classes.database_con.Insert_rule("UPDATE tblRuletest SET Sender = '" + txtfrom.Text.Replace("'", "''") + "', Recipient = '" + txtTo.Text.Replace("'", "''") + "', Subject = '" + txtSubject.Text.Replace("'", "''") + "', Content = '" + txtContent.Text.Replace("'", "''") + "' WHERE ROWID = 1;");
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Clears the form only; the saved row in tblRuletest keeps its values until the next test.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            txtfrom.Text = "";
            txtTo.Text = "";
            txtSubject.Text = "";
            txtContent.Text = "";
            timepicker.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, 0);
        }

        
    }
}
