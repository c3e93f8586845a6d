/*
 * Tracks a service entry by name, status, creation and processing times, srv_TreatedBy, priority
 * and a production flag. The class is internal to its assembly.
 */
using System;

namespace ReconciliationService.Model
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
