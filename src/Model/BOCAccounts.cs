/*
 * An account record with its balances. The scalar details are strings, and each balance is a
 * BOCBalances entry holding a decimal amount tagged by balanceType.
 */
namespace mideVel.Model
{
    class BOCAccounts
    {
        public string bankId { get; set; }
        public string accountId { get; set; }
        public string accountAlias { get; set; }
        public string accountType { get; set; }
        public string accountName { get; set; }
        public string iban { get; set; }
        public string currency { get; set; }
        public string infoTimeStamp { get; set; }
        /// <summary>
        /// Rate, dates and remaining installments are strings here, so they must be parsed before
        /// any comparison or arithmetic.
        /// </summary>
        public string interestRate { get; set; }
        public string maturityDate { get; set; }
        public string lastPaymentDate { get; set; }
        public string nextPaymentDate { get; set; }
        public string remainingInstallments { get; set; }
        public BOCBalances[] Balances { get; set; }       
      
    }

    public class BOCBalances
    {
        public decimal amount { get; set; }
        public string balanceType { get; set; }
    }
}
