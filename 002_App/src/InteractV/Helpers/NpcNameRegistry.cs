/*
 * Gives a ped a display name: the player's own character gets its protagonist name, and any other
 * ped gets a name drawn from its gang's list. The choice depends only on the ped handle and the
 * gang, so the same ped keeps the same name across calls without any stored state.
 */
using System.Collections.Generic;
using GTA;
using InteractV.Enums;

namespace InteractV.Helpers
{
    public static class NpcNameRegistry
    {
        /// <summary>
        /// Per-gang name pools; a gang missing from this map uses FallbackNames.
        /// </summary>
        static readonly Dictionary<GangId, string[]> NamesByGang =
            new()
            {
                [GangId.Family]     = new[] { "Duane", "Junior", "Rufus", "Ziggy", "Sam", "Cesar", "Simeon", "Terry", "Alfredo", "Big Fred", "Provost", "Section 31", "Redwood", "Quincy", "Tony", "Trevor", "Wade", "Zach", "Saul", "Heavy Metal" },
                [GangId.Ballas]     = new[] { "Bones", "Mad Dog", "Magnus", "Clifford", "Filipe", "Gladys", "Melanie", "Isiah", "Igor", "Tiny", "Kevin", "Will", "Bieber", "Hodug", "Cotton", "Drib", "KennyD", "Long", "Piggy", "Rolex" },
                [GangId.Vagos]      = new[] { "Barry", "Benny", "Meng", "Fidel", "Guero", "Hector", "Jamal", "Juan", "Kelvin", "Little Brother", "Miguel", "Ricardo", "Smiley", "Sebastian", "Miller", "Oscar", "Emilio", "Diego", "Fatty", "Poleto"},
                [GangId.Salva]         = new[] { "Zero", "Melody Perez", "Psycho Taylor", "Shady Bin Sadeed", "Crazy Juan", "Apple", "Becky", "Jessie", "Lester Stone", "Marcie Kim", "Melody Perez", "Mercedes", "Psycho Taylor", "Shady Bin Sadeed", "Tameron J. Adams", "Tanisha McKinnon", "YaYa Ethridge", "Skinny", "Solomon James", "Nick Jones" },
                [GangId.Lost]       = new[] { "Raphael", "Burnout", "Steve", "Johnny", "Flyeye", "Kane", "Kat", "Lampershade", "Larry", "Railgun", "Skydiver", "Sparky", "Stubbs", "Stretch", "Sweetie Pie", "Tequila", "Tina", "Woogie", "Bikerboy", "Charlie"},
                [GangId.Korean]     = new[] { "Kenny", "Alex", "Anna", "Daisy", "Joe", "Jordan", "Kang", "Lei", "Leonard", "Marty", "Mizumari", "Mr. Cho", "Paul", "Shigeru", "Woo", "Park", "Jammer", "Mr Park", "Vu", "Bon" },
                [GangId.Armenian]   = new[] { "Thorn", "Ary", "Denise", "Khanjian", "Knox", "Marcus", "Minh", "Misty", "Nguyen", "Riley", "Yannis", "Ronnie", "Ned", "Bravo", "Mikel", "Nazarin", "Tihomir", "Horacio", "Monroe", "Charlie" },
                [GangId.Cop]        = new[] { "Officer", "Air Patrol", "Motorcycle Cop", "Sheriff", "Bodyguard", "Boat Patrol", "Baywatch Lifeguard", "Border Patrol", "Highway Patrol", "Pawnshop Cop", "Prison Guard", "Ranger", "Security Guard", "Michael Townley", "Taxi Driver", "Security Guard", "Traffic Warden", "Valet", "Worker", "Highway Patrol" },
                [GangId.Civil]      = new[] { "Air Hostess", "Bikehire", "Bikehire", "Cab", "Construction", "Construction", "Construction 2", "Cop", "Courier", "Driver", "Earth Mover", "Food", "Footballer", "Gym Instructor", "Trash", "Locksmith", "Omega", "Stuntperf", "Gunsmith", "Football Fan"},
                [GangId.Bum]        = new[] { "Bum", "Buskard", "Cecil", "Hobo", "Joe Power", "Joseph", "Lowrider", "Nigel", "Panhandler", "Pit Steward", "Priest", "Protege", "Shoeshiner", "Stripper", "Tramp", "Traffic", "Zero", "Vector", "Veteran", "Woodcutdude"},
                [GangId.Commercial] = new[] { "Bishop", "Mr. Bean", "Black Mamba", "Clarence", "Corrino", "Dale", "Drake", "Gregory", "Kerry", "Joseph", "Teabag", "Jimmy", "Keith", "Lloyd", "Jay", "Neil", "Patrick", "Rico", "Tyrone", "Chubby Gorilla"}
            };

        /// <summary>
        /// Used for any gang without a non-empty entry in NamesByGang.
        /// </summary>
        private static readonly string[] FallbackNames =
            { "Bro", "Bo", "Ass Wipe", "Ape", "Big Man", "Ghost", "V", "Freshy", "Cuz", "Homie", "Dawg", "Buddy", "Pal", "Chief", "Boss", "Kid", "Champ", "Slick", "Ace", "Stranger" };

        public static string GetName(int handle, GangId gang)
        {
            // Null-conditional, so a missing player yields null and skips the protagonist branch.
            var player = Game.Player?.Character;
            if (player != null && player.Exists() && player.Handle == handle)
            {
                // The player's model hash decides the protagonist; when it resolves to None, the
                // player is named from the gang lists like any other ped.
                var protagonist = ProtagonistUtils.Resolve(player.Model.Hash);
                if (protagonist != Protagonist.None)
                    return protagonist.ToString();
            }

            // A missing, null or empty array falls back here, which also keeps the modulo below
            // from dividing by zero.
            if (!NamesByGang.TryGetValue(gang, out var arr) || arr == null || arr.Length == 0)
                arr = FallbackNames;
            // Multiplying by 7919 spreads nearby handles over the list. The int product may wrap,
            // and the uint cast turns any negative result into a non-negative one, so the index
            // stays in range. Example: handle 3 gives 23757, and 23757 % 20 picks index 17 of a
            // 20-name list.
            int index = (int)((uint)(handle * 7919) % (uint)arr.Length);
            return arr[index];
        }
    }
}
