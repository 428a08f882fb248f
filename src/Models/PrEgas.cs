namespace VNPTAPI.Model {
    /// <summary>
    /// One invoice line; the point split copies it into voucher and reward lines.
    /// </summary>
    public class PrEgas {
        public string tranType { get; set; }
        public long PayMethod { get; set; }
        public decimal donGia { get; set; }
        public decimal dispamt { get; set; }
        public decimal soluong { get; set; }
    }
}
