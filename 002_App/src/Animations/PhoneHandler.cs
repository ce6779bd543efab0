using System;
using System.Collections.Generic;
using GTA;
using InteractV.Configuration;
using InteractV.Helpers;
using LemonUI;
using LemonUI.Menus;

namespace Animations
{
    /// <summary>
    /// The ride session the convoy controller offers while the player rides with a follower at the
    /// wheel: a LemonUI menu of the options it was given; taking one closes the menu and hands its
    /// id to the selection callback.
    /// </summary>
    internal sealed class PhoneHandler
    {
        private readonly Config config;
        private readonly ObjectPool pool = new ObjectPool();
        private readonly NativeMenu menu;
        private Action<int> onSelected;

        public PhoneHandler(Config config)
        {
            this.config = config;
            menu = MenuFactory.CreateMenu(Localize("Driver", "Chauffeur"), string.Empty);
            pool.Add(menu);
        }

        /// <summary>True while the session's menu is open.</summary>
        public bool IsActive()
        {
            return menu.Visible;
        }

        /// <summary>Replaces the options, each with its title and description in English and French.</summary>
        public void SetOptions(List<(int Id, string En, string Fr, string SubEn, string SubFr)> options, Action<int> onSelected)
        {
            this.onSelected = onSelected;
            menu.Clear();
            foreach ((int Id, string En, string Fr, string SubEn, string SubFr) option in options ?? new List<(int Id, string En, string Fr, string SubEn, string SubFr)>())
            {
                int id = option.Id;
                var item = new NativeItem(Localize(option.En, option.Fr), Localize(option.SubEn, option.SubFr));
                item.Activated += delegate
                {
                    menu.Visible = false;
                    this.onSelected?.Invoke(id);
                };
                menu.Add(item);
            }
        }

        /// <summary>Opens the session on its first option; without options nothing opens.</summary>
        public void Start()
        {
            if (menu.Items.Count == 0)
            {
                return;
            }
            menu.SelectedIndex = 0;
            menu.Visible = true;
        }

        /// <summary>
        /// Call every frame: runs the open menu, and ends the session once the player is no longer
        /// riding in a vehicle.
        /// </summary>
        public void End()
        {
            if (!menu.Visible)
            {
                return;
            }
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists() || player.IsDead || !player.IsInVehicle())
            {
                menu.Visible = false;
                return;
            }
            pool.Process();
        }

        private string Localize(string english, string french)
        {
            return LocalizationUtils.Pick(english, french, config?.Language);
        }
    }
}
