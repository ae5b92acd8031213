using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using QuickApp;
using SqlServerStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in from stubs/SqlServer on a free port of 127.0.0.1.
    /// </summary>
    public class SqlServerStandInFixture
    {
        public readonly string Server;

        public SqlServerStandInFixture()
        {
            int port = TestWeb.FreePort();
            Server = "127.0.0.1," + port;
            string[] args = { port.ToString(), "tester", "Pa55word", TestWeb.NewFolder() };
            new Thread(() => TdsServer.Main(args)) { IsBackground = true }.Start();
            TestWeb.PumpUntil(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }
    }

    public class SqlServerManagerTests : IClassFixture<SqlServerStandInFixture>
    {
        private readonly SqlServerStandInFixture standIn;

        public SqlServerManagerTests(SqlServerStandInFixture standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void CreatesFillsChangesAndReadsATable()
        {
            SqlServerManager sql = SqlServerManager.Instance;
            Assert.True(sql.SetConnection(standIn.Server, "talks", "tester", "Pa55word"));

            sql.Update("CREATE TABLE talk (Name TEXT, Year INTEGER)");
            // Three rows go in, two of them with a Year; after one is deleted, a and c are left.
            Assert.Equal(3, sql.Insert("INSERT INTO talk VALUES ('a', 2007), ('b', 2009), ('c', NULL)"));
            Assert.Equal(2, sql.Update("UPDATE talk SET Year = 2010 WHERE Year IS NOT NULL"));
            Assert.Equal(1, sql.Delete("DELETE FROM talk WHERE Name = 'b'"));

            DataTable table = sql.SelectTable("SELECT Name, Year FROM talk ORDER BY Name");
            Assert.Equal(new[] { "Name", "Year" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "a", 2010L }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "c", DBNull.Value }, table.Rows[1].ItemArray);
            Assert.Equal(2L, sql.SelectScalar("SELECT COUNT(*) FROM talk"));
        }

        [Fact]
        public void ConnectsOnlyWithTheRightLoginToAListeningServer()
        {
            SqlServerManager sql = SqlServerManager.Instance;

            Assert.True(sql.SetConnection("Data Source=" + standIn.Server + ";Initial Catalog=talks;User ID=tester;Password=Pa55word"));
            Assert.False(sql.SetConnection(standIn.Server, "talks", "tester", "wrong"));
            // A port that was just found free has no listener, so the connect fails, and Connect
            // Timeout=1 keeps that wait short.
            Assert.False(sql.SetConnection("Data Source=127.0.0.1," + TestWeb.FreePort() + ";User ID=tester;Password=Pa55word;Connect Timeout=1"));
        }

        [Fact]
        public void BadStatementRaisesSqlException()
        {
            SqlServerManager sql = SqlServerManager.Instance;
            Assert.True(sql.SetConnection(standIn.Server, "talks", "tester", "Pa55word"));

            Assert.Throws<SqlException>(() => sql.SelectTable("SELECT FROM nowhere"));
        }
    }
}
