using HotelTogether.Audio;
using HotelTogether.Core;
using Unity.Netcode;

namespace HotelTogether.Player
{
    /// <summary>
    /// The player's two item slots, shown as [1] and [2] on the HUD. Every peer reads the
    /// replicated slots; only the server changes them, and the owner asks through an RPC.
    /// </summary>
    public class PlayerInventory : NetworkBehaviour
    {
        public readonly NetworkVariable<ItemType> SlotA =
            new NetworkVariable<ItemType>(ItemType.None, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<ItemType> SlotB =
            new NetworkVariable<ItemType>(ItemType.None, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        /// <summary>The slot Q drops, chosen with [1] and [2]; local to the owner.</summary>
        public int SelectedSlot { get; private set; }

        public bool HasFreeSlot => SlotA.Value == ItemType.None || SlotB.Value == ItemType.None;

        /// <summary>Index 0 is slot [1]; any other index is slot [2].</summary>
        public ItemType GetSlot(int index)
        {
            return Slot(index).Value;
        }

        private NetworkVariable<ItemType> Slot(int index)
        {
            return index == 0 ? SlotA : SlotB;
        }

        public bool ServerHasItem(ItemType item)
        {
            return SlotA.Value == item || SlotB.Value == item;
        }

        /// <summary>Puts the item in the first free slot; false when both are full.</summary>
        public bool ServerTryAddItem(ItemType item)
        {
            if (!IsServer)
            {
                return false;
            }

            if (SlotA.Value == ItemType.None)
            {
                SlotA.Value = item;
            }
            else if (SlotB.Value == ItemType.None)
            {
                SlotB.Value = item;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>Removes one of the item; false when the player does not hold it.</summary>
        public bool ServerConsumeItem(ItemType item)
        {
            if (!IsServer)
            {
                return false;
            }

            if (SlotA.Value == item)
            {
                SlotA.Value = ItemType.None;
            }
            else if (SlotB.Value == item)
            {
                SlotB.Value = ItemType.None;
            }
            else
            {
                return false;
            }

            return true;
        }

        public void SelectSlot(int index)
        {
            SelectedSlot = index;
        }

        /// <summary>Drops the item in the selected slot. Items have no world object, so it is gone.</summary>
        public void RequestDropSelected()
        {
            if (!IsSpawned || GetSlot(SelectedSlot) == ItemType.None)
            {
                return;
            }

            DropItemRpc(SelectedSlot);
            AudioManager.Play(SoundId.Drop, 0.6f);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void DropItemRpc(int slot)
        {
            Slot(slot).Value = ItemType.None;
        }
    }
}
