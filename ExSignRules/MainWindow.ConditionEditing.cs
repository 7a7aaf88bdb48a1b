/*
 * Edits the rows of conditions laid out on cond_canvas, where each row's controls share a numeric
 * suffix (Field3, Optn3, Value3, Rmv_rule_Btn3) and every handler finds its row by parsing that
 * suffix from the sender's name. Rows numbered up to db_rule_num map to Db_cond_list entries, and
 * higher ones are new. Saving, updating and removing a row record the change in New_sub_rule_list,
 * Update_sub_rule_list or Remove_sub_rule_list. For an existing row, Update_Rule_Click must run
 * before its save so that an update entry exists to fill. Most edits set somethingchanged and
 * enable Save_tab.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ExSignLib;
using Microsoft.Exchange.WebServices.Data;
using log4net;
using log4net.Appender;
using Xceed.Wpf.Toolkit;
using System.Windows.Input;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Data;
using System.Security.Cryptography;
using Smith.WPF.HtmlEditor;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Media;
using System.ServiceProcess;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        #region Subrules Add/remove and load section
        /// <summary>
        /// Rebuilds the value editor of a Timings row when its option changes. Every editor that
        /// any option might have left on the row is removed first, then only the one for the new
        /// option is created at the combo's vertical position, so switching options back and forth
        /// never stacks controls. The row number is the text after the last "n" in the combo name,
        /// e.g. "Optn4" gives "4". Convert.ToInt32 throws FormatException if that text isn't
        /// numeric.
        /// </summary>
        public void dynamic_timing_slct_chng(object sender, SelectionChangedEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
            ComboBox cb = sender as ComboBox;
            string tag = (sender as ComboBox).Name;
            string tag_num_st = tag.Substring(tag.LastIndexOf("n") + 1);
            int tag_num = System.Convert.ToInt32(tag_num_st);
            double top = Canvas.GetTop(cb);
            // The option text is the first column of the selected DataRowView, so the combo must
            // be bound to DataRowView items and have a selection, or this cast and dereference
            // throw.
            string selected_option = (((sender as ComboBox).SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0)).ToString();
            // Old editors are found by the same names the branches below give them when they
            // create them, e.g. "Day4", "start_time_4", "Value4".
            CheckComboBox day_name = UIHelper.FindChild<CheckComboBox>(cond_canvas, "Day" + tag_num_st);
            if (day_name != null)
            {
                cond_canvas.Children.Remove(day_name);
            }
            DateTimeUpDown start_time = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "start_time_" + tag_num_st);
            DateTimeUpDown end_time = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "end_time_" + tag_num_st);
            TextBlock txt_start_time = UIHelper.FindChild<TextBlock>(cond_canvas, "start_txt_" + tag_num_st);
            TextBlock txt_end_time = UIHelper.FindChild<TextBlock>(cond_canvas, "end_txt_" + tag_num_st);
            // The four Active Hours controls are always created together below, so the start
            // picker stands in for the whole set.
            if (start_time != null)
            {
                cond_canvas.Children.Remove(txt_start_time);
                cond_canvas.Children.Remove(start_time);
                cond_canvas.Children.Remove(txt_end_time);
                cond_canvas.Children.Remove(end_time);
            }
            TextBox value_box = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + tag_num_st);
            if (value_box != null)
            {
                cond_canvas.Children.Remove(value_box);
            }
            Button ou_select = UIHelper.FindChild<Button>(cond_canvas, "Select_Date" + tag_num_st);
            if (ou_select != null)
            {
                cond_canvas.Children.Remove(ou_select);
            }
            if (selected_option == "Days")
            {
                CheckComboBox cc = new CheckComboBox();
                cc.Name = "Day" + tag_num_st;
                List<Days> day = new List<Days>()
                        {
                            new Days { Id="Mon",Name = "Monday"},
                            new Days { Id="Tue",Name = "Tuesday"},
                            new Days { Id="Wed",Name = "Wednesday"},
                            new Days { Id="Thu",Name = "Thursday"},
                            new Days { Id="Fri", Name = "Friday"},
                            new Days { Id="Sat",Name = "Saturday"},
                            new Days { Id="Sun",Name = "Sunday"}
                        };
                cc.DataContext = day;
                // A Binding with no path binds ItemsSource to the DataContext itself, so the items
                // are the seven Days objects and DisplayMemberPath shows their Name.
                System.Windows.Data.Binding b = new System.Windows.Data.Binding();
                cc.SetBinding(ItemsControl.ItemsSourceProperty, b);
                cc.DisplayMemberPath = "Name";
                
                cc.Height = 24;
                cc.Width = 340;
                cond_canvas.Children.Add(cc);
                Canvas.SetLeft(cc, 300);
                Canvas.SetTop(cc, top);
            }
            else if (selected_option == "Active Hours")
            {
                // Active Hours lays out four controls, left to right at the row's top: a "From "
                // label at 300, the start picker at 350, a "To " label at 500 and the end picker
                // at 540. Both pickers show short time only.
                TextBlock from = new TextBlock();
                from.FontSize = 14;
                from.FontWeight = FontWeights.SemiBold;
                from.Name = "start_txt_" + tag_num_st;
                from.Text = "From ";
                from.Height = 24;
                from.Width = 40;
                cond_canvas.Children.Add(from);
                Canvas.SetLeft(from, 300);
                Canvas.SetTop(from, top);
                DateTimeUpDown start_tm = new DateTimeUpDown();
                start_tm.Format = DateTimeFormat.ShortTime;
                start_tm.Name = "start_time_" + tag_num_st;
                start_tm.Height = 24;
                start_tm.Width = 100;
                cond_canvas.Children.Add(start_tm);
                Canvas.SetLeft(start_tm, 350);
                Canvas.SetTop(start_tm, top);
                TextBlock to = new TextBlock();
                to.FontSize = 14;
                to.FontWeight = FontWeights.SemiBold;
                to.Name = "end_txt_" + tag_num_st;
                to.Text = "To ";
                to.TextAlignment = TextAlignment.Center;
                to.Height = 24;
                to.Width = 40;
                cond_canvas.Children.Add(to);
                Canvas.SetLeft(to, 500);
                Canvas.SetTop(to, top);
                DateTimeUpDown end_tm = new DateTimeUpDown();
                end_tm.Name = "end_time_" + tag_num_st;
                end_tm.Format = DateTimeFormat.ShortTime;
                end_tm.Height = 24;
                end_tm.Width = 100;
                cond_canvas.Children.Add(end_tm);
                Canvas.SetLeft(end_tm, 540);
                Canvas.SetTop(end_tm, top);
            }
            // Date Range uses a text box named "Value" plus the row number, the same name
            // Calender_LostFocus looks up to write the chosen dates back. Focusing the box opens
            // the calendar through TextBox_GotFocus.
            if (selected_option == "Date Range" )
            {
                TextBox date_val = new TextBox();
                date_val.Name = "Value" + tag_num_st;
                // AddHandler attaches to the routed TextChanged event, so dynamic_value_change
                // also runs when Calender_LostFocus writes the date list into this box.
                date_val.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler(dynamic_value_change));
                date_val.Height = 24;
                date_val.Width = 340;
                date_val.VerticalContentAlignment = VerticalAlignment.Center;
                date_val.GotFocus += new RoutedEventHandler(TextBox_GotFocus);
                cond_canvas.Children.Add(date_val);
                Canvas.SetLeft(date_val, 300);
                Canvas.SetTop(date_val, top);
            }
        }

        /// <summary>
        /// Replaces the Date Range text box with a multi-range Calendar at the same spot while
        /// dates are picked. The row number follows the last "e" in the box name, e.g. "Value4"
        /// gives "4". Any earlier calendar for the row is removed first, so only one exists per
        /// row. The new calendar takes focus so that its LostFocus later fires and swaps the box
        /// back.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox txtbox = sender as TextBox;
            string name = txtbox.Name;
            string tag_num_st = name.Substring(name.LastIndexOf("e") + 1);
            int tag_num = System.Convert.ToInt32(tag_num_st);
            double ele_top = Canvas.GetTop(txtbox);
            Calendar oldcld = UIHelper.FindChild<Calendar>(cond_canvas, "Calender" + tag_num_st);
            cond_canvas.Children.Remove(oldcld);
            Calendar cld = new Calendar();
            cld.Name = "Calender" + tag_num_st;
            cld.SelectionMode = CalendarSelectionMode.MultipleRange;
            cld.LostFocus += new RoutedEventHandler(Calender_LostFocus);
            cond_canvas.Children.Add(cld);
            Canvas.SetLeft(cld, 300);
            Canvas.SetTop(cld, ((int)ele_top-2));
            txtbox.Visibility = Visibility.Hidden;
            cld.Focus();
            // The box holds the comma-terminated list that Calender_LostFocus writes, so its last
            // token is the empty text after the final comma and the loop stops before it. For
            // example, "A,B," splits into A, B and an empty string, and only A and B are parsed.
            if (txtbox.Text != "")
            {
                List<String> tokens = txtbox.Text.Split(',').ToList();
                for(int i = 0; i < tokens.Count-1;i++)
                {
                    // Convert.ToDateTime parses with the current culture, matching the
                    // DateTime.ToString used when the list was written. A token that is not a date
                    // throws FormatException here.
                    DateTime dt = Convert.ToDateTime(tokens[i]);
                    cld.SelectedDates.Add(dt);
                }
            }
        }
        /// <summary>
        /// Closes the calendar and writes its selection back into the row's Value text box.
        /// LostFocus bubbles up from the calendar's own day and navigation buttons, so the
        /// IsKeyboardFocusWithin test keeps the calendar open while focus only moves inside it. The
        /// row number follows the last "r" of "Calender", e.g. "Calender4" gives "4". The calendar
        /// is hidden rather than removed; TextBox_GotFocus removes it when the box is next focused.
        /// </summary>
        private void Calender_LostFocus(object sender, RoutedEventArgs e)
        {
            Calendar cld = sender as Calendar;
            string name = cld.Name;
            string tag_num_st = name.Substring(name.LastIndexOf("r") + 1);
            int tag_num = System.Convert.ToInt32(tag_num_st);
            double ele_top = Canvas.GetTop(cld);
            if (cld.IsKeyboardFocusWithin == false)
            {
                cld.Visibility = Visibility.Hidden;
                String dates_txt = "";
                // Each date is followed by a comma, the last one included, so two picked dates
                // give "A,B,". TextBox_GotFocus relies on that trailing comma when it reads the
                // list back. With no dates selected the box becomes empty.
                for (int i = 0; i < cld.SelectedDates.Count; i++)
                {
                    dates_txt = dates_txt + cld.SelectedDates[i].ToString() + ",";
                }
                // Setting Text raises TextChanged, so dynamic_value_change runs for the new list.
                TextBox cal_txt = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + tag_num_st);
                cal_txt.Visibility = Visibility.Visible;
                cal_txt.Text = dates_txt;
            }
        }
        /// <summary>
        /// A change in a Days check list only marks the rule as changed and makes the Save tab
        /// clickable.
        /// </summary>
        private void timing_day_slct_chng(object sender, Xceed.Wpf.Toolkit.Primitives.ItemSelectionChangedEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
        }
        /// <summary>
        /// Does the same as timing_day_slct_chng, for a routed event: it marks the rule changed and
        /// enables Save_tab.
        /// </summary>
        private void timing_hour_slct_chng(object sender, RoutedEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
        }
        /// <summary>
        /// Marks one condition row as removed after a Yes confirmation. The row number follows the
        /// last "n" of the button name, so "Rmv_rule_Btn4" gives "4". The row's controls stay on
        /// the canvas but are dimmed to 0.2 and made unclickable, so the row keeps its place. A row
        /// numbered up to db_rule_num queues its Db_cond_list entry for removal; a higher one is
        /// dropped from New_sub_rule_list instead.
        /// </summary>
        private void RmvBtn_Click(object sender, RoutedEventArgs e)
        {
            string val_text = "";
            if (System.Windows.MessageBox.Show("Are you sure you want to delete the specified condition?", "Warning", MessageBoxButton.YesNo).ToString() == "Yes")
            {
                Button remove_btn = sender as Button;
                string id = remove_btn.Name;
                string numst = id.Substring(id.LastIndexOf("n") + 1);
                int num = Int32.Parse(numst);
                somethingchanged = true;
                Save_tab.Opacity = 1;
                Save_tab.IsHitTestVisible = true;
                var field = UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + numst);
                var option = UIHelper.FindChild<ComboBox>(cond_canvas, "Optn" + numst);
                var val = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + numst);
                var ou_selct = UIHelper.FindChild<Button>(cond_canvas, "Select_OU" + numst);
                if (ou_selct != null)
                {
                    ou_selct.Opacity = 0.2;
                    ou_selct.IsHitTestVisible = false;
                }
                string field_val = "";
                string opt_val = "";
                // The field and option are read before the branches because both branches need
                // them to decide which Timings editors to dim. An unselected combo leaves its
                // value empty.
                if(field.SelectedValue != null)
                {
                    field_val = (((field.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0)).ToString());
                }
                if(option != null && option.SelectedValue != null)
                {
                    opt_val = (((option.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0)).ToString());
                }
                if (val != null )
                {
                    val_text = val.Text;
                }

                // Rows are numbered from 1, so row 4 of the loaded ones is Db_cond_list[3].
                if (num <= db_rule_num)
                {
                    Remove_sub_rule_list.Add(Db_cond_list[num - 1]);

                    field.Opacity = 0.2;
                    field.IsHitTestVisible = false;
                    option.Opacity = 0.2;
                    option.IsHitTestVisible = false;
                    // Only the editor created for the row's option exists, so the Timings option
                    // decides which controls are looked up and dimmed.
                    if (field_val == "Timings")
                    {
                        if (opt_val == "Days")
                        {
                            UIElement day_uiel = UIHelper.FindChild<CheckComboBox>(cond_canvas, "Day" + numst);
                            day_uiel.Opacity = 0.2;
                            day_uiel.IsHitTestVisible = false;
                        }
                        else if (opt_val == "Active Hours")
                        {
                            DateTimeUpDown from = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "start_time_" + numst);
                            DateTimeUpDown end = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "end_time_" + numst);
                            TextBlock from_txt = UIHelper.FindChild<TextBlock>(cond_canvas, "start_txt_" + numst);
                            TextBlock end_txt = UIHelper.FindChild<TextBlock>(cond_canvas, "end_txt_" + numst);
                            if (from != null)
                            {
                                from_txt.Opacity = 0.2;
                                from.Opacity = 0.2;
                                end_txt.Opacity = 0.2;
                                end.Opacity = 0.2;
                            }
                        }
                    }

                    if (val != null)
                    {
                        val.Opacity = 0.2;
                        val.IsHitTestVisible = false;
                    }
                }
                else if (num > db_rule_num)
                {
                    field.Opacity = 0.2;
                    field.IsHitTestVisible = false;
                    if (option != null)
                    {
                        option.Opacity = 0.2;
                        option.IsHitTestVisible = false;
                    }
                    if (field_val == "Timings")
                    {
                        if (opt_val == "Days")
                        {
                            UIElement day_uiel = UIHelper.FindChild<CheckComboBox>(cond_canvas, "Day" + numst);
                            day_uiel.Opacity = 0.2;
                            day_uiel.IsHitTestVisible = false;
                        }
                        else if (opt_val == "Active Hours")
                        {
                            DateTimeUpDown from = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "start_time_" + numst);
                            DateTimeUpDown end = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "end_time_" + numst);
                            TextBlock from_txt = UIHelper.FindChild<TextBlock>(cond_canvas, "start_txt_" + numst);
                            TextBlock end_txt = UIHelper.FindChild<TextBlock>(cond_canvas, "end_txt_" + numst);
                            if (from != null)
                            {
                                from_txt.Opacity = 0.2;
                                from.Opacity = 0.2;
                                end_txt.Opacity = 0.2;
                                end.Opacity = 0.2;
                            }
                        }
                    }
                    if (val != null)
                    {
                        val.Opacity = 0.2;
                        val.IsHitTestVisible = false;
                    }

                    /*  New rule are removed       */
                    int i = 0;
                    // Removes every entry equal to this row's field, option and value, not just
                    // one. The index only advances when nothing was removed, so adjacent matches
                    // are not skipped. With [X, X, Y] where X matches, i stays 0 through two
                    // removals, leaving [Y].
                    while (i < New_sub_rule_list.Count)
                    {
                        if (field_val == New_sub_rule_list[i].Field && opt_val == New_sub_rule_list[i].Operator && val_text == New_sub_rule_list[i].Value)
                        {
                            New_sub_rule_list.RemoveAt(i);
                        }
                        else
                        {
                            i++;
                        }
                    }
                }

                // The remove button is disabled too, so each row can be removed only once through
                // it.
                remove_btn.Opacity = 0.2;
                remove_btn.IsHitTestVisible = false;

            }
        }
        /// <summary>
        /// Lets the user pick a value for the row from the OU_Tree dialog. The row number follows
        /// the last "U" in the button name, so "Select_OU4" gives "4". Ou_Path is set to the row's
        /// current text before the modal dialog opens and is read back after ShowDialog returns. If
        /// it is empty at that point the text is left unchanged; otherwise it is copied into the
        /// box and then cleared.
        /// </summary>
        private void Slct_ou_btn_Click(object sender, RoutedEventArgs e)
        {
            // The wait cursor stays on until ShowDialog returns, because the dialog is modal.
            this.Cursor = Cursors.Wait;
            Button ou_btn = sender as Button;
            string id = ou_btn.Name;
            string numst = id.Substring(id.LastIndexOf("U") + 1);
            var val = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + numst);
            Ou_Path = val.Text;
            OU_Tree f_ou = new OU_Tree();
            f_ou.Owner = this;
            f_ou.ShowDialog();
            this.Cursor = Cursors.Arrow;
            if(val != null && Ou_Path != "")
            {
                val.Text = Ou_Path;
                Ou_Path = "";
            }
        }

        /// <summary>
        /// Adds the Save Rule button for a row at left 410 and the given top. Its name ends with
        /// the row number after an "n", which save_btn_Click parses back out.
        /// </summary>
        public void Add_save_subrule_button(int sub_rule_num,int position)
        {
            Button save_rule = new Button();
            save_rule.Name = "Sub_rule_Btn" + sub_rule_num.ToString();
            save_rule.Content = "Save Rule";
            save_rule.Width = 100;
            save_rule.Height = 22;
            save_rule.Click += new RoutedEventHandler(save_btn_Click);
            cond_canvas.Children.Add(save_rule);
            Canvas.SetLeft(save_rule, 410);
            Canvas.SetTop(save_rule, position);
        }


        /// <summary>
        /// Locks a row's field, option and value (opacity 0.7, no longer editable) and records it.
        /// A new row (above db_rule_num) is appended to New_sub_rule_list. An existing row fills
        /// the New_ fields of the first Update_sub_rule_list entry with the same rule_number, which
        /// Update_Rule_Click creates; if no such entry exists, nothing is recorded. The Field and
        /// Optn combos need a selection and a Value box must exist, or the reads below throw.
        /// </summary>
        private void save_btn_Click(object sender, RoutedEventArgs e)
        {
            var save_button = sender as Button;
            string tag = save_button.Name;
            string tag_num_st = tag.Substring(tag.LastIndexOf("n") + 1);
            int tag_num = System.Convert.ToInt32(tag_num_st);
            ComboBox field = UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + tag_num_st);
            string field_val = (((field.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0)).ToString());
            ComboBox option = UIHelper.FindChild<ComboBox>(cond_canvas, "Optn" + tag_num_st);
            string opt_val = (((option.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0)).ToString());
            TextBox val_chk = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + tag_num_st);
            field.IsHitTestVisible = false;
            field.Focusable = false;
            field.Opacity = 0.7;
            option.IsHitTestVisible = false;
            option.Opacity = 0.7;
            val_chk.IsReadOnly = true;
            val_chk.Opacity = 0.7;
            if (tag_num > db_rule_num)
            {
                New_sub_rule_list.Add(new Rule_data { Field = field_val, Operator = opt_val, Value = val_chk.Text });
            }
            else if (tag_num <= db_rule_num)
            {
                foreach (var rule in Update_sub_rule_list)
                {
                    if (rule.rule_number == tag_num)
                    {
                        rule.New_Field = field_val;
                        rule.New_Operator = opt_val;
                        rule.New_Value = val_chk.Text;
                        break;
                    }
                }
            }
            save_button.Opacity = 0.5;
            save_button.IsHitTestVisible = false;

            // new_rule_cond becomes clickable again once this row has been saved.
            new_rule_cond.Opacity = 1;
            new_rule_cond.IsHitTestVisible = true;

            // The Remove Rule button takes the save button's top, so it sits on the same row at
            // left 520, beside the save button at 410.
            double top = Canvas.GetTop(save_button);
            Button remove_btn = new Button();
            // The remove button carries this row's number, so RmvBtn_Click removes this row.
            remove_btn.Name = "Rmv_rule_Btn" + tag_num_st;
            remove_btn.Content = "Remove Rule";
            remove_btn.Width = 110;
            remove_btn.Height = 22;
            remove_btn.Click += new RoutedEventHandler(RmvBtn_Click);
            cond_canvas.Children.Add(remove_btn);
            Canvas.SetLeft(remove_btn, 520);
            Canvas.SetTop(remove_btn, (int)top);
        }
        #endregion
        /// <summary>
        /// Reopens a saved existing row for editing after a Yes confirmation. The row number
        /// follows the last "n" of the button name. The row's current field, option and value are
        /// stored as the Pre_ values of a new Update_sub_rule_list entry keyed by rule_number.
        /// save_btn_Click later completes that entry with the New_ values.
        /// </summary>
        private void Update_Rule_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("Are you sure you want to Update this Sub Rule", "Warning", MessageBoxButton.YesNo).ToString() == "Yes")
            {
                Button select_btn = sender as Button;
                string tag = select_btn.Name;
                string tag_num_st = tag.Substring(tag.LastIndexOf("n") + 1);
                int tag_num = int.Parse(tag_num_st);
                somethingchanged = true;
                Save_tab.Opacity = 1;
                Save_tab.IsHitTestVisible = true;
                var and_or = UIHelper.FindChild<ComboBox>(cond_canvas, "ANDOR" + tag_num_st);
                var field = UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + tag_num_st);
                var option = UIHelper.FindChild<ComboBox>(cond_canvas, "Optn" + tag_num_st);
                var value = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + tag_num_st);
                double onetop = Canvas.GetTop(value);
                string field_val = "";
                string opt_val = "";
                string val_val = "";
                // A combo without a selection makes the cast yield null and the dereference throw.
                // In that case every value is recorded as empty rather than as a partial set.
                try
                {
                    field_val = (((field.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0)).ToString());
                    opt_val = (((option.SelectedValue as System.Data.DataRowView).Row.ItemArray.GetValue(0)).ToString());
                    val_val = value.Text;
                }
                catch(Exception)
                {
                    field_val = "";
                    opt_val = "";
                    val_val = "";
                }
                // Each confirmed click adds another entry, but save_btn_Click fills only the first
                // entry with this rule_number.
                Update_sub_rule_list.Add(new Update_Rule_data { Pre_Field = field_val, Pre_Operator = opt_val, Pre_Value = val_val, rule_number = tag_num });
                field.IsHitTestVisible = true;
                option.IsHitTestVisible = true;
                value.IsReadOnly = false;
                // The update button is disabled, so the same row cannot be reopened from it again.
                select_btn.Opacity = 0.2;
                select_btn.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// Marking the preview event handled when the item is already selected stops the click from
        /// reaching the list. Clicking a selected item therefore does nothing, while clicking an
        /// unselected item selects it as usual.
        /// </summary>
        private void ItemPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem sp = sender as ListBoxItem;
            e.Handled = sp.IsSelected;
        }
        
        /// <summary>
        /// Maps the current state of the Service_Name service to display text. ContinuePending and
        /// PausePending both fall through to "Status Changing".
        /// </summary>
        private string  ServiceCheck()

        {            
            ServiceController sc = new ServiceController(Service_Name);
            // Refresh discards the cached status so that Status reports the service as it is now.
            // Reading Status throws InvalidOperationException if no such service exists.
            sc.Refresh();
            switch (sc.Status)
            {
                case ServiceControllerStatus.Running:
                    return "Running";
                case ServiceControllerStatus.Stopped:
                    return "Stopped";
                case ServiceControllerStatus.Paused:
                    return "Paused";
                case ServiceControllerStatus.StopPending:
                    return "Stopping";
                case ServiceControllerStatus.StartPending:
                    return "Starting";
                default:
                    return "Status Changing";                    
            }
        }
        /// <summary>
        /// Returns CryptoHelper.Encrypt's result, or an empty string if it throws, so a caller sees
        /// a failure only as empty output.
        /// </summary>
        private static string EncStr(string decString, string decSalt)
        {
            string encValue = String.Empty;
            try { encValue = CryptoHelper.Encrypt(decString, decSalt); }
            catch { }
            return encValue;
        }
        /// <summary>
        /// Returns CryptoHelper.Decrypt's result, or an empty string if it throws. Input that makes
        /// Decrypt throw is therefore indistinguishable from a value that decrypts to nothing.
        /// </summary>
        private static string DecStr(string encString, string encSalt)
        {
            string decValue = String.Empty;
            try { decValue = CryptoHelper.Decrypt(encString, encSalt); }
            catch { }
            return decValue;
        }

        #region find child
        /// <summary>
        /// Depth-first search of the visual tree for the first descendant of type ChildControl,
        /// returning null if there is none; DependencyObj itself is never tested. Each child is
        /// checked and, if it doesn't match, searched completely before its next sibling. So a
        /// match nested under the first child wins over a direct match at the second.
        /// </summary>
        private ChildControl FindVisualChild<ChildControl>(DependencyObject DependencyObj) where ChildControl : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(DependencyObj); i++)
            {
                DependencyObject Child = VisualTreeHelper.GetChild(DependencyObj, i);
                if (Child != null && Child is ChildControl)
                {
                    return (ChildControl)Child;
                }
                else
                {
                    ChildControl obj = FindVisualChild<ChildControl>(Child);
                    if (obj != null)
                        return obj;
                }
            }
            return null;
        }
        #endregion
    }
}
