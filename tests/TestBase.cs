/*
 * Gives every test a known starting state: the constructor empties the service tables and both log
 * tables, replays the SQL file named by SAMPLE_SQL, clears MAIL_DIR and turns tracing off.
 * Parallel test runs are disabled for the assembly because all tests share these databases, the
 * mail directory and the Global instance. The helpers run parameterized SQL on either of Global's
 * connection strings, and Tick drives one service pass directly.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mideVel.Tests
{
    /// <summary>
    /// Each test starts from the sample data of stubs/sample-data.sh (which ./test.sh writes to
    /// SAMPLE_SQL), loaded through the SQL Server stand-in; the bank API and mail stand-ins run
    /// beside it.
    /// </summary>
    public abstract class TestBase
    {
        protected static readonly string MailDir = Environment.GetEnvironmentVariable("MAIL_DIR");
        /// <summary>
        /// These tables are truncated before the sample data is reloaded. A table left out of this
        /// list would keep rows from the previous test.
        /// </summary>
        protected static readonly string[] Tables = { "PSD2_SrvConfig", "PSD2_SrvDetails", "Utilities", "PSD2_Banks", "User_PSD2_Accounts", "API_Requests", "User_PSD2_History", "MAIL_Parameters" };

        internal Global G => Global.getInstance();

        protected TestBase()
        {
            foreach (string table in Tables)
            {
                Srv("truncate table " + table);
            }
            Logs("truncate table PSD2_SrvLogs");
            Logs("truncate table PSD2_API_Requests");
            Srv(File.ReadAllText(Environment.GetEnvironmentVariable("SAMPLE_SQL")));
            foreach (string mail in Directory.GetFiles(MailDir))
            {
                File.Delete(mail);
            }
            // Reset here so a test that failed with tracing on does not leave it on for the next
            // one.
            G.isTrace = false;
        }

        /// <summary>
        /// Srv targets conString and Logs targets LogConString. The Value variants return the first
        /// column of the first row.
        /// </summary>
        protected int Srv(string sql, params object[] args) => Exec(G.conString, sql, args);
        protected int Logs(string sql, params object[] args) => Exec(G.LogConString, sql, args);
        protected object SrvValue(string sql, params object[] args) => Value(G.conString, sql, args);
        protected object LogsValue(string sql, params object[] args) => Value(G.LogConString, sql, args);

        // One service tick, as the timer runs it; the timer that WorkProcess re-arms is then
        // disposed, so no tick of this test runs during a later one.
        protected static void Tick()
        {
            mideVel service = new mideVel();
            service.WorkProcess(null, null);
            ((System.Timers.Timer)typeof(mideVel).GetField("Timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Dispose();
        }

        /// <summary>
        /// descriptionLike is a SQL LIKE pattern, and the default % matches every description.
        /// </summary>
        protected int LogCount(string eventName, string eventType, string descriptionLike = "%")
        {
            return Convert.ToInt32(LogsValue("select count(*) from PSD2_SrvLogs where eventName = @p0 and eventType = @p1 and description like @p2", eventName, eventType, descriptionLike));
        }

        static SqlCommand Command(SqlConnection conn, string sql, object[] args)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        static int Exec(string conString, string sql, object[] args)
        {
            // Each call opens its own connection and closes it when the using block ends.
            using (SqlConnection conn = new SqlConnection(conString))
            {
                conn.Open();
                return Command(conn, sql, args).ExecuteNonQuery();
            }
        }

        static object Value(string conString, string sql, object[] args)
        {
            using (SqlConnection conn = new SqlConnection(conString))
            {
                conn.Open();
                return Command(conn, sql, args).ExecuteScalar();
            }
        }
    }
}
