/*
 * Writes status changes to rows of the Paylog table and reads combined PumpLOG and UnitLog data
 * for one transaction. Most methods build one SQL string or batch by concatenating values quoted
 * through SqlText or valOrNull, open an ADODB connection with DBUtils.OpenDBAgas and execute it.
 * They then enqueue the SQL text on SocketManager.threadWriteToFile, tagged SUCCESS or FAILURE,
 * and close the connection in finally. The Update methods never rethrow, so callers cannot tell
 * success from failure, while IsOrderPaidElseDeletePaylog uses a parameterized SqlClient command
 * and lets errors reach the caller.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using ADODB;
using Common.Utilities;
using ServerManager.Common;
using ServerManager.Models;
using System.Data.SqlClient;
using System.Data;

namespace ServerManager.Repositories {
    public class PaylogRepository {

        /// <summary>
        /// Sets PayState on every Paylog row with the given Txnid, and only on rows whose T equals
        /// paymentType when one is given. For example payState "-1", txnId "A1" and no paymentType
        /// give: Update Paylog set PayState = N'-1' where Txnid = N'A1'.
        /// </summary>
        public static void UpdatePayState(string payState, string txnId, string paymentType = "") {
            ADODB.Connection cnCommon = null;
            string sqlStr = "";

            try {
                sqlStr = "Update Paylog set PayState = " + SqlText(payState) + " where Txnid = " + SqlText(txnId);
                if (!String.IsNullOrEmpty(paymentType)) {
                    sqlStr += " And T = " + SqlText(paymentType);
                }

                DBUtils.OpenDBAgas(ref cnCommon);
                cnCommon.Execute(sqlStr, out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sqlStr));
            } catch {
                // Any exception from opening or executing is only logged with the SQL text, and
                // the method returns normally.
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sqlStr));
            } finally {
                if (cnCommon != null) {
                    DBUtils.CloseDB(ref cnCommon);
                }
            }
        }

        /// <summary>
        /// Same update as the overload above, and it also writes DstBankAccount from
        /// plxPaymentResponse.Data. A null Data or an empty account makes valOrNull yield SQL null,
        /// so an existing account value is cleared.
        /// </summary>
        public static void UpdatePayState(string payState, string txnId, PlxPaymentResponse plxPaymentResponse, string paymentType = "") {
            ADODB.Connection cnCommon = null;
            string sqlStr = "";

            try {
                // If plxPaymentResponse itself is null, this expression throws before sqlStr is
                // assigned, so the FAILURE log records an empty SQL string.
                sqlStr = "Update Paylog set PayState = " + SqlText(payState) + ", DstBankAccount = "+ valOrNull(plxPaymentResponse.Data?.DstBankAccount) + " where Txnid = " + SqlText(txnId);
                if (!String.IsNullOrEmpty(paymentType)) {
                    sqlStr += " And T = " + SqlText(paymentType);
                }

                DBUtils.OpenDBAgas(ref cnCommon);
                cnCommon.Execute(sqlStr, out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sqlStr));
            } catch {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sqlStr));
            } finally {
                if (cnCommon != null) {
                    DBUtils.CloseDB(ref cnCommon);
                }
            }
        }
        /// <summary>
        /// Builds an N-prefixed SQL literal with single quotes doubled, so O'Hara becomes
        /// N'O''Hara'. Unlike SqlText, a null or empty input yields the bare keyword null.
        /// </summary>
        public static string valOrNull(string obj) {
            return !string.IsNullOrEmpty(obj) ? ("N'" + obj.Replace("'", "''") + "'") : "null";
        }
        /// <summary>
        /// Always yields a quoted literal, because a null value is treated as an empty string.
        /// </summary>
        private static string SqlText(string value) {
            return "N'" + (value ?? "").Replace("'", "''") + "'";
        }
        /// <summary>
        /// Stores the send outcome for all rows of txnId, and an empty msg is stored as SQL null.
        /// </summary>
        public static void UpdateSendPlxState(string state, string msg, string txnId) {
            ADODB.Connection cnCommon = null;
            string sqlStr = "";

            try {
                sqlStr = "Update Paylog set SendPlxStatus = " + SqlText(state)
                    + ", SendPlxMsg = "+ (string.IsNullOrEmpty(msg) ? "null" : SqlText(msg)) 
                    + " where Txnid = " + SqlText(txnId);

                DBUtils.OpenDBAgas(ref cnCommon);
                cnCommon.Execute(sqlStr, out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sqlStr));
            } catch {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sqlStr));
            } finally {
                if (cnCommon != null) {
                    DBUtils.CloseDB(ref cnCommon);
                }
            }
        }

        /// <summary>
        /// Runs two statements in one Execute. The first sets only the send status on rows where T
        /// is not 9. The second also sets PayState '00' and TrType on rows where T is 9, and with a
        /// paymentType it overwrites T, so those rows no longer match T = 9 afterwards. Without a
        /// paymentType they keep T = 9.
        /// </summary>
        public static void UpdateSendPlxStateAndPointType(string state, string msg, string trPointType, string txnId, string paymentType = "") {
            ADODB.Connection cnCommon = null;
            StringBuilder sqlStr = new StringBuilder();

            try {
                //update cờ SendPlxStatus cho các bản ghi T <> 9 (Cơ chế T=9)
                sqlStr.Append(
                    "Update Paylog set SendPlxStatus = " + SqlText(state)
                    + ", SendPlxMsg = " + (string.IsNullOrEmpty(msg) ? "null" : SqlText(msg))
                    + " where Txnid = " + SqlText(txnId) + " And T <> 9;"
                );

                if (!string.IsNullOrEmpty(paymentType)) {
                    sqlStr.Append(
                        "Update Paylog set SendPlxStatus = " + SqlText(state)
                        + ", SendPlxMsg = " + (string.IsNullOrEmpty(msg) ? "null" : SqlText(msg))
                        + ", PayState = '00', TrType = " + SqlText(trPointType) + ", T = " + SqlText(paymentType) + " "
                        + " where Txnid = " + SqlText(txnId) + " And T = 9;"
                    );
                } else {
                    sqlStr.Append(
                        "Update Paylog set SendPlxStatus = " + SqlText(state)
                        + ", SendPlxMsg = " + (string.IsNullOrEmpty(msg) ? "null" : SqlText(msg))
                        + ", PayState = '00', TrType = " + SqlText(trPointType) + " "
                        + " where Txnid = " + SqlText(txnId) + " And T = 9;"
                    );
                }

                DBUtils.OpenDBAgas(ref cnCommon);
                cnCommon.Execute(sqlStr.ToString(), out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sqlStr.ToString()));
            } catch {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sqlStr.ToString()));
            } finally {
                if (cnCommon != null) {
                    DBUtils.CloseDB(ref cnCommon);
                }
            }
        }

        /// <summary>
        /// Splits a transaction in three statements sent as one batch. Rows where T is not 9 only
        /// get the send status, and rows where T is 9 become T '8' with TrType '416' and the
        /// voucher amount and quantity. A copy of one T = 8 row is then inserted with TrType '701'
        /// and the reward amount and quantity. The insert selects by T = 8, so it must follow the
        /// statement that converts the T = 9 rows. PayAmt and CalAmt get the same point value in
        /// each row.
        /// </summary>
        public static void UpdateSendPlxStateAndClonePointType(string state, string msg, decimal voucherPoint, decimal voucherQty, decimal rewardPoint, decimal rewardQty, string txnId) {
            ADODB.Connection cnCommon = null;
            StringBuilder sqlStr = new StringBuilder();

            // Decimals are formatted with InvariantCulture so they always use a dot, and a
            // voucherQty of 1.5 is written as 1.5 and never as 1,5, which SQL would misread.
            try {
                // 1. Cập nhật SendPlxStatus cho các giao dịch cũ (không phải loại 9)
                sqlStr.Append(
                    "UPDATE Paylog SET SendPlxStatus = " + SqlText(state) + ", " +
                    "SendPlxMsg = " + (string.IsNullOrEmpty(msg) ? "null" : SqlText(msg)) +
                    " WHERE Txnid = " + SqlText(txnId) + " AND T <> 9; "
                );

                // 2. Cập nhật giao dịch loại 9 thành VOUCHER_POINT (T=8)
                sqlStr.Append(string.Format(CultureInfo.InvariantCulture,
                    "UPDATE Paylog " +
                    "SET SendPlxStatus = {0}, SendPlxMsg = {1}, T = '{2}', TrType = '416', " +
                    "payQty = {3}, PayAmt = {4}, CalAmt = {5}, PayState = '00' " +
                    "WHERE Txnid = {6} AND T = 9; ",
                    SqlText(state),
                    string.IsNullOrEmpty(msg) ? "null" : SqlText(msg),
                    "8",
                    voucherQty,
                    voucherPoint,
                    voucherPoint,
                    SqlText(txnId)
                ));

                // 3. Lấy bản sao bản ghi T=8 mới cập nhật và tạo bản ghi mới TrType=701
                sqlStr.Append(string.Format(CultureInfo.InvariantCulture,
                "Insert into PayLog (POSId, WSId, productid, pumpid, TxnId, CalAmt, PayAmt, PayQty, PayPrice, PumpTranType, TrType, SysU, CustCode, ResultType, SysD, \r\n" +
                    "                                T, licenseid, CardNumber, PayRequestId, Terminalid, MerchantId, OrderCode, OrderId, TaxNumber, PLXIDType, var5, CreditCust, PayInfo, SendPlxStatus, SendPlxMsg, PayState)\r\n" +
                    "                    SELECT Top 1  \r\n" +
                    "                        POSId, WSId, productid, pumpid, TxnId, {0}, {1}, {2}, PayPrice, PumpTranType, '701', SysU, CustCode, ResultType, SysD, \r\n" +
                    "                                T, licenseid, CardNumber, PayRequestId, Terminalid, MerchantId, OrderCode, OrderId, TaxNumber, PLXIDType, var5, CreditCust, PayInfo, {3}, {4}, '00'  \r\n" +
                    "                    FROM Paylog \r\n" +
                    "                    WHERE Txnid = {5} AND T = {6}; ",
                    rewardPoint,
                    rewardPoint,
                    rewardQty,
                    SqlText(state),
                    string.IsNullOrEmpty(msg) ? "null" : SqlText(msg),
                    SqlText(txnId),
                    "8"
                ));

                // 4. Thực thi SQL
                DBUtils.OpenDBAgas(ref cnCommon);
                cnCommon.Execute(sqlStr.ToString(), out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sqlStr.ToString()));
            } catch {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sqlStr.ToString()));
            } finally {
                if (cnCommon != null) {
                    DBUtils.CloseDB(ref cnCommon);
                }
            }
        }


        /// <summary>
        /// Sets SendNotifyStatus on every row of txnId, with no T or TrType filter.
        /// </summary>
        public static void UpdateSendAppNotifyState(string state, string txnId) {
            ADODB.Connection cnCommon = null;
            string sqlStr = "";

            try {
                sqlStr = "Update Paylog set SendNotifyStatus = " + SqlText(state)
                    + " where Txnid = " + SqlText(txnId);

                DBUtils.OpenDBAgas(ref cnCommon);
                cnCommon.Execute(sqlStr, out _);
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sqlStr));
            } catch {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sqlStr));
            } finally {
                if (cnCommon != null) {
                    DBUtils.CloseDB(ref cnCommon);
                }
            }
        }

        /// <summary>
        /// Stores refCode in EINV and batch in EgasRef for rows that match both txnid and trType.
        /// The filter T = tranType is added only when logType is 4, and otherwise tranType is
        /// ignored.
        /// </summary>
        public static void UpdateEgasRefToPaylog(string refCode, string batch, string txnid, string trType, int logType, string tranType) {
            ADODB.Connection cnCommon = null;
            string sqlStr = "";

            try {
                // batch is concatenated without quotes, so it must already be a valid SQL value
                // such as a number.
                sqlStr = "Update Paylog set EINV = " + SqlText(refCode) +
                    ", EgasRef = " + batch +
                    " where Txnid = " + SqlText(txnid) +
                    " And TrType = " + SqlText(trType) + " " +
                    (logType == 4 ? " And T = " + SqlText(tranType) : "") + ";";

                DBUtils.OpenDBAgas(ref cnCommon);
                cnCommon.Execute(sqlStr, out _);

                SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sqlStr));
            } catch {
                SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sqlStr));
            } finally {
                if (cnCommon != null) {
                    DBUtils.CloseDB(ref cnCommon);
                }
            }
        }

        /// <summary>
        /// Returns true when any row for orderCode has PayState '00', and then leaves every row in
        /// place. Otherwise it deletes all rows for that order and returns false, which also
        /// happens when no row existed. The check and the delete run in one server batch.
        /// </summary>
        public static bool IsOrderPaidElseDeletePaylog(string orderCode) {
            using (var conn = new SqlConnection(DBUtils.connectionStringAgasCmd)) {
                using (var cmd = new SqlCommand(@"
            SET NOCOUNT ON;
            IF EXISTS (
                SELECT 1 FROM Paylog 
                WHERE OrderCode = @orderCode AND PayState = '00'
            )
                SELECT 1;
            ELSE
            BEGIN
                DELETE FROM Paylog WHERE OrderCode = @orderCode;
                SELECT 0;
            END", conn)) {
                    cmd.Parameters.Add(new SqlParameter("@orderCode", SqlDbType.NVarChar, 50) { Value = orderCode });

                    conn.Open();
                    // ExecuteScalar returns the first column of the first row, here the int
                    // literal 1 or 0, so the cast to int holds.
                    return (int)cmd.ExecuteScalar() == 1;
                }
            }
        }

        public static void GetUnitLogFullJoinPumpLogByTxnId(ref Recordset RS, BigInteger txnId) {
            // txnId is a BigInteger, so interpolation yields plain digits that need no quoting.
            string sqlStr =
                $@"SELECT 
                COALESCE(p1.WShift, p2.WShift) AS WShift,
                COALESCE(p1.prdCode, p2.prdCode) AS prdCode,
                COALESCE(p1.PumpTDHID, p2.PumpTDHID) AS PumpTDHID,
                COALESCE(p1.SalePrice, p2.SalePrice) AS SalePrice,
                COALESCE(p1.retAmt, p2.retAmt) AS retAmt,
                COALESCE(p1.retQty, p2.retQty) AS retQty,
                COALESCE(p1.AyDate, p2.AyDate) AS AyDate,
                COALESCE(p1.strDiscountStatus, p2.strDiscountStatus) AS strDiscountStatus,
                COALESCE(p1.prdN, p2.prdN) AS prdN,
                COALESCE(p1.EWSID, p2.EWSID) AS EWSID,
                p2.prdId,
                p2.StartTime,
                COALESCE(p1.PumpId, p2.PumpId) AS PumpId
            FROM
            (
                SELECT 
                    WShift,
                    ProductI AS prdCode,
                    PumpTDHID,
                    SalePrice,
                    retAmt,
                    retQty,
                    retTime AS AyDate,
                    strDiscountStatus,
                    P.N AS prdN,
                    WSId AS EWSID,
                    Null As PumpId
                FROM dbo.PumpLOG
                LEFT JOIN P ON P.C = PumpLOG.ProductI
                WHERE PumpLOG.I = {txnId}
            ) p1
            FULL OUTER JOIN
            (
                SELECT 
                    WsCode AS WShift,
                    ProductCode AS prdCode,
                    PumpId AS PumpTDHID,
                    SalePrice,
                    Amount AS retAmt,
                    Volume AS retQty,
                    AyDate,
                    discountstatus AS strDiscountStatus,
                    P.N AS prdN,
                    WSId AS EWSID,
                    P.I AS prdId,
                    StartTime,
                    PumpIdEgas2 As PumpId
                FROM dbo.UnitLog
                LEFT JOIN P ON P.C = UnitLog.ProductCode
                WHERE TxnId = {txnId}
            ) p2
                ON p1.prdCode = p2.prdCode;";

            Console.WriteLine(sqlStr);
            // Open receives only the SQL text, so the caller must already have given RS a
            // connection.
            RS.Open(sqlStr);
        }
    }
}
