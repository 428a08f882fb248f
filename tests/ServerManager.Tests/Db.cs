using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utilities;
using Npgsql;
using Xunit;

// The tests share the station database, SocketManager's settings and the connection string.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerManager.Tests {
    static class Db {
        public static string NewTxnId() {
            return Guid.NewGuid().ToString("N");
        }

        public static void Exec(string sql, params object[] values) {
            Rows(sql, values);
        }

        /// <summary>Each row as its values joined by "|", NULL for a null.</summary>
        public static List<string> Rows(string sql, params object[] values) {
            using (NpgsqlConnection connection = new NpgsqlConnection(DBUtils.connectionStringAgas))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection)) {
                foreach (object value in values) {
                    command.Parameters.Add(new NpgsqlParameter { Value = value });
                }
                connection.Open();
                List<string> rows = new List<string>();
                using (NpgsqlDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "NULL" : reader.GetValue(i).ToString())));
                    }
                }
                return rows;
            }
        }

        /// <summary>PayLog rows of a transaction, in the order of their T and TrType, as the columns asked for.</summary>
        public static List<string> PayLog(string columns, string txnId) {
            return Rows("select " + columns + " from dbo.PayLog where TxnId = $1 order by T, TrType", txnId);
        }

        public static void AddPayLog(string txnId, int t, string trType = "100", string custCode = null) {
            Exec("insert into dbo.PayLog (TxnId, T, TrType, CustCode, PayState, PayPrice, CalAmt, PayAmt, PayQty) values ($1, $2, $3, $4, 'X', 23000, 15000, 15000, 0.652)",
                txnId, t, trType, (object)custCode ?? DBNull.Value);
        }
    }
}
