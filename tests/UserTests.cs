/*
 * Covers Global's wallet, balance, limit, user look-up, mobile formatting, dynamic text and inbox
 * calls against rows seeded in the main database. Each test runs between two Dispose calls, one
 * from the constructor and one from xUnit, so rows left by a failed earlier run cannot affect it.
 * Helpers insert users, wallets, cash-out legs, mobile configuration and dynamic texts with fixed
 * limits and names, and each test varies only the values it checks. The final test breaks the
 * connection string to record the value each call returns when the database cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AESEncryptDecrypt;
using ReconciliationService;
using ReconciliationService.Model;
using Xunit;

namespace tests
{
    /// <summary>
    /// Limits, user look-ups and user messages through Global, against the SQL Server stand-in
    /// (users 7300-7399). Stored mobile and user numbers are encrypted under the key of the look-up.
    /// </summary>
    public class UserTests : IDisposable
    {
        /// <summary>
        /// AddMobilesConfig stores this number encrypted in user_allowlist; FormatMobile returns it
        /// unchanged, and Dispose deletes it by that encrypted form.
        /// </summary>
        private const string Allowed = "+1 555 0173";
        private readonly Global global = Db.Global;
        private readonly AESEncDecryption aes = new AESEncDecryption();

        public UserTests()
        {
            // Clears anything left over before the test runs; xUnit calls Dispose again after the
            // test.
            Dispose();
        }

        /// <summary>
        /// Before and after each test, removes the rows these tests add: users 7300-7399 and their
        /// legs, the UserTests texts, the UT7311 accounts, area code 73 and the allowed number.
        /// </summary>
        public void Dispose()
        {
            // The allow-list row is matched by its encrypted value, because that is how it is
            // stored; the C-collated like removes every dynamictext event whose name begins with
            // UserTests.
            Db.Scalar(Db.Main, "delete from user_master where userid between 7300 and 7399; delete from user_lite where userid between 7300 and 7399; "
                + "delete from user_balance where userid between 7300 and 7399; delete from wallets where userid between 7300 and 7399; delete from user_inbox where userid between 7300 and 7399; "
                + "delete from transactions where receiverid between 7300 and 7399 or senderid between 7300 and 7399; delete from dynamictext where event collate \"C\" like 'UserTests%'; "
                + "delete from sysaccounts where accountno = 'UT7311'; delete from mobilesconfig where areacode = 73; delete from user_allowlist where mobileno = @p0", aes.AesEncryptString(Allowed, "YOUR_AES_KEY_HERE"));
        }

        /// <summary>
        /// A user with a lite row and a balance row; mobile and number are stored as given (encrypted).
        /// </summary>
        private static void AddUser(int userID, string mobileNo = null, string userNumber = null, decimal balance = 0)
        {
            // Every user gets the same name, model, token, islatintext 1 and ismbuser 1, plus a
            // user_lite row with gender F, which getUserDetailsByUserID needs in order to find the
            // user.
            Db.Scalar(Db.Main, "insert into user_master (userid, fname, lname, mobileno, model, token, islatintext, ismbuser) values (@p0, 'Ana', 'Lopez', @p1, 'iPhone 15', 'token-a', 1, 1); "
                + "insert into user_lite (userid, gender) values (@p0, 'F'); insert into user_balance (userid, usernumber, userbalance) values (@p0, @p2, @p3)", userID, mobileNo, userNumber, balance);
        }

        private static void AddWallet(int userID, string number, string status, decimal monthly = 0)
        {
            // Limits are fixed at 500 maximum balance, 300 weekly, 200 daily and 100 cash-out;
            // only the monthly received limit varies between tests.
            Db.Scalar(Db.Main, "insert into wallets (userid, number, type, status, maxbalanceamount, maxmonthlyamountreceived, maxweeklyamountreceived, maxdailyamountreceived, maxcashoutamount) "
                + "values (@p0, @p1, 'full', @p2, 500, @p3, 300, 200, 100)", userID, number, status, monthly);
        }

        private static string Stamp(DateTime time)
        {
            // Two-digit year down to milliseconds, 15 digits in all, the same form that
            // sysaccounts.datechanged is parsed from below.
            return time.ToString("yyMMddHHmmssfff");
        }

        /// <summary>
        /// A WalletToCash leg sent by the user, with a GLToIXRIRIO partner leg in partnerStatus if given.
        /// </summary>
        private static void CashOut(int userID, decimal amount, string status, DateTime created, string partnerStatus = null)
        {
            // The leg is created without a user, and the update afterwards sets senderid on every
            // row that shares its transimid.
            long tranSimID = Db.AddLeg("WalletToCash", status, 1, amount, 0, null, 0, Stamp(created));
            if (partnerStatus != null)
            {
                Db.AddLeg("GLToIXRIRIO", partnerStatus, 1, amount, 0, null, tranSimID, Stamp(created));
            }
            Db.Scalar(Db.Main, "update transactions set senderid = @p0 where transimid = @p1", userID, tranSimID);
        }

        private void AddMobilesConfig()
        {
            // International code 357, area 73 and six-digit local numbers are what FormatMobile
            // uses to complete 73 followed by 730700.
            Db.Scalar(Db.Main, "insert into mobilesconfig (internationalcode, areacode, mobilelength) values (357, 73, 6); insert into user_allowlist (mobileno) values (@p0)", aes.AesEncryptString(Allowed, "YOUR_AES_KEY_HERE"));
        }

        [Fact]
        public void WalletIsFoundByUserIDOrByItsNumber()
        {
            AddWallet(7300, "WAL7300", "ACTIVE", 400);
            AddWallet(7300, "OLD7300", "CLOSED");

            // Only the ACTIVE wallet comes back; the user's CLOSED wallet is ignored.
            Wallet wallet = global.getUserWalletByUserIDOrIBAN(7300);
            Assert.Equal(new object[] { 7300, "WAL7300", "full", 500m, 400m, 300m, 200m, 100m },
                new object[] { wallet.UserID, wallet.Number, wallet.Type, wallet.MaxBalanceAmount, wallet.MaxMonthlyAmountReceived, wallet.MaxWeeklyAmountReceived, wallet.MaxDailyAmountReceived, wallet.MaxCashoutAmount });
            // With userID 0 the wallet number is used as the key instead.
            Assert.Equal(7300, global.getUserWalletByUserIDOrIBAN(0, "WAL7300").UserID);
            Assert.Equal("WAL7300", global.getWalletIBANByUserID(7300));
        }

        [Fact]
        public void NoActiveWalletGivesNullOrAnEmptyNumber()
        {
            AddWallet(7301, "OLD7301", "CLOSED");

            // A closed wallet is not found by id, by number, or by id with a null number, and
            // getWalletIBANByUserID gives an empty string rather than null.
            Assert.Null(global.getUserWalletByUserIDOrIBAN(7301));
            Assert.Null(global.getUserWalletByUserIDOrIBAN(0, "OLD7301"));
            Assert.Null(global.getUserWalletByUserIDOrIBAN(7301, null));
            Assert.Equal("", global.getWalletIBANByUserID(7301));
        }

        [Fact]
        public void BalanceAddsTheHeldLegsWhenAsked()
        {
            AddUser(7302, balance: 100m);
            Db.Scalar(Db.Main, "update user_balance set rec_crbalance = 30, rec_drbalance = 5 where userid = 7302");
            Db.AddLeg("GLToWallet", "PENDING", 2, 25m, 7302);
            Db.AddLeg("GLToWallet", "APPROVED", 1, 1000m, 7302);

            // Without held legs the balance is 100 + 30 − 5 = 125.00; with them, the PENDING leg
            // marked isreconciled 2 adds 25 to make 150.00, and the APPROVED 1000 leg counts in
            // neither case.
            Assert.Equal("125.00", global.getUserBalance(7302, false));
            Assert.Equal("150.00", global.getUserBalance(7302, true));
        }

        [Fact]
        public void CreditsOfTheLastYearFeedTheLimitCheck()
        {
            AddWallet(7303, "WAL7303", "ACTIVE", 100);
            Db.AddLeg("GLToWallet", "APPROVED", 1, 60m, 7303);
            Db.AddLeg("CardToWallet", "APPROVED", 1, 30m, 7303, null, 0, Stamp(DateTime.Now.AddDays(-3)));
            Db.AddLeg("CardToWallet", "APPROVED", 1, 500m, 7303, null, 0, Stamp(DateTime.Now.AddYears(-2)));
            Db.AddLeg("GLToWallet", "PENDING", 0, 40m, 7303);

            // Only the approved credits from the last year come back, 60 and 30; the two-year-old
            // 500 and the pending 40 are left out.
            List<Transaction> credits = global.getCreditTransactionsByUserID(7303);
            Assert.Equal(new[] { 30m, 60m }, credits.Select(t => t.CrAmount).OrderBy(a => a));
            Wallet wallet = global.getUserWalletByUserIDOrIBAN(7303);
            // With both credits counted, 60 + 30 + 11 = 101, which is over the wallet's monthly
            // maximum of 100.
            Assert.Equal("monthly limit exceeded", global.CheckCreditLimits(credits, 11m, wallet));
            // A user with no legs gives an empty list; null appears only when the database fails
            // (see the last test).
            Assert.Empty(global.getCreditTransactionsByUserID(7399));
        }

        [Fact]
        public void LiteCashOutCountsEveryApprovedCashOut()
        {
            CashOut(7304, 40m, "APPROVED", DateTime.Now.AddDays(-30));
            CashOut(7304, 30m, "APPROVED", DateTime.Now, "APPROVED");
            CashOut(7304, 50m, "APPROVED", DateTime.Now, "PENDING");
            CashOut(7304, 20m, "PENDING", DateTime.Now);
            // Type 'Lite ' has a trailing space and still takes the Lite branch.
            Wallet wallet = new Wallet { UserID = 7304, Type = "Lite ", MaxCashoutAmount = 85m };

            // Counted are the 40 with no partner and the 30 whose partner is APPROVED, while the
            // 50 with a PENDING partner and the PENDING 20 are not: 40 + 30 + 15 = 85 passes at a
            // limit of 85 and fails at 84.99, and the message carries the requested 15.
            Assert.Equal("", global.validateCashOut(wallet, 15m, Db.NewTranSimID()));
            wallet.MaxCashoutAmount = 84.99m;
            Assert.Equal("Lite Wallet-TotalCashoutAmounts : 15", global.validateCashOut(wallet, 15m, Db.NewTranSimID()));
        }

        [Fact]
        public void UpgradedCashOutCountsTheDayBeforeTheTransaction()
        {
            CashOut(7305, 40m, "APPROVED", DateTime.Now.AddHours(-23));
            CashOut(7305, 100m, "APPROVED", DateTime.Now.AddHours(-25));
            Wallet wallet = new Wallet { UserID = 7305, Type = "full", MaxCashoutAmount = 50m };

            // Only the 40 from 23 hours ago falls inside the window: 40 + 10 = 50 passes at a
            // limit of 50 and fails at 49, while the 100 from 25 hours ago is ignored; a null Type
            // gives "error".
            Assert.Equal("", global.validateCashOut(wallet, 10m, Db.NewTranSimID()));
            wallet.MaxCashoutAmount = 49m;
            Assert.Equal("Upgraded Wallet-TotalCashoutAmounts since 24 hours: 10", global.validateCashOut(wallet, 10m, Db.NewTranSimID()));
            wallet.Type = null;
            Assert.Equal("error", global.validateCashOut(wallet, 10m, Db.NewTranSimID()));
        }

        [Fact]
        public void UserIsFoundByIDWithItsMobileDecrypted()
        {
            // The mobile is stored encrypted, and the look-up returns it decrypted.
            AddUser(7306, aes.AesEncryptString("35773730600", "<MOBILE_ENCRYPTION_KEY>"));
            User_Master user = global.getUserDetailsByUserID(7306);
            Assert.Equal(new object[] { 7306, "Ana", "Lopez", "35773730600", "iPhone 15", "token-a", 1, "F", 1 },
                new object[] { user.UserID, user.Fname, user.Lname, user.MobileNo, user.Model, user.Token, user.isLatinText, user.Gender, user.isMBUser });

            Db.Scalar(Db.Main, "update user_master set mobileno = null where userid = 7306");
            // A null stored mobile comes back as an empty string, but a user without a user_lite
            // row is not found at all.
            Assert.Equal("", global.getUserDetailsByUserID(7306).MobileNo);
            Db.Scalar(Db.Main, "delete from user_lite where userid = 7306");
            Assert.Null(global.getUserDetailsByUserID(7306));
        }

        [Fact]
        public void MobileIsCompletedFromItsConfigOrKeptWhenAllowed()
        {
            AddMobilesConfig();
            Assert.Contains(global.getMobilesConfigs(), c => c.InternationalCode == 357 && c.AreaCode == 73 && c.MobileLength == 6);
            // From 0073 730 700 the digits 0073730700 lose their 00, leaving area 73 and the
            // six-digit 730700, and 357 is prefixed; the +357 form yields the same 35773730700.
            Assert.Equal("35773730700", global.FormatMobile("0073 730 700"));
            Assert.Equal("35773730700", global.FormatMobile("+357 73 730700"));
            // A number that matches no configured area comes back unchanged only if it is on the
            // allow list; otherwise the result is null.
            Assert.Equal(Allowed, global.FormatMobile(Allowed));
            Assert.Null(global.FormatMobile("+1 555 0199"));
            // isUserAllowed compares against the stored encrypted form, so the plain number gives
            // "false".
            Assert.Equal("true", global.isUserAllowed(aes.AesEncryptString(Allowed, "YOUR_AES_KEY_HERE")));
            Assert.Equal("false", global.isUserAllowed(Allowed));
        }

        [Fact]
        public void MobileWithoutDigitsOrMobilesConfigIsNull()
        {
            // Text without digits gives null, and with mobilesconfig emptied by Dispose
            // getMobilesConfigs returns null, so the 0073 input that succeeded above now fails
            // too.
            Assert.Null(global.FormatMobile("call me"));
            Assert.Null(global.getMobilesConfigs());
            Assert.Null(global.FormatMobile("0073 730 700"));
        }

        [Fact]
        public void UserIsFoundByIdentifierAsMobileOrUserNumber()
        {
            AddUser(7307, aes.AesEncryptString("35773730700", "<MOBILE_ENCRYPTION_KEY>"));
            AddUser(7308, null, aes.AesEncryptString("UN7308", "<USER_NUMBER_ENCRYPTION_KEY>"));
            AddMobilesConfig();

            // The identifier is first formatted as a mobile (0073730700 becomes 35773730700) and
            // compared with decrypted mobiles; " un7308 " shows that a user number is trimmed and
            // matched without regard to case.
            User_Master user = global.getUserDetailsByIdentifier("0073730700");
            Assert.Equal(new object[] { 7307, "35773730700", "Lopez", 1 }, new object[] { user.UserID, user.MobileNo, user.Lname, user.isLatinText });
            Assert.Equal(7308, global.getUserDetailsByIdentifier(" un7308 ").UserID);
            Assert.Null(global.getUserDetailsByIdentifier("UN7399"));
            Assert.Null(global.getUserDetailsByIdentifier(null));
        }

        [Fact]
        public void AccountNumberGivesIDNameAndStoredMobile()
        {
            string mobile = aes.AesEncryptString("35773730900", "<MOBILE_NUMBER_AES_KEY>"), number = aes.AesEncryptString("AC7309", "<ACCOUNT_NUMBER_AES_KEY>");
            AddUser(7309, mobile, number);

            // The result is id, full name and the stored encrypted mobile joined by @#$%; the
            // plain account number matches without regard to case, true means the argument is
            // already encrypted, and no match gives "".
            Assert.Equal("7309@#$%Ana Lopez@#$%" + mobile, global.getUserDetailsByAccountNumber("ac7309"));
            Assert.Equal("7309@#$%Ana Lopez@#$%" + mobile, global.getUserDetailsByAccountNumber(number, true));
            Assert.Equal("", global.getUserDetailsByAccountNumber("AC7399"));
        }

        [Fact]
        public void MobileNumberGivesIDNameAndStoredUserNumber()
        {
            string mobile = aes.AesEncryptString("35773731000", "<MOBILE_NUMBER_AES_KEY>"), number = aes.AesEncryptString("AC7310", "<ACCOUNT_NUMBER_AES_KEY>");
            AddUser(7310, mobile, number);

            // The mobile is trimmed before matching, the stored encrypted user number is returned
            // in the third field, and no match gives "".
            Assert.Equal("7310@#$%Ana Lopez@#$%" + number, global.getUserDetailsByMobileNumber(" 35773731000 "));
            Assert.Equal("", global.getUserDetailsByMobileNumber("35773731099"));
        }

        [Fact]
        public void SysAccountsAreTheActiveOnes()
        {
            Db.Scalar(Db.Main, "insert into sysaccounts (description, accountno, balance, status, datechanged) values ('UserTests open', 'UT7311', 12.34, 'active', '261214093000000'), ('UserTests closed', 'UT7311', 1, 'closed', '261214093000000')");
            // Both rows share the account number, but only the active one is returned, with
            // datechanged parsed from the yyMMddHHmmssfff form.
            SysAccount account = global.getSysAccounts().Single(a => a.AccountNo == "UT7311");
            Assert.Equal(new object[] { "UserTests open", 12.34m, new DateTime(2026, 12, 14, 9, 30, 0) }, new object[] { account.Description, account.Balance, account.DateChanged });

            // A datechanged value not in that form makes the whole call return null.
            Db.Scalar(Db.Main, "update sysaccounts set datechanged = '2026-12-14' where accountno = 'UT7311'");
            Assert.Null(global.getSysAccounts());
        }

        /// <summary>
        /// DynamicText rows of one event: function, IsLatin, text, function, ...
        /// </summary>
        private static void Texts(string eventName, params object[] rows)
        {
            // The arguments are consumed three at a time, so each row needs all three values.
            for (int i = 0; i < rows.Length; i += 3)
            {
                Db.Scalar(Db.Main, "insert into dynamictext (functions, event, islatin, currenttext) values (@p0, @p1, @p2, @p3)", rows[i], eventName, rows[i + 1], rows[i + 2]);
            }
        }

        [Fact]
        public void DynamicTextTakesTheUsersScriptAndFillsItsPlaceholders()
        {
            Texts("UserTests", "approve card refill", 0, "{Name}: {Amount} {Currency} by {CardName}", "approve card refill", 1, "Latin {Name}: {Amount} EUR");
            Transaction refill = new Transaction { Amount = 1234.5m, Currency = "EUR", ReasonForTransfer = "VISA !#!4111" };

            // The function name is matched without regard to case, and isLatinText 0 picks the
            // IsLatin 0 text; {Name} becomes first and last name, 1234.5 becomes 1,234.50, EUR
            // becomes €, and {CardName} is the ReasonForTransfer part before !#!.
            Assert.Equal("Ana Lopez: 1,234.50 € by VISA", global.generateDynamicText("Approve Card Refill", "UserTests", new User_Master { Fname = "Ana", Lname = "Lopez", isLatinText = 0 }, refill));
            // isLatinText 2 picks the IsLatin 1 text, just as 1 does, and even the literal EUR
            // written in that text comes out as €.
            Assert.Equal("Latin Ana Lopez: 1,234.50 €", global.generateDynamicText("approve card refill", "UserTests", new User_Master { Fname = "Ana", Lname = "Lopez", isLatinText = 2 }, refill));
        }

        [Fact]
        public void NotifyReceiverTextIsAlwaysTheLatinOne()
        {
            Texts("UserTests", "reverse wallettophone-notifyreceiver", 0, "other script", "reverse wallettophone-notifyreceiver", 1, "{Fname} sent you money back");
            // For this function the IsLatin 1 text is used even with a null user, and {Fname} is
            // left as written.
            Assert.Equal("{Fname} sent you money back", global.generateDynamicText("Reverse WalletToPhone-NotifyReceiver", "UserTests", null, new Transaction()));
        }

        [Fact]
        public void Psd2ReminderTextsGetTheirPlaceholdersFilled()
        {
            Texts("UserTests", "reminder PSD2 refill exceeded limit - 1day", 1, "{Amount} {Currency}, {RemainingDaysToExpiry} days left",
                "reminder PSD2 refill exceeded limit - liteuser - 0day", 1, "{Amount} {Currency} expire today");
            Transaction refill = new Transaction { Amount = 50m, Currency = "EUR", TimeStampCreated = DateTime.Now.AddDays(-2) };
            User_Master user = new User_Master { isLatinText = 1 };

            // Remaining days are extCashInLimitExceeded_DaysToExpiry minus the days since
            // TimeStampCreated, which here is two.
            Assert.Equal("50.00 €, " + (global.extCashInLimitExceeded_DaysToExpiry - 2) + " days left", global.generateDynamicText("reminder PSD2 refill exceeded limit - 1day", "UserTests", user, refill));
            Assert.Equal("50.00 € expire today", global.generateDynamicText("reminder PSD2 refill exceeded limit - liteuser - 0day", "UserTests", user, refill));
        }

        [Fact]
        public void Psd2RefillTextOfAnUnknownBankHasAnEmptyBankName()
        {
            Texts("UserTests", "approve psd2 refill", 1, "{Amount} {Currency} from [{BankName}]");
            Transaction refill = new Transaction { Amount = 50m, Currency = "EUR", SenderBankID = "BANK99" };
            // A SenderBankID that matches no bank fills {BankName} with an empty string.
            Assert.Equal("50.00 € from []", global.generateDynamicText("approve psd2 refill", "UserTests", new User_Master { isLatinText = 1 }, refill));
        }

        [Fact]
        public void DynamicTextIsEmptyWithoutTemplateOrUser()
        {
            Texts("UserTests", "approve card refill", 1, "{Name}");
            Transaction refill = new Transaction { Amount = 5m, Currency = "EUR", ReasonForTransfer = "VISA" };
            // An event with no texts gives "", and for this function a null user does too, unlike
            // the notify-receiver case above.
            Assert.Equal("", global.generateDynamicText("approve card refill", "UserTests-none", new User_Master(), refill));
            Assert.Equal("", global.generateDynamicText("approve card refill", "UserTests", null, refill));
        }

        [Fact]
        public void InboxMessageIsStoredUnreadForTheUser()
        {
            // isRead true on input is not kept: the row is stored unread and not deleted, viewed
            // or archived, with generator Reconciliation and a 12-character dategenerated that
            // starts with today's yyyyMMdd.
            Assert.Equal("True", global.sendMPInbox(new UserInbox { UserID = 7316, Subject = "Refill", Body = "Your wallet was credited", isRead = true }));
            Assert.Equal(1L, Db.Count("user_inbox where userid = 7316 and subject = 'Refill' and body = 'Your wallet was credited' and not (isdeleted or isread or isviewed or isarchived) "
                + "and generator = 'Reconciliation' and left(dategenerated, 8) = @p0 and length(dategenerated) = 12", DateTime.Now.ToString("yyyyMMdd")));

            // A missing subject gives "error" and adds no row, so the count stays at one.
            Assert.Equal("error", global.sendMPInbox(new UserInbox { UserID = 7316, Body = "No subject" }));
            Assert.Equal(1L, Db.Count("user_inbox where userid = 7316"));
        }

        [Fact]
        public void FailedDatabaseGivesEachCallsErrorValue()
        {
            string conString = global.conString;
            // Port 1 makes every connection fail; each call reports this in its own way, either
            // null or "error".
            global.conString += ";Port=1";
            try
            {
                Assert.Null(global.getWalletIBANByUserID(7300));
                Assert.Equal("error", global.getUserBalance(7302, true));
                Assert.Null(global.getCreditTransactionsByUserID(7303));
                Assert.Equal("error", global.getUserDetailsByAccountNumber("AC7309"));
                Assert.Equal("error", global.getUserDetailsByMobileNumber("35773731000"));
                Assert.Equal("error", global.isUserAllowed(Allowed));
                Assert.Equal("error", global.sendMPInbox(new UserInbox { UserID = 7316, Subject = "S", Body = "B" }));
            }
            finally
            {
                // Restores the real connection string so later tests reach the database.
                global.conString = conString;
            }
        }
    }
}
