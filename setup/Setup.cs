/*
 * A command-line installer. Main checks for seven or eight arguments and passes them to Install.
 * Install creates the Temp, Logs and Templates folders, copies the shipped templates without
 * overwriting, and creates each database from its embedded SQL script only when it is absent. It
 * then writes every setting under HKLM\SOFTWARE\ExSign, running both passwords through
 * CryptoHelper.Encrypt together with their username. A second run keeps existing templates and
 * databases but rewrites every registry value.
 */
using System;
using System.Data.SQLite;
using System.IO;
using ExSignLib;
using Microsoft.Win32;

namespace ExSignSetup
{
    /// <summary>
    /// The installer's part: makes the install folder (rules.db and audit.db from the shipped
    /// schema, Temp, Logs, the signature templates) and writes the values of HKLM\SOFTWARE\ExSign that the
    /// admin program, the transport agent and the service read.
    /// </summary>
    public static class Setup
    {
        public static int Main(string[] args)
        {
            // Any other argument count prints the usage text and exits with 1. The optional eighth
            // argument enables Sent Items updates only when it is exactly "1", so "true" or "yes"
            // leave it off.
            if (args.Length != 7 && args.Length != 8)
            {
                Console.WriteLine("Usage: ExSignSetup.exe <install folder> <domain> <username> <password> <EWS server> <admin username> <admin password> [update Sent Items: 0|1]");
                return 1;
            }
            Install(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args.Length == 8 && args[7] == "1");
            Console.WriteLine("Installed in " + Path.GetFullPath(args[0]));
            return 0;
        }

        public static void Install(string folder, string domain, string username, string password, string ews, string adminUsername, string adminPassword, bool sentItemsEnabled = false)
        {
            // The path is resolved once, so the stored InstallPath and LogFolder do not depend on
            // the installer's working directory.
            string installPath = Path.GetFullPath(folder);
            foreach (string sub in new[] { "Temp", "Logs", "Templates" })
            {
                Directory.CreateDirectory(Path.Combine(installPath, sub));
            }
            // The source is the Templates folder beside the installer's own files, not the working
            // directory. GetFiles throws when that folder is missing.
            string templates = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
            foreach (string file in Directory.GetFiles(templates, "*", SearchOption.AllDirectories))
            {
                // Strips the source folder and its separator to get the relative path. For
                // example, <base>\Templates\de\sig.htm becomes Templates\de\sig.htm under the
                // install folder.
                string target = Path.Combine(installPath, "Templates", file.Substring(templates.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // An existing template is never overwritten, so changes made after an earlier
                // install survive a rerun.
                if (!File.Exists(target))
                {
                    File.Copy(file, target);
                }
            }
            CreateDb(Path.Combine(installPath, "rules.db"), "rules.sql");
            CreateDb(Path.Combine(installPath, "audit.db"), "audit.sql");

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ExSign"))
            {
                key.SetValue("InstallPath", installPath);
                key.SetValue("ReleaseDate", DateTime.Today.ToString("dd-MMM-yyyy"));
                // A fresh GUID is generated on every run, so each reinstall records a different
                // InstallGUID.
                key.SetValue("InstallGUID", Guid.NewGuid().ToString());
                key.SetValue("LogFolder", installPath + @"\Logs");
                // LogType is stored as a string value, while the three SentItems values are
                // DWORDs. Readers must use the matching kind.
                key.SetValue("LogType", "0");
                key.SetValue("Domain", domain);
                key.SetValue("Username", username);
                key.SetValue("Password", CryptoHelper.Encrypt(password, username));
                key.SetValue("EWS", ews);
                key.SetValue("AdminUsername", adminUsername);
                key.SetValue("AdminPassword", CryptoHelper.Encrypt(adminPassword, adminUsername));
                key.SetValue("SentItemsEnabled", sentItemsEnabled ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("SentItemsCopy", 0, RegistryValueKind.DWord);
                key.SetValue("SentItemsMailboxes", 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Creates a database from its schema script; an existing database is kept as it is.
        /// </summary>
        private static void CreateDb(string file, string script)
        {
            // The schema script never runs against an existing file, so its tables are not changed
            // by later installs.
            if (File.Exists(file))
            {
                return;
            }
            // GetManifestResourceStream returns null when no resource has exactly this name, and
            // the StreamReader constructor then throws ArgumentNullException.
            using (StreamReader reader = new StreamReader(typeof(Setup).Assembly.GetManifestResourceStream(script)))
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + file + ";Version=3;New=True"))
            {
                con.Open();
                // The whole script is sent as one command; System.Data.SQLite executes each of its
                // statements in turn.
                new SQLiteCommand(reader.ReadToEnd(), con).ExecuteNonQuery();
            }
        }
    }
}
