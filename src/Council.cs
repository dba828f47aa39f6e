/*
 * Plain data record for one council: its ids, code, names, its state's name and two
 * parking-duration integers, all at their defaults until set.
 */
namespace ParkByAgent
{
    public class Council
    {
        public int id { get; set; }
        public int fk_state { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public int minParkingDuration { get; set; }
        public int parkingDurationGap { get; set; }
        public string stateName { get; set; }
        public string shortName { get; set; }
        public Council()
        { 
        
        }
    }
}
