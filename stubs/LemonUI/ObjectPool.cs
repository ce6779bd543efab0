// Replacement of the LemonUI menu library (LemonUI.ObjectPool), written from this tree's callers; not the real
// library. The pool holds menus; Process, called once per frame, lets each shown menu read the menu controls and
// draw itself.
using System.Collections.Generic;
using System.Linq;
using LemonUI.Menus;

namespace LemonUI
{
    /// <summary>The menus a script processes each frame.</summary>
    public class ObjectPool
    {
        private readonly List<NativeMenu> _menus = new List<NativeMenu>();

        /// <summary>Whether any menu of the pool is shown.</summary>
        public bool AreAnyVisible => _menus.Any(m => m.Visible);

        /// <summary>Adds a menu.</summary>
        public void Add(NativeMenu menu)
        {
            if (menu != null && !_menus.Contains(menu))
            {
                _menus.Add(menu);
            }
        }

        /// <summary>Hides every shown menu (a menu whose Closing handler cancels stays shown).</summary>
        public void HideAll()
        {
            foreach (NativeMenu menu in _menus.Where(m => m.Visible).ToList())
            {
                menu.Visible = false;
            }
        }

        /// <summary>
        /// Processes the menus shown at the start of the frame: controls first, then drawing. A menu opened during
        /// this frame (a submenu, or the parent after back) starts reading controls on the next frame.
        /// </summary>
        public void Process()
        {
            foreach (NativeMenu menu in _menus.Where(m => m.Visible).ToList())
            {
                menu.Process();
            }
        }
    }
}
