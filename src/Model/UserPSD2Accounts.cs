/*
 * Links a user to one bank account and carries that bank's name, URLs, client ID and secret
 * alongside the account number, currency and status. Every field except HistoryConsent is a
 * string, including DateCreated. HistoryConsent reads false until set.
 */
namespace mideVel.Model
{
    class UserPSD2Accounts
    {
        public string UserID { get; set; }
        public string BankID { get; set; }
        public string AccountID { get; set; }
        public string AccountNo { get; set; }
        public string AccountDesc { get; set; }
        public string Currency { get; set; }
        public string DateCreated { get; set; }
        public string BankName { get; set; }
        public string URL { get; set; }
        public string RedirectURL { get; set; }
        public string ClientID { get; set; }
        public string ConsentURL { get; set; }
        public string ClientSecret { get; set; }
        public string Status { get; set; }
        public bool HistoryConsent { get; set; }
    }
}
