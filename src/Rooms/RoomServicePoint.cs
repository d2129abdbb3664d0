/*
 * Lets a player act at a room's door, choosing between delivering to or talking to the guest and
 * cleaning the room. Each entry point re-runs Resolve, so the choice always reflects the current
 * request, held item and cleanliness. Describe turns that choice into a prompt, OnInteract sends
 * request resolutions on a press, and the hold callbacks start and stop cleaning through the
 * room's RPCs.
 */
using HotelTogether.Audio;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Interaction;
using HotelTogether.Items;
using HotelTogether.Player;
using HotelTogether.Requests;
using UnityEngine;

namespace HotelTogether.Rooms
{
    /// <summary>
    /// Combines delivery and cleaning at a guest's door.
    ///
    /// A request delivery takes priority over cleaning because serving the visitor
    /// must not accidentally cast away the only required item. When there is no
    /// actionable request, the same door can still be used for room cleaning. This
    /// avoids adding an extra "service" console to every room.
    /// </summary>
    public class RoomServicePoint : MonoBehaviour, IInteractable
    {
        public HotelRoom Room;

        /// <summary>
        /// NeedsSpray and NeedsItem show a pressable prompt, but OnInteract ignores them, so
        /// pressing only informs the player.
        /// </summary>
        private enum Action { None, Deliver, Talk, Clean, NeedsSpray, NeedsItem }

        private Action Resolve(PlayerInteractor interactor, out string prompt)
        {
            prompt = string.Empty;
            // A locked, unspawned or missing room offers nothing, even with a pending request.
            if (Room == null || !Room.IsSpawned || interactor == null || !Room.Unlocked.Value) return Action.None;
            var manager = RequestManager.Instance;
            var content = GameContent.Instance;
            bool cleanAfterDelivery = false;
            // Delivery and talk return inside the switch; a Clean request and unknown resolution
            // types fall through to the cleaning check below.
            if (manager != null && content != null && manager.TryGetRoomRequest(Room.RoomIndex, out var request))
            {
                var definition = content.GetRequest(request.Type);
                if (definition != null)
                {
                    switch (definition.Resolution)
                    {
                        case RequestResolution.DeliverItem:
                            // Display names are lowercased to sit inside a sentence.
                            if (interactor.HasItem(definition.RequiredItem)) { prompt = "Give " + ItemVisuals.GetDisplayName(definition.RequiredItem).ToLowerInvariant() + " to " + Room.DisplayName; return Action.Deliver; }
                            prompt = Room.DisplayName + " wants a " + ItemVisuals.GetDisplayName(definition.RequiredItem).ToLowerInvariant(); return Action.NeedsItem;
                        case RequestResolution.DeliverCarryable:
                            if (interactor.CarriedType == definition.RequiredCarryable) { prompt = "Return the " + ItemVisuals.GetDisplayName(definition.RequiredCarryable).ToLowerInvariant(); return Action.Deliver; }
                            prompt = Room.DisplayName + " is missing their " + ItemVisuals.GetDisplayName(definition.RequiredCarryable).ToLowerInvariant(); return Action.NeedsItem;
                        case RequestResolution.Talk:
                            prompt = "Ask them to keep it down"; return Action.Talk;
                        case RequestResolution.Clean:
                            cleanAfterDelivery = true;
                            break;
                    }
                }
            }
            // A Clean request allows cleaning even when the room is not dirty: at 80 with a 55
            // threshold it is offered, but not once it reaches 99.
            if ((Room.IsDirty || cleanAfterDelivery) && Room.Cleanliness.Value < HotelRoom.CleanableBelow)
            {
                if (!interactor.HasItem(ItemType.CleaningSpray)) { prompt = "Cleaning spray needed"; return Action.NeedsSpray; }
                prompt = "Clean " + Room.DisplayName; return Action.Clean;
            }
            return Action.None;
        }

        public InteractionInfo Describe(PlayerInteractor interactor)
        {
            string prompt;
            switch (Resolve(interactor, out prompt))
            {
                case Action.Deliver:
                case Action.Talk:
                    return InteractionInfo.Press(prompt);
                case Action.Clean:
                    // The bar fills against CleanRequestThreshold rather than 100.
                    return InteractionInfo.Continuous(prompt, CleanProgress());
                case Action.NeedsSpray:
                case Action.NeedsItem:
                    return new InteractionInfo { Available = true, Prompt = prompt, Mode = InteractionMode.Press };
                default:
                    return InteractionInfo.Unavailable;
            }
        }

        private float CleanProgress()
        {
            if (Room == null) return 0f;
            // Show progress toward the same threshold at which the server reports
            // the room as cleaned. This keeps the bar/prompt aligned with server rules:
            // extra polishing above that level remains possible but is not implied.
            return Mathf.Clamp01(Room.Cleanliness.Value / HotelRoom.CleanRequestThreshold);
        }

        public void OnInteract(PlayerInteractor interactor)
        {
            string ignored;
            var action = Resolve(interactor, out ignored);
            // Only deliver and talk act on press; cleaning is driven by the hold callbacks.
            if (action != Action.Deliver && action != Action.Talk) return;
            // Without a player network object neither the RPC nor the success sound happens.
            if (interactor.PlayerNetworkObject != null)
            {
                Room.RequestResolveRoomRequest(interactor.PlayerNetworkObject);
                AudioManager.PlayAt(SoundId.Success, transform.position, 0.5f);
            }
        }

        public void OnHoldStarted(PlayerInteractor interactor)
        {
            string ignored;
            // Cleaning starts only when Resolve still picks Clean at the moment the hold begins.
            if (Resolve(interactor, out ignored) != Action.Clean) return;
            Room.RequestBeginClean();
            AudioManager.PlayAt(SoundId.Cleaning, transform.position, 0.45f);
        }

        public void OnHoldCancelled(PlayerInteractor interactor)
        {
            // Sent regardless of what Resolve now returns, so a started hold always ends on the
            // server; ending for a player not cleaning only removes a missing id.
            if (Room != null && Room.IsSpawned) Room.RequestEndClean();
        }
    }
}
