/*
 * Plain data holder for one transaction-history entry. rowID is an array, and credit and status
 * are kept as strings.
 */
using System;

namespace ParkByAgent
{
    public class TransactionHistory
    {
        public int transactionID { get; set; }
        public DateTime transactionDate { get; set; }
        public string referenceNo { get; set; }
        public string description { get; set; }
        public string credit { get; set; }
        public string status { get; set; }
        public string[] rowID { get; set; }
        public int type { get; set; }
    }
}
