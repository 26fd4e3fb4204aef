/*
 * A key/value setting row with an id and a flag marking whether the row applies to production.
 */
namespace mideVel.Model
{
    public class Utility
    {
        public int id { get; set; }
        public string utilityKey { get; set; }
        public string utilityValue { get; set; }
        public bool isProduction { get; set; }
    }
}
