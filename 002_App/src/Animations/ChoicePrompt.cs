using System;
using System.ComponentModel;
using InteractV.Configuration;
using InteractV.Helpers;
using LemonUI;
using LemonUI.Menus;

namespace Animations
{
    /// <summary>
    /// LemonUI menu asking the player one question with an accept and a decline row. Taking a row,
    /// or going back (which counts as declining), closes it and runs the matching callback once.
    /// </summary>
    internal sealed class ChoicePrompt
    {
        private readonly Config config;
        private readonly ObjectPool pool = new ObjectPool();
        private readonly NativeMenu menu = new NativeMenu(string.Empty, string.Empty);
        private readonly NativeItem acceptItem = new NativeItem(string.Empty);
        private readonly NativeItem declineItem = new NativeItem(string.Empty);
        private Action onAccept;
        private Action onDecline;
        /// <summary>Set while Choose closes the menu, so OnClosing does not take the close for a decline.</summary>
        private bool choosing;

        public ChoicePrompt(Config config)
        {
            this.config = config;
            pool.Add(menu);
            acceptItem.Activated += delegate { Choose(onAccept); };
            declineItem.Activated += delegate { Choose(onDecline); };
            menu.Add(acceptItem);
            menu.Add(declineItem);
            menu.Closing += OnClosing;
        }

        public bool IsVisible()
        {
            return menu.Visible;
        }

        /// <summary>Opens the question; texts are given as English and French pairs.</summary>
        public void Show(string titleEn, string titleFr, string acceptEn, string acceptFr, string declineEn, string declineFr, Action accept, Action decline)
        {
            onAccept = accept;
            onDecline = decline;
            menu.Title = Localize(titleEn, titleFr);
            acceptItem.Title = Localize(acceptEn, acceptFr);
            declineItem.Title = Localize(declineEn, declineFr);
            menu.SelectedIndex = 0;
            menu.Visible = true;
        }

        /// <summary>Call every frame: reads the menu controls and draws the open question.</summary>
        public void Process()
        {
            pool.Process();
        }

        /// <summary>The menu is hidden before the callback runs, so the callback may ask again.</summary>
        private void Choose(Action action)
        {
            if (choosing || !menu.Visible)
            {
                return;
            }
            choosing = true;
            onAccept = null;
            onDecline = null;
            menu.Visible = false;
            choosing = false;
            action?.Invoke();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (choosing)
            {
                return;
            }
            // Going back declines; the menu closes on its own right after this handler.
            Action decline = onDecline;
            onAccept = null;
            onDecline = null;
            decline?.Invoke();
        }

        private string Localize(string english, string french)
        {
            return LocalizationUtils.Pick(english, french, config?.Language);
        }
    }
}
