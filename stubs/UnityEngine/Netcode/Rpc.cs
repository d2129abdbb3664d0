// Stand-in for Netcode for GameObjects universal RPCs: the attribute, targets and RpcParams. An RPC is a plain method call.
using System;

namespace Unity.Netcode
{
    public enum SendTo { Server, ClientsAndHost, SpecifiedInParams }

    public enum RpcInvokePermission { Everyone, Owner }

    public enum RpcTargetUse { Temp }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target)
        {
            Target = target;
        }

        public SendTo Target { get; }
        public RpcInvokePermission InvokePermission { get; set; }
    }

    public abstract class BaseRpcTarget
    {
    }

    /// <summary>A target as a value: who it sends to, and the client for a single target.</summary>
    internal sealed class RpcTargetValue : BaseRpcTarget
    {
        internal RpcTargetValue(SendTo sendTo, ulong clientId = 0)
        {
            SendTo = sendTo;
            ClientId = clientId;
        }

        internal SendTo SendTo { get; }
        internal ulong ClientId { get; }
    }

    public class RpcTarget
    {
        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new RpcTargetValue(SendTo.SpecifiedInParams, clientId);
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;

        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = new RpcSendParams { Target = target } };
    }
}
