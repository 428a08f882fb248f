namespace ServerManager.Common {
    public static class SocketManager {
        public static KtmConfig ktmConfig = new KtmConfig();
        public static ThreadWriteToFile threadWriteToFile = new ThreadWriteToFile();
    }

    public class KtmConfig {
        public string KTM_PLX_URL_GET_TOKEN;
        public string KTM_PLX_URL_INITPAYMENT;
        public string KTM_PLX_URL_TRANS_RECORD;
        // Milliseconds; 0 means unset.
        public int KTM_PLX_TIMEOUT;
        // Sent to the provider as JSON to get a token.
        public object KTM_PLX_ACCOUNT;
    }
}
