/*
 * Per-bank connection record holding the name, BIC, endpoint, redirect and consent URLs, client ID
 * and client secret.
 */
namespace mideVel.Model
{
    public class PSD2Bank
    {
        public int ID { get; set; }
        public string BankName { get; set; }
        /// <summary>
        /// isPSD2 is an int while isAstro is a string, so the two flags must be tested in different
        /// ways.
        /// </summary>
        public int isPSD2 { get; set; }

        public string URL { get; set; }

        public string RedirectURL { get; set; }
        public string ClientID { get; set; }
        public string BIC { get; set; }
        public string UserIDRequired { get; set; }
        public string ConsentURL { get; set; }
        public string isAstro { get; set; }
        public string ClientSecret { get; set; }
        public string DateCreated { get; set; }
    }
}
