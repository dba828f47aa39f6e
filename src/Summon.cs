/*
 * Holds one summons record, filled from findSummon JSON and shown by SummonListPage and
 * SummonDetailsPage.
 */
using System;
namespace ParkByAgent
{
    public class Summon
    {
        public int id { get; set; }
        public DateTime compoundDate { get; set; }
        public string vehicleNo { get; set; }
        public string compoundNo { get; set; }
        public string bay { get; set; }
        public string offenceCode { get; set; }
        public string council { get; set; }
        public string area { get; set; }
        public string state { get; set; }
        public string street { get; set; }
        public string vehicleType { get; set; }
        public string vehicleColour { get; set; }
        public string vehicleModel { get; set; }
        /// <summary>
        /// Amount in RM; SummonDetailsPage multiplies it by Config.CONVERSION_RATE to get the
        /// credits needed.
        /// </summary>
        public decimal charge { get; set; }
        public int creditCharge { get; set; }
        /// <summary>
        /// Compared with the string "1" to decide whether the pay button shows.
        /// </summary>
        public string allowCompoundPayment { get; set; }
        /// <summary>
        /// Display text that SummonDetailsPage overwrites with the amount and its credit count.
        /// </summary>
        public string AmountAndCredit { get; set; }
    }
}
