/*
 * One transfer record. For each side it holds identity, account, phone, location, device, token
 * and bank. It also holds the amount with tips and fee, separate debit and credit amounts,
 * currencies, charges and rates, plus the channel, timestamps, error result and reference.
 */
using System;

namespace mideVel.Model
{
    public class Transaction
    {


        /// <summary>
        /// Identifier widths differ. ID, TranID and SenderID are int, while TranSimID, ReceiverID
        /// and MerchantUserID are long, so copying a receiver ID into a sender field can need a
        /// narrowing cast.
        /// </summary>
        public int ID { get; set; }
        public int TranID { get; set; }
        public long TranSimID { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public int SenderID { get; set; }
        public long ReceiverID { get; set; }
        public long MerchantUserID { get; set; }
        public string SenderName { get; set; }
        public string ReceiverName { get; set; }
        public string SenderAccount { get; set; }
        public string ReceiverAccount { get; set; }
        public string SenderPhone { get; set; }
        public string ReceiverPhone { get; set; }
        public string SenderLocation { get; set; }
        public string ReceiverLocation { get; set; }
        public string SenderDeviceID { get; set; }
        public string ReceiverDeviceID { get; set; }
        public string SenderDeviceModel { get; set; }
        public string ReceiverDeviceModel { get; set; }
        public string SenderToken { get; set; }
        public string ReceiverToken { get; set; }
        public string SenderBankID { get; set; }
        public string ReceiverBankID { get; set; }
        public string BIC { get; set; }
        public string BankName { get; set; }
        public decimal Amount { get; set; }
        public decimal Tips { get; set; }
        public string Currency { get; set; }
        public decimal PercentageFee { get; set; }
        public decimal DrAmount { get; set; }
        public decimal CrAmount { get; set; }
        public string DrCurrency { get; set; }
        public string CrCurrency { get; set; }
        public decimal Rate { get; set; }
        public decimal CrossRate { get; set; }
        public decimal DrCharge { get; set; }
        public decimal CrCharge { get; set; }
        public bool RecheckLimit { get; set; }
        public string AuthenticationCode { get; set; }
        public string Comments { get; set; }
        public int ChannelID { get; set; }
        /// <summary>
        /// An unset DateTime reads as DateTime.MinValue, not null, so a TimeStampTreated that was
        /// never set shows that minimum value rather than appearing absent.
        /// </summary>
        public DateTime TimeStampCreated { get; set; }
        public DateTime TimeStampTreated { get; set; }
        public int ErrCode { get; set; }
        public string ErrDesc { get; set; }
        public string ReferenceNo { get; set; }
        public string ReasonForTransfer { get; set; }
        /// <summary>
        /// These two flags are ints, not bools, so tests on them compare against numbers.
        /// </summary>
        public int isReconciled { get; set; }
        public int isBelowFloor { get; set; }


    }
}
