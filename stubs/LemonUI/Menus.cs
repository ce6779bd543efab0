// Replacement of the LemonUI menu library (LemonUI.Menus), written from this tree's callers; not the real library.
// Menus hold their items in order, move the selection with the menu controls read through the host stand-in's
// Game.IsControlJustPressed (FrontendUp/Down: select, FrontendLeft/Right: change a list item, FrontendAccept:
// activate, FrontendCancel: back), raise the events the tree subscribes to, go back to their Parent when closed
// with the back control, and draw themselves as text into the host stand-in's recorded screen (GTA.UI.Screen).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using GTA;
using GTA.UI;

namespace LemonUI.Menus
{
    /// <summary>Data of a change of the selected item of a menu.</summary>
    public sealed class SelectedEventArgs : EventArgs
    {
        internal SelectedEventArgs(int index)
        {
            Index = index;
        }

        /// <summary>Index of the newly selected item.</summary>
        public int Index { get; }
    }

    /// <summary>Handler of <see cref="NativeMenu.SelectedIndexChanged"/>.</summary>
    public delegate void SelectedEventHandler(object sender, SelectedEventArgs e);

    /// <summary>Direction of a list item change.</summary>
    public enum Direction
    {
        /// <summary>Towards the previous value.</summary>
        Left,
        /// <summary>Towards the next value.</summary>
        Right,
    }

    /// <summary>Data of a change of the value of a list item.</summary>
    public sealed class ItemChangedEventArgs<T> : EventArgs
    {
        internal ItemChangedEventArgs(T obj, int index, Direction direction)
        {
            Object = obj;
            Index = index;
            Direction = direction;
        }

        /// <summary>The new value.</summary>
        public T Object { get; }

        /// <summary>Index of the new value.</summary>
        public int Index { get; }

        /// <summary>Which way the value moved.</summary>
        public Direction Direction { get; }
    }

    /// <summary>Handler of <see cref="NativeListItem{T}.ItemChanged"/>.</summary>
    public delegate void ItemChangedEventHandler<T>(object sender, ItemChangedEventArgs<T> e);

    /// <summary>An item of a menu: a title, a description, an optional text on the right.</summary>
    public class NativeItem
    {
        /// <summary>Creates an item.</summary>
        public NativeItem(string title) : this(title, string.Empty, string.Empty)
        {
        }

        /// <summary>Creates an item with a description.</summary>
        public NativeItem(string title, string description) : this(title, description, string.Empty)
        {
        }

        /// <summary>Creates an item with a description and a text on the right.</summary>
        public NativeItem(string title, string description, string altTitle)
        {
            Title = title ?? string.Empty;
            Description = description ?? string.Empty;
            AltTitle = altTitle ?? string.Empty;
            Enabled = true;
        }

        /// <summary>Title.</summary>
        public string Title { get; set; }

        /// <summary>Description shown while the item is selected.</summary>
        public string Description { get; set; }

        /// <summary>Text on the right.</summary>
        public string AltTitle { get; set; }

        /// <summary>Whether the item can be activated.</summary>
        public bool Enabled { get; set; }

        /// <summary>Raised when the item is activated (accept pressed on it while enabled).</summary>
        public event EventHandler Activated;

        /// <summary>Activates the item (what the accept control does).</summary>
        internal virtual void Activate(NativeMenu menu)
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Moves the value left or right (list items only).</summary>
        internal virtual void Move(Direction direction)
        {
        }

        /// <summary>The text drawn on the right side.</summary>
        internal virtual string RightText => AltTitle;
    }

    /// <summary>An item that is switched on or off.</summary>
    public class NativeCheckboxItem : NativeItem
    {
        private bool _checked;

        /// <summary>Creates a checkbox item.</summary>
        public NativeCheckboxItem(string title, string description, bool check) : base(title, description)
        {
            _checked = check;
        }

        /// <summary>Creates an unchecked checkbox item.</summary>
        public NativeCheckboxItem(string title, bool check) : this(title, string.Empty, check)
        {
        }

        /// <summary>Whether the box is checked; a change raises <see cref="CheckboxChanged"/>.</summary>
        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                {
                    return;
                }
                _checked = value;
                CheckboxChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Raised when the box is checked or unchecked.</summary>
        public event EventHandler CheckboxChanged;

        internal override void Activate(NativeMenu menu)
        {
            Checked = !Checked;
            base.Activate(menu);
        }

        internal override string RightText => Checked ? "[x]" : "[ ]";
    }

    /// <summary>An item that shows one of a list of values, changed with left and right.</summary>
    public class NativeListItem<T> : NativeItem
    {
        private int _index;

        /// <summary>Creates a list item with its values.</summary>
        public NativeListItem(string title, params T[] objs) : this(title, string.Empty, objs)
        {
        }

        /// <summary>Creates a list item with a description and its values.</summary>
        public NativeListItem(string title, string description, params T[] objs) : base(title, description)
        {
            Items = new List<T>(objs ?? Array.Empty<T>());
        }

        /// <summary>The values.</summary>
        public List<T> Items { get; set; }

        /// <summary>Index of the value shown (-1 when the list is empty); a change raises <see cref="ItemChanged"/>.</summary>
        public int SelectedIndex
        {
            get => Items.Count == 0 ? -1 : System.Math.Min(_index, Items.Count - 1);
            set
            {
                if (Items.Count == 0 || value < 0 || value >= Items.Count || value == SelectedIndex)
                {
                    return;
                }
                Direction direction = value > SelectedIndex ? Direction.Right : Direction.Left;
                _index = value;
                ItemChanged?.Invoke(this, new ItemChangedEventArgs<T>(Items[value], value, direction));
            }
        }

        /// <summary>The value shown (the default when the list is empty).</summary>
        public T SelectedItem
        {
            get => SelectedIndex < 0 ? default(T) : Items[SelectedIndex];
            set
            {
                int index = Items.IndexOf(value);
                if (index >= 0)
                {
                    SelectedIndex = index;
                }
            }
        }

        /// <summary>Raised when the value shown changes.</summary>
        public event ItemChangedEventHandler<T> ItemChanged;

        internal override void Move(Direction direction)
        {
            if (Items.Count == 0 || !Enabled)
            {
                return;
            }
            int index = SelectedIndex + (direction == Direction.Right ? 1 : -1);
            if (index < 0)
            {
                index = Items.Count - 1;
            }
            else if (index >= Items.Count)
            {
                index = 0;
            }
            if (index == SelectedIndex)
            {
                return;
            }
            _index = index;
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<T>(Items[index], index, direction));
        }

        internal override string RightText => SelectedIndex < 0 ? "< >" : "< " + Items[SelectedIndex] + " >";
    }

    /// <summary>A menu: a title, a subtitle and a list of items, one of them selected.</summary>
    public class NativeMenu
    {
        private bool _visible;
        private int _index;

        /// <summary>Creates a menu.</summary>
        public NativeMenu(string title) : this(title, string.Empty)
        {
        }

        /// <summary>Creates a menu with a name (the line under the banner).</summary>
        public NativeMenu(string title, string name)
        {
            Title = title ?? string.Empty;
            Name = name ?? string.Empty;
            Width = 433f;
            SafeZoneAware = true;
            Alignment = Alignment.Left;
        }

        /// <summary>Title (banner text).</summary>
        public string Title { get; set; }

        /// <summary>Name (the line under the banner).</summary>
        public string Name { get; set; }

        /// <summary>Whether the menu keeps inside the screen's safe zone.</summary>
        public bool SafeZoneAware { get; set; }

        /// <summary>Screen side the menu sits on.</summary>
        public Alignment Alignment { get; set; }

        /// <summary>The items, in order.</summary>
        public List<NativeItem> Items { get; } = new List<NativeItem>();

        /// <summary>The menu the back control returns to, or null.</summary>
        public NativeMenu Parent { get; set; }

        /// <summary>Width of the menu in screen units.</summary>
        public float Width { get; set; }

        /// <summary>Position of the menu's top left corner.</summary>
        public PointF Offset { get; set; }

        /// <summary>Index of the selected item (-1 when the menu is empty); a change raises <see cref="SelectedIndexChanged"/>.</summary>
        public int SelectedIndex
        {
            get => Items.Count == 0 ? -1 : System.Math.Min(System.Math.Max(_index, 0), Items.Count - 1);
            set
            {
                if (Items.Count == 0 || value < 0 || value >= Items.Count)
                {
                    return;
                }
                bool changed = value != SelectedIndex;
                _index = value;
                if (changed)
                {
                    SelectedIndexChanged?.Invoke(this, new SelectedEventArgs(value));
                }
            }
        }

        /// <summary>The selected item, or null when the menu is empty.</summary>
        public NativeItem SelectedItem
        {
            get => SelectedIndex < 0 ? null : Items[SelectedIndex];
            set
            {
                int index = Items.IndexOf(value);
                if (index >= 0)
                {
                    SelectedIndex = index;
                }
            }
        }

        /// <summary>
        /// Whether the menu is shown. Hiding a shown menu raises <see cref="Closing"/> first; a handler that cancels
        /// it keeps the menu shown.
        /// </summary>
        public bool Visible
        {
            get => _visible;
            set
            {
                if (value == _visible)
                {
                    return;
                }
                if (!value)
                {
                    var args = new CancelEventArgs();
                    Closing?.Invoke(this, args);
                    if (args.Cancel)
                    {
                        return;
                    }
                }
                _visible = value;
            }
        }

        /// <summary>Raised before the menu hides; set Cancel to keep it shown.</summary>
        public event CancelEventHandler Closing;

        /// <summary>Raised when another item is selected.</summary>
        public event SelectedEventHandler SelectedIndexChanged;

        /// <summary>Adds an item at the end.</summary>
        public void Add(NativeItem item)
        {
            if (item == null || Items.Contains(item))
            {
                return;
            }
            Items.Add(item);
        }

        /// <summary>Removes an item.</summary>
        public void Remove(NativeItem item)
        {
            int index = Items.IndexOf(item);
            if (index < 0)
            {
                return;
            }
            Items.RemoveAt(index);
            if (_index > index || _index >= Items.Count)
            {
                _index = System.Math.Max(0, _index - 1);
            }
        }

        /// <summary>Removes every item.</summary>
        public void Clear()
        {
            Items.Clear();
            _index = 0;
        }

        /// <summary>Goes back: hides this menu and shows its parent (when it has one and the close was not cancelled).</summary>
        internal void Back()
        {
            Visible = false;
            if (!Visible && Parent != null)
            {
                Parent.Visible = true;
            }
        }

        /// <summary>Reads the menu controls and draws the menu, when shown.</summary>
        public void Process()
        {
            if (!Visible)
            {
                return;
            }
            ProcessControls();
            if (Visible)
            {
                Draw();
            }
        }

        private void ProcessControls()
        {
            if (Game.IsControlJustPressed(Control.FrontendCancel))
            {
                Back();
                return;
            }
            if (Items.Count == 0)
            {
                return;
            }
            if (Game.IsControlJustPressed(Control.FrontendUp))
            {
                SelectedIndex = SelectedIndex <= 0 ? Items.Count - 1 : SelectedIndex - 1;
            }
            else if (Game.IsControlJustPressed(Control.FrontendDown))
            {
                SelectedIndex = SelectedIndex >= Items.Count - 1 ? 0 : SelectedIndex + 1;
            }
            NativeItem item = SelectedItem;
            if (item == null)
            {
                return;
            }
            if (Game.IsControlJustPressed(Control.FrontendLeft))
            {
                item.Move(Direction.Left);
            }
            else if (Game.IsControlJustPressed(Control.FrontendRight))
            {
                item.Move(Direction.Right);
            }
            if (Game.IsControlJustPressed(Control.FrontendAccept) && item.Enabled)
            {
                item.Activate(this);
            }
        }

        /// <summary>Draws the menu this frame: records its text on the host stand-in's screen.</summary>
        public void Draw()
        {
            var text = new StringBuilder();
            text.Append("== ").Append(Title).Append(" ==");
            if (!string.IsNullOrEmpty(Name))
            {
                text.AppendLine().Append("   ").Append(Name);
            }
            int selected = SelectedIndex;
            for (int i = 0; i < Items.Count; i++)
            {
                NativeItem item = Items[i];
                text.AppendLine()
                    .Append(i == selected ? " > " : "   ")
                    .Append(item.Enabled ? string.Empty : "(off) ")
                    .Append(item.Title);
                string right = item.RightText;
                if (!string.IsNullOrEmpty(right))
                {
                    text.Append("  ").Append(right);
                }
            }
            NativeItem current = SelectedItem;
            if (current != null && !string.IsNullOrEmpty(current.Description))
            {
                text.AppendLine().Append("   -- ").Append(current.Description);
            }
            Screen.Record(ScreenEntryKind.Menu, text.ToString());
        }
    }
}
