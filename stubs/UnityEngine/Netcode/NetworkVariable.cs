// Stand-in for Netcode for GameObjects NetworkVariable<T> and NetworkList<T>: local values that raise their change events.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone }

    public enum NetworkVariableWritePermission { Server }

    public abstract class NetworkVariableBase
    {
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;
    }

    /// <summary>
    /// Any write is accepted, before or after spawn; OnValueChanged is raised only when the value
    /// changes.
    /// </summary>
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        private T value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }

                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add, RemoveAt, Value }

        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        private readonly List<T> list = new List<T>();

        public NetworkList(IEnumerable<T> values = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            if (values != null)
            {
                list.AddRange(values);
            }
        }

        public int Count => list.Count;

        public T this[int index]
        {
            get => list[index];
            set
            {
                T previous = list[index];
                list[index] = value;
                if (!previous.Equals(value))
                {
                    Raise(NetworkListEvent<T>.EventType.Value, value, index, previous);
                }
            }
        }

        public void Add(T item)
        {
            list.Add(item);
            Raise(NetworkListEvent<T>.EventType.Add, item, list.Count - 1);
        }

        public void RemoveAt(int index)
        {
            T item = list[index];
            list.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.RemoveAt, item, index);
        }

        private void Raise(NetworkListEvent<T>.EventType type, T item, int index, T previous = default)
        {
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = item, Index = index, PreviousValue = previous });
        }
    }
}
