/*
 * Settings row for a service. It holds a millisecond delay as a long, an auto-switch flag, a
 * maintenance notice lead time in minutes, a scheduled time kept as text, and a transaction count
 * cap with its interval.
 */
using System;

namespace mideVel.Model
{
    public class PSD2srv_Config
    {
        public int id { get; set; }
        public long srv_MsTimeDelay { get; set; }
        public bool srv_autoSwitch { get; set; }
        public DateTime dateCreated { get; set; }
        public DateTime dateTreated { get; set; }
        public int srv_minutesToNotifyMaintenance { get; set; }
        public string scheduledTime { get; set; }
        public string ContactPhoneNumber { get; set; }
        public long MaxTranCount { get; set; }
        public int TimeTranInterval { get; set; }
    }
}
