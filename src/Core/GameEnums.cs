/*
 * Collects the shared gameplay enums: carried objects, chaos events, day modifiers, guest
 * accessories, items, reputation tiers, requests, room states, save outcomes, objectives, shift
 * phases, sounds, staff roles, UI screens and upgrade effects. All but SaveLoadStatus use byte as
 * the underlying type, and several start with None so the default value means absent.
 */
namespace HotelTogether.Core
{
    public enum CarryableType : byte { None, Luggage, TrashBag, LaundryBasket }

    public enum ChaosEventType : byte
    {
        None,
        WaterLeak,
        PowerOutage,
        FireAlarm,
        TouristGroup,
        VipArrival,
        TrashOverflow,
        MassTowelRequest,
        HealthInspection
    }

    public enum DayModifier : byte { Normal, RainyDay, Festival, HealthInspectionDay, QuietMonday, Heatwave }

    public enum GameRole : byte { Client, DedicatedServer }

    public enum GuestAccessory : byte { None, Hat, Backpack, Briefcase, Camera, Crown, Headphones }

    public enum ItemType : byte { None, Towel, DirtyTowel, WaterBottle, CleaningSpray, RepairTool, MasterKey }

    public enum ReputationTier : byte { Roadside, Budget, Comfort, Business, Luxury }

    public enum RequestResolution : byte { DeliverItem, Clean, Repair, Talk, DeliverCarryable, Disposal }

    public enum RequestType : byte
    {
        Towel,
        Water,
        CleanRoom,
        RepairSink,
        RepairLight,
        NoiseComplaint,
        LostLuggage,
        TrashPickup
    }

    public enum RoomState : byte { Available, Occupied, Dirty }

    public enum SaveLoadStatus
    {
        Loaded,
        NewGame,
        RecoveredFromBackup,
        ResetAfterCorruption,
        NewerVersionPreserved
    }

    public enum ShiftObjectiveType : byte
    {
        None,
        ServeGuests,
        ZeroWalkouts,
        EarnMoney,
        CompleteRequests,
        CleanRooms,
        ServeVip
    }

    /// <summary>
    /// Members are numbered from zero in declaration order, so inserting one in the middle
    /// renumbers every later phase and any stored or sent value.
    /// </summary>
    public enum ShiftPhase : byte { Lobby, PreShift, Open, Peak, Closing, Results, Upgrades }

    /// <summary>
    /// SoundBank.TryGetClip matches these values against Entry.Id, so reordering them changes which
    /// sound an existing override entry refers to.
    /// </summary>
    public enum SoundId : byte
    {
        UiClick,
        UiBack,
        Bell,
        Success,
        Fail,
        Money,
        Footstep,
        DoorOpen,
        DoorClose,
        Cleaning,
        Repair,
        PickUp,
        Drop,
        Alarm,
        Water,
        ShiftStart,
        ShiftEnd,
        GuestAngry,
        GuestHappy,
        RequestNew
    }

    public enum StaffRole : byte { AllRounder, Reception, Housekeeping, Maintenance }

    public enum UiScreen : byte { MainMenu, Lobby, Gameplay, Results, Upgrades, Connecting }

    /// <summary>
    /// Appending new effects at the end keeps the numbers of earlier ones stable.
    /// </summary>
    public enum UpgradeEffect : byte
    {
        CleaningSpeed,
        RepairSpeed,
        GuestPatience,
        RoomRevenue,
        ReceptionSpeed,
        LaundrySpeed,
        TowelCapacity,
        TipBonus,
        ExtraRoom,
        SatisfactionBonus,
        EventResistance,
        CarrySpeed,
        OperatingCostReduction,
        StaffReception,
        StaffHousekeeping,
        StaffMaintenance,
        EnergyEfficiency
    }
}
