// Stand-in for the COSystemLib framework (not to be had here): the data access of the product, which ran on
// SQL Server. Here it runs the library's T-SQL on a local MariaDB (db/start.sh) through MySqlConnector,
// after TSqlAdapter has rewritten it into MariaDB SQL.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using COSystemLib.Base;
using MySqlConnector;

namespace COSystemLib
{
    public static class DataSource
    {
        static string ConnectionString
        {
            get
            {
                return Environment.GetEnvironmentVariable("EXAM_DB") ??
                    "Server=127.0.0.1;Port=3307;User ID=root;Database=exam;SslMode=None;AllowUserVariables=true;TreatTinyAsBoolean=false;CharSet=utf8mb4";
            }
        }

        public static ReturnCode Query(string sql, ParameterList pl, DataTable dt)
        {
            return Run(sql, pl, cmd => new MySqlDataAdapter(cmd).Fill(dt));
        }

        public static ReturnCode Execute(string sql, ParameterList pl)
        {
            return Run(sql, pl, cmd => cmd.ExecuteNonQuery());
        }

        public static ReturnCode RunProc(string name, ParameterList pl)
        {
            return Proc(name, pl, cmd => cmd.ExecuteNonQuery());
        }

        public static ReturnCode RunProc(string name, ParameterList pl, DataTable dt)
        {
            return Proc(name, pl, cmd => new MySqlDataAdapter(cmd).Fill(dt));
        }

        public static ReturnCode RunProc(string name, ParameterList pl, DataSet ds)
        {
            return Proc(name, pl, cmd => new MySqlDataAdapter(cmd).Fill(ds));
        }

        /// <summary>分页查询：condition 以 " AND" 开头，pageIndex 从 1 开始</summary>
        public static ReturnCode Query_Page(string from, string select, string order, string condition, int pageSize, int pageIndex, int unused, out DataTable dt)
        {
            dt = new DataTable();
            return Query("Select " + select + " From " + from + " Where 1=1 " + condition + " Order By " + order +
                " LIMIT " + (Math.Max(pageIndex, 1) - 1) * pageSize + "," + pageSize, null, dt);
        }

        static ReturnCode Run(string sql, ParameterList pl, Action<MySqlCommand> act)
        {
            return Call(conn =>
            {
                MySqlCommand cmd = new MySqlCommand(TSqlAdapter.Translate(sql, name => ProcParameters(conn, name)), conn);
                if (pl != null)
                    foreach (KeyValuePair<string, object> p in pl.Items)
                        cmd.Parameters.AddWithValue(p.Key.StartsWith("@") ? p.Key : "@" + p.Key, p.Value ?? DBNull.Value);
                act(cmd);
                return 100;
            });
        }

        static ReturnCode Proc(string name, ParameterList pl, Action<MySqlCommand> act)
        {
            return Call(conn =>
            {
                MySqlCommand cmd = ProcCommand(conn, name);
                foreach (MySqlParameter p in cmd.Parameters)
                    p.Value = DBNull.Value;
                if (pl != null)
                    foreach (KeyValuePair<string, object> p in pl.Items)
                    {
                        MySqlParameter mp = Find(cmd, p.Key);
                        if (mp == null)
                            throw new ArgumentException("过程或函数 '" + name + "' 没有参数 '" + p.Key + "'");
                        mp.Value = p.Value ?? DBNull.Value;
                    }
                act(cmd);
                MySqlParameter rv = Find(cmd, "ReturnValue");
                return rv == null ? 100 : PublicFuction.CNullToInt(rv.Value);
            });
        }

        static ReturnCode Call(Func<MySqlConnection, int> work)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                using (MySqlConnection conn = new MySqlConnection(ConnectionString))
                {
                    conn.Open();
                    rc.Code = work(conn);
                }
            }
            catch (Exception ex)
            {
                MySqlException me = ex as MySqlException;
                rc.Code = me != null && me.Number > 0 ? -me.Number : -1;
                rc.Summary = ex.Message;
            }
            return rc;
        }

        static MySqlParameter Find(MySqlCommand cmd, string name)
        {
            foreach (MySqlParameter p in cmd.Parameters)
                if (string.Equals(p.ParameterName.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }

        /// <summary>调用过程的命令，参数按过程自己的定义</summary>
        static MySqlCommand ProcCommand(MySqlConnection conn, string name)
        {
            MySqlCommand cmd = new MySqlCommand(name, conn) { CommandType = CommandType.StoredProcedure };
            MySqlCommandBuilder.DeriveParameters(cmd);
            return cmd;
        }

        /// <summary>过程的参数名，按顺序（供 Exec 改写为 CALL）</summary>
        static IList<string> ProcParameters(MySqlConnection conn, string name)
        {
            return ProcCommand(conn, name).Parameters.Cast<MySqlParameter>().Select(p => p.ParameterName.TrimStart('@')).ToList();
        }
    }
}
