using System;
using System.Collections.Generic;
using Common.Utilities;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Npgsql;
using PlxServer;
using ServerManager.Common;
using ServerManager.Models;
using ServerManager.Services;
using VNPTAPI.Model;

namespace PlxExample {
    /// <summary>
    /// Does the host's part: starts the provider's stand-in, fills the settings and writes a PayLog row paid by
    /// 15000 points; then starts the payment, reports the sale and prints what came back.
    /// </summary>
    public static class Program {
        public static void Main() {
            string url = "http://127.0.0.1:5080";
            using (WebApplication provider = PlxServerApp.Start(new[] { "--urls", url, "--Username", "station", "--Password", "secret",
                "--MemberId", "PLX001", "--BankAccount", "0123456789", "--VoucherPoints", "10000" }))
            using (NpgsqlConnection db = new NpgsqlConnection(DBUtils.connectionStringAgas)) {
                SocketManager.ktmConfig = new KtmConfig {
                    KTM_PLX_URL_GET_TOKEN = url + "/auth/token",
                    KTM_PLX_URL_INITPAYMENT = url + "/payment/init",
                    KTM_PLX_URL_TRANS_RECORD = url + "/trans/record",
                    KTM_PLX_ACCOUNT = new { Username = "station", Password = "secret" }
                };
                string txnId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                db.Open();
                Query(db, "insert into dbo.PayLog (TxnId, T, TrType, PayPrice, CalAmt, PayAmt, PayQty) values ($1, 9, '100', 23000, 15000, 15000, 0.652)", txnId);

                // The "9" limits the PayState and bank-account update to the row with T 9; payment
                // comes back null when the provider can't be reached, hence the null checks below.
                bool started = PlxIdService.InitPayment(new PlxPayment { TxnId = txnId }, out PlxPaymentResponse payment, out bool isTimeout, "9");
                Console.WriteLine("InitPayment " + txnId + ": " + started + ", timeout " + isTimeout + ", bank account " + payment?.Data?.DstBankAccount);

                List<PrEgas> tokens = new List<PrEgas> { new PrEgas { tranType = "9", PayMethod = 9, donGia = 23000, dispamt = 15000, soluong = 0.652m } };
                // Either out list comes back null when no points fall on that side.
                bool sent = PlxIdService.SendSinglePlxTransAndHandel(new PlxTransRecord { TxnId = txnId, PointSpent = 15000 }, tokens, out List<PrEgas> vouchers, out List<PrEgas> rewards);
                Console.WriteLine("SendSinglePlxTransAndHandel: " + sent);
                Console.WriteLine("  voucher: " + JsonConvert.SerializeObject(vouchers));
                Console.WriteLine("  reward:  " + JsonConvert.SerializeObject(rewards));

                Console.WriteLine("PayLog rows (T, TrType, PayState, PayAmt, PayQty, DstBankAccount, SendPlxStatus):");
                Query(db, "select T, TrType, PayState, PayAmt, PayQty, DstBankAccount, SendPlxStatus from dbo.PayLog where TxnId = $1 order by TrType", txnId);
            }
        }

        /// <summary>
        /// Binds txnId as the only parameter, $1, and prints each returned row as comma-joined
        /// values; the insert returns no rows.
        /// </summary>
        static void Query(NpgsqlConnection db, string sql, string txnId) {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, db)) {
                command.Parameters.Add(new NpgsqlParameter { Value = txnId });
                using (NpgsqlDataReader rows = command.ExecuteReader()) {
                    while (rows.Read()) {
                        object[] values = new object[rows.FieldCount];
                        rows.GetValues(values);
                        Console.WriteLine("  " + string.Join(", ", values));
                    }
                }
            }
        }
    }
}
