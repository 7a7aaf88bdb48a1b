/*
 * Keeps the state of a WPF rule editor and drives it. The state includes the rules read from
 * tblRules, the pending sub-rule additions, removals and updates, and layout counters for the
 * condition and exception canvases. The constructor disables the toolbar actions, loads the rule
 * list, fills the data-tag list and shows release and licensing text. Refreshtable resets the form
 * and the pending lists, then rebinds Rules_list to the non-deleted rules in priority order. It
 * then restores the check mark on the rule recorded in prechkd.Tag, or selects the last rule after
 * one was added. Unchecking a rule resets the form only while somethingchanged is false.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using System.Data;
using Smith.WPF.HtmlEditor;
using System.Windows.Threading;
using System.Linq;
using System.Data.SQLite;

namespace ExSignRules
{
    public partial class MainWindow
    {
        public String Ou_Path = "";
        public string calender_dates = "";

        public List<Rule_list> Full_Rule_listbox_list = new List<Rule_list>();
        /// <summary>
        /// Source list bound to Rules_list.ItemsSource, which Refreshtable clears and rebuilds from
        /// tblRules on every refresh.
        /// </summary>
        public List<Rule_list> Rule_listbox_list = new List<Rule_list>();
        /// <summary>
        /// Condition rows for the rule being edited; both Refreshtable and the uncheck handler
        /// empty it.
        /// </summary>
        public List<Rule_data> Db_cond_list = new List<Rule_data>();
        public List<Rule_data> Db_exc_list = new List<Rule_data>();
        /// <summary>
        /// Pending sub-rule changes for the rule being edited; Refreshtable empties all three
        /// lists, so anything unsaved is dropped on refresh.
        /// </summary>
        public List<Rule_data> New_sub_rule_list = new List<Rule_data>();
        public List<Rule_data> Remove_sub_rule_list = new List<Rule_data>();
        public List<Update_Rule_data> Update_sub_rule_list = new List<Update_Rule_data>();

        /// <summary>
        /// Set to true when a rule checkbox is unchecked while there are no unsaved changes.
        /// </summary>
        public Boolean new_rule_unchkd = true;

        private string rule_cond_id = null;
        private string sig_tbl_id = null;
        private string rule_name = null;
        private string temp_field = null;

        private string db_rule_cond_id;
        private string db_sig_html;
        private string db_sig_rtf;
        private string db_sig_txt;
        private string db_sig_tbl_id;
        private string db_rule_name;
        private string db_rule_desc;
        private string db_rule_type;

        public Boolean db_enable;
        public Boolean db_sig_html_chng;
        public Boolean db_sig_rtf_chng;
        public Boolean db_rule_processing;
        public Boolean new_rule_added;
        public Boolean new_rule_clicked;
        /// <summary>
        /// Refreshtable resets this to false, and the uncheck handler clears the form only while it
        /// is false.
        /// </summary>
        public Boolean somethingchanged;
        public Boolean service_startup;

        /// <summary>
        /// The Tag of this checkbox holds the Rule_list of the previously checked rule, which
        /// Refreshtable uses to put the check mark back after rebuilding the list.
        /// </summary>
        CheckBox prechkd = new CheckBox();
        /// <summary>
        /// Refreshtable copies prechkd.Tag here and writes it back whenever its Rule_cond_id is
        /// non-null.
        /// </summary>
        Rule_list temp_value = new Rule_list();
        Rule_list Chkd_rule = new Rule_list();

        private int number_of_rule;
        private int db_rule_num;
        /// <summary>
        /// Starts at 90, but the constructor calls Refreshtable, which sets it to 35, so editing
        /// begins at 35.
        /// </summary>
        private int canvas_top = 90;
        private int main_tab_index;

        private int exc_number_of_rule;
        private int exc_db_rule_num;
        private int exc_canvas_top = 90;
        const string Service_Name = "ExSignService";

        System.Windows.Media.Color tempcolorblue = System.Windows.Media.Color.FromRgb(46, 141, 230); // background and border colors
        /// <summary>
        /// Replaced in the constructor by a brush built from tempcolorblue, after Refreshtable has
        /// already run.
        /// </summary>
        System.Windows.Media.SolidColorBrush tempbrushblue = new System.Windows.Media.SolidColorBrush();
        public MainWindow()
        {
            // Named controls such as Delete and htmlEditor exist only after InitializeComponent,
            // so it must come first.
            InitializeComponent();
            // Sets up log4net from the XML configuration in the application config file.
            log4net.Config.XmlConfigurator.Configure();
            // Each toolbar action is dimmed to 0.2 opacity and made hit-test invisible, so it
            // looks disabled and ignores clicks.
            Delete.Opacity = 0.2;
            Delete.IsHitTestVisible = false;
            Copy_rule.Opacity = 0.2;
            Copy_rule.IsHitTestVisible = false;
            Pr_Down.Opacity = 0.2;
            Pr_Down.IsHitTestVisible = false;
            Pr_Up.Opacity = 0.2;
            Pr_Up.IsHitTestVisible = false;
            Next_tab.Visibility = Visibility.Hidden;
            Pre_tab.Visibility = Visibility.Hidden;
            Save_tab.Visibility = Visibility.Hidden;
            Refreshtable();

            tempbrushblue = new SolidColorBrush(tempcolorblue);
            hlptxt11.Text = " In General tab, please specify the general information of the rule to identify the rule later on. " +
                "You can also \n Enable/Disable rule from here.";

            hlptxt21.Text = " In Conditions tab, please specify the conditions to be met to apply this rule. An email will be processed to meet" +
                "\n all the conditions of the rule and will apply the Signature defined in Signature tab.";

            hlptxt31.Text = " In Signature tab, please specify the signature to be applied on the email. Here you can specify plain text, rich text" +
                "\n and HTML format of the signatures.";


            // These brace-wrapped tokens are listed for the user to place in a signature.
            sig_template.Text = "DATA TAGS";
            datatag_list.Items.Add("{FirstName}");
            datatag_list.Items.Add("{LastName}");
            datatag_list.Items.Add("{DisplayName}");
            datatag_list.Items.Add("{Initials}");
            datatag_list.Items.Add("{Email}");
            datatag_list.Items.Add("{JobTitle}");
            datatag_list.Items.Add("{Department}");
            datatag_list.Items.Add("{ThumbnailPhoto}");
            datatag_list.Items.Add("{Company}");
            datatag_list.Items.Add("{TelephoneWork}");
            datatag_list.Items.Add("{TelephoneHome}");
            datatag_list.Items.Add("{Mobile}");
            datatag_list.Items.Add("{Fax}");
            datatag_list.Items.Add("{IPPhone}");
            datatag_list.Items.Add("{Pager}");
            datatag_list.Items.Add("{WebPage}");
            datatag_list.Items.Add("{Office}");
            datatag_list.Items.Add("{Street}");
            datatag_list.Items.Add("{POBox}");
            datatag_list.Items.Add("{City}");
            datatag_list.Items.Add("{State}");
            datatag_list.Items.Add("{PostalCode}");
            datatag_list.Items.Add("{Country}");

            // The release date is read through database_con.ReadKey with a key path and a value
            // name, and shown in the about text.
            String releasedate = ExSignRules.Classes.database_con.ReadKey(@"SOFTWARE\ExSign\", "ReleaseDate");
            release_date_txt.Text = "Released on " + releasedate.ToString();

            Dashboardfunc();
            service_startup = true;
            // Shows the licensing status held by App in the status bar.
            stbar_licensing.Text = App.LicenseStatus;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the rule list on demand; Refreshtable repeats the clearing itself, so the
        /// result is the same as any other refresh.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Rule_listbox_list.Clear();
            Rules_list.ItemsSource = null;
            Refreshtable();
        }

        /// <summary>
        /// Resets the editor, reloads the rules and restores the earlier check mark; it is called
        /// from the constructor and from Refresh_Click.
        /// </summary>
        private void Refreshtable()
        {
            somethingchanged = false;

            tab_control.Visibility = Visibility.Hidden;
            Next_tab.Visibility = Visibility.Hidden;
            Pre_tab.Visibility = Visibility.Hidden;
            Save_tab.Visibility = Visibility.Hidden;
            // Save is dimmed and made unclickable as well as hidden, so a later step that only
            // shows it still leaves it disabled.
            Save_tab.Opacity = 0.2;
            Save_tab.IsHitTestVisible = false;

            tab_control.SelectedIndex = 0;
            htmlEditor.ContentHtml = "";                                // clear function to form to default values
            rtfhtmlEditor.ContentHtml = "";
            rule_name_txtbx.Text = "";
            rule_desc_txtbx.Text = "";
            cond_canvas.Children.Clear();
            canvas_top = 35;                                        // frame starts always from default distance to cover name, enable & desc
            db_rule_num = 0; number_of_rule = 0;
            exc_canvas_top = 35;
            exc_db_rule_num = 0; exc_number_of_rule = 0;                          // number of rules is totally cleared (to add later)
            sig_tab_txtblk.Text = "";
            if (!(prechkd.Tag == null))                                 // vital for final condition 
            {
                temp_value = prechkd.Tag as Rule_list;                   // checking content of pre check box before destoryed (slightly late)
            }
            tab_control.SelectedIndex = 0;
            Rule_listbox_list.Clear();
            // ItemsSource is set to null before the rebind, so assigning the same plain List again
            // makes the ListBox re-read it, because a List raises no change notifications.
            Rules_list.ItemsSource = null;

            Remove_sub_rule_list.Clear();
            New_sub_rule_list.Clear();
            Update_sub_rule_list.Clear();

            Db_cond_list.Clear();

            tab_control.Visibility = Visibility.Hidden;

            // An editor's Document can be null before it has loaded; clearing the undo buffer
            // stops undo from bringing back the previous rule's text.
            if (htmlEditor.Document != null)
            {
                htmlEditor.Document.ClearUndoBuffer();
            }
            if (rtfhtmlEditor.Document != null)
            {
                rtfhtmlEditor.Document.ClearUndoBuffer();
            }

            // measure main query to fetch all the rules from database
            ExSignRules.Classes.database_con.ConTest();

            // SELECT * is read by column position: 0 name, 1 signature id, 2 condition id, 4
            // enable flag, 6 priority and 12 type, so reordering table columns breaks this
            // mapping.
            DataTable rulename_Dt = ExSignRules.Classes.database_con.Reading_table("SELECT * FROM tblRules where IsDeleted IS false ORDER BY Priority ASC");
            int i = 0;

            if (rulename_Dt.Rows.Count > 0)
            {
                no_rule.Visibility = Visibility.Hidden;
                for (i = 0; i < rulename_Dt.Rows.Count; i++)
                {
                    // listing all the rules available
                    string rulename = rulename_Dt.Rows[i][0].ToString();
                    string sig_tiny_id = rulename_Dt.Rows[i][1].ToString();
                    string cond_tiny_id = rulename_Dt.Rows[i][2].ToString();
                    // The exception id is always left empty here.
                    string exc_tiny_id = "";
                    string priority_num = rulename_Dt.Rows[i][6].ToString();
                    string type_num = rulename_Dt.Rows[i][12].ToString();
                    string enable_val = "";
                    // The enable column's ToString gives "True" or "False", and each value picks
                    // an icon path; any other value leaves Source_path empty.
                    if (rulename_Dt.Rows[i][4].ToString() == "True")
                    {
                        enable_val = @"Resources/Images/enable.png";
                    }
                    else if (rulename_Dt.Rows[i][4].ToString() == "False")
                    {
                        enable_val = @"Resources/Images/disable.png";
                    }
                    Rule_listbox_list.Add(new Rule_list() { Rule_Name = rulename, Sig_tb_ID = sig_tiny_id, Rule_cond_id = cond_tiny_id, Rule_exc_id = exc_tiny_id, Source_path = enable_val, Rule_priority = priority_num, Type = type_num });        // supplying current rules to listbox (source list)
                }
            }
            else
            {
                // With no rows, one placeholder item with explanatory text is listed in place of
                // any rule.
                string rulename = "No record found.";
                string sig_tiny_id = "No rule exists right now.";
                string cond_tiny_id = "No rule exists right now.";
                string priority_num = "No rule exists right now.";
                string enable_val = "0";
                string type_num = "";
                tab_control.Visibility = Visibility.Hidden;
                Rule_listbox_list.Add(new Rule_list() { Rule_Name = rulename, Sig_tb_ID = sig_tiny_id, Rule_cond_id = cond_tiny_id, Source_path = priority_num, Rule_priority = enable_val, Type = type_num });        // supplying current rules to listbox (source list)        
            }

            Rules_list.ItemsSource = Rule_listbox_list;              // ultimate listbox for displaying (displayed list)

            // Final conditions ahead

            if (temp_value.Rule_cond_id != null)                                // if pre-checked box is kept saved or if it was in srch mode
            {
                prechkd.Tag = temp_value;                                  // if not kept saved then save it here
            }

            if (prechkd.Tag != null)                                // assiging the last check mark to next checked rule if not near bottom , now saved tag wont work until else if
            {
                try
                {
                    // Each item's container is fetched in turn; containers for virtualized items
                    // off screen are null, so the item is scrolled into view and the layout
                    // updated to create one.
                    for (int i1 = 0; i1 < Rules_list.Items.Count; i1++)
                    {
                        ListBoxItem myListBoxItem = (ListBoxItem)(Rules_list.ItemContainerGenerator.ContainerFromItem(Rules_list.Items[i1]));
                        if (myListBoxItem == null)
                        {
                            Rules_list.ScrollIntoView(Rules_list.Items[i1]);
                            Rules_list.UpdateLayout();
                            myListBoxItem = (ListBoxItem)(Rules_list.ItemContainerGenerator.ContainerFromItem(Rules_list.Items[i1]));
                        }
                        // The checkbox lives in the item's DataTemplate, so it is found by name
                        // through the item's ContentPresenter.
                        ContentPresenter myContentPresenter = FindVisualChild<ContentPresenter>(myListBoxItem);

                        CheckBox chckbx_rule = (CheckBox)myContentPresenter.ContentTemplate.FindName("Rule_list_chkbox", myContentPresenter);

                        // Rules are matched on Rule_cond_id; on a match the checkbox is checked
                        // and the tab last shown is selected again from main_tab_index.
                        if ((chckbx_rule.Tag as Rule_list).Rule_cond_id == (prechkd.Tag as Rule_list).Rule_cond_id)
                        {
                            chckbx_rule.IsChecked = true;
                            tab_control.SelectedIndex = main_tab_index;
                        }

                    }
                }
                catch (Exception) { }
            }
            else if (prechkd.Tag == null && Rules_list.Items.Count > 0 && !new_rule_clicked && new_rule_added)
            {
                Rules_list.SelectedIndex = Rules_list.Items.Count - 1;          // assign rule to last added rule
                // Cleared so that the last item is auto-selected only once per added rule.
                new_rule_added = false;
            }

        }

        /// <summary>
        /// With unsaved changes pending, unchecking leaves the form untouched; otherwise the
        /// actions are disabled and every field, canvas counter and condition list is reset.
        /// </summary>
        private void Rule_list_chkbox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (somethingchanged == false)
            {
                Delete.Opacity = 0.2;
                Delete.IsHitTestVisible = false;
                Copy_rule.Opacity = 0.2;
                Copy_rule.IsHitTestVisible = false;
                Pr_Down.Opacity = 0.2;
                Pr_Down.IsHitTestVisible = false;
                Pr_Up.Opacity = 0.2;
                Pr_Up.IsHitTestVisible = false;
                new_rule_unchkd = true;
                tab_control.SelectedIndex = 0;
                htmlEditor.ContentHtml = "";                                // clear function to form to default values
                rtfhtmlEditor.ContentHtml = "";
                rule_name_txtbx.Text = "";
                rule_desc_txtbx.Text = "";
                cond_canvas.Children.Clear();
                canvas_top = 35;                                        // frame starts always from default distance to cover name, enable & desc
                db_rule_num = 0; number_of_rule = 0;
                exc_canvas_top = 35;
                exc_db_rule_num = 0; exc_number_of_rule = 0;                          // number of rules is totally cleared (to add later)

                sig_tab_txtblk.Text = "";

                Db_cond_list.Clear();

                tab_control.Visibility = Visibility.Hidden;
                Next_tab.Visibility = Visibility.Hidden;
                Pre_tab.Visibility = Visibility.Hidden;
                Save_tab.Visibility = Visibility.Hidden;

                // The tab headers stop taking clicks until a rule is checked again or a new rule
                // is started.
                tab_name.IsHitTestVisible = false;                              // section off all the tabs until a new rule is made or an existing rule is selected
                tab_cond.IsHitTestVisible = false;
                tab_sig.IsHitTestVisible = false;
                tab_cond.IsHitTestVisible = false;
            }
        }
    }
}
