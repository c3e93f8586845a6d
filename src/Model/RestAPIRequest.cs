/*
 * Describes one HTTP call (method, URL, content type, body, headers, authorization flag), with
 * slots for the response text and its status as a string.
 */
using System.Collections.Generic;

namespace ReconciliationService.Model
{
    public class RestAPIRequest
    {
        public string methodType { get; set; }
        public string URL { get; set; }
        public string contentType { get; set; }
        public string body { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public string response { get; set; }
        public string httpStatus { get; set; }
        public bool requireAuthorization { get; set; }

    }
}
