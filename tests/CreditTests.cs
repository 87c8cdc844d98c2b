/*
 * Drives the credit features through the F6 menu and passing days, then checks cash, tickers and
 * the values saved in LATaxSystemConfig. The strings passed to NewGame set starting values such as
 * scores, limits, card tiers and day counters. The cases cover borrowing and repaying the personal
 * line, how score, limit and tier change per repayment, overdue growth and default, card fees,
 * refused loans and repayments, and the business portal's tiers.
 */
using System.Linq;
using System.Windows.Forms;
using GTA;
using Xunit;

namespace Tests
{
    public class CreditTests : GameTest
    {
        [Fact]
        public void T9_BorrowWholeLimitAndRepayInFullRaisesScoreAndLimit()
        {
            NewGame();
            Press(Keys.F6);
            Choose(5);
            // Borrowing the whole starting limit gives $500 cash and $500 owed.
            Assert.Equal(500, Cash);
            Assert.Equal("500", Setting("LATaxSystemConfig", "CreditBalanceOwed"));
            Choose(1);
            // Repaying in full takes the $500 back and leaves score 350/850 and a $3,000 limit,
            // with no active loan saved.
            Assert.Equal(0, Cash);
            Assert.True(Ticker("Credit Score: ~g~350/850~w~\nNew Limit: ~b~$3,000~w~"));
            Assert.Equal("False", Setting("LATaxSystemConfig", "HasActiveLoan"));
        }

        [Theory]
        [InlineData(450, 5500, 1, 500, 8000, 2)]
        [InlineData(500, 8000, 2, 550, 16000, 2)]
        [InlineData(600, 3000, 2, 650, 7500, 3)]
        [InlineData(750, 10000, 3, 800, 15500, 4)]
        [InlineData(800, 32750, 4, 850, 75000, 4)]
        [InlineData(850, 960000, 4, 850, 1002250, 5)]
        [InlineData(850, 1002250, 5, 850, 1519500, 6)]
        public void RepaymentStepsThroughScoreBandsLimitsAndTiers(int score, int limit, int tier, int newScore, int newLimit, int newTier)
        {
            // Each row gives score, limit and tier before one full repayment, then after it. The
            // score rises by 50 up to 850 (800 becomes 850, and 850 stays 850), and the limit and
            // tier move as listed; for example, 5,500 at tier 1 becomes 8,000 at tier 2.
            NewGame(string.Format("CreditScore={0} CreditLimit={1} CreditCardTier={2}", score, limit, tier));
            Press(Keys.F6);
            Choose(5);
            Choose(1);
            Assert.True(Ticker(string.Format("Credit Score: ~g~{0}/850~w~\nNew Limit: ~b~${1:N0}~w~\nActive Card: ~y~Tier {2}:", newScore, newLimit, newTier)));
        }

        [Fact]
        public void OverdueLoanGrowsOnDays6To10AndIsFlaggedAfter()
        {
            NewGame("CreditScore=600 DaysRemaining=30");
            Press(Keys.F6);
            Choose(5);
            Days(5);
            // Five days pass with no overdue ticker; over the next five, one is posted each day.
            Assert.False(Ticker("Loan overdue"));
            Days(5);
            Assert.Equal(5, Host.Tickers.Count(ticker => ticker.Contains("Loan overdue")));
            // The asserted 636 matches the $500 loan growing 5% a day for five days, with each
            // result cut to whole dollars: 525, 551, 578, 606, 636.
            Assert.Equal("636", Setting("LATaxSystemConfig", "CreditBalanceOwed"));
            // 600 − 475 = 125, which is 25 points for each overdue day. The audit flag is not yet
            // set.
            Assert.Equal("475", Setting("LATaxSystemConfig", "CreditScore"));
            Assert.Equal("False", Setting("LATaxSystemConfig", "TaxEvadedPendingAudit"));
            Days(1);
            // The eleventh day gives the default ticker and sets the audit flag.
            Assert.True(Ticker("FATAL CREDIT DEFAULT"));
            Assert.Equal("True", Setting("LATaxSystemConfig", "TaxEvadedPendingAudit"));
        }

        [Fact]
        public void CardFeesArePaidFromCashOrCostScore()
        {
            NewGame("CreditCardTier=2 DaysUntilCardFee=1 DaysUntilBizCardFee=1 CreditScore=600 DaysRemaining=30");
            Cash = 1000;
            Days(1);
            // A $500 fee for each card takes cash from 1,000 to 0.
            Assert.Equal(0, Cash);
            Assert.True(Ticker("Charged ~r~$500~w~ maintenance fee for ~b~Tier 2"));
            Assert.True(Ticker("Charged ~r~$500~w~ maintenance fee for Tier 1 Business Card."));
            Days(5);
            // With no cash left, the score drops from 600 to 550 after five more days and to 500
            // after five more, while the business score ends at 460.
            Assert.Equal("550", Setting("LATaxSystemConfig", "CreditScore"));
            Days(5);
            Assert.Equal("500", Setting("LATaxSystemConfig", "CreditScore"));
            Assert.Equal("460", Setting("LATaxSystemConfig", "BizCreditScore"));
        }

        [Fact]
        public void SecondLoanAndShortRepaymentAreRefused()
        {
            NewGame();
            Press(Keys.F6);
            Choose(5);
            Press(Keys.Enter);
            Assert.True(Ticker("You already have an active loan balance to pay off first!"));
            Cash = 499;
            Choose(1);
            Assert.True(Ticker("You need ~r~$500~w~ to fully pay off your loan."));
            // Repaying needs the full $500, so $499 is refused and cash stays at 499.
            Assert.Equal(499, Cash);
            Choose(1);
            Choose(4);
            Press(Keys.Enter);
            Assert.True(Ticker("You already have an active business credit balance owed!"));
            Cash = 0;
            Choose(1);
            Assert.True(Ticker("You need ~r~$25,000~w~ to repay this business loan."));
            // With no cash, the $25,000 business loan is not repaid and stays active.
            Assert.Equal("True", Setting("LATaxSystemConfig", "HasActiveBizLoan"));
        }

        [Fact]
        public void T10_BusinessPortalDrawsAndRepaysWithTierEverySecondRepayment()
        {
            NewGame();
            Press(Keys.F6);
            Choose(7);
            Choose(4);
            Assert.Equal(25000, Cash);
            Choose(1);
            Assert.Equal(0, Cash);
            // Drawing the business limit gives $25,000. Repaying it raises the biz score to 525
            // but leaves the limit at $25,000.
            Assert.True(Ticker("Biz Score: ~g~525/850~w~\nBiz Limit: ~b~$25,000~w~"));
            Press(Keys.Up, Keys.Enter);
            Choose(1);
            // The second repayment takes the score to 550, doubles the limit to $50,000 and moves
            // the card to Tier 2, so limit and tier rise on every second repayment.
            Assert.True(Ticker("Biz Score: ~g~550/850~w~\nBiz Limit: ~b~$50,000~w~\nCard Tier: ~y~Tier 2 Business Card"));
        }

        [Fact]
        public void BusinessTier7AddsToLimitOnEveryRepayment()
        {
            NewGame("BizCardTier=6 BizRepaymentCount=1 BizCreditLimit=260000");
            Press(Keys.F6);
            Choose(7);
            Press(Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down);
            // Starting at tier 6 after one repayment, the first repayment here moves the card to
            // tier 7 and the limit from 260,000 to 350,000. Each repayment after that adds
            // $300,000 (650,000, then 950,000).
            foreach (int limit in new[] { 350000, 650000, 950000 })
            {
                Press(Keys.Up, Keys.Enter, Keys.Down, Keys.Enter);
                Assert.True(Ticker(string.Format("Biz Limit: ~b~${0:N0}~w~\nCard Tier: ~y~Tier 7 Business Card", limit)));
            }
        }
    }
}
