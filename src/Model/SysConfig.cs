/*
 * Mirrors a single wide configuration record: transaction reversal and simulation timing, app
 * update markers, PIN, code and password rules under the MP, POS, MPLite, MPExpress and BO
 * prefixes, plus feature flags and media blobs. It carries no logic, so any limit is enforced only
 * by whoever reads it. The field types are narrow: Byte holds 0–255 and Int16 at most 32767.
 */
using System;

namespace ReconciliationService.Model
{
    public class SysConfig
    {
        /// <summary>
        /// ID is a decimal, not an integer, so it compares and formats as a decimal value.
        /// </summary>
        public decimal ID { get; set; }
        public Int16 TranReversalTimeHourly { get; set; }
        /// <summary>
        /// As a Byte, this setting ranges from 0 to 255. A larger number needs an explicit cast,
        /// which wraps silently in unchecked code: 300 becomes 44.
        /// </summary>
        public Byte SessionTimeMinutely { get; set; }
        public Int16 TranReversalTimeHourlyPOS { get; set; }
        public Int16 TranSimulationTimeMinutely { get; set; }
        public Int16 MaxInwardTranSimulationTimeMinutely { get; set; }
        public Int16 MaxTranSimulation { get; set; }
        public Int16 MaxTranSimulationDaily { get; set; }
        /// <summary>
        /// The update markers are strings, so any version comparison must parse them first. Plain
        /// ordinal comparison puts "10" before "9".
        /// </summary>
        public String MPappMinorUpdate { get; set; }
        public String MPappMajorUpdate { get; set; }
        public String POSappMinorUpdate { get; set; }
        public String POSappMajorUpdate { get; set; }
        /// <summary>
        /// MaxPinHistory is text rather than a number, so a reader must parse it before any numeric
        /// use.
        /// </summary>
        public String MaxPinHistory { get; set; }
        public Byte MPmaxWrongPin { get; set; }
        public Int16 MPmaxDaysExpiryPin { get; set; }
        public Byte MPmaxWrongHeader { get; set; }
        public Byte POSmaxWrongHeader { get; set; }
        public Byte MPlengthAuthCode { get; set; }
        public Byte MPlengthAuthCodePay { get; set; }
        public Byte MPlengthActivationCode { get; set; }
        public Byte MPlengthUnlockCode { get; set; }
        public Byte MPmaxWrongAC { get; set; }
        public Byte MPmaxDaysExpiryAC { get; set; }
        public Byte MPmaxWrongUC { get; set; }
        public Byte MPmaxDaysExpiryUC { get; set; }
        public Byte POSlengthActivationCode { get; set; }
        public Byte POSlengthUnlockCode { get; set; }
        public Byte POSmaxWrongAC { get; set; }
        public Byte POSmaxDaysExpiryAC { get; set; }
        public Byte POSmaxWrongUC { get; set; }
        public Byte POSmaxDaysExpiryUC { get; set; }
        /// <summary>
        /// The minimum and maximum PIN lengths are independent bytes; nothing here keeps the
        /// minimum at or below the maximum.
        /// </summary>
        public Byte MPpinMinLength { get; set; }
        public Byte MPpinMaxLength { get; set; }
        public String MPpinEncoding { get; set; }
        public Boolean MPpinUpperCase { get; set; }
        public Boolean MPpinCaseSensitive { get; set; }
        public Int16 MPmaxQRusage { get; set; }
        public Byte MPdaysQRexpiry { get; set; }
        public Int16 MPmaxSubAcc { get; set; }
        /// <summary>
        /// Int16 allows values above 100, so this percentage limit is not bounded here.
        /// </summary>
        public Int16 MPmaxTipsPercentage { get; set; }
        public Byte MPLiteMaxResendAC { get; set; }
        public Byte MPLiteMaxWrongAC { get; set; }
        public Int16 MPLiteMaxMinutesExpiryAC { get; set; }
        public Byte MPLitemaxWrongUC { get; set; }
        public Int16 MPLitemaxMinutesExpiryUC { get; set; }
        public Byte MPLitemaxMonthlyPeriod { get; set; }
        public Byte MPExpressMaxResendAC { get; set; }
        public Byte MPExpressMaxWrongAC { get; set; }
        public Int16 MPExpressMaxMinutesExpiryAC { get; set; }
        public String MPsupportMail { get; set; }
        public Byte MPMaxrevesalNumber { get; set; }
        public Byte MPMaxReversalTimeSpan { get; set; }
        public Byte MPPayerBlockedTime { get; set; }
        public Byte MPBranchExitExpiry { get; set; }
        public Byte MaxWrongPass { get; set; }
        public String StartAppName { get; set; }
        /// <summary>
        /// The BO password and username bounds are separate min/max bytes, with no check that the
        /// minimum does not exceed the maximum.
        /// </summary>
        public Byte BO_PWDminCharacters { get; set; }
        public Byte BO_PWDmaxCharacters { get; set; }
        public Byte BO_UsernameminCharacters { get; set; }
        public Byte BO_UsernamemaxCharacters { get; set; }
        public String BO_PWDEncoding { get; set; }
        public Boolean BO_PWDCaseSensitive { get; set; }
        public Int16 BOOTPExpiryminutes { get; set; }
        public Int16 BO_CallNotification { get; set; }
        public Int16 MaxReportGeneration { get; set; }
        public Int16 MaxReportGenerationTime { get; set; }
        public Byte MaxReportGenerationTimeSpan { get; set; }
        public Byte MPHistoryMaxTransactions { get; set; }
        public Byte MPHistoryMaxMonths { get; set; }
        public Byte MPLengthOTC { get; set; }
        public Byte MPmaxMinutesExpiryOTC { get; set; }
        /// <summary>
        /// These Boolean switches default to false when not set.
        /// </summary>
        public Boolean ShowLinkAccountPolicy { get; set; }
        public Boolean CheckAllowList { get; set; }
        public Boolean GetAccountsConfig { get; set; }
        public Boolean GetMerchantCategory { get; set; }
        public Boolean GetMerchantRegion { get; set; }
        public Boolean GetMobileConfig { get; set; }
        public Boolean GetTextConfig { get; set; }
        public Boolean isPayerCharge { get; set; }
        public Boolean isPaymentCharge { get; set; }
        public Byte MPLiteExpiryPeriod { get; set; }
        public Boolean Wallet2ExitNotice { get; set; }
        /// <summary>
        /// The media fields are raw byte arrays, null until assigned. The auto-property keeps
        /// whatever array reference it is given.
        /// </summary>
        public byte[] AvatarPicture { get; set; }
        public byte[] VideoIncomingRingtone { get; set; }
        public byte[] MessageIncomingRingtone { get; set; }
        /// <summary>
        /// Any set of numbers to alert is held in one string, so splitting it is left to the
        /// reader.
        /// </summary>
        public String mobileNbrsToAlert { get; set; }
    }
}
