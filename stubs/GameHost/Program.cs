// Stands in for the game: starts with the scripts in its scripts/ folder and runs them from typed commands.
using System;
using System.Globalization;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace GameHost
{
    public static class Program
    {
        public static void Main()
        {
            Host.Start(AppDomain.CurrentDomain.BaseDirectory);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    Run(words);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    Console.WriteLine("cannot read: " + line);
                }
            }
        }

        private static void Run(string[] words)
        {
            switch (words.Length > 0 ? words[0] : "")
            {
                case "key": Host.Press((Keys)Enum.Parse(typeof(Keys), words[1], true)); break;
                case "tick": for (int i = Count(words); i > 0; i--) Host.Frame(); break;
                case "day": for (int i = Count(words); i > 0; i--) Host.NextDay(); break;
                case "goto": Host.Goto(new Vector3(Number(words[1]), Number(words[2]), Number(words[3]))); break;
                case "cash": Game.Player.Money = int.Parse(words[1]); break;
                case "look": Look(); break;
                default: throw new FormatException();
            }
        }

        private static int Count(string[] words)
        {
            return words.Length > 1 ? int.Parse(words[1]) : 1;
        }

        private static float Number(string word)
        {
            return float.Parse(word, CultureInfo.InvariantCulture);
        }

        private static void Look()
        {
            Ped player = Game.Player.Character;
            Console.WriteLine("player at {0}, cash ${1:N0}, wanted level {2}, vehicle {3}", player.Position, Game.Player.Money, Game.Player.Wanted.WantedLevel,
                player.CurrentVehicle == null ? "none" : player.CurrentVehicle.Model.Name + " at " + player.CurrentVehicle.Position);
            Console.WriteLine("day {0} of the month", Host.Clock.Day);
            foreach (Blip blip in World.Blips) Console.WriteLine("blip {0} at {1}", blip.Name, blip.Position);
            foreach (Vector3 marker in Host.Markers) Console.WriteLine("marker at {0}", marker);
            if (Host.HelpText != null) Console.WriteLine("help: " + Host.HelpText);
        }
    }
}
