/*
 * Runs an in-game bank with checking, savings and business balances that the player moves wallet
 * cash into and out of through a menu opened at fixed map spots. The constructor reads the three
 * balances from an INI file, builds the menus and their button handlers, places map blips and then
 * hooks OnTick. Each tick drives the menu pool, counts toward a savings interest payout and draws
 * a marker at each spot, opening the main menu when the player stands near one and presses the
 * context control. Each successful deposit, withdrawal or interest payout rewrites all three
 * balances to the INI file, so the file holds the totals as of the last change.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using Screen = GTA.UI.Screen;
using LemonUI;
using LemonUI.Menus;

namespace BankMod
{
    /// <summary>
    /// Derives from Script so the scripting host constructs it and raises Tick repeatedly; all
    /// state lives in this one instance.
    /// </summary>
    public class BankMod : Script
    {
        // ======================================================================
        // LEMONUI MENU & BANK STATES
        // ======================================================================
        private ObjectPool menuPool;
        /// <summary>
        /// The menus are kept as fields because OnTick toggles the main menu and force-closes the
        /// three submenus.
        /// </summary>
        private NativeMenu bankMenu;
        private NativeMenu checkingMenu;
        private NativeMenu savingsMenu;
        private NativeMenu businessMenu;
        private ScriptSettings config;

        /// <summary>
        /// These starting values are replaced by LoadConfiguration in the constructor, so they
        /// matter only as the defaults written to a new INI file.
        /// </summary>
        private int checkingBalance = 4000;
        private long savingsBalance = 0;
        private int businessAccountBalance = 4000;
        /// <summary>
        /// Counts OnTick calls since the last interest payout; it is not saved, so a script reload
        /// starts the count again from zero.
        /// </summary>
        private int interestTicks = 0;

        // Configurable input options: $100 to $50,000,000
        private readonly List<int> customAmounts = new List<int>() { 100, 500, 1000, 5000, 10000, 25000, 50000, 100000, 250000, 500000, 1000000, 10000000, 50000000 };

        // ======================================================================
        // BANK GPS LOCATIONS & MAP BLIPS
        // ======================================================================
        private readonly List<Vector3> bankLocations = new List<Vector3>()
        {
            new Vector3(150.2f, -1040.6f, 29.4f),
            new Vector3(-1212.9f, -330.8f, 37.8f),
            new Vector3(-2962.6f, 482.2f, 15.7f),
            new Vector3(314.2f, -278.6f, 54.2f),
            new Vector3(-112.2f, 6469.1f, 31.6f)
        };

        /// <summary>
        /// Holds one blip per entry in bankLocations, in the same order, created once in the
        /// constructor.
        /// </summary>
        private List<Blip> bankBlips = new List<Blip>();

        public BankMod()
        {
            // Loading must come before InitializeBankMenus, since the status items take their
            // first description text from the balances at that moment.
            LoadConfiguration();
            menuPool = new ObjectPool();
            InitializeBankMenus();
            CreateBankBlips();

            // Tick is attached only after the menus exist, because OnTick reads bankMenu and the
            // submenus on its first call.
            Tick += OnTick;
            Notification.PostTicker("~g~[BankMod]~w~ World Banking active! Walk up to any bank marker on your map and press ~y~E~w~ to open accounts.", true, true);
        }

        private void LoadConfiguration()
        {
            // A relative path, resolved against the process working directory.
            string settingsPath = "scripts/BankModConfig.ini";
            // On first run the file is created holding the defaults, so ScriptSettings.Load below
            // always finds a file and SaveConfiguration has a file to write back to.
            if (!File.Exists(settingsPath))
            {
                File.WriteAllText(settingsPath, "[BANK_SETTINGS]\nCheckingBalance=4000\nSavingsBalance=0\nBusinessAccountBalance=4000\n");
            }
            config = ScriptSettings.Load(settingsPath);
            // GetValue returns the given default when the key is missing, so a hand-edited file
            // lacking a key still yields 4000, 0 or 4000.
            checkingBalance = config.GetValue<int>("BANK_SETTINGS", "CheckingBalance", 4000);
            savingsBalance = config.GetValue<long>("BANK_SETTINGS", "SavingsBalance", 0);
            businessAccountBalance = config.GetValue<int>("BANK_SETTINGS", "BusinessAccountBalance", 4000);
        }

        /// <summary>
        /// All three keys are written on each call, even when only one balance changed, and Save
        /// flushes them to the INI file.
        /// </summary>
        private void SaveConfiguration()
        {
            config.SetValue<int>("BANK_SETTINGS", "CheckingBalance", checkingBalance);
            config.SetValue<long>("BANK_SETTINGS", "SavingsBalance", savingsBalance);
            config.SetValue<int>("BANK_SETTINGS", "BusinessAccountBalance", businessAccountBalance);
            config.Save();
        }

        // ======================================================================
        // LEMONUI LOCALIZED MENU SYSTEM
        // ======================================================================
        private NativeItem checkingInfoItem;
        private NativeListItem<int> checkingAmountSelector;
        private NativeItem depositCheckingBtn;
        private NativeItem withdrawCheckingBtn;

        private NativeItem savingsInfoItem;
        private NativeListItem<int> savingsAmountSelector;
        private NativeItem depositSavingsBtn;
        private NativeItem withdrawSavingsBtn;

        private NativeItem businessInfoItem;
        private NativeListItem<int> businessAmountSelector;
        private NativeItem depositBusinessBtn;
        private NativeItem withdrawBusinessBtn;

        /// <summary>
        /// Builds one main menu with three submenus, each holding a status line, an amount picker
        /// and two buttons, then wires the six button handlers.
        /// </summary>
        private void InitializeBankMenus()
        {
            // 1. Main Bank Teller Menu
            bankMenu = new NativeMenu("Bank Accounts", "MANAGE CHECKING, SAVINGS & BUSINESS");
            // Each menu must be in the pool, because menuPool.Process in OnTick only draws and
            // handles input for pooled menus.
            menuPool.Add(bankMenu);

            // 2. Checking Account Submenu
            checkingMenu = new NativeMenu("Checking Account", "Manage Checking Funds");
            menuPool.Add(checkingMenu);
            // AddSubMenu returns the entry that opens the submenu from the main menu; its title
            // and description are then overridden here.
            NativeSubmenuItem checkingSubmenu = bankMenu.AddSubMenu(checkingMenu);
            checkingSubmenu.Title = "Checking Account";
            checkingSubmenu.Description = "View balance and manage deposits/withdrawals.";

            // 3. Savings Account Submenu
            savingsMenu = new NativeMenu("Savings Account", "Manage Savings (Earns 5% Interest)");
            menuPool.Add(savingsMenu);
            NativeSubmenuItem savingsSubmenu = bankMenu.AddSubMenu(savingsMenu);
            savingsSubmenu.Title = "Savings Account (5%)";
            savingsSubmenu.Description = "View balance and manage deposits/withdrawals.";

            // 4. Business Account Submenu
            businessMenu = new NativeMenu("Business Account", "Manage Corporate Funds");
            menuPool.Add(businessMenu);
            NativeSubmenuItem businessSubmenu = bankMenu.AddSubMenu(businessMenu);
            businessSubmenu.Title = "Business Account";
            businessSubmenu.Description = "View balance and manage deposits/withdrawals.";

            // ========== CHECKING MENU ITEMS ==========
            checkingInfoItem = new NativeItem("Account Status", $"Balance: ${checkingBalance:N0}");
            // Disabled so the status line shows text but cannot be activated.
            checkingInfoItem.Enabled = false;
            // Each picker gets its own array from customAmounts, and its SelectedItem is the
            // amount every button on that submenu uses.
            checkingAmountSelector = new NativeListItem<int>("Input Amount", customAmounts.ToArray());
            depositCheckingBtn = new NativeItem("Deposit", "Deposit selected custom amount to Checking.");
            withdrawCheckingBtn = new NativeItem("Withdraw", "Withdraw selected custom amount from Checking.");
            checkingMenu.Add(checkingInfoItem);
            checkingMenu.Add(checkingAmountSelector);
            checkingMenu.Add(depositCheckingBtn);
            checkingMenu.Add(withdrawCheckingBtn);

            // ========== SAVINGS MENU ITEMS ==========
            savingsInfoItem = new NativeItem("Account Status", $"Balance: ${savingsBalance:N0}");
            savingsInfoItem.Enabled = false;
            savingsAmountSelector = new NativeListItem<int>("Input Amount", customAmounts.ToArray());
            depositSavingsBtn = new NativeItem("Deposit", "Deposit selected custom amount to Savings.");
            withdrawSavingsBtn = new NativeItem("Withdraw", "Withdraw selected custom amount from Savings.");
            savingsMenu.Add(savingsInfoItem);
            savingsMenu.Add(savingsAmountSelector);
            savingsMenu.Add(depositSavingsBtn);
            savingsMenu.Add(withdrawSavingsBtn);

            // ========== BUSINESS MENU ITEMS ==========
            businessInfoItem = new NativeItem("Account Status", $"Balance: ${businessAccountBalance:N0}");
            businessInfoItem.Enabled = false;
            businessAmountSelector = new NativeListItem<int>("Input Amount", customAmounts.ToArray());
            depositBusinessBtn = new NativeItem("Deposit", "Deposit selected custom amount to Business.");
            withdrawBusinessBtn = new NativeItem("Withdraw", "Withdraw selected custom amount from Business.");
            businessMenu.Add(businessInfoItem);
            businessMenu.Add(businessAmountSelector);
            businessMenu.Add(depositBusinessBtn);
            businessMenu.Add(withdrawBusinessBtn);

            // ========== MENU ACTION HANDLERS ==========
            
            // Checking Deposit/Withdraw
            depositCheckingBtn.Activated += (sender, args) =>
            {
                // The check is against the wallet. Example: wallet 3000 with 5000 selected posts
                // the insufficient-cash notice and changes nothing; with 1000 selected, the wallet
                // drops to 2000 and checking goes from 4000 to 5000.
                int amount = checkingAmountSelector.SelectedItem;
                if (Game.Player.Money >= amount)
                {
                    Game.Player.Money -= amount;
                    checkingBalance += amount;
                    // The display is refreshed before saving so the open menu shows the new
                    // balance at once.
                    UpdateDisplay();
                    SaveConfiguration();
                    Notification.PostTicker($"~g~[Bank]~w~ Deposited ${amount:N0} to Checking.", true, true);
                }
                else
                {
                    Notification.PostTicker("~r~[Bank]~w~ Insufficient cash in wallet!", true, true);
                }
            };

            withdrawCheckingBtn.Activated += (sender, args) =>
            {
                int amount = checkingAmountSelector.SelectedItem;
                // A withdrawal checks the account, not the wallet: checking 4000 with 5000
                // selected fails, while 2500 selected leaves 1500 and adds 2500 to the wallet.
                if (checkingBalance >= amount)
                {
                    checkingBalance -= amount;
                    Game.Player.Money += amount;
                    UpdateDisplay();
                    SaveConfiguration();
                    Notification.PostTicker($"~g~[Bank]~w~ Withdrew ${amount:N0} from Checking.", true, true);
                }
                else
                {
                    Notification.PostTicker("~r~[Bank]~w~ Insufficient checking balance!", true, true);
                }
            };

            // Savings Deposit/Withdraw
            depositSavingsBtn.Activated += (sender, args) =>
            {
                int amount = savingsAmountSelector.SelectedItem;
                if (Game.Player.Money >= amount)
                {
                    Game.Player.Money -= amount;
                    // The int amount widens into the long savings balance, which is also the only
                    // balance that grows by interest.
                    savingsBalance += amount;
                    UpdateDisplay();
                    SaveConfiguration();
                    Notification.PostTicker($"~g~[Bank]~w~ Deposited ${amount:N0} to Savings.", true, true);
                }
                else
                {
                    Notification.PostTicker("~r~[Bank]~w~ Insufficient cash in wallet!", true, true);
                }
            };

            withdrawSavingsBtn.Activated += (sender, args) =>
            {
                int amount = savingsAmountSelector.SelectedItem;
                // Savings withdrawals follow the same rule as checking: the selected amount must
                // not exceed the savings balance.
                if (savingsBalance >= amount)
                {
                    savingsBalance -= amount;
                    Game.Player.Money += amount;
                    UpdateDisplay();
                    SaveConfiguration();
                    Notification.PostTicker($"~g~[Bank]~w~ Withdrew ${amount:N0} from Savings.", true, true);
                }
                else
                {
                    Notification.PostTicker("~r~[Bank]~w~ Insufficient savings balance!", true, true);
                }
            };

            // Business Deposit/Withdraw
            depositBusinessBtn.Activated += (sender, args) =>
            {
                int amount = businessAmountSelector.SelectedItem;
                // The business account behaves the same as checking, with its own picker and
                // balance.
                if (Game.Player.Money >= amount)
                {
                    Game.Player.Money -= amount;
                    businessAccountBalance += amount;
                    UpdateDisplay();
                    SaveConfiguration();
                    Notification.PostTicker($"~g~[Bank]~w~ Deposited ${amount:N0} to Business Account.", true, true);
                }
                else
                {
                    Notification.PostTicker("~r~[Bank]~w~ Insufficient cash in wallet!", true, true);
                }
            };

            withdrawBusinessBtn.Activated += (sender, args) =>
            {
                int amount = businessAmountSelector.SelectedItem;
                // Fails when the selected amount exceeds the business balance; neither the balance
                // nor the wallet changes on failure.
                if (businessAccountBalance >= amount)
                {
                    businessAccountBalance -= amount;
                    Game.Player.Money += amount;
                    UpdateDisplay();
                    SaveConfiguration();
                    Notification.PostTicker($"~g~[Bank]~w~ Withdrew ${amount:N0} from Business Account.", true, true);
                }
                else
                {
                    Notification.PostTicker("~r~[Bank]~w~ Insufficient business account balance!", true, true);
                }
            };
        }

        /// <summary>
        /// Places one dollar-sign blip at each bank location; short-range blips show on the radar
        /// only when the player is near.
        /// </summary>
        private void CreateBankBlips()
        {
            foreach (Vector3 loc in bankLocations)
            {
                Blip blip = World.CreateBlip(loc);
                blip.Sprite = BlipSprite.DollarSign;
                blip.Color = BlipColor.Green;
                blip.Name = "Maze Bank Branch";
                blip.IsShortRange = true;
                bankBlips.Add(blip);
            }
        }

        private void UpdateDisplay()
        {
            // The status items start with the balance in their description, and this method writes
            // it into the title and the description. Until the first call, the title reads only
            // "Account Status".
            if (checkingInfoItem != null) checkingInfoItem.Title = $"Account Status: ${checkingBalance:N0}";
            if (savingsInfoItem != null) savingsInfoItem.Title = $"Account Status: ${savingsBalance:N0}";
            if (businessInfoItem != null) businessInfoItem.Title = $"Account Status: ${businessAccountBalance:N0}";
            if (checkingInfoItem != null) checkingInfoItem.Description = $"Balance: ${checkingBalance:N0}";
            if (savingsInfoItem != null) savingsInfoItem.Description = $"Balance: ${savingsBalance:N0}";
            if (businessInfoItem != null) businessInfoItem.Description = $"Balance: ${businessAccountBalance:N0}";
        }

        /// <summary>
        /// Runs every script tick and is the only place menus are processed, interest is paid and
        /// the menu is opened.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            // Must run on each tick, or the menus neither draw nor react to input while visible.
            menuPool.Process();

            // Automatic 5% Interest Accrual (Every ~20 minutes of gameplay)
            interestTicks++;
            // The payout is counted in calls to OnTick, so the real time between payouts depends
            // on how often Tick fires.
            if (interestTicks >= 72000)
            {
                interestTicks = 0;
                // Interest is truncated toward zero. Example: a savings balance of 12345 gives
                // 617.25, so 617 is added and the balance becomes 12962.
                long interestAmount = (long)(savingsBalance * 0.05f);
                // Balances below 20 yield 0 here, so nothing is added, saved or announced, yet the
                // counter above has already been reset.
                if (interestAmount > 0)
                {
                    savingsBalance += interestAmount;
                    SaveConfiguration();
                    Notification.PostTicker($"~g~[Savings]~w~ Earned 5% interest: +${interestAmount:N0}", true, true);
                }
            }

            // ======================================================================
            // PROXIMITY SENSING & INTERACTION ENGINE
            // Draws green floor cylinder marks & opens bank menu when near
            // ======================================================================
            Vector3 playerPos = Game.Player.Character.Position;
            
            // Markers are drawn for every location on each tick, since a drawn marker lasts only
            // one frame.
            foreach (Vector3 loc in bankLocations)
            {
                // Draw clean neon floor circle cylinder marker
                World.DrawMarker(MarkerType.VerticalCylinder, loc - new Vector3(0f, 0f, 0.98f), Vector3.Zero, Vector3.Zero, new Vector3(1.2f, 1.2f, 1.0f), Color.FromArgb(150, 0, 255, 120));

                // Check player proximity (within 1.8 meters)
                if (playerPos.DistanceTo(loc) < 1.8f)
                {
                    // Help text of this kind lasts only the current frame, so it shows only while
                    // the player stays within 1.8 metres.
                    Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to access the Bank Teller.");
                    
                    // Fires once per press, so holding the key does not flip the menu on every
                    // frame.
                    if (Game.IsControlJustPressed(GTA.Control.Context))
                    {
                        // Refreshes the status titles and descriptions so the menu shows current
                        // balances, including interest added since the last refresh.
                        UpdateDisplay();
                        // A press toggles the main menu, so pressing again while it is open closes
                        // it.
                        bankMenu.Visible = !bankMenu.Visible;
                        // When a submenu is open, the main menu is hidden, so a press shows the
                        // main menu and these lines close the open submenu, returning the player
                        // to the main menu.
                        if (checkingMenu.Visible) checkingMenu.Visible = false;
                        if (savingsMenu.Visible) savingsMenu.Visible = false;
                        if (businessMenu.Visible) businessMenu.Visible = false;
                    }
                }
            }
        }
    }
}
