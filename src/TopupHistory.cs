/*
 * Plain record for one top-up history entry. It holds a receipt number, a transaction date, a
 * description, an integer credit amount and a status string, all as public settable properties.
 */
using System;
using Xamarin.Forms;
using Flurl;
using Flurl.Http;
using ParkByAgent.Translation;
using Newtonsoft.Json.Linq;
using Acr.UserDialogs;
using Newtonsoft.Json;

namespace ParkByAgent
{
    public class TopupHistory
    {
        public string receiptNo { get; set; }
        public DateTime transactionDate { get; set; }
        public string description { get; set; }
        public int credit { get; set; }
        public string status { get; set; }
    }
}
