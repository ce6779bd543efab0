using GTA;
using GTA.Math;

namespace ActionDispatch
{
    /// <summary>
    /// Puts a handset in a ped's right hand for a phone call and takes it away again. One
    /// instance holds at most one handset.
    /// </summary>
    internal sealed class PhoneHandset
    {
        private const string HandsetModel = "prop_npc_phone_02";

        private Prop handset;

        /// <summary>
        /// Attaches a handset to the ped's right hand. A handset already held is released first,
        /// so calling this twice never leaves two props behind.
        /// </summary>
        public void Attach(Ped ped)
        {
            Remove();
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            Model model = new Model(HandsetModel);
            if (!model.Request(1000))
            {
                return;
            }

            handset = World.CreateProp(model, ped.Position, false, false);
            model.MarkAsNoLongerNeeded();
            handset?.AttachTo(ped.Bones[Bone.PH_R_Hand], Vector3.Zero, Vector3.Zero);
        }

        /// <summary>
        /// Detaches and deletes the handset; does nothing when none is held.
        /// </summary>
        public void Remove()
        {
            if (handset == null)
            {
                return;
            }

            if (handset.Exists())
            {
                handset.Detach();
                handset.Delete();
            }

            handset = null;
        }
    }
}
