/*
 * Runs SQL text and stored procedures against one SQL Server connection string read from app
 * settings, returning readers, scalar values, tables or data sets. Each call opens its own
 * connection and closes it before returning, except ExecuteDataReader, which leaves it open until
 * the caller closes the reader. Callers reach a shared object through the lazily created instance
 * property.
 */
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using System.Data.SqlClient; 
namespace ComData
{
    public class DB
    {
        /// <summary>
        /// A name and value pair that ExecutePageList turns into one stored-procedure parameter.
        /// </summary>
        public struct ParamInfo
        {
            public string Name;
            public object Value;
        }

        /// <summary>
        /// Creates the DB on the first read and returns that same object on every later read.
        /// </summary>
        public static DB instance
        {
            //返回一个实例
            get { if (_db == null) _db = new DB(); return _db; }
        }
        //返回SqlDataReader
        public SqlDataReader ExecuteDataReader(string sql)
        {
            SqlConnection conn = new SqlConnection(conStr);
            SqlCommand cmd = new SqlCommand(sql, conn);
            conn.Open();
            // CloseConnection ties the connection to the reader, so the caller must close or
            // dispose the reader, or the connection stays open.
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }
        //返回一个首行第一列值
        public object ExecuteScalar(string sql)
        {
            object obj = null;

            SqlConnection conn = new SqlConnection(conStr);
            SqlCommand cmd = new SqlCommand(sql, conn);
            conn.Open();
            // The finally closes the connection even when the query throws, and obj stays null
            // when the query returns no rows.
            try
            {
                obj = cmd.ExecuteScalar();
            }
            finally
            {
                conn.Close();
            }
            return obj;
        }
         //使用DataAdapter进行数据填充，返回DataTable
        public DataTable ExecuteDataTable(string sql)
        {
            DataTable dt = new DataTable();

            using (SqlConnection conn = new SqlConnection(conStr))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                conn.Open();
                // Fill copies every row into dt, so the table stays usable after the connection is
                // closed.
                da.Fill(dt);
                cmd.Dispose();
                da.Dispose();
                conn.Close();
            }

            return dt;
        }
        //使用DataAdapter进行数据填充，返回DataSet
        public DataSet ExecuteDataSet(string sql)
        {
            DataSet ds = new DataSet();
            using (SqlConnection conn = new SqlConnection(conStr))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                conn.Open();
                // Each result set the SQL returns becomes its own table in ds.
                da.Fill(ds);
                cmd.Dispose();
                da.Dispose();
                conn.Close();
            }
            return ds;
        }

        //无返回值,如Insert Update Delete等
        public void ExecuteNonQuery(string sql)
        {

            using (SqlConnection conn = new SqlConnection(conStr))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);

                conn.Open();
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                conn.Close();
            }

        }
        //对存储过程的调用
        public DataTable ExecutePageList(string procedure, ICollection<ParamInfo> paramInfos)
        {
            SqlConnection conn = new SqlConnection(conStr);
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = procedure;
            cmd.Connection = conn;
            // The timeout is in seconds.
            cmd.CommandTimeout = 500;
            cmd.CommandType = CommandType.StoredProcedure;
            if (paramInfos != null)
            {
                foreach (ParamInfo paramInfo in paramInfos)
                {
                    IDbDataParameter parameter = cmd.CreateParameter();
                    parameter.ParameterName = paramInfo.Name;
                    // No type is set, so the provider infers the parameter type from the value.
                    parameter.Value = paramInfo.Value;                  
                    cmd.Parameters.Add(parameter);

                }
            }
            DataTable dt = new DataTable();
            try
            {

                cmd.Connection = conn;
                conn.Open();
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(dt);
            }
            finally
            {
                conn.Close();
            }
            return dt;
        }

        /// <summary>
        /// This is read once when the type initializes, and a missing conStr key makes the first
        /// use of DB throw.
        /// </summary>
        private static readonly string conStr =ConfigurationSettings.AppSettings["conStr"].ToString();
        private static DB _db = null;
    }
}
