/*
 * Holds both sides of one HTTP exchange. Method, URIs, content type, body and headers go out;
 * response text, status and description come back.
 */
using System.Collections.Generic;

namespace mideVel.Model
{
    public class RestAPIRequest
    {
        public string methodType { get; set; }
        public string BankURI { get; set; }
        public string URL { get; set; }
        public string contentType { get; set; }
        public string body { get; set; }
        /// <summary>
        /// There is no initializer, so headers is null until a dictionary is assigned, and adding
        /// to it before then throws.
        /// </summary>
        public Dictionary<string, string> headers { get; set; }
        public string response { get; set; }
        public string httpStatus { get; set; }
        public string httpDescription { get; set; }
        public bool requireAuthorization { get; set; }
    }
}
