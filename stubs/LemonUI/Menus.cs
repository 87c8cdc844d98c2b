// Replaces LemonUI's menus and items: moved through with the game's frontend controls, drawn as text.
using System;
using System.Collections.Generic;
using System.Text;
using GTA;

namespace LemonUI.Menus
{
    public class NativeMenu
    {
        private readonly string title;
        private readonly string subtitle;
        private readonly List<NativeItem> items = new List<NativeItem>();
        private int index;
        private bool visible;
        private NativeMenu openedFrom;

        public NativeMenu(string title, string subtitle)
        {
            this.title = title;
            this.subtitle = subtitle;
        }

        /// <summary>
        /// A menu shown or hidden by a script closes on back; one opened from a submenu item goes
        /// back to the menu it was opened from.
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                openedFrom = null;
            }
        }

        public void Add(NativeItem item)
        {
            items.Add(item);
        }

        public NativeSubmenuItem AddSubMenu(NativeMenu menu)
        {
            NativeSubmenuItem item = new NativeSubmenuItem(menu);
            items.Add(item);
            return item;
        }

        internal void Open(NativeMenu from)
        {
            from.visible = false;
            visible = true;
            openedFrom = from;
        }

        internal void Process()
        {
            NativeItem selected = items[index];
            if (Game.IsControlJustPressed(Control.FrontendUp)) index = (index + items.Count - 1) % items.Count;
            else if (Game.IsControlJustPressed(Control.FrontendDown)) index = (index + 1) % items.Count;
            else if (Game.IsControlJustPressed(Control.FrontendLeft)) selected.Step(-1);
            else if (Game.IsControlJustPressed(Control.FrontendRight)) selected.Step(1);
            else if (Game.IsControlJustPressed(Control.FrontendAccept) && selected.Enabled) selected.Activate(this);
            else if (Game.IsControlJustPressed(Control.FrontendCancel))
            {
                visible = false;
                if (openedFrom != null) openedFrom.visible = true;
            }
        }

        internal string Draw()
        {
            StringBuilder text = new StringBuilder(string.Format("== {0}: {1} ==\n", title, subtitle));
            for (int i = 0; i < items.Count; i++)
            {
                text.AppendLine((i == index ? "> " : "  ") + items[i].Text + (items[i].Enabled ? "" : " (disabled)"));
            }
            return text.Append("   " + items[index].Description).ToString();
        }
    }

    public class NativeItem
    {
        public NativeItem(string title, string description)
        {
            Title = title;
            Description = description;
        }

        public event EventHandler Activated;

        public string Title { get; set; }
        public string Description { get; set; }
        public string AltTitle { get; set; }
        public bool Enabled { get; set; } = true;

        internal virtual string Text => string.IsNullOrEmpty(AltTitle) ? Title : Title + "  " + AltTitle;

        internal virtual void Step(int direction)
        {
        }

        internal virtual void Activate(NativeMenu menu)
        {
            if (Activated != null) Activated(this, EventArgs.Empty);
        }
    }

    public class NativeSubmenuItem : NativeItem
    {
        private readonly NativeMenu submenu;

        /// <summary>
        /// The item starts with an empty title and description here, while in LemonUI a submenu
        /// item takes its text from the submenu it opens.
        /// </summary>
        internal NativeSubmenuItem(NativeMenu submenu) : base("", "")
        {
            this.submenu = submenu;
        }

        internal override void Activate(NativeMenu menu)
        {
            base.Activate(menu);
            submenu.Open(menu);
        }
    }

    public class NativeListItem<T> : NativeItem
    {
        private readonly T[] values;
        private int index;

        public NativeListItem(string title, params T[] values) : base(title, "")
        {
            this.values = values;
        }

        public event EventHandler ItemChanged;

        public T SelectedItem
        {
            get { return values[index]; }
            set
            {
                int found = Array.IndexOf(values, value);
                if (found >= 0) index = found;
            }
        }

        internal override string Text => string.Format("{0} < {1} >", Title, SelectedItem);

        internal override void Step(int direction)
        {
            index = (index + direction + values.Length) % values.Length;
            // ItemChanged carries no details here, while LemonUI's event args give the new item,
            // its index and the direction.
            if (ItemChanged != null) ItemChanged(this, EventArgs.Empty);
        }
    }
}
