/*
 * Supplies the campaign rules a shift is built from: star-based reputation tiers and their labels,
 * a day modifier picked from the shift number with its multipliers for spawns, mess, events, tips
 * and patience, two objectives per shift, operating costs and staff speed multipliers.
 * ShiftCampaign holds no state. Its results depend only on its arguments plus the multipliers it
 * reads from UpgradeManager. BuildObjectives produces ShiftObjective values whose Progress and
 * Completed are later recomputed from ShiftStats by RefreshObjective, and ShiftObjective
 * serializes itself so those values can travel over the network.
 */
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Progression;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Shift
{
    /// <summary>Primary or secondary objective for a shift. Progress is evaluated against
    /// <see cref="ShiftStats"/>; the struct is network-serializable so the UI can show live progress.</summary>
    public struct ShiftObjective : INetworkSerializable
    {
        /// <summary>
        /// Decides how RefreshObjective fills Progress and Completed; a None objective is left
        /// untouched there.
        /// </summary>
        public ShiftObjectiveType Type;
        public int Target;
        /// <summary>
        /// Holds the running count of the objective's stat; for ZeroWalkouts it is the number of
        /// guests lost, so 0 there means success rather than no progress.
        /// </summary>
        public int Progress;
        public bool Completed;

        /// <summary>
        /// Reading and writing both go through this one method, so the four fields come back in the
        /// order they were written; a new field must be serialized here at a fixed position.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Type);
            serializer.SerializeValue(ref Target);
            serializer.SerializeValue(ref Progress);
            serializer.SerializeValue(ref Completed);
        }

        public string Describe()
        {
            switch (Type)
            {
                case ShiftObjectiveType.ServeGuests: return $"Serve {Target} guests ({Progress}/{Target})";
                // Progress holds guests lost for this type, so any non-zero value reads as failed
                // and Target is never shown.
                case ShiftObjectiveType.ZeroWalkouts: return Progress == 0 ? "No walkouts" : "No walkouts (failed)";
                case ShiftObjectiveType.EarnMoney: return $"Earn ${Target} revenue ({Progress}/{Target})";
                case ShiftObjectiveType.CompleteRequests: return $"Finish {Target} requests ({Progress}/{Target})";
                case ShiftObjectiveType.CleanRooms: return $"Clean {Target} rooms ({Progress}/{Target})";
                case ShiftObjectiveType.ServeVip: return $"Host {Target} VIP guest(s) ({Progress}/{Target})";
                default: return string.Empty;
            }
        }
    }

    /// <summary>Campaign content rules: reputation tiers, day modifiers,
    /// objective generation and operating costs.</summary>
    public static class ShiftCampaign
    {
        public static ReputationTier TierFromReputation(float reputation)
        {
            // The tier comes from the star count, not the raw reputation: 3 stars fails the 5 and
            // 4 checks and lands on Comfort, and anything under 2 stars falls through to Roadside.
            int stars = GameMath.ReputationToStars(reputation);
            if (stars >= 5)
            {
                return ReputationTier.Luxury;
            }

            if (stars >= 4)
            {
                return ReputationTier.Business;
            }

            if (stars >= 3)
            {
                return ReputationTier.Comfort;
            }

            if (stars >= 2)
            {
                return ReputationTier.Budget;
            }

            return ReputationTier.Roadside;
        }

        public static string TierLabel(ReputationTier tier)
        {
            switch (tier)
            {
                case ReputationTier.Luxury: return "5★ Luxury";
                case ReputationTier.Business: return "4★ Business";
                case ReputationTier.Comfort: return "3★ Comfort";
                case ReputationTier.Budget: return "2★ Budget";
                // Roadside and any unlisted tier share this label.
                default: return "1★ Roadside";
            }
        }

        public static string DescribeDay(DayModifier day)
        {
            switch (day)
            {
                case DayModifier.RainyDay: return "Rainy day — rooms get messier, fewer arrivals";
                case DayModifier.Festival: return "Festival — more guests, more tips, more chaos";
                case DayModifier.HealthInspectionDay: return "Inspection day — cleanliness matters twice as much";
                case DayModifier.QuietMonday: return "Quiet Monday — slower arrivals, calmer events";
                case DayModifier.Heatwave: return "Heatwave — more drink requests, impatient guests";
                // Normal and any unlisted modifier share this text.
                default: return "Ordinary service day";
            }
        }

        /// <summary>
        /// Values above 1 pair with the slower-arrival days in DescribeDay (RainyDay 1.2,
        /// QuietMonday 1.25) and values below 1 with the busier ones (Festival 0.78, Heatwave
        /// 0.92); inspection and normal days keep 1.
        /// </summary>
        public static float SpawnIntervalMultiplier(DayModifier day)
        {
            switch (day)
            {
                case DayModifier.RainyDay: return 1.2f;
                case DayModifier.Festival: return 0.78f;
                case DayModifier.QuietMonday: return 1.25f;
                case DayModifier.Heatwave: return 0.92f;
                default: return 1f;
            }
        }

        /// <summary>Multiplier applied to room messiness.</summary>
        public static float MessMultiplier(DayModifier day)
        {
            switch (day)
            {
                case DayModifier.RainyDay: return 1.35f;
                case DayModifier.Festival: return 1.15f;
                case DayModifier.HealthInspectionDay: return 1.1f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Festival and inspection days shorten this interval while QuietMonday lengthens it,
        /// matching the "more chaos" and "calmer events" descriptions.
        /// </summary>
        public static float EventIntervalMultiplier(DayModifier day)
        {
            switch (day)
            {
                case DayModifier.Festival: return 0.8f;
                case DayModifier.QuietMonday: return 1.35f;
                case DayModifier.HealthInspectionDay: return 0.9f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Only Festival changes tips, by a factor of 1.25.
        /// </summary>
        public static float TipMultiplier(DayModifier day)
        {
            return day == DayModifier.Festival ? 1.25f : 1f;
        }

        /// <summary>
        /// Only Heatwave changes patience, leaving guests 15% less of it.
        /// </summary>
        public static float PatienceMultiplier(DayModifier day)
        {
            return day == DayModifier.Heatwave ? 0.85f : 1f;
        }

        /// <summary>Deterministic cycle from the shift number, so the upcoming day can be predicted without sync.</summary>
        public static DayModifier PickDay(int shiftNumber)
        {
            // Because 17 and 11 share no factor, any 11 consecutive shifts hit each roll from 0 to
            // 10 once: four Normal, two RainyDay, two Festival and one of each other day. Shift 1
            // gives 20 % 11 = 9 (Heatwave) and shift 2 gives 37 % 11 = 4 (RainyDay). A negative
            // shift number gives a negative roll, which falls into Normal.
            int roll = (shiftNumber * 17 + 3) % 11;
            if (roll <= 3)
            {
                return DayModifier.Normal;
            }

            if (roll <= 5)
            {
                return DayModifier.RainyDay;
            }

            if (roll <= 7)
            {
                return DayModifier.Festival;
            }

            if (roll == 8)
            {
                return DayModifier.QuietMonday;
            }

            if (roll == 9)
            {
                return DayModifier.Heatwave;
            }

            // Only roll 10 reaches here.
            return DayModifier.HealthInspectionDay;
        }

        public static void BuildObjectives(int shiftNumber, float reputation, out ShiftObjective primary, out ShiftObjective secondary)
        {
            int stars = GameMath.ReputationToStars(reputation);
            // The serve target rises by one per shift plus half the stars (integer division) and
            // is held between 3 and 12; shift 2 with 3 stars gives 3 + 2 + 1 = 6.
            primary = Make(ShiftObjectiveType.ServeGuests, Mathf.Clamp(3 + shiftNumber + stars / 2, 3, 12));

            // The secondary target type rotates with shift number and stars.
            ShiftObjectiveType secondaryType;
            // Shift 2 with 3 stars gives 5 % 5 = 0 (ZeroWalkouts), and shift 2 with 4 stars gives
            // 1 (EarnMoney). A negative sum yields a negative remainder and lands on ServeVip.
            switch ((shiftNumber + stars) % 5)
            {
                case 0: secondaryType = ShiftObjectiveType.ZeroWalkouts; break;
                case 1: secondaryType = ShiftObjectiveType.EarnMoney; break;
                case 2: secondaryType = ShiftObjectiveType.CompleteRequests; break;
                case 3: secondaryType = ShiftObjectiveType.CleanRooms; break;
                default: secondaryType = ShiftObjectiveType.ServeVip; break;
            }

            int secondaryTarget;
            switch (secondaryType)
            {
                case ShiftObjectiveType.ZeroWalkouts: secondaryTarget = 0; break;
                // Shift 2 with 4 stars gives 120 + 80 + 100 = 300; unlike the other targets, this
                // one has no upper clamp.
                case ShiftObjectiveType.EarnMoney: secondaryTarget = 120 + shiftNumber * 40 + stars * 25; break;
                case ShiftObjectiveType.CompleteRequests: secondaryTarget = Mathf.Clamp(4 + shiftNumber, 4, 14); break;
                // Integer division raises the rooms target every second shift: shift 1 gives 2,
                // shifts 2 and 3 give 3.
                case ShiftObjectiveType.CleanRooms: secondaryTarget = Mathf.Clamp(2 + shiftNumber / 2, 2, 8); break;
                case ShiftObjectiveType.ServeVip: secondaryTarget = stars >= 3 ? 2 : 1; break;
                default: secondaryTarget = 1; break;
            }

            secondary = Make(secondaryType, secondaryTarget);
        }

        private static ShiftObjective Make(ShiftObjectiveType type, int target)
        {
            // ZeroWalkouts starts completed because no guest has been lost yet; every other type
            // starts incomplete with zero progress.
            return new ShiftObjective
            {
                Type = type,
                Target = target,
                Progress = 0,
                Completed = type == ShiftObjectiveType.ZeroWalkouts,
            };
        }

        /// <summary>Recomputes objective progress from running stats.</summary>
        public static void RefreshObjective(ref ShiftObjective objective, ShiftStats stats)
        {
            // Types not listed in the switch below are also left unchanged.
            if (objective.Type == ShiftObjectiveType.None)
            {
                return;
            }

            switch (objective.Type)
            {
                case ShiftObjectiveType.ServeGuests:
                    objective.Progress = stats.GuestsServed;
                    // Completed is recomputed from the stats on every call, not latched, so it
                    // always reflects the current stats.
                    objective.Completed = stats.GuestsServed >= objective.Target;
                    break;
                case ShiftObjectiveType.ZeroWalkouts:
                    objective.Progress = stats.GuestsLost;
                    // This objective can switch from completed to failed mid-shift as soon as one
                    // guest is lost.
                    objective.Completed = stats.GuestsLost == 0;
                    break;
                case ShiftObjectiveType.EarnMoney:
                    // Tips count toward the money target alongside revenue.
                    objective.Progress = stats.Revenue + stats.Tips;
                    objective.Completed = objective.Progress >= objective.Target;
                    break;
                case ShiftObjectiveType.CompleteRequests:
                    objective.Progress = stats.RequestsCompleted;
                    objective.Completed = stats.RequestsCompleted >= objective.Target;
                    break;
                case ShiftObjectiveType.CleanRooms:
                    objective.Progress = stats.RoomsCleaned;
                    objective.Completed = stats.RoomsCleaned >= objective.Target;
                    break;
                case ShiftObjectiveType.ServeVip:
                    objective.Progress = stats.VipsServed;
                    objective.Completed = stats.VipsServed >= objective.Target;
                    break;
            }
        }

        /// <summary>Shift operating costs: rent (base, per unlocked room, growth per shift), energy, water
        /// and insurance, reduced by hotel-wide cost-reduction and energy-efficiency upgrades.</summary>
        public static int ComputeOperatingCosts(BalanceConfig balance, int shiftNumber, int unlockedRooms, int guestsServed)
        {
            if (balance == null)
            {
                // Without a balance config the cost is a flat 40, whatever the shift, rooms or
                // guests.
                return 40;
            }

            // Rent growth starts from the second shift (shift 1 adds nothing), and negative room
            // or guest counts are treated as zero.
            int rent = balance.BaseRentPerShift + balance.RentPerUnlockedRoom * Mathf.Max(0, unlockedRooms) + balance.RentGrowthPerShift * Mathf.Max(0, shiftNumber - 1);
            int energy = balance.EnergyPerUnlockedRoom * Mathf.Max(0, unlockedRooms);
            int water = balance.WaterPerGuestServed * Mathf.Max(0, guestsServed);
            int insurance = balance.InsurancePerShift;
            float mult = 1f;
            // Each upgrade factor is 2 minus its multiplier, so a multiplier of 1 leaves costs
            // unchanged and 1.2 cuts them to 0.8. The floors keep the factors at no less than 0.35
            // and 0.5, so the combined factor never drops below 0.175.
            mult *= Mathf.Max(0.35f, 2f - UpgradeManager.Multiplier(UpgradeEffect.OperatingCostReduction));
            mult *= Mathf.Max(0.5f, 2f - UpgradeManager.Multiplier(UpgradeEffect.EnergyEfficiency));
            // With 100 rent + 20 energy + 15 water + 10 insurance = 145, and a factor of 0.8 × 0.9
            // = 0.72, the cost is 104.4, rounded to 104; the outer Max keeps the result from going
            // below zero.
            return Mathf.Max(0, Mathf.RoundToInt((rent + energy + water + insurance) * mult));
        }

        /// <summary>Multiplies an action speed/efficiency value by the hotel-wide staff upgrade effect and a
        /// small role bonus: a station where the staff member's role is the natural one works slightly
        /// faster, while an all-rounder is steady everywhere.</summary>
        public static float RoleMultiplier(StaffRole role, UpgradeEffect relevantStaffEffect, float baseMult)
        {
            // The upgrade multiplier applies to every role; only the role bonus depends on a
            // match.
            float upgrade = UpgradeManager.Multiplier(relevantStaffEffect);
            float roleBonus = 1f;
            // A specialist gets its bonus only when the effect passed in is its own staff effect
            // and otherwise stays at 1, while an all-rounder gets 1.08 for any effect. With base 1
            // and upgrade 1.1, a housekeeper with StaffHousekeeping gets 1 × 1.1 × 1.3 = 1.43.
            switch (role)
            {
                case StaffRole.Reception:
                    if (relevantStaffEffect == UpgradeEffect.StaffReception) roleBonus = 1.25f;
                    break;
                case StaffRole.Housekeeping:
                    if (relevantStaffEffect == UpgradeEffect.StaffHousekeeping) roleBonus = 1.3f;
                    break;
                case StaffRole.Maintenance:
                    if (relevantStaffEffect == UpgradeEffect.StaffMaintenance) roleBonus = 1.3f;
                    break;
                case StaffRole.AllRounder:
                    roleBonus = 1.08f;
                    break;
            }

            return baseMult * upgrade * roleBonus;
        }

        public static string RoleLabel(StaffRole role)
        {
            switch (role)
            {
                case StaffRole.Reception: return "Reception";
                case StaffRole.Housekeeping: return "Housekeeping";
                case StaffRole.Maintenance: return "Maintenance";
                // AllRounder and any unlisted role share this label.
                default: return "All-rounder";
            }
        }
    }
}
