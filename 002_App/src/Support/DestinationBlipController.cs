/*
 * Keeps at most one destination blip with a GPS route, placed either on a ped or at a fixed point.
 * Both Show methods clear any earlier blip before creating a new one, then call
 * AttachDestinationBlip to style it, name it and turn on its route. ClearDestination switches the
 * route off, deletes the blip and resets the tracked handle, kind and position. The Config flag is
 * checked again on every Show call, so turning it off removes the blip on the next call. Repeat
 * calls for the same live ped, or point moves under one meter, leave the blip and its route as
 * they are.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;

namespace Support
{
    // Blip do destino atual. Nasce como long-range e liga a rota de GPS
    // até o ped ou o ponto escolhido.
    internal sealed class DestinationBlipController
    {
        /// <summary>
        /// Null when nothing is shown; ClearDestination always puts it back to null.
        /// </summary>
        private Blip destinationBlip;
        /// <summary>
        /// Handle of the ped the blip follows; it is 0 for a point blip or when no blip is shown.
        /// </summary>
        private int destinationBlipTargetHandle;
        /// <summary>
        /// Chooses which reuse test applies: ShowPedDestination reuses a blip only when this is
        /// true, and ShowPointDestination only when it is false.
        /// </summary>
        private bool destinationBlipIsPed;

        // Posição do destino que o blip representa.
        private Vector3 destinationBlipPosition;

        // ----------------------------------------------------------
        // API PÚBLICA
        // ----------------------------------------------------------

        public void ShowPedDestination(
            Ped targetPed,
            Config config,
            string shortRangeResourceName,
            string destinationLabelResourceName
        )
        {
            // A null config also counts as disabled, so any blip on screen is removed.
            if (!IsEnabled(config))
            {
                ClearDestination();
                return;
            }
            // A missing or dead ped removes the current blip instead of keeping a route to it.
            if (targetPed == null || !targetPed.Exists() || targetPed.IsDead)
            {
                ClearDestination();
                return;
            }
            // The same living ped is already marked, so the blip and its route are kept without
            // being rebuilt.
            if (
                destinationBlip != null &&
                destinationBlip.Exists() &&
                destinationBlipIsPed &&
                destinationBlipTargetHandle == targetPed.Handle
            )
            {
                return;
            }
            // Clearing first switches off and deletes the old blip, whether it was a ped or a
            // point, so two routes are never left on screen.
            ClearDestination();
            destinationBlip = targetPed.AddBlip();
            destinationBlipTargetHandle = targetPed.Handle;
            destinationBlipIsPed = true;
            AttachDestinationBlip(config, shortRangeResourceName, destinationLabelResourceName);
        }

        public void ShowPointDestination(
            Vector3 destination,
            Config config,
            string shortRangeResourceName,
            string destinationLabelResourceName
        )
        {
            // Vector3.Zero is treated as "no destination" and clears the blip.
            if (!IsEnabled(config) || destination == Vector3.Zero)
            {
                ClearDestination();
                return;
            }
            // An existing point blip is moved in place rather than deleted and created again.
            if (
                destinationBlip != null &&
                destinationBlip.Exists() &&
                !destinationBlipIsPed
            )
            {
                // Moves under one meter from the blip change nothing, so small jitter does not
                // reset the route, while small steps add up until the blip moves.
                if (destinationBlipPosition.DistanceTo(destination) >= POSITION_EPSILON_METERS)
                {
                    // The route is switched off before the coordinates change and on again
                    // afterwards, so the GPS follows the new position.
                    Function.Call(Hash.SET_BLIP_ROUTE, destinationBlip.Handle, false);
                    Function.Call(Hash.SET_BLIP_COORDS, destinationBlip.Handle, destination.X, destination.Y, destination.Z);
                    Function.Call(Hash.SET_BLIP_ROUTE, destinationBlip.Handle, true);
                    // The stored position changes only when the blip moves, so later distance
                    // checks are made against where the blip really is.
                    destinationBlipPosition = destination;
                }
                return;
            }
            // Reached when the old blip was on a ped or no longer exists; a fresh point blip
            // replaces it.
            ClearDestination();
            destinationBlip = World.CreateBlip(destination);
            destinationBlipPosition = destination;
            destinationBlipIsPed = false;
            AttachDestinationBlip(config, shortRangeResourceName, destinationLabelResourceName);
        }

        /// <summary>
        /// Safe to call repeatedly: with no blip shown it only resets the fields.
        /// </summary>
        public void ClearDestination()
        {
            if (destinationBlip != null && destinationBlip.Exists())
            {
                Function.Call(Hash.SET_BLIP_ROUTE, destinationBlip.Handle, false);
                destinationBlip.Delete();
            }

            destinationBlip = null;
            destinationBlipTargetHandle = 0;
            destinationBlipIsPed = false;
            destinationBlipPosition = Vector3.Zero;
        }

        private static bool IsEnabled(Config config)
        {
            // A null config is treated the same as the flag being off.
            return config != null && config.PlayerCommandDestinationBlipEnabled;
        }

        // Deslocamento mínimo do destino para mover o blip e refazer a rota.
        private const float POSITION_EPSILON_METERS = 1f;

        private void AttachDestinationBlip(
            Config config,
            string shortRangeResourceName,
            string destinationLabelResourceName
        )
        {
            // Guards against a blip that failed to come into existence, so no properties are set
            // on it.
            if (destinationBlip == null || !destinationBlip.Exists())
                return;

            destinationBlip.Sprite = BlipSprite.Standard;
            destinationBlip.Color = BlipColor.Yellow2;
            destinationBlip.Scale = 0.85f;

            // Visível também no radar de longa distância.
            destinationBlip.IsShortRange = false;

            // The label comes from one of the two resource names, using the config language; with
            // no config, null is passed as the language.
            destinationBlip.Name = LocalizationUtils.Pick(
                shortRangeResourceName,
                destinationLabelResourceName,
                config == null ? null : config.Language
            );

            // Liga a rota de GPS até o destino.
            Function.Call(Hash.SET_BLIP_ROUTE, destinationBlip.Handle, true);
        }
    }
}
