/*
 * Plain data record for one parking session, holding the area, council and state ids, the location
 * coordinates and the member id. Start, end, duration, remaining time and its formatted text are
 * each stored separately, and nothing here derives one from another or keeps them consistent.
 */
using System;

namespace ParkByAgent
{
    public class Parking
    {
        public int id { get; set; }
        public string vehicleNo { get; set; }
        public int CouncilId { get; set; }
        public int fk_area { get; set; }
        public string Area { get; set; }
        public int AlertId { get; set; }
        public string State { get; set; }
        public int StateId { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public DateTime startTime { get; set; }
        public TimeSpan Duration { get; set; }
        public DateTime endTime { get; set; }
        public TimeSpan RemainingTime { get; set; }
        public string RemainingTimeFormatted { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int MemberId { get; set; }
   
        public Parking()
        { 
        
        }
    }
}
