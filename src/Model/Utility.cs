/*
 * Stores a string key/value pair together with an isProduction flag.
 */
using System;

namespace ReconciliationService.Model
{
    public class Utility
    {
        public int id { get; set; }
        public string utilityKey { get; set; }
        public string utilityValue { get; set; }
        public Boolean isProduction { get; set; }

    }
}
