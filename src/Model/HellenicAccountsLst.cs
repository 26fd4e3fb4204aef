/*
 * Wraps an account list in a payload plus an errors string. The payload carries business and
 * subscriber names, a record count and a List of HellenicAccount. Each account holds its available
 * and current balances both in its own currency and in euro, as decimals.
 */
using System.Collections.Generic;

namespace mideVel.Model
{
    public class HellenicAccountsLst
    {
        public  HellenicpayloadAccountList payload { get; set; }
        public  string errors { get; set; }
       
    }

    public class HellenicpayloadAccountList
    {
        public string businessName { get; set; }
        public string subscriberName { get; set; }
        /// <summary>
        /// The count is a string and nothing ties it to accounts.Count, so the two values can
        /// differ.
        /// </summary>
        public string numberOfRecords { get; set; }
        public List<HellenicAccount> accounts { get; set; }   
    }

    public class HellenicAccount
    {
        public string accountNumber { get; set; }
        public string cardNumber { get; set; }
        public string accountName { get; set; }
        public string accountType { get; set; }
        public string accountTypeDescription { get; set; }
        public string iban { get; set; }
        public decimal accountAvailableBalance { get; set; }
        public decimal accountCurrentBalance { get; set; }
        public decimal accountAvailableBalanceEuro { get; set; }
        public decimal accountCurrentBalanceEuro { get; set; }
        public string accountCurrencyCodes { get; set; }
        public string cif { get; set; }
        /// <summary>
        /// The flag fields are strings rather than bools, so code that reads them compares text
        /// instead of testing true or false.
        /// </summary>
        public string statementFlag { get; set; }
        public string transferToFlag { get; set; }
        public string transferFromFlag { get; set; }
        public string transferInternationalFlag { get; set; }
        public string reportingBranch { get; set; }
    }   

}
