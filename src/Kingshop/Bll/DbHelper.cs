/*
 * Wraps SQLite access: a DbHelper owns one open connection and optionally one transaction, and
 * every statement binds args by position to @p0, @p1 and so on. Open resolves the database file
 * from the INI connection string. It runs the schema script on the first open of that file in this
 * process, or when the file did not exist. The static GetTable, ExecuteSql and GetScalar open and
 * dispose a connection for each call. Callers that need atomic writes use Open(true), run
 * Query/Execute/Scalar and call Commit before Dispose, which otherwise rolls back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using CommonExtend;
using Mono.Data.Sqlite;

namespace Kingshop.Bll
{
    /// <summary>
    /// SQLite 数据访问：参数 @p0、@p1…按顺序取 args；DateTime 参数存为 yyyy-MM-dd HH:mm:ss。
    /// 第一次打开某个库文件时执行建表脚本。
    /// </summary>
    internal sealed class DbHelper : IDisposable
    {
        /// <summary>
        /// Holds the database file paths whose schema has already run in this process. It is shared
        /// across threads, which is why access to it is locked.
        /// </summary>
        private static readonly HashSet<string> _ready = new HashSet<string>();
        private readonly SqliteConnection _conn;
        /// <summary>
        /// Set only when the helper is opened with transaction=true, and cleared by Commit. Every
        /// command joins it, and Dispose rolls it back if it is still set.
        /// </summary>
        private SqliteTransaction _tran;

        private DbHelper(SqliteConnection conn)
        {
            _conn = conn;
        }

        /// <summary>
        /// 打开 [DataBase] ConnectionString 指向的业务库。
        /// </summary>
        internal static DbHelper Open(bool transaction = false)
        {
            string connectionString = Utils.ReadFromPrivateProfile("KingshopAutoSync", "DataBase", "ConnectionString");
            return Open(connectionString, () => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Kingshop.sql")), transaction);
        }

        /// <summary>
        /// 打开库文件（相对路径以程序目录为准），必要时先执行 schema。
        /// </summary>
        internal static DbHelper Open(string connectionString, Func<string> schema, bool transaction)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string file = builder.ContainsKey("Data Source") ? builder["Data Source"].ConvertToString() : "";
            if (string.IsNullOrWhiteSpace(file))
            {
                throw new Exception("没有配置数据库文件");
            }
            // Path.Combine returns the second part unchanged when that part is rooted, so absolute
            // paths are kept and relative ones resolve against the program directory.
            file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            builder["Data Source"] = file;
            if (!builder.ContainsKey("Default Timeout"))
            {
                builder["Default Timeout"] = 60;
            }
            // Checked before conn.Open because opening creates a missing file. A freshly created
            // file needs the schema even when its path is already in _ready.
            bool isNew = !File.Exists(file);
            SqliteConnection conn = new SqliteConnection(builder.ConnectionString);
            conn.Open();
            DbHelper db = new DbHelper(conn);
            bool runSchema;
            lock (_ready)
            {
                // Add returns true only for the first open of this path in the process. The schema
                // therefore runs once per process start against an existing file, and again
                // whenever the file was just created.
                runSchema = _ready.Add(file) || isNew;
            }
            if (runSchema)
            {
                // Runs before BeginTransaction, so the schema statements are not part of the
                // caller's transaction.
                db.Execute(schema());
            }
            if (transaction)
            {
                db._tran = conn.BeginTransaction();
            }
            return db;
        }

        /// <summary>
        /// 一次查询（自动打开、关闭业务库）。
        /// </summary>
        internal static DataTable GetTable(string sql, params object[] args)
        {
            using (DbHelper db = Open())
            {
                return db.Query(sql, args);
            }
        }

        /// <summary>
        /// 一次执行（自动打开、关闭业务库）。
        /// </summary>
        internal static int ExecuteSql(string sql, params object[] args)
        {
            using (DbHelper db = Open())
            {
                return db.Execute(sql, args);
            }
        }

        /// <summary>
        /// 一次取单值（自动打开、关闭业务库），没有行时为 null。
        /// </summary>
        internal static object GetScalar(string sql, params object[] args)
        {
            using (DbHelper db = Open())
            {
                return db.Scalar(sql, args);
            }
        }

        /// <summary>
        /// 逗号（含全角逗号）分隔的编号，去掉空白与空项，作为 IN 列表的参数。
        /// </summary>
        internal static object[] SplitList(string list)
        {
            // For "A01, A02，,A03" the result is {"A01","A02","A03"}: both comma kinds split, empty
            // pieces are dropped, and pieces that are only whitespace are removed after Trim.
            return (list ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => id.Trim()).Where(id => id.Length > 0).Cast<object>().ToArray();
        }

        /// <summary>
        /// IN 列表的参数占位：InList(2, 3) = "@p2,@p3,@p4"。
        /// </summary>
        internal static string InList(int start, int count)
        {
            // start lets callers reserve the lower numbers for fixed parameters. A count of 0
            // yields an empty string, which produces "IN ()".
            return string.Join(",", Enumerable.Range(start, count).Select(i => "@p" + i));
        }

        internal DataTable Query(string sql, params object[] args)
        {
            using (SqliteCommand cmd = Command(sql, args))
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(cmd))
            {
                DataTable dt = new DataTable();
                adapter.Fill(dt);
                return dt;
            }
        }

        internal int Execute(string sql, params object[] args)
        {
            using (SqliteCommand cmd = Command(sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        internal object Scalar(string sql, params object[] args)
        {
            using (SqliteCommand cmd = Command(sql, args))
            {
                return cmd.ExecuteScalar();
            }
        }

        internal void Commit()
        {
            _tran.Commit();
            _tran = null;
        }

        public void Dispose()
        {
            // A transaction that was never committed, for example because an exception skipped
            // Commit, is rolled back here before the connection is closed.
            if (_tran != null)
            {
                _tran.Rollback();
            }
            _conn.Dispose();
        }

        private SqliteCommand Command(string sql, object[] args)
        {
            SqliteCommand cmd = new SqliteCommand(sql, _conn, _tran);
            for (int i = 0; i < args.Length; i++)
            {
                // DateTime values become "yyyy-MM-dd HH:mm:ss" text, so stored times compare as
                // strings in SQL and lose their milliseconds. null becomes DBNull so that the
                // parameter binds as SQL NULL.
                object value = args[i] is DateTime ? ((DateTime)args[i]).ToString("yyyy-MM-dd HH:mm:ss") : args[i];
                cmd.Parameters.Add(new SqliteParameter("@p" + i, value ?? DBNull.Value));
            }
            return cmd;
        }
    }
}
