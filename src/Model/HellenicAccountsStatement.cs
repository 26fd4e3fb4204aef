/*
 * Has the same wrapper shape as the account list: a payload and an errors string. Here the payload
 * names one account and gives its current balance and a List of HellenicTransactions entries.
 */
using System.Collections.Generic;

namespace mideVel.Model
{
    public class HellenicAccountsStatement
    {
        public HellenicpayloadAccountsStatement payload { get; set; }
        public string errors { get; set; }

    }

    public class HellenicpayloadAccountsStatement
    {
        public string businessName { get; set; }
        public string subscriberName { get; set; }
        public string accountNumber { get; set; }
        public string numberOfRecords { get; set; }
        /// <summary>
        /// currentBalance is a string, while each transaction's balance is a decimal, so comparing
        /// the two needs a parse first.
        /// </summary>
        public string currentBalance { get; set; }
        public List<HellenicTransactions> transactions { get; set; }
    }

    public class HellenicTransactions
    {
        public string transactionNumber { get; set; }
        public string sequenceNumber { get; set; }
        public string transactionCode { get; set; }
        /// <summary>
        /// Both the actual time and the value date stay as strings.
        /// </summary>
        public string actualDateTime { get; set; }
        public string transactionValueDate { get; set; }
        public string transactionCurrencyCode { get; set; }
        public decimal transactionAmount { get; set; }
        public decimal balance { get; set; }
        public string chequeNo { get; set; }
        public string depositedBy { get; set; }
        public string customerReference { get; set; }
        public string paymentNotes { get; set; }
    }

}
