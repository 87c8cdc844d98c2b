// Replaces LemonUI's ObjectPool: processes the visible menu each frame and prints it as text when it changes.
using System;
using System.Collections.Generic;
using LemonUI.Menus;

namespace LemonUI
{
    public class ObjectPool
    {
        private readonly List<NativeMenu> menus = new List<NativeMenu>();
        private string drawn = "(menu closed)";

        public void Add(NativeMenu menu)
        {
            menus.Add(menu);
        }

        public void Process()
        {
            NativeMenu shown = menus.Find(menu => menu.Visible);
            if (shown != null) shown.Process();
            shown = menus.Find(menu => menu.Visible);
            string text = shown == null ? "(menu closed)" : shown.Draw();
            if (text != drawn)
            {
                drawn = text;
                Console.WriteLine(text);
            }
        }
    }
}
