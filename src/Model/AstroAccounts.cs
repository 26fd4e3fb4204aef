/*
 * Splits one account's data into three parts. AstroAccountCommon holds identity and book balance,
 * AstroDepositSaving holds limits, balances and interest figures, and AstroErroInfo holds an error
 * code, description and redirection URL. Each part is a separate reference, so any of them may be
 * null when it is not set.
 */
namespace mideVel.Model
{
    public class AstroAccounts
    {
        public AstroAccountCommon AccountCommon { get; set; }
        public AstroDepositSaving DepositsSavings { get; set; }
        public AstroErroInfo ErrorInfo { get; set; }
    }

     public class AstroAccountCommon
    {
        public string AccountBranch { get; set; }
        public string AccountNumber { get; set; }
        public string AccountType { get; set; }
        public string AccountTypeDescription { get; set; }
        public decimal BookBalance { get; set; }
        /// <summary>
        /// Each entry links one customer code and name to this account through a relation string.
        /// The array is null until it is assigned.
        /// </summary>
        public AstroAccountCIF[] CIFs { get; set; }
        public string Currency { get; set; }
        public string IBAN { get; set; }
        public string ProductCode { get; set; }
        public string ProductDescription { get; set; }
    }

    public class AstroAccountCIF
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Relation { get; set; }
    }

    public class AstroDepositSaving
    {
        public decimal AccountLimit { get; set; }
        public decimal BlockedAmount { get; set; }
        public decimal UnclearedFunds { get; set; }
        /// <summary>
        /// Monetary fields are decimal and default to 0 when not assigned, so a zero here does not
        /// show on its own that a value was supplied.
        /// </summary>
        public decimal AvailableBalance { get; set; }
        public decimal CreditInterestRate { get; set; }
        public decimal ExcessInterestRate { get; set; }
        public decimal DebitInterestRate { get; set; }
        public decimal DebitAccruedInterest { get; set; }
        public decimal CreditAccruedInterest { get; set; }       
    }
    public class AstroErroInfo
    {
        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public string RedirectionURL { get; set; }
    }
}
