using ADODB;
using Common.Utilities;
using ServerManager.Common;

namespace ServerManager.Utilities {
    public static class DatabaseUtils {
        /// <summary>
        /// Runs sql on the station database and logs SUCCESS or FAILURE to log; errors are not thrown.
        /// </summary>
        public static void executeSQL(string funcName, string sql, string table, ref long rowAffected, string type, ThreadWriteToFile log) {
            Connection cnCommon = null;
            try {
                DBUtils.OpenDBAgas(ref cnCommon);
                cnCommon.Execute(sql, out int affected);
                rowAffected = affected;
                log.Enqueue(new SQLLog("SUCCESS", sql));
            } catch {
                log.Enqueue(new SQLLog("FAILURE", sql));
            } finally {
                if (cnCommon != null) {
                    DBUtils.CloseDB(ref cnCommon);
                }
            }
        }
    }
}
