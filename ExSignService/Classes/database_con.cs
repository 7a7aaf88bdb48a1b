/*
 * Keeps a per-mailbox record in the SQLite rules database (tblSentMailboxes) and offers HKLM
 * registry read and write helpers. CheckMailBox either inserts a first-seen mailbox with
 * RequestCount 1, or raises the count and LastRequest of a known one. CheckMailBoxCount reports
 * how many mailboxes are recorded. Inserts and updates run through InsertMailBoxLog, which opens
 * its own connection for each statement.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.SQLite;


namespace ExSignService.Classes
{
    public class database_con
    {
        /// <summary>
        /// Must stay above installPath, since static initializers run in textual order and ReadKey
        /// uses it.
        /// </summary>
        private static string regPath = "SOFTWARE\\ExSignOutlookEdition\\";
        private static string installPath = ReadKey(regPath, "InstallPath");
        public static string DbAddress = "Data Source=" + installPath + "\\rules.db;Version=3;New=True;Compress=True;Read Only= False;datetimeformat=CurrentCulture";


        /// <summary>
        /// Static, so this reader slot is shared by every instance of the class.
        /// </summary>
        public static SQLiteDataReader dr;
        public static SQLiteDataAdapter dataadp = new SQLiteDataAdapter();

        /// <summary>
        /// Opens the subkey writable. A missing subkey gives null, and the resulting SetValue error
        /// is swallowed, as is a denied write, so nothing reports failure.
        /// </summary>
        public static void Write_reg(string path, string key, string value)
        {
            try
            {
                RegistryKey localMachine32 = GetRegistryKey(path, true);
                localMachine32.SetValue(key, value);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs the SQL text exactly as given, with no parameters. A failure to open the connection
        /// escapes, while statement errors are swallowed.
        /// </summary>
        public void InsertMailBoxLog (string rule_qry)
        {

            using (SQLiteConnection conn = new SQLiteConnection(DbAddress))
            {
                conn.Open();
                if (conn.State == ConnectionState.Open)
                {
                    try
                    { 
                        SQLiteCommand sql_cmd = new SQLiteCommand(conn);                       
                        sql_cmd.CommandText = rule_qry;                        
                        sql_cmd.ExecuteNonQuery();
                        conn.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void InsertMailBoxLog(string rule_qry, string mailBox)
        {
            using (SQLiteConnection conn = new SQLiteConnection(DbAddress))
            {
                conn.Open();
                if (conn.State == ConnectionState.Open)
                {
                    try
                    {
                        SQLiteCommand sql_cmd = new SQLiteCommand(conn);
                        sql_cmd.CommandText = rule_qry;
                        sql_cmd.Parameters.AddWithValue("@MailBox", mailBox ?? "");
                        sql_cmd.ExecuteNonQuery();
                        conn.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

      

        /// <summary>
        /// Returns the row count of tblSentMailboxes, or 0 on any error such as a missing database
        /// or table.
        /// </summary>
        public int CheckMailBoxCount()
        {
            int countr = 0;
            
            DataTable dt = new DataTable();
            
            using (SQLiteConnection conn = new SQLiteConnection(DbAddress))
            {
                try {

                    conn.Open();
                    SQLiteCommand sql_cmd = new SQLiteCommand(conn);
                    sql_cmd.CommandText = "SELECT COUNT(*) FROM tblSentMailboxes;";
                    countr = Convert.ToInt32(sql_cmd.ExecuteScalar());

                    conn.Close();
                }
                catch (Exception)
                {
                }

                return countr;
            }
        }

        /// <summary>
        /// Returns true only for a mailbox that already has a row, after its count was updated. A
        /// new mailbox is inserted and gives false; when LimitReached is true, a new mailbox is not
        /// inserted and also gives false. Example: the first call for a mailbox inserts
        /// RequestCount 1 and returns false, and the next call updates it to 2 and returns true.
        /// </summary>
        public bool CheckMailBox(string UserEmail, bool LimitReached)
        {
            bool d = false;
            
            DataTable dt = new DataTable();
            
            using (SQLiteConnection conn = new SQLiteConnection(DbAddress))
            {
                try {

                    conn.Open();

                    SQLiteCommand select_cmd = new SQLiteCommand("select MailBox from tblSentMailboxes where MailBox=@MailBox", conn);
                    select_cmd.Parameters.AddWithValue("@MailBox", UserEmail ?? "");
                    dr = select_cmd.ExecuteReader();

                    // A new mailbox is recorded only while the limit hasn't been reached.
                    if ((dr.HasRows == false) && (LimitReached == false))
                    {
                        int RequestCount = 1;

                        // FirstRequest is written as DateTime.Now in current-culture text. The
                        // insert runs on a second connection while this one still holds the open
                        // reader.
                        string rule_qry = $" INSERT INTO tblSentMailboxes (MailBox,FirstRequest,RequestCount) VALUES ( @MailBox,'{DateTime.Now.ToString()}','{RequestCount.ToString()}');";
                      
                        InsertMailBoxLog(rule_qry, UserEmail);
                        d = false;
                    }

                    // Evaluated on the same reader, so this branch is skipped after the insert
                    // branch above.
                    if (dr.HasRows == true)
                    {
                        dr.Close();
                        
                        SQLiteCommand sql_cmd = new SQLiteCommand("select RequestCount from tblSentMailboxes where MailBox=@MailBox", conn);
                        sql_cmd.Parameters.AddWithValue("@MailBox", UserEmail ?? "");
                        sql_cmd.ExecuteNonQuery();

                        
                        // The adapter executes sql_cmd again to fill dt2 with the stored
                        // RequestCount.
                        SQLiteDataAdapter SDA = new SQLiteDataAdapter(sql_cmd);
                        DataTable dt2 = new DataTable();
                        SDA.Fill(dt2);

                        foreach (DataRow row in dt2.Rows)
                        {
                            // The new count is the stored one plus one, e.g. 4 becomes 5, and
                            // LastRequest gets the current time.
                            int RequestCount = (int)row["RequestCount"] + 1;
                            string rule_qry = $"UPDATE tblSentMailboxes SET LastRequest = '{DateTime.Now.ToString()}',RequestCount ='{RequestCount.ToString()}' where MailBox = @MailBox ;";
                            InsertMailBoxLog(rule_qry, UserEmail);
                        }
                            // Set once the row exists, whether or not the update itself succeeded.
                            d = true;
                    }


                    conn.Close();
                }
                catch (Exception)
                {
                }
            }

            return d;
        }


        /// <summary>
        /// A missing subkey or value throws inside the try, so callers get an empty string, never
        /// null.
        /// </summary>
        public static string ReadKey(string head, string key)
        {
            try
            {
                var value = GetRegistryKey(head, false).GetValue(key).ToString();
                return value;
            }
            catch
            {

            }
            return "";
        }

        public static RegistryKey GetRegistryKey(string keyPath, bool writable = false)
        {
            RegistryKey localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            RegistryKey key = writable ? localMachine32.OpenSubKey(keyPath, true) : localMachine32.OpenSubKey(keyPath);
            return key;
        }
    }
}
