// Stand-in for the loyalty and payment provider that PlxIdService calls, which can't be had here: a plain
// ASP.NET Core service answering its three calls from its settings (Username, Password, MemberId,
// BankAccount, VoucherPoints) and the state it keeps while it runs.
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PlxServer {
    public static class PlxServerApp {
        public static void Main(string[] args) {
            WebApplication app = Start(args);
            Console.WriteLine("PlxServer listens on " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
        }

        /// <summary>
        /// Starts the service with command-line style settings, e.g. --urls http://127.0.0.1:5080 --Username u.
        /// </summary>
        public static WebApplication Start(string[] args) {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
            WebApplication app = builder.Build();
            IConfiguration settings = app.Configuration;
            long voucherPoints = settings.GetValue<long>("VoucherPoints");
            HashSet<string> tokens = new HashSet<string>();
            HashSet<string> startedPayments = new HashSet<string>();
            HashSet<string> recordedTxns = new HashSet<string>();
            object gate = new object();

            bool Authorized(HttpRequest request) {
                string header = request.Headers.Authorization.ToString();
                lock (gate) {
                    return header.StartsWith("Bearer ") && tokens.Contains(header.Substring(7));
                }
            }

            app.MapPost("/auth/token", (Account account) => {
                if (account.Username != settings["Username"] || account.Password != settings["Password"]) {
                    return Results.Json(new { message = "invalid account" }, statusCode: 401);
                }
                string token = Guid.NewGuid().ToString();
                lock (gate) {
                    tokens.Add(token);
                }
                return Results.Json(new { data = new { accessToken = token } });
            });

            app.MapPost("/payment/init", (HttpRequest request, Payment payment) => {
                if (!Authorized(request)) {
                    return Results.Unauthorized();
                }
                lock (gate) {
                    if (string.IsNullOrEmpty(payment.TxnId) || !startedPayments.Add(payment.TxnId)) {
                        return Results.Json(new { StatusCode = "0", Message = "TxnId empty or already started" });
                    }
                }
                return Results.Json(new { StatusCode = "1", Data = new { DstBankAccount = settings["BankAccount"] } });
            });

            app.MapPost("/trans/record", (HttpRequest request, TransRequest body) => {
                if (!Authorized(request)) {
                    return Results.Unauthorized();
                }
                List<object> results = new List<object>();
                lock (gate) {
                    foreach (TransRecord record in body.Data ?? new List<TransRecord>()) {
                        if (!recordedTxns.Add(record.TxnId)) {
                            results.Add(new { StatusCode = "0", Message = "duplicate transaction" });
                            continue;
                        }
                        long voucherPoint = Math.Min(voucherPoints, record.PointSpent);
                        voucherPoints -= voucherPoint;
                        results.Add(new { StatusCode = "1", TxInfo = new { VoucherPoint = voucherPoint, PlxId = settings["MemberId"] } });
                    }
                }
                return Results.Json(new { StatusCode = "1", Data = results });
            });

            app.Start();
            return app;
        }

        public record Account(string Username, string Password);
        public record Payment(string TxnId);
        public record TransRecord(string TxnId, long PointSpent);
        public record TransRequest(List<TransRecord> Data);
    }
}
