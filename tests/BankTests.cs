/*
 * Drives the bank features through the host: a new game, key presses, teller menu choices and
 * frame or day counts, then checks cash, tickers, the menu text shown and the values saved in
 * BankModConfig. The checks cover the seeded settings and branch blips, and opening and closing
 * the teller menu. They also cover deposits, withdrawals and refusals on the checking, savings and
 * business accounts, savings interest paid on a frame count, and balances kept across a restart.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using Xunit;

namespace Tests
{
    public class BankTests : GameTest
    {
        [Fact]
        public void B1_StartSeedsSettingsPutsBlipsAndPostsTicker()
        {
            NewGame();
            // A fresh start writes the three balances as exact file text: $4,000 each in checking
            // and business, and nothing in savings.
            Assert.Equal("[BANK_SETTINGS]\nCheckingBalance=4000\nSavingsBalance=0\nBusinessAccountBalance=4000\n", File.ReadAllText(Ini("BankModConfig")));
            // Exactly five blips must be green dollar signs with the branch name; blips with other
            // names or looks are not counted.
            Assert.Equal(5, World.Blips.Count(blip => blip.Name == "Maze Bank Branch" && blip.Sprite == BlipSprite.DollarSign && blip.Color == BlipColor.Green));
            Assert.True(Ticker("World Banking active"));
        }

        [Fact]
        public void B2_TellerShowsHelpAndContextTogglesMenuWithSubmenusClosed()
        {
            NewGame();
            // Away from a branch, E gives neither help text nor the menu.
            Press(Keys.E);
            Host.Frame();
            Assert.Null(Host.HelpText);
            Assert.DoesNotContain("Bank Accounts", Seen());
            Host.Goto(Branch);
            Assert.Contains("Bank Teller", Host.HelpText);
            Press(Keys.E);
            Host.Frame();
            Assert.Contains("== Bank Accounts", Seen());
            // Enter on the first item opens the checking submenu. E from there brings back the
            // main menu instead of closing it, and a second E closes it.
            Press(Keys.Enter);
            Assert.Contains("== Checking Account", Seen());
            Press(Keys.E);
            Host.Frame();
            Assert.Contains("== Bank Accounts", Seen());
            Press(Keys.E);
            Host.Frame();
            Assert.Contains("(menu closed)", Seen());
        }

        [Fact]
        public void B3_CheckingDepositAndWithdrawMoveCashAndSave()
        {
            NewGame();
            Cash = 5000;
            Host.Goto(Branch);
            Press(Keys.E);
            Choose(0);
            Press(Keys.Down, Keys.Right);
            // Stepping the amount right once gives $500. The deposit takes cash from 5000 to 4500
            // and checking from 4000 to 4500, and the new balance is already saved.
            Choose(1);
            Assert.Equal(4500, Cash);
            Assert.Equal("4500", Setting("BankModConfig", "CheckingBalance"));
            Assert.Contains("Account Status: $4,500", Seen());
            // The next choice is a withdrawal of the same $500, which puts both back.
            Choose(1);
            Assert.Equal(5000, Cash);
            Assert.Equal("4000", Setting("BankModConfig", "CheckingBalance"));
        }

        [Fact]
        public void BankRefusesDepositOverCashAndWithdrawalOverBalance()
        {
            NewGame();
            Cash = 100;
            Host.Goto(Branch);
            Press(Keys.E);
            Choose(0);
            Press(Keys.Down, Keys.Right);
            Choose(1);
            Assert.True(Ticker("Insufficient cash in wallet!"));
            // With $100 in hand, the $500 deposit is refused. The amount stepped left twice is
            // then refused as a withdrawal over the $4,000 checking balance, and neither cash nor
            // balance changes.
            Press(Keys.Up, Keys.Left, Keys.Left);
            Choose(2);
            Assert.True(Ticker("Insufficient checking balance!"));
            Assert.Equal(100, Cash);
            Assert.Equal("4000", Setting("BankModConfig", "CheckingBalance"));
        }

        [Fact]
        public void B4_SavingsEarnsInterestEvery72000FramesAndMovesCash()
        {
            NewGame();
            // Only savings is set in the file. Host.Start creates the scripts again so that they
            // read it.
            File.WriteAllText(Ini("BankModConfig"), "[BANK_SETTINGS]\nSavingsBalance=1999\n");
            Host.Start(folder);
            // The loop runs 71,999 frames with no interest. The 72,000th frame pays 5% of 1,999,
            // which is 99.95 cut to $99, leaving 2,098.
            for (int i = 1; i < 72000; i++) Host.Frame();
            Assert.False(Ticker("Earned 5% interest"));
            Host.Frame();
            Assert.True(Ticker("Earned 5% interest: +$99"));
            Assert.Equal("2098", Setting("BankModConfig", "SavingsBalance"));
            Cash = 500;
            Host.Goto(Branch);
            Press(Keys.E);
            Choose(1);
            Choose(2);
            // With the default amount, the savings deposit and withdrawal each move $100.
            Assert.Equal(400, Cash);
            Choose(1);
            Assert.Equal(500, Cash);
            Assert.True(Ticker("Withdrew $100 from Savings."));
        }

        [Fact]
        public void SavingsUnder20EarnsNothing()
        {
            NewGame();
            File.WriteAllText(Ini("BankModConfig"), "[BANK_SETTINGS]\nSavingsBalance=19\n");
            Host.Start(folder);
            // 19 × 5% is 0.95, which cuts to nothing, so no ticker is posted and the balance stays
            // 19.
            for (int i = 0; i < 72000; i++) Host.Frame();
            Assert.False(Ticker("Earned 5% interest"));
            Assert.Equal("19", Setting("BankModConfig", "SavingsBalance"));
        }

        [Fact]
        public void SavingsInterestPastTwoBillionStaysPositive()
        {
            NewGame();
            File.WriteAllText(Ini("BankModConfig"), "[BANK_SETTINGS]\nSavingsBalance=2100000000\n");
            Host.Start(folder);
            for (int i = 0; i < 72000; i++) Host.Frame();
            // 2,100,000,000 plus 5% is 2,205,000,000, which is above int.MaxValue (2,147,483,647).
            // The exact saved value shows that the balance is held beyond 32-bit range.
            Assert.Equal("2205000000", Setting("BankModConfig", "SavingsBalance"));
        }

        [Fact]
        public void B5_BusinessDepositAndWithdraw()
        {
            NewGame();
            Cash = 1000;
            Host.Goto(Branch);
            Press(Keys.E);
            Choose(2);
            Choose(2);
            // The business deposit of the default $100 takes cash from 1000 to 900 and the
            // business balance from 4000 to 4100.
            Assert.Equal(900, Cash);
            Assert.Equal("4100", Setting("BankModConfig", "BusinessAccountBalance"));
            Choose(1);
            Assert.Equal(1000, Cash);
            Assert.True(Ticker("Withdrew $100 from Business Account."));
        }

        [Fact]
        public void B6_BalancesSurviveRestartAfterTaxScriptSaves()
        {
            NewGame();
            Cash = 5000;
            Host.Goto(Branch);
            Press(Keys.E);
            Choose(0);
            // Stepping right twice deposits $1,000, so checking reaches $5,000. A day passes
            // before Host.Start creates every script again, and the menu after that must still
            // show this balance.
            Press(Keys.Down, Keys.Right, Keys.Right);
            Choose(1);
            Days(1);
            Host.Start(folder);
            Host.Goto(Branch);
            Press(Keys.E);
            Seen();
            Choose(0);
            Assert.Contains("Account Status: $5,000", Seen());
        }
    }
}
