/*
 * JSON shapes for the provider's calls: starting a payment by TxnId and its bank-account answer,
 * and a batch of spent-point records whose per-record results carry a status, a message, voucher
 * points and a member id.
 */
using System.Collections.Generic;

namespace ServerManager.Models {
    public class PlxPayment {
        public string TxnId { get; set; }
    }

    public class PlxPaymentResponse {
        public string StatusCode { get; set; }
        public PaymentData Data { get; set; }

        public class PaymentData {
            public string DstBankAccount { get; set; }
        }
    }

    public class PlxTransRecord {
        public string TxnId { get; set; }
        public long PointSpent { get; set; }
    }

    public class PlxTransRequest {
        public string RequestId { get; set; }
        public string RequestDate { get; set; }
        public List<PlxTransRecord> Data { get; set; }
    }

    public class PlxTransResponse {
        public string StatusCode { get; set; }
        public List<TransResult> Data { get; set; }

        public class TransResult {
            public string StatusCode { get; set; }
            public string Message { get; set; }
            public TransInfo TxInfo { get; set; }
        }

        public class TransInfo {
            /// <summary>
            /// This is nullable, so a result without voucher points reads as null rather than 0.
            /// </summary>
            public long? VoucherPoint { get; set; }
            public string PlxId { get; set; }
        }
    }
}
