using System;
using ADODB;

namespace Common.Utilities {
    public static class DBUtils {
        // The station database through ADODB.
        public static string connectionStringAgas = Environment.GetEnvironmentVariable("AGAS_DB") ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=agas;Search Path=dbo";
        // The same database through SqlClient, which speaks only to SQL Server.
        public static string connectionStringAgasCmd = Environment.GetEnvironmentVariable("AGAS_DB_CMD") ?? "Server=127.0.0.1;Database=agas";

        public static void OpenDBAgas(ref Connection cn) {
            cn = new Connection();
            cn.Open(connectionStringAgas);
        }

        public static void CloseDB(ref Connection cn) {
            cn.Close();
            cn = null;
        }
    }
}
