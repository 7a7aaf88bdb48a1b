using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace ExSign.Tests
{
    public class AdminTests : Install
    {
        [Fact]
        public void AuditAppenderWritesDateMessageAndUserIntoLogTb()
        {
            string auditDb = Path.Combine(InstallPath, "audit.db");
            // A repository named with a new GUID keeps this appender apart from the default
            // repository and from other tests' loggers.
            log4net.Repository.ILoggerRepository repository = log4net.LogManager.CreateRepository(Guid.NewGuid().ToString());
            log4net.Config.BasicConfigurator.Configure(repository, Log_maker.SqLiteAppender.GetSqliteAppender(auditDb));
            log4net.GlobalContext.Properties["user"] = "alice";
            log4net.LogManager.GetLogger(repository.Name, "audit").Info("Rule name Sales is imported.");
            // Shutdown closes the appender, so anything it holds is written to audit.db before the
            // table is read.
            repository.Shutdown();

            DataTable dt = new DataTable();
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + auditDb))
            {
                new SQLiteDataAdapter("Select DATE, Message, User from log_tb", con).Fill(dt);
            }
            DataRow row = Assert.Single(dt.Rows.Cast<DataRow>());
            Assert.Equal(DateTime.Today, Convert.ToDateTime(row[0]).Date);
            Assert.Equal("Rule name Sales is imported.", row["Message"]);
            Assert.Equal("alice", row["User"]);
        }

        [Fact]
        public void SearchFindsRulesByNameAndByCondition()
        {
            AddRule("Signature", "SIG", "SIG", 1, true, false, "Sender", "Is", "carol@example.com");
            AddRule("Signature", "SIG", "SIG", 2, true, false, "Sender", "In Department", "Sales");
            // Rule 1 is now found by its name and rule 2 by its condition value, and the lowercase
            // query shows that case is ignored.
            Sql("UPDATE tblRules SET RuleName = 'Sales' WHERE tblRuleConditionsId = 1");
            ExSignRules.Classes.database_con.DbAddress = "Data Source=" + Path.Combine(InstallPath, "rules.db");

            DataTable found = ExSignRules.Classes.database_con.Searching("sales");
            Assert.Equal(new long[] { 1, 2 }, found.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).OrderBy(i => i));
        }
    }
}
