using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using PlxServer;
using ServerManager.Common;
using ServerManager.Models;
using ServerManager.Services;
using VNPTAPI.Model;
using Xunit;

namespace ServerManager.Tests {
    public class PlxIdServiceTests {
        static string FreeLocalUrl() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>Starts the provider's stand-in and points SocketManager.ktmConfig at it, as the host does.</summary>
        static WebApplication StartProvider(long voucherPoints = 0) {
            string url = FreeLocalUrl();
            WebApplication provider = PlxServerApp.Start(new[] { "--urls", url, "--Username", "station", "--Password", "secret",
                "--MemberId", "PLX001", "--BankAccount", "0123456789", "--VoucherPoints", voucherPoints.ToString() });
            // The whole config is replaced, so KTM_PLX_TIMEOUT stays 0, which its comment calls
            // unset.
            SocketManager.ktmConfig = new KtmConfig {
                KTM_PLX_URL_GET_TOKEN = url + "/auth/token",
                KTM_PLX_URL_INITPAYMENT = url + "/payment/init",
                KTM_PLX_URL_TRANS_RECORD = url + "/trans/record",
                KTM_PLX_ACCOUNT = new { Username = "station", Password = "secret" }
            };
            return provider;
        }

        [Fact]
        public void AuthPlxService_GivesTokenOnlyToConfiguredAccount() {
            using (StartProvider()) {
                Assert.True(PlxIdService.AuthPlxService(out string token));
                Assert.NotEmpty(token);
                string issued = token;

                // A fresh GUID serves as the wrong password, so the log files can be searched for
                // it afterwards.
                string wrong = Db.NewTxnId();
                SocketManager.ktmConfig.KTM_PLX_ACCOUNT = new { Username = "station", Password = wrong };
                Assert.False(PlxIdService.AuthPlxService(out token));
                Assert.Equal("", token);

                // The refusal is logged last; neither the account nor the token is in the log.
                string refused = "Response EgasService Authen szErrMsg: " + SocketManager.ktmConfig.KTM_PLX_URL_GET_TOKEN;
                string logFolder = SocketManager.threadWriteToFile.logFolder;
                Assert.True(SpinWait.SpinUntil(() => Directory.Exists(logFolder) && Directory.GetFiles(logFolder).Any(file => File.ReadAllText(file).Contains(refused)), 5000));
                // One thread writes the queue in order, so once the refusal has appeared every
                // earlier entry of this test is in a file and this check sees them all.
                Assert.DoesNotContain(Directory.GetFiles(logFolder), file => File.ReadAllText(file).Contains(issued) || File.ReadAllText(file).Contains(wrong));
            }
        }

        [Fact]
        public void InitPayment_StartedDeclinedOrUnreachable() {
            using (StartProvider()) {
                string txnId = Db.NewTxnId();
                Db.AddPayLog(txnId, 1);
                Db.AddPayLog(txnId, 9);

                Assert.True(PlxIdService.InitPayment(new PlxPayment { TxnId = txnId }, out PlxPaymentResponse response, out bool isTimeout, "9"));
                Assert.Equal("0123456789", response.Data.DstBankAccount);
                Assert.Equal(new[] { "1|X|NULL", "9|00|0123456789" }, Db.PayLog("T, PayState, DstBankAccount", txnId));

                Assert.False(PlxIdService.InitPayment(new PlxPayment { TxnId = txnId }, out response, out isTimeout, "9"));
                Assert.False(isTimeout);
                Assert.Equal("0", response.StatusCode);
                Assert.Equal(new[] { "1|-1", "9|-1" }, Db.PayLog("T, PayState", txnId));

                string unreachable = Db.NewTxnId();
                Db.AddPayLog(unreachable, 9);
                // Nothing listens at this URL, so the connection is refused; the call reports
                // isTimeout, gives no response and leaves PayState 'X'.
                SocketManager.ktmConfig.KTM_PLX_URL_INITPAYMENT = FreeLocalUrl() + "/payment/init";
                Assert.False(PlxIdService.InitPayment(new PlxPayment { TxnId = unreachable }, out response, out isTimeout));
                Assert.True(isTimeout);
                Assert.Null(response);
                Assert.Equal(new[] { "9|X" }, Db.PayLog("T, PayState", unreachable));
            }
        }

        [Fact]
        public void SendSinglePlxTrans_GivesVoucherPointsAndMemberOrRefusal() {
            // A pool of 6000 against 8000 spent gives min(6000, 8000) = 6000 voucher points.
            using (StartProvider(voucherPoints: 6000)) {
                PlxTransRecord record = new PlxTransRecord { TxnId = Db.NewTxnId(), PointSpent = 8000 };
                string code = "", msg = "", plxId = "";
                long voucherPoint = 0;

                Assert.True(PlxIdService.SendSinglePlxTrans(record, ref code, ref msg, ref voucherPoint, ref plxId));
                Assert.Equal(("1", "", 6000L, "PLX001"), (code, msg, voucherPoint, plxId));

                Assert.False(PlxIdService.SendSinglePlxTrans(record, ref code, ref msg, ref voucherPoint, ref plxId));
                Assert.Equal(("0", "duplicate transaction"), (code, msg));
            }
        }

        [Fact]
        public void SendSinglePlxTransAndHandel_SplitsPointsIntoVoucherAndReward() {
            // The four cases share the 30000-point pool, so their order sets each split: 20000
            // spent takes 20000 and leaves 10000, 15000 takes the last 10000 and leaves 5000 as
            // reward, 7000 finds the pool empty, and 0 spends nothing.
            using (StartProvider(voucherPoints: 30000)) {
                string allVoucher = Db.NewTxnId(), mixed = Db.NewTxnId(), allReward = Db.NewTxnId(), noneSpent = Db.NewTxnId();
                foreach (string txnId in new[] { allVoucher, mixed, allReward, noneSpent }) {
                    Db.AddPayLog(txnId, 9);
                }
                // Each case gets a fresh list because the method retypes the list it is given.
                List<PrEgas> Tokens() => new List<PrEgas> { new PrEgas { tranType = "9", PayMethod = 9, donGia = 23000, dispamt = 15000, soluong = 0.652m } };

                List<PrEgas> tokens = Tokens();
                Assert.True(PlxIdService.SendSinglePlxTransAndHandel(new PlxTransRecord { TxnId = allVoucher, PointSpent = 20000 }, tokens, out List<PrEgas> vouchers, out List<PrEgas> rewards));
                // All points are voucher: the same list comes back as vouchers, retyped to
                // tranType 8 and PayMethod 8, and the row becomes T 8, TrType 416.
                Assert.Same(tokens, vouchers);
                Assert.Null(rewards);
                Assert.Equal(("8", 8L), (tokens[0].tranType, tokens[0].PayMethod));
                Assert.Equal(new[] { "8|416|00|1" }, Db.PayLog("T, TrType, PayState, SendPlxStatus", allVoucher));

                tokens = Tokens();
                Assert.True(PlxIdService.SendSinglePlxTransAndHandel(new PlxTransRecord { TxnId = mixed, PointSpent = 15000 }, tokens, out vouchers, out rewards));
                // The 15000 line splits into 10000 and 5000; its 0.652 quantity splits as 0.435
                // and 0.217, since 0.652 × 10000 / 15000 ≈ 0.4347.
                Assert.Equal(("8", 8L, 10000m, 0.435m), (vouchers[0].tranType, vouchers[0].PayMethod, vouchers[0].dispamt, vouchers[0].soluong));
                Assert.Equal(("9", 9L, 5000m, 0.217m), (rewards[0].tranType, rewards[0].PayMethod, rewards[0].dispamt, rewards[0].soluong));
                // The split yields new lines; the given line keeps its 15000.
                Assert.Equal(15000m, tokens[0].dispamt);
                // Both rows carry T 8, one with TrType 416 and the other with 701.
                Assert.Equal(new[] { "8|416|10000|0.435", "8|701|5000|0.217" }, Db.PayLog("T, TrType, PayAmt, PayQty", mixed));

                tokens = Tokens();
                Assert.True(PlxIdService.SendSinglePlxTransAndHandel(new PlxTransRecord { TxnId = allReward, PointSpent = 7000 }, tokens, out vouchers, out rewards));
                Assert.Null(vouchers);
                // No voucher points are left, so the same list comes back as rewards and the row
                // keeps T 9 with TrType 701.
                Assert.Same(tokens, rewards);
                Assert.Equal(new[] { "9|701|00|1" }, Db.PayLog("T, TrType, PayState, SendPlxStatus", allReward));

                Assert.True(PlxIdService.SendSinglePlxTransAndHandel(new PlxTransRecord { TxnId = noneSpent, PointSpent = 0 }, Tokens(), out vouchers, out rewards));
                Assert.Equal((null, null), (vouchers, rewards));
                // With nothing spent there are no lists, and the row keeps TrType 100 and 'X' but
                // is marked sent.
                Assert.Equal(new[] { "9|100|X|1|NULL" }, Db.PayLog("T, TrType, PayState, SendPlxStatus, SendPlxMsg", noneSpent));

                Assert.False(PlxIdService.SendSinglePlxTransAndHandel(new PlxTransRecord { TxnId = noneSpent, PointSpent = 0 }, Tokens(), out vouchers, out rewards));
                // A refusal stores status -2 and the message as "code : message".
                Assert.Equal(new[] { "9|100|X|-2|0 : duplicate transaction" }, Db.PayLog("T, TrType, PayState, SendPlxStatus, SendPlxMsg", noneSpent));
            }
        }

        [Fact]
        public void SendSinglePlxTransAndUpdatePayLog_SetsCustCodeOnlyWhereNullOrStoresRefusal() {
            using (StartProvider()) {
                string txnId = Db.NewTxnId();
                Db.AddPayLog(txnId, 1);
                Db.AddPayLog(txnId, 9, custCode: "OWN");
                PlxTransRecord record = new PlxTransRecord { TxnId = txnId, PointSpent = 1000 };

                PlxIdService.SendSinglePlxTransAndUpdatePayLog(record);
                Assert.Equal(new[] { "1|PLX001|NULL", "1|OWN|NULL" }, Db.PayLog("SendPlxStatus, CustCode, SendPlxMsg", txnId));

                // The repeat is refused, so both rows get -2 and the message, and CustCode stays
                // as it was.
                PlxIdService.SendSinglePlxTransAndUpdatePayLog(record);
                Assert.Equal(new[] { "-2|PLX001|0 : duplicate transaction", "-2|OWN|0 : duplicate transaction" }, Db.PayLog("SendPlxStatus, CustCode, SendPlxMsg", txnId));
            }
        }

        [Fact]
        public void SendSinglePlxTrans_Old_MarksSentOrRefused() {
            using (StartProvider()) {
                string txnId = Db.NewTxnId();
                Db.AddPayLog(txnId, 1);

                Assert.True(PlxIdService.SendSinglePlxTrans_Old(new PlxTransRecord { TxnId = txnId, PointSpent = 1000 }));
                // Success marks the row 1 and stores no message.
                Assert.Equal(new[] { "1|NULL" }, Db.PayLog("SendPlxStatus, SendPlxMsg", txnId));

                Assert.False(PlxIdService.SendSinglePlxTrans_Old(new PlxTransRecord { TxnId = txnId, PointSpent = 1000 }));
                Assert.Equal(new[] { "-2|0 : duplicate transaction" }, Db.PayLog("SendPlxStatus, SendPlxMsg", txnId));
            }
        }
    }
}
