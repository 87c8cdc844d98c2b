// Starts the game stand-in with both scripts in a fresh folder, and drives it as a player would.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class GameTest : IDisposable
    {
        protected static readonly Vector3 Branch = new Vector3(150.2f, -1040.6f, 29.4f);
        protected static readonly Vector3 Cell = new Vector3(1690.5f, 2565.8f, 45.5f);
        private readonly StringWriter screen = new StringWriter();
        private readonly string games = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected string folder;

        protected GameTest()
        {
            Console.SetOut(screen);
        }

        public void Dispose()
        {
            Directory.Delete(games, true);
        }

        protected static int Cash
        {
            get { return Game.Player.Money; }
            set { Game.Player.Money = value; }
        }

        /// <summary>
        /// A new game in a fresh folder. The tax settings ("Key=Value Key=Value"), when given, are
        /// its saved game.
        /// </summary>
        protected void NewGame(string taxSettings = null)
        {
            folder = Path.Combine(games, Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "scripts"));
            foreach (string name in new[] { "BankMod.dll", "RealismTaxMod.dll", "LemonUI.SHVDN3.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, "scripts", name));
            }
            if (taxSettings != null) File.WriteAllText(Ini("LATaxSystemConfig"), "[TAX_SETTINGS]\n" + taxSettings.Replace(' ', '\n'));
            Host.Start(folder);
        }

        protected string Ini(string name)
        {
            return Path.Combine(folder, "scripts", name + ".ini");
        }

        protected string Setting(string file, string key)
        {
            return Regex.Match(File.ReadAllText(Ini(file)), "(?m)^" + key + "=(.*)$").Groups[1].Value;
        }

        /// <summary>
        /// What was printed since the last call: tickers and menus as drawn.
        /// </summary>
        protected string Seen()
        {
            string text = screen.ToString();
            screen.GetStringBuilder().Clear();
            return text;
        }

        protected static bool Ticker(string text)
        {
            return Host.Tickers.Any(ticker => ticker.Contains(text));
        }

        protected static void Press(params Keys[] keys)
        {
            foreach (Keys key in keys) Host.Press(key);
        }

        /// <summary>
        /// Moves the selection down that many items, then accepts.
        /// </summary>
        protected static void Choose(int downs)
        {
            for (int i = 0; i < downs; i++) Host.Press(Keys.Down);
            Host.Press(Keys.Enter);
        }

        protected static void Days(int count)
        {
            for (int i = 0; i < count; i++) Host.NextDay();
        }
    }
}
