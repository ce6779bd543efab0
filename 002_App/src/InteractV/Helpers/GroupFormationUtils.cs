/*
 * Builds ped groups with a leader and formation settings, and adds and removes members while
 * holding the group to 8 peds, leader included. Each method checks that the group and ped still
 * exist before calling SHVDN or a native, and returns false or null on a missing entity.
 * CreateGroup is the entry point. TryAddMember relies on HasRoom for the size limit. RemoveMember
 * clears the never-leaves flag that SetNeverLeavesGroup may have set, so the ped can actually
 * leave.
 */
using GTA;
using GTA.Native;

namespace InteractV.Helpers
{
    public static class GroupFormationUtils
    {
        public const int MaxGroupMembers = 8;

        public static PedGroup CreateGroup(Ped leader, Formation formation, float formationSpacing = 1.2f, float separationRange = 30f)
        {
            if (leader == null || !leader.Exists()) return null;
            PedGroup group = new PedGroup();
            // The true argument adds the ped as the group's leader, which HasRoom counts
            // separately from MemberCount.
            group.Add(leader, true);
            group.Formation = formation;
            group.SetFormationSpacing(formationSpacing, -1f, -1f);
            group.SeparationRange = separationRange;
            return group;
        }

        public static bool HasRoom(PedGroup group)
        {
            if (group == null || !group.Exists()) return false;
            // Counts the leader as one extra slot. A leader plus 6 members gives 7 < 8, so there
            // is room; a leader plus 7 members gives 8, so there is not.
            return group.MemberCount + (group.HasLeader ? 1 : 0) < MaxGroupMembers;
        }

        public static bool TryAddMember(PedGroup group, Ped ped, bool teleportToLeader = true)
        {
            if (ped == null || !ped.Exists()) return false;
            if (group == null || !group.Exists()) return false;
            // A ped already in the group reports success even when the group is full.
            if (group.Contains(ped)) return true;
            if (!HasRoom(group)) return false;

            group.Add(ped, false);
            Function.Call(Hash.SET_PED_CAN_TELEPORT_TO_GROUP_LEADER, ped.Handle, group.Handle, teleportToLeader);
            // Checks membership again, so the result reflects whether the add took effect, not
            // just that it was attempted.
            return group.Contains(ped);
        }

        public static void SetNeverLeavesGroup(Ped ped, bool toggle)
        {
            if (ped == null || !ped.Exists()) return;
            Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, ped.Handle, toggle);
        }

        public static void RemoveMember(PedGroup group, Ped ped)
        {
            if (group == null || !group.Exists() || ped == null || !ped.Exists()) return;
            if (group.Contains(ped))
            {
                // Clears the never-leaves flag before removal, otherwise the ped could stay
                // attached to the group.
                SetNeverLeavesGroup(ped, false);
                group.Remove(ped);
            }
        }

        public static void SafeDelete(PedGroup group)
        {
            if (group == null || !group.Exists()) return;
            group.Delete();
        }
    }
}
