/*
 * Classifies a money change, such as revenue, tip, penalty or operating cost.
 */
namespace HotelTogether.Hotel
{
    public enum MoneyKind : byte { Revenue, Tip, Penalty, Neutral, OperatingCost, Objective }
}
