/*
 * Models a gang's reinforcement loadout whose fields are set only in the one private constructor.
 * Every factory and copy method goes through that constructor, which clamps the numbers, pads or
 * trims the item list to ItemCount and recomputes LoadoutId. ApplyBoosts pushes the sharpshooter,
 * armor and movement settings onto a live ped. LoadoutCursor hands the items out one at a time.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using InteractV.Models;
using InteractV.Helpers;
using App.PhoneSettings;
using Support;
namespace App.Reporting
{
	internal sealed class GangLoadout
	{
		private readonly List<LoadoutItem> items;

		private readonly InteractV.Enums.GangId gang;

		private readonly int itemCount;

		private readonly string label;

		private readonly int tier;

		private readonly bool sharpShooter;

		private readonly bool fullArmor;

		private readonly int difficulty;

		private readonly Mood kind;

		private readonly int loadoutId;

		/// <summary>
		/// Clamping comes first: a count below 1 becomes 1, a negative tier becomes 0, and
		/// movementLevel is pinned to 0..3, so 5 becomes 3. The items are copied from initialItems
		/// and then padded with the gang's default item or cut to ItemCount; for example, count 3
		/// with one given item appends two defaults. A default can be null, so Items may hold
		/// nulls.
		/// </summary>
		private GangLoadout(InteractV.Configuration.Config config, InteractV.Enums.GangId gangId, int count, string loadoutLabel, int loadoutTier, IEnumerable<LoadoutItem> initialItems, bool sharp, bool armor, int movementLevel, Mood loadoutKind)
		{
			gang = gangId;
			itemCount = Math.Max(1, count);
			label = loadoutLabel;
			tier = Math.Max(0, loadoutTier);
			sharpShooter = sharp;
			fullArmor = armor;
			difficulty = Math.Max(0, Math.Min(3, movementLevel));
			kind = loadoutKind;
			items = new List<LoadoutItem>(initialItems ?? new LoadoutItem[0]);
			while (items.Count < ItemCount)
			{
				items.Add(DefaultItem(config, gangId));
			}
			if (items.Count > ItemCount)
			{
				items.RemoveRange(ItemCount, items.Count - ItemCount);
			}
			// This runs last because it reads the final padded item list and the clamped tier and
			// flags.
			loadoutId = ReinforcementPlanner.CalculateOpCost(config, gangId, ItemCount, loadoutLabel, items, Tier, SharpShooter, FullArmor);
		}

		public InteractV.Enums.GangId Gang
		{
			get
			{
				return gang;
			}
		}

		public int ItemCount
		{
			get
			{
				return itemCount;
			}
		}

		public string Label
		{
			get
			{
				return label;
			}
		}

		public int Tier
		{
			get
			{
				return tier;
			}
		}

		public bool SharpShooter
		{
			get
			{
				return sharpShooter;
			}
		}

		public bool FullArmor
		{
			get
			{
				return fullArmor;
			}
		}

		public int Difficulty
		{
			get
			{
				return difficulty;
			}
		}

		public Mood Kind
		{
			get
			{
				return kind;
			}
		}

		public bool IsPrimaryKind
		{
			get
			{
				return this.Kind == Mood.A;
			}
		}

		public int LoadoutId
		{
			get
			{
				return loadoutId;
			}
		}

		public IReadOnlyList<LoadoutItem> Items
		{
			get
			{
				return items;
			}
		}

		/// <summary>
		/// With no initial items, the constructor fills every slot with the gang's default item.
		/// </summary>
		public static GangLoadout Create(InteractV.Configuration.Config config, InteractV.Enums.GangId gangId, int count, string loadoutLabel = null, int loadoutTier = 0, bool sharp = false, bool armor = false, int movementLevel = 2, Mood loadoutKind = Mood.B)
		{
			return new GangLoadout(config, gangId, count, loadoutLabel, loadoutTier, null, sharp, armor, movementLevel, loadoutKind);
		}

		/// <summary>
		/// A null preset gives a one-item default loadout. Each name in preset.Members is matched
		/// case-insensitively against the profile's items; unmatched names are dropped and repeats
		/// add the same item again. Priority becomes the count, IsLocked the sharpshooter flag,
		/// IsHidden the armor flag and preset Tier the movement level, while the loadout tier is 0.
		/// </summary>
		public static GangLoadout CreateFromProfile(InteractV.Configuration.Config config, InteractV.Enums.GangId gangId, CrewPreset preset)
		{
			if (preset == null)
			{
				return Create(config, gangId, 1);
			}
			GangProfile profile;
			List<LoadoutItem> available = new List<LoadoutItem>(PedUtils.GetLoadoutItems((config != null && config.GangLoadouts != null && config.GangLoadouts.TryGetValue(gangId, out profile)) ? profile : null));
			List<LoadoutItem> chosen = new List<LoadoutItem>();
			foreach (string weaponName in preset.Members)
			{
				LoadoutItem loadoutItem = available.Find((LoadoutItem candidate) => string.Equals(candidate?.Weapon, weaponName, StringComparison.OrdinalIgnoreCase));
				if (loadoutItem != null)
				{
					chosen.Add(loadoutItem);
				}
			}
			return new GangLoadout(config, gangId, preset.Priority, preset.Label, 0, chosen, preset.IsLocked, preset.IsHidden, preset.Tier, LoadoutKindMapper.ParseKind(preset.Key));
		}

		/// <summary>
		/// The constructor copies the current items into a new list, then pads or trims them to the
		/// new count.
		/// </summary>
		public GangLoadout CloneWith(InteractV.Configuration.Config config, int count, string loadoutLabel, int loadoutTier, bool sharp, bool armor, int movementLevel)
		{
			return new GangLoadout(config, Gang, count, loadoutLabel, loadoutTier, items, sharp, armor, movementLevel, Kind);
		}

		/// <summary>
		/// Because the constructor reruns, LoadoutId is recalculated here as well.
		/// </summary>
		public GangLoadout WithKind(InteractV.Configuration.Config config, Mood loadoutKind)
		{
			return new GangLoadout(config, Gang, ItemCount, Label, Tier, items, SharpShooter, FullArmor, Difficulty, loadoutKind);
		}

		/// <summary>
		/// Nothing happens for a null, missing or dead ped. Sharpshooter adds 20 to the profile
		/// accuracy, where a null profile or a negative value counts as 0, and caps the result at
		/// 100: 70 becomes 90 and 90 becomes 100.
		/// </summary>
		public void ApplyBoosts(Ped ped, GangProfile profile)
		{
			if (!(ped == null) && ped.Exists() && !ped.IsDead)
			{
				if (this.SharpShooter)
				{
					int accuracy = profile?.CombatAccuracy ?? 0;
					Function.Call(Hash.SET_PED_ACCURACY, ped.Handle, Math.Min(100, Math.Max(0, accuracy) + 20));
				}
				if (this.FullArmor)
				{
					Function.Call(Hash.SET_PED_ARMOUR, ped.Handle, 100);
				}
				MovementControl.ApplyCombatMovement(new Ped[1] { ped }, this.Difficulty);
			}
		}

		/// <summary>
		/// Returns null when the config, its GangLoadouts map or the gang's entry is missing.
		/// </summary>
		private static LoadoutItem DefaultItem(InteractV.Configuration.Config config, InteractV.Enums.GangId gangId)
		{
			GangProfile val;
			if (config == null || config.GangLoadouts == null || !config.GangLoadouts.TryGetValue(gangId, out val))
			{
				return null;
			}
			return PedUtils.GetPrimaryLoadout(val);
		}
	}
	/// <summary>
	/// The position is never reset, so a new cursor is needed to start over.
	/// </summary>
	internal sealed class LoadoutCursor
	{
		private int index;

		private readonly GangLoadout loadout;

		public LoadoutCursor(GangLoadout source)
		{
			loadout = source;
		}

		public GangLoadout Loadout
		{
			get
			{
				return loadout;
			}
		}

		/// <summary>
		/// Returns null with a null loadout or past the last item; a null entry in Items also
		/// returns null, so null alone does not mean the end.
		/// </summary>
		public LoadoutItem Next()
		{
			if (this.Loadout == null || index >= this.Loadout.Items.Count)
			{
				return null;
			}
			return this.Loadout.Items[index++];
		}
	}
}
