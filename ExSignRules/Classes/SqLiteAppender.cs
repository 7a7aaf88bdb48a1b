/*
 * Builds a log4net appender that inserts each logging event as one row of log_tb in the SQLite
 * file at dbPath. Each event's timestamp, rendered message and "user" property become the three
 * insert parameters.
 */
using System.Data;
using log4net.Appender;
using log4net.Layout;

namespace Log_maker
{
    /// <summary>
    /// The audit log: a log4net ADO.NET appender that writes each event's date, message and
    /// "user" property into audit.db's log_tb.
    /// </summary>
    public class SqLiteAppender : AdoNetAppender
    {
        public static IAppender GetSqliteAppender(string dbPath)
        {
            // A buffer size of 1 writes each event to the database as soon as it is logged, rather
            // than holding events until a larger buffer fills.
            SqLiteAppender appender = new SqLiteAppender
            {
                BufferSize = 1,
                ConnectionType = "System.Data.SQLite.SQLiteConnection, System.Data.SQLite",
                ConnectionString = "Data Source=" + dbPath + ";Version=3;",
                CommandText = "INSERT INTO log_tb (Date, Message, User) VALUES (@Date, @Message, @User)"
            };
            appender.AddParameter(new AdoNetAppenderParameter { ParameterName = "@Date", DbType = DbType.DateTime, Layout = new RawTimeStampLayout() });
            appender.AddParameter(new AdoNetAppenderParameter { ParameterName = "@Message", DbType = DbType.String, Size = 4000, Layout = new Layout2RawLayoutAdapter(new PatternLayout("%message")) });
            appender.AddParameter(new AdoNetAppenderParameter { ParameterName = "@User", DbType = DbType.String, Size = 255, Layout = new Layout2RawLayoutAdapter(new PatternLayout("%property{user}")) });
            // ActivateOptions applies the settings and parameters set above, so callers receive an
            // appender that is already activated.
            appender.ActivateOptions();
            return appender;
        }
    }
}
