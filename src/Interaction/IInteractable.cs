/*
 * Declares how world objects respond to a player's interactor: describing themselves, handling a
 * press, and starting or cancelling a hold; InteractionMode names the input styles.
 */
using HotelTogether.Player;

namespace HotelTogether.Interaction
{
    public interface IInteractable
    {
        InteractionInfo Describe(PlayerInteractor interactor);
        void OnInteract(PlayerInteractor interactor);
        void OnHoldStarted(PlayerInteractor interactor);
        void OnHoldCancelled(PlayerInteractor interactor);
    }

    public enum InteractionMode : byte { Press, Hold, Continuous }
}
