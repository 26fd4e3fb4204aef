/*
 * Data shapes for one account-history entry. Each AccountsHistory holds its amount as a
 * transactionAmount object and an optional BOCMerchant whose address is a value-type
 * BOCMerchantAddress. Its dates are left as unparsed strings.
 */
namespace mideVel.Model
{
    public class AccountsHistory
    {
        public string id { get; set; }
        public string dcInd { get; set; }
        /// <summary>
        /// The amount is a decimal, but CurrencyRate is a string and must be parsed before it can
        /// be used in arithmetic with it.
        /// </summary>
        public transactionAmount transactionAmount { get; set; }
        public string description { get; set; }
        public string postingDate { get; set; }
        public string valueDate { get; set; }
        public string transactionType { get; set; }
        public BOCMerchant Merchant { get; set; }
        public string terminalId { get; set; }
    }
    

    public class transactionAmount
    {
        public decimal amount { get; set; }
        public string currency { get; set; }
        public string CurrencyRate { get; set; }
    }

    /// <summary>
    /// This is a struct, so reading Merchant.address returns a copy. An assignment such as
    /// Merchant.address.city = x does not compile; read the whole address, change it and assign it
    /// back.
    /// </summary>
    public struct BOCMerchantAddress
    {
        public string line1 { get; set; }
        public string line2 { get; set; }
        public string line3 { get; set; }
        public string line4 { get; set; }
        public string city { get; set; }
        public string postalcode { get; set; }
        public string state { get; set; }
        public string country { get; set; }
    }

    public class BOCMerchant
    {
        public string name { get; set; }
        public BOCMerchantAddress address { get; set; }
    }
}
