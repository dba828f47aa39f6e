/*
 * Holds one council rate record: id, two names, numeric rate and integer type.
 */
namespace ParkByAgent
{
	public class CouncilRate
	{
		public int id { get; set; }
		public string name { get; set; }
		public string name_en { get; set; }
		public double rate { get; set; }
        public int type { get; set; }
	}
}
