// Stand-in for Microsoft's ADODB COM library, which can't be had here (no COM, no package served).
// It holds only the members this project calls and hands the command text to PostgreSQL, the stand-in
// for SQL Server, through Npgsql. The one rewrite: "SELECT TOP n ..." becomes "SELECT ... LIMIT n".
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Npgsql;

namespace ADODB {
    public class Connection {
        internal NpgsqlConnection connection;

        public void Open(string connectionString) {
            connection = new NpgsqlConnection(connectionString);
            connection.Open();
        }

        public void Execute(string commandText, out int recordsAffected) {
            using (NpgsqlCommand command = new NpgsqlCommand(ToPostgres(commandText), connection)) {
                recordsAffected = command.ExecuteNonQuery();
            }
        }

        public void Close() {
            connection?.Close();
        }

        internal static string ToPostgres(string sql) {
            return Regex.Replace(sql, @"\bSELECT\s+TOP\s+(\d+)\s+([^;]*)", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase);
        }
    }

    public class Field {
        public object Value;
    }

    public class Recordset {
        public Connection ActiveConnection;
        private readonly List<Dictionary<string, Field>> rows = new List<Dictionary<string, Field>>();
        private int position;

        public bool EOF {
            get { return position >= rows.Count; }
        }

        public Dictionary<string, Field> Fields {
            get { return rows[position]; }
        }

        public void Open(string source) {
            rows.Clear();
            position = 0;
            using (NpgsqlCommand command = new NpgsqlCommand(Connection.ToPostgres(source), ActiveConnection.connection))
            using (NpgsqlDataReader reader = command.ExecuteReader()) {
                while (reader.Read()) {
                    Dictionary<string, Field> fields = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++) {
                        fields[reader.GetName(i)] = new Field { Value = reader.GetValue(i) };
                    }
                    rows.Add(fields);
                }
            }
        }

        public void MoveNext() {
            position++;
        }

        public void Close() {
            rows.Clear();
            position = 0;
        }
    }
}
