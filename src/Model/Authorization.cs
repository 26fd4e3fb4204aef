/*
 * Signature state of an operation: the number of signatures it needs and the number still
 * remaining.
 */
namespace mideVel.Model
{
    class Authorization
    {
        public bool NeedTrsfExecTP { get; set; }
        public int NumberOfSignaturesRequired { get; set; }
        public int RemainingSignatures { get; set; }
    }
}
