/*
 * Represents an account row with a description, number, decimal balance, status text and
 * last-change time.
 */
using System;

namespace ReconciliationService.Model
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
