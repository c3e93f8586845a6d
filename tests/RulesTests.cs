/*
 * Checks Global's rule methods on inputs built in memory: which reconciliation action a set of
 * legs calls for, wallet credit limits against past credits, card type from a number, amount
 * formatting, and splitting a long SMS into hex parts. Leg fills only TranSimID, type, status and
 * the reconciliation flag, with TranSimID 7 by default, which is the value the action tests pass.
 */
using System;
using System.Collections.Generic;
using ReconciliationService;
using ReconciliationService.Model;
using Xunit;

namespace tests
{
    /// <summary>
    /// Rules that need no rows of their own: the reconciliation action, the credit limits, the card
    /// table, amounts and long SMS texts.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Taken from Global.getInstance rather than Db.Global, so this class does not itself run
        /// Db's setup.
        /// </summary>
        private readonly Global global = Global.getInstance();

        private static Transaction Leg(string type, string status, int isReconciled, long tranSimID = 7)
        {
            return new Transaction { TranSimID = tranSimID, Type = type, Status = status, isReconciled = isReconciled };
        }

        [Fact]
        public void OneLegActionFollowsItsReconciliationStatus()
        {
            // With one leg, the third argument selects the action: 0 gives full reconciliation, 1
            // gives transaction reconciliation, and 2 with AccountToWallet gives the max-balance
            // check. A TranSimID not among the legs gives a not-found message naming it.
            List<Transaction> legs = new List<Transaction> { Leg("WalletToCash", "APPROVED", 0) };
            Assert.Equal("Full Reconciliation Needed", global.getReconciliationAction(legs, 7, 0, "WalletToCash"));
            Assert.Equal("Transaction Reconcilation", global.getReconciliationAction(legs, 7, 1, "WalletToCash"));
            Assert.Equal("CheckMaxBalanceToReconcile", global.getReconciliationAction(legs, 7, 2, "AccountToWallet"));
            Assert.Equal("Transaction not found for TranSimID:8", global.getReconciliationAction(legs, 8, 0, "WalletToCash"));
        }

        [Fact]
        public void TwoLegActionDebitsGLOnlyWhileACounterEntryIsOpen()
        {
            // With two legs, a GL debit is asked for when the call passes 1 with WalletToPhone and
            // the second leg is still unreconciled. Once that leg is reconciled, the pair is Fully
            // Reconciled.
            List<Transaction> legs = new List<Transaction> { Leg("WalletToPhone", "APPROVED", 1), Leg("GLToWallet", "APPROVED", 0) };
            Assert.Equal("UpdateReconciliationStatusForBothLegs", global.getReconciliationAction(legs, 7, 0, "WalletToCash"));
            Assert.Equal("DebitGL-UpdateReconciliationStatusForBothLegs", global.getReconciliationAction(legs, 7, 1, "WalletToPhone"));
            legs[1].isReconciled = 1;
            Assert.Equal("Fully Reconciled", global.getReconciliationAction(legs, 7, 1, "WalletToPhone"));
        }

        [Fact]
        public void ThreeLegWalletToPhoneNeedsAllThreeLegs()
        {
            // With three legs, one GL leg is REVERSED. The GL debit is asked for while the
            // APPROVED GL leg is unreconciled. Once the REVERSED leg is also APPROVED, the method
            // reports that no three-leg set was found.
            List<Transaction> legs = new List<Transaction> { Leg("WalletToPhone", "APPROVED", 1), Leg("GLToWallet", "APPROVED", 0), Leg("GLToWallet", "REVERSED", 0) };
            Assert.Equal("DebitGL-UpdateReconciliationStatusForAllLegs", global.getReconciliationAction(legs, 7, 1, "WalletToPhone"));
            legs[1].isReconciled = 1;
            Assert.Equal("UpdateReconciliationStatusForAllLegs", global.getReconciliationAction(legs, 7, 1, "WalletToPhone"));
            legs[2].Status = "APPROVED";
            Assert.Equal("There is no 3 legs found for wallet to phone transimID : 7", global.getReconciliationAction(legs, 7, 1, "WalletToPhone"));
        }

        [Fact]
        public void CreditLimitsCountEachPastCreditInItsWindow()
        {
            // Worked numbers: past credits of 150 (10 days ago) and 300 (2 days ago) sum to 450
            // for the month, and only the 300 falls in the week. Adding 40 gives 490 and 340, both
            // within the caps. Adding 100 gives 550, over the monthly 500, while the week reaches
            // exactly 400. Adding 150 gives 450 for the week, over 400. A null list gives error.
            Wallet wallet = new Wallet { MaxMonthlyAmountReceived = 500, MaxWeeklyAmountReceived = 400 };
            List<Transaction> recent = new List<Transaction>
            {
                new Transaction { CrAmount = 150, TimeStampTreated = DateTime.Now.AddDays(-10) },
                new Transaction { CrAmount = 300, TimeStampTreated = DateTime.Now.AddDays(-2) }
            };
            Assert.Equal("", global.CheckCreditLimits(recent, 40, wallet));
            Assert.Equal("monthly limit exceeded", global.CheckCreditLimits(recent, 100, wallet));
            // A credit of this week counts for the weekly cap as well, and the new amount alone
            // for every cap.
            Assert.Equal("weekly limit exceeded", global.CheckCreditLimits(recent, 150, wallet));
            Assert.Equal("monthly limit exceeded", global.CheckCreditLimits(new List<Transaction>(), 600, wallet));
            Assert.Equal("error", global.CheckCreditLimits(null, 1, wallet));
        }

        [Fact]
        public void CardTypeIsTheFirstRowOfTheTableThatFits()
        {
            // A 14-digit number starting 36 is DINERS, and the same prefix with 16 digits is JCB.
            // Spaces inside a number make it OTHERS.
            Assert.Equal(Global.CardType.VISA, global.GetCardType("4111111111111111"));
            Assert.Equal(Global.CardType.DINERS, global.GetCardType("36123456789012"));
            Assert.Equal(Global.CardType.JCB, global.GetCardType("3612345678901234"));
            Assert.Equal(Global.CardType.OTHERS, global.GetCardType("4111 1111 1111 1111"));
        }

        [Fact]
        public void AmountsGetThousandsSeparatorsAndTwoDecimals()
        {
            // EUR keeps two decimals and truncates 12.129 to 12.12 rather than rounding it. JPY
            // drops the decimals, so 1234.56 gives 1,234.
            Assert.Equal("1,234,567.50", global.FormatAmount("1234567.5", "EUR"));
            Assert.Equal("1,234", global.FormatAmount("1234.56", "JPY"));
            Assert.Equal("12.12", global.FormatAmount("12.129", "EUR"));
        }

        [Fact]
        public void LongMessageIsSplitIntoNumberedHexParts()
        {
            // The 160 characters split into parts of 153 and 7, each character written as the two
            // hex digits 41. Each part is preceded by the same header that differs only in its
            // last byte, 01 and then 02. The whole result starts with 000040 before the first
            // header.
            string message = new string('A', 160);
            string hexed = global.GetLongMessage(message);
            Assert.Equal("000040050003C8" + "02" + "01" + string.Concat(System.Linq.Enumerable.Repeat("41", 153))
                + "050003C8" + "02" + "02" + string.Concat(System.Linq.Enumerable.Repeat("41", 7)), hexed);
        }
    }
}
