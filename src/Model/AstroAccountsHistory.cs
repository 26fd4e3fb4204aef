/*
 * One account history line. Amount and running balance are decimals, the dates are unparsed
 * strings and the description is split across three text fields. The class has no access modifier,
 * so it is internal to its assembly.
 */
namespace mideVel.Model
{
    class AstroAccountsHistory
    {
        public string ChequeNumber { get; set; }
        public string PostedDate { get; set; }
        public decimal RunningBalance { get; set; }
        public decimal TransactionAmount { get; set; }
        public string TransactionDescription1 { get; set; }
        public string TransactionDescription2 { get; set; }
        public string TransactionDescription3 { get; set; }
        public string TransactionType { get; set; }
        public string ValueDate { get; set; }
    }
}
