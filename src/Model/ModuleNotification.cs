/*
 * A notification from a named module with a subject, body, integer priority and timestamp. Both
 * bool flags read false until they are set.
 */
using System;

namespace mideVel.Model
{
    public class ModuleNotification
    {
        public int id { get; set; }
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }     
        public DateTime date { get; set; }
        public bool isNotificationPopUp { get; set; }
        public bool isRead { get; set; }
    }
}
