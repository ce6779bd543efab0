using System;
using LemonUI.Menus;

namespace Animations
{
    /// <summary>
    /// Builds the LemonUI menus of the main and player-down menus and links a submenu to the item
    /// that opens it.
    /// </summary>
    internal static class MenuFactory
    {
        /// <summary>Creates a menu with its banner title and the line under the banner.</summary>
        public static NativeMenu CreateMenu(string title, string subtitle)
        {
            return new NativeMenu(title ?? string.Empty, subtitle ?? string.Empty);
        }

        /// <summary>
        /// Adds to <paramref name="parent"/> an item that hides the parent and shows
        /// <paramref name="submenu"/>; going back from the submenu shows the parent again.
        /// </summary>
        public static NativeItem LinkSubmenu(NativeMenu parent, NativeMenu submenu, string title)
        {
            NativeItem item = new NativeItem(title ?? string.Empty, string.Empty);
            submenu.Parent = parent;
            item.Activated += delegate (object sender, EventArgs e)
            {
                parent.Visible = false;
                // A parent whose Closing handler keeps it open is left as it is, so only one
                // of the two menus is ever shown.
                if (!parent.Visible)
                {
                    submenu.Visible = true;
                }
            };
            parent.Add(item);
            return item;
        }
    }
}
