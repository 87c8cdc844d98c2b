/*
 * Runs a tax, prison, community-service and credit simulation as one game script. All of its state
 * lives in instance fields and is kept in an INI file. The constructor loads settings, builds the
 * LemonUI menus in one ObjectPool, and hooks Tick and KeyDown. OnTick processes the menus every
 * frame and handles the prison sweep and trash pickup interactions. When the clock's day of month
 * changes, it also runs card fees, loan interest, the prison countdown and the tax cycle. Menu
 * handlers change the same fields, refresh labels through the Update*Display methods, and call
 * SaveConfiguration after most changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Screen = GTA.UI.Screen;
using LemonUI;
using LemonUI.Menus;

namespace RealismTaxMod
{
    /// <summary>
    /// Deriving from Script gives the Tick and KeyDown events that drive everything; the fields
    /// below are shared between those handlers and the menu callbacks.
    /// </summary>
    public class LATaxSystem : Script
    {
        /// <summary>
        /// Every menu, including the reset confirmation, is added here so the single Process call
        /// in OnTick draws them and handles their input.
        /// </summary>
        private ObjectPool menuPool;
        private NativeMenu mainMenu;
        private NativeMenu creditMenu;
        private NativeMenu businessCreditMenu;
        /// <summary>
        /// Loaded once in LoadConfiguration and reused by SaveConfiguration, which writes values
        /// back into this same object before saving it.
        /// </summary>
        private ScriptSettings config;

        // Tax Variables
        private int totalTaxCycleInGameDays;
        /// <summary>
        /// Counts down once per day rollover while the player is not in prison; at zero it triggers
        /// an assessment or an investigation and is refilled from totalTaxCycleInGameDays.
        /// </summary>
        private int daysUntilTax;
        /// <summary>
        /// Last day of month seen. OnTick tests for inequality rather than greater-than, so a month
        /// wrap such as 31 to 1 still counts as one day.
        /// </summary>
        private int previousInGameDay;
        /// <summary>
        /// Stored as a fraction, not a percent: the default 0.05 taxes 5% of cash.
        /// </summary>
        private float baseTaxRatePercent;
        /// <summary>
        /// Also a fraction; GetDynamicTaxRate adds it once for each wealth bracket above the
        /// lowest.
        /// </summary>
        private float taxRateStepPercent;
        /// <summary>
        /// Grows by RefundPercentage of each tax charge; ClaimStackedRefund pays it out in full and
        /// zeroes it.
        /// </summary>
        private int stackedRefundPool;
        /// <summary>
        /// A charge of 10,000 adds (int)(10000 * 0.10) = 1,000 to the refund pool.
        /// </summary>
        private const float RefundPercentage = 0.10f;
        /// <summary>
        /// OnTick treats the player as escaping once they are farther than this from PrisonCenter.
        /// </summary>
        private const float PrisonRadius = 220.0f;

        // Community Service Variables
        private Vehicle garbageTruck;
        /// <summary>
        /// Only one blip is tracked at a time; CreateTrashBlip deletes the previous one before
        /// making the next.
        /// </summary>
        private Blip currentTrashBlip;
        /// <summary>
        /// Holds the bag for the current checkpoint. OnTick respawns it whenever it is null or
        /// gone, and CleanupTrashBagProp deletes it.
        /// </summary>
        private Prop currentTrashBagProp;
        /// <summary>
        /// Heading in degrees used with GarbageTruckSpawnPos when the truck is created.
        /// </summary>
        private const float GarbageTruckSpawnHeading = 134.09f;

        // Dynamic Keybinds
        private Keys openMenuKey;
        /// <summary>
        /// Kept alongside the Keys value because the string is what is saved to the INI and shown
        /// in notifications; both are updated together.
        /// </summary>
        private string openMenuKeyString;
        private Keys openCreditMenuKey;
        private string openCreditMenuKeyString;
        /// <summary>
        /// Kept as a field so OnKeyDown can show the new binding on this item after a rebind.
        /// </summary>
        private NativeItem keyChangeItem;
        private NativeItem creditKeyChangeItem;
        /// <summary>
        /// Set by evasion or by a loan more than 10 days old. When the tax countdown hits zero,
        /// this flag sends the cycle to ExecuteIRSInvestigation instead of ProcessTaxAssessment.
        /// </summary>
        private bool taxEvadedPendingAudit = false;

        // Prison Variables
        private bool isPlayerInPrison = false;
        /// <summary>
        /// Drops by one per day rollover and per completed round of five sweeps, and rises by one
        /// per caught escape. Release happens as soon as it reaches zero or below.
        /// </summary>
        private int prisonDaysRemaining = 0;

        /// <summary>
        /// Escape distance is measured from this point, not from the cell spawn.
        /// </summary>
        private readonly Vector3 PrisonCenter = new Vector3(1680.0f, 2570.0f, 45.0f); 
        /// <summary>
        /// The player is placed here when sentenced and after each caught escape.
        /// </summary>
        private readonly Vector3 PrisonCellSpawn = new Vector3(1690.5f, 2565.8f, 45.5f); 
        /// <summary>
        /// The player is moved here on release, whether by day countdown or by finishing sweeps.
        /// </summary>
        private readonly Vector3 CityPoliceStationSpawn = new Vector3(428.2f, -984.3f, 30.7f);

        /// <summary>
        /// Indexed in parallel with sweptLocations, so both must keep the same length. The fixed 5
        /// in the sweep text and in the completion check also assumes five entries.
        /// </summary>
        private readonly List<Vector3> PrisonSweepLocations = new List<Vector3>
        {
            new Vector3(1726.82f, 2544.55f, 45.56f),
            new Vector3(1669.50f, 2488.57f, 45.73f),
            new Vector3(1656.86f, 2539.63f, 45.56f),
            new Vector3(1713.05f, 2519.61f, 45.56f),
            new Vector3(1767.75f, 2551.43f, 45.57f)
        };

        /// <summary>
        /// A spot marked true stops drawing its marker and cannot be selected again until
        /// ResetSweepMarkers clears the array.
        /// </summary>
        private bool[] sweptLocations = new bool[5];
        /// <summary>
        /// Counts spots cleaned in the current round and is saved. At 5 it returns to zero and one
        /// day comes off the sentence.
        /// </summary>
        private int sweepCount = 0;

        // Community Service Variables
        private bool isDoingCommunityService = false;
        /// <summary>
        /// Index into TrashLocations. DepositTrashBag advances it, and the service ends when it
        /// reaches the list's count.
        /// </summary>
        private int currentTrashCheckpoint = 0;
        /// <summary>
        /// Switches OnTick between showing the pickup marker at the trash spot and the drop-off
        /// marker behind the truck.
        /// </summary>
        private bool isCarryingTrashBag = false;
        /// <summary>
        /// The garbage truck spawns here, and the player is seated in it when parole is granted.
        /// </summary>
        private readonly Vector3 GarbageTruckSpawnPos = new Vector3(1842.74f, 2745.38f, 45.73f);

        /// <summary>
        /// Visited in list order with one bag at each. The "/5" in the pickup messages assumes five
        /// entries.
        /// </summary>
        private readonly List<Vector3> TrashLocations = new List<Vector3>
        {
            new Vector3(-317.97f, -1546.45f, 27.79f),
            new Vector3(120.55f, -1325.70f, 29.38f),
            new Vector3(-1151.85f, -1266.63f, 6.81f),
            new Vector3(-360.57f, -145.84f, 38.25f),
            new Vector3(381.04f, 252.68f, 103.05f)
        };

        // Loan Credit Variables
        private int creditScore = 300;
        /// <summary>
        /// This whole amount is paid out when borrowing. HandleCreditScoreAndTierProgression raises
        /// it on each repayment.
        /// </summary>
        private int creditLimit = 500;
        /// <summary>
        /// Grows by 5% on each overdue day between day 6 and day 10 of the loan.
        /// </summary>
        private int creditBalanceOwed = 0;
        /// <summary>
        /// Days since borrowing. Days 1 to 5 are free, days 6 to 10 add interest and cut the score,
        /// and later days set the audit flag.
        /// </summary>
        private int creditDaysElapsed = 0;
        /// <summary>
        /// Only one personal loan may exist; borrowing is refused while this is true.
        /// </summary>
        private bool hasActiveLoan = false;
        /// <summary>
        /// A value from 1 to 6 selects the card name and fee. Tier 1 has no fee, and OnTick skips
        /// the fee countdown for it entirely.
        /// </summary>
        private int creditCardTier = 1;
        /// <summary>
        /// Counts down only while the tier is above 1, and is reset to 5 after each fee attempt.
        /// </summary>
        private int daysUntilCardFee = 5;

        // Business Credit Variables
        private int bizCreditScore = 500;
        /// <summary>
        /// After each business repayment this is set from the tier table in the repay handler.
        /// </summary>
        private int bizCreditLimit = 25000;
        /// <summary>
        /// Unlike the personal balance, this never gains interest in OnTick.
        /// </summary>
        private int bizBalanceOwed = 0;
        private bool hasActiveBizLoan = false;
        private int bizCardTier = 1;
        /// <summary>
        /// Repayments since the last tier rise. Two of them move the business card up one tier and
        /// reset this to zero.
        /// </summary>
        private int bizRepaymentCount = 0;
        /// <summary>
        /// Counts down every day regardless of tier or loan. A flat 500 is charged every tenth
        /// rollover.
        /// </summary>
        private int daysUntilBizCardFee = 10;

        /// <summary>
        /// A disabled display item whose Title is rewritten by UpdateStatusDisplay.
        /// </summary>
        private NativeItem statusItem;
        /// <summary>
        /// UpdateRefundDisplay rewrites its description with the current pool size.
        /// </summary>
        private NativeItem claimRefundItem;
        /// <summary>
        /// Activation runs AttemptLawyerParole, which only acts while the player is in prison.
        /// </summary>
        private NativeItem lawyerParoleItem;
        /// <summary>
        /// The personal credit display items are fields so UpdateCreditMenuDisplay can rewrite
        /// their titles later.
        /// </summary>
        private NativeItem creditCardTierItem;
        private NativeItem creditScoreItem;
        private NativeItem creditLimitItem;
        private NativeItem creditBalanceItem;
        private NativeItem borrowLoanItem;
        private NativeItem payLoanItem;
        private NativeItem openBizCreditPortalItem;

        /// <summary>
        /// The business display items are fields so UpdateBusinessCreditDisplay can rewrite their
        /// titles later.
        /// </summary>
        private NativeItem bizCreditTierItem;
        private NativeItem bizCreditScoreItem;
        private NativeItem bizCreditLimitItem;
        private NativeItem bizCreditBalanceItem;
        private NativeItem borrowBizLoanItem;
        private NativeItem payBizLoanItem;

        /// <summary>
        /// While true, the next KeyDown is taken as the new tax menu key instead of being handled
        /// normally.
        /// </summary>
        private bool isListeningForKey = false;
        /// <summary>
        /// While true, the next KeyDown is taken as the new credit menu key.
        /// </summary>
        private bool isListeningForCreditKey = false;

        /// <summary>
        /// Settings must load before the menus are built, because the items are created with the
        /// loaded keys, score, limit and tier.
        /// </summary>
        public LATaxSystem()
        {
            LoadConfiguration();
            menuPool = new ObjectPool();
            InitializeMenu();
            InitializeCreditMenu();
            InitializeBusinessCreditMenu();
            
            // Reading the current day here means only a later change counts, so loading in never
            // charges a day at once.
            previousInGameDay = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
            // Handlers are attached after all menus exist, so OnTick and OnKeyDown never see a
            // null menu.
            Tick += OnTick;
            KeyDown += OnKeyDown;

            Notification.PostTicker("~b~[CA Tax Board]~w~ Tax System Active! Press ~y~" + openMenuKeyString + "~w~ for Tax menu, ~y~" + openCreditMenuKeyString + "~w~ for Credit menu.", true, true);
        }

        /// <summary>
        /// On first run this creates the INI with defaults, then reads every saved field. Each
        /// GetValue fallback matches the field initializer, so a missing key keeps the default.
        /// </summary>
        private void LoadConfiguration()
        {
            // The relative path is resolved against the process working directory.
            string configPath = "scripts/LATaxSystemConfig.ini";
            if (!System.IO.File.Exists(configPath))
            {
                // The written defaults match the GetValue fallbacks below, so a fresh file and a
                // missing key load the same state.
                System.IO.File.WriteAllText(configPath, "[TAX_SETTINGS]\nOpenMenuKey=F10\nOpenCreditMenuKey=F6\nTaxCycleInGameDays=5\nDaysRemaining=5\nBaseTaxRatePercent=0.05\nTaxRateStepPercent=0.05\nStackedRefundPool=0\nInPrison=False\nPrisonDaysRemaining=0\nTaxEvadedPendingAudit=False\nSweepCount=0\nCreditScore=300\nCreditLimit=500\nCreditBalanceOwed=0\nCreditDaysElapsed=0\nHasActiveLoan=False\nCreditCardTier=1\nDaysUntilCardFee=5\nBizCreditScore=500\nBizCreditLimit=25000\nBizBalanceOwed=0\nHasActiveBizLoan=False\nBizCardTier=1\nBizRepaymentCount=0\nDaysUntilBizCardFee=10\n");
            }
            config = ScriptSettings.Load(configPath);
            
            // Load tax settings
            openMenuKeyString = config.GetValue<string>("TAX_SETTINGS", "OpenMenuKey", "F10");
            // The parse ignores case. A name that is not a Keys member falls back to F10, and the
            // string is corrected too, so the notice and the next save show the key actually in
            // use.
            if (!Enum.TryParse(openMenuKeyString, true, out openMenuKey))
            {
                openMenuKey = Keys.F10;
                openMenuKeyString = "F10";
            }
            openCreditMenuKeyString = config.GetValue<string>("TAX_SETTINGS", "OpenCreditMenuKey", "F6");
            // Same fallback rule for the credit key, using F6.
            if (!Enum.TryParse(openCreditMenuKeyString, true, out openCreditMenuKey))
            {
                openCreditMenuKey = Keys.F6;
                openCreditMenuKeyString = "F6";
            }

            totalTaxCycleInGameDays = config.GetValue<int>("TAX_SETTINGS", "TaxCycleInGameDays", 5);
            // Falls back to the cycle length, so a file without DaysRemaining starts a full cycle.
            daysUntilTax = config.GetValue<int>("TAX_SETTINGS", "DaysRemaining", totalTaxCycleInGameDays);
            baseTaxRatePercent = config.GetValue<float>("TAX_SETTINGS", "BaseTaxRatePercent", 0.05f);
            taxRateStepPercent = config.GetValue<float>("TAX_SETTINGS", "TaxRateStepPercent", 0.05f);
            stackedRefundPool = config.GetValue<int>("TAX_SETTINGS", "StackedRefundPool", 0);
            // Prison state is restored as saved; OnTick then enforces the radius from the first
            // frame.
            isPlayerInPrison = config.GetValue<bool>("TAX_SETTINGS", "InPrison", false);
            prisonDaysRemaining = config.GetValue<int>("TAX_SETTINGS", "PrisonDaysRemaining", 0);
            taxEvadedPendingAudit = config.GetValue<bool>("TAX_SETTINGS", "TaxEvadedPendingAudit", false);
            sweepCount = config.GetValue<int>("TAX_SETTINGS", "SweepCount", 0);

            // Load credit settings
            creditScore = config.GetValue<int>("TAX_SETTINGS", "CreditScore", 300);
            creditLimit = config.GetValue<int>("TAX_SETTINGS", "CreditLimit", 500);
            creditBalanceOwed = config.GetValue<int>("TAX_SETTINGS", "CreditBalanceOwed", 0);
            creditDaysElapsed = config.GetValue<int>("TAX_SETTINGS", "CreditDaysElapsed", 0);
            hasActiveLoan = config.GetValue<bool>("TAX_SETTINGS", "HasActiveLoan", false);
            creditCardTier = config.GetValue<int>("TAX_SETTINGS", "CreditCardTier", 1);
            daysUntilCardFee = config.GetValue<int>("TAX_SETTINGS", "DaysUntilCardFee", 5);

            // Load business credit settings
            bizCreditScore = config.GetValue<int>("TAX_SETTINGS", "BizCreditScore", 500);
            bizCreditLimit = config.GetValue<int>("TAX_SETTINGS", "BizCreditLimit", 25000);
            bizBalanceOwed = config.GetValue<int>("TAX_SETTINGS", "BizBalanceOwed", 0);
            hasActiveBizLoan = config.GetValue<bool>("TAX_SETTINGS", "HasActiveBizLoan", false);
            bizCardTier = config.GetValue<int>("TAX_SETTINGS", "BizCardTier", 1);
            bizRepaymentCount = config.GetValue<int>("TAX_SETTINGS", "BizRepaymentCount", 0);
            daysUntilBizCardFee = config.GetValue<int>("TAX_SETTINGS", "DaysUntilBizCardFee", 10);
        }

        /// <summary>
        /// Writes every saved field back into the settings object and then saves the file. The
        /// community-service fields isDoingCommunityService, currentTrashCheckpoint and
        /// isCarryingTrashBag are not among the keys written.
        /// </summary>
        private void SaveConfiguration()
        {
            config.SetValue("TAX_SETTINGS", "OpenMenuKey", openMenuKeyString);
            config.SetValue("TAX_SETTINGS", "OpenCreditMenuKey", openCreditMenuKeyString);
            config.SetValue("TAX_SETTINGS", "TaxCycleInGameDays", totalTaxCycleInGameDays);
            config.SetValue("TAX_SETTINGS", "DaysRemaining", daysUntilTax);
            config.SetValue("TAX_SETTINGS", "BaseTaxRatePercent", baseTaxRatePercent);
            config.SetValue("TAX_SETTINGS", "TaxRateStepPercent", taxRateStepPercent);
            config.SetValue("TAX_SETTINGS", "StackedRefundPool", stackedRefundPool);
            config.SetValue("TAX_SETTINGS", "InPrison", isPlayerInPrison);
            config.SetValue("TAX_SETTINGS", "PrisonDaysRemaining", prisonDaysRemaining);
            config.SetValue("TAX_SETTINGS", "TaxEvadedPendingAudit", taxEvadedPendingAudit);
            config.SetValue("TAX_SETTINGS", "SweepCount", sweepCount);

            // Save credit properties
            config.SetValue("TAX_SETTINGS", "CreditScore", creditScore);
            config.SetValue("TAX_SETTINGS", "CreditLimit", creditLimit);
            config.SetValue("TAX_SETTINGS", "CreditBalanceOwed", creditBalanceOwed);
            config.SetValue("TAX_SETTINGS", "CreditDaysElapsed", creditDaysElapsed);
            config.SetValue("TAX_SETTINGS", "HasActiveLoan", hasActiveLoan);
            config.SetValue("TAX_SETTINGS", "CreditCardTier", creditCardTier);
            config.SetValue("TAX_SETTINGS", "DaysUntilCardFee", daysUntilCardFee);

            // Save business credit properties
            config.SetValue("TAX_SETTINGS", "BizCreditScore", bizCreditScore);
            config.SetValue("TAX_SETTINGS", "BizCreditLimit", bizCreditLimit);
            config.SetValue("TAX_SETTINGS", "BizBalanceOwed", bizBalanceOwed);
            config.SetValue("TAX_SETTINGS", "HasActiveBizLoan", hasActiveBizLoan);
            config.SetValue("TAX_SETTINGS", "BizCardTier", bizCardTier);
            config.SetValue("TAX_SETTINGS", "BizRepaymentCount", bizRepaymentCount);
            config.SetValue("TAX_SETTINGS", "DaysUntilBizCardFee", daysUntilBizCardFee);

            // Nothing reaches disk until this call, so SetValue alone does not change the file.
            config.Save();
        }

        /// <summary>
        /// Builds the personal credit menu. The display items are disabled so they only show
        /// values; the borrow and repay items carry the loan logic.
        /// </summary>
        private void InitializeCreditMenu()
        {
            creditMenu = new NativeMenu("Apex Credit Union", "Independent Credit & Loan Portal");
            menuPool.Add(creditMenu);

            creditKeyChangeItem = new NativeItem("Change Credit Key", "Active Key: " + openCreditMenuKeyString);
            creditKeyChangeItem.Description = "Click here, then press any key on your keyboard to rebind your Credit Menu key.";

            // Enabled false keeps the item from being activated; UpdateCreditMenuDisplay later
            // rewrites its Title with the tier name.
            creditCardTierItem = new NativeItem("Card Tier", GetCardTierName(creditCardTier));
            creditCardTierItem.Enabled = false;

            creditScoreItem = new NativeItem("Credit Score", string.Format("Score: {0} / 850", creditScore));
            creditScoreItem.Enabled = false;

            creditLimitItem = new NativeItem("Credit Limit", string.Format("Available Max: ${0:N0}", creditLimit));
            creditLimitItem.Enabled = false;

            creditBalanceItem = new NativeItem("Current Loan Balance", string.Format("Owed: ${0:N0}", creditBalanceOwed));
            creditBalanceItem.Enabled = false;

            borrowLoanItem = new NativeItem("Borrow Credit Cash", "Withdraw up to your max credit limit into cash.");
            payLoanItem = new NativeItem("Pay Off Loan Balance", "Instant repayment enabled.");
            openBizCreditPortalItem = new NativeItem("Business Credit Application", "Open enterprise business credit line portal.");

            // This only sets a flag. The rebind happens on the next KeyDown, which OnKeyDown takes
            // before any menu toggle check.
            creditKeyChangeItem.Activated += (sender, args) => {
                isListeningForCreditKey = true;
                Notification.PostTicker("~y~Press any key on your keyboard to set as new Credit Menu Key...~w~", true, true);
            };

            // The whole limit is paid out at once, with no partial draw. With a limit of 3,000,
            // cash rises by 3,000 and 3,000 is owed.
            borrowLoanItem.Activated += (sender, args) => {
                if (hasActiveLoan)
                {
                    Notification.PostTicker("~r~[Apex Bank]~w~ You already have an active loan balance to pay off first!", true, true);
                }
                else if (creditLimit <= 0)
                {
                    Notification.PostTicker("~r~[Apex Bank]~w~ Your credit limit is currently $0.", true, true);
                }
                else
                {
                    Game.Player.Money += creditLimit;
                    creditBalanceOwed = creditLimit;
                    hasActiveLoan = true;
                    // Resetting the counter starts the five free days before OnTick begins adding
                    // interest.
                    creditDaysElapsed = 0;
                    Notification.PostTicker(string.Format("~g~[Apex Bank]~w~ Successfully borrowed ~g~${0:N0}~w~!", creditLimit), true, true);
                    UpdateCreditMenuDisplay();
                    SaveConfiguration();
                }
            };

            // Repayment is all or nothing: cash must cover the full balance, including any
            // interest added while the loan was overdue.
            payLoanItem.Activated += (sender, args) => {
                if (!hasActiveLoan || creditBalanceOwed <= 0)
                {
                    Notification.PostTicker("~r~[Apex Bank]~w~ You have no active loan balance to pay off.", true, true);
                }
                else if (Game.Player.Money < creditBalanceOwed)
                {
                    Notification.PostTicker(string.Format("~r~[Apex Bank]~w~ Insufficient cash! You need ~r~${0:N0}~w~ to fully pay off your loan.", creditBalanceOwed), true, true);
                }
                else
                {
                    Game.Player.Money -= creditBalanceOwed;
                    // The amount is kept before the balance is zeroed so the progression notice
                    // can report what was paid.
                    int paidAmount = creditBalanceOwed;
                    creditBalanceOwed = 0;
                    hasActiveLoan = false;

                    // Score, limit and tier only rise on a successful repayment. The day counter
                    // is cleared afterwards, so a new loan starts fresh.
                    HandleCreditScoreAndTierProgression(paidAmount);
                    creditDaysElapsed = 0;

                    UpdateCreditMenuDisplay();
                    SaveConfiguration();
                }
            };

            // This menu is hidden first so only one credit menu is on screen; the business labels
            // are refreshed before the business menu is shown.
            openBizCreditPortalItem.Activated += (sender, args) => {
                creditMenu.Visible = false;
                UpdateBusinessCreditDisplay();
                businessCreditMenu.Visible = true;
            };

            creditMenu.Add(creditKeyChangeItem);
            creditMenu.Add(creditCardTierItem);
            creditMenu.Add(creditScoreItem);
            creditMenu.Add(creditLimitItem);
            creditMenu.Add(creditBalanceItem);
            creditMenu.Add(borrowLoanItem);
            creditMenu.Add(payLoanItem);
            creditMenu.Add(openBizCreditPortalItem);
        }

        /// <summary>
        /// Builds the business credit menu. Its loan has no limit check, no day counter and no
        /// interest, and only the repay handler changes tier and limit.
        /// </summary>
        private void InitializeBusinessCreditMenu()
        {
            businessCreditMenu = new NativeMenu("Apex Business Credit", "Enterprise Line of Credit Portal");
            menuPool.Add(businessCreditMenu);

            bizCreditTierItem = new NativeItem("Business Tier", GetBizCardTierName(bizCardTier));
            bizCreditTierItem.Enabled = false;

            bizCreditScoreItem = new NativeItem("Business Score", string.Format("Score: {0} / 850", bizCreditScore));
            bizCreditScoreItem.Enabled = false;

            bizCreditLimitItem = new NativeItem("Business Limit", string.Format("Limit: ${0:N0}", bizCreditLimit));
            bizCreditLimitItem.Enabled = false;

            bizCreditBalanceItem = new NativeItem("Business Balance Owed", string.Format("Owed: ${0:N0}", bizBalanceOwed));
            bizCreditBalanceItem.Enabled = false;

            borrowBizLoanItem = new NativeItem("Draw Business Credit Line", string.Format("Withdraw ${0:N0} in cash against business credit.", bizCreditLimit));
            payBizLoanItem = new NativeItem("Repay Business Loan", "Repay balance: +25 score, 2 repayments per tier up.");

            // A limit of any value is paid out in full and recorded as owed. Nothing in OnTick
            // adds interest to it or flags an audit for it.
            borrowBizLoanItem.Activated += (sender, args) => {
                if (hasActiveBizLoan)
                {
                    Notification.PostTicker("~r~[Apex Business]~w~ You already have an active business credit balance owed!", true, true);
                }
                else
                {
                    Game.Player.Money += bizCreditLimit;
                    bizBalanceOwed = bizCreditLimit;
                    hasActiveBizLoan = true;
                    Notification.PostTicker(string.Format("~g~[Apex Business]~w~ Successfully drew ~g~${0:N0}~w~ business credit!", bizCreditLimit), true, true);
                    UpdateBusinessCreditDisplay();
                    SaveConfiguration();
                }
            };

            payBizLoanItem.Activated += (sender, args) => {
                // With no balance, or cash below the balance, nothing changes and only a notice is
                // shown.
                if (!hasActiveBizLoan || bizBalanceOwed <= 0)
                {
                    Notification.PostTicker("~r~[Apex Business]~w~ No active business credit balance to repay.", true, true);
                }
                else if (Game.Player.Money < bizBalanceOwed)
                {
                    Notification.PostTicker(string.Format("~r~[Apex Business]~w~ Insufficient funds! You need ~r~${0:N0}~w~ to repay this business loan.", bizBalanceOwed), true, true);
                }
                else
                {
                    Game.Player.Money -= bizBalanceOwed;
                    int paidAmount = bizBalanceOwed;
                    bizBalanceOwed = 0;
                    hasActiveBizLoan = false;

                    // The score rises by 25, capped at 850: 840 becomes 850, not 865.
                    bizCreditScore = Math.Min(850, bizCreditScore + 25);
                    bizRepaymentCount++;

                    // From tier 1 with a count of 0, the first repayment makes the count 1. The
                    // second makes it 2, so the tier becomes 2 and the count restarts. At tier 7
                    // the count keeps climbing without a tier change.
                    if (bizRepaymentCount >= 2 && bizCardTier < 7)
                    {
                        bizCardTier++;
                        bizRepaymentCount = 0;
                    }

                    // The limit is set from the tier after any tier change, so a repayment without
                    // a tier rise reapplies the same fixed limit for tiers 1 to 6.
                    switch (bizCardTier)
                    {
                        case 1: bizCreditLimit = 25000; break;
                        case 2: bizCreditLimit = 50000; break;
                        case 3: bizCreditLimit = 75000; break;
                        case 4: bizCreditLimit = 140000; break;
                        case 5: bizCreditLimit = 180000; break;
                        case 6: bizCreditLimit = 260000; break;
                        // Tier 7 has no fixed limit. Coming from tier 6 at 260,000 it is raised to
                        // 350,000, and each later repayment adds 300,000: 650,000, then 950,000.
                        case 7:
                            if (bizCreditLimit < 350000) bizCreditLimit = 350000;
                            else bizCreditLimit += 300000;
                            break;
                    }

                    // Labels are refreshed before the notice, and the file is saved last.
                    UpdateBusinessCreditDisplay();
                    Notification.PostTicker("~g~[BIZ LOAN REPAID]~w~\n" +
                        string.Format("Paid: ${0:N0}\n", paidAmount) +
                        string.Format("Biz Score: ~g~{0}/850~w~\n", bizCreditScore) +
                        string.Format("Biz Limit: ~b~${0:N0}~w~\n", bizCreditLimit) +
                        "Card Tier: ~y~" + GetBizCardTierName(bizCardTier) + "~w~", true, true);

                    SaveConfiguration();
                }
            };

            businessCreditMenu.Add(bizCreditTierItem);
            businessCreditMenu.Add(bizCreditScoreItem);
            businessCreditMenu.Add(bizCreditLimitItem);
            businessCreditMenu.Add(bizCreditBalanceItem);
            businessCreditMenu.Add(borrowBizLoanItem);
            businessCreditMenu.Add(payBizLoanItem);
        }

        /// <summary>
        /// The fee text is the same for every tier and matches the flat 500 charged every tenth
        /// rollover in OnTick.
        /// </summary>
        private string GetBizCardTierName(int tier)
        {
            return string.Format("Tier {0} Business Card (Fee: $500 / 10 days)", tier);
        }

        /// <summary>
        /// The null checks allow calls before the items exist. Each Title includes its label
        /// because the whole title is replaced.
        /// </summary>
        private void UpdateBusinessCreditDisplay()
        {
            if (bizCreditTierItem != null) bizCreditTierItem.Title = GetBizCardTierName(bizCardTier);
            if (bizCreditScoreItem != null) bizCreditScoreItem.Title = string.Format("Business Score: {0} / 850", bizCreditScore);
            if (bizCreditLimitItem != null) bizCreditLimitItem.Title = string.Format("Business Limit: ${0:N0}", bizCreditLimit);
            if (bizCreditBalanceItem != null) bizCreditBalanceItem.Title = string.Format("Business Balance Owed: ${0:N0}", bizBalanceOwed);
        }

        /// <summary>
        /// Applies one repayment's reward by score band. Only the first matching band runs, so the
        /// score crosses at most one band boundary per call. The 850 block below can then add more
        /// limit in the same call.
        /// </summary>
        private void HandleCreditScoreAndTierProgression(int paidAmount)
        {
            // Each repayment in this band adds 50 score and 2,500 limit. From the defaults of 300
            // and 500, four repayments reach a score of 500 and a limit of 10,500, and the fourth
            // sets tier 2.
            if (creditScore >= 300 && creditScore < 500)
            {
                creditScore = Math.Min(500, creditScore + 50);
                creditLimit += 2500;
                if (creditScore >= 500 && creditCardTier < 2) creditCardTier = 2;
            }
            else if (creditScore >= 500 && creditScore < 650)
            {
                // The score is capped at 650. A limit under 7,500 jumps to 7,500, otherwise it
                // grows by 8,000, so 10,500 becomes 18,500.
                creditScore = Math.Min(650, creditScore + 50);
                if (creditLimit < 7500) creditLimit = 7500;
                else creditLimit += 8000;
                // Tier 3 is set on the repayment that brings the score to 650.
                if (creditScore >= 650 && creditCardTier < 3) creditCardTier = 3;
            }
            else if (creditScore >= 650 && creditScore <= 850)
            {
                // This band also covers a score already at 850. The limit has a floor of 15,500 or
                // grows by 17,250, and tier 4 comes once the score reaches 800 or more.
                creditScore = Math.Min(850, creditScore + 50);
                if (creditLimit < 15500) creditLimit = 15500;
                else creditLimit += 17250;
                if (creditScore >= 800 && creditCardTier < 4) creditCardTier = 4;
            }

            // This block runs after the band logic in the same call, so the repayment that lifts
            // the score to 850 also gets this bonus.
            if (creditScore >= 850)
            {
                // A floor, then an addition: a limit of 40,000 becomes 50,000 and then 75,000 in
                // the same repayment.
                if (creditLimit < 50000) creditLimit = 50000;
                if (creditLimit < 1000000)
                {
                    creditLimit += 25000;
                    // At a score of 850, each repayment adds the band's 17,250 and then 25,000
                    // while the limit is under a million. Tier 5 is set only when those 25,000
                    // carry the limit to a million or more.
                    if (creditLimit >= 1000000 && creditCardTier < 5)
                    {
                        creditCardTier = 5;
                    }
                }
                else
                {
                    // If the limit is already a million or more when checked here, the repayment
                    // adds 500,000 and sets tier 6 directly.
                    creditLimit += 500000;
                    creditCardTier = 6;
                }
            }

            // Posted after every change in this call, so it reports the new score, limit and tier.
            Notification.PostTicker("~g~[LOAN REPAID SUCCESSFULLY]~w~\n" +
                string.Format("Paid: ${0:N0}\n", paidAmount) +
                string.Format("Credit Score: ~g~{0}/850~w~\n", creditScore) +
                string.Format("New Limit: ~b~${0:N0}~w~\n", creditLimit) +
                "Active Card: ~y~" + GetCardTierName(creditCardTier) + "~w~", true, true);
        }

        /// <summary>
        /// The fee text mirrors GetCardMaintenanceFee. Any tier outside 1 to 6 shows the tier 1
        /// name.
        /// </summary>
        private string GetCardTierName(int tier)
        {
            switch (tier)
            {
                case 1: return "Tier 1: Beginner Card (Fee: $0 / 5 days)";
                case 2: return "Tier 2: Classic Card (Fee: $500 / 5 days)";
                case 3: return "Tier 3: Gold Card (Fee: $1,000 / 5 days)";
                case 4: return "Tier 4: Platinum Card (Fee: $2,500 / 5 days)";
                case 5: return "Tier 5: Diamond Black Card (Fee: $5,500 / 5 days)";
                case 6: return "Tier 6: Centurion Elite Card (Fee: $8,500 / 5 days)";
                default: return "Tier 1: Beginner Card";
            }
        }

        /// <summary>
        /// OnTick charges this every fifth rollover for tiers above 1. Unknown tiers cost nothing.
        /// </summary>
        private int GetCardMaintenanceFee(int tier)
        {
            switch (tier)
            {
                case 1: return 0;
                case 2: return 500;
                case 3: return 1000;
                case 4: return 2500;
                case 5: return 5500;
                case 6: return 8500;
                default: return 0;
            }
        }

        /// <summary>
        /// Builds the tax menu and a separate reset-confirmation menu, both in the pool. Their
        /// handlers hide one menu and show the other.
        /// </summary>
        private void InitializeMenu()
        {
            mainMenu = new NativeMenu("LA Tax Portal", "Government Taxation & Audit Portal");
            menuPool.Add(mainMenu);

            // --- Key Change Item ---
            keyChangeItem = new NativeItem("Change Menu Key", "Active Key: " + openMenuKeyString);
            keyChangeItem.Description = "Click here, then press any key on your keyboard to rebind your Tax Menu key.";

            // --- Status Info ---
            statusItem = new NativeItem("Status", GetStatusText());
            statusItem.Enabled = false;

            // --- Tax Cycle Days List Item ---
            NativeListItem<int> cycleDaysItem = new NativeListItem<int>(
                "Tax Cycle (In-Game Days)", 
                1, 2, 3, 4, 5, 6, 7, 10, 14, 30
            );
            cycleDaysItem.Description = "Set how many in-game days pass between tax assessments.";
            // Selects the entry equal to the saved cycle length so the list opens on the current
            // setting.
            cycleDaysItem.SelectedItem = totalTaxCycleInGameDays;

            // --- Step Percent List Item ---
            NativeListItem<string> stepRateItem = new NativeListItem<string>(
                "Tax Step Rate",
                new string[] { "2.5%", "5.0%", "7.5%", "10.0%" }
            );
            stepRateItem.Description = "Adjust the percentage step that tax tiers increase by.";
            // Preselects the saved step so the list shows the rate in use.
            stepRateItem.SelectedItem = (taxRateStepPercent * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";

            // --- Accumulated Refund Claim ---
            claimRefundItem = new NativeItem("Claim Stacked Refund Pool", string.Format("Claim accumulated refunds (Available: +${0:N0}).", stackedRefundPool));

            // --- Lawyer Parole Option ---
            lawyerParoleItem = new NativeItem("Hire Lawyer (50/50 Chance Parole)", "Pay $2,500 to hire a defense attorney. 50% chance to win parole and community service.");

            // Its handler, wired below, calls ProcessTaxAssessment directly, so a manual payment
            // leaves the day countdown untouched.
            NativeItem payTaxItem = new NativeItem("Pay Taxes Now", "Triggers an immediate tax assessment based on your current wealth tier.");
            // Evasion only sets the audit flag. The 60/40 roll happens later in
            // ExecuteIRSInvestigation, when the countdown reaches zero.
            NativeItem evadeTaxItem = new NativeItem("Evade Taxes (Risk Audit)", "Refuse tax payment! 60% chance of audit/prison/asset seizure, 40% chance to dodge.");
            
            // --- Reset Progress Confirmation Menu & Items ---
            NativeMenu resetConfirmMenu = new NativeMenu("Reset Progress", "Are you sure?");
            // Added to the pool so OnTick processes it with the other menus.
            menuPool.Add(resetConfirmMenu);

            NativeItem resetProgressItem = new NativeItem("Reset Progress", "Open confirmation menu to wipe all mod progress.");
            // Toggles the confirmation menu and hides the main menu, so at most one of them is on
            // screen.
            resetProgressItem.Activated += (sender, args) => {
                resetConfirmMenu.Visible = !resetConfirmMenu.Visible;
                mainMenu.Visible = false;
            };

            NativeItem confirmResetItem = new NativeItem("Yes, Reset Everything", "This will permanently reset your tax data, credit score, and status.");
            // Restores the same values as the field initializers. daysUntilTax instead restarts a
            // full cycle of the current length. Key bindings, cycle length and tax rates are kept.
            confirmResetItem.Activated += (sender, args) => {
                // Reset all values back to code defaults
                creditScore = 300;
                creditLimit = 500;
                creditBalanceOwed = 0;
                creditDaysElapsed = 0;
                hasActiveLoan = false;
                creditCardTier = 1;
                daysUntilCardFee = 5;

                bizCreditScore = 500;
                bizCreditLimit = 25000;
                bizBalanceOwed = 0;
                hasActiveBizLoan = false;
                bizCardTier = 1;
                bizRepaymentCount = 0;
                daysUntilBizCardFee = 10;

                stackedRefundPool = 0;
                isPlayerInPrison = false;
                // Clears the police-ignore flag that escape handling may have set, since the
                // prison state is being cleared.
                Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);
                prisonDaysRemaining = 0;
                taxEvadedPendingAudit = false;
                sweepCount = 0;
                isDoingCommunityService = false;
                daysUntilTax = totalTaxCycleInGameDays;

                // Cleared so a later sentence starts with all five sweep spots open.
                ResetSweepMarkers();
                SaveConfiguration();
                // Labels are refreshed after saving so every menu shows the restored defaults.
                UpdateCreditMenuDisplay();
                UpdateBusinessCreditDisplay();
                UpdateStatusDisplay();
                UpdateRefundDisplay();

                // Closes the confirmation without reopening the main menu.
                resetConfirmMenu.Visible = false;
                Notification.PostTicker("~r~[MOD RESET]~w~ All progress has been successfully reset to defaults.", true, true);
            };

            NativeItem cancelResetItem = new NativeItem("Cancel", "Return to main tax menu.");
            cancelResetItem.Activated += (sender, args) => {
                resetConfirmMenu.Visible = false;
                mainMenu.Visible = true;
            };
            resetConfirmMenu.Add(confirmResetItem);
            resetConfirmMenu.Add(cancelResetItem);

            // --- Event handlers & mapping ---
            keyChangeItem.Activated += (sender, args) => {
                isListeningForKey = true;
                Notification.PostTicker("~y~Press any key on your keyboard to set as new Tax Menu Key...~w~", true, true);
            };

            // Changing the cycle restarts the countdown at the new length. Switching to 10 with 2
            // days left sets 10 days until the next assessment.
            cycleDaysItem.ItemChanged += (sender, args) => {
                totalTaxCycleInGameDays = cycleDaysItem.SelectedItem;
                daysUntilTax = totalTaxCycleInGameDays;
                UpdateStatusDisplay();
                SaveConfiguration();
                Notification.PostTicker(string.Format("~g~Tax Cycle Updated:~w~ Set to every {0} in-game day(s).", totalTaxCycleInGameDays), true, true);
            };

            // Maps the shown label back to a fraction. A label not listed in the switch leaves the
            // rate unchanged.
            stepRateItem.ItemChanged += (sender, args) => {
                switch (stepRateItem.SelectedItem)
                {
                    case "2.5%": taxRateStepPercent = 0.025f; break;
                    case "5.0%": taxRateStepPercent = 0.05f; break;
                    case "7.5%": taxRateStepPercent = 0.075f; break;
                    case "10.0%": taxRateStepPercent = 0.10f; break;
                }
                SaveConfiguration();
                Notification.PostTicker("~g~Tax Step Updated:~w~ Set to " + stepRateItem.SelectedItem + " per wealth bracket.", true, true);
            };

            // Each handler delegates to a method below, so those methods hold the logic.
            lawyerParoleItem.Activated += (sender, args) => AttemptLawyerParole();
            claimRefundItem.Activated += (sender, args) => ClaimStackedRefund();
            payTaxItem.Activated += (sender, args) => ProcessTaxAssessment();
            evadeTaxItem.Activated += (sender, args) => AttemptTaxEvasion();
            
            mainMenu.Add(keyChangeItem);
            mainMenu.Add(statusItem);
            mainMenu.Add(cycleDaysItem);
            mainMenu.Add(stepRateItem);
            mainMenu.Add(claimRefundItem);
            mainMenu.Add(lawyerParoleItem);
            mainMenu.Add(payTaxItem);
            mainMenu.Add(evadeTaxItem);
            mainMenu.Add(resetProgressItem);
        }

        /// <summary>
        /// Runs every frame. Menus are processed first so they draw and take input while the prison
        /// or service logic runs. The daily block only runs on the frame when the clock's day of
        /// month changes.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            menuPool.Process();

            // Read once per frame; positions set later in this frame do not change this value.
            Vector3 playerPos = Game.Player.Character.Position;

            if (isPlayerInPrison)
            {
                // Leaving the radius adds a day to the sentence and puts the player back in the
                // cell. A wanted level is set, and the police are told to ignore the player until
                // release.
                if (playerPos.DistanceTo(PrisonCenter) > PrisonRadius)
                {
                    // Moving the player back to the cell in the same frame keeps the check from
                    // adding a day again on the next frame.
                    prisonDaysRemaining++; 
                    Game.Player.Character.Position = PrisonCellSpawn;
                    Game.Player.Wanted.SetWantedLevel(1, false);
                    Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
                    Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, true);
                    Notification.PostTicker("~r~[ESCAPE ATTEMPT CAUGHT]~w~\nGuards intercepted your escape! +1 In-Game Day added.", true, true);
                    SaveConfiguration();
                }

                // -1 means no uncleaned spot is within 1.8 units. If several are, the last one in
                // list order wins.
                int currentSweepIndex = -1;
                for (int i = 0; i < PrisonSweepLocations.Count; i++)
                {
                    if (!sweptLocations[i])
                    {
                        // Markers last one frame, so each uncleaned spot is drawn again every
                        // tick.
                        World.DrawMarker(MarkerType.VerticalCylinder, PrisonSweepLocations[i], Vector3.Zero, Vector3.Zero, new Vector3(1.5f, 1.5f, 0.8f), Color.FromArgb(200, 255, 215, 0));
                        if (playerPos.DistanceTo(PrisonSweepLocations[i]) < 1.8f) currentSweepIndex = i;
                    }
                }

                if (currentSweepIndex != -1)
                {
                    // The count shown is the number already cleaned, before this press.
                    Screen.ShowHelpTextThisFrame(string.Format("Press ~INPUT_CONTEXT~ to clean this spot (~g~{0}/5 completed~w~).", sweepCount));
                    // IsControlJustPressed fires once per press, so holding the key cleans only
                    // one spot.
                    if (Game.IsControlJustPressed(GTA.Control.Context))
                    {
                        sweptLocations[currentSweepIndex] = true;
                        sweepCount++;

                        // On the fifth spot the round resets, every marker returns, and one day
                        // comes off the sentence.
                        if (sweepCount >= 5)
                        {
                            sweepCount = 0;
                            ResetSweepMarkers();
                            prisonDaysRemaining--;
                            Notification.PostTicker("~g~[WORK COMPLETE]~w~ 1 Day deducted from your sentence.", true, true);

                            // Release returns at once, skipping the rest of this frame, including
                            // the day check. ReleaseFromPrisonToPoliceStation saves on its own.
                            if (prisonDaysRemaining <= 0)
                            {
                                ReleaseFromPrisonToPoliceStation();
                                return;
                            }
                        }
                        // Labels and the file are updated for each cleaned spot, not only when
                        // five are done.
                        UpdateStatusDisplay();
                        SaveConfiguration();
                    }
                }
            }

            // Checked separately from prison. AttemptLawyerParole clears the prison flag when it
            // sets this one.
            if (isDoingCommunityService)
            {
                // Stays in range while the flag is set, because DepositTrashBag clears the flag as
                // soon as the index reaches the count.
                Vector3 targetPos = TrashLocations[currentTrashCheckpoint];

                // Spawns the bag if none exists yet or the game removed it. If the model cannot be
                // used, this is tried again on the next frame.
                if (currentTrashBagProp == null || !currentTrashBagProp.Exists())
                {
                    SpawnTrashBagAtCurrentLocation();
                }

                // Before pickup the marker sits at the trash spot; after pickup it moves behind
                // the truck.
                if (!isCarryingTrashBag)
                {
                    World.DrawMarker(MarkerType.VerticalCylinder, targetPos, Vector3.Zero, Vector3.Zero, new Vector3(1.2f, 1.2f, 0.6f), Color.FromArgb(200, 255, 255, 0));
                    if (playerPos.DistanceTo(targetPos) < 2.5f)
                    {
                        Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to pick up the trash bag.");
                        if (Game.IsControlJustPressed(GTA.Control.Context)) PickUpTrashBag();
                    }
                }
                else
                {
                    // The drop-off marker and prompt only appear while the truck exists, so a bag
                    // can only be deposited then.
                    if (garbageTruck != null && garbageTruck.Exists())
                    {
                        // The offset is in the truck's own frame, so the drop-off marker stays 3.5
                        // units behind the truck as it moves.
                        Vector3 truckRearPos = garbageTruck.GetOffsetPosition(new Vector3(0, -3.5f, 0));
                        World.DrawMarker(MarkerType.VerticalCylinder, truckRearPos, Vector3.Zero, Vector3.Zero, new Vector3(1.8f, 1.8f, 1.0f), Color.FromArgb(200, 0, 255, 0));
                        if (playerPos.DistanceTo(truckRearPos) < 3.0f)
                        {
                            Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to throw the trash bag into the garbage truck.");
                            if (Game.IsControlJustPressed(GTA.Control.Context)) DepositTrashBag();
                        }
                    }
                }
            }

            // Any change of day counts as exactly one day, so a jump of several days at once is
            // still processed as one rollover.
            int currentDay = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
            if (currentDay != previousInGameDay)
            {
                previousInGameDay = currentDay;

                // --- Credit Card Daily Maintenance Fee Check ---
                if (creditCardTier > 1)
                {
                    // Only tiers 2 and up count down. At tier 3, 1,000 is charged every fifth
                    // rollover.
                    daysUntilCardFee--;
                    if (daysUntilCardFee <= 0)
                    {
                        daysUntilCardFee = 5;
                        int feeAmount = GetCardMaintenanceFee(creditCardTier);
                        // If cash is short, the fee is not taken or carried over; instead the
                        // score drops by 50, with a floor of 300.
                        if (Game.Player.Money >= feeAmount)
                        {
                            Game.Player.Money -= feeAmount;
                            Notification.PostTicker(string.Format("~y~[Credit Card Fee]~w~\nCharged ~r~${0:N0}~w~ maintenance fee for ~b~{1}~w~.", feeAmount, GetCardTierName(creditCardTier)), true, true);
                        }
                        else
                        {
                            creditScore = Math.Max(300, creditScore - 50);
                            Notification.PostTicker(string.Format("~r~[Credit Card Fee Default]~w~\nInsufficient funds for ${0:N0} card fee! Credit score dropped by 50.", feeAmount), true, true);
                        }
                    }
                }

                // --- Business Credit Daily Maintenance Fee Check ---
                daysUntilBizCardFee--;
                // Counts down every rollover, whatever the tier or loan state.
                if (daysUntilBizCardFee <= 0)
                {
                    daysUntilBizCardFee = 10;
                    int bizFeeAmount = 500;
                    if (Game.Player.Money >= bizFeeAmount)
                    {
                        Game.Player.Money -= bizFeeAmount;
                        Notification.PostTicker(string.Format("~y~[Business Credit Fee]~w~\nCharged ~r~${0:N0}~w~ maintenance fee for Tier {1} Business Card.", bizFeeAmount, bizCardTier), true, true);
                    }
                    else
                    {
                        // Same floor of 300 as the personal score, but the drop is 40.
                        bizCreditScore = Math.Max(300, bizCreditScore - 40);
                        Notification.PostTicker("~r~[Business Fee Default]~w~\nInsufficient funds for $500 business fee! Business score dropped by 40.", true, true);
                    }
                }

                // --- Loan Overdue Check ---
                if (hasActiveLoan)
                {
                    // Days 6 to 10 each add 5% of the current balance, compounding, and cost 25
                    // score. For example, 10,000 owed becomes 10,500 on day 6 and 11,025 on day 7.
                    creditDaysElapsed++;
                    if (creditDaysElapsed > 5 && creditDaysElapsed <= 10)
                    {
                        int interestAdded = (int)(creditBalanceOwed * 0.05f);
                        creditBalanceOwed += interestAdded;
                        creditScore = Math.Max(300, creditScore - 25);
                        Notification.PostTicker(string.Format("~r~[CREDIT ALERT]~w~ Loan overdue! Interest Added: +${0:N0}. Score: {1}", interestAdded, creditScore), true, true);
                    }
                    else if (creditDaysElapsed > 10)
                    {
                        // From day 11 no more interest is added; the audit flag is set each day
                        // instead and is acted on when the tax countdown reaches zero.
                        taxEvadedPendingAudit = true; 
                        Notification.PostTicker("~r~[FATAL CREDIT DEFAULT]~w~ Unpaid loan over 10 days flagged for fraud.", true, true);
                    }
                }

                // --- Tax Prison & Community Service ---
                if (isPlayerInPrison)
                {
                    // While in prison the tax countdown is paused, so no assessment happens during
                    // a sentence.
                    prisonDaysRemaining--;
                    if (prisonDaysRemaining <= 0)
                    {
                        ReleaseFromPrisonToPoliceStation();
                    }
                    else
                    {
                        Notification.PostTicker(string.Format("~r~[PRISON]~w~ {0} day(s) remaining.", prisonDaysRemaining), true, true);
                    }
                }
                else
                {
                    // Reaching zero triggers once and the countdown is refilled, so with a 5-day
                    // cycle an assessment runs on every fifth rollover.
                    daysUntilTax--;
                    if (daysUntilTax <= 0)
                    {
                        // A pending audit takes the place of the normal assessment for this cycle.
                        if (taxEvadedPendingAudit) ExecuteIRSInvestigation();
                        else ProcessTaxAssessment();
                        daysUntilTax = totalTaxCycleInGameDays;
                    }
                }
                // Labels and the file are refreshed once per rollover, after all the day's
                // changes.
                UpdateStatusDisplay();
                UpdateCreditMenuDisplay();
                UpdateBusinessCreditDisplay();
                SaveConfiguration();
            }
        }

        /// <summary>
        /// The null checks allow calls before the items exist. Each Title includes its label
        /// because the whole title is replaced.
        /// </summary>
        private void UpdateCreditMenuDisplay()
        {
            if (creditCardTierItem != null) creditCardTierItem.Title = GetCardTierName(creditCardTier);
            if (creditScoreItem != null) creditScoreItem.Title = string.Format("Credit Score: {0} / 850", creditScore);
            if (creditLimitItem != null) creditLimitItem.Title = string.Format("Credit Limit: ${0:N0}", creditLimit);
            if (creditBalanceItem != null) creditBalanceItem.Title = string.Format("Current Loan Balance: ${0:N0}", creditBalanceOwed);
        }

        /// <summary>
        /// Any existing bag is removed first, so at most one is tracked. The model is used only if
        /// it exists in the game files, and the loop then yields in 10 ms steps until it reports
        /// loaded.
        /// </summary>
        private void SpawnTrashBagAtCurrentLocation()
        {
            CleanupTrashBagProp();
            Vector3 currentTrashPos = TrashLocations[currentTrashCheckpoint];
            Model propModel = new Model("prop_cs_rub_binbag_01");
            propModel.Request(1000);
            if (propModel.IsInCdImage && propModel.IsValid)
            {
                while (!propModel.IsLoaded) Script.Wait(10);
                currentTrashBagProp = World.CreateProp(propModel, currentTrashPos, false, false);
                // Frozen so it stays in place until PickUpTrashBag unfreezes it.
                if (currentTrashBagProp != null) currentTrashBagProp.IsPositionFrozen = true;
            }
            // Releases the model request once the prop exists; the created prop is not affected.
            propModel.MarkAsNoLongerNeeded();
        }

        /// <summary>
        /// Unfreezes the bag and attaches it to a bone of the player's ped at a fixed offset. The
        /// carry flag is set even if no bag exists, so the truck marker still appears.
        /// </summary>
        private void PickUpTrashBag()
        {
            Ped player = Game.Player.Character;
            if (currentTrashBagProp != null && currentTrashBagProp.Exists())
            {
                currentTrashBagProp.IsPositionFrozen = false;
                int handBone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, player.Handle, 57005);
                Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, currentTrashBagProp.Handle, player.Handle, handBone, 0.20f, 0.20f, 0.0f, 0.0f, 0.0f, 0.0f, true, true, false, false, 2, true);
            }
            isCarryingTrashBag = true;
            Notification.PostTicker("~y~[COMMUNITY SERVICE]~w~ Carry trash bag to the truck!", true, true);
        }

        /// <summary>
        /// The bag is deleted rather than detached, and the checkpoint advances. After the fifth
        /// deposit the index is 5, equal to the count, so the service ends; otherwise the next stop
        /// is set up.
        /// </summary>
        private void DepositTrashBag()
        {
            CleanupTrashBagProp();
            isCarryingTrashBag = false;
            currentTrashCheckpoint++;
            
            if (currentTrashCheckpoint >= TrashLocations.Count)
            {
                isDoingCommunityService = false;
                if (currentTrashBlip != null && currentTrashBlip.Exists()) currentTrashBlip.Delete();
                Notification.PostTicker("~g~[COMMUNITY SERVICE COMPLETE]~w~ All pickups finished.", true, true);
                // The truck is released to the game rather than deleted, so it may stay in the
                // world.
                if (garbageTruck != null && garbageTruck.Exists()) garbageTruck.MarkAsNoLongerNeeded(); 
            }
            else
            {
                // Reports the number of stops just completed, for example 1 after the first
                // deposit.
                Notification.PostTicker(string.Format("~g~[PICKUP {0}/5 COMPLETE]~w~ Drive to next marker!", currentTrashCheckpoint), true, true);
                CreateTrashBlip(TrashLocations[currentTrashCheckpoint]);
                SpawnTrashBagAtCurrentLocation();
            }
            // Only the status label is refreshed; no save happens here.
            UpdateStatusDisplay();
        }

        /// <summary>
        /// The field is cleared only after a delete. When the prop no longer exists the reference
        /// is kept, and callers test Exists before using it.
        /// </summary>
        private void CleanupTrashBagProp()
        {
            if (currentTrashBagProp != null && currentTrashBagProp.Exists())
            {
                currentTrashBagProp.Delete();
                currentTrashBagProp = null;
            }
        }

        /// <summary>
        /// Sets every flag to false so each sweep spot is drawn and selectable again.
        /// </summary>
        private void ResetSweepMarkers() => Array.Clear(sweptLocations, 0, sweptLocations.Length);

        /// <summary>
        /// Clears all prison state, restores police attention, moves the player and saves. Both the
        /// sweep path and the daily countdown call it.
        /// </summary>
        private void ReleaseFromPrisonToPoliceStation()
        {
            isPlayerInPrison = false;
            Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);
            prisonDaysRemaining = 0;
            sweepCount = 0;
            ResetSweepMarkers();
            Game.Player.Character.Position = CityPoliceStationSpawn;
            Notification.PostTicker("~g~[RELEASED FROM PRISON]~w~ Released at Mission Row.", true, true);
            SaveConfiguration();
        }

        /// <summary>
        /// The 2,500 fee is taken before the roll and kept on failure. rand.Next(1, 101) returns 1
        /// to 100, so values 1 to 50 succeed, a 50% chance.
        /// </summary>
        private void AttemptLawyerParole()
        {
            if (!isPlayerInPrison)
            {
                Notification.PostTicker("~r~[Lawyer Notice]~w~ You are not in prison.", true, true);
                return;
            }
            if (Game.Player.Money < 2500)
            {
                Notification.PostTicker("~r~[Lawyer Declined]~w~ $2,500 cash required.", true, true);
                return;
            }

            Game.Player.Money -= 2500;
            Random rand = new Random();
            if (rand.Next(1, 101) <= 50)
            {
                isPlayerInPrison = false;
                Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);
                prisonDaysRemaining = 0;
                sweepCount = 0;
                ResetSweepMarkers();
                // Community service always starts from the first trash location.
                isDoingCommunityService = true;
                currentTrashCheckpoint = 0;

                // Any earlier truck is deleted so only one is tracked.
                if (garbageTruck != null && garbageTruck.Exists()) garbageTruck.Delete(); 
                garbageTruck = World.CreateVehicle(new Model("Trash"), GarbageTruckSpawnPos, GarbageTruckSpawnHeading);
                // The player is seated only if the truck was created.
                if (garbageTruck != null) Game.Player.Character.SetIntoVehicle(garbageTruck, GTA.VehicleSeat.Driver);
                
                CreateTrashBlip(TrashLocations[0]);
                SpawnTrashBagAtCurrentLocation();
                Notification.PostTicker("~g~[PAROLE GRANTED]~w~ Complete community service.", true, true);
                // The tax menu is hidden so the player can start driving.
                mainMenu.Visible = false;
            }
            else Notification.PostTicker("~r~[PAROLE DENIED]~w~ Retainer lost, sentence continues.", true, true);
            SaveConfiguration();
        }

        /// <summary>
        /// Replaces the single tracked blip and turns on a route to the target.
        /// </summary>
        private void CreateTrashBlip(Vector3 targetPos)
        {
            if (currentTrashBlip != null && currentTrashBlip.Exists()) currentTrashBlip.Delete();
            currentTrashBlip = World.CreateBlip(targetPos);
            currentTrashBlip.Sprite = BlipSprite.Trash;
            currentTrashBlip.Color = BlipColor.Yellow;
            currentTrashBlip.Name = "Community Service: Trash Pickup";
            currentTrashBlip.ShowRoute = true;
        }

        /// <summary>
        /// Taxes current cash at its bracket rate. With base and step both 0.05, 600,000 cash falls
        /// in the 500,000 bracket at 0.15, so 90,000 is charged and 9,000 goes to the refund pool.
        /// </summary>
        private void ProcessTaxAssessment()
        {
            int currentCash = Game.Player.Money;
            // Zero or negative cash returns before the audit flag is cleared and before saving.
            if (currentCash <= 0) return;

            float taxRate = GetDynamicTaxRate(currentCash);
            // The cast truncates: 10 cash at 0.05 gives 0, so nothing is charged.
            int taxCharge = (int)(currentCash * taxRate);

            if (taxCharge > 0 && currentCash >= taxCharge)
            {
                Game.Player.Money -= taxCharge;
                int refundAmount = (int)(taxCharge * RefundPercentage);
                stackedRefundPool += refundAmount;
                Notification.PostTicker(string.Format("~r~[TAX AUDIT]~w~ Deducted: -${0:N0}. Refund pool: +${1:N0}", taxCharge, refundAmount), true, true);
            }
            // Cleared even when nothing was charged, so any positive-cash assessment settles a
            // pending audit.
            taxEvadedPendingAudit = false;
            UpdateRefundDisplay();
            SaveConfiguration();
        }

        /// <summary>
        /// While an audit is already pending, a second evasion returns with no message.
        /// </summary>
        private void AttemptTaxEvasion()
        {
            if (taxEvadedPendingAudit) return;
            taxEvadedPendingAudit = true;
            Notification.PostTicker("~y~[TAX EVASION]~w~ Audit pending end of cycle.", true, true);
            SaveConfiguration();
        }

        /// <summary>
        /// rand.Next(1, 101) returns 1 to 100, so values 1 to 60 mean a 60% chance of sentencing.
        /// On a hit, cash is set to exactly 2,500 whatever it was before, and the sentence is 4
        /// days.
        /// </summary>
        private void ExecuteIRSInvestigation()
        {
            Random rand = new Random();
            if (rand.Next(1, 101) <= 60)
            {
                int seized = Game.Player.Money;
                Game.Player.Money = 2500; 
                isPlayerInPrison = true;
                prisonDaysRemaining = 4;
                sweepCount = 0;
                ResetSweepMarkers();

                // The wanted level is cleared at sentencing; OnTick enforces the radius from the
                // next frame.
                Game.Player.Wanted.SetWantedLevel(0, false);
                Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
                Game.Player.Character.Position = PrisonCellSpawn;
                Notification.PostTicker(string.Format("~r~[IRS CRACKDOWN]~w~ Assets seized (-${0:N0}). Sentenced to 4 days.", seized), true, true);
            }
            else Notification.PostTicker("~g~[AUDIT DODGED]~w~ You got away free!", true, true);
            // Cleared on both outcomes, so the next cycle is a normal assessment unless the player
            // evades again or a loan defaults.
            taxEvadedPendingAudit = false;
            SaveConfiguration();
        }

        /// <summary>
        /// Pays out the whole pool and zeroes it. An empty or negative pool only shows a notice.
        /// </summary>
        private void ClaimStackedRefund()
        {
            if (stackedRefundPool <= 0)
            {
                Notification.PostTicker("~r~[Refund Failed]~w~ No refunds available.", true, true);
                return;
            }
            Game.Player.Money += stackedRefundPool;
            // The message uses the pool before it is zeroed on the next line.
            Notification.PostTicker(string.Format("~g~[Refund Claimed]~w~ +${0:N0}", stackedRefundPool), true, true);
            stackedRefundPool = 0;
            UpdateRefundDisplay();
            SaveConfiguration();
        }

        /// <summary>
        /// Checked in priority order: community service, prison, pending audit, then the plain
        /// countdown. The pickup count is 1-based, so checkpoint 0 shows 1/5.
        /// </summary>
        private string GetStatusText()
        {
            if (isDoingCommunityService) return string.Format("COMMUNITY SERVICE: Pickup {0}/5", currentTrashCheckpoint + 1);
            if (isPlayerInPrison) return string.Format("IN PRISON: {0} day(s) remaining", prisonDaysRemaining);
            if (taxEvadedPendingAudit) return string.Format("INVESTIGATION: Audit in {0} day(s)", daysUntilTax);
            return string.Format("{0} in-game day(s) until tax audit", daysUntilTax);
        }

        /// <summary>
        /// The "Status: " prefix is added here because the whole Title is replaced.
        /// </summary>
        private void UpdateStatusDisplay()
        {
            if (statusItem != null) statusItem.Title = "Status: " + GetStatusText();
        }

        /// <summary>
        /// The description is rewritten with the current pool so the menu shows what a claim would
        /// pay.
        /// </summary>
        private void UpdateRefundDisplay()
        {
            if (claimRefundItem != null) claimRefundItem.Description = string.Format("Claim accumulated refunds (Available: +${0:N0}).", stackedRefundPool);
        }

        /// <summary>
        /// Brackets are checked from the highest down and the first threshold met wins; the
        /// thresholds are inclusive. With base and step of 0.05, 99,999 pays 0.05, 100,000 pays
        /// 0.10 and 10,000,000 pays 0.25.
        /// </summary>
        private float GetDynamicTaxRate(int cash)
        {
            if (cash >= 10000000) return baseTaxRatePercent + (taxRateStepPercent * 4);
            if (cash >= 1000000) return baseTaxRatePercent + (taxRateStepPercent * 3);
            if (cash >= 500000) return baseTaxRatePercent + (taxRateStepPercent * 2);
            if (cash >= 100000) return baseTaxRatePercent + (taxRateStepPercent * 1);
            return baseTaxRatePercent;
        }

        /// <summary>
        /// Rebind listening comes first: the next key of any kind becomes the new binding, and the
        /// return keeps that same press from also toggling a menu.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Listen for Tax Menu key rebind
            if (isListeningForKey)
            {
                // Any key is taken as is; it is not checked against the credit menu binding.
                openMenuKey = e.KeyCode;
                openMenuKeyString = openMenuKey.ToString();
                isListeningForKey = false;
                
                if (keyChangeItem != null)
                {
                    // The new key is shown on the item through AltTitle.
                    keyChangeItem.AltTitle = openMenuKeyString;
                }
                
                SaveConfiguration();
                Notification.PostTicker("~g~Tax Menu Key rebound to: ~y~" + openMenuKeyString + "~w~", true, true);
                return;
            }

            // Listen for Credit Menu key rebind
            if (isListeningForCreditKey)
            {
                openCreditMenuKey = e.KeyCode;
                openCreditMenuKeyString = openCreditMenuKey.ToString();
                isListeningForCreditKey = false;

                if (creditKeyChangeItem != null)
                {
                    creditKeyChangeItem.AltTitle = openCreditMenuKeyString;
                }

                SaveConfiguration();
                Notification.PostTicker("~g~Credit Menu Key rebound to: ~y~" + openCreditMenuKeyString + "~w~", true, true);
                return;
            }

            // The tax key toggles the tax menu and hides both credit menus. It is checked before
            // the credit key, so if both keys were the same, the tax menu would win.
            if (e.KeyCode == openMenuKey)
            {
                mainMenu.Visible = !mainMenu.Visible;
                if (creditMenu.Visible) creditMenu.Visible = false;
                if (businessCreditMenu.Visible) businessCreditMenu.Visible = false;
            }
            else if (e.KeyCode == openCreditMenuKey)
            {
                // From the business menu the credit key returns to the personal credit menu
                // instead of closing.
                if (businessCreditMenu.Visible)
                {
                    businessCreditMenu.Visible = false;
                    creditMenu.Visible = true;
                }
                else
                {
                    creditMenu.Visible = !creditMenu.Visible;
                    if (mainMenu.Visible) mainMenu.Visible = false;
                }
            }
        }
    }
}
