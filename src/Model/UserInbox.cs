/*
 * Represents one inbox message for a user: subject, body, generator, generation time and four
 * Boolean state flags that default to false.
 */
using System;

namespace ReconciliationService.Model
{
    public class UserInbox
    {
        public int UserID { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public Boolean isDeleted { get; set; }

        public Boolean isRead { get; set; }

        public Boolean isViewed { get; set; }

        public Boolean isArchived { get; set; }

        public string Generator { get; set; }

        public DateTime DateGenerated { get; set; }


    }
}
