/*
 * A flat set of system-wide limits and switches. It covers attempt counts, code lengths, expiry
 * periods, PIN and password rules, report throttling, alert recipients, feature toggles and three
 * binary media blobs. Each field's width caps what it can hold: byte allows 0 to 255 and Int16
 * allows -32768 to 32767.
 */
using System;

namespace mideVel.Model
{
    public class SysConfig
    {
        public decimal ID { get; set; }
        public Int16 TranReversalTimeHourly { get; set; }
        /// <summary>
        /// Byte fields hold 0 to 255. In an unchecked context, casting a larger int wraps, so 300
        /// becomes 44 (300 − 256). A checked cast throws OverflowException instead.
        /// </summary>
        public byte SessionTimeMinutely { get; set; }
        public Int16 TranReversalTimeHourlyPOS { get; set; }
        public Int16 TranSimulationTimeMinutely { get; set; }
        public Int16 MaxTranSimulation { get; set; }
        public Int16 MaxTranSimulationDaily { get; set; }
        public string MPappMinorUpdate { get; set; }
        public string MPappMajorUpdate { get; set; }
        public string POSappMinorUpdate { get; set; }
        public string POSappMajorUpdate { get; set; }
        /// <summary>
        /// MaxPinHistory is a string, so it must be parsed before it can be used as a number.
        /// </summary>
        public string MaxPinHistory { get; set; }
        public byte MPmaxWrongPin { get; set; }
        public Int16 MPmaxDaysExpiryPin { get; set; }
        public byte MPmaxWrongHeader { get; set; }
        public byte POSmaxWrongHeader { get; set; }
        public byte MPlengthAuthCode { get; set; }
        public byte MPlengthAuthCodePay { get; set; }
        public byte MPlengthActivationCode { get; set; }
        public byte MPlengthUnlockCode { get; set; }
        public byte MPmaxWrongAC { get; set; }
        public byte MPmaxDaysExpiryAC { get; set; }
        public byte MPmaxWrongUC { get; set; }
        public byte MPmaxDaysExpiryUC { get; set; }
        public byte POSlengthActivationCode { get; set; }
        public byte POSlengthUnlockCode { get; set; }
        public byte POSmaxWrongAC { get; set; }
        public byte POSmaxDaysExpiryAC { get; set; }
        public byte POSmaxWrongUC { get; set; }
        public byte POSmaxDaysExpiryUC { get; set; }
        public byte MPpinMinLength { get; set; }
        public byte MPpinMaxLength { get; set; }
        public string MPpinEncoding { get; set; }
        public bool MPpinUpperCase { get; set; }
        public bool MPpinCaseSensitive { get; set; }
        public Int16 MPmaxQRusage { get; set; }
        public byte MPdaysQRexpiry { get; set; }
        public Int16 MPmaxSubAcc { get; set; }
        public Int16 MPmaxTipsPercentage { get; set; }
        public byte MPLiteMaxResendAC { get; set; }
        public byte MPLiteMaxWrongAC { get; set; }
        /// <summary>
        /// This expiry uses Int16, while MPmaxMinutesExpiryOTC is a byte and cannot exceed 255
        /// minutes.
        /// </summary>
        public Int16 MPLiteMaxMinutesExpiryAC { get; set; }
        public byte MPLitemaxWrongUC { get; set; }
        public Int16 MPLitemaxMinutesExpiryUC { get; set; }
        public byte MPLitemaxMonthlyPeriod { get; set; }
        public byte MPExpressMaxResendAC { get; set; }
        public byte MPExpressMaxWrongAC { get; set; }
        public Int16 MPExpressMaxMinutesExpiryAC { get; set; }
        public string MPsupportMail { get; set; }
        public byte MPMaxrevesalNumber { get; set; }
        public byte MPMaxReversalTimeSpan { get; set; }
        public byte MPPayerBlockedTime { get; set; }
        public byte MPBranchExitExpiry { get; set; }
        public byte MaxWrongPass { get; set; }
        public string StartAppName { get; set; }
        public byte BO_PWDminCharacters { get; set; }
        public byte BO_PWDmaxCharacters { get; set; }
        public byte BO_UsernameminCharacters { get; set; }
        public byte BO_UsernamemaxCharacters { get; set; }
        public string BO_PWDEncoding { get; set; }
        public bool BO_PWDCaseSensitive { get; set; }
        /// <summary>
        /// As an Int16, this expiry can go up to 32767 minutes.
        /// </summary>
        public Int16 BOOTPExpiryminutes { get; set; }
        public Int16 BO_CallNotification { get; set; }
        public Int16 MaxReportGeneration { get; set; }
        public Int16 MaxReportGenerationTime { get; set; }
        public byte MaxReportGenerationTimeSpan { get; set; }
        /// <summary>
        /// As bytes, these cap the history at 255 transactions and 255 months.
        /// </summary>
        public byte MPHistoryMaxTransactions { get; set; }
        public byte MPHistoryMaxMonths { get; set; }
        public byte MPLengthOTC { get; set; }
        public byte MPmaxMinutesExpiryOTC { get; set; }
        public bool ShowLinkAccountPolicy { get; set; }
        public bool CheckAllowList { get; set; }
        /// <summary>
        /// Each recipient field is a single string, so any list of numbers or addresses is held in
        /// that one piece of text.
        /// </summary>
        public string mobileNbrsToAlert { get; set; }
        public string emailsToAlert { get; set; }
        public bool GetAccountsConfig { get; set; }
        public bool GetMerchantCategory { get; set; }
        public bool GetMerchantRegion { get; set; }
        public bool GetMobileConfig { get; set; }
        public bool GetTextConfig { get; set; }
        public bool isPayerCharge { get; set; }
        public bool isPaymentCharge { get; set; }
        public byte MPLiteExpiryPeriod { get; set; }
        public bool Wallet2ExitNotice { get; set; }
        /// <summary>
        /// The three byte arrays are null until assigned. They hold raw content with no recorded
        /// format or length.
        /// </summary>
        public byte[] AvatarPicture { get; set; }
        public byte[] VideoIncomingRingtone { get; set; }
        public byte[] MessageIncomingRingtone { get; set; }
    }
    
}
