/*
 * Turns ItemType and CarryableType values into readable text through switch statements. The None
 * cases return lower-case words that fit inside a sentence as they are, while named entries start
 * upper-case.
 */
using HotelTogether.Core;

namespace HotelTogether.Items
{
    /// <summary>
    /// Readable names for items and carried objects; callers lower-case them for sentences.
    /// </summary>
    public static class ItemVisuals
    {
        public static string GetDisplayName(ItemType item)
        {
            switch (item)
            {
                case ItemType.None: return "empty";
                case ItemType.Towel: return "Towel";
                case ItemType.DirtyTowel: return "Dirty towel";
                case ItemType.WaterBottle: return "Water bottle";
                case ItemType.CleaningSpray: return "Cleaning spray";
                case ItemType.RepairTool: return "Repair tool";
                case ItemType.MasterKey: return "Master key";
                // Any ItemType member without a case shows its identifier text, with no spaces
                // between words.
                default: return item.ToString();
            }
        }

        public static string GetDisplayName(CarryableType type)
        {
            switch (type)
            {
                case CarryableType.None: return "nothing";
                case CarryableType.Luggage: return "Luggage";
                case CarryableType.TrashBag: return "Trash bag";
                case CarryableType.LaundryBasket: return "Laundry basket";
                // Uses the same identifier-text fallback for carried types.
                default: return type.ToString();
            }
        }
    }
}
