/*
 * Handles the rule list of the main window: checking a rule reads its row from tblRules, its
 * conditions from tblRuleConditions and its signature or disclaimer from tblSignature into the
 * editor tabs, and typing in the search box rebuilds the list from rules whose condition ids
 * appear in the search results. The handlers share window state. prechkd is the checkbox of the
 * selected rule, and its Tag (a Rule_list) carries the ids the priority buttons use, while
 * rule_cond_id and sig_tbl_id, set on selection, identify the rule for Delete. somethingchanged
 * marks unsaved edits, and selecting another rule or starting a new one asks before discarding
 * them. Condition rows are laid out on cond_canvas 35 units apart, tracked by canvas_top,
 * number_of_rule and db_rule_num.
 */
using ExSignLib;
using ExSignRules.Classes;
using log4net;
using Microsoft.Exchange.WebServices.Data;
using Smith.WPF.HtmlEditor;
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xaml;
using System.DirectoryServices;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Windows.Markup;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loads the checked rule into the editor. With no pending edits it loads at once. With
        /// pending edits and a different checkbox it asks first, and on No it puts the check back
        /// on the previous selection. Checking the already selected box while edits are pending
        /// falls through both branches and does nothing.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!somethingchanged)
            {
                Copy_rule.Visibility = Visibility.Visible;
                Dashboard_grid.Visibility = Visibility.Collapsed;
                Dashboard_txt.Visibility = Visibility.Collapsed;
                // Resets the rule name box to a one-unit border with a fixed brush, replacing
                // whatever border it had.
                rule_name_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
                SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFABADB3"));
                rule_name_txtbx.BorderBrush = b;
                tab_control.SelectedIndex = 0;
                sig_tab.SelectedIndex = 0;
                // The condition lists read from the database are emptied, so the rows added below
                // are the only loaded conditions for this rule.
                Db_cond_list.Clear();
                Db_exc_list.Clear();
                
                // An existing rule opens with every tab header clickable and without Next/Previous
                // stepping; Save starts dimmed and unclickable until something changes.
                Next_tab.Visibility = Visibility.Collapsed;
                Pre_tab.Visibility = Visibility.Collapsed;
                tab_name.IsHitTestVisible = true;
                tab_cond.IsHitTestVisible = true;
                tab_sig.IsHitTestVisible = true;
                tab_cond.IsHitTestVisible = true;
                Save_tab.Visibility = Visibility.Visible;
                Save_tab.Opacity = 0.2;
                Save_tab.IsHitTestVisible = false;
                tab_control.Visibility = Visibility.Visible;

                CheckBox val = (CheckBox)sender;
                // The checked box becomes the current selection and is disabled, so clicking it
                // again cannot uncheck it; other handlers read its Tag.
                prechkd = (CheckBox)sender;
                prechkd.IsEnabled = false;

                // The list adds a placeholder entry with one of these captions when there are no
                // rules or no search results. Its Tag holds no real ids, so the method returns
                // before reading any tables.
                if (val.Content.ToString() == "No record found." || val.Content.ToString() == "No record found in search.")
                {
                    new_rule_unchkd = true;
                    no_rule.Visibility = Visibility.Visible;
                    Pr_Down.Visibility = Visibility.Collapsed;
                    Pr_Up.Visibility = Visibility.Collapsed;
                    // For the placeholder the editor tabs and the rule buttons are hidden, leaving
                    // only the no-rule message.
                    tab_control.Visibility = Visibility.Collapsed;
                    Save_tab.Visibility = Visibility.Collapsed;
                    no_rule.Visibility = Visibility.Visible;
                    Delete.Visibility = Visibility.Collapsed;
                    Dashboard_txt.Visibility = Visibility.Collapsed;
                    return;
                }
                else
                {
                    new_rule_unchkd = false;
                    Pr_Down.Visibility = Visibility.Visible;
                    Pr_Up.Visibility = Visibility.Visible;
                    Delete.Visibility = Visibility.Visible;
                    no_rule.Visibility = Visibility.Collapsed;
                    // Condition and exception layout restarts at 65. Each loaded row adds 35
                    // before it is drawn, so the first row lands at 100.
                    cond_canvas.Children.Clear();
                    canvas_top = 65;
                    db_rule_num = 0;
                    number_of_rule = 0;

                    exc_canvas_top = 65;
                    exc_db_rule_num = 0;
                    exc_number_of_rule = 0;

                    sig_tab_txtblk.Text = "";
                    htmlEditor.ContentHtml = "";
                    rtfhtmlEditor.ContentHtml = "";
                    Delete.Opacity = 1;
                    Delete.IsHitTestVisible = true;
                    Copy_rule.Opacity = 1;
                    Copy_rule.IsHitTestVisible = true;

                    Pr_Down.Opacity = 1;
                    Pr_Down.IsHitTestVisible = true;
                    Pr_Up.Opacity = 1;
                    Pr_Up.IsHitTestVisible = true;

                    // The undo history is cleared, so undo in the editors cannot step back into
                    // the previous rule's signature.
                    if (htmlEditor.Document != null)
                    {
                        htmlEditor.Document.ClearUndoBuffer();
                    }
                    if (rtfhtmlEditor.Document != null)
                    {
                        rtfhtmlEditor.Document.ClearUndoBuffer();
                    }

                    // The Tag holds the condition and signature ids that together pick the rule
                    // row; rule_cond_id and sig_tbl_id keep them for Delete_Click.
                    Rule_list rule = val.Tag as Rule_list;
                    rule_cond_id = rule.Rule_cond_id;
                    sig_tbl_id = rule.Sig_tb_ID;

                    string rule_query = "SELECT * FROM tblRules where tblRuleConditionsId = " + rule.Rule_cond_id + " and tblSignatureId = " + rule.Sig_tb_ID;
                    DataTable dt1 = Classes.database_con.Reading_table(rule_query);


                    int ij;
                    // If several rows match, each pass overwrites the controls, so the last row's
                    // values remain.
                    if (dt1.Rows.Count > 0)
                    {
                        for (ij = 0; ij < dt1.Rows.Count; ij++)
                        {

                            // Columns used: 0 name, 3 description, 4 enabled flag, 7 and 8 creator
                            // and modifier, 9 and 10 the text shown after "on", 11 processing
                            // flag, 12 rule type. The db_ fields keep the loaded values beside the
                            // editable controls.
                            rule_name_txtbx.Text = dt1.Rows[ij][0].ToString();
                            db_rule_name = rule_name_txtbx.Text;
                            rule_name = rule_name_txtbx.Text;

                            rule_desc_txtbx.Text = dt1.Rows[ij][3].ToString();
                            db_rule_desc = rule_desc_txtbx.Text;

                            // Convert.ToBoolean on text accepts only "True" or "False", in any
                            // case and with surrounding whitespace, and throws FormatException for
                            // anything else, such as "1".
                            en_dis_rule.IsChecked = Convert.ToBoolean(dt1.Rows[ij][4].ToString());
                            db_enable = Convert.ToBoolean(dt1.Rows[ij][4].ToString());


                            Createdby.Visibility = Visibility.Visible;
                            Modifiedby.Visibility = Visibility.Visible;
                            Createdby.Text = "Rule created by " + dt1.Rows[ij][7].ToString().ToUpper() + " on " + dt1.Rows[ij][9].ToString();
                            Modifiedby.Text = "Last modified by " + dt1.Rows[ij][8].ToString().ToUpper() + " on " + dt1.Rows[ij][10].ToString();

                            proc_rule.IsChecked = Convert.ToBoolean(dt1.Rows[ij][11].ToString());
                            db_rule_processing = Convert.ToBoolean(dt1.Rows[ij][11].ToString());

                            // Only the exact text "Signature" shows the template loader and names
                            // the tab Signature. Any other type, including an empty one, is shown
                            // as a disclaimer.
                            if (dt1.Rows[ij][12].ToString() == "Signature")
                            {
                                load_template.Visibility = Visibility.Visible;
                                tab_sig.Header = "Signature";


                            }
                            else
                            {
                                load_template.Visibility = Visibility.Collapsed;
                                tab_sig.Header = "Disclaimer";
                            }



                        }
                    }

                    // Every row with this Id is one condition, and the rows are drawn in the order
                    // returned.
                    string query = "SELECT * FROM tblRuleConditions where Id = " + rule.Rule_cond_id;
                    db_rule_cond_id = rule.Rule_cond_id;
                    DataTable dt = Classes.database_con.Reading_table(query);
                    int i = 0;
                    if (dt.Rows.Count > 0)
                    {
                        for (i = 0; i < dt.Rows.Count; i++)
                        {
                            // Each row moves canvas_top down 35 before drawing and increments both
                            // counters. With two conditions the rows sit at 100 and 135, and the
                            // new-condition button ends at 170.
                            canvas_top = canvas_top + 35;
                            number_of_rule += 1;
                            db_rule_num += 1;


                            // Db_cond_list mirrors the drawn rows with field (column 1), operator
                            // (column 2) and value (column 3).
                            Db_cond_list.Add(new Classes.Rule_data()
                            {
                                Field = dt.Rows[i][1].ToString(),
                                Operator = dt.Rows[i][2].ToString(),
                                Value = dt.Rows[i][3].ToString()

                            });
                            Db_sub_rule_field(dt.Rows[i][1].ToString(), canvas_top, number_of_rule, cond_canvas);
                            // A "Timings" field gets the timing controls; every other field gets
                            // the generic operator and value controls.
                            if (dt.Rows[i][1].ToString() == "Timings")
                            {
                                Db_sub_rule_timing(dt.Rows[i][1].ToString(), dt.Rows[i][2].ToString(), dt.Rows[i][3].ToString(), canvas_top, number_of_rule, cond_canvas);
                            }
                            else
                            {
                                Db_sub_rule_optn(dt.Rows[i][1].ToString(), dt.Rows[i][2].ToString(), dt.Rows[i][3].ToString(), canvas_top, number_of_rule, cond_canvas);

                            }
                            new_rule_cond.Margin = new Thickness(10, (canvas_top + 35), 0, 0);

                        }
                    }
                    else
                    {
                        // With no conditions, the new-condition button goes to 100, directly under
                        // the start position.
                        new_rule_cond.Margin = new Thickness(10, (canvas_top + 35), 0, 0);
                    }




                    // Column 1 goes to htmlEditor and column 0 to rtfhtmlEditor, and column 3 is
                    // appended to the text block. With several rows the editors keep the last row,
                    // while the text block collects every row.
                    string sig_query = "SELECT * FROM tblSignature where Id = " + rule.Sig_tb_ID;
                    db_sig_tbl_id = rule.Sig_tb_ID;
                    DataTable dt2 = Classes.database_con.Reading_table(sig_query);
                    int k = 0;
                    if (dt2.Rows.Count > 0)
                    {
                        for (k = 0; k < dt2.Rows.Count; k++)
                        {
                            htmlEditor.ContentHtml = dt2.Rows[k][1].ToString();
                            rtfhtmlEditor.ContentHtml = dt2.Rows[k][0].ToString();
                            sig_tab_txtblk.Text += dt2.Rows[k][3].ToString();
                            db_sig_txt = dt2.Rows[k][3].ToString();

                        }
                    }

                }

            }
            else if (somethingchanged && prechkd != (CheckBox)sender)
            {
                // A different rule was checked while edits are pending, so the user decides
                // whether to drop them.
                MessageBoxResult result = MessageBox.Show("Changes are not saved yet. Are you sure you want to continue?", "Warning", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    // On Yes, the same load as in the first branch runs. somethingchanged is
                    // cleared, so the next selection loads without a prompt.
                    Copy_rule.Visibility = Visibility.Visible;
                    Dashboard_grid.Visibility = Visibility.Collapsed;
                    Dashboard_txt.Visibility = Visibility.Collapsed;
                    somethingchanged = false;
                    Next_tab.Visibility = Visibility.Visible;
                    Pre_tab.Visibility = Visibility.Visible;
                    Save_tab.Visibility = Visibility.Visible;
                    Save_tab.Opacity = 0.2;
                    tab_control.SelectedIndex = 0;
                    sig_tab.SelectedIndex = 0;
                    tab_control.Visibility = Visibility.Visible;
                    Db_cond_list.Clear();

                    tab_control.SelectedIndex = 0;
                    Db_cond_list.Clear();

                    Next_tab.Visibility = Visibility.Collapsed;
                    Pre_tab.Visibility = Visibility.Collapsed;
                    tab_name.IsHitTestVisible = true;
                    tab_cond.IsHitTestVisible = true;
                    tab_sig.IsHitTestVisible = true;
                    tab_cond.IsHitTestVisible = true;

                    // Only here does prechkd move to the new checkbox. On No it still refers to
                    // the old one, which the No branch re-checks.
                    prechkd = (CheckBox)sender;
                    prechkd.IsEnabled = false;
                    Save_tab.Visibility = Visibility.Visible;
                    Save_tab.Opacity = 0.2;
                    Save_tab.IsHitTestVisible = false;
                    tab_control.Visibility = Visibility.Visible;

                    CheckBox val = (CheckBox)sender;
                    cond_canvas.Children.Clear();
                    canvas_top = 65;
                    db_rule_num = 0;
                    number_of_rule = 0;

                    exc_canvas_top = 65;
                    exc_db_rule_num = 0;
                    exc_number_of_rule = 0;

                    new_rule_unchkd = false;
                    sig_tab_txtblk.Text = "";
                    htmlEditor.ContentHtml = "";
                    rtfhtmlEditor.ContentHtml = "";
                    Pr_Down.Visibility = Visibility.Visible;
                    Pr_Up.Visibility = Visibility.Visible;
                    Delete.Opacity = 1;
                    Delete.IsHitTestVisible = true;

                    if (htmlEditor.Document != null)
                    {
                        htmlEditor.Document.ClearUndoBuffer();
                    }
                    if (rtfhtmlEditor.Document != null)
                    {
                        rtfhtmlEditor.Document.ClearUndoBuffer();
                    }

                    Rule_list rule = val.Tag as Rule_list;
                    rule_cond_id = rule.Rule_cond_id;
                    sig_tbl_id = rule.Sig_tb_ID;

                    string rule_query = "SELECT * FROM tblRules where tblRuleConditionsId = " + rule.Rule_cond_id + " and tblSignatureId = " + rule.Sig_tb_ID;
                    DataTable dt1 = Classes.database_con.Reading_table(rule_query);


                    int ij;
                    if (dt1.Rows.Count > 0)
                    {
                        for (ij = 0; ij < dt1.Rows.Count; ij++)
                        {

                            rule_name_txtbx.Text = dt1.Rows[ij][0].ToString();
                            db_rule_name = rule_name_txtbx.Text;
                            rule_name = rule_name_txtbx.Text;

                            rule_desc_txtbx.Text = dt1.Rows[ij][3].ToString();
                            db_rule_desc = rule_desc_txtbx.Text;

                            // The enable checkbox is made fully opaque and clickable before its
                            // loaded value is set.
                            en_dis_rule.Opacity = 1;
                            en_dis_rule.IsHitTestVisible = true;
                            en_dis_rule.IsChecked = Convert.ToBoolean(dt1.Rows[ij][4].ToString());
                            db_enable = Convert.ToBoolean(dt1.Rows[ij][4].ToString());

                            Createdby.Visibility = Visibility.Visible;
                            Modifiedby.Visibility = Visibility.Visible;
                            Createdby.Text = "Rule created by " + dt1.Rows[ij][7].ToString().ToUpper() + " on " + dt1.Rows[ij][9].ToString();
                            Modifiedby.Text = "Last modified by " + dt1.Rows[ij][8].ToString().ToUpper() + " on " + dt1.Rows[ij][10].ToString();

                            proc_rule.IsChecked = Convert.ToBoolean(dt1.Rows[ij][11].ToString());
                            db_rule_processing = Convert.ToBoolean(dt1.Rows[ij][11].ToString());

                            if (dt1.Rows[ij][12].ToString() == "Signature")
                            {
                                load_template.Visibility = Visibility.Visible;
                                tab_sig.Header = "Signature";


                            }
                            else
                            {
                                load_template.Visibility = Visibility.Collapsed;
                                tab_sig.Header = "Disclaimer";
                            }

                        }
                    }


                    string query = "SELECT * FROM tblRuleConditions where Id = " + rule.Rule_cond_id;
                    db_rule_cond_id = rule.Rule_cond_id;
                    DataTable dt = Classes.database_con.Reading_table(query);
                    int i = 0;
                    // As in the first branch, a rule with no conditions gets the new-condition
                    // button right under the start position.
                    if (dt.Rows.Count > 0)
                    {
                        for (i = 0; i < dt.Rows.Count; i++)
                        {
                            canvas_top = canvas_top + 35;
                            number_of_rule += 1;
                            db_rule_num += 1;


                            Db_cond_list.Add(new Classes.Rule_data()
                            {
                                Field = dt.Rows[i][1].ToString(),
                                Operator = dt.Rows[i][2].ToString(),
                                Value = dt.Rows[i][3].ToString()

                            });
                            // Rows are drawn and recorded exactly as in the first branch, 35 units
                            // apart from 100.
                            Db_sub_rule_field(dt.Rows[i][1].ToString(), canvas_top, number_of_rule, cond_canvas);
                            if (dt.Rows[i][1].ToString() == "Timings")
                            {
                                Db_sub_rule_timing(dt.Rows[i][1].ToString(), dt.Rows[i][2].ToString(), dt.Rows[i][3].ToString(), canvas_top, number_of_rule, cond_canvas);
                            }
                            else
                            {
                                Db_sub_rule_optn(dt.Rows[i][1].ToString(), dt.Rows[i][2].ToString(), dt.Rows[i][3].ToString(), canvas_top, number_of_rule, cond_canvas);

                            }
                            new_rule_cond.Margin = new Thickness(10, (canvas_top + 35), 0, 0);

                        }
                    }
                    else
                    {
                        new_rule_cond.Margin = new Thickness(10, (canvas_top + 35), 0, 0);
                    }



                    string sig_query = "SELECT * FROM tblSignature where Id = " + rule.Sig_tb_ID;
                    db_sig_tbl_id = rule.Sig_tb_ID;
                    DataTable dt2 = Classes.database_con.Reading_table(sig_query);
                    int k = 0;
                    if (dt2.Rows.Count > 0)
                    {
                        for (k = 0; k < dt2.Rows.Count; k++)
                        {
                            // This branch also records the loaded HTML and RTF in db_sig_html and
                            // db_sig_rtf, read back from the editors after assignment.
                            htmlEditor.ContentHtml = dt2.Rows[k][1].ToString();
                            db_sig_html = htmlEditor.ContentHtml;
                            rtfhtmlEditor.ContentHtml = dt2.Rows[k][0].ToString();
                            db_sig_rtf = rtfhtmlEditor.ContentHtml;
                            sig_tab_txtblk.Text += dt2.Rows[k][3].ToString();
                            db_sig_txt = dt2.Rows[k][3].ToString();

                        }
                    }
                }
                else if (result == MessageBoxResult.No)
                {
                    // The check returns to the rule that still holds the unsaved edits. If this
                    // raises the handler again, sender equals prechkd while somethingchanged is
                    // true, so neither branch runs.
                    prechkd.IsChecked = true;
                }

            }

        }
        /// <summary>
        /// Rebuilds the rule list from the search text. Rules stay in priority order and are kept
        /// only where their condition id appears in column 0 of the search results.
        /// </summary>
        private void Srch_txtbx_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A non-empty box shows the clear button. An empty box hides it and calls
            // Refreshtable, and the search below still runs with the empty text.
            if (srch_txtbx.Text != "")
            {
                Srchdelbtn.Visibility = Visibility.Visible;
            }

            else if (srch_txtbx.Text == "")
            {
                Srchdelbtn.Visibility = Visibility.Collapsed;
                Refreshtable();
            }

            // Duplicate rows are removed only when rows came back. An empty table is left as it is
            // and leads to the placeholder below.
            DataTable dt = Classes.database_con.Searching(srch_txtbx.Text);
            if (dt.Rows.Count > 0)
            {
                dt = Classes.database_con.RemoveDuplicateRows(dt);
            }


            // Any open edit is dropped without a prompt: somethingchanged is cleared and the
            // editor is hidden and blanked.
            somethingchanged = false;
            tab_control.Visibility = Visibility.Collapsed;

            Next_tab.Visibility = Visibility.Collapsed;
            Pre_tab.Visibility = Visibility.Collapsed;
            Save_tab.Visibility = Visibility.Collapsed;
            tab_control.SelectedIndex = 0;
            htmlEditor.ContentHtml = "";
            rtfhtmlEditor.ContentHtml = "";
            rule_name_txtbx.Text = "";
            rule_desc_txtbx.Text = "";
            cond_canvas.Children.Clear();
            canvas_top = 35;
            db_rule_num = 0;
            number_of_rule = 0;
            sig_tab_txtblk.Text = "";

            tab_control.SelectedIndex = 0;

            // The list and the pending removed, new and updated sub-rule lists are emptied, so no
            // edit from an earlier rule carries over.
            Rule_listbox_list.Clear();

            // Setting ItemsSource to null and assigning the list again at the end makes the list
            // control re-read the collection.
            Rules_list.ItemsSource = null;

            Remove_sub_rule_list.Clear();
            New_sub_rule_list.Clear();
            Update_sub_rule_list.Clear();
            Db_cond_list.Clear();
            tab_control.Visibility = Visibility.Collapsed;

            Classes.database_con.ConTest();

            // Only rules not marked deleted are read, ascending by Priority. List order is
            // therefore priority order, which Pr_Up and Pr_Down rely on when they swap with a
            // neighbour.
            DataTable dt1 = Classes.database_con.Reading_table("SELECT * FROM tblRules where IsDeleted IS false ORDER BY Priority ASC");
            int j;
            if (dt1.Rows.Count > 0)
            {
                for (j = 0; j < dt1.Rows.Count; j++)
                {
                    // Columns used: 0 name, 1 signature id, 2 condition id, 6 priority, 12 type.
                    string rulename = dt1.Rows[j][0].ToString();
                    string tbl_sig_ID = dt1.Rows[j][1].ToString();
                    string tbl_rule_cond_ID = dt1.Rows[j][2].ToString();
                    string priority_num = dt1.Rows[j][6].ToString();
                    string rule_type = dt1.Rows[j][12].ToString();

                    String imgpath = "";

                    // The enabled column picks the icon. A value other than exactly "True" or
                    // "False" leaves the path empty.
                    if (dt1.Rows[j][4].ToString() == "True")
                    {
                        imgpath = "Resources/Images/enable.png";
                    }
                    else if (dt1.Rows[j][4].ToString() == "False")
                    {
                        imgpath = "Resources/Images/disable.png";
                    }

                    // A rule is added once for each search row whose column 0 equals its condition
                    // id. For example, two distinct result rows both holding id "7" add that rule
                    // twice.
                    if (dt.Rows.Count > 0)
                    {
                        for (int k = 0; k < dt.Rows.Count; k++)
                        {

                            if (dt.Rows[k][0].ToString() == tbl_rule_cond_ID)
                            {
                                Rule_listbox_list.Add(new Rule_list { Rule_Name = rulename, Sig_tb_ID = tbl_sig_ID, Rule_cond_id = tbl_rule_cond_ID, Source_path = imgpath, Rule_priority = priority_num, Type = rule_type });
                            }
                        }
                    }

                    else
                    {
                        // With no search hits, one placeholder is added on the first rule and the
                        // loop stops. Its caption is the text CheckBox_Checked tests for, and its
                        // other fields hold text rather than ids. When tblRules has no undeleted
                        // rows, the list stays empty instead.
                        rulename = "No record found in search.";
                        tbl_sig_ID = "No rule exists right now.";
                        tbl_rule_cond_ID = "No rule exists right now.";
                        priority_num = "0";
                        imgpath = "No rule exists right now.";
                        rule_type = "";
                        tab_control.Visibility = Visibility.Collapsed;
                        Rule_listbox_list.Add(new Rule_list { Rule_Name = rulename, Sig_tb_ID = tbl_sig_ID, Rule_cond_id = tbl_rule_cond_ID, Source_path = imgpath, Rule_priority = priority_num, Type = rule_type });
                        break;
                    }
                }
            }


            // The rebuilt collection is handed back to the list control, which shows it in
            // priority order.
            Rules_list.ItemsSource = Rule_listbox_list;
        }
        /// <summary>
        /// Shows a status message for two seconds and then blanks the bar. The await resumes on the
        /// UI thread, so the text can be set directly. If a second call comes within the two
        /// seconds, the first call's delay ends first and blanks the newer message early.
        /// </summary>
        public async void St_bar_message(String msg)
        {
            stbar_txtblk.Text = msg;
            await System.Threading.Tasks.Task.Delay(2000);
            stbar_txtblk.Text = "";
        }

        private void HtmlEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {


        }

        private void RtfhtmlEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {


        }

        /// <summary>
        /// Starts entering a new rule. Pending edits are confirmed first, and on No nothing
        /// changes. Both paths then set the defaults, lock the tabs into Next/Previous stepping and
        /// draw the first condition row with its remove button.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e)
        {
            if (somethingchanged)
            {
                if (MessageBox.Show("Changes are not saved yet. Are you sure you want to continue?", "Warning", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // A new rule starts enabled with the processing box cleared, and
                    // new_rule_clicked marks new-rule mode.
                    Dashboard_grid.Visibility = Visibility.Collapsed;
                    sig_tab.SelectedIndex = 0;
                    en_dis_rule.IsChecked = true;
                    proc_rule.IsChecked = false;
                    new_rule_clicked = true;

                    // Closes the popup found under the name PART_Popup; the code expects one to
                    // exist in the window's tree.
                    Popup thepopup = UIHelper.FindChild<Popup>(this, "PART_Popup");
                    thepopup.IsOpen = false;



                    // The header follows Sig_chkbx. Only a checked box gives Signature; unchecked
                    // or indeterminate gives Disclaimer.
                    if (Sig_chkbx.IsChecked == true)
                    {
                        tab_sig.Header = "Signature";
                    }
                    else
                    {
                        tab_sig.Header = "Disclaimer";
                    }


                    Createdby.Visibility = Visibility.Collapsed;
                    Modifiedby.Visibility = Visibility.Collapsed;

                    // Clearing the stored condition id and prechkd's Tag cuts the link to the
                    // selected rule, so Pr_Up and Pr_Down, which test the Tag, do nothing until a
                    // rule is checked again. prechkd must already refer to a checkbox here.
                    new_rule_unchkd = true;
                    temp_value.Rule_cond_id = null;
                    prechkd.Tag = null;
                    Refreshtable();

                    // Stepping mode: only Next is usable at first, Previous is dimmed, Save is
                    // hidden, and the tab headers ignore clicks, so the tabs are reached through
                    // Next and Previous.
                    Next_tab.Visibility = Visibility.Visible;
                    Next_tab.IsHitTestVisible = true;
                    Pre_tab.Visibility = Visibility.Visible;
                    Save_tab.Visibility = Visibility.Collapsed;
                    Save_tab.Opacity = 0.2;
                    Save_tab.IsHitTestVisible = false;
                    tab_control.SelectedIndex = 0;
                    tab_control.Visibility = Visibility.Visible;
                    Pre_tab.Opacity = 0.2;
                    Pre_tab.IsHitTestVisible = false;
                    tab_name.IsHitTestVisible = false;
                    tab_cond.IsHitTestVisible = false;
                    tab_sig.IsHitTestVisible = false;
                    tab_cond.IsHitTestVisible = false;

                    // The first row is placed at 100 as row 1, with the new-condition button 35
                    // below at 135. These are the same spots a loaded rule with one condition
                    // uses.
                    canvas_top = 100;
                    number_of_rule = 1;


                    new_rule_cond.Margin = new Thickness(10, (canvas_top + 35), 0, 0);
                    Add_sub_rule_fld(cond_canvas);
                    Button button = new Button();

                    // The button name carries the row number, giving Rmv_rule_Btn1 here. The
                    // button sits at left 647 on the same top as its row.
                    button.Name = ("Rmv_rule_Btn" + number_of_rule.ToString());
                    button.Click += new RoutedEventHandler(RmvBtn_Click);
                    SolidColorBrush bt = new SolidColorBrush(Color.FromRgb(209, 26, 42));
                    button.Background = bt;

                    BitmapImage cross_img = new BitmapImage(new Uri("Resources/Images/cross-24x24.png", UriKind.Relative));
                    Image img = new Image();
                    img.Source = cross_img;
                    img.Stretch = Stretch.Fill;
                    button.Content = img;
                    button.Width = 110;
                    button.Height = 22;

                    cond_canvas.Children.Add(button);
                    Canvas.SetLeft(button, 647);
                    Canvas.SetTop(button, canvas_top);
                    // The prompt has been answered, so the new form starts with no pending
                    // changes.
                    somethingchanged = false;
                    rule_name_txtbx.Focus();


                }
            }
            else if (!somethingchanged)
            {

                // Without pending edits the new-rule setup runs directly, with no prompt.
                Dashboard_grid.Visibility = Visibility.Collapsed;
                sig_tab.SelectedIndex = 0;
                en_dis_rule.IsChecked = true;
                proc_rule.IsChecked = false;
                new_rule_clicked = true;

                Popup thepopup = UIHelper.FindChild<Popup>(this, "PART_Popup");
                thepopup.IsOpen = false;



                if (Sig_chkbx.IsChecked == true)
                {
                    tab_sig.Header = "Signature";
                }
                else
                {
                    tab_sig.Header = "Disclaimer";
                }


                Createdby.Visibility = Visibility.Collapsed;
                Modifiedby.Visibility = Visibility.Collapsed;

                new_rule_unchkd = true;
                temp_value.Rule_cond_id = null;
                prechkd.Tag = null;
                Refreshtable();

                Next_tab.Visibility = Visibility.Visible;
                Next_tab.IsHitTestVisible = true;
                Pre_tab.Visibility = Visibility.Visible;
                Save_tab.Visibility = Visibility.Collapsed;
                Save_tab.Opacity = 0.2;
                Save_tab.IsHitTestVisible = false;
                tab_control.SelectedIndex = 0;
                tab_control.Visibility = Visibility.Visible;
                Pre_tab.Opacity = 0.2;
                Pre_tab.IsHitTestVisible = false;
                tab_name.IsHitTestVisible = false;
                tab_cond.IsHitTestVisible = false;
                tab_sig.IsHitTestVisible = false;
                tab_cond.IsHitTestVisible = false;

                // Row 1 again goes at 100, with the new-condition button at 135.
                canvas_top = 100;
                number_of_rule = 1;

                new_rule_cond.Margin = new Thickness(10, (canvas_top + 35), 0, 0);
                Add_sub_rule_fld(cond_canvas);
                Button button = new Button();
                // As in the other branch, the name ties the button to row 1.
                button.Name = ("Rmv_rule_Btn" + number_of_rule.ToString());
                button.Click += new RoutedEventHandler(RmvBtn_Click);
                SolidColorBrush bt = new SolidColorBrush(Color.FromRgb(209, 26, 42));
                button.Background = bt;

                BitmapImage cross_img = new BitmapImage(new Uri("Resources/Images/cross-24x24.png", UriKind.Relative));
                Image img = new Image();
                img.Source = cross_img;
                img.Stretch = Stretch.Fill;
                button.Content = img;
                button.Width = 20;
                button.Height = 20;

                cond_canvas.Children.Add(button);
                Canvas.SetLeft(button, 647);
                Canvas.SetTop(button, canvas_top);
                rule_name_txtbx.Focus();



            }

        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Marks the selected rule deleted after confirmation. The row is picked by the
        /// rule_cond_id and sig_tbl_id stored when the rule was checked. It stays in tblRules with
        /// IsDeleted set, and the list query skips it.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {

            MessageBoxResult r = MessageBox.Show("Are you sure you want to delete the selected rule?", "Warning", MessageBoxButton.YesNo);
            if (r == MessageBoxResult.Yes)
            {
                // Both ids are needed because the rule row is identified by its condition id
                // together with its signature id.
                Classes.database_con.Insert_rule("UPDATE tblRules SET IsDeleted = true where tblRuleConditionsId = '" + rule_cond_id + "' AND tblSignatureId = '" + sig_tbl_id + "' ;");
                log.Warn("Rule name " + rule_name_txtbx.Text + " is deleted");
                St_bar_message("Rule deleted successfully.");
                // The selection link is cleared so the priority buttons cannot act on the deleted
                // rule.
                prechkd.Tag = null;
                temp_value.Rule_cond_id = null;
                Rules_list.SelectedIndex = 0;
            }

            // Refreshtable runs whether or not the deletion was confirmed.
            Refreshtable();


        }


        /// <summary>
        /// Moves the selected rule one place down by swapping its priority number with the next
        /// entry in the list. Because the list is in ascending priority order, the two rules trade
        /// places. On the last entry nothing happens.
        /// </summary>
        private void Pr_Down_Click(object sender, RoutedEventArgs e)
        {
            if (prechkd.Tag != null)
            {
                // The current tab index is kept in main_tab_index before the list is rebuilt.
                main_tab_index = tab_control.SelectedIndex;

                int priority_num1, priority_num2;
                Rule_list rule = prechkd.Tag as Rule_list;
                priority_num1 = Convert.ToInt32(rule.Rule_priority);
                string cond_id1 = rule.Rule_cond_id;

                for (int i = 0; i < Rule_listbox_list.Count; i++)
                {
                    // The selected rule is found by both priority and condition id, matching how
                    // the updates below pick rows.
                    if (priority_num1 == Convert.ToInt32(Rule_listbox_list[i].Rule_priority) && cond_id1 == Rule_listbox_list[i].Rule_cond_id)
                    {
                        if (i < Rule_listbox_list.Count - 1)
                        {
                            priority_num2 = Convert.ToInt32(Rule_listbox_list[i + 1].Rule_priority);
                            string cond_id2 = Rule_listbox_list[i + 1].Rule_cond_id;
                            // The Tag gets the new priority, so a repeated click finds the rule at
                            // its new position in the rebuilt list.
                            rule.Rule_priority = priority_num2.ToString();
                            prechkd.Tag = rule;

                            // Example: the selected rule with condition id 7 has priority 3, and
                            // the next rule with id 9 has priority 5. The first update moves 7
                            // from 3 to 5, and the second moves 9 from 5 to 3. Each WHERE also
                            // tests the old priority, so only the row still holding that number
                            // changes.
                            Classes.database_con.Insert_rule("UPDATE tblRules SET Priority = '" + priority_num2.ToString() + "' WHERE tblRuleConditionsId = '" + cond_id1 + "' AND Priority = '" + priority_num1.ToString() + "' ;");
                            Classes.database_con.Insert_rule("UPDATE tblRules SET Priority = '" + priority_num1.ToString() + "' WHERE tblRuleConditionsId = '" + cond_id2 + "' AND Priority = '" + priority_num2.ToString() + "' ;");

                            Refreshtable();

                        }

                        break;
                    }
                }
            }

        }

        /// <summary>
        /// Moves the selected rule one place up by swapping its priority number with the previous
        /// entry in the list. On the first entry nothing happens.
        /// </summary>
        private void Pr_Up_Click(object sender, RoutedEventArgs e)
        {
            if (prechkd.Tag != null)
            {
                // The current tab index is kept in main_tab_index before the list is rebuilt.
                main_tab_index = tab_control.SelectedIndex;

                int priority_num1, priority_num2;
                Rule_list rule = prechkd.Tag as Rule_list;
                priority_num1 = Convert.ToInt32(rule.Rule_priority);
                string cond_id1 = rule.Rule_cond_id;

                for (int i = 0; i < Rule_listbox_list.Count; i++)
                {
                    if (priority_num1 == Convert.ToInt32(Rule_listbox_list[i].Rule_priority) && cond_id1 == Rule_listbox_list[i].Rule_cond_id)
                    {
                        if (i > 0)
                        {
                            // Example: the selected rule with id 9 has priority 5, and the entry
                            // above with id 7 has priority 3. Id 9 gets 3, then id 7 gets 5, and
                            // the Tag now holds 3 for the next click.
                            priority_num2 = Convert.ToInt32(Rule_listbox_list[i - 1].Rule_priority);
                            string cond_id2 = Rule_listbox_list[i - 1].Rule_cond_id;
                            rule.Rule_priority = priority_num2.ToString();
                            prechkd.Tag = rule;

                            Classes.database_con.Insert_rule("UPDATE tblRules SET Priority = '" + priority_num2.ToString() + "' WHERE tblRuleConditionsId = '" + cond_id1 + "' AND Priority = '" + priority_num1.ToString() + "' ;");
                            Classes.database_con.Insert_rule("UPDATE tblRules SET Priority = '" + priority_num1.ToString() + "' WHERE tblRuleConditionsId = '" + cond_id2 + "' AND Priority = '" + priority_num2.ToString() + "' ;");

                            Refreshtable();

                        }

                        break;
                    }
                }
            }




        }
    }



}
