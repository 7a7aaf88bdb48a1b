/*
 * Steps a rule editor through its tabs and saves the edited rule to a database as SQL text built
 * in code. Next_tab_Click and Pre_tab_Click move the tab selection, check the name and signature
 * tabs, and show or hide the Next, Previous and Save buttons. A one-shot DispatcherTimer clears
 * the red warning border on the name box. Save_Click reads each condition row from numbered
 * controls on cond_canvas. It then either inserts a new rule (conditions, then signature, then
 * rule row) or compares the rows with Db_cond_list and issues INSERT, DELETE and UPDATE
 * statements, and both paths end by refreshing the table.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ExSignLib;
using ExSignRules.Classes;
using log4net;
using Microsoft.Exchange.WebServices.Data;
using Smith.WPF.HtmlEditor;
using Xceed.Wpf.Toolkit;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Advances one tab after checking the input on the current tab. Tab_id is the index the
        /// wizard wants to show next.
        /// </summary>
        private void Next_tab_Click(object sender, RoutedEventArgs e)
        { 
            // Tab_id is the target index; from the name tab at index 0 it is 1.
            int Tab_id = tab_control.SelectedIndex + 1;
            // Reaching the last tab swaps Next for Save. With four tabs, Count - 1 is 3, so a
            // click on index 2 (Tab_id 3) hides Next and shows Save. This runs before the per-tab
            // checks below.
            if ((Tab_id) >= (tab_control.Items.Count-1))
            {
                Next_tab.Visibility = Visibility.Hidden;
                Next_tab.IsHitTestVisible = false;
                // rule_name is set here and again at the end of the method, so after any click it
                // holds the box's current text.
                rule_name = rule_name_txtbx.Text;
                Save_tab.Visibility = Visibility.Visible;
                Save_tab.Opacity = 1.0;
                Save_tab.IsHitTestVisible = true;
            }

            // Leaving the first tab needs a non-empty rule name. An empty box blocks the move and
            // turns the border red instead.
            if ((Tab_id) == 1)
            {
                if (rule_name_txtbx.Text != "")
                {
                    tab_control.SelectedIndex = Tab_id;
                    // Once off the first tab, Previous becomes fully opaque and clickable.
                    Pre_tab.Opacity = 1;
                    Pre_tab.IsHitTestVisible = true;
                    // Restores the normal border colour, the same value dispatcherTimer_Tick sets,
                    // which undoes any earlier red warning.
                    Color col = (Color)ColorConverter.ConvertFromString("#FFABADB3");
                    SolidColorBrush newColor = new SolidColorBrush(col);
                    rule_name_txtbx.BorderBrush = newColor;

                }
                else
                {
                    // A one-pixel red border marks the empty name while the selection stays on the
                    // first tab.
                    rule_name_txtbx.BorderBrush = Brushes.Red;
                    rule_name_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
                    // A new timer is started on every failed attempt; its first tick resets the
                    // border and stops it.
                    DispatcherTimer dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                    // TimeSpan(0, 0, 3) takes hours, minutes and seconds, so the tick comes after
                    // three seconds.
                    dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                    dispatcherTimer.Start();

                    
                }
            }

            else if ((Tab_id) == 2)
            {
                // The second step has no check, so the move always happens.
                tab_control.SelectedIndex = Tab_id;
                Pre_tab.Opacity = 1;
                Pre_tab.IsHitTestVisible = true;
            }
            else if ((Tab_id) == 3)
            {
                // Moving to index 3 needs HTML in htmlEditor. With empty content the selection
                // stays where it is.
                if (htmlEditor.ContentHtml != "")
                {
                    tab_control.SelectedIndex = Tab_id;
                    Pre_tab.Opacity = 1;
                    Pre_tab.IsHitTestVisible = true;
                    // Focus moves to the editor so typing can continue on the new tab.
                    htmlEditor.Focus();
                }
            }
            rule_name = rule_name_txtbx.Text;
        }



        /// <summary>
        /// Moves one tab back. From index 2 or higher it goes to the previous index. From index 1
        /// it goes to 0 and dims Previous. From index 0, Tab_id stays 0, so the selection does not
        /// change.
        /// </summary>
        private void Pre_tab_Click(object sender, RoutedEventArgs e)
        {
            int Tab_id = 0;

            // SelectedIndex 3 gives Tab_id 2.
            if ((tab_control.SelectedIndex) > 1)
            {
                Tab_id = (tab_control.SelectedIndex) - 1;
            }
            else if ((tab_control.SelectedIndex) == 1)
            {
                // Gives Previous the same dimmed look (opacity 0.2, no hit testing) it has on the
                // first tab.
                Pre_tab.Opacity = 0.2;
                Pre_tab.IsHitTestVisible = false;
            }
            tab_control.SelectedIndex = Tab_id;
            // Going back always leaves a later tab, so Next is shown and enabled again. Save is
            // not hidden here.
            Next_tab.Visibility = Visibility.Visible;
            Next_tab.IsHitTestVisible = true;
        }

        /// <summary>
        /// Resets the rule name border when the warning timer started in Next_tab_Click fires.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            (sender as DispatcherTimer)?.Stop();

            // The thickness and brush match the values Next_tab_Click uses for a valid name.
            rule_name_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
            Color col = (Color)ColorConverter.ConvertFromString("#FFABADB3");
            SolidColorBrush newColor = new SolidColorBrush(col);
            rule_name_txtbx.BorderBrush = newColor;
        }


        /// <summary>
        /// Saves the rule. new_rule_unchkd chooses between inserting a whole new rule and updating
        /// the rule loaded from the database. The db_ fields hold the loaded values that the edit
        /// path compares against.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            int j = 0;
            // New rule path: collect the condition rows, insert them under one condition id,
            // insert the signature, then insert the tblRules row that points at both ids.
            if (new_rule_unchkd)
            {

                // Condition rows are numbered from 1 to number_of_rule. Each row's controls are
                // named Field{i}, Optn{i}, Value{i}, Day{i}, start_time_{i} and end_time_{i}, and
                // are found on cond_canvas by those names.
                for (int i = 1; i <= number_of_rule; i++)
                {
                    try
                    {
                        ComboBox Field = UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + i.ToString());
                        ComboBox Optn = UIHelper.FindChild<ComboBox>(cond_canvas, "Optn" + i.ToString());
                        TextBox Value = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + i.ToString());
                        // The selected field and operator are the first column of the DataRowView
                        // bound to each combo box.
                        string field_sel = (Field.SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();
                        string opt_sel = (Optn.SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();
                        string value_txt = "";
                        // A row whose Value text box is empty is skipped. Rows without a text box,
                        // such as the timing pickers, go on with an empty value_txt.
                        if (Value != null)
                        {
                            value_txt = Value.Text;
                            if (value_txt == "")
                            { continue; }
                        }
                        if ((Field == null) && (Optn == null))
                        {
                            continue;
                        }
                        // Rows removed with their remove button are dimmed to 0.2 and not saved.
                        if ((Field.Opacity == 0.2) || (Optn.Opacity == 0.2))
                        {
                            continue;
                        }
                        // Timings rows take their value from pickers instead of the text box, with
                        // one format per operator.
                        if (field_sel == "Timings")
                        {
                            if (opt_sel == "Days")
                            {
                                // Days joins every checked day's Name with a trailing comma, so
                                // Mon and Tue give "Mon,Tue,". A row with nothing checked is
                                // skipped.
                                Xceed.Wpf.Toolkit.CheckComboBox day = UIHelper.FindChild<Xceed.Wpf.Toolkit.CheckComboBox>(cond_canvas, "Day" + i.ToString());
                                int tk = 0;
                                if (day.SelectedItems.Count == 0) { continue; }
                                for (; tk < day.SelectedItems.Count;)
                                {
                                    Days d_item = day.SelectedItems[tk] as Days;
                                    value_txt += d_item.Name;
                                    value_txt += ",";
                                    tk++;
                                }
                                New_sub_rule_list.Add(new Rule_data { Field = field_sel, Operator = opt_sel, Value = value_txt });
                            }
                            else if (opt_sel == "Active Hours")
                            {
                                // Active Hours stores "From" + start + "To" + end with no spaces.
                                // A DateTimeUpDown with no value prints as an empty string, and
                                // the check below uses that to skip incomplete rows.
                                value_txt = "From";
                                var start = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "start_time_" + i.ToString());
                                value_txt += start.Value.ToString();
                                value_txt += "To";
                                var end = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "end_time_" + i.ToString());
                                value_txt += end.Value.ToString();
                                if ((start.Value.ToString() == "") || (end.Value.ToString() == ""))
                                { continue; }
                                New_sub_rule_list.Add(new Rule_data { Field = field_sel, Operator = opt_sel, Value = value_txt });
                            }
                            else if (opt_sel == "Date Range")
                            {
                                // Date Range needs text in the row's Value box; an empty value
                                // skips the row.
                                if (value_txt == "")
                                { continue; };
                                New_sub_rule_list.Add(new Rule_data { Field = field_sel, Operator = opt_sel, Value = value_txt });
                            }
                        }
                        else
                        {
                          
                            // Any other field is saved with whatever value_txt holds: the text box
                            // contents or an empty string.
                            New_sub_rule_list.Add(new Rule_data { Field = field_sel, Operator = opt_sel, Value = value_txt });
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
                // Every condition inserted below shares this one id. The same id is written to the
                // tblRules row as tblRuleConditionsId, which ties the conditions to the rule.
                int inserid = database_con.Reading_tbl_id("tblRuleConditionsId", "tblRules");

                // j starts at 0 from its declaration, so this loop writes every entry in
                // New_sub_rule_list.
                for (; j < New_sub_rule_list.Count;)
                {

                    string f = New_sub_rule_list[j].Field;
                    string o = New_sub_rule_list[j].Operator;
                    string v = New_sub_rule_list[j].Value;
                    
                    // Sql_text doubles single quotes so each value fits inside its quoted SQL
                    // literal.
                    String condpush = "INSERT INTO tblRuleConditions ( Id, Field, Operator, Value) VALUES (" + inserid.ToString() + " , '" + Sql_text(f) + "' , '" + Sql_text(o) + "' , '" + Sql_text(v) + "' );";
                    database_con.Insert_rule(condpush);
                    j++;
                }

                String html_data = "";
                String rtf_data = "";
                String txt_data = "";
                html_data = htmlEditor.ContentHtml;
                rtf_data = rtfhtmlEditor.ContentHtml;
                txt_data = sig_tab_txtblk.Text;
                // The signature bodies get their single quotes doubled inline, the same way
                // Sql_text does it. The checks let empty or null content through unchanged.
                if ((html_data != "") && (html_data != null))
                {
                    html_data = html_data.Replace("'", "''");
                }
                if ((rtf_data != "") && (rtf_data != null))
                {
                    rtf_data = rtf_data.Replace("'", "''");
                }
                if ((txt_data != "") && (txt_data != null))
                {
                    txt_data = txt_data.Replace("'", "''");
                }

                // The signature id is read before the rule insert because the tblRules row stores
                // it as tblSignatureId.
                int sig_inserid = database_con.Reading_tbl_id("tblSignatureId", "tblRules");
                database_con.Insert_rule("INSERT INTO tblSignature (Id, SigRTF, SigHTML,SigTEXT) VALUES (" + sig_inserid.ToString() + ", '" + rtf_data + "' , '" + html_data + "' , '" + txt_data + "');");

                bool rule_step = false;
                // IsChecked is a nullable bool, and comparing it with true turns an unset checkbox
                // into false.
                if ((bool)(en_dis_rule.IsChecked == true))
                {
                    rule_step = true;
                }
                else
                {
                    rule_step = false;
                }

                // Enable and StopProcessing are stored as the text of a bool: "True" or "False",
                // and an unset nullable prints as empty. Priority reuses the condition id.
                // CreatedBy and ModifiedBy come from Environment.UserName.
                // datetime('now','localtime') stamps both dates with local time, and Type is the
                // signature tab's header text.
                String rulepush = "INSERT INTO tblRules ( RuleName, tblSignatureId , tblRuleConditionsId, RuleDesc, Enable, Priority, CreatedBy, ModifiedBy, DateCreated, DateModified, StopProcessing, Type) VALUES ('" + Sql_text(rule_name_txtbx.Text) + "', " + sig_inserid.ToString() + " , " + inserid.ToString() + " , '" + Sql_text(rule_desc_txtbx.Text) + "', '" + rule_step.ToString() + "'  , " + inserid.ToString() + " , '" + Sql_text(System.Environment.UserName) + "', '" + Sql_text(System.Environment.UserName) + "' , datetime('now','localtime') , datetime('now','localtime'), '" + proc_rule.IsChecked.ToString() + "'  , '" + Sql_text(tab_sig.Header?.ToString()) + "');";
                database_con.Insert_rule(rulepush);
                log.Info("Rule name " + rule_name_txtbx.Text +" is added.");
                St_bar_message("Rule added successfully.");
                // These flags tell the rest of the window that the new-rule session has ended and
                // a rule was added.
                new_rule_clicked = false; new_rule_added = true;
            }
            else if (!new_rule_unchkd)
            {

                // Edit path: rows 1 to db_rule_num match Db_cond_list entries 0 to db_rule_num - 1
                // one to one. Each changed row is queued as an update keyed by its old field,
                // operator and value.
                for (int i = 1; i <= db_rule_num; i++)
                {
                    try
                    {
                        ComboBox Field = UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + i.ToString());
                        ComboBox Optn = UIHelper.FindChild<ComboBox>(cond_canvas, "Optn" + i.ToString());
                        TextBox Value = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + i.ToString());
                        string field_sel = (Field.SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();
                        string opt_sel = (Optn.SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();
                        string value_txt = "";
                        // Timings values are built here only when the row has no Value text box.
                        // The Days and Active Hours formats are the same as on the new-rule path,
                        // so the comparison below sees strings of the same shape as those stored.
                        if (Value != null)
                        {
                            value_txt = Value.Text;
                            if (value_txt == "")
                            { continue; }
                        }
                        else if (field_sel == "Timings")
                        {
                            if (opt_sel == "Days")
                            {
                                Xceed.Wpf.Toolkit.CheckComboBox day = UIHelper.FindChild<Xceed.Wpf.Toolkit.CheckComboBox>(cond_canvas, "Day" + i.ToString());
                                int tk = 0;
                                for (; tk < day.SelectedItems.Count;)
                                {
                                    Days d_item = day.SelectedItems[tk] as Days;
                                    value_txt += d_item.Name;
                                    value_txt += ",";
                                    tk++;
                                }
                            }
                            else if (opt_sel == "Active Hours")
                            {
                                value_txt = "From";
                                var start = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "start_time_" + i.ToString());
                                value_txt += start.Value.ToString();
                                value_txt += "To";
                                var end = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "end_time_" + i.ToString());
                                value_txt += end.Value.ToString();
                            }
                        }
                        // A row missing either combo box is skipped.
                        if ((Field == null) || (Optn == null))
                        {
                            continue;
                        }
                        if ((Field.Opacity == 0.2) || (Optn.Opacity == 0.2))
                        {
                            continue;
                        }
                        // Any difference in field, operator or value queues an update, and the
                        // Pre_ values become the WHERE key. For example, a row stored as Timings,
                        // Days, "Mon," and now showing "Mon,Tue," updates the record that matches
                        // the old three values.
                        if ((field_sel != Db_cond_list[i - 1].Field) || (opt_sel != Db_cond_list[i - 1].Operator) || (value_txt != Db_cond_list[i - 1].Value))
                        {
                            Update_sub_rule_list.Add(new Update_Rule_data { New_Field = field_sel, New_Operator = opt_sel, New_Value = value_txt, Pre_Field = Db_cond_list[i - 1].Field, Pre_Operator = Db_cond_list[i - 1].Operator, Pre_Value = Db_cond_list[i - 1].Value });
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
                // Rows numbered above db_rule_num were added in this session. They are inserted as
                // new conditions under the same rules as the new-rule path.
                if (number_of_rule > db_rule_num)
                {
                    // j is reset so the insert loop below starts at the first queued entry.
                    j = 0;

                    for (int i = db_rule_num + 1; i <= number_of_rule; i++)
                    {
                        try
                        {
                            ComboBox Field = UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + i.ToString());
                            ComboBox Optn = UIHelper.FindChild<ComboBox>(cond_canvas, "Optn" + i.ToString());
                            TextBox Value = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + i.ToString());
                            string field_sel = (Field.SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();
                            string opt_sel = (Optn.SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();
                            string value_txt = "";
                            if (Value != null)
                            {
                                value_txt = Value.Text;
                                if (value_txt == "")
                                { continue; }
                            }
                            if ((Field == null) || (Optn == null))
                            {  continue; }
                            if ((Field.Opacity == 0.2) || (Optn.Opacity == 0.2))
                            { continue; }
                                // Uses the same per-operator value formats and skips as the
                                // new-rule path.
                                if (field_sel == "Timings")
                            {
                                if (opt_sel == "Days")
                                {
                                    Xceed.Wpf.Toolkit.CheckComboBox day = UIHelper.FindChild<Xceed.Wpf.Toolkit.CheckComboBox>(cond_canvas, "Day" + i.ToString());
                                    int tk = 0;
                                    if (day.SelectedItems.Count == 0) { continue; }
                                    for (; tk < day.SelectedItems.Count;)
                                    {
                                        Days d_item = day.SelectedItems[tk] as Days;
                                        value_txt += d_item.Name;
                                        value_txt += ",";
                                        tk++;
                                    }
                                    New_sub_rule_list.Add(new Rule_data { Field = field_sel, Operator = opt_sel, Value = value_txt });
                                }
                                else if (opt_sel == "Active Hours")
                                {
                                    value_txt = "From";
                                    var start = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "start_time_" + i.ToString());
                                    value_txt += start.Value.ToString();
                                    value_txt += "To";
                                    var end = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "end_time_" + i.ToString());
                                    value_txt += end.Value.ToString();
                                    if ((start.Value.ToString() == "") || (end.Value.ToString() == ""))
                                    { continue; }
                                    New_sub_rule_list.Add(new Rule_data { Field = field_sel, Operator = opt_sel, Value = value_txt });
                                }
                                else if (opt_sel == "Date Range")
                                {
                                    if (value_txt == "")
                                    { continue; }
                                    New_sub_rule_list.Add(new Rule_data { Field = field_sel, Operator = opt_sel, Value = value_txt });
                                }
                            }
                            else
                            {
                                New_sub_rule_list.Add(new Rule_data { Field = field_sel, Operator = opt_sel, Value = value_txt });
                            }

                        }
                        catch (Exception ex)
                        {

                        }
                    }
                    for (; j < New_sub_rule_list.Count;)
                    {
                        string f = New_sub_rule_list[j].Field;
                        string o = New_sub_rule_list[j].Operator;
                        string v = New_sub_rule_list[j].Value;
                        // New conditions join the existing rule by being inserted under
                        // rule_cond_id.
                        String sql_comm = "INSERT INTO tblRuleConditions ( Id, Field, Operator, Value) VALUES (" + rule_cond_id + " , '" + Sql_text(f) + "' , '" + Sql_text(o) + "' , '" + Sql_text(v) + "' );";
                        log.Info("Rule name " + rule_name_txtbx.Text + " condition " + f + " is added.");
                        database_con.Insert_rule(sql_comm);
                        j++;
                    }
                }
                // Each queued removal deletes the tblRuleConditions rows under db_rule_cond_id
                // whose field, operator and value equal the removed entry. Several identical
                // conditions are deleted together.
                if (Remove_sub_rule_list.Count > 0)
                {
                    for (int i = 0; i < Remove_sub_rule_list.Count;)
                    {
                        string f = Remove_sub_rule_list[i].Field;
                        string o = Remove_sub_rule_list[i].Operator;
                        string v = Remove_sub_rule_list[i].Value;
                        String sql_comm = "DELETE FROM tblRuleConditions where Id = " + db_rule_cond_id + " AND Field =  '" + Sql_text(f) + "' AND Operator='" + Sql_text(o) + "' AND Value= '" + Sql_text(v) + "' ;";
                        database_con.Insert_rule(sql_comm);
                        log.Warn("Rule name " + rule_name_txtbx.Text + " condition " + f + " is deleted.");
                        i++;

                    }
                }

                // Each update finds its target by condition id plus the old field, operator and
                // value, and overwrites all three columns.
                if (Update_sub_rule_list.Count > 0)
                {
                    for (int i = 0; i < Update_sub_rule_list.Count;)
                    {
                        String sql_comm = "UPDATE tblRuleConditions SET Field = '" + Sql_text(Update_sub_rule_list[i].New_Field) + "' , Operator = '" + Sql_text(Update_sub_rule_list[i].New_Operator) + "' , Value= '" + Sql_text(Update_sub_rule_list[i].New_Value) + "' WHERE Id = '" + db_rule_cond_id + "' AND Field = '" + Sql_text(Update_sub_rule_list[i].Pre_Field) + "' AND Operator = '" + Sql_text(Update_sub_rule_list[i].Pre_Operator) + "' AND Value= '" + Sql_text(Update_sub_rule_list[i].Pre_Value) + "' ;";
                        log.Warn("Rule name " + rule_name_txtbx.Text + " condition " + Update_sub_rule_list[i].Pre_Field + " is changed.");
                        database_con.Insert_rule(sql_comm);
                        i++;
                    }
                }

                // HTML and RTF are rewritten only when their change flags are set elsewhere in the
                // window. The text signature is compared directly with the loaded db_sig_txt.
                if (db_sig_html_chng)
                {
                    String condition = htmlEditor.ContentHtml;
                    condition = condition.Replace("'", "''");
                    database_con.Insert_rule("UPDATE tblSignature SET  SigHTML = '" + condition + "' WHERE Id = " + db_sig_tbl_id + " ;");
                    log.Info("Rule name " + rule_name_txtbx.Text + " signature html is changed.");
                }
                if (db_sig_rtf_chng)
                {
                    String condition = rtfhtmlEditor.ContentHtml;
                    condition = condition.Replace("'", "''");
                    database_con.Insert_rule("UPDATE tblSignature SET SigRTF = '" + condition + "'  WHERE Id = " + db_sig_tbl_id + " ;");
                    log.Info("Rule name " + rule_name_txtbx.Text + " signature RTF is changed.");
                }
                if (sig_tab_txtblk.Text != db_sig_txt)
                {
                    // An emptied text signature is not written, so the stored text is kept.
                    if (sig_tab_txtblk.Text != "")
                    {
                        String condition = sig_tab_txtblk.Text;
                        condition = condition.Replace("'", "''");
                        database_con.Insert_rule("UPDATE tblSignature SET SigTEXT= '" + condition + "' WHERE Id = " + db_sig_tbl_id + " ;");
                        log.Info("Rule name " + rule_name_txtbx.Text + " signature text is changed.");
                    }
                }
                // The rule row is found by its pair of condition and signature ids. A blank name
                // is not written.
                if (db_rule_name != rule_name_txtbx.Text)
                {
                    if (rule_name_txtbx.Text != "")
                    {
                        database_con.Insert_rule("UPDATE tblRules SET RuleName = '" + Sql_text(rule_name_txtbx.Text) + "' WHERE tblRuleConditionsId = " + db_rule_cond_id + " AND tblSignatureId = " + db_sig_tbl_id + " ;");
                        log.Info("Rule name " + db_rule_name + " name changed to " + rule_name_txtbx.Text + ".");
                    }
                }
                // Unlike the name, the description is written even when it has been cleared.
                if (db_rule_desc != rule_desc_txtbx.Text)
                {
                    database_con.Insert_rule("UPDATE tblRules SET RuleDesc = '" + Sql_text(rule_desc_txtbx.Text) + "' WHERE tblRuleConditionsId = " + db_rule_cond_id + " AND tblSignatureId = " + db_sig_tbl_id + " ;");
                    log.Info("Description updated from " + db_rule_desc + " to " + rule_desc_txtbx.Text + " Where Rule ID=" + db_rule_cond_id + ".");
                }
                // The enable state is written and logged only when it differs from the loaded
                // value. The stored value is the text of IsChecked, the same form the insert path
                // uses.
                if (db_enable != en_dis_rule.IsChecked)
                {
                    database_con.Insert_rule("UPDATE tblRules SET ENABLE = '" + en_dis_rule.IsChecked.ToString() + "' WHERE tblRuleConditionsId = " + db_rule_cond_id + " AND tblSignatureId = " + db_sig_tbl_id + " ;");
                    if((bool)(en_dis_rule.IsChecked == true))
                    {
                        log.Info("Rule name " + db_rule_name + " is enabled.");
                    }
                    else if ((bool)(en_dis_rule.IsChecked == false))
                    {
                        log.Info("Rule name " + db_rule_name + " is disabled.");
                    }
                }
                // StopProcessing follows the same pattern as Enable.
                if (db_rule_processing != proc_rule.IsChecked)
                {
                    database_con.Insert_rule("UPDATE tblRules SET StopProcessing = '" + proc_rule.IsChecked.ToString() + "' WHERE tblRuleConditionsId = " + db_rule_cond_id + " AND tblSignatureId = " + db_sig_tbl_id + " ;");
                    if ((bool)(proc_rule.IsChecked == true))
                    {
                        log.Info("Rule name " + db_rule_name + " stop processing is enabled.");
                    }
                    else if ((bool)(proc_rule.IsChecked == false))
                    {
                        log.Info("Rule name " + db_rule_name + " stop processing is disabled.");
                    }
                }

                // Every save on the edit path stamps ModifiedBy and DateModified, even when
                // nothing else changed.
                database_con.Insert_rule("UPDATE tblRules SET ModifiedBy = '" + Sql_text(System.Environment.UserName) + "', DateModified =datetime('now','localtime') WHERE tblRuleConditionsId = " + db_rule_cond_id + " AND tblSignatureId = " + db_sig_tbl_id + " ;");
                St_bar_message("Rule updated successfully.");
            }
            // Both paths end here: clear the unsaved-changes flag, record the current tab in
            // main_tab_index, and reload the rule table.
            somethingchanged = false;
            main_tab_index = tab_control.SelectedIndex;
            Refreshtable();
        }
        /// <summary>
        /// Double-clicking a data tag copies its value text to the clipboard. Nothing happens when
        /// nothing is selected.
        /// </summary>
        private void Datatag_list_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (datatag_list.SelectedValue != null)
            { Clipboard.SetText(datatag_list.SelectedValue.ToString()); }
        }

        /// <summary>
        /// Doubles every single quote so text can sit inside a single-quoted SQL literal; it's
        /// becomes it''s. Null gives null, which concatenates as an empty string.
        /// </summary>
        private static string Sql_text(string text)
        {
            return text?.Replace("'", "''");
        }
    }

}
