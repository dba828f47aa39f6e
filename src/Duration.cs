/*
 * Pairs a decimal key with a display string. Both are set in the constructor and stay writable.
 */
namespace ParkByAgent
{
    public class Duration
    {
        public decimal Key { get; set; }
        public string Value { get; set; }

        public Duration(decimal key, string value)
        {
            this.Key = key;
            this.Value = value;
        }
    }
}
