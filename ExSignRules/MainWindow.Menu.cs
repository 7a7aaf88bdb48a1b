/*
 * Handles the main window's menu, toolbar and dashboard events. Its largest job copies the rule
 * shown in the editor into new database rows. Copy_rule_Click reads condition controls named
 * Field1..N, Optn1..N and Value1..N from cond_canvas and turns them into Rule_data entries in
 * New_sub_rule_list. It then writes the condition rows, the signature row and the tblRules row, in
 * that order, linking them through ids from Reading_tbl_id. Key and click handlers set the shared
 * somethingchanged flag, and navigation handlers check it before leaving unsaved edits. The rest
 * opens modal dialogs, keeps the signature and disclaimer check boxes opposite, and moves
 * connection settings between the registry and a JSON file.
 */
using ExSignRules.Classes;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xceed.Wpf.Toolkit;
using Newtonsoft.Json;
using Xceed.Wpf.Toolkit.Primitives;
using System.ServiceProcess;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted SQL literal, so
        /// it's becomes it''s. A null input returns null, which string concatenation then writes as
        /// nothing between the quotes.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Saves a copy of the rule in the editor as a new rule named "Copy of " plus the current
        /// name. With unsaved edits, the user must confirm first. Both branches build the rows the
        /// same way: condition rows first, then the signature, then the tblRules row that points to
        /// both ids.
        /// </summary>
        private void Copy_rule_Click(object sender, RoutedEventArgs e)
        {
            // With no pending edits, the copy goes ahead without a prompt.
            if (!somethingchanged)    
            {
                // When new_rule_unchkd is true, no rows are written, but new_rule_added is still
                // set and the table is still refreshed below.
                if (!new_rule_unchkd)
                {
                    int j = 0;
                    // Condition rows on the canvas are numbered from 1 to number_of_rule
                    // inclusive, and each index names its own set of controls.
                    for (var i = 1; i <= number_of_rule; i++)
                    {
                        try
                        {
                            // Any exception in one row, such as a missing control or an empty
                            // selection, goes to the empty catch below, so only that row is
                            // skipped and the loop goes on.
                            ComboBox Combo_field = UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + i.ToString());
                            System.Windows.Controls.ComboBox Combo_optn = UIHelper.FindChild<System.Windows.Controls.ComboBox>(cond_canvas, "Optn" + i.ToString());
                            System.Windows.Controls.TextBox txt_value = UIHelper.FindChild<System.Windows.Controls.TextBox>(cond_canvas, "Value" + i.ToString());
                            // The stored field and operator names come from the first column of
                            // the DataRowView bound to each combo box's selected value.
                            string field = (Combo_field.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0).ToString();
                            string opt = (Combo_optn.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0).ToString();
                            // For most operators the condition value is the row's Value text box.
                            // Rows without such a box start from an empty string.
                            string val = "";
                            if (txt_value != null)
                            {
                                val = txt_value.Text;
                            }
                            if (Combo_field == null && Combo_optn == null)
                            {
                                continue;
                            }
                            // A Timings row is added for the Days, Active Hours or Date Range
                            // operator.
                            if (field == "Timings")
                            {
                                // The Days value adds each checked item's Name, followed by a
                                // comma, after any text already in val. Two checked items named A
                                // and B give "A,B,", with a trailing comma.
                                if (opt == "Days")
                                {
                                    Xceed.Wpf.Toolkit.CheckComboBox chk_day = UIHelper.FindChild<Xceed.Wpf.Toolkit.CheckComboBox>(cond_canvas, "Day" + i.ToString());
                                    for (int k = 0; k < chk_day.SelectedItems.Count; k++)
                                    {
                                        Days days = chk_day.SelectedItems[k] as Days;
                                        val += days.Name;
                                        val += ",";
                                    }
                                    New_sub_rule_list.Add(new Rule_data { Field = field, Operator = opt, Value = val });
                                }
                                else if (opt == "Active Hours")
                                {
                                    // The Active Hours value is one string, "From" + start + "To"
                                    // + end. Each DateTime? is turned into text with the current
                                    // culture, and a null time adds nothing, so "FromTo" is
                                    // possible.
                                    val = "From";
                                    Xceed.Wpf.Toolkit.DateTimeUpDown start_time = UIHelper.FindChild<Xceed.Wpf.Toolkit.DateTimeUpDown>(cond_canvas, "start_time_" + i.ToString());
                                    val = val + start_time.Value;
                                    val = val + "To";
                                    DateTimeUpDown end_time = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "end_time_" + i.ToString());
                                    val = val + end_time.Value;
                                    New_sub_rule_list.Add(new Rule_data { Field = field, Operator = opt, Value = val });
                                }
                                else if (opt == "Date Range")
                                {
                                    // A Date Range row with an empty Value text box is left out. A
                                    // Timings row with any other operator adds nothing.
                                    if (val == "")
                                    { continue; }
                                    New_sub_rule_list.Add(new Rule_data { Field = field, Operator = opt, Value = val });
                                }

                            }
                            else
                            {
                                // Any field other than Timings is stored as field, operator and
                                // text-box value without change.
                                New_sub_rule_list.Add(new Rule_data { Field = field, Operator = opt, Value = val });
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    // Gets the id shared by every condition row of the copied rule. Reading_tbl_id
                    // is called with the column and table names, and the same id later fills
                    // tblRuleConditionsId in tblRules.
                    int rule_cond_id = database_con.Reading_tbl_id("tblRuleConditionsId", "tblRules");
                    // Inserts one tblRuleConditions row for each entry in New_sub_rule_list, from
                    // index 0, all under the same rule_cond_id.
                    for (; j < New_sub_rule_list.Count; j++)
                    {
                        string field = SqlQuote(New_sub_rule_list[j].Field);
                        string oprt = SqlQuote(New_sub_rule_list[j].Operator);
                        string value = SqlQuote(New_sub_rule_list[j].Value);
                        // Each value goes through SqlQuote before it is placed in the quoted
                        // literal. The id is a number and is not quoted.
                        database_con.Insert_rule("INSERT INTO tblRuleConditions ( Id, Field, Operator, Value) " +
                        "VALUES (" + rule_cond_id + " , '" + field + "' , '" + oprt + "' , '" + value + "' );");
                    }
                    // The signature row stores three forms: the HTML editor's content as SigHTML,
                    // the second editor's HTML as SigRTF, and the text box as SigTEXT.
                    string html_sig = htmlEditor.ContentHtml;
                    string rtf_sig = rtfhtmlEditor.ContentHtml;
                    string txt_sig = sig_tab_txtblk.Text;
                    // The signature id comes from the same lookup used for conditions, this time
                    // with tblSignatureId.
                    int rule_sig_id = database_con.Reading_tbl_id("tblSignatureId", "tblRules");
                    database_con.Insert_rule("INSERT INTO tblSignature (Id, SigRTF, SigHTML,SigTEXT) " +
                    "VALUES (" + rule_sig_id + ", '" + SqlQuote(rtf_sig) + "' , '" + SqlQuote(html_sig) + "' , '" + SqlQuote(txt_sig) + "');");
                    // A null IsChecked counts as disabled here. It is written as "True" or "False"
                    // because a bool turns into those words when concatenated.
                    bool isEnabled = en_dis_rule.IsChecked == true;
                    // The name box itself is changed, so the window and the log line below show
                    // the new name. Copying twice gives "Copy of Copy of ...".
                    rule_name_txtbx.Text = "Copy of " + rule_name_txtbx.Text;
                    // Priority is given the same number as the condition id. StopProcessing writes
                    // proc_rule.IsChecked as "True", "False" or an empty string for null. Type is
                    // the signature tab's header text. Both time columns are set with
                    // datetime('now','localtime').
                    database_con.Insert_rule("INSERT INTO tblRules ( RuleName, tblSignatureId , tblRuleConditionsId, RuleDesc, Enable, Priority, CreatedBy, ModifiedBy, DateCreated, DateModified, StopProcessing, Type) " +
                    "VALUES ('" + SqlQuote(rule_name_txtbx.Text) + "', " + rule_sig_id + " , " + rule_cond_id + " , '" + SqlQuote(rule_desc_txtbx.Text) + "', '" + isEnabled + "'  , " + rule_cond_id + " , '" + SqlQuote(Environment.UserName) + "', '" + SqlQuote(Environment.UserName) + "' , datetime('now','localtime') ,datetime('now','localtime'), '" + proc_rule.IsChecked + "'  , '" + SqlQuote(tab_sig.Header?.ToString()) + "');");
                    prechkd.Tag = null;
                    // temp_value keeps the new condition id as a string for use after this handler
                    // returns.
                    temp_value.Rule_cond_id = rule_cond_id.ToString();
                    log.Info("Rule name " + rule_name_txtbx.Text + " is added.");
                    St_bar_message("Rule added successfully.");
                    // These flags are cleared and set together to record that a new rule now
                    // exists in the database.
                    new_rule_clicked = false;
                    new_rule_added = true;
                }
                // Set again outside the inner check, so the flag is true even when no rows were
                // written.
                new_rule_added = true;
                Refreshtable();
            }
            else if (somethingchanged)
            {
                // Leaving unsaved edits needs confirmation. Answering No ends the handler and
                // changes nothing.
                MessageBoxResult result = System.Windows.MessageBox.Show("Changes are not saved yet. Are you sure you want to continue?", "Warning", System.Windows.MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    // Clearing the flag first lets later handlers treat the editor as clean.
                    // Refreshtable runs before the controls are read, unlike the first branch.
                    somethingchanged = false;
                    Refreshtable();
                    // The rest of this branch repeats the steps of the first one. Only the order
                    // of the log, status and prechkd lines differs.
                    if (!new_rule_unchkd)
                    {
                        int j = 0;
                        for (var i = 1; i <= number_of_rule; i++)
                        {
                            try
                            {
                                ComboBox Combo_field = UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + i.ToString());
                                System.Windows.Controls.ComboBox Combo_optn = UIHelper.FindChild<System.Windows.Controls.ComboBox>(cond_canvas, "Optn" + i.ToString());
                                System.Windows.Controls.TextBox txt_value = UIHelper.FindChild<System.Windows.Controls.TextBox>(cond_canvas, "Value" + i.ToString());
                                string field = (Combo_field.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0).ToString();
                                string opt = (Combo_optn.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0).ToString();
                                string val = "";
                                if (txt_value != null)
                                {
                                    val = txt_value.Text;
                                }
                                if (Combo_field == null && Combo_optn == null)
                                {
                                    continue;
                                }
                                // Timings rows are built just as in the first branch: Days joins
                                // checked names, Active Hours joins the two times, and an empty
                                // Date Range is skipped.
                                if (field == "Timings")
                                {
                                    if (opt == "Days")
                                    {
                                        Xceed.Wpf.Toolkit.CheckComboBox chk_day = UIHelper.FindChild<Xceed.Wpf.Toolkit.CheckComboBox>(cond_canvas, "Day" + i.ToString());
                                        for (int k = 0; k < chk_day.SelectedItems.Count; k++)
                                        {
                                            Days days = chk_day.SelectedItems[k] as Days;
                                            val += days.Name;
                                            val += ",";
                                        }
                                        New_sub_rule_list.Add(new Rule_data { Field = field, Operator = opt, Value = val });

                                    }
                                    else if (opt == "Active Hours")
                                    {
                                        val = "From";
                                        Xceed.Wpf.Toolkit.DateTimeUpDown start_time = UIHelper.FindChild<Xceed.Wpf.Toolkit.DateTimeUpDown>(cond_canvas, "start_time_" + i.ToString());
                                        val = val + start_time.Value;
                                        val = val + "To";
                                        DateTimeUpDown end_time = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "end_time_" + i.ToString());
                                        val = val + end_time.Value;
                                        New_sub_rule_list.Add(new Rule_data { Field = field, Operator = opt, Value = val });
                                    }
                                    else if (opt == "Date Range")
                                    {
                                        if (val == "")
                                        { continue; }
                                        New_sub_rule_list.Add(new Rule_data { Field = field, Operator = opt, Value = val });
                                    }

                                }
                                else
                                {
                                    New_sub_rule_list.Add(new Rule_data { Field = field, Operator = opt, Value = val });
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        // The new condition rows share one id, which also links the tblRules row
                        // written below.
                        int rule_cond_id = database_con.Reading_tbl_id("tblRuleConditionsId", "tblRules");
                        for (; j < New_sub_rule_list.Count; j++)
                        {
                            string field = SqlQuote(New_sub_rule_list[j].Field);
                            string oprt = SqlQuote(New_sub_rule_list[j].Operator);
                            string value = SqlQuote(New_sub_rule_list[j].Value);
                            database_con.Insert_rule("INSERT INTO tblRuleConditions ( Id, Field, Operator, Value) " +
                            "VALUES (" + rule_cond_id + " , '" + field + "' , '" + oprt + "' , '" + value + "' );");
                        }
                        string html_sig = htmlEditor.ContentHtml;
                        string rtf_sig = rtfhtmlEditor.ContentHtml;
                        string txt_sig = sig_tab_txtblk.Text;
                        int rule_sig_id = database_con.Reading_tbl_id("tblSignatureId", "tblRules");
                        database_con.Insert_rule("INSERT INTO tblSignature (Id, SigRTF, SigHTML,SigTEXT) " +
                        "VALUES (" + rule_sig_id + ", '" + SqlQuote(rtf_sig) + "' , '" + SqlQuote(html_sig) + "' , '" + SqlQuote(txt_sig) + "');");
                        bool isEnabled = en_dis_rule.IsChecked == true;
                        // The name box gets the "Copy of " prefix before the insert, as in the
                        // first branch.
                        rule_name_txtbx.Text = "Copy of " + rule_name_txtbx.Text;
                        database_con.Insert_rule("INSERT INTO tblRules ( RuleName, tblSignatureId , tblRuleConditionsId, RuleDesc, Enable, Priority, CreatedBy, ModifiedBy, DateCreated, DateModified, StopProcessing, Type) " +
                        "VALUES ('" + SqlQuote(rule_name_txtbx.Text) + "', " + rule_sig_id + " , " + rule_cond_id + " , '" + SqlQuote(rule_desc_txtbx.Text) + "', '" + isEnabled + "'  , " + rule_cond_id + " , '" + SqlQuote(Environment.UserName) + "', '" + SqlQuote(Environment.UserName) + "' , datetime('now','localtime') , datetime('now','localtime'), '" + proc_rule.IsChecked + "'  , '" + SqlQuote(tab_sig.Header?.ToString()) + "');");
                        log.Info("Rule name " + rule_name_txtbx.Text + " is added.");
                        St_bar_message("Rule added successfully.");
                        prechkd.Tag = null;
                        temp_value.Rule_cond_id = rule_cond_id.ToString();
                        new_rule_clicked = false;
                        new_rule_added = true;
                    }
                    // As in the first branch, this flag and the refresh run even when no rows were
                    // written.
                    new_rule_added = true;
                    Refreshtable();
                }
            }
        }

        /// <summary>
        /// Clears the search text, reloads the full table and hides the clear button until a new
        /// search shows it again.
        /// </summary>
        private void Srchdelbtn_Click(object sender, RoutedEventArgs e)
        {
            srch_txtbx.Text = "";
            Refreshtable();
            Srchdelbtn.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Opens the template window as a modal child of this window.
        /// </summary>
        private void Load_template_Click(object sender, RoutedEventArgs e)
        {
            SignatureTemplates signatureTemplates = new SignatureTemplates();
            signatureTemplates.Owner = this;
            signatureTemplates.ShowDialog();
        }

        /// <summary>
        /// Marks the new rule as a signature rule, then raises Click on Add_New_Rule_btn so the
        /// usual new-rule handler runs with that choice already set.
        /// </summary>
        private void Sig_rule_Click(object sender, RoutedEventArgs e)
        {
            Sig_chkbx.IsChecked = true;
            Disc_chkbx.IsChecked = false;
            // Raising the routed event runs the button's Click handlers without a real mouse
            // click.
            Add_New_Rule_btn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// Does the same as Sig_rule_Click for a disclaimer rule, setting the disclaimer box before
        /// raising Click.
        /// </summary>
        private void Dis_rule_Click(object sender, RoutedEventArgs e)
        {
            Disc_chkbx.IsChecked = true;
            Sig_chkbx.IsChecked = false;
            Add_New_Rule_btn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// Gives the New button a darker background while the drop-down is open.
        /// </summary>
        private void _dropDownButton_Opened(object sender, RoutedEventArgs e)
        {

            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0354a1"));
            New.Background = brush;
        }

        /// <summary>
        /// Restores the lighter background on close. The check on IsEnabled leaves a disabled
        /// button's background unchanged.
        /// </summary>
        private void _dropDownButton_Closed(object sender, RoutedEventArgs e)
        {
            if (_dropDownButton.IsEnabled == true)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2e8de6"));
                New.Background = brush;
            }

        }

        private void Dropdwn_xtrabtn_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The four check-box handlers keep Sig_chkbx and Disc_chkbx opposite. Setting a box to the
        /// value it already has raises no event, so the pair does not loop.
        /// </summary>
        private void Disc_chkbx_Checked(object sender, RoutedEventArgs e)
        {
            Sig_chkbx.IsChecked = false;
        }

        private void Disc_chkbx_Unchecked(object sender, RoutedEventArgs e)
        {
            Sig_chkbx.IsChecked = true;
        }

        /// <summary>
        /// The null check covers a Checked event that fires while Disc_chkbx is still unassigned,
        /// as can happen during InitializeComponent.
        /// </summary>
        private void Sig_chkbx_Checked(object sender, RoutedEventArgs e)
        {
            if (Disc_chkbx != null)
            {
                Disc_chkbx.IsChecked = false;
            }
        }

        private void Sig_chkbx_Unchecked(object sender, RoutedEventArgs e)
        {
            if (Disc_chkbx != null)
            {
                Disc_chkbx.IsChecked = true;
            }
        }

        /// <summary>
        /// Any key in the rule name marks the editor dirty and makes the Save tab fully opaque and
        /// clickable.
        /// </summary>
        private void Rule_name_txtbx_KeyDown(object sender, KeyEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
        }

        private void Rule_desc_txtbx_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
        }
        /// <summary>
        /// On each key in the HTML editor, this marks the HTML signature as changed and copies it
        /// to the other signature views whose header check box is ticked. As a Preview handler it
        /// runs before the key is applied, so the copies hold the content as it was before this
        /// keystroke.
        /// </summary>
        private void HtmlEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            db_sig_html_chng = true;
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
            string content = htmlEditor.ContentHtml;
            // The "chk" box in sig_header links the second editor to this one. When ticked, the
            // HTML is copied there and that signature is also flagged as changed.
            CheckBox chk_sig = UIHelper.FindChild<CheckBox>(sig_header, "chk");
            if (chk_sig.IsChecked == true)
            {
                rtfhtmlEditor.ContentHtml = htmlEditor.ContentHtml;
                db_sig_rtf_chng = true;
            }
            // The "chk" box in sig_header_txt links the text tab, which gets the editor's plain
            // text form, ContentText, and not its HTML.
            chk_sig = UIHelper.FindChild<CheckBox>(sig_header_txt, "chk");
            if (chk_sig.IsChecked == true)
            {
                sig_tab_txtblk.Text = htmlEditor.ContentText;
            }
        }
        /// <summary>
        /// Edits in the second editor flag only that signature and do not copy anywhere.
        /// </summary>
        private void RtfhtmlEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
            db_sig_rtf_chng = true;
        }
        /// <summary>
        /// The remaining edit handlers only mark the rule dirty and turn on the Save tab.
        /// </summary>
        private void Sig_tab_txtblk_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
        }

        private void En_dis_rule_Click(object sender, RoutedEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
        }

        private void Proc_rule_Click(object sender, RoutedEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
        }


        /// <summary>
        /// Opens the audit log window as a modal child of this window.
        /// </summary>
        private void Log_Click(object sender, RoutedEventArgs e)
        {
            Audit_Log audit_log = new Audit_Log();
            audit_log.Owner = this;
            audit_log.ShowDialog();
        }

        private void Rule_tester_Click(object sender, RoutedEventArgs e)
        {
            Rule_tester Rule_tester = new Rule_tester();
            Rule_tester.Owner = this;
            Rule_tester.ShowDialog();
        }

        /// <summary>
        /// After the settings dialog closes, the dashboard is rebuilt only when there are no
        /// unsaved edits. This is the same test Dashboard_Click makes, but without a prompt.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            Settings settings = new Settings();
            settings.Owner = this;
            settings.ShowDialog();
            if (!somethingchanged)
            {
                Dashboardfunc();
            }
        }

        /// <summary>
        /// App.LicenseStatus is read again after the About dialog closes, so the status bar shows
        /// its current value.
        /// </summary>
        private void About_Click(object sender, RoutedEventArgs e)
        {
            About about = new About();
            about.Owner = this;
            about.ShowDialog();
            stbar_licensing.Text = App.LicenseStatus;
        }

        private void ImExport_btn_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Lets the user pick an XML file and passes its path to the ImportExport window, then
        /// reloads the rule table once that window closes.
        /// </summary>
        private void Imp_rule_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openfile = new Microsoft.Win32.OpenFileDialog();
            // The filter offers XML files first, with all files as a second choice.
            openfile.Filter = "XML File|*.xml|all Files(*.*)|*.*";
            // The file dialog starts in an Export folder under the InstallPath registry value,
            // created first if missing. The same folder is used by both JSON settings handlers.
            string InstallPath = database_con.ReadKey(@"SOFTWARE\ExSign\", "InstallPath");
            string InstallDirectory = InstallPath + "\\Export";
            if (!Directory.Exists(InstallDirectory))
            {
                Directory.CreateDirectory(InstallDirectory);
            }
            openfile.InitialDirectory = Path.GetFullPath(InstallDirectory);
            openfile.RestoreDirectory = true;
            bool? result = openfile.ShowDialog();
            if (result == true)
            {
                // The constructor that takes a file name is used for import, and the one without
                // arguments is used for export.
                ImportExport importExport = new ImportExport(openfile.FileName);
                importExport.Owner = this;
                importExport.ShowDialog();
                Refreshtable();
            }

        }
        /// <summary>
        /// Opens the ImportExport window without a file, which is the export path. No table reload
        /// follows.
        /// </summary>
        private void Exp_rule_Click(object sender, RoutedEventArgs e)
        {
            ImportExport importExport = new ImportExport();
            importExport.Owner = this;
            importExport.ShowDialog();
        }

        /// <summary>
        /// Reads a JSON settings file and writes its values to the registry in two independent
        /// groups. The domain group is domain, user name and password. The admin group is EWS,
        /// admin login, sent-items options and mailboxes. A group with any null member shows "Wrong
        /// file format." but does not stop the other group.
        /// </summary>
        private void Imp_DC_Click(object sender, RoutedEventArgs e)
        {
            string fileText = "";
            Microsoft.Win32.OpenFileDialog openfile = new Microsoft.Win32.OpenFileDialog();
            // Only .json files are offered, starting from the Export folder under InstallPath.
            openfile.Filter = "JSON file (*.json)|*.json";
            string InstallPath = database_con.ReadKey(@"SOFTWARE\ExSign\", "InstallPath");
            string InstallDirectory = InstallPath + "\\Export";
            if (!Directory.Exists(InstallDirectory))
            {
                Directory.CreateDirectory(InstallDirectory);
            }
            openfile.InitialDirectory = Path.GetFullPath(InstallDirectory);
            openfile.RestoreDirectory = true;
            bool? result = openfile.ShowDialog();
            if (result == true)
            {
                // If the dialog is cancelled fileText stays "", and nothing is applied.
                fileText = File.ReadAllText(openfile.FileName);
            }
            // An empty file is handled the same way as a cancelled dialog.
            if (fileText != "")
            {
                SettingsClass settingsClass;
                // A JSON syntax error is treated like input that deserializes to null. Both show
                // "Wrong file format." and stop before any registry write.
                try { settingsClass = JsonConvert.DeserializeObject<SettingsClass>(fileText); }
                catch (JsonException) { settingsClass = null; }
                if (settingsClass == null)
                {
                    St_bar_message("Wrong file format.");
                    return;
                }
                // All three domain values must be present, or none of them are written.
                if (settingsClass.domainName != null && settingsClass.username != null && settingsClass.password != null)
                {
                    DecStr(settingsClass.password, settingsClass.username);
                    Cursor = Cursors.Wait;
                    Cursor = Cursors.Arrow;
                    // Write_reg stores each imported value under the ExSign key exactly as it
                    // appears in the file.
                    database_con.Write_reg(@"SOFTWARE\ExSign\", "Domain", settingsClass.domainName);
                    database_con.Write_reg(@"SOFTWARE\ExSign\", "Username", settingsClass.username);
                    database_con.Write_reg(@"SOFTWARE\ExSign\", "Password", settingsClass.password);
                    St_bar_message("Settings saved successfully.");
                }
                else
                {
                    St_bar_message("Wrong file format.");
                }
                // The admin group is checked only for its three string values. The sent-items
                // options are read only when those three are present.
                if (settingsClass.adminEWS != null
                    && settingsClass.adminUsername != null
                    && settingsClass.adminPassword != null)
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    try
                    {
                        // Only an explicit true becomes 1. False and any other value become 0.
                        int sent_enable = 0;
                        int copy_enable = 0;
                        if (settingsClass.sentEnabled == true)
                        {
                            sent_enable = 1;
                        }
                        else
                        {
                            sent_enable = 0;
                        }
                        if (settingsClass.makeCopy == true)
                        {
                            copy_enable = 1;
                        }
                        else
                        {
                            copy_enable = 0;
                        }
                        // An int passed to SetValue is stored as a DWORD, so these flags are kept
                        // as 0 or 1.
                        database_con.GetRegistryKey(@"SOFTWARE\ExSign\", true).SetValue("SentItemsEnabled", sent_enable);
                        database_con.GetRegistryKey(@"SOFTWARE\ExSign\", true).SetValue("SentItemsCopy", copy_enable);
                        database_con.Write_reg(@"SOFTWARE\ExSign\", "EWS", settingsClass.adminEWS);
                        database_con.Write_reg(@"SOFTWARE\ExSign\", "AdminUsername", settingsClass.adminUsername);
                        database_con.Write_reg(@"SOFTWARE\ExSign\", "AdminPassword", settingsClass.adminPassword);
                        // sentMailbox is stored as a number. The export handler maps 1 and 2 as
                        // they are and anything else to 0.
                        database_con.GetRegistryKey(@"SOFTWARE\ExSign\", true).SetValue("SentItemsMailboxes", settingsClass.sentMailbox);
                        // Adds each listed mailbox to tblSentMailboxes unless a row with the same
                        // name already exists, so importing the same file twice adds no
                        // duplicates. Mailboxes already in the table but not in the file are kept.
                        for (int i = 0; i < settingsClass.sentMailboxSelection.Count; i++)
                        {
                            string selected_mail_box = SqlQuote(settingsClass.sentMailboxSelection[i]);
                            if (database_con.Reading_table("SELECT * FROM tblSentMailboxes WHERE MailBox='" + selected_mail_box + "' ").Rows.Count == 0)
                            {
                                database_con.Insert_rule("INSERT INTO tblSentMailboxes ( MailBox) VALUES ('" + selected_mail_box + "' );");
                            }
                        }
                        St_bar_message("Settings saved successfully.");
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the admin group, such as a null mailbox list or a
                        // registry error, shows the exception message. Values written before the
                        // failure stay written.
                        St_bar_message(ex.Message);
                    }
                    // The cursor is reset after both success and failure, because the catch has
                    // already handled the exception.
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                else
                {
                    St_bar_message("Wrong file format.");
                }
            }

        }
        /// <summary>
        /// Builds a SettingsClass from the ExSign registry values and the tblSentMailboxes table,
        /// turns it into JSON and writes it to a file the user picks. It mirrors the import
        /// handler, so the file can be read back by Imp_DC_Click.
        /// </summary>
        private void Exp_DC_Click(object sender, RoutedEventArgs e)
        {
            string SettingsPath = @"SOFTWARE\ExSign\";
            string domain = database_con.ReadKey(SettingsPath, "Domain");
            string username = database_con.ReadKey(SettingsPath, "Username");
            string password = database_con.ReadKey(SettingsPath, "Password");
            string sentEnb = database_con.ReadKey(SettingsPath, "SentItemsEnabled");
            string copyEnb = database_con.ReadKey(SettingsPath, "SentItemsCopy");
            string EWS = database_con.ReadKey(SettingsPath, "EWS");
            string adminUsername = database_con.ReadKey(SettingsPath, "AdminUsername");
            string adminPassword = database_con.ReadKey(SettingsPath, "AdminPassword");
            // Only the string "1" means enabled. "0", a missing value or anything else gives
            // false.
            bool sentEnabled = false;
            if (sentEnb == "0")
            {
                sentEnabled = false;
            }
            else if (sentEnb == "1")
            {
                sentEnabled = true;
            }
            bool copyEnabled = false;
            if (copyEnb == "0")
            {
                copyEnabled = false;
            }
            else if (copyEnb == "1")
            {
                copyEnabled = true;
            }
            // SentItemsMailboxes maps "1" and "2" to themselves and everything else to 0.
            int method = 0;
            string meth = database_con.ReadKey(SettingsPath, "SentItemsMailboxes");
            if (meth == "1")
            {
                method = 1;
            }
            else if (meth == "2")
            {
                method = 2;
            }
            else
            {
                method = 0;
            }
            List<string> sentMailboxs = new List<string>();
            // The first column of each tblSentMailboxes row is taken as the mailbox name. An empty
            // table gives an empty list, not null.
            DataTable dtdel = database_con.Reading_table("SELECT * FROM tblSentMailboxes");
            int j = 0;
            if (dtdel.Rows.Count > 0)
            {
                for (; j < dtdel.Rows.Count; j++)
                {
                    string mailbox = dtdel.Rows[j][0].ToString();
                    sentMailboxs.Add(mailbox);
                }
            }
            // The JSON holds the registry strings as they were read, including both password
            // values.
            var json = JsonConvert.SerializeObject(new SettingsClass
            {
                domainName = domain,
                username = username,
                password = password,
                sentEnabled = sentEnabled,
                makeCopy = copyEnabled,
                adminEWS = EWS,
                adminUsername = adminUsername,
                adminPassword = adminPassword,
                sentMailbox = method,
                sentMailboxSelection = sentMailboxs
            });
            System.IO.Stream myStream;
            Microsoft.Win32.SaveFileDialog saveFileDialog1 = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog1.Filter = "JSON file (*.json)|*.json";
            string InstallPath = database_con.ReadKey(@"SOFTWARE\ExSign\", "InstallPath");
            string InstallDirectory = InstallPath + "\\Export";
            if (!Directory.Exists(InstallDirectory))
            {
                Directory.CreateDirectory(InstallDirectory);
            }
            saveFileDialog1.InitialDirectory = Path.GetFullPath(InstallDirectory);
            saveFileDialog1.RestoreDirectory = true;
            // Cancelling the save dialog writes nothing. The JSON built above is then dropped.
            bool? result = saveFileDialog1.ShowDialog();
            if (result == true)
            {
                // An existing file is deleted first. OpenFile then creates it again, and its
                // stream is closed at once so WriteAllText can open the same path.
                if (File.Exists(saveFileDialog1.FileName))
                {
                    File.Delete(saveFileDialog1.FileName);
                }
                if ((myStream = saveFileDialog1.OpenFile()) != null)
                {
                    myStream.Close();
                    File.WriteAllText(saveFileDialog1.FileName, json);
                }
            }
        }
        /// <summary>
        /// Follows the pattern of Settings_Click: a modal dialog, then a dashboard rebuild only
        /// when nothing is unsaved.
        /// </summary>
        private void AdminSettings_Click(object sender, RoutedEventArgs e)
        {
            AdminSetting adminSetting = new AdminSetting();
            adminSetting.Owner = this;
            adminSetting.ShowDialog();
            if (!somethingchanged)
            {
                Dashboardfunc();
            }
        }

        /// <summary>
        /// Writes the DWORD 1 to the TriggerSync value under the ExSign key. This handler only sets
        /// the flag and does not check whether anything reads it.
        /// </summary>
        private void Dashboard_Service_TriggerSync_Click(object sender, RoutedEventArgs e)
        {
            string AdminsettingsPath = @"SOFTWARE\ExSign\";
            int trigger = 1;
            database_con.GetRegistryKey(AdminsettingsPath, true).SetValue("TriggerSync", trigger);
            St_bar_message("Service triggered successfully.");

        }

        /// <summary>
        /// Opens the mailbox selection dialog and always rebuilds the dashboard afterwards, with no
        /// check on unsaved edits.
        /// </summary>
        private void Dashboard_sent_mailboxes_chng_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Sentbox_Selection sentbox_selection = new Sentbox_Selection();
            sentbox_selection.Owner = this;
            sentbox_selection.ShowDialog();
            Dashboardfunc();

        }

        /// <summary>
        /// The hand cursor is set on the whole window while the pointer is over this element and
        /// put back to the arrow when it leaves.
        /// </summary>
        private void Dashboard_admin_open_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Hand;
        }

        private void Dashboard_admin_open_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Shows the dashboard at once when nothing is unsaved. Otherwise the user is asked first,
        /// and answering Yes drops the pending edits.
        /// </summary>
        private void Dashboard_Click(object sender, RoutedEventArgs e)
        {
            if (!somethingchanged)
            {
                Dashboardfunc();
            }
            else if (somethingchanged)
            {
                MessageBoxResult result = System.Windows.MessageBox.Show("Changes are not saved yet. Are you sure you want to continue?", "Warning", System.Windows.MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    somethingchanged = false;
                    Dashboardfunc();
                }
                else if (result == MessageBoxResult.No)
                {
                    // On No, prechkd is set back to checked and the dashboard is not shown.
                    prechkd.IsChecked = true;
                }
            }
        }

    }
}
