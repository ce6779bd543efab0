/*
 * Single entry point that receives state reaction events, logs each one through
 * StateReactionLogger and forwards it to the flee speech policy. Per-tick Update and Clear are
 * passed through to that policy.
 */
using IEStateReaction = InteractEngine.GTA.Reactions.StateReactionEvent;
using IEStateReactionMoment = InteractEngine.GTA.Reactions.StateReactionMoment;
using IIStateReaction = InteractEngine.GTA.Reactions.IStateReaction;
using InteractEngine.GTA.Reactions;
using InteractV;
using InteractV.Configuration;
using Support;

namespace InteractV.Features.Reactions
{
    /// <summary>
    /// Fachada pública de reacciones simultáneas del mundo.
    /// Orquesta el registro de reacciones y la policy de huida.
    /// </summary>
    public sealed class WorldReactionHost : IIStateReaction
    {
        public static readonly WorldReactionHost Instance = new WorldReactionHost();

        public FleeSpeechReactionPolicy FleeSpeechPolicy
        {
            get { return _fleeSpeechPolicy; }
        }

        private readonly FleeSpeechReactionPolicy _fleeSpeechPolicy
            = new FleeSpeechReactionPolicy();

        /// <summary>
        /// The private constructor keeps Instance as the only host.
        /// </summary>
        private WorldReactionHost()
        {
        }

        public void OnStateReaction(IEStateReaction evt)
        {
            if (evt == null)
            {
                return;
            }

            // The logger sees each event before the policy; null events reach neither.
            StateReactionLogger.Instance.OnStateReaction(evt);
            _fleeSpeechPolicy.OnStateReaction(evt);
        }

        public void Update(Config config)
        {
            _fleeSpeechPolicy.Update(config);
        }

        /// <summary>
        /// Only the policy's tracking is cleared; the logger is not touched.
        /// </summary>
        public void Clear()
        {
            _fleeSpeechPolicy.Clear();
        }
    }
}
