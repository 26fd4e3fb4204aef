/*
 * A service entry with its name, status text, created and processed times, the int ID of whoever
 * treated it, a priority and a production flag.
 */
using System;

namespace mideVel.Model
{
    class WindowsServiceDescription
    {
        public int id { get; set; }
        public string srv_name { get; set; }
        public string srv_status { get; set; }
        public DateTime srv_dateCreated { get; set; }
        public DateTime srv_dateProcessed { get; set; }
        public int srv_TreatedBy { get; set; }
        public int priority { get; set; }
        public bool isProduction { get; set; }
    }
}
