/*
 * Calls a remote HTTP service whose URLs and account live in SocketManager.ktmConfig, and records
 * the results in Paylog through PaylogRepository or DatabaseUtils. Each call first gets a fresh
 * token from AuthPlxService, then posts JSON with AjaxCall.webRequest and logs the request and
 * response on SocketManager.threadWriteToFile. SendSinglePlxTrans returns the status code,
 * message, voucher points and plxId for one record. SendSinglePlxTransAndHandel uses those to
 * split points into voucher and reward parts, and SendSinglePlxTransAndUpdatePayLog uses them to
 * store only a send status. A configured timeout of 0 is replaced by 4000.
 */
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Common;
using ServerManager.Models;
using ServerManager.Repositories;
using ServerManager.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using VNPTAPI.Model;
using WebUtility;

namespace ServerManager.Services {
    public class PlxIdService {

        /// <summary>
        /// Khởi tạo giao dich thanh toán qua PLX:
        /// </summary>
        /// <param name="plxPayment"></param>
        /// <param name="plxPaymentResponse"></param>
        /// <param name="isTimeout"></param>
        /// <returns></returns>
        public static bool InitPayment(PlxPayment plxPayment, out PlxPaymentResponse plxPaymentResponse, out bool isTimeout, string paymentType = "") {
            // Returns true only when the reply parses with StatusCode "1", after PayState has been
            // set to "00". isTimeout is true whenever webRequest put any text in sError, and in
            // that case PayState is left unchanged. A reply that is not JSON, with no sError, sets
            // PayState to "-1". A failed login or a null plxPayment returns false without an
            // update.
            plxPaymentResponse = null;
            isTimeout = false;
            try {
                string token;
                if (AuthPlxService(out token) && plxPayment != null) {
                    string urlPLX = SocketManager.ktmConfig.KTM_PLX_URL_INITPAYMENT;
                    int timeout = SocketManager.ktmConfig.KTM_PLX_TIMEOUT != 0 ? SocketManager.ktmConfig.KTM_PLX_TIMEOUT : 4000;
                    string sError = "";

                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Call PlxService InitPayment: " + urlPLX, JsonConvert.SerializeObject(plxPayment)));
                    string sResult = AjaxCall.webRequest(urlPLX, JsonConvert.SerializeObject(plxPayment), token, AjaxCall.METHOD_POST, AjaxCall.Content_TYPE_APPLICTION_JSON, timeout, ref sError);

                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Response PlxService InitPayment: " + urlPLX, sResult));
                    if (WebServiceUtility.IsValidJson(ref sResult) && sError == "") {
                        plxPaymentResponse = JsonConvert.DeserializeObject<PlxPaymentResponse>(sResult);

                        if (plxPaymentResponse != null && plxPaymentResponse.StatusCode == "1") {
                            // paymentType limits the "00" update to matching rows, while the "-1"
                            // updates below touch every row of the TxnId.
                            PaylogRepository.UpdatePayState("00", plxPayment.TxnId, plxPaymentResponse, paymentType);
                            return true;
                        } else {
                            //PayState = -1 thanh toán lỗi (UpdatePayState)
                            PaylogRepository.UpdatePayState("-1", plxPayment.TxnId);
                        }
                    } else {
                        isTimeout = !String.IsNullOrEmpty(sError);

                        if (!isTimeout) {
                            //PayState = -1 thanh toán lỗi (UpdatePayState)
                            PaylogRepository.UpdatePayState("-1", plxPayment.TxnId);
                        }

                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Response PLX Authen szErrMsg: " + urlPLX, "API response error: " + sError));
                    }
                }
            } catch (Exception ex) {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Error InitPayment: ", ex.Message));
            }

            return false;
        }

        /// <summary>
        /// Posts KTM_PLX_ACCOUNT as JSON and returns true with token set to data.accessToken from
        /// the reply. A missing URL or account returns false without sending a request. A reply
        /// that lacks data or accessToken throws inside the try, which is ignored, so the method
        /// returns false with token still "".
        /// </summary>
        public static bool AuthPlxService(out string token) {
            token = "";
            string urlPLX = "";
            string sResult = "";
            string sError = "";
            int timeout = SocketManager.ktmConfig.KTM_PLX_TIMEOUT != 0 ? SocketManager.ktmConfig.KTM_PLX_TIMEOUT : 4000;

            urlPLX = SocketManager.ktmConfig.KTM_PLX_URL_GET_TOKEN;

            // The account object is sent as JSON. Neither it nor the token in the reply is logged.
            if (!String.IsNullOrEmpty(urlPLX) && SocketManager.ktmConfig.KTM_PLX_ACCOUNT != null) {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Call PlxService Authen " + urlPLX, ""));
                sResult = AjaxCall.webRequest(urlPLX, JsonConvert.SerializeObject(SocketManager.ktmConfig.KTM_PLX_ACCOUNT), "", AjaxCall.METHOD_POST, AjaxCall.Content_TYPE_APPLICTION_JSON, timeout, ref sError);
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Response PlxService Authen: " + urlPLX, ""));

                if (sError == "") {
                    try {
                        JObject data = JObject.Parse(sResult);
                        JToken accessToken = data["data"].SelectToken("accessToken");
                        token = accessToken.ToString();
                        return true;
                    } catch {}
                } else {
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Response EgasService Authen szErrMsg: " + urlPLX, "API response error: " + sError));
                    sError = "";
                }
            }

            return false;
        }

        /// <summary>
        /// Sends one record, then classifies its points. If the send fails it stores SendPlxStatus
        /// -2 with "code : msg", and if no points were spent it stores only status 1. Otherwise the
        /// voucher points are clamped to 0..PointSpent and the remainder becomes reward points.
        /// Both out lists stay null unless a branch fills them.
        /// </summary>
        public static bool SendSinglePlxTransAndHandel(PlxTransRecord plxTransData, List<PrEgas> lstPrEgasPOINT, out List<PrEgas> lstVoucherPoint, out List<PrEgas> lstRewardPoint) {
            lstVoucherPoint = null;
            lstRewardPoint = null;
            try {
                string txnId = plxTransData.TxnId;
                string code = "";
                string msg = "";
                string plxId = "";
                long voucherPoint = 0;

				if (!SendSinglePlxTrans(plxTransData, ref code, ref msg, ref voucherPoint, ref plxId)) {
                    // If the send failed before any reply was parsed, code and msg can still be
                    // empty, which gives " : ".
                    string errMsg = code + " : " + msg;
                    PaylogRepository.UpdateSendPlxState("-2", msg: errMsg, txnId: txnId);
                    return false;
                }
                var totalToken = plxTransData.PointSpent;
                if (totalToken <= 0) {
                    PaylogRepository.UpdateSendPlxState("1", "", txnId: txnId);
                    return true;
                }

                // With PointSpent 50000, a returned 70000 gives voucher 50000 and reward 0, and a
                // returned -5 gives voucher 0 and reward 50000. The two parts add up to a positive
                // PointSpent, so at least one is positive and one of the branches below always
                // runs.
                voucherPoint = Math.Min(totalToken, Math.Max(voucherPoint, 0)); // đảm bảo giá trị từ 0 đến totalToken
                var rewardPoint = totalToken - voucherPoint;

                if (voucherPoint > 0 && rewardPoint == 0) {
                    // The caller's list is returned itself, so its items are changed in place to
                    // tranType "8" and PayMethod 8.
                    lstVoucherPoint = lstPrEgasPOINT; // tokenList
                    lstVoucherPoint.ForEach(x => {
                        x.tranType = "8";
                        x.PayMethod = 8;
                    });
                    // T = 8
                    PaylogRepository.UpdateSendPlxStateAndPointType(state: "1", msg: "", trPointType: "416", txnId: txnId, paymentType: "8");
                } else if (voucherPoint == 0 && rewardPoint > 0) {
                    // No paymentType is passed, so these rows keep T = 9 and get TrType 701.
                    lstRewardPoint = lstPrEgasPOINT;
                    PaylogRepository.UpdateSendPlxStateAndPointType(state: "1", msg: "", trPointType: "701", txnId: txnId);
                } else if (voucherPoint > 0 && rewardPoint > 0) {
                    HandleMixedSourceTransaction(txnId, voucherPoint, rewardPoint, lstPrEgasPOINT, out lstVoucherPoint, out lstRewardPoint);
                }
                return true;
            } catch (Exception ex) {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("SendSinglePlxTransAndHandel ", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Sends one record and stores only the send status, with no point split. On success
        /// CustCode gets the returned plxId only where it is still NULL, because COALESCE keeps an
        /// existing value. On failure SendPlxStatus becomes -2 and SendPlxMsg becomes "code : msg".
        /// </summary>
        public static void SendSinglePlxTransAndUpdatePayLog(PlxTransRecord plxTransRecord) {
            string code = "";
            string msg = "";
            string plxId = "";
            long voucherPoint = 0;
            string sqlStr = "";

            bool result = SendSinglePlxTrans(plxTransRecord, ref code, ref msg, ref voucherPoint, ref plxId);

            string errMsg = code + " : " + msg;
            if (result) {
                // Quotes are doubled here by hand because SqlText is private to PaylogRepository.
                sqlStr += "UPDATE PayLog SET SendPlxStatus = 1" + (!string.IsNullOrEmpty(plxId) ? $", CustCode = COALESCE(CustCode, N'{plxId.Replace("'", "''")}')" : "") + $" WHERE TxnId = N'{(plxTransRecord.TxnId ?? "").Replace("'", "''")}'; ";
            } else {
                sqlStr += "Update Paylog set SendPlxStatus = -2, SendPlxMsg = "
                    + (string.IsNullOrEmpty(errMsg) ? "null" : "N'" + errMsg.Replace("'", "''") + "'")

                    + " where Txnid = N'" + (plxTransRecord.TxnId ?? "").Replace("'", "''") + "'";
            }

            if (sqlStr != "") {
                long RowAffected = 0;
                DatabaseUtils.executeSQL("SendLogToPLX", sqlStr, "PayLog", ref RowAffected, "U", SocketManager.threadWriteToFile);
            }
        }

        /// <summary>
        /// Splits the first item of lstPrEgasPOINT into a voucher item and a reward item, using its
        /// unit price donGia for the quantities. An empty list leaves both out lists null and both
        /// quantities at 0, and the Paylog update below still runs. A price of 0 or less also keeps
        /// both quantities at 0.
        /// </summary>
        static void HandleMixedSourceTransaction(string txnId, decimal voucherPoint, decimal rewardPoint, List<PrEgas> lstPrEgasPOINT, out List<PrEgas> lstVoucherPoint, out List<PrEgas> lstRewardPoint) {
            decimal pricePerLiter = 0;
            decimal voucherQty = 0;
            decimal rewardQty = 0;

            lstVoucherPoint = null;
            lstRewardPoint = null;

            if (lstPrEgasPOINT.Count > 0) {
                pricePerLiter = lstPrEgasPOINT[0].donGia;
                if (pricePerLiter > 0) {
                    voucherQty = Math.Round(voucherPoint / pricePerLiter, 3, MidpointRounding.AwayFromZero);
                    // The reward quantity is the rounded total minus the rounded voucher quantity,
                    // so the two always add up to the rounded total. With donGia 23000, voucher
                    // 10000 and reward 15000, the total 1.08696 rounds to 1.087 and the voucher
                    // 0.43478 rounds to 0.435, which leaves a reward of 0.652.
                    rewardQty = Math.Round((voucherPoint + rewardPoint) / pricePerLiter, 3, MidpointRounding.AwayFromZero) - voucherQty;
                }

                PrEgas firstToken = lstPrEgasPOINT.FirstOrDefault();
                // The JSON round trip makes independent copies, so editing them leaves firstToken
                // unchanged. Only properties that Json.NET serializes are carried over. The reward
                // copy keeps firstToken's tranType and PayMethod.
                PrEgas voucherToken = JsonConvert.DeserializeObject<PrEgas>(JsonConvert.SerializeObject(firstToken));
                voucherToken.dispamt = voucherPoint;
                voucherToken.soluong = voucherQty;
                voucherToken.tranType = "8";
                voucherToken.PayMethod = 8;
                lstVoucherPoint = new List<PrEgas> { voucherToken };

                PrEgas rewardToken = JsonConvert.DeserializeObject<PrEgas>(JsonConvert.SerializeObject(firstToken));
                rewardToken.dispamt = rewardPoint;
                rewardToken.soluong = rewardQty;
                lstRewardPoint = new List<PrEgas> { rewardToken };
            }

            PaylogRepository.UpdateSendPlxStateAndClonePointType(state: "1", msg: "", voucherPoint: voucherPoint, voucherQty: voucherQty, rewardPoint: rewardPoint, rewardQty: rewardQty, txnId: txnId);
        }

        /// <summary>
        /// data ghi nhật ký log chuyển thanh toán offline = point hoặc tiền mặt
        /// </summary>
        /// <param name="plxTransData"></param>    
        public static bool SendSinglePlxTrans(PlxTransRecord plxTransData, ref string code, ref string msg, ref long voucherPoint, ref string plxId) {
            // Wraps plxTransData with a new GUID request id and the local time, and posts it to
            // KTM_PLX_URL_TRANS_RECORD. It returns true only when the top-level StatusCode and the
            // first Data item's StatusCode are both "1". A failed login, a null record or a body
            // that is not JSON returns false with the ref values untouched. sError is not checked
            // here.
            try {
                string token;
                if (AuthPlxService(out token) && plxTransData != null) {
                    PlxTransRequest body = new PlxTransRequest {
                        RequestId = Guid.NewGuid().ToString(),
                        RequestDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        Data = new List<PlxTransRecord> { plxTransData }
                    };

                    string urlPLX = SocketManager.ktmConfig.KTM_PLX_URL_TRANS_RECORD;
                    int timeout = SocketManager.ktmConfig.KTM_PLX_TIMEOUT != 0 ? SocketManager.ktmConfig.KTM_PLX_TIMEOUT : 4000;
                    string sError = "";

                    // Ghi log request
                    SocketManager.threadWriteToFile.Enqueue(
                        new EventLog("Call PlxService SendSinglePlxTrans " + urlPLX, JsonConvert.SerializeObject(body))
                    );

                    // Gửi request
                    string sResult = AjaxCall.webRequest(
                        urlPLX,
                        JsonConvert.SerializeObject(body),
                        token,
                        AjaxCall.METHOD_POST,
                        AjaxCall.Content_TYPE_APPLICTION_JSON,
                        timeout,
                        ref sError
                    );

                    // Ghi log response
                    SocketManager.threadWriteToFile.Enqueue(
                        new EventLog("Response PlxService SendSinglePlxTrans: " + urlPLX, sResult)
                    );

                    if (WebServiceUtility.IsValidJson(ref sResult)) {
                        var response = JsonConvert.DeserializeObject<PlxTransResponse>(sResult);

                        // Trường hợp thành công toàn bộ
                        if (response != null
                            && response.StatusCode == "1"
                            && response.Data != null && response.Data.Count > 0
                            && response.Data[0].StatusCode == "1")//giao dịch thành công
                            {
                            // Số điểm (VoucherPoint) trả về
                            voucherPoint = response.Data[0].TxInfo.VoucherPoint.GetValueOrDefault();
                            // A null TxInfo throws, so the catch below runs, msg gets the
                            // exception text and false is returned.
                            plxId = response.Data[0].TxInfo.PlxId;
                            code = "1";
                            msg = "";
                            // Trả về true
                            return true;
                        }
                        else {
                            // Thất bại: Lấy code & message
                            code = response?.Data?.FirstOrDefault()?.StatusCode.ToString() ?? "Unknown";
                            // When there is no Data item, code becomes "Unknown" and msg becomes
                            // "No message".
                            msg = response?.Data?.FirstOrDefault()?.Message ?? "No message";
                            return false;
                        }
                    }
                }
            } catch (Exception ex) {
                msg = ex.Message;
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Error SendSinglePlxTrans: ", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Writes Paylog itself: status 1 when both status codes are "1", otherwise -2 with "status
        /// : message" from the first Data item. When the top-level status is not "1", the message
        /// is empty and is stored as null. Nothing is written after a failed login, a null record,
        /// a body that is not JSON or an exception. An empty Data list makes Data?[0] throw into
        /// the catch.
        /// </summary>
        public static bool SendSinglePlxTrans_Old(PlxTransRecord plxTransData) {

            try {
                string token;
                if (AuthPlxService(out token) && plxTransData != null) {
                    string txnId = plxTransData.TxnId;
                    string code = "";

                    PlxTransRequest body = new PlxTransRequest();
                    body.RequestId = Guid.NewGuid().ToString();
                    body.RequestDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                    body.Data = new List<PlxTransRecord> { plxTransData };

                    string urlPLX = SocketManager.ktmConfig.KTM_PLX_URL_TRANS_RECORD;
                    int timeout = SocketManager.ktmConfig.KTM_PLX_TIMEOUT != 0 ? SocketManager.ktmConfig.KTM_PLX_TIMEOUT : 4000;
                    string sError = "";

                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Call PlxService SendSinglePlxTrans " + urlPLX, JsonConvert.SerializeObject(body)));
                    string sResult = AjaxCall.webRequest(urlPLX, JsonConvert.SerializeObject(body), token, AjaxCall.METHOD_POST, AjaxCall.Content_TYPE_APPLICTION_JSON, timeout, ref sError);

                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Response PlxService SendSinglePlxTrans: " + urlPLX, sResult));
                    if (WebServiceUtility.IsValidJson(ref sResult)) {
                        var response = JsonConvert.DeserializeObject<PlxTransResponse>(sResult);

                        if (response != null && response.StatusCode == "1") {
                            if (response.Data?[0].StatusCode == "1") {
                                PaylogRepository.UpdateSendPlxState(state: "1", msg: "", txnId: txnId);
                                return true;
                            } else {
                                code = response.Data?[0].StatusCode + " : " + response.Data?[0].Message;
                            }
                        }
                        //chưa có success code, update = -2
                        PaylogRepository.UpdateSendPlxState("-2", msg: code, txnId: txnId);
                    }
                }
            } catch (Exception ex) {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Error SendSinglePlxTrans: ", ex.Message));
            }
            return false;
        }
    }
}
