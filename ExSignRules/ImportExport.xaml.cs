/*
 * Lets the user pick rules and either export them from the rules database to an XML file or import
 * them from such a file into the database. The parameterless constructor lists the stored rules
 * for export. The constructor that takes a file name lists the rules in that file and keeps all of
 * the file's tables in dsglobal for importing. One button, disabled until a rule is selected, acts
 * according to its caption. Export writes a Rules root with one Rule element per selected rule and
 * copies local signature images beside the file; import inserts conditions, signatures and rules.
 * Both paths post a status message to the owning MainWindow and then close the window.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.IO;
using System.Xml;
using System.Text;
using System.Reflection;
using log4net;
using log4net.Config;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for ImportExport.xaml
    /// </summary>
    public partial class ImportExport : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Source for Rules_list. Items are added in the same order as the rows they come from, and
        /// ImportClick relies on this to map a selected item back to its row.
        /// </summary>
        private List<Rule_list> Rule_listbox_list = new List<Rule_list>();
        /// <summary>
        /// Holds every table read from the import file, which ImportClick looks up by the names
        /// Rule, Condition and Signature; in export mode it stays empty.
        /// </summary>
        private DataSet dsglobal = new DataSet();

        public ImportExport()
        {
            InitializeComponent();
            // The action button starts dimmed and ignores clicks; the checkbox handlers turn it on
            // once a real rule is selected.
            Export.Opacity = 0.5;
            Export.IsHitTestVisible = false;
            Title = "ExSign - Export";
            hlptxt11.Text = " You can choose rules to be exported if required. Just select the rules \n you want to export and click the Export button.";
            RefreshTable();
        }
        public ImportExport(string filename)
        {
            InitializeComponent();
            Export.Opacity = 0.5;
            Export.IsHitTestVisible = false;
            Title = "ExSign - Import";
            hlptxt11.Text = " You can choose rules to be imported if required. Just select the rules \n you want to import and click the Import button.";
            ImportTable(filename);
        }

        private void RefreshTable()
        {
            // Only rules not flagged as deleted are listed, ordered from lowest to highest
            // priority.
            DataTable dtvalue = Classes.database_con.Reading_table("SELECT * FROM tblRules where IsDeleted IS false ORDER BY Priority ASC");
            int count = 0;
            if (dtvalue.Rows.Count > 0)
            {
                for (count = 0; count < dtvalue.Rows.Count; count++)
                {
                    string name = dtvalue.Rows[count][0].ToString();
                    string sigid = dtvalue.Rows[count][1].ToString();
                    string cond_id = dtvalue.Rows[count][2].ToString();
                    string exc_id = "";
                    string priority = dtvalue.Rows[count][6].ToString();
                    string type = dtvalue.Rows[count][12].ToString();
                    string path = "";

                    // Only the exact texts True and False choose an icon; any other value leaves
                    // the image path empty.
                    if (dtvalue.Rows[count][4].ToString() == "True")
                    {
                        path = "Resources/Images/enable.png";
                    }
                    else if (dtvalue.Rows[count][4].ToString() == "False")
                    {
                        path = "Resources/Images/disable.png";
                    }
                    Rule_listbox_list.Add(new Rule_list() { Rule_Name = name, Sig_tb_ID = sigid, Rule_cond_id = cond_id, Rule_exc_id = exc_id, Source_path = path, Rule_priority = priority, Type = type });

                }
            }
            else
            {
                // Placeholder entry for an empty table. Rule_list_chkbox_Checked tests its
                // Rule_cond_id text and keeps the button disabled while it is selected.
                string name = "No record found.";
                string sigid = "No rule exists right now.";
                string cond_id = "No rule exists right now.";
                string priority = "0";
                string path = "No rule exists right now.";
                string type = "";
                Rule_listbox_list.Add(new Rule_list() { Rule_Name = name, Sig_tb_ID = sigid, Rule_cond_id = cond_id, Source_path = path, Rule_priority = priority, Type = type });
            }
            Rules_list.ItemsSource = Rule_listbox_list;
        }

        private void ImportTable(string FileName)
        {
            // The caption also serves as the mode flag that Export_Click and the checkbox handlers
            // test.
            Export.Content = "Import";
            DataSet ds = new DataSet();
            // The file is read twice: ds supplies the rows listed here, and dsglobal keeps every
            // table for ImportClick.
            if (File.Exists(FileName) && File.ReadAllText(FileName) != "")
            {
                // DTDs are skipped and no resolver is set, so parsing does not load external
                // documents or entities.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(FileName, readerSettings))
                {
                    ds.ReadXml(reader);
                }
                using (XmlReader reader = XmlReader.Create(FileName, readerSettings))
                {
                    dsglobal.ReadXml(reader);
                }
            }

            // A missing or empty file gives no tables, and the list stays empty.
            if (ds.Tables.Count == 0)
            {
                return;
            }
            // The first table is taken as the rule table. In the layout ExportFunctiondoc writes,
            // column 0 is RuleName, column 2 is Enable and column 4 is Type.
            DataTable dt = ds.Tables[0];
            for (int count = 0; count < dt.Rows.Count; count++)
            {
                string name = dt.Rows[count][0].ToString();
                string sigid = "";
                string cond_id = "";
                string exc_id = "";
                string type = dt.Rows[count][4].ToString();
                string priority = "";
                string path = "";

                if (dt.Rows[count][2].ToString() == "True")
                {
                    path = "Resources/Images/enable.png";
                }
                else if (dt.Rows[count][2].ToString() == "False")
                {
                    path = "Resources/Images/disable.png";
                }
                Rule_listbox_list.Add(new Rule_list() { Rule_Name = name, Sig_tb_ID = sigid, Rule_cond_id = cond_id, Rule_exc_id = exc_id, Source_path = path, Rule_priority = priority, Type = type });

            }
            Rules_list.ItemsSource = Rule_listbox_list;
            // Every rule in the file starts out selected, so an import with no change to the
            // selection brings in all of them.
            Rules_list.SelectAll();
        }

        private void Cancel_settings_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Rule_list_chkbox_Checked(object sender, RoutedEventArgs e)
        {
            // Both button modes get the same handling; the button is enabled while at least one
            // item is selected, and never for the placeholder listed when no rule exists.
            if (Rules_list.SelectedItems.Count > 0 && (Rules_list.SelectedItems[0] as Rule_list).Rule_cond_id != "No rule exists right now.")
            {
                if (Export.Content.ToString() == "Export")
                {
                    Export.Opacity = 1.0;
                    Export.IsHitTestVisible = true;
                }
                if (Export.Content.ToString() == "Import")
                {
                    Export.Opacity = 1.0;
                    Export.IsHitTestVisible = true;
                }
            }
        }

        private void Rule_list_chkbox_Unchecked(object sender, RoutedEventArgs e)
        {
            // The button is dimmed again only when the last selection is removed.
            if (Rules_list.SelectedItems.Count < 1)
            {
                if (Export.Content.ToString() == "Export")
                {
                    Export.Opacity = 0.5;
                    Export.IsHitTestVisible = false;
                }
                if (Export.Content.ToString() == "Import")
                {
                    Export.Opacity = 0.5;
                    Export.IsHitTestVisible = false;
                }
            }
        }

        private void ImportClick()
        {
            int index = 0;
            for (index = 0; index < Rules_list.SelectedItems.Count; index++)
            {
                // c is the item's position in the list. ImportTable added the items in rule-row
                // order, so c is also the row index into the Rule table and the value that child
                // rows are matched against below.
                int c = Rules_list.Items.IndexOf(Rules_list.SelectedItems[index]);

                DataTable grule = dsglobal.Tables["Rule"];
                DataTable gcond = dsglobal.Tables["Condition"];
                DataTable gsig = dsglobal.Tables["Signature"];

                // The returned id is used as the Id of each condition row inserted for this rule
                // and as the rule's tblRuleConditionsId, which links them; it is also stored as
                // the rule's Priority.
                int condid = Classes.database_con.Reading_tbl_id("tblRuleConditionsId", "tblRules");
                for (int condno = 0; condno < gcond.Rows.Count; condno++)
                {
                    // Column 3 of the Condition table must hold the rule's zero-based position in
                    // the file for a condition to be attached to the c-th rule.
                    if (Convert.ToInt16(gcond.Rows[condno][3])==c)
                    {
                        // Single quotes are doubled so each value stays inside its SQL string
                        // literal.
                        string field = gcond.Rows[condno][0].ToString().Replace("'", "''");
                        string oprt = gcond.Rows[condno][1].ToString().Replace("'", "''");
                        string value = gcond.Rows[condno][2].ToString().Replace("'", "''");
                        Classes.database_con.Insert_rule("INSERT INTO tblRuleConditions ( Id, Field, Operator, Value) VALUES (" + condid.ToString() + " , '" + field + "' , '" + oprt + "' , '" + value + "' );");
                    }
                }
                // Signatures get their own id, used as the Id of each matching signature row and
                // as the rule's tblSignatureId.
                int sigid = Classes.database_con.Reading_tbl_id("tblSignatureId", "tblRules");
                for (int signo = 0; signo < gsig.Rows.Count; signo++)
                {
                    // Signatures are matched on column 3 in the same way. Columns 0, 1 and 2 are
                    // read as RTF, HTML and text, the order in which ExportFunctiondoc writes
                    // SigRTF, SigHTML and SigTEXT.
                    if (Convert.ToInt16(gsig.Rows[signo][3]) == c)
                    {
                        string html = gsig.Rows[signo][1].ToString();
                        string rtf = gsig.Rows[signo][0].ToString();
                        string text = gsig.Rows[signo][2].ToString();

                        if(html != "" && html != null)
                        {                            
                            html = html.Replace("'", "''");
                        }
                        if(rtf != "" && rtf != null)
                        {
                            rtf = rtf.Replace("'", "''");
                        }
                        if(text != "" && text != null)
                        {
                            text = text.Replace("'", "''");
                        }
                        Classes.database_con.Insert_rule("INSERT INTO tblSignature (Id, SigRTF, SigHTML,SigTEXT) VALUES (" + sigid.ToString() + ", '" + rtf + "' , '" + html + "' , '"+text+"');");
                    }
                }
                string enable;
                // Any Enable value other than the exact text True is stored as False.
                if (grule.Rows[c][2].ToString() == "True")
                {
                    enable = "True";
                }
                else
                {
                    enable = "False";
                }
                // The current Windows user is recorded as both creator and last modifier.
                string userName = Environment.UserName.Replace("'", "''");
                // Name, description, StopProcessing and Type come from columns 0, 1, 3 and 4 of
                // the rule row. Both timestamps use SQLite's local time.
                Classes.database_con.Insert_rule("INSERT INTO tblRules ( RuleName, tblSignatureId , tblRuleConditionsId, RuleDesc, Enable, Priority, CreatedBy, ModifiedBy, DateCreated, DateModified, StopProcessing, Type) VALUES ('"+grule.Rows[c][0].ToString().Replace("'", "''")+"', "+sigid.ToString()+" , "+condid.ToString()+" , '"+grule.Rows[c][1].ToString().Replace("'", "''")+"', '"+enable+"'  , "+condid.ToString()+" , '"+userName+"', '"+userName+"' , datetime('now','localtime') , datetime('now','localtime'), '"+grule.Rows[c][3].ToString().Replace("'", "''")+"'  , '"+grule.Rows[c][4].ToString().Replace("'", "''")+"');");
                log.Info("Rule name " + grule.Rows[c][0].ToString() + " is imported.");
            }

            // Owner has to be the MainWindow; otherwise the cast or the call below throws.
            MainWindow mainWindow = (MainWindow)Owner;
            mainWindow.St_bar_message("Rules Imported successfully.");
            this.Close();
        }
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (Export.Content.ToString() == "Export")
            {
                Stream myStream;
                Microsoft.Win32.SaveFileDialog saveFileDialog1 = new Microsoft.Win32.SaveFileDialog();

                saveFileDialog1.Filter = "XML File|*.xml|" + "all Files(*.*)|*.*";
                // The dialog opens in an Export folder under the install path, which is created if
                // it is missing.
                string path = Classes.database_con.ReadKey(@"SOFTWARE\ExSign\", "InstallPath") + @"\Export";
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                saveFileDialog1.InitialDirectory = System.IO.Path.GetFullPath(path);
                saveFileDialog1.RestoreDirectory = true;

                if (saveFileDialog1.ShowDialog() == true)
                {
                    // ExportFunctiondoc only appends, so an existing file is deleted first to keep
                    // its old content out of the new document.
                    if (File.Exists(saveFileDialog1.FileName))
                    {
                        File.Delete(saveFileDialog1.FileName);
                    }
                    // The stream is closed straight away, leaving the file that the appending
                    // writers in ExportFunctiondoc then fill.
                    if ((myStream = saveFileDialog1.OpenFile()) != null)
                    {
                        myStream.Close();
                        ExportFunctiondoc(saveFileDialog1.FileName);
                    }
                }
            }
            else if (Export.Content.ToString() == "Import")
            {
                ImportClick();
            }

        }

        /// <summary>
        /// Builds the file in appended pieces: the XML declaration and opening Rules tag, then one
        /// Rule fragment per selected rule, then the closing tag. Each fragment is written by an
        /// XmlWriter into a StringBuilder and appended as text. The writer omits its own
        /// declaration, so only the header carries one. ImportTable and ImportClick read this same
        /// layout back.
        /// </summary>
        private void ExportFunctiondoc(string FileName)
        {
            #region Export
            int count = 0;
            using (StreamWriter sw1 = new StreamWriter(FileName, true))
            {
                sw1.Write("<?xml version=\"1.0\" standalone=\"yes\"?>\n" + "<Rules>\n");
            }
            for (count = 0; count < Rules_list.SelectedItems.Count; count++)
            {
                Rule_list rule = Rules_list.SelectedItems[count] as Rule_list;
                // The listed item's condition and signature ids select the rule, and only the
                // first matching row is exported.
                string query = "SELECT * FROM tblRules where tblRuleConditionsId = " + rule.Rule_cond_id + " and tblSignatureId = " + rule.Sig_tb_ID;
                DataTable dt = Classes.database_con.Reading_table(query);

                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
                xmlWriterSettings.Indent = true;
                xmlWriterSettings.OmitXmlDeclaration = true;
                StringBuilder stringBuilder = new StringBuilder();
                XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, xmlWriterSettings);
                xmlWriter.WriteStartDocument();


                xmlWriter.WriteStartElement("Rule");
                xmlWriter.WriteStartElement("RuleName");
                // Columns 0, 3, 4, 11 and 12 of the rule row become RuleName, RuleDescription,
                // Enable, StopProcessing and Type. ImportClick reads them back as columns 0 to 4
                // of the Rule table.
                xmlWriter.WriteString(dt.Rows[0][0].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("RuleDescription");
                xmlWriter.WriteString(dt.Rows[0][3].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("Enable");
                xmlWriter.WriteString(dt.Rows[0][4].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("StopProcessing");
                xmlWriter.WriteString(dt.Rows[0][11].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("Type");
                xmlWriter.WriteString(dt.Rows[0][12].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("Conditions");
                // Every condition row that shares the rule's condition id is written, with its
                // columns 1 to 3 as Field, Operator and Value.
                string query1 = "SELECT * FROM tblRuleConditions where Id = " + rule.Rule_cond_id;
                DataTable dt1 = Classes.database_con.Reading_table(query1);
                for (int count1 = 0; count1 < dt1.Rows.Count; count1++)
                {
                    xmlWriter.WriteStartElement("Condition");
                    xmlWriter.WriteStartElement("Field");
                    xmlWriter.WriteString(dt1.Rows[count1][1].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("Operator");
                    xmlWriter.WriteString(dt1.Rows[count1][2].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("Value");
                    xmlWriter.WriteString(dt1.Rows[count1][3].ToString());
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("Signature");

                string query2 = "SELECT * FROM tblSignature where Id = " + rule.Sig_tb_ID;
                DataTable dt2 = Classes.database_con.Reading_table(query2);

                xmlWriter.WriteStartElement("SigRTF");
                string sigRtf = dt2.Rows[0][0].ToString();
                // Image references are rewritten only in signatures that contain an IMG tag.
                if (sigRtf.Contains("<IMG"))
                {
                    int pos = 0;
                    // Each pass handles the tag starting at pos; the pos++ at the end moves past
                    // it, so the next IndexOf finds the following tag or returns -1.
                    while ((pos = sigRtf.IndexOf("<IMG", pos)) != -1)
                    {
                        string imgTail = sigRtf.Substring(pos);
                        int startSub = imgTail.IndexOf(">");
                        string imgTag = imgTail.Substring(0, (startSub + 1));
                        int startIndex = imgTag.IndexOf("src") + "src".Length;
                        int endIndex = (imgTag.LastIndexOf("\"")) - 2;
                        // Suppose the src value starts right after src=" at index 10 and the tag's
                        // last quote is at 23. Then startIndex is 5+3=8 and endIndex is 21, so
                        // Substring(10, 13) takes indices 10 to 22, the whole value without its
                        // quotes. This only works when src is followed directly by =" and the last
                        // quote in the tag closes src.
                        string OriginalImagePath = imgTag.Substring(startIndex + 2, endIndex - startIndex);
                        string imagefilepath = OriginalImagePath;
                        // Only local file references are copied; other sources are left unchanged.
                        if (imagefilepath.Contains("file:///"))
                        {
                            // The image keeps its name, taken from after the last slash, and goes
                            // into a subfolder named after the rule, beside the export file.
                            string imagefilename = imagefilepath.Substring(imagefilepath.LastIndexOf("/") + 1);

                            int folderEnd = FileName.LastIndexOf(@"\");
                            string folder = FileName.Substring(0, folderEnd);
                            string fullpath = System.IO.Path.Combine(folder, dt.Rows[0][0].ToString(), imagefilename);
                            // The file URI becomes a plain path: its prefix is removed, %20 is
                            // turned into a space and stray quotes are dropped.
                            imagefilepath = imagefilepath.Replace("file:///", "").Replace("%20", " ").Replace("\"", "");
                            // If creating the folder or copying fails, the empty catch swallows
                            // the error and the signature keeps its original image reference.
                            try
                            {
                                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, dt.Rows[0][0].ToString()));
                                // A file of the same name left by an earlier export is
                                // overwritten.
                                System.IO.File.Copy(imagefilepath, fullpath, true);
                                // The rewrite is made in dt2 and not in sigRtf, so the search
                                // keeps scanning the unchanged text.
                                dt2.Rows[0][0] = dt2.Rows[0][0].ToString().Replace(OriginalImagePath, fullpath);
                            }
                            catch (Exception)
                            {

                            }
                        }

                        pos++;
                    }
                }
                xmlWriter.WriteString(dt2.Rows[0][0].ToString());
                xmlWriter.WriteEndElement();


                xmlWriter.WriteStartElement("SigHTML");

                // The HTML signature gets the same image handling, with its rewrites stored in
                // column 1.
                string sigHtml = dt2.Rows[0][1].ToString();
                if (sigHtml.Contains("<IMG"))
                {
                    int pos = 0;
                    while ((pos = sigHtml.IndexOf("<IMG", pos)) != -1)
                    {
                        string imgTail = sigHtml.Substring(pos);
                        int startSub = imgTail.IndexOf(">");
                        string imgTag = imgTail.Substring(0, (startSub + 1));
                        int startIndex = imgTag.IndexOf("src") + "src".Length;
                        int endIndex = (imgTag.LastIndexOf("\"")) - 2;
                        string OriginalImagePath = imgTag.Substring(startIndex + 2, endIndex - startIndex);
                        string imagefilepath = OriginalImagePath;
                        string fullpath;
                        string folder;
                        string imagefilename;
                        if (imagefilepath.Contains("file:///"))
                        {
                            imagefilename = imagefilepath.Substring(imagefilepath.LastIndexOf("/") + 1);

                            int folderEnd = FileName.LastIndexOf(@"\");
                            folder = FileName.Substring(0, folderEnd);
                            fullpath = System.IO.Path.Combine(folder, dt.Rows[0][0].ToString(), imagefilename);
                            imagefilepath = imagefilepath.Replace("file:///", "").Replace("%20", " ").Replace("\"", "");
                            try
                            {
                                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, dt.Rows[0][0].ToString()));
                                System.IO.File.Copy(imagefilepath, fullpath, true);
                                dt2.Rows[0][1] = dt2.Rows[0][1].ToString().Replace(OriginalImagePath, fullpath);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        pos++;
                    }
                }

                xmlWriter.WriteString(dt2.Rows[0][1].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SigTEXT");
                // Column 3 of the signature row is exported as the plain text version.
                xmlWriter.WriteString(dt2.Rows[0][3].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();

                // Flushing and closing make sure all output has reached the StringBuilder before
                // it is read.
                xmlWriter.Flush();
                xmlWriter.Close();

                using (StreamWriter sw = new StreamWriter(FileName, true))
                {
                    // Each fragment is appended by a new writer, so the file is reopened once per
                    // rule.
                    sw.Write(stringBuilder.ToString() + "\n");
                }


            }
            using (StreamWriter sw1 = new StreamWriter(FileName, true))
            {
                sw1.Write("</Rules>\n");
            }
            #endregion

            // As in ImportClick, Owner must be the MainWindow for this to succeed.
            MainWindow mainWindow = (MainWindow)Owner;
            mainWindow.St_bar_message("Rules exported successfully.");
            this.Close();

        }
    }
}
