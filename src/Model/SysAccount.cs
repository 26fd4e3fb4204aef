/*
 * A system account with its number, description, decimal balance, status text and the time of its
 * last change.
 */
using System;

namespace mideVel.Model
{
    public class SysAccount
    {
        public int id { get; set; }
        public string Description { get; set; }
        public string AccountNo { get; set; }
        public decimal Balance { get; set; }
        public string Status { get; set; }
        public DateTime DateChanged { get; set; }   
    }
}
