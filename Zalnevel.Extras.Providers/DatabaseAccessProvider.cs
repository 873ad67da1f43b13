using System;
using System.Data;
using System.Data.SqlClient;

namespace Zalnevel.Extras.Providers
{
    /// <summary>
    /// Runs SQL against the site's database over the connection string the host passes in.
    /// </summary>
    public class DatabaseAccessProvider
    {
        private readonly string connectionString;

        public DatabaseAccessProvider(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public SqlConnection CreateConnection()
        {
            return new SqlConnection(connectionString);
        }

        public SqlCommand CreateCommand(SqlConnection connection, string commandText, CommandType commandType, params SqlParameter[] parameters)
        {
            var command = new SqlCommand(commandText, connection) { CommandType = commandType };
            command.Parameters.AddRange(parameters);
            return command;
        }

        /// <summary>
        /// Returns default(T) when the command gives no row or NULL.
        /// </summary>
        public T ExecuteScalar<T>(string commandText, CommandType commandType, params SqlParameter[] parameters)
        {
            object result;
            using (var connection = CreateConnection())
            using (var command = CreateCommand(connection, commandText, commandType, parameters))
            {
                connection.Open();
                result = command.ExecuteScalar();
            }

            if (result == null || result is DBNull)
            {
                return default(T);
            }

            return (T)Convert.ChangeType(result, typeof(T));
        }

        /// <summary>
        /// The first value as an int, 0 when there is none.
        /// </summary>
        public int ExecuteScalar(string commandText, CommandType commandType, params SqlParameter[] parameters)
        {
            return ExecuteScalar<int>(commandText, commandType, parameters);
        }

        public DataSet GetDataSet(string commandText, CommandType commandType, params SqlParameter[] parameters)
        {
            var dataSet = new DataSet();
            using (var connection = CreateConnection())
            using (var command = CreateCommand(connection, commandText, commandType, parameters))
            using (var adapter = new SqlDataAdapter(command))
            {
                adapter.Fill(dataSet);
            }

            return dataSet;
        }

        /// <summary>
        /// True when the database can be opened and queried.
        /// </summary>
        public bool VerifyDatabase()
        {
            try
            {
                return ExecuteScalar("SELECT 1", CommandType.Text) == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The schema's version, kept in the database-level extended property 'DBVersion'.
        /// </summary>
        public Version DatabaseVersion()
        {
            return new Version(ExecuteScalar<string>(
                "SELECT value FROM fn_listextendedproperty('DBVersion', default, default, default, default, default, default)",
                CommandType.Text));
        }
    }
}
