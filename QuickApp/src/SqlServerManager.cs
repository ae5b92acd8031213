/*
 * Runs SQL text against SQL Server through one shared instance whose connection string is static.
 * A SetConnection overload stores the string, taken whole or built from server, database and
 * login, and reports whether a connection opens. Each query method then goes through getCommand,
 * which opens a fresh connection, runs the text as a reader, a scalar or a non-query, and closes
 * it. While the stored string is five characters or shorter, they return null or 0 without
 * contacting the server.
 */
using System.Data;
using System.Data.SqlClient;

namespace QuickApp
{
    public class SqlServerManager {

        // this is an example of a thread safe singleton
        private static string connString = "";
        private static readonly SqlServerManager instance = new SqlServerManager();
        private SqlServerManager() {}

        public static SqlServerManager Instance {
            get {
                return instance;
            }
        }

        /// <summary>
        /// Selects getCommand's execution path; inside this class the name hides
        /// System.Data.CommandType.
        /// </summary>
        private enum CommandType {
            UpdateInsert = 1,
            SelectDataTable = 2,
            SelectScalar = 3,

        }

        private object getCommand(string command, CommandType cmd) {

            // The using block disposes the connection after every call, including the returns from
            // inside the switch.
            using (SqlConnection sqlConnection = new SqlConnection())
            {
                sqlConnection.ConnectionString = connString;
                sqlConnection.Open();
                SqlCommand sqlCommand = sqlConnection.CreateCommand();
                sqlCommand.CommandText = command;
                switch (cmd) {
                    case CommandType.SelectDataTable:
                        DataTable dt = new DataTable();
                        // Load reads the whole result before the connection closes, so the
                        // returned table stays usable afterwards.
                        dt.Load(sqlCommand.ExecuteReader());
                        return dt;

                    case CommandType.SelectScalar:	
                        return sqlCommand.ExecuteScalar();

                    case CommandType.UpdateInsert:	
                        return sqlCommand.ExecuteNonQuery();

                    default:
                        return null;
                }
            }

        }

        /// <summary>
        /// The string is kept even if the test connection fails, so later calls still use it.
        /// </summary>
        public bool SetConnection(string connectionString) {
            connString = connectionString;
            return CanConnect();
    	}

    	public bool SetConnection(string server, string database, string user, string password) {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = server;
            builder.InitialCatalog = database;
            builder.UserID = user;
            builder.Password = password;
            connString = builder.ConnectionString;
    	    return CanConnect();
    	}



    	/// <summary>
    	/// Opens and closes a test connection; a SqlException gives false, while an
    	/// ArgumentException from a malformed string or an InvalidOperationException from an empty
    	/// one reaches the caller.
    	/// </summary>
    	public bool CanConnect() {
            SqlConnection sqlConnection = new SqlConnection();
            try
            {
                sqlConnection.ConnectionString = connString;
                sqlConnection.Open();
                return true;
            }
            catch (SqlException)
            {
                return false;
            }
            finally
            {
                sqlConnection.Close();
            }
        }

        public DataTable SelectTable(string command) {
            return connString.Length > 5 ? (DataTable) getCommand(command, CommandType.SelectDataTable) : null;
        }

        public object SelectScalar(string command) {
            return connString.Length > 5 ? getCommand(command, CommandType.SelectScalar) : null;
        }

        /// <summary>
        /// ExecuteNonQuery returns the count of affected rows, which is why the int cast holds;
        /// Insert and Delete reuse this path because all three run as non-queries.
        /// </summary>
        public int Update(string command) {
            return connString.Length > 5 ? (int) getCommand(command, CommandType.UpdateInsert) : 0;
    	}

    	public int Insert(string command) {
    	    return Update(command);
    	}

    	public int Delete(string command) {
    	    return Update(command);
    	}
    }
}
