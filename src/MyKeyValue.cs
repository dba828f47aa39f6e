/*
 * Pairs an integer key with a display string, set in the constructor and writable afterwards.
 */
namespace ParkByAgent
{
    public class MyKeyValue
    {
        public int Key { get; set; }
        public string Value { get; set; }

        public MyKeyValue(int key, string value)
        {
            this.Key = key;
            this.Value = value;
        }
    }
}
