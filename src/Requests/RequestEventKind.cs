/*
 * Names the three lifecycle events of a request: created, completed and failed.
 */
namespace HotelTogether.Requests
{
    public enum RequestEventKind : byte { Created, Completed, Failed }
}
