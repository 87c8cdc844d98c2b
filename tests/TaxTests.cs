/*
 * Drives whole play-throughs of the tax script: each test starts a fresh game, sets cash, position
 * or saved tax settings, presses keys, and passes days. It then checks the tickers, the drawn
 * menus, the player's state and the values written back to LATaxSystemConfig.ini. Several outcomes
 * are random, so those tests replay fresh games, up to 50 times, until every branch has been seen.
 * The last test runs the game host as a separate process and feeds it typed commands instead.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

namespace Tests
{
    public class TaxTests : GameTest
    {
        /// <summary>
        /// Five spots near the prison cell; visiting all of them and pressing E at each counts as
        /// one sweep.
        /// </summary>
        private static readonly Vector3[] SweepSpots =
        {
            new Vector3(1726.82f, 2544.55f, 45.56f),
            new Vector3(1669.50f, 2488.57f, 45.73f),
            new Vector3(1656.86f, 2539.63f, 45.56f),
            new Vector3(1713.05f, 2519.61f, 45.56f),
            new Vector3(1767.75f, 2551.43f, 45.57f)
        };

        private static Vector3 Position => Game.Player.Character.Position;

        private static void Sweep()
        {
            foreach (Vector3 spot in SweepSpots)
            {
                Host.Goto(spot);
                Press(Keys.E);
            }
        }

        /// <summary>
        /// Starts a jailed game with four days left and stands in the cell, so the escape check has
        /// nothing to catch. It then pays the lawyer through the sixth item of the tax menu. The
        /// result is true only when the grant ticker appeared, so callers retry it to see both
        /// outcomes.
        /// </summary>
        private bool TryParole(int cash)
        {
            NewGame("InPrison=True PrisonDaysRemaining=4");
            Host.Goto(Cell);
            Cash = cash;
            Press(Keys.F10);
            Choose(5);
            return Ticker("PAROLE GRANTED");
        }

        [Fact]
        public void T1_StartSeedsAndLoadsSettingsAndNamesMenuKeys()
        {
            // A game with no settings file must write the defaults, so a cycle of 5 days appears
            // in the file.
            NewGame();
            Assert.Equal("5", Setting("LATaxSystemConfig", "TaxCycleInGameDays"));
            Assert.True(Ticker("Press ~y~F10~w~ for Tax menu, ~y~F6~w~ for Credit menu."));
            NewGame("OpenMenuKey=F7");
            Assert.True(Ticker("Press ~y~F7~w~ for Tax menu"));
        }

        [Fact]
        public void UnreadableSettingsFallBackToDefaults()
        {
            // Every value here is unparsable, so each one must fall back to its default, and the
            // bank file's balance of "lots" must give $4,000 on the account screen.
            NewGame("OpenMenuKey=Nope TaxCycleInGameDays=abc CreditScore=1.5 InPrison=maybe");
            File.WriteAllText(Ini("BankModConfig"), "[BANK_SETTINGS]\nCheckingBalance=lots\n");
            // The bank file was written after NewGame had started, so the game restarts to load
            // it.
            Host.Start(folder);
            Assert.True(Ticker("Press ~y~F10~w~ for Tax menu"));
            Days(1);
            Assert.Equal("5", Setting("LATaxSystemConfig", "TaxCycleInGameDays"));
            Assert.Equal("300", Setting("LATaxSystemConfig", "CreditScore"));
            Assert.Equal("False", Setting("LATaxSystemConfig", "InPrison"));
            Host.Goto(Branch);
            Press(Keys.E);
            Choose(0);
            Assert.Contains("Account Status: $4,000", Seen());
        }

        [Fact]
        public void T2_MenuKeysToggleMenusAndRebindTakesNextKey()
        {
            NewGame();
            Press(Keys.F10);
            Assert.Contains("== LA Tax Portal", Seen());
            Press(Keys.F6);
            Assert.Contains("== Apex Credit Union", Seen());
            // The eighth credit item opens the business submenu, and pressing F6 there returns to
            // the credit union's root menu.
            Choose(7);
            Assert.Contains("== Apex Business Credit", Seen());
            Press(Keys.F6);
            Assert.Contains("== Apex Credit Union", Seen());
            Choose(1);
            // The key pressed right after choosing the rebind item becomes the new credit key, so
            // the next F7 closes the menu instead.
            Press(Keys.F7);
            Assert.Contains("Change Credit Key  F7", Seen());
            Assert.Equal("F7", Setting("LATaxSystemConfig", "OpenCreditMenuKey"));
            Press(Keys.F7);
            Assert.Contains("(menu closed)", Seen());
            Press(Keys.F10);
            Choose(0);
            // F7 is taken as the new tax key and must not also open the credit menu; F10 then no
            // longer does anything.
            Press(Keys.F7);
            Assert.True(Ticker("Tax Menu Key rebound to: ~y~F7"));
            Assert.DoesNotContain("Apex Credit Union", Seen());
            Assert.Equal("F7", Setting("LATaxSystemConfig", "OpenMenuKey"));
            Press(Keys.F10);
            Assert.DoesNotContain("(menu closed)", Seen());
            Press(Keys.F7);
            Assert.Contains("(menu closed)", Seen());
        }

        [Fact]
        public void T3_CycleListRestartsCountdownAndStepListSetsBracketStep()
        {
            NewGame();
            // On the third tax item, Right raises the cycle from 5 to 6 days and restarts the
            // countdown at 6.
            Press(Keys.F10, Keys.Down, Keys.Down, Keys.Right);
            Assert.True(Ticker("Set to every 6 in-game day(s)"));
            Assert.Equal("6", Setting("LATaxSystemConfig", "DaysRemaining"));
            Press(Keys.Down, Keys.Right);
            Assert.Equal("0.075", Setting("LATaxSystemConfig", "TaxRateStepPercent"));
            Cash = 100000;
            Days(5);
            Assert.Equal(100000, Cash);
            // The charge falls on day 6, not day 5. It takes 12,500 from 100,000, where the
            // default step takes 10,000 in the bracket test.
            Days(1);
            Assert.Equal(87500, Cash);
        }

        [Fact]
        public void T4_AssessmentChargesCashAndRefundPoolPaysOut()
        {
            NewGame();
            Cash = 50000;
            // One cycle takes 2,500 from 50,000, and assessing at once takes 2,375 of the
            // remaining 47,500.
            Days(5);
            Assert.Equal(47500, Cash);
            Press(Keys.F10);
            Choose(6);
            Assert.Equal(45125, Cash);
            // The refund item, two above the assess item, pays 487 out of the pool; a second press
            // finds it empty.
            Press(Keys.Up, Keys.Up, Keys.Enter);
            Assert.Equal(45612, Cash);
            Press(Keys.Enter);
            Assert.True(Ticker("No refunds available."));
            Assert.Equal(45612, Cash);
        }

        [Fact]
        public void TaxBracketsChargeAtEachThresholdAndNothingWithoutCash()
        {
            NewGame();
            Press(Keys.F10);
            // Assessing with no cash must not start an audit.
            Choose(6);
            Assert.False(Ticker("TAX AUDIT"));
            // Rows are cash and expected charge; pairs straddle the 100,000 and 500,000
            // thresholds, e.g. 99,999 loses 4,999 but 100,000 loses 10,000.
            int[,] charges = { { 99999, 4999 }, { 100000, 10000 }, { 499999, 49999 }, { 500000, 75000 }, { 1000000, 200000 }, { 10000000, 2500000 } };
            for (int i = 0; i < charges.GetLength(0); i++)
            {
                Cash = charges[i, 0];
                Press(Keys.Enter);
                Assert.Equal(charges[i, 0] - charges[i, 1], Cash);
            }
            // With cash at 0, the refund pays 283,998 after 2,839,998 was charged in all.
            Cash = 0;
            Press(Keys.Up, Keys.Up, Keys.Enter);
            Assert.Equal(283998, Cash);
        }

        [Fact]
        public void T5_AuditJailsOrIsDodged()
        {
            bool jailed = false, dodged = false;
            // The audit result is random, so fresh games repeat until both a crackdown and a dodge
            // are seen, or 50 games have run.
            for (int i = 0; i < 50 && !(jailed && dodged); i++)
            {
                NewGame();
                Cash = 90000;
                Game.Player.Wanted.SetWantedLevel(2, false);
                Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
                Press(Keys.F10);
                // The eighth tax item evades the tax, and the audit then waits for the end of the
                // cycle.
                Choose(7);
                Assert.True(Ticker("Audit pending end of cycle."));
                Days(5);
                if (Ticker("IRS CRACKDOWN"))
                {
                    jailed = true;
                    // A crackdown leaves 2,500 of the 90,000, clears the two wanted stars, and
                    // jails the player in the cell for 4 days.
                    Assert.Equal(2500, Cash);
                    Assert.Equal(0, Game.Player.Wanted.WantedLevel);
                    Assert.Equal(Cell, Position);
                    Assert.Equal("4", Setting("LATaxSystemConfig", "PrisonDaysRemaining"));
                }
                else
                {
                    dodged = Ticker("AUDIT DODGED");
                    // A dodge must leave the cash exactly as it was, even after a full cycle.
                    Assert.Equal(90000, Cash);
                }
            }
            Assert.True(jailed && dodged);
        }

        [Fact]
        public void T6_PrisonEscapeSweepsDaysAndRelease()
        {
            NewGame("InPrison=True PrisonDaysRemaining=2");
            // The game starts with the player away from the cell, so the first frame counts as an
            // escape: one day is added (2 to 3), one star is set, and the player is returned to
            // the cell.
            Host.Frame();
            Assert.True(Ticker("ESCAPE ATTEMPT CAUGHT"));
            Assert.Equal(Cell, Position);
            Assert.Equal(1, Game.Player.Wanted.WantedLevel);
            Assert.Equal("3", Setting("LATaxSystemConfig", "PrisonDaysRemaining"));
            // A full sweep takes one day off, bringing 3 back to 2, and two more days then release
            // the player at the fixed release point.
            Sweep();
            Assert.True(Ticker("1 Day deducted from your sentence."));
            Days(1);
            Assert.True(Ticker("1 day(s) remaining."));
            Days(1);
            Assert.True(Ticker("RELEASED FROM PRISON"));
            Assert.Equal(new Vector3(428.2f, -984.3f, 30.7f), Position);
        }

        [Fact]
        public void LastSweptDayReleasesAtOnce()
        {
            NewGame("InPrison=True PrisonDaysRemaining=1");
            Host.Goto(Cell);
            // When the sweep removes the last day, release happens immediately, without waiting
            // for a day to pass.
            Sweep();
            Assert.True(Ticker("RELEASED FROM PRISON"));
            Assert.Equal("False", Setting("LATaxSystemConfig", "InPrison"));
        }

        [Fact]
        public void T7_LawyerGrantsParoleWithTruckOrLosesRetainer()
        {
            bool granted = false, denied = false;
            // Parole is random, so fresh games repeat until both a grant and a denial are seen.
            for (int i = 0; i < 50 && !(granted && denied); i++)
            {
                if (TryParole(3000))
                {
                    granted = true;
                    Vehicle truck = Game.Player.Character.CurrentVehicle;
                    // A grant seats the player in a Trash truck with a routed trash blip and a
                    // spawned prop, and ends the prison flag.
                    Assert.Equal("Trash", truck.Model.Name);
                    Assert.Equal(truck.Position, Position);
                    Assert.Contains(World.Blips, blip => blip.ShowRoute && blip.Sprite == BlipSprite.Trash);
                    Assert.Contains(World.Entities, entity => entity is Prop);
                    Assert.Equal("False", Setting("LATaxSystemConfig", "InPrison"));
                }
                else
                {
                    denied = Ticker("PAROLE DENIED");
                    Assert.Equal("True", Setting("LATaxSystemConfig", "InPrison"));
                }
                // Both outcomes take the 2,500 retainer from 3,000.
                Assert.Equal(500, Cash);
            }
            Assert.True(granted && denied);
        }

        [Fact]
        public void LawyerRefusesOutsidePrisonAndWithoutCash()
        {
            NewGame();
            Cash = 5000;
            Press(Keys.F10);
            Choose(5);
            Assert.True(Ticker("You are not in prison."));
            // 2,499 is one dollar short of the retainer, so the lawyer refuses without taking any
            // cash.
            Assert.False(TryParole(2499));
            Assert.True(Ticker("$2,500 cash required."));
            Assert.Equal(2499, Cash);
        }

        [Fact]
        public void T8_CommunityServiceFivePickupsIntoTheTruck()
        {
            // Retries until parole is granted, since the community service work only starts with
            // the truck.
            for (int i = 0; i < 50 && !TryParole(3000); i++)
            {
            }
            // A point 3.5 units behind the truck, where each bag is dropped.
            Vector3 rear = Game.Player.Character.CurrentVehicle.GetOffsetPosition(new Vector3(0f, -3.5f, 0f));
            for (int pickup = 1; pickup <= 5; pickup++)
            {
                // Each pickup walks to the single routed blip, picks the bag up with E, and drops
                // it at the truck's rear with E; after five pickups, no routed blip may remain.
                Host.Goto(World.Blips.Single(blip => blip.ShowRoute).Position);
                Press(Keys.E);
                Host.Goto(rear);
                Press(Keys.E);
            }
            Assert.Equal(5, Host.Tickers.Count(ticker => ticker.Contains("Carry trash bag")));
            Assert.True(Ticker("PICKUP 4/5 COMPLETE"));
            Assert.True(Ticker("COMMUNITY SERVICE COMPLETE"));
            Assert.DoesNotContain(World.Blips, blip => blip.ShowRoute);
        }

        [Fact]
        public void T11_ResetAfterConfirmationKeepsKeysAndRatesAndCancelReturns()
        {
            NewGame("OpenMenuKey=F9 TaxRateStepPercent=0.1 CreditScore=700 HasActiveLoan=True StackedRefundPool=300 TaxEvadedPendingAudit=True");
            Press(Keys.F9);
            // The ninth tax item asks for confirmation, and its second item cancels back to the
            // portal with nothing reset.
            Choose(8);
            Assert.Contains("== Reset Progress: Are you sure?", Seen());
            Choose(1);
            Assert.Contains("== LA Tax Portal", Seen());
            Assert.Equal("700", Setting("LATaxSystemConfig", "CreditScore"));
            // The confirmation is reopened and accepted. Progress values return to their defaults,
            // while the menu key and the rate step survive.
            Press(Keys.Enter, Keys.Up, Keys.Enter);
            Assert.True(Ticker("MOD RESET"));
            Assert.Equal("300", Setting("LATaxSystemConfig", "CreditScore"));
            Assert.Equal("False", Setting("LATaxSystemConfig", "HasActiveLoan"));
            Assert.Equal("0", Setting("LATaxSystemConfig", "StackedRefundPool"));
            Assert.Equal("False", Setting("LATaxSystemConfig", "TaxEvadedPendingAudit"));
            Assert.Equal("F9", Setting("LATaxSystemConfig", "OpenMenuKey"));
            Assert.Equal("0.1", Setting("LATaxSystemConfig", "TaxRateStepPercent"));
        }

        [Fact]
        public void T12_TaxValuesSurviveRestartAfterBankSaves()
        {
            NewGame();
            Press(Keys.F10);
            // The first tax item rebinds the tax key, and the F9 that follows becomes it. The
            // cycle is then raised to 6 and a loan is taken from the sixth credit item.
            Choose(0);
            Press(Keys.F9, Keys.Down, Keys.Down, Keys.Right, Keys.F6);
            Choose(5);
            Press(Keys.F6);
            Cash = 5000;
            Host.Goto(Branch);
            Press(Keys.E);
            // A $100 deposit at the branch happens before the restart, and the tax key, the cycle
            // and the loan must all survive it.
            Choose(0);
            Choose(2);
            Host.Start(folder);
            Assert.True(Ticker("Press ~y~F9~w~ for Tax menu"));
            Press(Keys.F9);
            Assert.Contains("Tax Cycle (In-Game Days) < 6 >", Seen());
            Press(Keys.F6);
            Choose(5);
            Assert.True(Ticker("already have an active loan"));
        }

        [Fact]
        public void H1_GameStandInRunsTypedCommands()
        {
            NewGame();
            foreach (string name in new[] { "GameHost.exe", "ScriptHookVDotNet3.dll" })
            {
                File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            }
            // The host reads one command per line from standard input, and closing the stream ends
            // the run so the output can be read to its end.
            ProcessStartInfo start = new ProcessStartInfo("mono", "GameHost.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process game = Process.Start(start))
            {
                // The keys deposit $100 at the branch, leaving $4,900. The unknown command must be
                // reported, not fatal, and "day" advances the game to day 2.
                game.StandardInput.Write("cash 5000\ngoto 150.2 -1040.6 29.4\nkey E\nkey Enter\nkey Down\nkey Down\nkey Enter\nnonsense\nday\nlook\n");
                game.StandardInput.Close();
                string output = game.StandardOutput.ReadToEnd();
                Assert.Contains("Deposited $100 to Checking.", output);
                Assert.Contains("cannot read: nonsense", output);
                Assert.Contains("cash $4,900", output);
                Assert.Contains("day 2 of the month", output);
            }
        }
    }
}
