/*
 * Static helpers around a SQLite rules database, plus registry and LDAP utilities. The database
 * path comes from the InstallPath registry value, read once when the type initializes, and each
 * query method opens its own connection from DbAddress to run caller-supplied SQL. Reading_table
 * and Reading_tbl_id share one static adapter, and Searching builds its result from three
 * Reading_table calls. ReadKey and Write_reg both go through GetRegistryKey.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.DirectoryServices;
using System.Linq;
using System.Windows;

namespace ExSignRules.Classes
{
    public class database_con
    {
        /// <summary>
        /// Must stay above installPath, because static field initializers run in textual order and
        /// ReadKey would otherwise receive null.
        /// </summary>
        private static string regPath = "SOFTWARE\\ExSign\\";
        /// <summary>
        /// ReadKey yields an empty string when the key or value is missing, and DbAddress then
        /// begins with a bare \rules.db path.
        /// </summary>
        private static string installPath = ReadKey(regPath, "InstallPath");
        /// <summary>
        /// Built once at type initialization, so later changes to the registry value have no effect
        /// until the process restarts.
        /// </summary>
        public static string DbAddress = (@"Data Source=" + installPath + @"\rules.db;Version=3;New=True;Compress=True;Read Only= False;datetimeformat=CurrentCulture");
        private static readonly log4net.ILog log =
log4net.LogManager.GetLogger(typeof(App));

        public static SQLiteDataReader sqlite_datareader = null;
        /// <summary>
        /// Shared by Reading_table and Reading_tbl_id, which each replace its SelectCommand before
        /// calling Fill.
        /// </summary>
        public static SQLiteDataAdapter dataadp = new SQLiteDataAdapter();
        public static string constate;

        /// <summary>
        /// A newly constructed connection starts Closed, so the second branch does the work: it
        /// attempts Open and records success or failure as text in constate.
        /// </summary>
        public static void ConTest()
        {
            using (SQLiteConnection sqlcon = new SQLiteConnection(DbAddress))
            {

                if (sqlcon.State == ConnectionState.Open)
                {
                    constate = ("Connectngg is open");

                }
                if (sqlcon.State == ConnectionState.Closed)
                {

                    try
                    {
                        sqlcon.Open();
                        constate = ("Connectinggg is open in IF");

                    }
                    catch (Exception)
                    { constate = ("Connectinggg is closed,Might be an error"); }

                }




            }
        }
        /// <summary>
        /// Executes any non-query SQL text. An exception from Open propagates to the caller, while
        /// one from execution is shown in a message box and swallowed.
        /// </summary>
        public static void Insert_rule(string rule_qry)
        {

            using (SQLiteConnection sqlcon = new SQLiteConnection(DbAddress))
            {
                sqlcon.Open();

                if (sqlcon.State == ConnectionState.Open)
                {
                    try
                    {
                        SQLiteCommand insert_table = new SQLiteCommand(sqlcon);
                        insert_table.CommandText = rule_qry;
                        insert_table.ExecuteNonQuery();


                        sqlcon.Close();


                    }
                    catch (Exception ex)
                    { MessageBox.Show(ex.Message); }

                }
            }
        }

        /// <summary>
        /// Returns the filled table, or null on any exception, so callers must check for null
        /// before using Rows.
        /// </summary>
        public static DataTable Reading_table(string query_string)
        {
            DataTable ab = new DataTable();
            using (SQLiteConnection sqlcon = new SQLiteConnection(DbAddress))
            {
                try
                {
                    sqlcon.Open();

                    SQLiteCommand readFromTable = new SQLiteCommand(sqlcon);
                    readFromTable.CommandText = query_string;
                    readFromTable.ExecuteNonQuery();

                    dataadp.SelectCommand = readFromTable;

                    dataadp.Fill(ab);
                    sqlcon.Close();
                    return ab;
                }
                catch (Exception)
                { return null; }
            }
        }
        /// <summary>
        /// Derives the next id from the row count rather than the largest id: rows 1, 2, 5 give 3 +
        /// 1 = 4, and an empty table gives 1.
        /// </summary>
        public static int Reading_tbl_id(string tbl_id, string tbl_name)
        {
            DataTable ab = new DataTable();
            int m = 0;
            using (SQLiteConnection sqlcon = new SQLiteConnection(DbAddress))
            {
                try
                {
                    sqlcon.Open();

                    SQLiteCommand readFromTable = new SQLiteCommand(sqlcon);
                    readFromTable.CommandText = "SELECT " + tbl_id + " FROM " + tbl_name + " ORDER BY " + tbl_id + " ASC;";
                    readFromTable.ExecuteNonQuery();

                    dataadp.SelectCommand = readFromTable;

                    dataadp.Fill(ab);
                    sqlcon.Close();
                    m = ab.Rows.Count + 1;
                    return m;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    // On any failure the user sees the message and the caller receives 99.
                    return 99;
                }
            }
        }
        public static DataTable Searching(string textbox_string)
        {
            DataTable searchingtable = new DataTable();
            // Doubling quotes keeps the pattern inside the SQL string literal, so O'Brien becomes
            // O''Brien. A null input is treated as empty, which matches every row through '%%'.
            string pattern = (textbox_string ?? "").Replace("'", "''");
            using (SQLiteConnection sqlcon = new SQLiteConnection(DbAddress))
            {
                try
                {

                    // If any Reading_table call returns null, the following Copy or Rows access
                    // throws, the catch below runs, and Searching returns null.
                    DataTable nameCondIds = Reading_table("Select tblRuleConditionsId from tblRules where RuleName LIKE '%" + pattern + "%' OR RuleDesc LIKE '%" + pattern + "%'");
                    // Copied so that ids can be appended to ruleCondIds while nameCondIds stays
                    // the unchanged comparison set.
                    DataTable ruleCondIds = nameCondIds.Copy();//Searching tblRules
                    DataTable condIds = Reading_table("Select Id from tblRuleConditions where Field LIKE '%" + pattern + "%' OR Operator LIKE '%" + pattern + "%' OR Value LIKE '%" + pattern + "%'");
                    // When no rule name or description matches, the result is the condition ids
                    // alone, and its single column is named Id instead of tblRuleConditionsId.
                    if (ruleCondIds.Rows.Count == 0)
                    {
                        searchingtable = condIds.Copy();

                    }
                    else
                    {
                        // Adds each matching condition id that is not already among the rule
                        // matches, giving their union without repeats.
                        foreach (DataRow condRow in condIds.Rows)
                        {
                            bool contains = false;
                            foreach (DataRow nameRow in nameCondIds.Rows)
                            {
                                // object.Equals compares the boxed cell values by value, not by
                                // reference.
                                if (object.Equals(condRow[0], nameRow[0]))
                                {
                                    contains = true;
                                }
                            }
                            if (contains == false)
                            {
                                ruleCondIds.Rows.Add(condRow[0]);
                            }
                        }
                        searchingtable = ruleCondIds.Copy();
                    }
                    // Signature ids go into the same single column and are compared only by value,
                    // whichever table they came from.
                    DataTable sigIds = Reading_table("Select Id from tblSignature where SigHTML LIKE '%" + pattern + "%' OR SigTEXT LIKE '%" + pattern + "%' ");
                    foreach (DataRow sigRow in sigIds.Rows)
                    {
                        bool contains = false;
                        foreach (DataRow foundRow in searchingtable.Rows)
                        {
                            if (object.Equals(sigRow[0], foundRow[0]))
                            {
                                contains = true;
                            }
                        }
                        if (contains == false)
                        {
                            // NewRow gives a row with searchingtable's schema, whichever column
                            // name it ended up with.
                            DataRow dr = searchingtable.NewRow();
                            dr[0] = sigRow.ItemArray.GetValue(0);
                            searchingtable.Rows.Add(dr);
                        }
                    }


                    //search for SigHTML and sigText
                    return searchingtable;
                }
                catch (Exception)
                { return null; }
            }
        }
        /// <summary>
        /// Keeps the first row for each distinct value in column 0 and removes later ones. The
        /// input table is modified in place and returned.
        /// </summary>
        public static DataTable RemoveDuplicateRows(DataTable dTable)
        {
            Hashtable hTable = new Hashtable();
            ArrayList duplicateList = new ArrayList();

            //Add list of all the unique item value to hashtable, which stores combination of key, value pair.
            //And add duplicate item value in arraylist.
            foreach (DataRow drow in dTable.Rows)
            {
                if (hTable.Contains(drow[0]))
                    duplicateList.Add(drow);
                else
                    hTable.Add(drow[0], string.Empty);
            }

            //Removing a list of duplicate items from datatable.
            foreach (DataRow dRow in duplicateList)
                dTable.Rows.Remove(dRow);

            //Datatable which contains unique records will be return as output.
            return dTable;
        }
        /// <summary>
        /// DirectoryEntry binds lazily, so reading Name below forces the secure bind. Any failure
        /// (unreachable host, bad credentials) throws, is swallowed, and leaves the result false.
        /// </summary>
        public static bool CheckDCconnectivity(string szHost, string szUser, string szPassword)
        {
            bool bExists = false;
            DirectoryEntry entry = new DirectoryEntry(string.Format("LDAP://{0}",
            szHost), szUser,
            szPassword,
            AuthenticationTypes.Secure |
            AuthenticationTypes.Sealing |
            AuthenticationTypes.Signing);

            if (entry != null)
            {
                try
                {
                    string name = entry.Name;
                    bExists = true;
                }
                catch (Exception)
                {
                }
            }
            entry.Close();
            return bExists;

        }
        public static void Write_reg(string path, string key, string value)
        {

            try
            {
                // GetRegistryKey returns null for a missing key, so SetValue then throws. That
                // exception, like a denied write under LocalMachine, is caught and ignored.
                var keyroot = GetRegistryKey(path, true);
                keyroot.SetValue(key, value);
            }
            catch (Exception)
            {
                return;
            }
        }
        public static string ReadKey(string head, string key)
        {
            try
            {
                // A missing key or value makes this throw on null, and the method then falls
                // through to return an empty string.
                return GetRegistryKey(head, false).GetValue(key).ToString();
            }
            catch
            {
            }

            return "";
        }
        /// <summary>
        /// Opens the 64-bit view on a 64-bit OS so that a 32-bit process reads the native hive and
        /// not the redirected one. Returns null when the subkey does not exist.
        /// </summary>
        public static Microsoft.Win32.RegistryKey GetRegistryKey(string keyPath, bool writable = false)
        {

            var localMachineX64View = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32);

            var installKey = writable ? localMachineX64View.OpenSubKey(keyPath, true) : localMachineX64View.OpenSubKey(keyPath);
            return installKey;

        }
    }


}
