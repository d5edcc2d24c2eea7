using System;
using System.Data;
using System.Data.SqlClient;

namespace DbConn
{
    /// <summary>
    /// Runs SQL on SQL Server, with a connection per call. A failure returns null (Query) or -1
    /// and never throws.
    /// </summary>
    public class SqlServerDb : IDisposable
    {
        private readonly string _connStr;

        public SqlServerDb(string ip, string port, string userName, string pwd, string dbName)
        {
            _connStr = $"Data Source={ip},{port};Initial Catalog={dbName};User ID={userName};Password={pwd}";
        }

        public DataSet Query(string sql)
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                using (var adapter = new SqlDataAdapter(sql, conn))
                {
                    var dataSet = new DataSet();
                    // Fill opens and closes the connection itself, so there is no Open call here.
                    adapter.Fill(dataSet);
                    return dataSet;
                }
            }
            catch (Exception)
            {
                // A failure gives null, while a query with no rows gives a DataSet, so callers
                // must check for null.
                return null;
            }
        }

        public int Update(string sql)
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                using (var cmd = new SqlCommand(sql, conn))
                {
                    conn.Open();
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                // ExecuteNonQuery also returns -1 for statements other than INSERT, UPDATE and
                // DELETE, so -1 alone does not prove a failure.
                return -1;
            }
        }

        public int Insert(string sql)
        {
            return Update(sql);
        }

        /// <summary>
        /// There is nothing to release, because every call opens and disposes its own connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
