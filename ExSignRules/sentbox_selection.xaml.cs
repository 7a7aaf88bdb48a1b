/*
 * A settings window that chooses which mailboxes have their Sent Items messages updated with a
 * Signature or Disclaimer. The selector's index, 0, 1 or 2, is stored as SentItemsMailboxes under
 * the ExSign registry key. Index 0 dims and disables the mailbox box and list, while 1 and 2
 * enable them and show the names stored in tblSentMailboxes. Adding or deleting a mailbox writes
 * straight to that table and then reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for Sentbox_Selection.xaml
    /// </summary>
    public partial class Sentbox_Selection : Window
    {
        /// <summary>
        /// Stays false while the constructor sets the initial selection, so SelectionChanged
        /// neither writes the registry nor reports to the Owner during loading.
        /// </summary>
        bool started;
        List<Mail_box> Mail_box_list = new List<Mail_box>();

        public Sentbox_Selection()
        {
            InitializeComponent();
            hlptxt11.Text = " Specify the mailboxes whose email messages in Sent Items will be "
                + "\n updated with appropriate Signature or Disclaimer.";

            // Controls start disabled and dimmed; setting SelectedIndex below raises
            // SelectionChanged, which enables the box and list for index 1 or 2. The Add button is
            // enabled only by typing.
            txtblk_add_mailbox.IsHitTestVisible = false;
            txtblk_add_mailbox.Opacity = 0.2;
            btn_mailbox_add.IsHitTestVisible = false;
            btn_mailbox_add.Opacity = 0.2;
            Mailbox_listbox.IsHitTestVisible = false;
            Mailbox_listbox.Opacity = 0.2;


            Load_list();
            String status = Classes.database_con.ReadKey("SOFTWARE\\ExSign\\", "SentItemsMailboxes");

            // Any stored value other than "1" or "2" selects index 0.
            if (status == "1")
            {
                Sent_mailbox_config.SelectedIndex = 1;
            }
            else if (status == "2")
            {
                Sent_mailbox_config.SelectedIndex = 2;
            }
            else
            {
                Sent_mailbox_config.SelectedIndex = 0;
            }

            started = true;
        }
        private void Load_list()
        {
            try
            {
                // The list is rebuilt and ItemsSource reset to null first, because a plain List
                // does not notify the ListBox of changes and assigning the same instance again
                // would not refresh it.
                Mail_box_list.Clear();

                Mailbox_listbox.ItemsSource = null;

                System.Data.DataTable dt = Classes.database_con.Reading_table("SELECT * FROM tblSentMailboxes");           

                int cnt = 0;

                if (dt.Rows.Count > 0)
                {
                    for (cnt = 0; cnt < dt.Rows.Count; cnt++)
                    {
                        // Only the first column of each row is used as the mailbox name.
                        string mailbx = dt.Rows[cnt][0].ToString();                                            
                        Mail_box_list.Add(new Mail_box { Mail_box_Name = mailbx });
                    }
                }

                Mailbox_listbox.ItemsSource = Mail_box_list;
            }
            catch(Exception)
            {

            }
        }

        private void Save_settings_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void Cancel_settings_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Sent_mailbox_config_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 or 2 enables the box and list and reloads the names; index 0 dims them and
            // empties the shown list without deleting any table rows.
            if (Sent_mailbox_config.SelectedIndex > 0 )
            {
                txtblk_add_mailbox.IsHitTestVisible = true;
                txtblk_add_mailbox.Opacity = 1;

              
                Mailbox_listbox.IsHitTestVisible = true;
                Mailbox_listbox.Opacity = 1;

                Load_list();
            }
            else if(Sent_mailbox_config.SelectedIndex == 0)
            {
                txtblk_add_mailbox.IsHitTestVisible = false;
                txtblk_add_mailbox.Opacity = 0.2;
                
                Mailbox_listbox.IsHitTestVisible = false;
                Mailbox_listbox.Opacity = 0.2;

                Mail_box_list.Clear();
                Mailbox_listbox.ItemsSource = null;
            }
            String SubKey = "SOFTWARE\\ExSign\\";

            // All three branches write the same thing, so any index from 0 to 2 is saved as an int
            // and reported to the owning MainWindow; an index of -1 saves nothing.
            if ((Sent_mailbox_config.SelectedIndex == 0) && (started == true))
            {                
                Classes.database_con.GetRegistryKey(SubKey, true).SetValue("SentItemsMailboxes", Sent_mailbox_config.SelectedIndex);
                (Owner as MainWindow).St_bar_message("Update scope settings saved successfully.");
            }
            else if ((Sent_mailbox_config.SelectedIndex == 1) && (started == true))
            {                
                Classes.database_con.GetRegistryKey(SubKey, true).SetValue("SentItemsMailboxes", Sent_mailbox_config.SelectedIndex);
                (Owner as MainWindow).St_bar_message("Update scope settings saved successfully.");
            }
            else if ((Sent_mailbox_config.SelectedIndex == 2) && (started == true))
            {                
                Classes.database_con.GetRegistryKey(SubKey, true).SetValue("SentItemsMailboxes", Sent_mailbox_config.SelectedIndex);
                (Owner as MainWindow).St_bar_message("Update scope settings saved successfully.");
            }
        }

        private void Txtblk_add_mailbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The Add button tracks the text box: it is enabled once the box has text and disabled
            // again when the box is emptied.
            if ((txtblk_add_mailbox.Text != "") && (btn_mailbox_add.IsHitTestVisible == false))
            {
                btn_mailbox_add.IsHitTestVisible = true;
                btn_mailbox_add.Opacity = 1;
            }

            if ((txtblk_add_mailbox.Text == "") && (btn_mailbox_add.IsHitTestVisible == true))
            {
                btn_mailbox_add.IsHitTestVisible = false;
                btn_mailbox_add.Opacity = 0.2;
            }
        }

        private void Btn_mailbox_add_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string addmail = txtblk_add_mailbox.Text;
                // A name already in tblSentMailboxes is not inserted twice, but the box is still
                // cleared. Single quotes are doubled for the SQL literal.
                string select_mail = "SELECT * FROM tblSentMailboxes WHERE MailBox='" + addmail.Replace("'", "''") + "' ";

                System.Data.DataTable dt = Classes.database_con.Reading_table(select_mail);

                if (dt.Rows.Count == 0)
                {
                    string save_mail = "INSERT INTO tblSentMailboxes ( MailBox) VALUES ('" + addmail.Replace("'", "''") + "' );";
                    Classes.database_con.Insert_rule(save_mail);
                }
            }
            catch (Exception ex)
            {
                // The typed mailbox stays in the box, so the add can be tried again.
                (Owner as MainWindow).St_bar_message("Unable to add the mailbox: " + ex.Message);
                return;
            }
            // The box is cleared and the list reloaded; a failed insert has shown its own error.
            txtblk_add_mailbox.Text = "";
            Load_list();
        }

        private void Btn_mailbox_delete_Click(object sender, RoutedEventArgs e)
        {
            // Tag must carry the Mail_box of the row whose button was clicked; every row with that
            // name is deleted.
            string mail_id = ((sender as Button).Tag as Mail_box).Mail_box_Name;

            string delete_mail = "DELETE FROM tblSentMailboxes where MailBox =  '" + mail_id.Replace("'", "''") + "' ;";

            Classes.database_con.Insert_rule(delete_mail);
            Load_list();
        }

        /// <summary>
        /// When the clicked row is already selected, the mouse-down is marked handled so it travels
        /// no further; on an unselected row it passes through normally.
        /// </summary>
        private void ItemPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem itm = sender as ListBoxItem;
            e.Handled = itm.IsSelected;
        }
    }

    /// <summary>
    /// Row model for the mailbox list; Btn_mailbox_delete_Click reads it from the delete button's
    /// Tag.
    /// </summary>
    public class Mail_box 
    {
        public String Mail_box_Name { get; set; }
    }
}
