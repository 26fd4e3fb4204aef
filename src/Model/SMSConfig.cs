/*
 * One SMS sender configuration: sender, username, password and sender ID strings, keyed by an int
 * ID.
 */
namespace mideVel.Model
{
    public class SMSConfig
    {
        public int ID { get; set; }
        public string SMSSender { get; set; }
        public string SMSUsername { get; set; }
        public string SMSPassword { get; set; }
        public string SMSSenderID { get; set; }

    }
}
