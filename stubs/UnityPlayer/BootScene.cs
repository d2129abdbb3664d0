// The stand-in Unity player's boot scene: the GameObjects a Unity scene would hold, each with the game's own
// components and the fields a scene would set. Scene setup only, no game logic.
//
// Layout (metres; y is up, floor at y = 0; yaw 0 faces north (+z), 90 east, 180 south, 270 west):
//   Street           guests spawn at (0, -8), leave to (0, -10); the entrance is at (0, 0..1.5).
//   Lobby            x -10..10, z 0..14. Reception desk: counter along z at x = -6, z 4..8 (guests queue on
//                    its east side from (-4.5, 6) eastwards, 1.15 m apart). Player spawn behind the desk at
//                    (-8, 6) facing east (yaw 90): the desk is 1.5 m ahead.
//   Service area     behind reception, on the west wall (boxes x -10..-9, 2 m tall, face at x = -9): water
//                    fridge z = 2, cleaning shelf z = 4, towel shelf z = 6 (4 towels, refilled by the
//                    laundry), tool rack z = 8, laundry machine z = 10. Stand at x = -8 facing west (yaw 270).
//   Trash chute      east wall (9.5, 2) (face at x = 9); trash overflow bags land around (7.5, 3.5).
//   Lost luggage     turns up at (7, 11), on the floor (look down to pick it up).
//   Corridor         from the lobby's north door (0, 14) north to z = 40, x -1.5..1.5. Rooms 1-8 (indices 0-7)
//                    are 6 x 6 m: odd room numbers west (x -7.5..-1.5), even east (x 1.5..7.5), in rows centred
//                    on z = 18, 24, 30, 36 (rooms 1-2, 3-4, 5-6, 7-8). Rooms 7 and 8 open with upgrades.
//                    Each room's service point is its doorway (x = -1.4 or 1.4 at the row's z, 2.1 m tall):
//                    aim at it from the corridor (west doors: yaw 270, east doors: yaw 90). Inside, on the
//                    outer wall (x = -7.2 or 7.2): the sink at z + 2 and the floor lamp at z - 2, 1.8 m tall;
//                    request props (trash bags) appear on the floor at (x = -3 or 3, z - 2).
//   Maintenance      corridor's north end wall (z = 40): electrical box at x = -0.7, fire alarm panel at
//                    x = 0.7, both at 1.0-2.0 m height; stand at z = 38.5 facing north.
using System.Collections.Generic;
using HotelTogether.Audio;
using HotelTogether.Core;
using HotelTogether.Dev;
using HotelTogether.Events;
using HotelTogether.Guests;
using HotelTogether.Hotel;
using HotelTogether.Items;
using HotelTogether.Networking;
using HotelTogether.Player;
using HotelTogether.Progression;
using HotelTogether.Requests;
using HotelTogether.Rooms;
using HotelTogether.Server;
using HotelTogether.Shift;
using HotelTogether.Tutorial;
using HotelTogether.UI;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace UnityPlayer
{
    /// <summary>The boot scene. Load builds every object inactive, sets its fields, then activates them (Awake).</summary>
    public static class BootScene
    {
        public const int RoomCount = 8;

        private static readonly List<GameObject> roots = new List<GameObject>();

        public static void Load()
        {
            roots.Clear();

            // ---- prefabs
            GameObject player = PlayerPrefab();
            GameObject guest = GuestPrefab();
            GameObject luggage = CarryablePrefab("Luggage", CarryableType.Luggage, new Vector3(0.6f, 0.8f, 0.35f), new Color(0.45f, 0.3f, 0.2f));
            GameObject trashBag = CarryablePrefab("TrashBag", CarryableType.TrashBag, new Vector3(0.6f, 0.7f, 0.6f), new Color(0.1f, 0.1f, 0.1f));
            GameObject waterLeak = WaterLeakPrefab();

            // ---- camera, network, services
            GameObject menuCamera = Root("MenuCamera", new Vector3(0f, 8f, -6f), Quaternion.LookRotation(new Vector3(0f, -8f, 14f)));
            menuCamera.tag = "MainCamera";
            menuCamera.AddComponent<Camera>();
            menuCamera.AddComponent<AudioListener>();
            menuCamera.AddComponent<SceneMenuCamera>();

            GameObject network = Root("NetworkManager", Vector3.zero);
            var manager = network.AddComponent<NetworkManager>();
            manager.NetworkConfig.NetworkTransport = network.AddComponent<UnityTransport>();
            manager.NetworkConfig.PlayerPrefab = player;
            foreach (GameObject prefab in new[] { player, guest, luggage, trashBag, waterLeak })
            {
                manager.NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
            }

            Root("UI", Vector3.zero).AddComponent<UIRoot>();
            Root("Audio", Vector3.zero).AddComponent<AudioManager>();
            GameObject session = Root("Session", Vector3.zero);
            session.AddComponent<SessionManager>();
            session.AddComponent<GameSessionFlow>();
            Root("ServerBootstrap", Vector3.zero).AddComponent<ServerBootstrap>();
            Root("Tutorial", Vector3.zero).AddComponent<TutorialManager>();
            Root("DevCheats", Vector3.zero).AddComponent<DevCheats>();

            // ---- the hotel
            HotelWaypoints waypoints = Waypoints();
            var prefabs = Root("HotelPrefabs", Vector3.zero).AddComponent<HotelPrefabs>();
            prefabs.GuestPrefab = guest;
            prefabs.LuggagePrefab = luggage;
            prefabs.TrashBagPrefab = trashBag;
            prefabs.WaterLeakPrefab = waterLeak;
            Lighting();
            Lobby();
            for (int i = 0; i < RoomCount; i++)
            {
                Room(i);
            }

            Repairable electricalBox = Fixture("ElectricalBox", new Vector3(-0.7f, 0f, 39.85f), "electrical box", new Vector3(0.8f, 1f, 0.3f));
            Repairable fireAlarm = Fixture("FireAlarmPanel", new Vector3(0.7f, 0f, 39.85f), "fire alarm panel", new Vector3(0.6f, 0.8f, 0.3f));
            Transform trashOverflow = Root("TrashOverflowPoint", new Vector3(7.5f, 0f, 3.5f)).transform;

            // ---- networked managers, in the order they spawn (the shift applies the save to the others)
            Networked("HotelEconomy").AddComponent<HotelEconomy>();
            Networked("UpgradeManager").AddComponent<UpgradeManager>();
            Networked("RoomRegistry").AddComponent<RoomRegistry>();
            Networked("RequestManager").AddComponent<RequestManager>();
            Networked("GuestSpawner").AddComponent<GuestSpawner>().SpawnPoint = waypoints.GuestSpawn;
            var chaos = Networked("ChaosEventManager").AddComponent<ChaosEventManager>();
            chaos.ElectricalBox = electricalBox;
            chaos.FireAlarmPanel = fireAlarm;
            chaos.TrashOverflowPoint = trashOverflow;
            Networked("PlayerRegistry").AddComponent<PlayerRegistry>();
            Networked("ShiftManager").AddComponent<ShiftManager>();

            // Scene loaded: Awake and OnEnable, root by root.
            foreach (GameObject root in roots)
            {
                // Each root is activated in turn, so Awake and OnEnable run in the order the roots
                // were created, one object tree at a time, whereas a Unity scene load does not
                // guarantee an Awake order across objects.
                root.SetActive(true);
            }
        }

        // ---------------------------------------------------------------- hotel

        private static HotelWaypoints Waypoints()
        {
            GameObject root = Root("HotelWaypoints", Vector3.zero);
            var waypoints = root.AddComponent<HotelWaypoints>();
            waypoints.GuestSpawn = Point(root, "GuestSpawn", new Vector3(0f, 0f, -8f));
            waypoints.EntranceInside = Point(root, "EntranceInside", new Vector3(0f, 0f, 1.5f));
            waypoints.Exit = Point(root, "Exit", new Vector3(0f, 0f, -10f));
            waypoints.ReceptionQueue = Point(root, "ReceptionQueue", new Vector3(-4.5f, 0f, 6f));
            waypoints.QueueSlotDirection = Vector3.right;
            waypoints.PlayerSpawn = Point(root, "PlayerSpawn", new Vector3(-8f, 0f, 6f));
            waypoints.PlayerSpawn.rotation = Quaternion.Euler(0f, 90f, 0f);
            waypoints.LostLuggageSpawn = Point(root, "LostLuggageSpawn", new Vector3(7f, 0f, 11f));
            waypoints.LobbyToHallwayDoor = Point(root, "LobbyToHallwayDoor", new Vector3(0f, 0f, 14f));
            return waypoints;
        }

        private static void Lighting()
        {
            GameObject root = Root("HotelLighting", Vector3.zero);
            var lighting = root.AddComponent<HotelLighting>();
            lighting.NormalLights = new[]
            {
                Lamp(root, "LobbyLight", new Vector3(0f, 3.5f, 7f), Color.white),
                Lamp(root, "ServiceLight", new Vector3(-8f, 3f, 6f), Color.white),
                Lamp(root, "CorridorLightSouth", new Vector3(0f, 3f, 20f), Color.white),
                Lamp(root, "CorridorLightNorth", new Vector3(0f, 3f, 34f), Color.white),
            };
            lighting.EmergencyLights = new[]
            {
                Lamp(root, "EmergencyLobby", new Vector3(0f, 3f, 1f), Color.red),
                Lamp(root, "EmergencyCorridor", new Vector3(0f, 3f, 27f), Color.red),
            };
        }

        private static void Lobby()
        {
            GameObject floors = Root("Floors", Vector3.zero);
            Art(floors, "Street", new Vector3(0f, -0.05f, -6f), new Vector3(20f, 0.1f, 12f), new Color(0.3f, 0.3f, 0.3f));
            Art(floors, "Lobby", new Vector3(0f, -0.05f, 7f), new Vector3(20f, 0.1f, 14f), new Color(0.7f, 0.6f, 0.5f));
            Art(floors, "Corridor", new Vector3(0f, -0.05f, 27f), new Vector3(3f, 0.1f, 26f), new Color(0.5f, 0.2f, 0.2f));

            GameObject desk = Networked("ReceptionDesk", new Vector3(-6f, 0f, 6f));
            var reception = desk.AddComponent<ReceptionDesk>();
            Box(desk, new Vector3(0f, 0.85f, 0f), new Vector3(1f, 1.7f, 4f));
            Art(desk, "Counter", new Vector3(0f, 0.55f, 0f), new Vector3(1f, 1.1f, 4f), new Color(0.55f, 0.35f, 0.2f));
            Art(desk, "GlassTop", new Vector3(0f, 1.4f, 0f), new Vector3(0.2f, 0.6f, 4f), new Color(0.8f, 0.9f, 1f, 0.4f));
            reception.BoardAnchor = Child(desk, "BoardAnchor", new Vector3(0f, 1.3f, 0f)).transform;

            Source("WaterFridge", 2f, ItemType.WaterBottle, "water fridge", false, new Color(0.8f, 0.9f, 1f));
            Source("CleaningShelf", 4f, ItemType.CleaningSpray, "cleaning shelf", false, new Color(0.4f, 0.8f, 0.5f));
            Source("TowelShelf", 6f, ItemType.Towel, "towel shelf", true, new Color(0.9f, 0.9f, 0.95f));
            Source("ToolRack", 8f, ItemType.RepairTool, "tool rack", false, new Color(0.8f, 0.5f, 0.2f));

            GameObject laundry = Networked("LaundryMachine", new Vector3(-9.5f, 0f, 10f));
            var machine = laundry.AddComponent<LaundryMachine>();
            Box(laundry, new Vector3(0f, 0.9f, 0f), new Vector3(1f, 1.8f, 1.2f));
            Art(laundry, "Washer", new Vector3(0f, 0.9f, 0f), new Vector3(1f, 1.8f, 1.2f), new Color(0.9f, 0.9f, 0.9f));
            machine.StatusLight = Art(laundry, "StatusLight", new Vector3(0.52f, 1.6f, 0f), new Vector3(0.05f, 0.15f, 0.15f), Color.grey);

            GameObject chute = Networked("TrashChute", new Vector3(9.5f, 0f, 2f));
            chute.AddComponent<TrashDisposal>();
            Box(chute, new Vector3(0f, 0.85f, 0f), new Vector3(1f, 1.7f, 1.4f));
            Art(chute, "Bin", new Vector3(0f, 0.85f, 0f), new Vector3(1f, 1.7f, 1.4f), new Color(0.3f, 0.4f, 0.3f));
        }

        /// <summary>A shelf on the service area's west wall, 2 m tall, at the given z.</summary>
        private static void Source(string name, float z, ItemType item, string label, bool limited, Color color)
        {
            GameObject shelf = Networked(name, new Vector3(-9.5f, 0f, z));
            var source = shelf.AddComponent<ItemSource>();
            source.Provides = item;
            source.SourceLabel = label;
            source.Limited = limited;
            Box(shelf, new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1.4f));
            Art(shelf, "Shelf", new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1.4f), color);
            if (!limited)
            {
                return;
            }

            var stock = new GameObject[4];
            for (int i = 0; i < stock.Length; i++)
            {
                stock[i] = Art(shelf, "Stock" + i, new Vector3(0.3f, 0.4f + 0.4f * i, 0f), new Vector3(0.4f, 0.25f, 1f), Color.white).gameObject;
            }

            source.StockProps = stock;
        }

        /// <summary>Room index i: odd room numbers west of the corridor, even east, two per row from z = 18.</summary>
        private static void Room(int index)
        {
            float side = index % 2 == 0 ? -1f : 1f;
            float z = 18f + 6f * (index / 2);
            GameObject root = Networked("Room" + (index + 1), new Vector3(side * 4.5f, 0f, z));
            var room = root.AddComponent<HotelRoom>();
            room.RoomIndex = index;
            room.HallPoint = Point(root, "HallPoint", new Vector3(side * 0.6f, 0f, z));
            room.DoorPoint = Point(root, "DoorPoint", new Vector3(side * 1.5f, 0f, z));
            room.InsidePoint = Point(root, "InsidePoint", new Vector3(side * 4.5f, 0f, z - 1f));
            room.BathroomPoint = Point(root, "BathroomPoint", new Vector3(side * 6.5f, 0f, z + 2f));
            room.PropSpawnPoint = Point(root, "PropSpawnPoint", new Vector3(side * 3f, 0f, z - 2f));

            Art(root, "Floor", new Vector3(0f, -0.05f, 0f), new Vector3(6f, 0.1f, 6f), new Color(0.6f, 0.55f, 0.45f));
            Art(root, "OuterWall", new Vector3(side * 3f, 1.4f, 0f), new Vector3(0.2f, 2.8f, 6f), new Color(0.9f, 0.85f, 0.75f));
            Art(root, "Bed", new Vector3(0f, 0.3f, 1f), new Vector3(1.6f, 0.6f, 2.1f), new Color(0.9f, 0.9f, 0.95f));

            GameObject door = Child(root, "Door", Vector3.zero);
            door.transform.position = new Vector3(side * 1.5f, 0f, z);
            room.Door = door.AddComponent<DoorController>();
            room.Door.Panel = Art(door, "Leaf", new Vector3(0f, 1.05f, 0f), new Vector3(0.08f, 2.1f, 1f), new Color(0.45f, 0.3f, 0.2f)).transform;

            GameObject service = Child(root, "ServicePoint", Vector3.zero);
            service.transform.position = new Vector3(side * 1.4f, 0f, z);
            service.AddComponent<RoomServicePoint>().Room = room;
            Box(service, new Vector3(0f, 1.05f, 0f), new Vector3(0.3f, 2.1f, 1.2f));

            room.Sink = RoomFixture(root, "Sink", new Vector3(side * 7.2f, 0f, z + 2f), index, "sink", RequestType.RepairSink, new Vector3(0.5f, 1.8f, 0.9f));
            room.RoomLight = RoomFixture(root, "FloorLamp", new Vector3(side * 7.2f, 0f, z - 2f), index, "light", RequestType.RepairLight, new Vector3(0.5f, 1.8f, 0.5f));
            room.RoomLight.AffectedLight = Lamp(room.RoomLight.gameObject, "Bulb", new Vector3(0f, 1.7f, 0f), new Color(1f, 0.9f, 0.7f));

            var visuals = root.AddComponent<RoomVisuals>();
            visuals.Room = room;
            room.Visuals = visuals;
            visuals.StatusLight = Art(root, "StatusLight", new Vector3(side * -3.15f, 2.4f, 0.8f), new Vector3(0.1f, 0.15f, 0.15f), Color.green);
            visuals.MessProps = new[]
            {
                Art(root, "Mess0", new Vector3(-1f, 0.05f, -1f), new Vector3(0.5f, 0.1f, 0.4f), new Color(0.5f, 0.4f, 0.2f)).gameObject,
                Art(root, "Mess1", new Vector3(1f, 0.05f, -1.5f), new Vector3(0.4f, 0.1f, 0.6f), new Color(0.5f, 0.4f, 0.2f)).gameObject,
                Art(root, "Mess2", new Vector3(0.5f, 0.65f, 1f), new Vector3(0.6f, 0.1f, 0.5f), new Color(0.5f, 0.4f, 0.2f)).gameObject,
            };
        }

        private static Repairable RoomFixture(GameObject room, string name, Vector3 position, int roomIndex, string label, RequestType request, Vector3 size)
        {
            GameObject go = Child(room, name, Vector3.zero);
            go.transform.position = position;
            var repairable = Repairable(go, label, size, new Vector3(0f, size.y * 0.5f, 0f));
            repairable.RoomIndex = roomIndex;
            repairable.AssociatedRequest = request;
            repairable.HasAssociatedRequest = true;
            return repairable;
        }

        /// <summary>Hotel infrastructure on the corridor's north wall, 1.0-2.0 m high.</summary>
        private static Repairable Fixture(string name, Vector3 position, string label, Vector3 size)
        {
            var repairable = Repairable(Networked(name, position), label, size, new Vector3(0f, 1.5f, 0f));
            repairable.RoomIndex = -1;
            repairable.HasAssociatedRequest = false;
            return repairable;
        }

        private static Repairable Repairable(GameObject go, string label, Vector3 size, Vector3 center)
        {
            var repairable = go.AddComponent<Repairable>();
            repairable.ObjectLabel = label;
            Box(go, center, size);
            repairable.BrokenIndicators = new[] { Art(go, "Body", center, size, new Color(0.75f, 0.75f, 0.8f)) };
            GameObject effect = Art(go, "BrokenEffect", center + Vector3.up * (size.y * 0.5f + 0.1f), Vector3.one * 0.2f, new Color(1f, 0.6f, 0.1f)).gameObject;
            effect.SetActive(false);
            repairable.BrokenEffect = effect;
            return repairable;
        }

        // ---------------------------------------------------------------- prefabs

        private static GameObject PlayerPrefab()
        {
            GameObject player = Engine.CreatePrefab("Player");
            player.AddComponent<NetworkObject>();
            var body = player.AddComponent<CharacterController>();
            body.center = new Vector3(0f, 1f, 0f);
            body.height = 2f;
            body.radius = 0.4f;
            var controller = player.AddComponent<PlayerController>();
            player.AddComponent<PlayerInventory>();
            player.AddComponent<PlayerCarry>();
            player.AddComponent<PlayerInteractor>();
            GameObject head = Child(player, "Head", new Vector3(0f, 1.6f, 0f));
            head.tag = "MainCamera";
            controller.PlayerCamera = head.AddComponent<Camera>();
            head.AddComponent<AudioListener>();
            Art(player, "Body", new Vector3(0f, 1f, 0f), new Vector3(0.8f, 1f, 0.8f), new Color(0.2f, 0.4f, 0.8f));
            return player;
        }

        private static GameObject GuestPrefab()
        {
            GameObject guest = Engine.CreatePrefab("Guest");
            guest.AddComponent<NetworkObject>();
            var visuals = guest.AddComponent<GuestVisuals>();
            visuals.Guest = guest.AddComponent<Guest>();
            GameObject model = Child(guest, "Model", Vector3.zero);
            visuals.ScaleRoot = model.transform;
            visuals.BodyRenderer = Art(model, "Body", new Vector3(0f, 1.05f, 0f), new Vector3(0.6f, 0.7f, 0.45f), Color.grey);
            visuals.SecondaryRenderers = new[] { Art(model, "Legs", new Vector3(0f, 0.35f, 0f), new Vector3(0.5f, 0.7f, 0.35f), Color.grey) };
            visuals.HeadRenderer = Art(model, "Head", new Vector3(0f, 1.6f, 0f), Vector3.one * 0.35f, Color.grey);
            visuals.AccessoryAnchor = Child(model, "AccessoryAnchor", new Vector3(0f, 1.65f, 0f)).transform;
            return guest;
        }

        /// <summary>A carryable lying on the floor; its Visual child holds the art and the box players aim at.</summary>
        private static GameObject CarryablePrefab(string name, CarryableType type, Vector3 size, Color color)
        {
            GameObject prefab = Engine.CreatePrefab(name);
            prefab.AddComponent<NetworkObject>();
            var carryable = prefab.AddComponent<CarryableObject>();
            carryable.Type = type;
            GameObject visual = Child(prefab, "Visual", Vector3.zero);
            Box(visual, new Vector3(0f, size.y * 0.5f, 0f), size);
            Art(visual, "Model", new Vector3(0f, size.y * 0.5f, 0f), size, color);
            carryable.Visual = visual;
            return prefab;
        }

        private static GameObject WaterLeakPrefab()
        {
            GameObject prefab = Engine.CreatePrefab("WaterLeak");
            prefab.AddComponent<NetworkObject>();
            var leak = prefab.AddComponent<WaterLeak>();
            leak.PuddleVisual = Art(prefab, "Puddle", new Vector3(0f, 0.01f, 0f), new Vector3(1.8f, 0.03f, 1.8f), new Color(0.3f, 0.5f, 0.9f, 0.6f)).transform;
            leak.SprayVisual = Art(prefab, "Spray", new Vector3(0f, 0.6f, 0f), new Vector3(0.25f, 0.45f, 0.25f), new Color(0.6f, 0.8f, 1f, 0.6f)).transform;
            leak.SplashParticles = Child(prefab, "Splash", new Vector3(0f, 0.2f, 0f)).AddComponent<ParticleSystem>();
            return prefab;
        }

        // ---------------------------------------------------------------- building blocks

        /// <summary>A scene root, kept inactive until the whole scene is built.</summary>
        private static GameObject Root(string name, Vector3 position) => Root(name, position, Quaternion.identity);

        private static GameObject Root(string name, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetPositionAndRotation(position, rotation);
            roots.Add(go);
            return go;
        }

        private static GameObject Networked(string name) => Networked(name, Vector3.zero);

        private static GameObject Networked(string name, Vector3 position)
        {
            GameObject go = Root(name, position);
            go.AddComponent<NetworkObject>();
            return go;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>An empty child placed at a world position.</summary>
        private static Transform Point(GameObject parent, string name, Vector3 position)
        {
            GameObject go = Child(parent, name, Vector3.zero);
            go.transform.position = position;
            return go.transform;
        }

        /// <summary>A blank placeholder for art: a renderer with a plain coloured material, no collider.</summary>
        private static Renderer Art(GameObject parent, string name, Vector3 localPosition, Vector3 scale, Color color)
        {
            GameObject go = Child(parent, name, localPosition);
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
            return renderer;
        }

        private static void Box(GameObject go, Vector3 center, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        private static Light Lamp(GameObject parent, string name, Vector3 position, Color color)
        {
            GameObject go = Child(parent, name, Vector3.zero);
            go.transform.position = position;
            var light = go.AddComponent<Light>();
            light.color = color;
            return light;
        }
    }
}
