/*
 * Holds one stored bank-API request record: its token and consent fields as strings and its flags
 * as booleans. WorkProcess picks the record whose BankID matches an account, copies that account's
 * number, client credentials and ID onto it, checks the expiry strings against the clock and
 * passes it to the bank calls.
 */
using System;

namespace mideVel.Model
{
    public class APIRequest
    {
        public String ID { get; set; }
        public String AccountID { get; set; }
        public String UserID { get; set; }
        public string BankID { get; set; }
        public string BankUserID { get; set; }
        public string BankURI { get; set; }
        public string AccountNo { get; set; }
        public String client_id { get; set; }
        public String client_secret { get; set; }
        public string RedirectURL { get; set; }

        public string token_type { get; set; }     
        public string Access_Token { get; set; }
        /// <summary>
        /// An absolute expiry stored as text in yyyyMMddHHmmssfff form (17 digits, year down to
        /// milliseconds). ParseExact rejects any other shape.
        /// </summary>
        public string expires_in { get; set; }
        public string refresh_token { get; set; }
        /// <summary>
        /// Uses the same 17-digit format. Once this time has passed, the ASTRO path expires the
        /// request and the user's accounts for that bank.
        /// </summary>
        public string refresh_token_expires_in { get; set; }

        public string consented_on { get; set; }
        public string Scope { get; set; }
        

        //BOC
        public string startDate { get; set; }
        /// <summary>
        /// Read as dd/MM/yyyy. An empty value sends the BOC path to expiry.
        /// </summary>
        public string endDate { get; set; }
        public string subscriptionId { get; set; }        
        public string status { get; set; }
        public string description { get; set; }
        public string selectedAccounts { get; set; }
        public Boolean transactionHistory { get; set; }
        public Boolean balance { get; set; }
        public Boolean details { get; set; }
        public Boolean checkFundsAvailability { get; set; }
        public Boolean isNewAccount { get; set; }
        public decimal limit { get; set; }
        public string currency { get; set; }
        public decimal amount { get; set; }



        public String DateCreated { get; set; }
        public string FunctionName { get; set; }
    }
}
