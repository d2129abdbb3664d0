/*
 * Lists the stages a guest moves through, from entering to leaving.
 */
namespace HotelTogether.Guests
{
    public enum GuestState : byte
    {
        Entering,
        WalkingToReception,
        WaitingForCheckIn,
        WalkingToRoom,
        StayingInRoom,
        CheckingOut,
        Leaving
    }
}
