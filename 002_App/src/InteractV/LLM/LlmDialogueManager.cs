/*
 * Keeps one shared dialogue session between the player and a nearby ped. It picks the nearest
 * eligible ped, builds a snapshot of the surroundings, sends the player's text and recent history
 * to the language-model client, and passes any returned actions to an executor that Tick steps
 * each frame. Callers run Initialize first, then TryStartDialogue, BuildNpcContext and
 * ProcessInputAsync, with Tick every frame and Cancel to end the session. The calls share the
 * current target, a rolling history of at most six lines, a busy flag and a generation counter
 * that lets Cancel void a reply still pending.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using LemonUI;
using Localization;
using Support;

namespace InteractV.LLM
{
    /// <summary>
    /// Manager for LLM-based dialogue with NPCs
    /// Handles dialogue flow, context building, and action execution
    /// </summary>
    public class LlmDialogueManager
    {
        /// <summary>
        /// Created lazily by Instance on first read.
        /// </summary>
        private static LlmDialogueManager _instance;
        /// <summary>
        /// Null until Initialize succeeds; TryStartDialogue refuses to start while it is null, and
        /// a call through it in ProcessInputAsync would land in that method's catch block and
        /// return the error reply.
        /// </summary>
        private OllamaClient _ollamaClient;
        private ActionExecutor _actionExecutor = new ActionExecutor();
        
        private Ped _currentTarget;
        /// <summary>
        /// Each successful exchange adds two lines (player, then NPC), so at most the last three
        /// exchanges are kept.
        /// </summary>
        private const int MaxHistoryLength = 6;
        private List<string> _messageHistory = new List<string>();
        /// <summary>
        /// Blocks overlapping requests and new targets while a reply is pending.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// Cancel increments this; a request compares the value it captured before awaiting to tell
        /// whether it was cancelled in the meantime.
        /// </summary>
        private int _dialogueGeneration = 0;

        /// <summary>
        /// Get singleton instance
        /// </summary>
        public static LlmDialogueManager Instance
        {
            get { return _instance ?? (_instance = new LlmDialogueManager()); }
        }

        /// <summary>
        /// Check if a dialogue request is in progress
        /// </summary>
        public bool IsProcessing
        {
            get { return _isProcessing; }
        }

        /// <summary>
        /// Current dialogue target
        /// </summary>
        public Ped CurrentTarget
        {
            get { return _currentTarget; }
        }

        /// <summary>
        /// Initialize with random Groq model
        /// </summary>
        public void Initialize()
        {
            try
            {
                _ollamaClient = OllamaClient.CreateGroqRandom(ProtectedStrings.GROQ_API_KEY, 30000);
            }
            catch
            {
                // Any exception while creating the client leaves it null, so no dialogue can
                // start.
                _ollamaClient = null;
            }
        }

        /// <summary>
        /// Try to start dialogue with nearby NPC within 15 meters
        /// </summary>
        public bool TryStartDialogue(Ped player, float maxDistance = 15f)
        {
            // On refusal the previous target is left unchanged.
            if (_isProcessing || _ollamaClient == null)
                return false;

            var target = GetNearestTargetPed(player, maxDistance);
            
            if (target == null || !target.Exists())
                return false;

            // Only the target changes here; history is not cleared, so it carries over unless
            // Cancel ran first.
            _currentTarget = target;
            return true;
        }

        /// <summary>
        /// Get nearest valid NPC within distance
        /// </summary>
        private Ped GetNearestTargetPed(Ped player, float maxDistance)
        {
            Ped nearestTarget = null;
            // Seeding the best distance with the limit means only peds strictly closer qualify;
            // with the default, a ped at exactly 15 m is skipped.
            float nearestDist = maxDistance;

            var allPeds = World.GetAllPeds();
            foreach (var ped in allPeds)
            {
                // Compared both as objects and by handle, so the player is skipped by either test.
                if (ped == player || ped.Handle == player.Handle)
                    continue;
                
                // Skips any player ped, dead peds and non-human peds.
                if (ped.IsPlayer || ped.IsDead || !ped.IsHuman)
                    continue;
                
                float dist = ped.Position.DistanceTo(player.Position);
                // The comparison is strict, so on equal distances the ped met first in the list
                // stays the choice.
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearestTarget = ped;
                }
            }

            return nearestTarget;
        }

        /// <summary>
        /// Process player input and get NPC response
        /// </summary>
        public async Task<DialogueResponse> ProcessInputAsync(string playerInput, NpcContext npcContext)
        {
            // Null means no reply: it comes back when a request is already running or the input is
            // null or empty.
            if (_isProcessing || string.IsNullOrEmpty(playerInput))
                return null;

            _isProcessing = true;
            // Captured before the await so a Cancel during the request can be detected afterwards.
            int generation = _dialogueGeneration;

            try
            {
                // The history is copied so later changes to _messageHistory cannot alter the
                // request while it is in flight.
                var request = new DialogueRequest
                {
                    PlayerInput = playerInput,
                    Context = npcContext,
                    MessageHistory = new List<string>(_messageHistory)
                };

                var response = await _ollamaClient.GetDialogueAsync(request);

                // A dialogue cancelled while waiting drops its late reply.
                if (generation != _dialogueGeneration)
                    return null;

                if (response != null)
                {
                    if (!string.IsNullOrEmpty(response.NpcResponse))
                    {
                        // Only replies with text enter the history. With six lines stored, one
                        // exchange makes eight, and the two oldest are removed.
                        _messageHistory.Add(ProtectedStrings.PLAYER_SAYS_MSG + playerInput);
                        _messageHistory.Add(ProtectedStrings.NPC_SAYS_MSG + response.NpcResponse);

                        while (_messageHistory.Count > MaxHistoryLength)
                            _messageHistory.RemoveAt(0);
                    }

                    // The executor receives the actions, and Tick then steps through them.
                    if (response.Actions != null && response.Actions.Count > 0)
                        _actionExecutor.LoadActions(response.Actions);
                }

                return response;
            }
            catch (Exception)
            {
                // Any failure, including a network error rethrown by the client, becomes a neutral
                // in-character reply rather than an exception; history and actions stay as they
                // were.
                return new DialogueResponse
                {
                    ResponseType = "neutral",
                    NpcResponse = ProtectedStrings.THINKING_ERROR,
                    Actions = new List<ActionSpec>(),
                    Emotion = "none"
                };
            }
            finally
            {
                // A cancelled request leaves the flag alone, since Cancel already cleared it and a
                // newer request may have set it again.
                if (generation == _dialogueGeneration)
                    _isProcessing = false;
            }
        }

        /// <summary>
        /// Tick to process pending actions
        /// </summary>
        public ActionSpec Tick(int gameTime)
        {
            // Returns whatever the executor yields for this game time, or null when nothing is
            // running.
            if (_actionExecutor.IsExecuting)
                return _actionExecutor.Tick(gameTime);
            return null;
        }

        /// <summary>
        /// Cancel current dialogue
        /// </summary>
        public void Cancel()
        {
            _actionExecutor.Cancel();
            _messageHistory.Clear();
            // Incrementing the generation makes any reply still in flight return null when it
            // arrives.
            _dialogueGeneration++;
            _isProcessing = false;
            _currentTarget = null;
        }

        /// <summary>
        /// Build context for NPC from game state
        /// </summary>
        public NpcContext BuildNpcContext(Ped player, Ped npc, IEnumerable<string> availableActions)
        {
            var playerPos = player.Position;
            var npcPos = npc.Position;
            // The zone name for the NPC's coordinates; a null result is replaced when the context
            // is built.
            var zoneName = Function.Call<string>(Hash.GET_NAME_OF_ZONE, npcPos.X, npcPos.Y, npcPos.Z);

            int vehiclesNearby = 0;
            int civiliansNearby = 0;
            int gangsNearby = 0;
            int copsNearby = 0;

            // Counts other human non-player peds within 20 m of the NPC, grouped by their
            // relationship value toward the player: 0, 3 or any unlisted value counts as civilian,
            // 4 through 8 as gang, 1 as cop. Example: a ped with value 5 adds one to gangsNearby.
            foreach (var p in World.GetAllPeds())
            {
                if (p.Exists() && p != npc && p != player && p.Position.DistanceTo(npcPos) < 20f)
                {
                    if (!p.IsPlayer && p.IsHuman)
                    {
                        int pedRel = Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_PEDS, p.Handle, player.Handle);
                        if (pedRel == 0 || pedRel == 3)
                            civiliansNearby++;
                        else if (pedRel >= 4 && pedRel <= 8)
                            gangsNearby++;
                        else if (pedRel == 1)
                            copsNearby++;
                        else
                            civiliansNearby++;
                    }
                }
            }

            // Vehicles are counted within the same 20 m of the NPC, including any the player or
            // NPC is in.
            foreach (var veh in World.GetAllVehicles())
            {
                if (veh.Exists() && veh.Position.DistanceTo(npcPos) < 20f)
                    vehiclesNearby++;
            }

            // Starts from a localized default; a gang profile whose group type matches the gang
            // constant takes priority, then a cop gang id.
            string faction = StringTable.TextSlot281();
            var gangProfile = PedQuery.GetGangProfile(null, npc);
            if (gangProfile != null && string.Equals(gangProfile.GroupType, ProtectedStrings.GANG_GROUP_TYPE, StringComparison.OrdinalIgnoreCase))
                faction = ProtectedStrings.FACTION_GANG;
            else if (PedQuery.GetGangId(null, npc) == GangId.Cop)
                faction = StringTable.TextSlot336();

            // The vehicle's display name, or a localized fallback when the player is on foot.
            var currentVeh = player.CurrentVehicle != null ? player.CurrentVehicle.DisplayName : StringTable.TextSlot104();
            
            // Check if armed
            bool playerArmed = player.Weapons.Current != null && player.Weapons.Current.Hash != WeaponHash.Unarmed;
            bool npcArmed = npc.Weapons.Current != null && npc.Weapons.Current.Hash != WeaponHash.Unarmed;

            // Tension, confidence, home turf, state, duration and aiming are fixed values, not
            // read from the game; distance, counts, armed flags, health, zone and vehicle come
            // from the world. A null action list is replaced by a two-entry default, and a given
            // list is copied.
            return new NpcContext
            {
                NpcId = npc.Handle.ToString(),
                Faction = faction,
                PedType = npc.IsHuman ? ProtectedStrings.PED_TYPE_HUMAN : ProtectedStrings.PED_TYPE_NPC,
                Tension = 50,
                Confidence = 50,
                IsArmed = npcArmed,
                IsHomeTurf = true,
                CurrentState = ProtectedStrings.STATE_IDLE,
                StateDuration = 0,
                Zone = zoneName ?? ProtectedStrings.PED_TYPE_NPC,
                PlayerDistance = playerPos.DistanceTo(npcPos),
                PlayerIsArmed = playerArmed,
                PlayerIsAiming = false,
                PlayerVehicle = currentVeh,
                NearbyVehicles = vehiclesNearby,
                NearbyCivilians = civiliansNearby,
                NearbyGangs = gangsNearby,
                NearbyCops = copsNearby,
                Health = npc.Health,
                AvailableActions = availableActions != null ? new List<string>(availableActions) : new List<string> { ProtectedStrings.NCL_RESPECTFUL, ProtectedStrings.STATE_IDLE }
            };
        }
    }
}
