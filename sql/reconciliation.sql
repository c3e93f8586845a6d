CREATE TABLE Transactions (
    -- Main database of the reconciliation service: every table and column the service's SQL uses,
    -- its six stored procedures, and the settings rows it reads. Batches are separated by GO.
    -- Stamps are fixed-width digit text (yyMMddHHmmssfff for transaction legs and account changes,
    -- yyyyMMddHHmmssfff for service, token, history and payment stamps), because the service
    -- writes them as text, compares them as text and parses them with exact formats.
    --
    -- One row per leg; the legs of one operation share TranSimID.
    ID int IDENTITY(1,1) PRIMARY KEY,
    TranID int NOT NULL,
    TranSimID bigint NOT NULL,
    Type varchar(50) NULL,
    Status varchar(20) NULL,
    SenderID int NULL,
    ReceiverID bigint NOT NULL DEFAULT 0,
    MerchantUserID bigint NOT NULL DEFAULT 0,
    SenderName nvarchar(200) NULL,
    ReceiverName nvarchar(200) NULL,
    SenderAccount nvarchar(50) NULL,
    ReceiverAccount nvarchar(50) NULL,
    SenderPhone nvarchar(256) NULL,
    ReceiverPhone nvarchar(256) NULL,
    SenderLocation nvarchar(100) NULL,
    ReceiverLocation nvarchar(100) NULL,
    SenderBankID varchar(20) NULL,
    ReceiverBankID varchar(20) NULL,
    Amount decimal(18,2) NOT NULL DEFAULT 0,
    Tips decimal(18,2) NOT NULL DEFAULT 0,
    Currency varchar(3) NULL,
    DrAmount decimal(18,2) NOT NULL DEFAULT 0,
    CrAmount decimal(18,2) NOT NULL DEFAULT 0,
    DrCurrency varchar(3) NULL,
    CrCurrency varchar(3) NULL,
    Rate decimal(18,6) NOT NULL DEFAULT 0,
    CrossRate decimal(18,6) NOT NULL DEFAULT 0,
    DrCharge decimal(18,2) NOT NULL DEFAULT 0,
    CrCharge decimal(18,2) NOT NULL DEFAULT 0,
    AuthenticationCode nvarchar(50) NULL,
    ChannelID int NULL,
    -- yyMMddHHmmssfff
    TimeStampCreated varchar(15) NULL,
    TimeStampTreated varchar(15) NULL,
    ReferenceNo nvarchar(50) NULL,
    ErrCode int NULL,
    ErrDesc nvarchar(500) NULL,
    Comments nvarchar(500) NULL,
    -- read with int.Parse and compared with 1 and 2: 0 not reconciled, 1 reconciled, 2 held back
    isReconciled int NULL DEFAULT 0,
    ReasonForTransfer nvarchar(500) NULL
)
GO
CREATE TABLE SysAccounts (
    -- Ledger accounts, found by Description and AccountNo (values from the Utilities rows), or by
    -- BankId for the PSD2 bank accounts.
    ID int IDENTITY(1,1) PRIMARY KEY,
    Description nvarchar(100) NULL,
    AccountNo nvarchar(50) NULL,
    Balance decimal(18,2) NOT NULL DEFAULT 0,
    Status varchar(20) NULL,
    -- yyMMddHHmmssfff
    DateChanged varchar(15) NULL,
    BankId varchar(20) NULL
)
GO
CREATE TABLE User_Balance (
    -- UserBalance is the wallet's own balance; Rec_CrBalance and Rec_DrBalance are what the
    -- reconciliation service has credited and debited on top of it.
    id int IDENTITY(1,1) PRIMARY KEY,
    UserID int NOT NULL,
    UserNumber nvarchar(256) NULL,
    UserBalance decimal(18,2) NOT NULL DEFAULT 0,
    Rec_CrBalance decimal(18,2) NOT NULL DEFAULT 0,
    Rec_DrBalance decimal(18,2) NOT NULL DEFAULT 0,
    -- yyMMddHHmmssfff
    DateChanged varchar(15) NULL
)
GO
CREATE TABLE user_master (
    -- MobileNo holds the AES ciphertext of the number. No userNumber column here: a join with
    -- user_balance filters on it unqualified.
    UserID int PRIMARY KEY NOT NULL,
    Fname nvarchar(100) NULL,
    Lname nvarchar(100) NULL,
    MobileNo nvarchar(256) NULL,
    Model nvarchar(100) NULL,
    Token nvarchar(512) NULL,
    isLatinText int NULL DEFAULT 0,
    isMBUser int NULL DEFAULT 0
)
GO
CREATE TABLE user_lite (
    UserID int PRIMARY KEY NOT NULL,
    Gender nvarchar(10) NULL
)
GO
CREATE TABLE WALLETS (
    -- Wallet limits; 0 or NULL means no limit.
    id int IDENTITY(1,1) PRIMARY KEY,
    UserID int NOT NULL,
    Number nvarchar(50) NULL,
    Type varchar(20) NULL,
    status varchar(20) NULL,
    MaxBalanceAmount decimal(18,2) NULL,
    MaxMonthlyAmountReceived decimal(18,2) NULL,
    MaxWeeklyAmountReceived decimal(18,2) NULL,
    MaxDailyAmountReceived decimal(18,2) NULL,
    MaxCashoutAmount decimal(18,2) NULL
)
GO
CREATE TABLE DynamicText (
    -- Message templates; IsLatin is compared with the integer 1, so it is an int.
    id int IDENTITY(1,1) PRIMARY KEY,
    functions nvarchar(200) NOT NULL,
    event nvarchar(50) NOT NULL,
    IsLatin int NOT NULL DEFAULT 0,
    CurrentText nvarchar(max) NULL
)
GO
CREATE TABLE User_Inbox (
    id int IDENTITY(1,1) PRIMARY KEY,
    UserID int NOT NULL,
    Subject nvarchar(200) NULL,
    Body nvarchar(max) NULL,
    isDeleted bit NOT NULL DEFAULT 0,
    isRead bit NOT NULL DEFAULT 0,
    isViewed bit NOT NULL DEFAULT 0,
    isArchived bit NOT NULL DEFAULT 0,
    Generator nvarchar(50) NULL,
    -- yyyyMMddHHmm
    DateGenerated varchar(12) NULL
)
GO
CREATE TABLE MobilesConfig (
    ID int IDENTITY(1,1) PRIMARY KEY,
    InternationalCode int NULL,
    AreaCode int NULL,
    MobileLength int NULL
)
GO
CREATE TABLE GL_TranHistory (
    id int IDENTITY(1,1) PRIMARY KEY,
    TranSimID varchar(20) NULL,
    TranType varchar(50) NULL,
    TranStatus varchar(20) NULL,
    Amount decimal(18,2) NULL,
    TransferType varchar(20) NULL,
    -- yyyyMMddHHmmssfff
    DateCreated varchar(17) NULL
)
GO
CREATE TABLE LoyaltyPoints_AccountHistory (
    id int IDENTITY(1,1) PRIMARY KEY,
    TranSimID varchar(20) NULL,
    Type varchar(50) NULL,
    Status varchar(20) NULL,
    Amount decimal(18,2) NULL,
    DrAmount decimal(18,2) NULL,
    CrAmount decimal(18,2) NULL,
    Tips decimal(18,2) NULL,
    -- yyyyMMddHHmmssfff
    DateCreated varchar(17) NULL
)
GO
CREATE TABLE JCC_Temp_Reconciliation (
    -- Card acquirer rows staged for reconciliation. Mnemonic holds the TranSimID of the card
    -- top-up; TransDate is text starting with yyyyMMdd.
    id int IDENTITY(1,1) PRIMARY KEY,
    CardNumber varchar(20) NULL,
    Mnemonic nvarchar(50) NULL,
    TransAmount decimal(18,2) NULL,
    MSC decimal(18,2) NULL,
    NetAmount decimal(18,2) NULL,
    Status varchar(20) NULL,
    TransDate varchar(20) NULL,
    -- yyyyMMddHHmmssfff
    DateModified varchar(17) NULL
)
GO
CREATE TABLE SysPayments (
    id int IDENTITY(1,1) PRIMARY KEY,
    CreditAccountName nvarchar(100) NULL,
    CreditAccountNbr nvarchar(50) NULL,
    DebitAccountName nvarchar(100) NULL,
    DebitAccountNbr nvarchar(50) NULL,
    Interval_From varchar(17) NULL,
    Interval_To varchar(17) NULL,
    MapToTrans nvarchar(max) NULL,
    PaymentDate varchar(17) NULL,
    PaymentDetails nvarchar(max) NULL,
    Status varchar(20) NULL,
    TotalAmount decimal(18,2) NULL,
    TotalCharges decimal(18,2) NULL,
    TranCharges_JSON nvarchar(max) NULL,
    Type varchar(50) NULL,
    Comments nvarchar(500) NULL,
    -- yyyyMMddHHmmssfff
    DateCreated varchar(17) NULL,
    DateTreated varchar(17) NULL
)
GO
CREATE TABLE SystemIDs (
    -- One row: the counter every new TranID is taken from.
    id int IDENTITY(1,1) PRIMARY KEY,
    LastTransactionID int NOT NULL DEFAULT 0
)
GO
CREATE TABLE so_history (
    -- Standing order runs; MapToTrans holds the TranSimIDs of the run as one text.
    id int IDENTITY(1,1) PRIMARY KEY,
    SOUniqueNumber nvarchar(50) NOT NULL,
    MapToTrans nvarchar(max) NULL,
    isExecuted bit NULL
)
GO
CREATE TABLE User_AllowList (
    -- MobileNo holds the AES ciphertext of the number.
    id int IDENTITY(1,1) PRIMARY KEY,
    MobileNo nvarchar(256) NOT NULL
)
GO
CREATE TABLE External_Payments (
    id int IDENTITY(1,1) PRIMARY KEY,
    PaymentId varchar(50) NOT NULL,
    PaymentStatus varchar(50) NULL,
    MapToTrans varchar(50) NULL,
    -- yyyyMMddHHmmssfff
    DateModified varchar(17) NULL
)
GO
CREATE TABLE api_payment_requests (
    id int IDENTITY(1,1) PRIMARY KEY,
    PaymentId varchar(50) NOT NULL,
    TranSimID varchar(20) NULL,
    Status varchar(50) NULL
)
GO
CREATE TABLE API_Cashout_Payment_Requests (
    id int IDENTITY(1,1) PRIMARY KEY,
    TranSimID varchar(20) NOT NULL,
    InstantCashID varchar(50) NULL,
    InstantCashStatus int NULL,
    WithdrawalWithin int NULL
)
GO
CREATE TABLE psd2_banks (
    -- id matches SysAccounts.BankId; ispsd2 is compared with the integer 1, so it is an int.
    id varchar(20) PRIMARY KEY NOT NULL,
    ispsd2 int NOT NULL DEFAULT 0
)
GO
CREATE TABLE REC_Config (
    -- The newest row (highest id) is the one read.
    id int IDENTITY(1,1) PRIMARY KEY,
    srv_MsTimeDelay int NULL,
    -- yyyyMMddHHmmss
    dateCreated varchar(14) NULL,
    dateTreated varchar(14) NULL,
    cashIN_HoursToExpiry int NULL,
    extTrsf_HoursToExpiry int NULL,
    walletToExit_DaysToExpiry int NULL,
    srv_minutesToNotifyMaintenance int NULL,
    srv_autoSwitch bit NULL,
    extCashInLimitExceeded_DaysToExpiry int NULL,
    sendSMSToReceiver bit NULL,
    limitExceeded_HoursToRemind int NULL
)
GO
CREATE TABLE REC_SrvDetails (
    -- One row per installed instance of the service, for the failover between them.
    id int IDENTITY(1,1) PRIMARY KEY,
    srv_name nvarchar(50) NOT NULL,
    srv_status varchar(10) NULL,
    -- yyyyMMddHHmmssfff, or empty
    srv_dateCreated varchar(17) NULL,
    srv_dateProcessed varchar(17) NULL,
    srv_TreatedBy int NULL,
    priority int NULL,
    isProduction bit NULL
)
GO
CREATE TABLE JCCPay_Config (
    -- Read ordered by its first column, so id comes first.
    id int IDENTITY(1,1) PRIMARY KEY,
    MerchantID varchar(50) NULL,
    AcquiererId varchar(50) NULL,
    Password nvarchar(256) NULL,
    RecDay varchar(20) NULL,
    RecTime varchar(20) NULL,
    -- yyyyMMdd
    LastRecDateFrom varchar(8) NULL,
    LastRecDateTo varchar(8) NULL,
    PaymentInterval int NULL
)
GO
CREATE TABLE SysConfig (
    -- Only the columns this service reads; it expects one row.
    ID int IDENTITY(1,1) PRIMARY KEY,
    TranSimulationTimeMinutely smallint NOT NULL,
    MaxInwardTranSimulationTimeMinutely smallint NULL,
    mobileNbrsToAlert nvarchar(500) NULL
)
GO
CREATE TABLE SMS_Config (
    -- SMSPassword is AES ciphertext.
    ID int IDENTITY(1,1) PRIMARY KEY,
    SMSSender nvarchar(500) NULL,
    SMSUsername nvarchar(100) NULL,
    SMSPassword nvarchar(256) NULL,
    SMSSenderID nvarchar(20) NULL
)
GO
CREATE TABLE Utilities (
    -- A row with isProduction set is read under the key PRODUCTION_ + utilityKey.
    id int IDENTITY(1,1) PRIMARY KEY,
    utilityKey nvarchar(100) NOT NULL,
    utilityValue nvarchar(max) NULL,
    isProduction bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE REC_API_Tokens (
    -- expires_in is the absolute expiry as yyyyMMddHHmmssfff, compared as text.
    id int IDENTITY(1,1) PRIMARY KEY,
    token_type nvarchar(50) NULL,
    access_token nvarchar(max) NULL,
    expires_in varchar(17) NULL,
    scope nvarchar(500) NULL,
    refresh_Token nvarchar(max) NULL,
    DateCreated varchar(17) NULL,
    refresh_token_expires_in nvarchar(50) NULL,
    consented_on nvarchar(50) NULL
)
GO
CREATE PROCEDURE GetReconciliationTranHistory
AS
BEGIN
    -- Every leg of each operation still to be worked on: the operation's original leg (its lowest
    -- TranID) is a WalletToPhone, WalletToCash, WalletToExternal or AccountToWallet leg in status
    -- APPROVED (or PENDING for AccountToWallet), and the operation has one leg only or a leg not yet
    -- reconciled (isReconciled other than 1).
    SELECT t.*
    FROM Transactions t
    WHERE t.TranSimID IN (
        SELECT o.TranSimID
        FROM Transactions o
        WHERE o.TranID = (SELECT MIN(f.TranID) FROM Transactions f WHERE f.TranSimID = o.TranSimID)
          AND ((o.Type IN ('WalletToPhone', 'WalletToCash', 'WalletToExternal', 'AccountToWallet') AND o.Status = 'APPROVED')
               OR (o.Type = 'AccountToWallet' AND o.Status = 'PENDING'))
          AND ((SELECT COUNT(*) FROM Transactions c WHERE c.TranSimID = o.TranSimID) = 1
               OR EXISTS (SELECT u.ID FROM Transactions u
                          WHERE u.TranSimID = o.TranSimID AND (u.isReconciled IS NULL OR u.isReconciled <> 1))))
    ORDER BY t.TranSimID, t.TranID;
END
GO
CREATE PROCEDURE GetCreditLimit
    @StatusApproved nvarchar(20),
    @UserID int,
    @timestampTreated nvarchar(15)
AS
BEGIN
    -- The approved credits of a user's wallet treated after @timestampTreated (yyMMddHHmmssfff, compared
    -- as text): legs of a ...ToWallet type (GLToWallet, AccountToWallet, GULToWallet, CardToWallet,
    -- InvitationToWallet, WalletToWallet) received by @UserID, leaving out those whose operation holds
    -- a reversal leg of the same type.
    SELECT t.TranID, t.TranSimID, t.Type, t.Status, t.Amount, t.CrAmount, t.TimeStampTreated
    FROM Transactions t
    WHERE t.ReceiverID = @UserID
      AND t.Status = @StatusApproved
      AND right(t.Type, 8) = 'ToWallet'
      AND t.TimeStampTreated > @timestampTreated
      AND NOT EXISTS (SELECT r.ID FROM Transactions r
                      WHERE r.TranSimID = t.TranSimID AND r.Type = t.Type AND r.Status = 'REVERSED')
    ORDER BY t.TimeStampTreated DESC;
END
GO
CREATE PROCEDURE GetUserBalance
    @StatusApproved nvarchar(20),
    @UserID int
AS
BEGIN
    -- Two rows, always in this order, each with one column Balance:
    -- row 1, the available balance: UserBalance + Rec_CrBalance - Rec_DrBalance of the user (0 without
    -- a User_Balance row);
    -- row 2, the held balance: the amounts of the legs to the user held back by a limit check
    -- (isReconciled = 2) in status @StatusApproved, or PENDING (an AccountToWallet waiting for approval).
    SELECT COALESCE(SUM(b.UserBalance + b.Rec_CrBalance - b.Rec_DrBalance), 0) AS Balance, 1 AS BalanceRow
    FROM User_Balance b
    WHERE b.UserID = @UserID
    UNION ALL
    SELECT COALESCE(SUM(t.Amount), 0) AS Balance, 2 AS BalanceRow
    FROM Transactions t
    WHERE t.ReceiverID = @UserID
      AND t.isReconciled = 2
      AND t.Status IN (@StatusApproved, 'PENDING')
    ORDER BY BalanceRow;
END
GO
CREATE PROCEDURE reconcileSO
    @TranSimIDS nvarchar(max)
AS
BEGIN
    -- Reconciles the MerchantToIXRIRIO legs of a standing order run. @TranSimIDS is one TranSimID, or
    -- several separated by commas. The legs concerned are the listed MerchantToIXRIRIO legs in status APPROVED not yet
    -- reconciled; their amounts move from the GL account to the IXRIRIO account (both found through
    -- the GLDescription/GLAccountNo and IXRIRIODescription/IXRIRIOAccountNo rows of Utilities), the
    -- legs are marked reconciled, and the so_history row whose MapToTrans is @TranSimIDS is marked
    -- executed.
    -- The result, read first, is one row holding the IXRIRIO account balance once the amounts are in
    -- it; there is no row when no leg is to be reconciled or an account is missing, and the caller then
    -- rolls everything back. The writes follow the result, in the caller's transaction.
    SELECT s.Balance + SUM(t.Amount) AS Balance
    FROM SysAccounts s
    INNER JOIN Transactions t
        ON t.Type = 'MerchantToIXRIRIO'
        AND t.Status = 'APPROVED'
        AND (t.isReconciled IS NULL OR t.isReconciled <> 1)
        AND ',' + @TranSimIDS + ',' LIKE '%,' + cast(t.TranSimID as nvarchar(20)) + ',%'
    WHERE s.Description = (SELECT TOP 1 u.utilityValue FROM Utilities u WHERE u.utilityKey = 'IXRIRIODescription' AND u.isProduction = 'False')
      AND s.AccountNo = (SELECT TOP 1 u.utilityValue FROM Utilities u WHERE u.utilityKey = 'IXRIRIOAccountNo' AND u.isProduction = 'False')
      AND EXISTS (SELECT g.ID FROM SysAccounts g
                  WHERE g.Description = (SELECT TOP 1 u.utilityValue FROM Utilities u WHERE u.utilityKey = 'GLDescription' AND u.isProduction = 'False')
                    AND g.AccountNo = (SELECT TOP 1 u.utilityValue FROM Utilities u WHERE u.utilityKey = 'GLAccountNo' AND u.isProduction = 'False'))
    GROUP BY s.ID, s.Balance;

    UPDATE SysAccounts
    SET Balance = Balance - COALESCE((
            SELECT SUM(t.Amount) FROM Transactions t
            WHERE t.Type = 'MerchantToIXRIRIO'
              AND t.Status = 'APPROVED'
              AND (t.isReconciled IS NULL OR t.isReconciled <> 1)
              AND ',' + @TranSimIDS + ',' LIKE '%,' + cast(t.TranSimID as nvarchar(20)) + ',%'), 0),
        DateChanged = format(getdate(), 'yyMMddHHmmssfff')
    WHERE Description = (SELECT TOP 1 u.utilityValue FROM Utilities u WHERE u.utilityKey = 'GLDescription' AND u.isProduction = 'False')
      AND AccountNo = (SELECT TOP 1 u.utilityValue FROM Utilities u WHERE u.utilityKey = 'GLAccountNo' AND u.isProduction = 'False');

    UPDATE SysAccounts
    SET Balance = Balance + COALESCE((
            SELECT SUM(t.Amount) FROM Transactions t
            WHERE t.Type = 'MerchantToIXRIRIO'
              AND t.Status = 'APPROVED'
              AND (t.isReconciled IS NULL OR t.isReconciled <> 1)
              AND ',' + @TranSimIDS + ',' LIKE '%,' + cast(t.TranSimID as nvarchar(20)) + ',%'), 0),
        DateChanged = format(getdate(), 'yyMMddHHmmssfff')
    WHERE Description = (SELECT TOP 1 u.utilityValue FROM Utilities u WHERE u.utilityKey = 'IXRIRIODescription' AND u.isProduction = 'False')
      AND AccountNo = (SELECT TOP 1 u.utilityValue FROM Utilities u WHERE u.utilityKey = 'IXRIRIOAccountNo' AND u.isProduction = 'False');

    UPDATE Transactions
    SET isReconciled = 1
    WHERE Type = 'MerchantToIXRIRIO'
      AND Status = 'APPROVED'
      AND (isReconciled IS NULL OR isReconciled <> 1)
      AND ',' + @TranSimIDS + ',' LIKE '%,' + cast(TranSimID as nvarchar(20)) + ',%';

    UPDATE so_history
    SET isExecuted = 'True'
    WHERE MapToTrans = @TranSimIDS;
END
GO
CREATE PROCEDURE GetJCCTransactionsFL
    @DateFrom nvarchar(8),
    @DateTo nvarchar(8)
AS
BEGIN
    -- The first legs of card top-ups (CardToWallet) created between @DateFrom and @DateTo (yyyyMMdd,
    -- both included; the leg's TimeStampCreated is yyMMddHHmmssfff) whose operation has no
    -- IXRIRIOToGL leg yet.
    SELECT t.*
    FROM Transactions t
    WHERE t.Type = 'CardToWallet'
      AND '20' + left(t.TimeStampCreated, 6) >= @DateFrom
      AND '20' + left(t.TimeStampCreated, 6) <= @DateTo
      AND t.TranSimID NOT IN (SELECT g.TranSimID FROM Transactions g WHERE g.Type = 'IXRIRIOToGL')
    ORDER BY t.TranSimID, t.TranID;
END
GO
CREATE PROCEDURE GetJCCTempTransactions
    @DateFrom nvarchar(8),
    @DateTo nvarchar(8)
AS
BEGIN
    -- The staged card acquirer rows whose TransDate (starting with yyyyMMdd) lies between @DateFrom and
    -- @DateTo (yyyyMMdd, both included) and which are not yet RECONCILED.
    SELECT j.id AS ID, j.CardNumber, j.Mnemonic, j.TransAmount, j.MSC, j.NetAmount, j.Status, j.TransDate
    FROM JCC_Temp_Reconciliation j
    WHERE left(j.TransDate, 8) >= @DateFrom
      AND left(j.TransDate, 8) <= @DateTo
      AND (j.Status IS NULL OR j.Status <> 'RECONCILED')
    ORDER BY j.id;
END
GO
INSERT INTO REC_Config (srv_MsTimeDelay, dateCreated, dateTreated, cashIN_HoursToExpiry, extTrsf_HoursToExpiry, walletToExit_DaysToExpiry, srv_minutesToNotifyMaintenance, srv_autoSwitch, extCashInLimitExceeded_DaysToExpiry, sendSMSToReceiver, limitExceeded_HoursToRemind) VALUES (10000, '20261201000000', '20261201000000', 24, 24, 7, 15, 'True', 7, 'False', 24);
INSERT INTO SysConfig (TranSimulationTimeMinutely, MaxInwardTranSimulationTimeMinutely, mobileNbrsToAlert) VALUES (5, 30, '');
INSERT INTO SMS_Config (SMSSender, SMSUsername, SMSPassword, SMSSenderID) VALUES ('http://127.0.0.1:8085/sms', 'reconciliation', 'JxpU6tXpTgO+Pg0/5wJA4Q==', 'IXRIRIO');
INSERT INTO JCCPay_Config (MerchantID, AcquiererId, Password, RecDay, RecTime, LastRecDateFrom, LastRecDateTo, PaymentInterval) VALUES ('MERCHANT01', 'ACQ01', 'jcc-password', '1', '0200', '20261201', '20261207', 7);
INSERT INTO REC_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority, isProduction) VALUES ('REC_SRV_01', 'ON', '20261201000000000', '', 0, 1, 'False');
INSERT INTO SystemIDs (LastTransactionID) VALUES (1000);
INSERT INTO psd2_banks (id, ispsd2) VALUES ('BANK01', 1);
INSERT INTO psd2_banks (id, ispsd2) VALUES ('BANK02', 1);
GO
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('talvirioBankApiURI', 'http://127.0.0.1:8085/bank', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('client_id', 'reconciliation-client', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('client_secret', 'reconciliation+secret', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('grant_type', 'password', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('scope', 'accounts', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('username', 'reconciliation', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('password', 'bank-password', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('POSTToken', '/oauth/token', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GETAccountDetails', '/accounts/details', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GETAccountTransactions', '/accounts/transactions', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GETInstantCashDetails', '/instantcash', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GETPayment', '/payments', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('JCCQueryServiceURL', 'http://127.0.0.1:8085/jcc', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('PushNotificationURL', 'http://127.0.0.1:8085/push', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('talvirioBankApiURI', 'http://127.0.0.1:8085/bank', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('client_id', 'reconciliation-client', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('client_secret', 'reconciliation+secret', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('grant_type', 'password', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('scope', 'accounts', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('username', 'reconciliation', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('password', 'bank-password', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('POSTToken', '/oauth/token', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GETAccountDetails', '/accounts/details', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GETAccountTransactions', '/accounts/transactions', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GETInstantCashDetails', '/instantcash', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GETPayment', '/payments', 'True');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('JCCQueryServiceURL', 'http://127.0.0.1:8085/jcc', 'True');
GO
-- The ledger accounts the service posts to: each Description/AccountNo pair below is also a
-- SysAccounts row.
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GLDescription', 'GL Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GLAccountNo', 'GL00001', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('JCCGLDescription', 'JCC GL Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('JCCGLAccountNo', 'JCCGL00001', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('IXRIRIODescription', 'IXRIRIO Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('IXRIRIOAccountNo', 'IXR00001', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('OnlineIXRIRIODescription', 'IXRIRIO Online Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GULDescription', 'GUL Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('GULAccountNo', 'GUL00001', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('VeltavelDescription', 'Veltavel Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('VeltavelAccountNo', 'VEL00001', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('InvitationDescription', 'Invitation Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('InvitationAccountNo', 'INV00001', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('LoyaltyPointsDescription', 'Loyalty Points Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('LoyaltyPointsAccountNo', 'LOY00001', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('ChargesDescription', 'Charges Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('ChargesAccountNo', 'CHG00001', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('CashBackDescription', 'CashBack Account', 'False');
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES ('CashBackAccountNo', 'CBK00001', 'False');
GO
-- Every account starts at 100000.00. The online wallet row shares IXRIRIOAccountNo; the PSD2 bank
-- rows carry BankId (psd2_banks.id). The bank names hold ASTRO and BOC, the words the message
-- texts look for.
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('GL Account', 'GL00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('JCC GL Account', 'JCCGL00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('IXRIRIO Account', 'IXR00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('IXRIRIO Online Account', 'IXR00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('GUL Account', 'GUL00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('Veltavel Account', 'VEL00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('Invitation Account', 'INV00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('Loyalty Points Account', 'LOY00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('Charges Account', 'CHG00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('CashBack Account', 'CBK00001', 100000.00, 'active', '261201000000000', NULL);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('ASTRO PSD2 Bank', 'BANK01ACC0001', 100000.00, 'active', '261201000000000', 'BANK01');
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged, BankId) VALUES ('BOC PSD2 Bank', 'BANK02ACC0001', 100000.00, 'active', '261201000000000', 'BANK02');
GO
