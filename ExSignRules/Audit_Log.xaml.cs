/*
 * Shows the entries of an SQLite audit database, kept under the install folder named in the
 * registry, one day at a time in a grid. A date change calls Show_log, which reads every row of
 * log_tb and keeps those dated on the picked day. It shows a single placeholder row when none
 * match or when reading fails.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Data.SQLite;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for Audit_Log.xaml
    /// </summary>
    public partial class Audit_Log : Window
    {
        private static string regPath = @"SOFTWARE\ExSign\";
        private static string installPath = Classes.database_con.ReadKey(regPath, "InstallPath");
        /// <summary>
        /// Static initialisers build this once, when the class is first used, so a later change to
        /// the registry value is not picked up while the program runs.
        /// </summary>
        public static string logDbAddress = @"Data Source=" + installPath + "\\audit.db;Version=3;New=True;Compress=True;Read Only= False;datetimeformat=CurrentCulture";
        public static SQLiteDataReader logsqlite_datareader = null;
        public static string logconstate;
        /// <summary>
        /// One adapter is shared by every instance of the window; Show_log gives it a fresh select
        /// command on each call.
        /// </summary>
        public static SQLiteDataAdapter logdataadp = new SQLiteDataAdapter();
        private DateTime dttm;
        public Audit_Log()
        {
            InitializeComponent();
            // Show_log keeps only rows whose date equals the picker's date, so this makes today
            // the starting filter.
            this.log_datepicker.SelectedDate = DateTime.Today;
        }
        private void Show_log()
        {
            using (SQLiteConnection sqlite_conn = new SQLiteConnection(logDbAddress))
            {
                if (sqlite_conn.State == ConnectionState.Closed)
                {
                    try
                    {
                        sqlite_conn.Open();
                        DataTable dt_stattab = new DataTable();
                        SQLiteCommand sqlite_cmd = new SQLiteCommand(sqlite_conn);
                        sqlite_cmd.CommandText = "Select DATE, Message, User from log_tb ";
                        sqlite_cmd.ExecuteNonQuery();
                        logdataadp.SelectCommand = sqlite_cmd;
                        logdataadp.Fill(dt_stattab);
                        // Clearing first makes each date change replace the rows rather than add
                        // to them.
                        this.log_datagrid.Items.Clear();
                        for (int j = 0; j < dt_stattab.Rows.Count; j++)
                        {
                            // Column 0 holds the DATE value, and .Date below drops the time, so an
                            // entry stamped 14:30 on the picked day matches. A value that cannot
                            // be converted throws and ends in the catch block.
                            dttm = Convert.ToDateTime(dt_stattab.Rows[j][0]);
                            // SelectedDate is nullable; with no date picked, no row is equal to it
                            // and the placeholder row is shown.
                            if (log_datepicker.SelectedDate == dttm.Date)
                            {
                                this.log_datagrid.Items.Add(new Log_data
                                {
                                    Op = dt_stattab.Rows[j]["Message"].ToString(),
                                    date = dt_stattab.Rows[j]["Date"].ToString(),
                                    user = dt_stattab.Rows[j]["User"].ToString()
                                });
                            }
                        }
                        if (this.log_datagrid.Items.Count == 0)
                        {
                            this.log_datagrid.Items.Add(new Log_data
                            {
                                Op = "No log exists on selected date",
                                date = "",
                                user = ""
                            });
                        }
                        sqlite_conn.Close();
                    }
                    catch (Exception)
                    {
                        // Any failure while opening or reading replaces the rows with this text.
                        logconstate = "Connection is closed, Might be an error";
                        this.log_datagrid.Items.Clear();
                        this.log_datagrid.Items.Add(new Log_data { Op = logconstate, date = "", user = "" });
                    }
                }
            }
        }
        private void Log_datepicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            Show_log();
        }
    }
    /// <summary>
    /// Holds the three strings shown in one grid row: message, date text and user.
    /// </summary>
    public class Log_data
    {
        public string Op { get; set; }
        public string date { get; set; }
        public string user { get; set; }
    }
}
