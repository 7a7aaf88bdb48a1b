/*
 * Lets the user enter a domain controller address and an account, checks them with
 * database_con.CheckDCconnectivity, and stores them under the registry path SOFTWARE\ExSign\. The
 * password is stored encrypted by CryptoHelper, with the username as the salt. The constructor
 * fills the boxes from the same registry values. The Save button stays dimmed and unclickable
 * until a key press reaches User_txtbx_PreviewKeyDown. Empty fields get a red border that a
 * three-second DispatcherTimer resets. Results go to the owning MainWindow's status bar, so the
 * window must have a MainWindow as Owner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ExSignLib;
using ExSignRules.Classes;

namespace ExSignRules
{
  public partial class Settings : Window
  {
    /// <summary>
    /// Holds the last connectivity result; it is read only right after it is set in
    /// Save_settings_Click.
    /// </summary>
    bool result = false;

    public Settings()
    {
      InitializeComponent();
      Input_txtbx();
      // Save starts disabled even when values were loaded from the registry, so an untouched form
      // cannot be saved again.
      Save_settings.IsHitTestVisible = false;
      Save_settings.Opacity = 0.2;
      domain_txtbx.Focus();
      hlptxt11.Text = " To pull a user profile values from Active Directory, an account with\n proper rights is required. Please specify your domain controller\n and credentials details.";

    }

    private void Save_settings_Click(object sender, RoutedEventArgs e)
    {
      if (domain_txtbx.Text != "" && user_txtbx.Text != "" && pass_txtbx.Password != "")
      {
        this.Cursor = Cursors.Wait;

        // The check runs on the UI thread, so the window blocks until it returns; the wait cursor
        // signals that.
        result = database_con.CheckDCconnectivity(domain_txtbx.Text, user_txtbx.Text, pass_txtbx.Password);


          this.Cursor = Cursors.Arrow;
          if (result)
          {
            string RegPath = "SOFTWARE\\ExSign\\";
            database_con.Write_reg(RegPath, "Domain", domain_txtbx.Text);
            database_con.Write_reg(RegPath, "Username", user_txtbx.Text);
            // The username is the salt, so Input_txtbx can decrypt the password only with the same
            // stored username; both values are written together here. EncStr returns an empty
            // string if encryption throws, and that empty value is then stored.
            string pass_val = EncStr(pass_txtbx.Password, user_txtbx.Text);
            database_con.Write_reg(RegPath, "Password", pass_val);
            // Save is dimmed again until the next key press.
            Save_settings.IsHitTestVisible = false;
            Save_settings.Opacity = 0.2;
            (Owner as MainWindow).St_bar_message("Domain Controller settings saved successfully.");
          }
          else
          {
            (Owner as MainWindow).St_bar_message("Unable to connect domain controller, please check credentials.");
          }
        }
        else
      {

        if (domain_txtbx.Text == "")
        {
          domain_txtbx.BorderBrush = Brushes.Red;
          domain_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
          // Each empty field starts its own timer, but any tick resets all three borders. With two
          // empty fields, both borders clear on the first tick and the second tick repeats the
          // reset.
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
    /// Stops the timer that fired so it runs only once. It then sets all three boxes back to the
    /// #FFABADB3 border, whichever field was flagged.
    /// </summary>
    private void dispatcherTimer_Tick(object sender, EventArgs e)
    {
      DispatcherTimer timer = sender as DispatcherTimer;
      if (timer != null)
      {
        timer.Stop();
      }
      domain_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
      SolidColorBrush colr_brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFABADB3"));
      domain_txtbx.BorderBrush = colr_brush;
      user_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
      user_txtbx.BorderBrush = colr_brush;
      pass_txtbx.BorderThickness = new Thickness(1, 1, 1, 1);
      pass_txtbx.BorderBrush = colr_brush;
    }

    /// <summary>
    /// A registry value read as empty leaves its box unchanged. The password is decrypted with the
    /// stored username as the salt. DecStr returns an empty string when decryption throws, which
    /// leaves the password box empty.
    /// </summary>
    private void Input_txtbx()
    {
      string RegPath = "SOFTWARE\\ExSign\\";
      string domain = database_con.ReadKey(RegPath, "Domain");
      string username = database_con.ReadKey(RegPath, "Username");
      string password = database_con.ReadKey(RegPath, "Password");
      if (domain != "")
      {
        domain_txtbx.Text = domain;
      }
      if (username != "")
      {
        user_txtbx.Text = username;
      }
      if (password != "")
      {
        string pass_val = DecStr(password, username);
        pass_txtbx.Password = pass_val;
      }
    }

    private void Cancel_settings_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Any key press enables Save; there is no check that the text actually changed.
    /// </summary>
    private void User_txtbx_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      Save_settings.IsHitTestVisible = true;
      Save_settings.Opacity = 1;
    }

    #region Encrypt/Decrypt

    /// <summary>
    /// Wraps CryptoHelper.Encrypt and catches any exception, returning an empty string instead, so
    /// callers never see the failure.
    /// </summary>
    private static string EncStr(string decString, string decSalt)
    {
      string result = String.Empty;
      try
      {
        result = CryptoHelper.Encrypt(decString, decSalt);
      }
      catch { }
      return result;
    }

    /// <summary>
    /// Same pattern as EncStr: any exception from CryptoHelper.Decrypt yields an empty string.
    /// </summary>
    private static string DecStr(string encString, string encSalt)
    {
      string result = String.Empty;
      try
      {
        result = CryptoHelper.Decrypt(encString,encSalt);
      }
      catch { }
      return result;
    }

    #endregion
  }
}
