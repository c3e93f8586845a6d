/*
 * Plain record for a module notification, with subject, body, priority, timestamp, and pop-up and
 * read flags.
 */
using System;

namespace ReconciliationService.Model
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
        /// <summary>
        /// Leaves strings null, numbers zero, flags false and the date at DateTime.MinValue until
        /// they are set.
        /// </summary>
        public ModuleNotification()
        {
        }
    }
}
