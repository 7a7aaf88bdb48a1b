/*
 * Builds and rebuilds the rows of the rule-condition canvas in the main window. Each row has a
 * field combobox, an operator combobox and a value control, linked only by a shared numeric suffix
 * in their Name (Field3, Optn3, Value3, Select_OU3, Day3, start_time_3). Handlers read that suffix
 * back and pass it to UIHelper.FindChild to find sibling controls. The Db_ methods rebuild a row
 * from a given field, operator and value and preselect them. New_rule_cond_Click and
 * Add_sub_rule_fld add an empty row, and choosing its field makes dynamic_fld_slct_chng build the
 * rest. Field and operator lists come from tblFields and tblOperators, and the shown change
 * handlers set somethingchanged and enable Save_tab.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Xceed.Wpf.Toolkit;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Functions related to rule condition
        //Function to add field to the rule condition block
        public ComboBox Db_sub_rule_optn(string fld_slctd, string dboptn, string dbvalue, int position, int sub_rule_num, Canvas canvas)
        {
            //Creates a new combobox and assigns a name to it
            ComboBox combobox = new ComboBox();
            // Rebuilds one row's operator combobox, value textbox, optional OU button and remove
            // button at vertical offset position, from a given operator (dboptn) and value
            // (dbvalue). The Field combobox with the same suffix must already be on the canvas
            // with an item selected, because its value decides whether the textbox is kept.
            combobox.Name = "Optn" + sub_rule_num.ToString();

            /*To fetch the operators for the particular field from the database*/
            string sql = "SELECT * FROM tblOperators where Field = '" + (fld_slctd ?? "").Replace("'", "''") + "'";
            // Only column 0 of each result row is copied into a one-column table named Name, so
            // DisplayMemberPath = "Name" works whatever the source columns are called. With no
            // matching rows the combobox is simply empty.
            DataTable dt = new DataTable();
            dt.Columns.Add("Name", typeof(string));
            DataTable dt_field = Classes.database_con.Reading_table(sql);
            for (int i = 0; i < dt_field.Rows.Count; i++)
            {
                string name = dt_field.Rows[i][0].ToString();
                dt.Rows.Add(name);
            }
            Binding bind = new Binding();
            bind.Source = dt;
            combobox.SetBinding(ComboBox.ItemsSourceProperty, bind);
            combobox.DisplayMemberPath = "Name";

            /*To display the selected operator on the combobox*/
            for (int i = 0; i < combobox.Items.Count; i++)
            {
                // Relies on the binding having already filled Items. Each item is a DataRowView,
                // and the given operator is compared with its first cell. A later duplicate
                // overrides an earlier one, and if nothing matches no item is selected.
                if(dboptn == (combobox.Items[i] as DataRowView).Row.ItemArray.GetValue(0).ToString())
                {
                    combobox.SelectedIndex = i;
                }
            }

            //set the properties for the field
            combobox.Width = 140;
            combobox.Height = 24;
            combobox.VerticalContentAlignment = VerticalAlignment.Center;
            // The handler is attached only after the operator has been preselected, so restoring a
            // row does not run dynamic_option_slct_chng or mark the rule as changed.
            combobox.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(this.dynamic_option_slct_chng));

            //Add the combobox on the Canvas (Rule condition block) and assign its position
            canvas.Children.Add(combobox);
            // Column layout on the canvas: field at 10 (130 wide, ending at 140), operator at 150
            // (140 wide, ending at 290), value at 300 (340 wide, ending at 640) and the remove
            // button at 647.
            Canvas.SetLeft(combobox, 150);
            Canvas.SetTop(combobox, position);

            //Creates a new textbox for assigning value to the rule
            TextBox textbox = new TextBox();
            textbox.Name = "Value" + sub_rule_num.ToString();
            textbox.Text = dbvalue;
            textbox.VerticalContentAlignment = VerticalAlignment.Center;
            textbox.Height = 24;
            // Reads the row's selected field name from the sibling Field combobox, found by
            // suffix. Message Type and Message Direction take no free-text value.
            string selected_field_val = (UIHelper.FindChild<ComboBox>(canvas, "Field" + sub_rule_num.ToString()).SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();

            textbox.Width = 340;


            canvas.Children.Add(textbox);
            // Attached after Text was set from dbvalue, so the restored value does not trigger
            // dynamic_value_change.
            textbox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(this.dynamic_value_change));
            Canvas.SetLeft(textbox, 300);
            Canvas.SetTop(textbox, position);
            // For these two fields the textbox is hidden, faded and taken off cond_canvas. Any OU
            // button already on this row is removed as well.
            if (selected_field_val == "Message Type" || selected_field_val == "Message Direction")
            {
                textbox.Visibility = Visibility.Hidden;
                textbox.Opacity = 0.5;
                cond_canvas.Children.Remove(textbox);
                Button btn_OU = UIHelper.FindChild<Button>(cond_canvas, "Select_OU" + sub_rule_num.ToString());
                if (btn_OU != null)
                {
                    cond_canvas.Children.Remove(btn_OU);
                }
            }

            /*If selected operator value is "Exists in OU" or "Not Exists in OU"
            Append a button in the canvas for the textbox which is used to Select the OUs*/
            TextBox value_box = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + sub_rule_num.ToString());
            // The operator's current text decides whether the OU picker is shown. Both OU
            // operators share the same layout.
            if (((combobox.SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString()) == "Exists in OU" || ((combobox.SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString()) == "Not Exists in OU")
            {
                //Set width of Textbox to 313 to accomodate the "..." button
                value_box.Width = 313;

                //Create a new Button that opens the "Select Organization Unit" window to select OUs
                Button btn_OU = new Button();
                // Narrowing the value box from 340 to 313 makes it end at 613. The 20-wide button
                // at left 620 then ends at 640, the same right edge as a full-width value box. The
                // Select_OU suffix lets later handlers find and remove the button.
                btn_OU.Name = "Select_OU" + sub_rule_num.ToString();
                btn_OU.Content = "...";
                btn_OU.Width = 20;
                btn_OU.Height = 20;
                btn_OU.Click += Slct_ou_btn_Click;
                cond_canvas.Children.Add(btn_OU);
                Canvas.SetLeft(btn_OU, 620);
                // Placed at canvas_top + 2 rather than at position. A 20-high button set 2 below
                // the top of a 24-high row leaves 2 pixels above and below it.
                Canvas.SetTop(btn_OU, canvas_top + 2);
            }

            //Button to remove the particular row
            Button rmvBtn = new Button();
            // The remove button takes its suffix from number_of_rule and its top from canvas_top.
            // Its red background is RGB 209, 26, 42, behind a cross image loaded from a relative
            // resource path.
            rmvBtn.Name = "Rmv_rule_Btn" + number_of_rule.ToString();
            SolidColorBrush red = new SolidColorBrush(Color.FromRgb(209, 26, 42));
            rmvBtn.Background = red;
            BitmapImage cross_img = new BitmapImage(new Uri("Resources/Images/cross-24x24.png", UriKind.Relative));
            Image img = new Image();
            img.Source = cross_img;
            img.Stretch = System.Windows.Media.Stretch.Fill;
            rmvBtn.Content = img;
            rmvBtn.Foreground = Brushes.Red;
            rmvBtn.Width = 20;
            rmvBtn.Height = 20;
            rmvBtn.Click += RmvBtn_Click;
            canvas.Children.Add(rmvBtn);
            Canvas.SetLeft(rmvBtn, 647);
            Canvas.SetTop(rmvBtn, canvas_top + 2);
        
            //Returns the complete Combobox control
            //It is used to fetch the selected operator value of the combobox row.
            return combobox;
        }

        /*Function to display the selected timings and weekdays in the rule condition block*/
        public ComboBox Db_sub_rule_timing(string fld_slctd, string dboptn, string dbvalue, int position, int sub_rule_num, Canvas canvas)
        {
            // Rebuilds a row whose value depends on the operator: Days, Active Hours or Date Range
            // each get their own value controls, and any other operator gets none. A remove button
            // is added only for rows numbered up to db_rule_num.
            ComboBox combobox = new ComboBox();
            combobox.Name = "Optn" + sub_rule_num.ToString();
            string sql = "SELECT * FROM tblOperators where Field = '" + (fld_slctd ?? "").Replace("'", "''") + "'";
            DataTable dt = new DataTable();
            dt.Columns.Add("Name", typeof(string));
            DataTable dt_field = Classes.database_con.Reading_table(sql);
            for (int i = 0; i < dt_field.Rows.Count; i++)
            {
                string name = dt_field.Rows[i][0].ToString();
                dt.Rows.Add(name);
            }
            Binding bind = new Binding();
            bind.Source = dt;
            combobox.SetBinding(ComboBox.ItemsSourceProperty, bind);
            combobox.DisplayMemberPath = "Name";
            // As in ordinary rows, the operator is preselected before dynamic_timing_slct_chng is
            // attached, so restoring it raises no handler.
            for (int i = 0; i < combobox.Items.Count; i++)
            {
                if (dboptn == (combobox.Items[i] as DataRowView).Row.ItemArray.GetValue(0).ToString())
                {
                    combobox.SelectedIndex = i;
                }
            }
            combobox.Width = 140;
            combobox.Height = 24;
            combobox.VerticalContentAlignment = VerticalAlignment.Center;
            combobox.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(this.dynamic_timing_slct_chng));
            canvas.Children.Add(combobox);
            Canvas.SetLeft(combobox, 150);
            Canvas.SetTop(combobox, position);
            if (dboptn == "Days")
            {
                // Days shows a CheckComboBox of the seven weekdays. Id holds a three-letter code,
                // and Name holds the full name that is displayed and matched.
                CheckComboBox checkComboBox = new CheckComboBox();
                checkComboBox.Name = "Day" + sub_rule_num.ToString();

                List<Days> day = new List<Days>()
                {
                    new Days(){Id = "Mon",Name = "Monday" },
                    new Days(){Id = "Tue",Name = "Tuesday" },
                    new Days(){Id = "Wed",Name = "Wednesday" },
                    new Days(){Id = "Thu",Name = "Thursday" },
                    new Days(){Id = "Fri",Name = "Friday" },
                    new Days(){Id = "Sat",Name = "Saturday" },
                    new Days(){Id = "Sun",Name = "Sunday" }

                };
                checkComboBox.DataContext = day;
                Binding b = new Binding();
                // A Binding with no path or source binds ItemsSource to the DataContext itself,
                // which is the day list just assigned.
                checkComboBox.SetBinding(ItemsControl.ItemsSourceProperty, b);
                checkComboBox.DisplayMemberPath = "Name";
                checkComboBox.Height = 24;
                checkComboBox.Width = 340;
                checkComboBox.IsEnabled = false;
                checkComboBox.IsEnabled = true;
                checkComboBox.SelectedValue = dbvalue;
                // The value is split on commas and each piece is compared exactly with a day's
                // full Name, so "Monday,Friday" checks two items. Pieces with surrounding spaces,
                // or short codes such as "Mon", match nothing.
                List<string> strs = dbvalue.Split(',').ToList<string>();
                // Items are checked through the toolkit's Selector base type, which exposes the
                // SelectedItems collection.
                Xceed.Wpf.Toolkit.Primitives.Selector selector = checkComboBox;
                foreach (var a in checkComboBox.Items)
                {
                    if (strs.Contains((a as Days).Name))
                    {
                        selector.SelectedItems.Add(a);
                    }
                }
                
                // Attached after the given days are checked, so restoring them does not run
                // timing_day_slct_chng.
                checkComboBox.AddHandler(Xceed.Wpf.Toolkit.Primitives.Selector.ItemSelectionChangedEvent, new Xceed.Wpf.Toolkit.Primitives.ItemSelectionChangedEventHandler(this.timing_day_slct_chng));
                canvas.Children.Add(checkComboBox);
                Canvas.SetLeft(checkComboBox, 300);
                Canvas.SetTop(checkComboBox, position);
            }
            else if (dboptn == "Active Hours")
            {
                // Active Hours is laid out as a "From" label at 300, a start time picker at 350, a
                // "To" label at 500 and an end time picker at 540, each 24 high.
                TextBlock start_txt = new TextBlock();
                start_txt.FontSize = 14;
                start_txt.FontWeight = FontWeights.SemiBold;
                start_txt.Name = "start_txt_" + sub_rule_num.ToString();
                start_txt.Text = "From ";
                start_txt.Height = 24;
                start_txt.Width = 40;
                canvas.Children.Add(start_txt);
                Canvas.SetLeft(start_txt, 300);
                Canvas.SetTop(start_txt, position);
                // The value is expected to hold "From", a start time, "To" and an end time. For
                // "From 9:00 AM To 5:00 PM" the start index is 0 + 4 = 4 and the last "To" is at
                // 13. The start text is therefore the 9 characters " 9:00 AM ", and the end text,
                // from index 15, is " 5:00 PM".
                int index_start_time = (dbvalue.IndexOf("From") + "From".Length);
                int index_end_time = dbvalue.LastIndexOf("To");
                string starttime = dbvalue.Substring(index_start_time,index_end_time- index_start_time);
                DateTimeUpDown dateTimeUpDown1 = new DateTimeUpDown();
                dateTimeUpDown1.Format = DateTimeFormat.ShortTime;
                dateTimeUpDown1.Name = "start_time_" + sub_rule_num.ToString();
                dateTimeUpDown1.Height = 24;
                dateTimeUpDown1.Width = 100;
                // An empty piece leaves the picker without a value. Any other text goes to
                // Convert.ToDateTime, which parses with the current culture.
                if(starttime != "")
                    dateTimeUpDown1.Value = Convert.ToDateTime(starttime);
                // Both pickers report to timing_hour_slct_chng. The handler is attached after the
                // time is set, so loading does not raise it.
                dateTimeUpDown1.AddHandler(DateTimeUpDown.ValueChangedEvent, new RoutedEventHandler(this.timing_hour_slct_chng));
                canvas.Children.Add(dateTimeUpDown1);
                Canvas.SetLeft(dateTimeUpDown1, 350);
                Canvas.SetTop(dateTimeUpDown1, position);

                TextBlock end_txt = new TextBlock();
                end_txt.FontSize = 14;
                end_txt.FontWeight = FontWeights.SemiBold;
                end_txt.Name = "end_txt_" + sub_rule_num.ToString();
                end_txt.Text = "To ";
                end_txt.TextAlignment = TextAlignment.Center;
                end_txt.Height = 24;
                end_txt.Width = 40;
                canvas.Children.Add(end_txt);
                Canvas.SetLeft(end_txt, 500);
                Canvas.SetTop(end_txt, position);
                // Both pieces are cut at the last "To" in the string.
                string endtime = dbvalue.Substring(dbvalue.LastIndexOf("To") + 2);
                DateTimeUpDown dateTimeUpDown2 = new DateTimeUpDown();
                dateTimeUpDown2.Name = "end_time_" + sub_rule_num.ToString();
                dateTimeUpDown2.Format = DateTimeFormat.ShortTime;
                dateTimeUpDown2.Height = 24;
                dateTimeUpDown2.Width = 100;
                if (endtime != "")
                    dateTimeUpDown2.Value = Convert.ToDateTime(endtime);
                dateTimeUpDown2.AddHandler(DateTimeUpDown.ValueChangedEvent, new RoutedEventHandler(this.timing_hour_slct_chng));
                canvas.Children.Add(dateTimeUpDown2);
                Canvas.SetLeft(dateTimeUpDown2, 540);
                Canvas.SetTop(dateTimeUpDown2, position);
            }
            else if(dboptn == "Date Range")
            {
                // Date Range uses a plain textbox with the usual Value suffix.
                // dynamic_value_change and the field handler's cleanup therefore treat it like an
                // ordinary value box. It also gets TextBox_GotFocus and is placed on cond_canvas.
                TextBox textbox = new TextBox();
                textbox.Name = "Value" + sub_rule_num.ToString();
                textbox.Text = dbvalue;
                textbox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(this.dynamic_value_change));
                textbox.Height = 24;
                textbox.Width = 340;
                textbox.VerticalContentAlignment = VerticalAlignment.Center;
                textbox.GotFocus += TextBox_GotFocus;
                cond_canvas.Children.Add(textbox);
                Canvas.SetLeft(textbox, 300);
                Canvas.SetTop(textbox, position);
            }
            // db_rule_num bounds which rows get a remove button here. Its Name and top again come
            // from number_of_rule and canvas_top.
            if (sub_rule_num <= db_rule_num)
            {
                Button rmvBtn = new Button();
                rmvBtn.Name = "Rmv_rule_Btn" + number_of_rule.ToString();
                SolidColorBrush red = new SolidColorBrush(Color.FromRgb(209, 26, 42));

                rmvBtn.Background = red;
                BitmapImage cross_img = new BitmapImage(new Uri("Resources/Images/cross-24x24.png", UriKind.Relative));
                Image img = new Image();
                img.Source = cross_img;
                img.Stretch = System.Windows.Media.Stretch.Fill;
                rmvBtn.Content = img;
                rmvBtn.Foreground = Brushes.Red;
                rmvBtn.Width = 20;
                rmvBtn.Height = 20;
                rmvBtn.Click += RmvBtn_Click;
                canvas.Children.Add(rmvBtn);
                Canvas.SetLeft(rmvBtn, 647);
                Canvas.SetTop(rmvBtn, canvas_top + 2);
            }
            return combobox;
        }

        /*This button is used to add new fields inside condition block*/
        private void New_rule_cond_Click(object sender, RoutedEventArgs e)
        {
            // Each new row sits 35 below the previous one: a 24-high row plus an 11 gap.
            // number_of_rule is increased before Add_sub_rule_fld runs, because that method names
            // the field combobox from it and places it at canvas_top. From canvas_top 0, the new
            // row is at 35, its remove button at 37, and the add button moves to 70.
            canvas_top = canvas_top + 35;
            number_of_rule++;
            Add_sub_rule_fld(cond_canvas);
            // Only the field combobox and a remove button are created here. Operator and value
            // controls appear once a field is picked.
            Button rmvBtn = new Button();
            rmvBtn.Name = "Rmv_rule_Btn" + number_of_rule.ToString();
            SolidColorBrush red = new SolidColorBrush(Color.FromRgb(209, 26, 42));

            rmvBtn.Background = red;
            BitmapImage cross_img = new BitmapImage(new Uri("Resources/Images/cross-24x24.png", UriKind.Relative));
            Image img = new Image();
            img.Source = cross_img;
            img.Stretch = System.Windows.Media.Stretch.Fill;
            rmvBtn.Content = img;
            rmvBtn.Width = 20;
            rmvBtn.Height = 20;
            rmvBtn.Click += RmvBtn_Click;
            cond_canvas.Children.Add(rmvBtn);
            Canvas.SetLeft(rmvBtn, 647);
            Canvas.SetTop(rmvBtn, canvas_top + 2);
            // Keeps the add-condition button one row below the newest row.
            new_rule_cond.Height = 20;
            new_rule_cond.Margin = new Thickness(10, canvas_top + 35, 0, 0);
        }
        /*Function to add field combobox in condition block*/
        public ComboBox Add_sub_rule_fld(Canvas canvas)
        {
            // Names the field combobox from number_of_rule and places it at canvas_top, so callers
            // must update both first. Its items are the first column of every tblFields row.
            ComboBox combobox = new ComboBox();
            combobox.Name = "Field" + number_of_rule.ToString(); 
            try
            {
                string sql = "SELECT * FROM tblFields";  //fetching all the fields from the db
                DataTable dt = new DataTable();
                dt.Columns.Add("Name", typeof(string));
                DataTable dt_field = Classes.database_con.Reading_table(sql); //function using to make db connection and read a table
                for (int i = 0; i < dt_field.Rows.Count; i++)
                {
                    string name = dt_field.Rows[i][0].ToString();
                    dt.Rows.Add(name);
                }
                Binding bind = new Binding();
                bind.Source = dt;
                combobox.SetBinding(ComboBox.ItemsSourceProperty, bind);
                
            }
            catch (Exception ex)
            {
                // A failed read is shown in a message box, and the combobox is still added, with
                // no items.
                System.Windows.MessageBox.Show(ex.ToString());
            }
            combobox.DisplayMemberPath = "Name";
            // Choosing a field runs dynamic_fld_slct_chng, which builds the rest of the row from
            // that selection.
            combobox.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(this.dynamic_fld_slct_chng));
            combobox.Width = 130;
            combobox.Height = 24;
            combobox.VerticalContentAlignment = VerticalAlignment.Center;
            canvas.Children.Add(combobox);    //// Add the combobox in the canvas
            Canvas.SetLeft(combobox, 10);     //// Position of field combobox
            Canvas.SetTop(combobox, canvas_top); //// Position of field combobox 
            return combobox;
        }

        /*Function to add Operators combobox in condition block*/
        public ComboBox Add_sub_rule_optn(string fieldvalue, int position, int sub_rule_num, Canvas canvas)
        {
            // Creates the operator combobox and an empty value textbox for a user-built row at the
            // given top. Unlike the Db_ version, nothing is preselected, no OU or remove button is
            // made, and both controls go to cond_canvas.
            ComboBox combobox = new ComboBox();   //create a combo box variable
            combobox.Name = "Optn" + sub_rule_num.ToString();  //give a name to the combobox
            string sql = "SELECT * FROM tblOperators where Field = '" + (fieldvalue ?? "").Replace("'", "''") + "'";     //fetching all the fieldsvalue from the db
            DataTable dt = new DataTable();
            dt.Columns.Add("Name", typeof(string));
            DataTable dt_field = Classes.database_con.Reading_table(sql); //function using to make db connection and read a table
            for (int i = 0; i < dt_field.Rows.Count; i++)
            {
                string name = dt_field.Rows[i][0].ToString();
                dt.Rows.Add(name);
            }
            Binding bind = new Binding();
            bind.Source = dt;
            combobox.SetBinding(ComboBox.ItemsSourceProperty, bind);
            combobox.DisplayMemberPath = "Name";
            combobox.Width = 140;
            combobox.Height = 24;
            combobox.VerticalContentAlignment = VerticalAlignment.Center;
            combobox.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(this.dynamic_option_slct_chng));
            cond_canvas.Children.Add(combobox);    //// Add the combobox in the canvas
            Canvas.SetLeft(combobox, 150);     //// Position of combobox
            Canvas.SetTop(combobox, position); //// Position of combobox 
            TextBox textbox = new TextBox();
            textbox.Name = "Value" + sub_rule_num.ToString();
            textbox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(this.dynamic_value_change));
            textbox.Height = 24;
            textbox.Width = 340;
            textbox.VerticalContentAlignment = VerticalAlignment.Center;
            cond_canvas.Children.Add(textbox);
            ComboBox field_combobox = UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + sub_rule_num.ToString());
            string selected_field_val = "";
            // Here a field combobox with no selection is allowed and counts as an empty field
            // name.
            if (field_combobox.SelectedValue != null)
            {
                selected_field_val = (field_combobox.SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();  //Get the value of field slected
            }
            //If selected field is "Message Type" or "Message Direction" then set diabled behaviour for Textbox
            if (selected_field_val == "Message Type" || selected_field_val == "Message Direction")
            {
                // For fields without a free-text value, the new textbox is made read-only and
                // detached right after being added. Any OU button left on this row is removed.
                textbox.Visibility = Visibility.Hidden;
                textbox.Opacity = 0.5;
                textbox.IsReadOnly = true;
                cond_canvas.Children.Remove(textbox);
                Button btn_OU = UIHelper.FindChild<Button>(cond_canvas, "Select_OU" + sub_rule_num.ToString());
                if (btn_OU != null)
                {
                    cond_canvas.Children.Remove(btn_OU);
                }
            }
            // The textbox goes in the value column at 300, level with the operator combobox.
            Canvas.SetLeft(textbox, 300);
            Canvas.SetTop(textbox, position);
            return combobox;
        }

        /*Function to add timing fields in the rule condition*/
        public ComboBox Add_sub_rule_timing(string fieldvalue, int position, int sub_rule_num, Canvas canvas)
        {
            // Creates only the operator combobox, with dynamic_timing_slct_chng as its change
            // handler. No value control is created here.
            ComboBox combobox = new ComboBox();   //create a combo box variable
            combobox.Name = "Optn" + sub_rule_num.ToString();  //give a name to the combobox
            string sql = "SELECT * FROM tblOperators where Field = '" + (fieldvalue ?? "").Replace("'", "''") + "'";     //fetching all the fieldsvalue from the db
            DataTable dt = new DataTable();
            dt.Columns.Add("Name", typeof(string));
            DataTable dt_field = Classes.database_con.Reading_table(sql); //function using to make db connection and read a table

            for (int i = 0; i < dt_field.Rows.Count; i++)
            {
                string name = dt_field.Rows[i][0].ToString();
                dt.Rows.Add(name);
            }
            Binding bind = new Binding();
            bind.Source = dt;
            combobox.SetBinding(ComboBox.ItemsSourceProperty, bind);
            combobox.DisplayMemberPath = "Name";
            combobox.Width = 140;
            combobox.Height = 24;
            combobox.VerticalContentAlignment = VerticalAlignment.Center;
            combobox.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(this.dynamic_timing_slct_chng));
            cond_canvas.Children.Add(combobox);    //// Add the combobox in the canvas
            Canvas.SetLeft(combobox, 150);     //// Position of combobox
            Canvas.SetTop(combobox, position); //// Position of combobox
            return combobox;
        }

        /*Function to change the properties of the control in the 'Rule Condition' block based on what field value is selected.*/
        public void dynamic_fld_slct_chng(object sender, SelectionChangedEventArgs e)
        {

            // Runs when a row's field changes. It clears the value controls the row may hold,
            // marks the rule changed, and rebuilds the operator and value controls at the field
            // combobox's top. The chosen field is also kept in temp_field.
            string selected_fldvalue = ((sender as ComboBox).SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();
            temp_field = selected_fldvalue;
            ComboBox cb_fld = (sender as ComboBox);
            string fieldname = (sender as ComboBox).Name;
            // The row number is the text after the last 'd' in the name, so "Field12" gives "12".
            // It serves as text for sibling names and, once converted, as sub_rule_num.
            string val = fieldname.Substring(fieldname.LastIndexOf("d") + 1);
            int sub_rule_num = Convert.ToInt32(val);
            ComboBox combo_op = UIHelper.FindChild<ComboBox>(cond_canvas, "Optn" + val);
            TextBox text_fld = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + val);
            // Removes whichever extra controls the previous field or operator left on this row: OU
            // button, date button and day selector.
            Button OU_fld = UIHelper.FindChild<Button>(cond_canvas, "Select_OU" + val);
            if(OU_fld != null)
            {
                cond_canvas.Children.Remove(OU_fld);
            }
            Button Date_fld = UIHelper.FindChild<Button>(cond_canvas, "Select_Date" + val);
            if (Date_fld != null)
            {
                cond_canvas.Children.Remove(Date_fld);
            }
            CheckComboBox day_fld = UIHelper.FindChild<CheckComboBox>(cond_canvas, "Day" + val);
            if (day_fld != null)
            {
                cond_canvas.Children.Remove(day_fld);
            }
            DateTimeUpDown start_time_fld = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "start_time_" + val);
            DateTimeUpDown end_time_fld = UIHelper.FindChild<DateTimeUpDown>(cond_canvas, "end_time_" + val);
            TextBlock start_text_fld = UIHelper.FindChild<TextBlock>(cond_canvas, "start_txt_" + val);
            TextBlock end_text_fld = UIHelper.FindChild<TextBlock>(cond_canvas, "end_txt_" + val);
            // The time pickers and their labels are created together, so finding the start picker
            // is taken to mean all four are present.
            if (start_time_fld != null)       //Remove duplicate fields when field value is changed. 
            {
                cond_canvas.Children.Remove(start_text_fld);
                cond_canvas.Children.Remove(start_time_fld);
                cond_canvas.Children.Remove(end_text_fld);
                cond_canvas.Children.Remove(end_time_fld);
            }
            // somethingchanged plus a fully opaque, clickable Save_tab mark the rule as having
            // unsaved edits. The other change handlers here repeat the same three steps.
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
            // The rebuilt controls reuse the field combobox's top, so they stay on the same row.
            double y = Canvas.GetTop(cb_fld);
            // Both branches do the same: drop the old operator and value controls, then build
            // either a Timings row or an ordinary one according to the new field.
            if (combo_op != null)   //Remove duplicate fields when field value is changed.
            {
                cond_canvas.Children.Remove(combo_op);
                cond_canvas.Children.Remove(text_fld);
                // Any field other than Timings gets the operator list and a value textbox.
                if (temp_field != "Timings")
                {
                    Add_sub_rule_optn(selected_fldvalue, (int)y, sub_rule_num, cond_canvas);
                }
                else
                {
                    Add_sub_rule_timing(selected_fldvalue, (int)y, sub_rule_num, cond_canvas);
                }
            }
            else
            {
                cond_canvas.Children.Remove(combo_op);
                cond_canvas.Children.Remove(text_fld);
                if (temp_field != "Timings")
                {
                    Add_sub_rule_optn(selected_fldvalue, (int)y, sub_rule_num, cond_canvas);
                }
                else
                {
                    Add_sub_rule_timing(selected_fldvalue, (int)y, sub_rule_num, cond_canvas);
                }
            }
        }

        /*Function to change the properties of the control in the 'Rule Condition' block based on what option value is selected.*/
        public void dynamic_option_slct_chng(object sender, SelectionChangedEventArgs e)
        {
            // Runs when a row's operator changes. It marks the rule changed, then adjusts the
            // row's value box and OU button for the new operator.
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
            string fieldname = (sender as ComboBox).Name;
            // The row number is the text after the last 'n' in the name, so "Optn7" gives "7".
            string val = fieldname.Substring(fieldname.LastIndexOf("n") + 1);
            string selected_fldvalue = ((sender as ComboBox).SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();
            
            TextBox text_fld = UIHelper.FindChild<TextBox>(cond_canvas, "Value" + val);
            // Reads the field chosen on the same row, which must have a selection here.
            string selected_field_val = (UIHelper.FindChild<ComboBox>(cond_canvas, "Field" + val).SelectedValue as DataRowView).Row.ItemArray.GetValue(0).ToString();

            // The value textbox is detached for fields that take no free text. The reference is
            // still held, so the steps below still run on it.
            if (selected_field_val == "Message Type" || selected_field_val == "Message Direction")
            {
                cond_canvas.Children.Remove(text_fld);
            }

            if (text_fld != null)
            {
                // The row's OU button is removed first, so switching between the two OU operators
                // leaves one button, and any other operator leaves none.
                Button old_OU = UIHelper.FindChild<Button>(cond_canvas, "Select_OU" + val);
                if (old_OU != null)
                {
                    cond_canvas.Children.Remove(old_OU);
                }

                if (selected_fldvalue == "Exists in OU" || selected_fldvalue == "Not Exists in OU")   //If the operator value is this remove the pre added elements and add button to select OUs
                {
                    // OU operators narrow the box from 340 to 313, so the 20-wide button at 620
                    // fits before the 640 edge.
                    text_fld.Width = 313;

                    //Create a new Button that opens the "Select Organization Unit" window to select OUs
                    Button btn_OU = new Button();
                    btn_OU.Name = "Select_OU" + val;
                    double update_ver_position = Canvas.GetTop(text_fld);
                    btn_OU.Content = "...";
                    btn_OU.Width = 20;
                    btn_OU.Height = 20;
                    btn_OU.Click += Slct_ou_btn_Click;
                    cond_canvas.Children.Add(btn_OU);
                    Canvas.SetLeft(btn_OU, 620);
                    // The button sits 2 below the textbox's top, centring it in the 24-high row.
                    Canvas.SetTop(btn_OU, (int)update_ver_position + 2);
                }
                else
                {
                    // Any other operator restores the full 340 width.
                    text_fld.Width = 340;
                }
            }
        }
        /// <summary>
        /// Attached to every value textbox, so any typed change marks the rule as having unsaved
        /// edits and enables Save_tab.
        /// </summary>
        public void dynamic_value_change(object sender, TextChangedEventArgs e)
        {
            somethingchanged = true;
            Save_tab.Opacity = 1;
            Save_tab.IsHitTestVisible = true;
        }
        #endregion
    }
}
