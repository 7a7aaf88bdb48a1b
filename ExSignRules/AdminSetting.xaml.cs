/*
 * Edits the settings for updating users' Sent Items: whether updating is enabled, whether a copy
 * is kept, the EWS server, and an admin account with impersonation rights, all stored under the
 * SOFTWARE\ExSign registry key. The constructor disables the inputs and the Save button, then
 * loads stored values through Input_txtbx when SentItemsEnabled is 0 or 1. The checkbox handlers
 * enable or disable the inputs, and the click and key handlers re-enable Save. Save_settings_Click
 * checks EWS connectivity and impersonation rights before writing, and stores the password
 * encrypted with the user name as salt. Missing fields are outlined in red, and a timer resets
 * them after three seconds.
 */
using ExSignLib;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExSignRules
{
    /// <summary>
    ///     Class that implements the adminsetting dialog.   
    /// </summary>
    public partial class AdminSetting : Window
    {


        bool result = false;

        /// <summary>
        /// adminsetting method to set the admin setting 
        /// </summary>
        public AdminSetting()
        {
            // Inputs start disabled and are only enabled by En_sentbox_Checked.
            InitializeComponent();

            domain_txtbx.IsEnabled = false;
            user_txtbx.IsEnabled = false;
            pass_txtbx.IsEnabled = false;
            copy_sentbox.IsEnabled = false;


            hlptxt11.Text = @" To update Sent Items, an account with impersonation rights is required
 on users' mailboxes. Please specify an account which must be a
 member of 'Organization Management' group. If the account has no
 impersonation rights, it will be added. ";
            // Save is made unclickable and faded until one of the change handlers restores it.
            Save_settings.IsHitTestVisible = false;
            Save_settings.Opacity = 0.2;

            // Any value other than 0 or 1, including a missing one, leaves the checkbox and inputs
            // in the state set above.
            string SentItemsEnabled = Classes.database_con.ReadKey(@"SOFTWARE\ExSign\", "SentItemsEnabled");

            if (SentItemsEnabled == "0")
            {
                // Stored values are loaded even when the feature is off, so they are visible; the
                // inputs are disabled again after Input_txtbx runs.
                en_sentbox.IsChecked = false;
                Input_txtbx();
                domain_txtbx.IsEnabled = false;
                user_txtbx.IsEnabled = false;
                pass_txtbx.IsEnabled = false;
                copy_sentbox.IsEnabled = false;
            }
            else if (SentItemsEnabled == "1")
            {
                en_sentbox.IsChecked = true;
                Input_txtbx();
            }
        }

        /// <summary>
        /// Save_settings_Click event gets triggered on click of save button in adminsetting window
        /// </summary>
        private void Save_settings_Click(object sender, RoutedEventArgs e)
        {
            // The EWS path only runs when all three fields are filled and the box is checked;
            // every other case falls through to the checks below.
            if (domain_txtbx.Text != "" && user_txtbx.Text != "" && pass_txtbx.Password != "")
            {
                if (en_sentbox.IsChecked == true)
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    EWSWrapper EW = new EWSWrapper();
                    // Connectivity is tested against the entered server, requesting
                    // Exchange2013_SP1, before any rights are checked or assigned.
                    if (EW.CheckEWSconnectivity(domain_txtbx.Text, true, ExchangeVersion.Exchange2013_SP1))
                    {
                        PSOperations PSO = new PSOperations(0, @"C:\Program Files\ExSign\Logs");

                        // Impersonation rights are checked first and only assigned when missing.
                        // If neither call reports success, nothing is written to the registry.
                        bool PSentry = PSO.GetManagementRoleAssignment(user_txtbx.Text);
                        if (!PSentry)
                        {
                            PSentry = PSO.SetManagementRoleAssignment(user_txtbx.Text, "");
                        }

                        if (PSentry)
                        {
                            string ExSignRegPath = "SOFTWARE\\ExSign\\";
                            try
                            {
                                int SenditemFlag = 0;
                                int CopySenditemFlag = 0;
                                // This branch only runs with the box checked, so SenditemFlag is
                                // always 1 here.
                                if (en_sentbox.IsChecked == true)
                                {
                                    SenditemFlag = 1;
                                }
                                else
                                {
                                    SenditemFlag = 0;
                                }

                                if (copy_sentbox.IsChecked == true)
                                {
                                    CopySenditemFlag = 1;
                                }
                                else
                                {
                                    CopySenditemFlag = 0;
                                }

                                // SetValue with an int stores both flags as numeric registry
                                // values, while the text settings below go through Write_reg.
                                Classes.database_con.GetRegistryKey(ExSignRegPath, true).SetValue("SentItemsEnabled", SenditemFlag);
                                Classes.database_con.GetRegistryKey(ExSignRegPath, true).SetValue("SentItemsCopy", CopySenditemFlag);

                                Classes.database_con.Write_reg(ExSignRegPath, "EWS", domain_txtbx.Text);
                                Classes.database_con.Write_reg(ExSignRegPath, "AdminUsername", user_txtbx.Text);
                                // The password is encrypted with the user name as salt, so
                                // Input_txtbx can only recover it with the same stored user name;
                                // otherwise DecStr returns an empty string.
                                string EncryptPassword = EncStr(pass_txtbx.Password, user_txtbx.Text);
                                Classes.database_con.Write_reg(ExSignRegPath, "AdminPassword", EncryptPassword);

                                // Save greys out again once the values are stored, until the next
                                // change.
                                Save_settings.IsHitTestVisible = false;
                                Save_settings.Opacity = 0.2;
                                (Owner as MainWindow).St_bar_message("Sent Items settings saved successfully.");
                            }
                            catch (Exception ex)
                            {
                                (Owner as MainWindow).St_bar_message(ex.Message);
                            }
                        }
                        else
                        {
                            (Owner as MainWindow).St_bar_message("Unable to set impersonation rights for the specified account, please set it manually.");
                        }
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                    }
                    else
                    {
                        (Owner as MainWindow).St_bar_message("Unable to connect to EWS, please check connectivity.");
                    }
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                    return;
                }
            }

            // When unchecked, only SentItemsEnabled is set to 0; the stored server, account and
            // copy flag are kept for when the feature is re-enabled.
            if (en_sentbox.IsChecked == false)
            {
                string ExSignRegPath = "SOFTWARE\\ExSign\\";
                int SenditemFlag = 0;
                Classes.database_con.GetRegistryKey(ExSignRegPath, true).SetValue("SentItemsEnabled", SenditemFlag);
                Save_settings.IsHitTestVisible = false;
                Save_settings.Opacity = 0.2;
                (Owner as MainWindow).St_bar_message("Sent Items settings saved successfully.");
                return;
            }
            else
            {
                // When the box is checked and a field is missing, each empty field gets a red
                // border and its own three-second timer.
                if (domain_txtbx.Text == "")
                {
                    domain_txtbx.BorderBrush = Brushes.Red;
                    domain_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
                    DispatcherTimer dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                    dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                    dispatcherTimer.Start();
                }

                if (user_txtbx.Text == "")
                {
                    user_txtbx.BorderBrush = Brushes.Red;
                    user_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
                    DispatcherTimer dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                    dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                    dispatcherTimer.Start();
                }

                if (pass_txtbx.Password == "")
                {
                    pass_txtbx.BorderBrush = Brushes.Red;
                    pass_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
                    DispatcherTimer dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                    dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                    dispatcherTimer.Start();
                }
            }
        }

        /// <summary>
        /// timer tike that specify the border brush, thickness of the ui element 
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            (sender as DispatcherTimer)?.Stop();

            // Each tick restores all three borders to the default grey, whichever field started
            // the timer, and stops only the timer that fired.
            domain_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
            SolidColorBrush scb = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFABADB3"));
            domain_txtbx.BorderBrush = scb;

            user_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
            SolidColorBrush scb1 = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFABADB3"));
            user_txtbx.BorderBrush = scb;

            pass_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
            SolidColorBrush scb2 = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFABADB3"));
            pass_txtbx.BorderBrush = scb;
        }

        /// <summary>
        /// input_txtbx is to populate data in txtbx for admin setting window from register
        /// </summary>
        private void Input_txtbx()
        {
            string ExSignRegPath = "SOFTWARE\\ExSign\\";
            // Values are compared with the literals 0 and 1, so any other SentItemsCopy value
            // leaves copy_sentbox as it was.
            string SenditemFlag = Classes.database_con.ReadKey(ExSignRegPath, "SentItemsEnabled");
            string CopySenditemFlag = Classes.database_con.ReadKey(ExSignRegPath, "SentItemsCopy");
            string ExchangeDomain = Classes.database_con.ReadKey(ExSignRegPath, "EWS");
            string AdminUsername = Classes.database_con.ReadKey(ExSignRegPath, "AdminUsername");
            string AdminPass = Classes.database_con.ReadKey(ExSignRegPath, "AdminPassword");

            if (CopySenditemFlag == "0")
            {
                copy_sentbox.IsChecked = false;
            }
            else if (CopySenditemFlag == "1")
            {
                copy_sentbox.IsChecked = true;
            }

            if (AdminUsername != "")
            {
                user_txtbx.Text = AdminUsername;
            }
            // The stored password is decrypted with the stored user name as salt; a failure leaves
            // an empty password box.
            if (AdminPass != "")
            {
                string RadminPassword = DecStr(AdminPass, AdminUsername);
                pass_txtbx.Password = RadminPassword;
            }
            // A stored server is shown and given focus. With no server stored and the box checked,
            // the server is looked up through PSOperations.GetEWS, and focus moves to the user
            // box.
            if (ExchangeDomain != "")
            {
                domain_txtbx.Text = ExchangeDomain;
                domain_txtbx.Focus();
            }
            else if (ExchangeDomain == "")
            {
                if (en_sentbox.IsChecked == true)
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    string RadminPassword = DecStr(AdminPass, AdminUsername);
                    PSOperations PSO = new PSOperations(0, @"C:\Program Files\ExSign\Logs");
                    string DCServer = PSO.GetEWS("");
                    domain_txtbx.Text = DCServer;
                    // The PSOperations instance is disposed right after the lookup.
                    PSO.Dispose();
                    user_txtbx.Focus();
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }

        private void Cancel_settings_Click(object sender, RoutedEventArgs e)
        {

            // Closes the window without writing anything.
            this.Close();
        }

        private void User_txtbx_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Any key press in the attached control enables Save, even when the text does not
            // change.
            Save_settings.IsHitTestVisible = true;
            Save_settings.Opacity = 1.0;
        }

        /// <summary>
        /// enc_str method is to encrypt the encString with the Salt value encSalt
        /// </summary>
        private static string EncStr(string decString, string decSalt)
        {
            string encString = string.Empty;
            try
            {
                // Any exception from CryptoHelper.Encrypt yields an empty string instead.
                encString = CryptoHelper.Encrypt(decString, decSalt);
            }
            catch
            {

            }

            return encString;
        }

        /// <summary>
        /// Dec_str method is to decrypt the encString with the Salt value encSalt
        /// </summary>
        private static string DecStr(string encString, string encSalt)
        {
            string decString = string.Empty;
            try
            {
                // Any exception from CryptoHelper.Decrypt, such as for text that is not Base64,
                // yields an empty string instead.
                decString = CryptoHelper.Decrypt(encString, encSalt);
            }
            catch
            {

            }

            return decString;
        }

        /// <summary>
        /// en_sentbox_click event gets triggered wh en the en_sentbox(enable sent item checkbox) checkbox is clicked
        /// </summary>       
        private void En_sentbox_Click(object sender, RoutedEventArgs e)
        {
            // Clicking only enables Save; the enabled state of the inputs follows the Checked and
            // Unchecked handlers.
            Save_settings.IsHitTestVisible = true;
            Save_settings.Opacity = 1.0;
        }

        /// <summary>
        /// en_sentbox_check event gets triggered when the en_sentbox(enable sent item checkbox) checkbox is checked
        /// </summary>       
        private void En_sentbox_Checked(object sender, RoutedEventArgs e)
        {
            domain_txtbx.IsEnabled = true;
            user_txtbx.IsEnabled = true;
            pass_txtbx.IsEnabled = true;
            copy_sentbox.IsEnabled = true;

            // Reloading here also runs the EWS server lookup in Input_txtbx when no server is
            // stored.
            Input_txtbx();
        }

        /// <summary>
        /// en_sentbox_checked event gets triggered when the en_sentbox(enable sent item checkbox) checkbox is unchecked
        /// </summary>       
        private void En_sentbox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Disabling keeps the entered text; re-checking shows it again, except where
            // Input_txtbx overwrites fields that have stored values.
            domain_txtbx.IsEnabled = false;
            user_txtbx.IsEnabled = false;
            pass_txtbx.IsEnabled = false;
            copy_sentbox.IsEnabled = false;
        }

        /// <summary>
        /// copy_sentbox_click event gets triggered when the copy_sentbox(copy sent item checkbox) checkbox is clicked
        /// </summary>
        private void Copy_sentbox_Click(object sender, RoutedEventArgs e)
        {
            // Like the enable box, the copy box only enables Save; its checked state is read when
            // saving.
            Save_settings.IsHitTestVisible = true;
            Save_settings.Opacity = 1.0;
        }
    }
}
