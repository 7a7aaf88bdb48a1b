using System;
using System.Data.SQLite;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExSign.Tests
{
    /// <summary>
    /// A fresh install folder and HKLM\SOFTWARE\ExSign for each test, made by the setup program,
    /// with the directory stand-in (stubs/ad) on 127.0.0.1:EXSIGN_LDAP_PORT.
    /// </summary>
    public abstract class Install : IDisposable
    {
        public static readonly string LdapPort = Environment.GetEnvironmentVariable("EXSIGN_LDAP_PORT") ?? "3899";
        protected readonly string InstallPath;

        protected Install()
        {
            InstallPath = Path.Combine(Path.GetTempPath(), "exsign-test-" + Guid.NewGuid().ToString("N"));
            ExSignSetup.Setup.Install(InstallPath, "127.0.0.1:" + LdapPort + "/dc=example,dc=com", "cn=admin,dc=example,dc=com", "secret",
                "exchange.example.com", "administrator@example.com", "adminpass");
        }

        public void Dispose()
        {
            Directory.Delete(InstallPath, true);
        }

        protected static void SetKey(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ExSign"))
            {
                if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Runs SQL on rules.db with @p0, @p1, ... taken from values.
        /// </summary>
        protected object Sql(string sql, params object[] values)
        {
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + Path.Combine(InstallPath, "rules.db")))
            {
                con.Open();
                SQLiteCommand cmd = new SQLiteCommand(sql, con);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Adds a rule the way the admin program saves one: tblRules, tblSignature and its
        /// conditions, all under id = COUNT(tblRules) + 1, with the priority given.
        /// conditions: Field, Operator, Value, Field, Operator, Value, ...
        /// </summary>
        protected int AddRule(string type, string html, string text, int priority, bool enable = true, bool stop = false, params string[] conditions)
        {
            int id = Convert.ToInt32(Sql("SELECT COUNT(*) FROM tblRules")) + 1;
            Sql("INSERT INTO tblSignature (Id, SigRTF, SigHTML, SigTEXT) VALUES (@p0, @p1, @p1, @p2)", id, html, text);
            Sql("INSERT INTO tblRules (RuleName, tblSignatureId, tblRuleConditionsId, RuleDesc, Enable, Priority, CreatedBy, ModifiedBy, DateCreated, DateModified, StopProcessing, Type) " +
                "VALUES (@p1, @p0, @p0, '', @p2, @p3, 'admin', 'admin', datetime('now','localtime'), datetime('now','localtime'), @p4, @p5)",
                id, "Rule " + id, enable.ToString(), priority, stop.ToString(), type);
            for (int i = 0; i + 2 < conditions.Length; i += 3)
            {
                Sql("INSERT INTO tblRuleConditions (Id, Field, Operator, Value) VALUES (@p0, @p1, @p2, @p3)", id, conditions[i], conditions[i + 1], conditions[i + 2]);
            }
            return id;
        }
    }
}
