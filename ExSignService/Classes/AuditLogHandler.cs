/*
 * Writes diagnostic rows to a SQLite audit database whose folder comes from the application's HKLM
 * registry key, and reads and decrypts registry values for other classes. Every insert opens its
 * own connection, writes one row into Log_tb and closes it. Errors from the insert itself are
 * swallowed, while a failure to open the connection reaches the caller. ReadKey and DecStr turn
 * any failure into an empty string instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.SQLite;

namespace ExSignService.Classes
{
    class AuditLogHandler
    {
        string ADEmail;
        /// <summary>
        /// Static initializers run in textual order, so regPath must stay above installPath, which
        /// reads it during type initialization.
        /// </summary>
        private static string regPath = "SOFTWARE\\ExSignOutlookEdition\\";
        private static string installPath = ReadKey(regPath, "InstallPath");
        /// <summary>
        /// If InstallPath can't be read, installPath is empty and the data source becomes
        /// \Audit.db.
        /// </summary>
        public static string AuditDbAddress = "Data Source=" + installPath + "\\Audit.db;Version=3;New=True;Compress=True;Read Only= False;datetimeformat=CurrentCulture";
        public static SQLiteDataReader sqlite_datareader = null;
        public static SQLiteDataAdapter dataadp = new SQLiteDataAdapter();


        public static void InsertAuditLog(Exception ex)
        {
            using (SQLiteConnection conn = new SQLiteConnection(AuditDbAddress))
            {
                conn.Open();
                if (conn.State == ConnectionState.Open)
                {
                    try
                    {
                        SQLiteCommand sql_cmd = new SQLiteCommand(conn);
                        // The row holds the local time, formatted day-first with a 12-hour clock
                        // and AM/PM, followed directly by the stack trace; the exception message
                        // itself is not stored.
                        string Exception = string.Format("Time: {0}", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"));
                        Exception += string.Format("StackTrace: {0}", ex.StackTrace);                       
                        string rule_qry = " INSERT INTO Log_tb (Exception) VALUES ( @Exception);";
                        sql_cmd.CommandText = rule_qry;
                        sql_cmd.Parameters.AddWithValue("@Exception", Exception);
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
        /// Writes a row that fills only the User column; a null user is stored as an empty string.
        /// </summary>
        public static void InsertUserAuditLog(string user)
        {
            using (SQLiteConnection conn = new SQLiteConnection(AuditDbAddress))
            {
                conn.Open();
                if (conn.State == ConnectionState.Open)
                {
                    try
                    {
                        SQLiteCommand sql_cmd = new SQLiteCommand(conn);                        
                        string rule_qry = " INSERT INTO Log_tb (User) VALUES ( @User);";
                        sql_cmd.CommandText = rule_qry;
                        sql_cmd.Parameters.AddWithValue("@User", user ?? "");
                        sql_cmd.ExecuteNonQuery();
                        conn.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public static void InsertException(string exception)
        {
            using (SQLiteConnection conn = new SQLiteConnection(AuditDbAddress))
            {
                conn.Open();
                if (conn.State == ConnectionState.Open)
                {
                    try
                    {
                        SQLiteCommand sql_cmd = new SQLiteCommand(conn);                      
                        string rule_qry = " INSERT INTO Log_tb (Exception) VALUES ( @Exception);";
                        sql_cmd.CommandText = rule_qry;
                        sql_cmd.Parameters.AddWithValue("@Exception", exception ?? "");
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
        /// Returns the named value of an HKLM subkey as text. A missing subkey or value throws
        /// inside the try, so the caller gets an empty string, never null.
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

        private static RegistryKey GetRegistryKey(string keyPath, bool writable = false)
        {
            // Chooses the 64-bit registry view on a 64-bit OS, so a 32-bit process reads the same
            // keys as a 64-bit one; OpenSubKey returns null when the path doesn't exist.
            RegistryKey localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            RegistryKey key = writable ? localMachine32.OpenSubKey(keyPath, true) : localMachine32.OpenSubKey(keyPath);
            return key;
        }

        /// <summary>
        /// Decrypts with the shared passphrase and the given salt; bad Base64, a wrong salt or bad
        /// padding all give an empty string.
        /// </summary>
        public static string DecStr(string encString, string encSalt)
        {
            string decString = string.Empty;
            try
            {
                decString = CryptoHelper.Decrypt(encString, encSalt);
            }
            catch
            {

            }
            return decString;
        }



    }


}
