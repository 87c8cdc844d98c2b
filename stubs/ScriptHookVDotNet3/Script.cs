// Stands in for the game with ScriptHookVDotNet: the Script base class, and the host that loads every
// script in scripts/, raises Tick each frame and KeyDown for each key, and maps keys to game controls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;

        public static void Wait(int ms)
        {
            Thread.Sleep(ms);
        }

        internal void RaiseTick()
        {
            if (Tick != null) Tick(this, EventArgs.Empty);
        }

        internal void RaiseKeyDown(Keys key)
        {
            if (KeyDown != null) KeyDown(this, new KeyEventArgs(key));
        }
    }

    public static class Host
    {
        public static readonly List<Script> Scripts = new List<Script>();
        public static readonly List<string> Tickers = new List<string>();
        public static readonly List<Vector3> Markers = new List<Vector3>();
        public static string HelpText;
        public static DateTime Clock;

        private static readonly Dictionary<Keys, Control> controlKeys = new Dictionary<Keys, Control>
        {
            { Keys.E, Control.Context },
            { Keys.Up, Control.FrontendUp },
            { Keys.Down, Control.FrontendDown },
            { Keys.Left, Control.FrontendLeft },
            { Keys.Right, Control.FrontendRight },
            { Keys.Enter, Control.FrontendAccept },
            { Keys.Back, Control.FrontendCancel },
            { Keys.Escape, Control.FrontendCancel }
        };

        /// <summary>
        /// Starts the game in the given folder: a new world, then every Script subclass found in the
        /// DLLs of its scripts/ folder is created.
        /// </summary>
        public static void Start(string folder)
        {
            Environment.CurrentDirectory = folder;
            Game.Player = new Player();
            World.Blips.Clear();
            World.Entities.Clear();
            Tickers.Clear();
            Clock = new DateTime(2026, 1, 1);
            Scripts.Clear();
            string[] files = Directory.GetFiles(Path.Combine(folder, "scripts"), "*.dll");
            Array.Sort(files);
            foreach (string file in files)
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    if (type.IsSubclassOf(typeof(Script)) && !type.IsAbstract) Scripts.Add((Script)Activator.CreateInstance(type));
                }
            }
        }

        public static void Frame()
        {
            Markers.Clear();
            HelpText = null;
            foreach (Script script in Scripts) script.RaiseTick();
            Game.JustPressed.Clear();
        }

        public static void Press(Keys key)
        {
            foreach (Script script in Scripts) script.RaiseKeyDown(key);
            Control control;
            if (controlKeys.TryGetValue(key, out control)) Game.JustPressed.Add(control);
            Frame();
        }

        public static void NextDay()
        {
            Clock = Clock.AddDays(1);
            Frame();
        }

        /// <summary>
        /// The player stands at the position, on foot.
        /// </summary>
        public static void Goto(Vector3 position)
        {
            Game.Player.Character.CurrentVehicle = null;
            Game.Player.Character.Position = position;
            Frame();
        }
    }
}
