/*
 * Payment instruction details: an instructed amount and currency, the value date as text, payment
 * details, end-to-end and instruction IDs, a charging option and an intermediary bank BIC.
 */
namespace mideVel.Model
{
    class TransactionDetails
    {
        public decimal InstructedAmount { get; set; }
        public string InstructedCCY { get; set; }
        public string ValueDate { get; set; }
        public string DetailsOfPayment { get; set; }
        public string EndToEndId { get; set; }
        public string InstrId { get; set; }
        public string ChargingOption { get; set; }
        public string IntermediaryBankBIC { get; set; }

    }
}
