/*
 * Checks PaylogRepository against the shared station database. Each test writes PayLog rows under
 * a fresh TxnId, calls one method and compares the rows read back, ordered by T and TrType, as
 * "|"-joined values with NULL for a null. The rows start with PayState 'X' and 15000 paid for
 * 0.652, so any change shows. One test reads the full join of UnitLog and PumpLog, and one writes
 * to an unreachable database.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using ADODB;
using Common.Utilities;
using ServerManager.Common;
using ServerManager.Models;
using ServerManager.Repositories;
using Xunit;

namespace ServerManager.Tests {
    public class PaylogRepositoryTests {
        [Fact]
        public void UpdatePayState_WithPaymentType_ChangesOnlyRowsOfThatType() {
            string txnId = Db.NewTxnId();
            Db.AddPayLog(txnId, 1);
            Db.AddPayLog(txnId, 9);

            // With "9" only the T 9 row changes; the T 1 row keeps 'X'.
            PaylogRepository.UpdatePayState("00", txnId, "9");
            Assert.Equal(new[] { "1|X", "9|00" }, Db.PayLog("T, PayState", txnId));

            PaylogRepository.UpdatePayState("-1", txnId);
            Assert.Equal(new[] { "1|-1", "9|-1" }, Db.PayLog("T, PayState", txnId));
        }

        [Fact]
        public void UpdatePayState_WithResponse_WritesBankAccountOrNull() {
            string txnId = Db.NewTxnId();
            Db.AddPayLog(txnId, 1);
            Db.AddPayLog(txnId, 9);

            // The apostrophe checks that the account survives being placed in the SQL text.
            PaylogRepository.UpdatePayState("00", txnId, new PlxPaymentResponse { Data = new PlxPaymentResponse.PaymentData { DstBankAccount = "0123'45" } }, "9");
            Assert.Equal(new[] { "1|X|NULL", "9|00|0123'45" }, Db.PayLog("T, PayState, DstBankAccount", txnId));

            // An empty account is stored as NULL, and with no type given it overwrites the T 9
            // row's account as well.
            PaylogRepository.UpdatePayState("01", txnId, new PlxPaymentResponse { Data = new PlxPaymentResponse.PaymentData { DstBankAccount = "" } });
            Assert.Equal(new[] { "1|01|NULL", "9|01|NULL" }, Db.PayLog("T, PayState, DstBankAccount", txnId));
        }

        [Fact]
        public void UpdateSendPlxState_WritesStateAndMessageOrNull() {
            string txnId = Db.NewTxnId();
            Db.AddPayLog(txnId, 1);

            PaylogRepository.UpdateSendPlxState("-2", "0 : can't", txnId);
            Assert.Equal(new[] { "-2|0 : can't" }, Db.PayLog("SendPlxStatus, SendPlxMsg", txnId));

            PaylogRepository.UpdateSendPlxState("1", "", txnId);
            Assert.Equal(new[] { "1|NULL" }, Db.PayLog("SendPlxStatus, SendPlxMsg", txnId));
        }

        [Fact]
        public void UpdateSendPlxStateAndPointType_SettlesPointRowsAndRetypesThemWhenAsked() {
            string retyped = Db.NewTxnId();
            Db.AddPayLog(retyped, 1);
            Db.AddPayLog(retyped, 9);
            string kept = Db.NewTxnId();
            Db.AddPayLog(kept, 1);
            Db.AddPayLog(kept, 9);

            // SendPlxStatus goes to every row, but only the T 9 row is settled: PayState 00,
            // TrType 416 and, since "8" is given, T 8.
            PaylogRepository.UpdateSendPlxStateAndPointType("1", "", "416", retyped, "8");
            // Without the last argument the point row keeps T 9, and the message "ok" is stored on
            // both rows.
            PaylogRepository.UpdateSendPlxStateAndPointType("1", "ok", "701", kept);

            Assert.Equal(new[] { "1|100|X|1", "8|416|00|1" }, Db.PayLog("T, TrType, PayState, SendPlxStatus", retyped));
            Assert.Equal(new[] { "1|100|X|1|ok", "9|701|00|1|ok" }, Db.PayLog("T, TrType, PayState, SendPlxStatus, SendPlxMsg", kept));
        }

        [Fact]
        public void UpdateSendPlxStateAndClonePointType_MakesVoucherRowAndInsertsRewardRow() {
            string txnId = Db.NewTxnId();
            Db.AddPayLog(txnId, 1);
            Db.AddPayLog(txnId, 9, custCode: "PLX001");

            // Under a culture with a decimal comma the SQL must still read 0.435 and 0.217.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes 0.435 as "0,435", which in SQL text would not read as 0.435.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try {
                // The voucher side gets 10000 points for 0.435 and the reward side 5000 for 0.217,
                // which together make the row's 15000 and 0.652.
                PaylogRepository.UpdateSendPlxStateAndClonePointType("1", "", 10000m, 0.435m, 5000m, 0.217m, txnId);
            } finally {
                // The culture is restored in finally, so later tests in this process don't run
                // under de-DE.
                CultureInfo.CurrentCulture = culture;
            }

            // The T 9 row becomes the 416 voucher row, and a new 701 row is inserted with the
            // reward share and the same CustCode; the T 1 row only gets SendPlxStatus.
            Assert.Equal(new[] { "1|100|X|15000|15000|0.652|1|NULL", "8|416|00|10000|10000|0.435|1|PLX001", "8|701|00|5000|5000|0.217|1|PLX001" },
                Db.PayLog("T, TrType, PayState, CalAmt, PayAmt, PayQty, SendPlxStatus, CustCode", txnId));
        }

        [Fact]
        public void UpdateSendAppNotifyState_WritesNotifyStatus() {
            string txnId = Db.NewTxnId();
            Db.AddPayLog(txnId, 1);

            PaylogRepository.UpdateSendAppNotifyState("1", txnId);

            Assert.Equal(new[] { "1" }, Db.PayLog("SendNotifyStatus", txnId));
        }

        [Fact]
        public void UpdateEgasRefToPaylog_FiltersByTypeOnlyForLogType4() {
            string txnId = Db.NewTxnId();
            Db.AddPayLog(txnId, 1);
            Db.AddPayLog(txnId, 8);
            Db.AddPayLog(txnId, 9, "701");

            // With log type 4 the "8" picks rows by T, so the T 1 row is left alone even though
            // its TrType is 100.
            PaylogRepository.UpdateEgasRefToPaylog("INV1", "11", txnId, "100", 4, "8");
            Assert.Equal(new[] { "1|NULL|NULL", "8|INV1|11", "9|NULL|NULL" }, Db.PayLog("T, EINV, EgasRef", txnId));

            // With log type 1 rows are picked by TrType 100 alone, so the T 1 row is included and
            // the 701 row stays NULL.
            PaylogRepository.UpdateEgasRefToPaylog("INV2", "12", txnId, "100", 1, "8");
            Assert.Equal(new[] { "1|INV2|12", "8|INV2|12", "9|NULL|NULL" }, Db.PayLog("T, EINV, EgasRef", txnId));
        }

        [Fact]
        public void GetUnitLogFullJoinPumpLogByTxnId_MergesRowsOfEitherLog() {
            // PumpLOG.I and UnitLog.TxnId take a number, so a random one keeps this run's rows
            // apart.
            long txnId = Random.Shared.NextInt64(1, long.MaxValue);
            string pumpOnly = Db.NewTxnId(), unitOnly = Db.NewTxnId(), both = Db.NewTxnId();
            // P names each product code: A for the pump-only product, B for the unit-only one, C
            // for the one in both logs.
            Db.Exec("insert into dbo.P (I, C, N) values (1, $1, 'A'), (2, $2, 'B'), (3, $3, 'C')", pumpOnly, unitOnly, both);
            Db.Exec("insert into dbo.PumpLOG (I, ProductI, WShift, retAmt) values ($1, $2, 'pump', 10), ($1, $3, 'pump', 30)", txnId, pumpOnly, both);
            Db.Exec("insert into dbo.UnitLog (TxnId, ProductCode, WsCode, Amount, PumpIdEgas2) values ($1, $2, 'unit', 20, 'E2'), ($1, $3, 'unit', 31, 'E3')", txnId, unitOnly, both);

            Connection connection = null;
            DBUtils.OpenDBAgas(ref connection);
            Recordset rs = new Recordset { ActiveConnection = connection };
            PaylogRepository.GetUnitLogFullJoinPumpLogByTxnId(ref rs, new BigInteger(txnId));
            var rows = new System.Collections.Generic.List<string>();
            for (; !rs.EOF; rs.MoveNext()) {
                rows.Add(string.Join("|", new[] { "prdN", "WShift", "retAmt", "prdId", "PumpId" }.Select(name => rs.Fields[name].Value)));
            }
            DBUtils.CloseDB(ref connection);

            // The rows are sorted because the join gives no order. The pump-only row has an empty
            // prdId and PumpId; for the product in both logs WShift and retAmt come from PumpLog
            // (30, not 31) and PumpId comes from UnitLog.
            Assert.Equal(new[] { "A|pump|10||", "B|unit|20|2|E2", "C|pump|30|3|E3" }, rows.OrderBy(row => row));
        }

        [Fact]
        public void Write_WhenDatabaseIsUnreachable_ChangesNothingAndLogsFailure() {
            string txnId = Db.NewTxnId();
            Db.AddPayLog(txnId, 1);
            string reachable = DBUtils.connectionStringAgas;
            // Nothing listens on port 1, and Timeout=2 makes Npgsql give up connecting after two
            // seconds.
            DBUtils.connectionStringAgas = "Host=127.0.0.1;Port=1;Username=postgres;Database=agas;Timeout=2";
            try {
                PaylogRepository.UpdateSendAppNotifyState("1", txnId);
            } finally {
                DBUtils.connectionStringAgas = reachable;
            }

            Assert.Equal(new[] { "NULL" }, Db.PayLog("SendNotifyStatus", txnId));
            // This is the Title and Text as LogEntry writes them, tab-separated; the SQL shows how
            // the repository quotes values.
            string failure = "FAILURE\tUpdate Paylog set SendNotifyStatus = N'1' where Txnid = N'" + txnId + "'";
            string logFolder = SocketManager.threadWriteToFile.logFolder;
            // The check polls for up to 5000 ms because the writer thread appends the line later.
            Assert.True(SpinWait.SpinUntil(() => Directory.Exists(logFolder) && Directory.GetFiles(logFolder).Any(file => File.ReadAllText(file).Contains(failure)), 5000));
        }
    }
}
