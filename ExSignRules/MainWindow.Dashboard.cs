/*
 * Fills the main window's dashboard. It counts rules from tblRules, reads connection and Sent
 * Items settings from registry keys under SOFTWARE\ExSign, reads the service's status and start
 * type, and counts rows of tblSentSignature. Dashboardfunc does the first fill on the UI thread.
 * It hands the directory and EWS checks to a BackgroundWorker, whose bw_Dashboard result comes
 * back through OnProgressChanged. A DispatcherTimer re-reads the message counts every 10 seconds
 * for whichever of the total, month or day buttons has the tempbrushblue background, so each
 * button's colour also records which view is active. The service Start and Stop handlers call
 * Dashboardfunc again, and Db_sub_rule_field builds a field combo box for a sub rule on a canvas.
 */
using ExSignRules.Classes;
using ExSignLib;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Data;
using Microsoft.Exchange.WebServices.Data;
using System.DirectoryServices;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

namespace ExSignRules
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one refresh timer shared by Dashboardfunc and its Tick handler. Dashboardfunc stops
        /// the instance held here before storing a new one, so repeated calls leave only one timer
        /// raising ticks.
        /// </summary>
        private DispatcherTimer chkdispatcherTimer_dashboard;

        /// <summary>
        /// Fills every dashboard panel from the rule database and the registry, starts the
        /// background connectivity check, and starts a 10-second refresh timer. Each call, including
        /// the calls after the service Start and Stop buttons, first stops the timer the call before
        /// started, so one timer refreshes the panels.
        /// </summary>
        private void Dashboardfunc()  // Creating and showing the table with the results
        {
            //Add Rule panel
            Dashboard_grid.Visibility = Visibility.Visible;
            // Hides the no-rule message, the save tab and the tab control, and clears prechkd, so
            // that only the dashboard grid shows.
            no_rule.Visibility = Visibility.Hidden;
            prechkd.IsChecked = false;
            Save_tab.Visibility = Visibility.Hidden;
            tab_control.Visibility = Visibility.Hidden;
            //get number of signature rules
            DataTable qry_result_rules_sig = database_con.Reading_table("SELECT * FROM tblRules where IsDeleted IS false AND Type = 'Signature' AND Enable ='True'");
            // Counting is done on the client side: every matching row is loaded into a DataTable
            // and Rows.Count is shown, rather than using SQL COUNT.
            Dashboard_rules_sig.Text = qry_result_rules_sig.Rows.Count.ToString();
            DataTable qry_result_rules = database_con.Reading_table("SELECT * FROM tblRules where IsDeleted IS false AND Type = 'Signature'");
            // Appends the total of non-deleted signature rules. For example, 3 enabled out of 5
            // non-deleted rules reads "3 rules enabled out of 5".
            Dashboard_rules_sig.Text += " rules enabled out of " + qry_result_rules.Rows.Count.ToString();
            //get number of disclaimer rules
            DataTable qry_result_rules_dis = database_con.Reading_table("SELECT * FROM tblRules where IsDeleted IS false AND Type = 'Disclaimer' AND Enable ='True'");
            Dashboard_rules_dis.Text = qry_result_rules_dis.Rows.Count.ToString();
            DataTable qry_result_rules_disall = database_con.Reading_table("SELECT * FROM tblRules where IsDeleted IS false AND Type = 'Disclaimer'");
            // Built the same way as the signature line, from two queries that differ only in the
            // Enable filter.
            Dashboard_rules_dis.Text += " rules enabled out of " + qry_result_rules_disall.Rows.Count.ToString();

            //DC connectivity panel
            string registry_name = @"SOFTWARE\ExSign\";
            // These registry values are read again in bw_Dashboard on the worker thread. Here they
            // only fill the panel labels.
            string domain = database_con.ReadKey(registry_name, "Domain");
            string username = database_con.ReadKey(registry_name, "Username");
            string password = DecStr(database_con.ReadKey(registry_name, "Password"), username);
            Dashboard_DC_DC.Text = domain;
            Dashboard_DC_Username.Text = username;
            //Sent items panel
            string sentitemenb = database_con.ReadKey(registry_name, "SentItemsEnabled");
            string ewsurl = database_con.ReadKey(registry_name, "EWS");
            string adminusername = database_con.ReadKey(registry_name, "AdminUsername");
            var sentitemcopy = database_con.ReadKey(registry_name, "SentItemsCopy");
            // Only the exact string "1" shows Yes. Any other value, including an empty one, shows
            // No.
            if (sentitemenb == "1")
                Dashboard_Sent_Status_En.Text = "Yes";
            else
                Dashboard_Sent_Status_En.Text = "No";


            // The copy setting follows the same rule: "1" means Enabled and anything else means
            // Disabled.
            if (sentitemcopy == "1")
                Dashboard_Sent_Copy_En.Text = "Enabled";
            else
                Dashboard_Sent_Copy_En.Text = "Disabled";

            string emailbx = database_con.ReadKey(registry_name, "SentItemsMailboxes");
            // "1" and "2" select their own text, and "0" or an empty value selects "all
            // mailboxes". Tracing "1": the first if sets the text, then the "2" test and the
            // else-if both fail, so the text stays. Any other value sets nothing and leaves the
            // text from an earlier call.
            if (emailbx == "1")
                Dashboard_Sent_Mailboxes.Text = "Update selected mailboxes only";
            if (emailbx == "2")
                Dashboard_Sent_Mailboxes.Text = "Update all mailboxes except selected";
            else if (emailbx == "0" || emailbx == "")
                Dashboard_Sent_Mailboxes.Text = "Update all mailboxes";

            // The EWS address and admin user are shown exactly as stored, and may be empty.
            Dashboard_Sent_EWS.Text = ewsurl;
            Dashboard_Sent_Username.Text = adminusername;

            //background worker
            BackgroundWorker bw1 = new BackgroundWorker();

            // what to do in the background thread
            bw1.DoWork += new DoWorkEventHandler(bw_Dashboard);

            // BackgroundWorker.ReportProgress throws InvalidOperationException unless
            // WorkerReportsProgress is true, so this must be set before the worker runs.
            bw1.WorkerReportsProgress = true;
            // ProgressChanged is raised through the synchronization context that RunWorkerAsync
            // captures, here the UI dispatcher. That is why OnProgressChanged may set TextBlocks
            // directly.
            bw1.ProgressChanged += new ProgressChangedEventHandler(OnProgressChanged);

            // Runs bw_Dashboard on a worker thread, once progress reporting and its handler are in
            // place. It touches no controls and hands its results back through ReportProgress.
            bw1.RunWorkerAsync();  // start the background worker

            //Service panel
            Dashboard_Service_Status.Text = ServiceCheck();

            // Only "Running" and "Stopped" change the buttons. Any other text from ServiceCheck
            // leaves the opacity and hit testing of all three buttons as they were.
            if (Dashboard_Service_Status.Text == "Running")
            {
                //Dashboard start disable
                Dashboard_Service_Start.Opacity = 0.2;
                // Opacity 0.2 only greys the button. Setting IsHitTestVisible to false is what
                // stops mouse clicks from reaching it.
                Dashboard_Service_Start.IsHitTestVisible = false;
                //Dashboard Enable
                Dashboard_Service_Stop.Opacity = 1;
                Dashboard_Service_Stop.IsHitTestVisible = true;
                Dashboard_Service_TriggerSync.Opacity = 1;
                Dashboard_Service_TriggerSync.IsHitTestVisible = true;
            }
            else if (Dashboard_Service_Status.Text == "Stopped")
            {
                //Dashboard Enable start
                Dashboard_Service_Start.Opacity = 1;
                // In the stopped state only Start accepts clicks, the mirror image of the running
                // state.
                Dashboard_Service_Start.IsHitTestVisible = true;
                //Dasboard disable
                Dashboard_Service_Stop.Opacity = 0.2;
                Dashboard_Service_Stop.IsHitTestVisible = false;
                Dashboard_Service_TriggerSync.Opacity = 0.2;
                Dashboard_Service_TriggerSync.IsHitTestVisible = false;
            }
            // The name of StartType maps to combo index 0, 1 or 2, and any other start type leaves
            // the selection unchanged. Setting SelectedIndex raises SelectionChanged, and that
            // handler writes a start mode back only when service_startup is true.
            ServiceController ScPriv = new ServiceController(Service_Name);
            var type = ScPriv.StartType.ToString();
            if (type == "Automatic")
                Dashboard_Service_Startup_cmb.SelectedIndex = 0;
            else if (type == "Manual")
                Dashboard_Service_Startup_cmb.SelectedIndex = 1;
            else if (type == "Disabled")
                Dashboard_Service_Startup_cmb.SelectedIndex = 2;

            string query = "SELECT * FROM tblSentSignature";
            // A null table shows as 0. The three counts below are guarded the same way.
            DataTable qry_result = database_con.Reading_table(query);
            if (qry_result != null)
            {
                Dashboard_Stats_Email.Text = qry_result.Rows.Count.ToString();
            }
            else
            {
                Dashboard_Stats_Email.Text = "0";
            }
            int sent_change = 2; //means can be updated
            // Counts rows whose SentUpdated is anything other than 2. In SQL a NULL SentUpdated
            // fails both != and =, so such rows appear in none of these counts.
            DataTable qry_result_sent_change = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated != " + sent_change.ToString() + "");
            if (qry_result_sent_change != null)
            {
                Dashboard_Stats_Sent_items.Text = qry_result_sent_change.Rows.Count.ToString();
            }
            else
            {
                Dashboard_Stats_Sent_items.Text = "0";
            }
            int sentupd = 1; //means updated
            // Counts only rows with SentUpdated equal to 1. Rows with values other than 1 and 2
            // are counted in the line above but not here.
            DataTable qry_result_sentupd = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated =" + sentupd.ToString() + "");
            if (qry_result_sentupd != null)
            {
                Dashboard_Stats_Sent_Updated.Text = qry_result_sentupd.Rows.Count.ToString();
            }
            else
            {
                Dashboard_Stats_Sent_Updated.Text = "0";
            }
            // DISTINCT returns one row per sender, so Rows.Count is the number of different
            // EmailSender values.
            DataTable distinct_mailboxes = database_con.Reading_table("SELECT DISTINCT EmailSender FROM tblSentSignature");
            if (distinct_mailboxes != null)
            {
                Dashboard_Stats_Mailboxes.Text = distinct_mailboxes.Rows.Count.ToString();
            }
            else
            {
                Dashboard_Stats_Mailboxes.Text = "0";
            }
            // Resets the view to total. Total gets the tempbrushblue background, which is the
            // first brush dispatcherTimer_dashboard tests, so after every Dashboardfunc call the
            // timer refreshes all-time counts. Brush equality here is reference equality, so the
            // same tempbrushblue object must be assigned.
            Dashboard_stats_total.BorderBrush = tempbrushblue;
            Dashboard_stats_total.BorderThickness = new Thickness(1, 1, 1, 1);
            Dashboard_stats_total.Background = tempbrushblue;
            Dashboard_stats_total.Foreground = Brushes.White;
            Dashboard_stats_day.Background = Brushes.White;
            Dashboard_stats_day.Foreground = Brushes.Black;
            Dashboard_stats_day.BorderBrush = tempbrushblue;
            Dashboard_stats_day.BorderThickness = new Thickness(1, 1, 1, 1);
            Dashboard_stats_month.Background = Brushes.White;
            Dashboard_stats_month.Foreground = Brushes.Black;
            Dashboard_stats_month.BorderBrush = tempbrushblue;
            Dashboard_stats_month.BorderThickness = new Thickness(1, 1, 1, 1);
            // Dashboard_grid was made visible at the top of this method, so this branch runs on
            // every call. Stopping the old timer first keeps the Tick handler from running several
            // times per interval.
            if (Dashboard_grid.Visibility == Visibility.Visible)
            {
                chkdispatcherTimer_dashboard?.Stop();
                chkdispatcherTimer_dashboard = new System.Windows.Threading.DispatcherTimer();
                chkdispatcherTimer_dashboard.Tick += new EventHandler(dispatcherTimer_dashboard);
                // Ten seconds. DispatcherTimer raises Tick on the UI thread, so the database reads
                // in dispatcherTimer_dashboard also run on the UI thread.
                chkdispatcherTimer_dashboard.Interval = new TimeSpan(0, 0, 10);
                chkdispatcherTimer_dashboard.Start();
            }
        }

        /// <summary>
        /// Unpacks the single report from bw_Dashboard. ProgressPercentage carries the directory
        /// check as 1 or 0 rather than a percentage, and UserState carries the EWS status text,
        /// which is shown as is.
        /// </summary>
        void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int dc_con = e.ProgressPercentage;
            string ews_con = e.UserState.ToString();
            // Only 1 means connected. The 0 sent for skipped or failed checks shows "Not
            // Connected".
            if (dc_con == 1)
            {
                Dashboard_DC_Status.Text = "Connected";
            }
            else
            {
                Dashboard_DC_Status.Text = "Not Connected";
            }
            Dashboard_Sent_Status.Text = ews_con;
        }
        /// <summary>
        /// Runs on a worker thread, so it reads the registry itself instead of the TextBlocks,
        /// which belong to the UI thread. It touches no control and returns both results through
        /// one ReportProgress call at the end.
        /// </summary>
        private void bw_Dashboard(object sender, DoWorkEventArgs e)
        {
            int dc_con = 0;
            // Stays "Not Enabled" unless SentItemsEnabled is exactly "1", and is passed as
            // UserState.
            string ews_con = "Not Enabled";
            BackgroundWorker worker = (BackgroundWorker)sender;

            //DC connectivity panel
            string registry_name = @"SOFTWARE\ExSign\";
            string domain = database_con.ReadKey(registry_name, "Domain");
            string username = database_con.ReadKey(registry_name, "Username");
            string password = DecStr(database_con.ReadKey(registry_name, "Password"), username);
            // An empty domain, username or decrypted password skips the check, so dc_con stays 0 and
            // the panel shows "Not Connected".
            if (domain != "" && username != "" && password != "")
            {
                // A true result gives 1 and a false result gives 0, which OnProgressChanged turns
                // into the status text.
                if (database_con.CheckDCconnectivity(domain, username, password))
                {
                    dc_con = 1;
                }
                else
                {
                    dc_con = 0;
                }
            }

            //Sent items panel
            string sentitemenb = database_con.ReadKey(registry_name, "SentItemsEnabled");
            string ewsurl = database_con.ReadKey(registry_name, "EWS");
            string adminusername = database_con.ReadKey(registry_name, "AdminUsername");
            EWSWrapper EWSConnection_ws = new EWSWrapper();
            if (sentitemenb == "1")
            {
                // EWS reachability is tested first, with Exchange2013_SP1 as the requested
                // version. The role check below runs only when that test passes, and a failed test
                // gives "Not Connected".
                if (EWSConnection_ws.CheckEWSconnectivity(ewsurl, true, ExchangeVersion.Exchange2013_SP1))
                {
                    // Log output goes to the fixed folder under Program Files given here.
                    PSOperations MyPSocObj = new PSOperations(0, @"C:\Program Files\ExSign\Logs");
                    bool flag_role = MyPSocObj.GetManagementRoleAssignment(adminusername);
                    // When GetManagementRoleAssignment returns false for the admin user,
                    // SetManagementRoleAssignment is called with that user and an empty string,
                    // and its result replaces the flag. "Connected" needs one of the two calls to
                    // return true.
                    if (!flag_role)
                    {
                        flag_role = MyPSocObj.SetManagementRoleAssignment(adminusername, "");
                    }
                    if (flag_role)
                    {
                        ews_con = "Connected";
                    }
                    else
                    {
                        ews_con = "Not Connected";
                    }
                }
                else
                    ews_con = "Not Connected";
            }
            // The only report the worker makes. Until it arrives, the DC and Sent Items status
            // lines keep their previous text.
            worker.ReportProgress(dc_con, ews_con);
        }
        /// <summary>
        /// Picks the view by which stats button has the tempbrushblue background, tested in the
        /// order total, month, day. If none has it, the tick does nothing. Each branch repeats the
        /// counting of the matching Click handler but leaves the button colours alone.
        /// </summary>
        private void dispatcherTimer_dashboard(object sender, EventArgs e)
        {
            if (Dashboard_stats_total.Background == tempbrushblue)
            {
                DataTable qry_result = database_con.Reading_table("SELECT * FROM tblSentSignature");
                // These totals are the same four counts Dashboardfunc shows, re-read on every
                // tick.
                Dashboard_Stats_Email.Text = qry_result.Rows.Count.ToString();
                int sent_change = 2; //means can be updated
                DataTable qry_result_sent_change = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated !=" + sent_change.ToString() + "");
                Dashboard_Stats_Sent_items.Text = qry_result_sent_change.Rows.Count.ToString();
                int sentupd = 1; //means updated
                DataTable qry_result_sentupd = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated =" + sentupd.ToString() + "");
                Dashboard_Stats_Sent_Updated.Text = qry_result_sentupd.Rows.Count.ToString();
                DataTable distinct_mailboxes = database_con.Reading_table("SELECT DISTINCT EmailSender FROM tblSentSignature");
                Dashboard_Stats_Mailboxes.Text = distinct_mailboxes.Rows.Count.ToString();
            }
            else if (Dashboard_stats_month.Background == tempbrushblue)
            {
                DataTable qry_result = database_con.Reading_table("SELECT * FROM tblSentSignature");
                int i = 0;
                int count = 0;
                for (i = 0; i < qry_result.Rows.Count; i++)
                {
                    // Column 4 is read by position, so these date filters depend on the column
                    // order of tblSentSignature. DateTime.Today has no time part, and only its
                    // Year and Month are compared.
                    DateTime dt = Convert.ToDateTime(qry_result.Rows[i][4]);
                    DateTime datenow = DateTime.Today;
                    // Year and month are compared, so the same month of an earlier year is left
                    // out.
                    if (datenow.Year == dt.Year && datenow.Month == dt.Month)
                    {
                        count++;
                    }
                }
                Dashboard_Stats_Email.Text = count.ToString();
                int sent_change = 2; //means can be updated
                // Same SentUpdated filter as the total view, then narrowed to this month by column
                // 4.
                DataTable qry_result_sent_change = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated !=" + sent_change.ToString() + "");
                i = 0;
                count = 0;
                for (i = 0; i < qry_result_sent_change.Rows.Count; i++)
                {
                    DateTime dt = Convert.ToDateTime(qry_result_sent_change.Rows[i][4]);
                    DateTime datenow = DateTime.Today;
                    if (datenow.Year == dt.Year && datenow.Month == dt.Month)
                    {
                        count++;
                    }
                }
                Dashboard_Stats_Sent_items.Text = count.ToString();
                int sentupd = 1; //means updated
                DataTable qry_result_sentupd = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated =" + sentupd.ToString() + "");
                i = 0;
                count = 0;
                for (i = 0; i < qry_result_sentupd.Rows.Count; i++)
                {
                    DateTime dt = Convert.ToDateTime(qry_result_sentupd.Rows[i][4]);
                    DateTime datenow = DateTime.Today;
                    if (datenow.Year == dt.Year && datenow.Month == dt.Month)
                    {
                        count++;
                    }
                }
                Dashboard_Stats_Sent_Updated.Text = count.ToString();
                // Grouping by EmailSender and TimeApplied merges rows that share both values.
                // userlist then removes repeats of column 6. For example, in-month rows (a,t1),
                // (a,t2), (b,t1) give count 3 and userlist {a, b}, so 2 is shown.
                DataTable qry_result_dist = database_con.Reading_table("SELECT * FROM tblSentSignature GROUP BY EmailSender,TimeApplied  ORDER BY TimeApplied ASC");
                i = 0;
                count = 0;
                List<string> userlist = new List<string>();
                if (qry_result_dist != null)
                {
                    for (i = 0; i < qry_result_dist.Rows.Count; i++)
                    {
                        DateTime dt = Convert.ToDateTime(qry_result_dist.Rows[i][4]);
                        if (DateTime.Today.Year == dt.Year && DateTime.Today.Month == dt.Month)
                        {
                            count++;
                            // List.Contains compares strings exactly, so values that differ only
                            // in case count as different mailboxes.
                            if (!userlist.Contains(qry_result_dist.Rows[i][6].ToString()))
                            {
                                userlist.Add(qry_result_dist.Rows[i][6].ToString());
                            }
                        }
                    }
                }
                Dashboard_Stats_Mailboxes.Text = count.ToString();
                // This assignment replaces the count written on the line above, so the panel shows
                // the number of distinct column 6 values.
                Dashboard_Stats_Mailboxes.Text = userlist.Count.ToString();
            }
            else if (Dashboard_stats_day.Background == tempbrushblue)
            {
                DataTable qry_result = database_con.Reading_table("SELECT * FROM tblSentSignature");
                int i = 0;
                int count = 0;
                for (i = 0; i < qry_result.Rows.Count; i++)
                {
                    DateTime dt = Convert.ToDateTime(qry_result.Rows[i][4]);
                    DateTime datenow = DateTime.Today;
                    // Day view: year, month and day of month must match today.
                    if (datenow.Year == dt.Year && datenow.Month == dt.Month && datenow.Day == dt.Day)
                    {
                        count++;
                    }
                }
                Dashboard_Stats_Email.Text = count.ToString();
                int sent_change = 2; //means can be updated
                DataTable qry_result_sent_change = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated !=" + sent_change.ToString() + "");
                i = 0;
                count = 0;
                for (i = 0; i < qry_result_sent_change.Rows.Count; i++)
                {
                    DateTime dt = Convert.ToDateTime(qry_result_sent_change.Rows[i][4]);
                    DateTime datenow = DateTime.Today;
                    if (datenow.Year == dt.Year && datenow.Month == dt.Month && datenow.Day == dt.Day)
                    {
                        count++;
                    }
                }
                Dashboard_Stats_Sent_items.Text = count.ToString();
                int sentupd = 1; //means updated
                DataTable qry_result_sentupd = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated =" + sentupd.ToString() + "");
                i = 0;
                count = 0;
                for (i = 0; i < qry_result_sentupd.Rows.Count; i++)
                {
                    DateTime dt = Convert.ToDateTime(qry_result_sentupd.Rows[i][4]);
                    DateTime datenow = DateTime.Today;
                    if (datenow.Year == dt.Year && datenow.Month == dt.Month && datenow.Day == dt.Day)
                    {
                        count++;
                    }
                }
                Dashboard_Stats_Sent_Updated.Text = count.ToString();
                // The same grouping and column 6 deduplication as the month branch, restricted to
                // today.
                DataTable qry_result_dist = database_con.Reading_table("SELECT * FROM tblSentSignature GROUP BY EmailSender,TimeApplied ORDER BY TimeApplied ASC");
                i = 0;
                count = 0;
                List<string> userlist = new List<string>();
                if (qry_result_dist != null)
                {
                    for (i = 0; i < qry_result_dist.Rows.Count; i++)
                    {
                        DateTime dt = Convert.ToDateTime(qry_result_dist.Rows[i][4]);
                        DateTime datenow = DateTime.Today;
                        if (datenow.Year == dt.Year && datenow.Month == dt.Month && datenow.Day == dt.Day)
                        {
                            count++;
                            if (!userlist.Contains(qry_result_dist.Rows[i][6].ToString()))
                            {
                                userlist.Add(qry_result_dist.Rows[i][6].ToString());
                            }
                        }
                    }
                }
                Dashboard_Stats_Mailboxes.Text = count.ToString();
                // As in the month branch, the distinct column 6 count is what is displayed.
                Dashboard_Stats_Mailboxes.Text = userlist.Count.ToString();
            }
        }

        /// <summary>
        /// Runs both when the user picks an item and when Dashboardfunc sets SelectedIndex.
        /// service_startup gates every branch: when it is false, nothing is written and no message
        /// shows. Indexes 0, 1 and 2 map to Automatic, Manual and Disabled, the same order
        /// Dashboardfunc reads.
        /// </summary>
        private void Dashboard_Service_Startup_cmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ServiceController ScPriv = new ServiceController(Service_Name);
            if (Dashboard_Service_Startup_cmb.SelectedIndex == 0 && service_startup == true)
            {
                ServiceHelper.ChangeStartMode(ScPriv, ServiceStartMode.Automatic);
                St_bar_message("Service startup changed successfully.");
            }
            else if (Dashboard_Service_Startup_cmb.SelectedIndex == 1 && service_startup == true)
            {
                ServiceHelper.ChangeStartMode(ScPriv, ServiceStartMode.Manual);
                St_bar_message("Service startup changed successfully.");
            }
            else if (Dashboard_Service_Startup_cmb.SelectedIndex == 2 && service_startup == true)
            {
                ServiceHelper.ChangeStartMode(ScPriv, ServiceStartMode.Disabled);
                St_bar_message("Service startup changed successfully.");
            }
        }

        /// <summary>
        /// async void lets the one-second Task.Delay wait without blocking the UI thread. A stop
        /// request is sent only when the service is Running, and in every case Dashboardfunc then
        /// redraws all panels and replaces the timer.
        /// </summary>
        private async void Dashboard_Service_Stop_Click(object sender, RoutedEventArgs e)
        {
            ServiceController ScPriv = new ServiceController(Service_Name);
            if (ScPriv.Status == ServiceControllerStatus.Running)
            {
                // ServiceController.Stop sends the request and returns without waiting, so the
                // status read on the next line may not yet be the final state.
                ScPriv.Stop();
                Dashboard_Service_Status.Text = ServiceCheck();
                await System.Threading.Tasks.Task.Delay(1000);
                St_bar_message("Service stopped successfully.");
            }
            Dashboardfunc();
        }

        private async void Dashboard_Service_Start_Click(object sender, RoutedEventArgs e)
        {
            ServiceController ScPriv = new ServiceController(Service_Name);
            if (ScPriv.Status == ServiceControllerStatus.Stopped)
            {
                // Start also returns without waiting. The status is read again after the
                // one-second delay to show a later state.
                ScPriv.Start();
                Dashboard_Service_Status.Text = ServiceCheck();
                await System.Threading.Tasks.Task.Delay(1000);
                St_bar_message("Service started successfully.");
                Dashboard_Service_Status.Text = ServiceCheck();
            }
            Dashboardfunc();
        }





        /// <summary>
        /// Shows all-time counts and gives the total button the tempbrushblue background, which
        /// makes total the view the timer refreshes. Day and month get white backgrounds, so the
        /// timer's month and day tests fail.
        /// </summary>
        private void Dashboard_stats_total_Click(object sender, RoutedEventArgs e)
        {
            //Email messages
            DataTable qry_result = database_con.Reading_table("SELECT * FROM tblSentSignature");
            Dashboard_Stats_Email.Text = qry_result.Rows.Count.ToString();
            //Sent messages
            int sent_change = 2; //means can be updated
            DataTable qry_result_sent_change = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated !=" + sent_change.ToString() + "");
            Dashboard_Stats_Sent_items.Text = qry_result_sent_change.Rows.Count.ToString();
            //Total Updated
            int sentupd = 1; //means updated
            DataTable qry_result_sentupd = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated =" + sentupd.ToString() + "");
            Dashboard_Stats_Sent_Updated.Text = qry_result_sentupd.Rows.Count.ToString();
            //Mailboxes updated
            DataTable distinct_mailboxes = database_con.Reading_table("SELECT DISTINCT EmailSender FROM tblSentSignature");
            Dashboard_Stats_Mailboxes.Text = distinct_mailboxes.Rows.Count.ToString();
            //Button color change
            Dashboard_stats_total.Opacity = 1;
            Dashboard_stats_total.BorderBrush = tempbrushblue;
            Dashboard_stats_total.BorderThickness = new Thickness(1, 1, 1, 1);
            Dashboard_stats_total.Background = tempbrushblue;
            Dashboard_stats_total.Foreground = Brushes.White;
            Dashboard_stats_day.Background = Brushes.White;
            Dashboard_stats_day.Foreground = Brushes.Black;
            Dashboard_stats_month.Background = Brushes.White;
            Dashboard_stats_month.Foreground = Brushes.Black;

        }

        /// <summary>
        /// Shows counts for rows whose column 4 falls in this year's current month, and makes the
        /// month view the one the timer refreshes.
        /// </summary>
        private void Dashboard_stats_month_Click(object sender, RoutedEventArgs e)
        {
            //Enable Email messages
            DataTable qry_result = database_con.Reading_table("SELECT * FROM tblSentSignature");
            // The month counts load whole tables and filter on column 4 in memory, and the SQL
            // only narrows by SentUpdated.
            int i = 0;
            int count = 0;
            for (i = 0; i < qry_result.Rows.Count; i++)
            {
                DateTime dt = Convert.ToDateTime(qry_result.Rows[i][4]);
                DateTime datenow = DateTime.Today;
                if (datenow.Year == dt.Year && datenow.Month == dt.Month)
                {
                    count++;
                }
            }
            Dashboard_Stats_Email.Text = count.ToString();
            //Enable Sent messages
            int sent_change = 2; //means can be updated
            DataTable qry_result_sent_change = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated !=" + sent_change.ToString() + "");
            i = 0;
            count = 0;
            for (i = 0; i < qry_result_sent_change.Rows.Count; i++)
            {
                DateTime dt = Convert.ToDateTime(qry_result_sent_change.Rows[i][4]);
                DateTime datenow = DateTime.Today;
                if (datenow.Year == dt.Year && datenow.Month == dt.Month)
                {
                    count++;
                }
            }
            Dashboard_Stats_Sent_items.Text = count.ToString();
            //Enable Total Updated
            int sentupd = 1; //means updated
            DataTable qry_result_sentupd = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated =" + sentupd.ToString() + "");
            i = 0;
            count = 0;
            for (i = 0; i < qry_result_sentupd.Rows.Count; i++)
            {
                DateTime dt = Convert.ToDateTime(qry_result_sentupd.Rows[i][4]);
                DateTime datenow = DateTime.Today;
                if (datenow.Year == dt.Year && datenow.Month == dt.Month)
                {
                    count++;
                }
            }
            Dashboard_Stats_Sent_Updated.Text = count.ToString();
            //Enable Mailboxes updated
            DataTable qry_result_dist = database_con.Reading_table("SELECT * FROM tblSentSignature GROUP BY EmailSender,TimeApplied ORDER BY TimeApplied ASC");
            i = 0;
            count = 0;
            List<string> userlist = new List<string>();
            if (qry_result_dist != null)
            {
                for (i = 0; i < qry_result_dist.Rows.Count; i++)
                {
                    DateTime dt = Convert.ToDateTime(qry_result_dist.Rows[i][4]);

                    if (DateTime.Today.Year == dt.Year && DateTime.Today.Month == dt.Month)
                    {
                        count++;
                        if (!userlist.Contains(qry_result_dist.Rows[i][6].ToString()))
                        {
                            userlist.Add(qry_result_dist.Rows[i][6].ToString());
                        }
                    }

                }
            }
            Dashboard_Stats_Mailboxes.Text = count.ToString();
            // The distinct count replaces the count written just before it.
            Dashboard_Stats_Mailboxes.Text = userlist.Count.ToString();
            //Button color change
            Dashboard_stats_month.Opacity = 1;
            // Moving tempbrushblue to month and resetting total to white both matter. The timer
            // tests total first, so a total left blue would keep the ticks refreshing all-time
            // counts.
            Dashboard_stats_month.Background = tempbrushblue;
            Dashboard_stats_month.Foreground = Brushes.White;
            Dashboard_stats_month.BorderBrush = tempbrushblue;
            Dashboard_stats_month.BorderThickness = new Thickness(1, 1, 1, 1);

            Dashboard_stats_day.Background = Brushes.White;
            Dashboard_stats_day.Foreground = Brushes.Black;
            Dashboard_stats_total.Background = Brushes.White;
            Dashboard_stats_total.Foreground = Brushes.Black;
        }

        /// <summary>
        /// Shows counts for rows whose column 4 matches today's year, month and day, and makes the
        /// day view the one the timer refreshes.
        /// </summary>
        private void Dashboard_stats_day_Click(object sender, RoutedEventArgs e)
        {
            //Enable Email messages
            DataTable qry_result = database_con.Reading_table("SELECT * FROM tblSentSignature");
            // Same steps as the month handler, with the day of month added to every date test.
            int i = 0;
            int count = 0;
            for (i = 0; i < qry_result.Rows.Count; i++)
            {
                DateTime dt = Convert.ToDateTime(qry_result.Rows[i][4]);
                DateTime datenow = DateTime.Today;
                if (datenow.Year == dt.Year && datenow.Month == dt.Month && datenow.Day == dt.Day)
                {
                    count++;
                }
            }
            Dashboard_Stats_Email.Text = count.ToString();
            //Enable Sent messages
            int sent_change = 2; //means can be updated
            DataTable qry_result_sent_change = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated !=" + sent_change.ToString() + "");
            i = 0;
            count = 0;
            for (i = 0; i < qry_result_sent_change.Rows.Count; i++)
            {
                DateTime dt = Convert.ToDateTime(qry_result_sent_change.Rows[i][4]);
                DateTime datenow = DateTime.Today;
                if (datenow.Year == dt.Year && datenow.Month == dt.Month && datenow.Day == dt.Day)
                {
                    count++;
                }
            }
            Dashboard_Stats_Sent_items.Text = count.ToString();
            //Enable Total Updated
            int sentupd = 1; //means updated
            DataTable qry_result_sentupd = database_con.Reading_table("SELECT * FROM tblSentSignature where SentUpdated =" + sentupd.ToString() + "");
            i = 0;
            count = 0;
            for (i = 0; i < qry_result_sentupd.Rows.Count; i++)
            {
                DateTime dt = Convert.ToDateTime(qry_result_sentupd.Rows[i][4]);
                DateTime datenow = DateTime.Today;
                if (datenow.Year == dt.Year && datenow.Month == dt.Month && datenow.Day == dt.Day)
                {
                    count++;
                }
            }
            Dashboard_Stats_Sent_Updated.Text = count.ToString();
            //Enable Mailboxes updated
            DataTable qry_result_dist = database_con.Reading_table("SELECT * FROM tblSentSignature GROUP BY EmailSender,TimeApplied ORDER BY TimeApplied ASC");
            i = 0;
            count = 0;
            List<string> userlist = new List<string>();
            if (qry_result_dist != null)
            {
                for (i = 0; i < qry_result_dist.Rows.Count; i++)
                {
                    DateTime dt = Convert.ToDateTime(qry_result_dist.Rows[i][4]);
                    DateTime datenow = DateTime.Today;
                    // Counts one entry per grouped row from today and collects each column 6 value
                    // once.
                    if (datenow.Year == dt.Year && datenow.Month == dt.Month && datenow.Day == dt.Day)
                    {
                        count++;
                        if (!userlist.Contains(qry_result_dist.Rows[i][6].ToString()))
                        {
                            userlist.Add(qry_result_dist.Rows[i][6].ToString());
                        }
                    }

                }
            }
            Dashboard_Stats_Mailboxes.Text = count.ToString();
            // The distinct column 6 count is what the panel shows.
            Dashboard_Stats_Mailboxes.Text = userlist.Count.ToString();
            //Button color change
            Dashboard_stats_day.Opacity = 1;
            // The timer tests total and month before day, so both are set to white here for the
            // day view to be the one refreshed.
            Dashboard_stats_day.Background = tempbrushblue;
            Dashboard_stats_day.Foreground = Brushes.White;
            Dashboard_stats_day.BorderBrush = tempbrushblue;
            Dashboard_stats_day.BorderThickness = new Thickness(1, 1, 1, 1);

            Dashboard_stats_month.Background = Brushes.White;
            Dashboard_stats_month.Foreground = Brushes.Black;
            Dashboard_stats_total.Background = Brushes.White;
            Dashboard_stats_total.Foreground = Brushes.Black;
        }

        /// <summary>
        /// Builds a combo box named "Field" plus sub_rule_num and places it at left 10, top
        /// position on the given canvas. Its items come from column 0 of every tblFields row,
        /// copied into a one-column Name table. On a read error the exception text is shown and the
        /// box is returned with no items.
        /// </summary>
        public ComboBox Db_sub_rule_field(string dbfield, int position, int sub_rule_num, Canvas canvas)    // Creates the field combo box of a sub rule
        {
            ComboBox CbxField = new ComboBox();
            CbxField.Name = "Field" + sub_rule_num.ToString();
            try
            {
                string query = "SELECT * FROM tblFields";
                DataTable dt = new DataTable();
                dt.Columns.Add("Name", typeof(string));
                DataTable dt1 = database_con.Reading_table(query);
                for (int j = 0; j < dt1.Rows.Count; j++)
                {
                    string name = dt1.Rows[j][0].ToString();
                    dt.Rows.Add(name);
                }
                Binding bind = new Binding();
                bind.Source = dt;
                // With an explicit Source, the binding resolves at once, so Items already holds
                // the DataRowView rows when the loop below runs.
                CbxField.SetBinding(ItemsControl.ItemsSourceProperty, bind);

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            CbxField.DisplayMemberPath = "Name";
            // Selects the item whose name equals dbfield and stores it in temp_field. If several
            // items match, the last one wins, and with no match nothing is selected and temp_field
            // is unchanged.
            for (int i = 0; i < CbxField.Items.Count; i++)
            {
                if (dbfield == (CbxField.Items[i] as System.Data.DataRowView).Row.ItemArray.GetValue(0).ToString())
                {
                    CbxField.SelectedIndex = i;
                    temp_field = dbfield;
                }
            }
            // The handler is attached after the initial selection, so setting SelectedIndex above
            // does not raise dynamic_fld_slct_chng for this box.
            CbxField.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(dynamic_fld_slct_chng));
            CbxField.Width = 130;
            CbxField.Height = 24;
            CbxField.VerticalContentAlignment = VerticalAlignment.Center;
            canvas.Children.Add(CbxField);
            Canvas.SetLeft(CbxField, 10);
            Canvas.SetTop(CbxField, position);

            return CbxField;
        }

    }
}
