/*
 * Holds one order as a report row, with every column except the order number kept as text already
 * formatted for display.
 */
namespace PelraLio.ViewModels
{
    public class ReportOrderRow
    {
        public int    OrderNumber  { get; set; }
        public string Date         { get; set; } = string.Empty;
        public string Customer     { get; set; } = string.Empty;
        public string Device       { get; set; } = string.Empty;
        public string Status       { get; set; } = string.Empty;
        public string Amount       { get; set; } = string.Empty;
    }
}
