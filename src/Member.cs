/*
 * Plain data records for a member and the member's vehicles. The constructors set nothing, so
 * vehicles stays null until it is assigned, and a vehicle's member id may be null.
 */
using System.Collections.Generic;

namespace ParkByAgent
{
    public class Member
    {
        public int memberID { get; set; }
        public int fk_member { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string mobileNo { get; set; }
        public List<Vehicle> vehicles { get; set; }
        public Member()
        { 
            
        }
    }

    public class Vehicle
    {
        public int? vehiclememberID { get; set; }
        public string vehicleNo { get; set; }
        public string description { get; set; }
        public Vehicle()
        { 
        
        }
    }
}
