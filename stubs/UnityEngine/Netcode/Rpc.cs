// Stand-in for Netcode for GameObjects universal RPCs: the attribute, targets and RpcParams. An RPC is a plain method call.
using System;

namespace Unity.Netcode
{
    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost, SpecifiedInParams }

    public enum RpcInvokePermission { Everyone, Owner, Server }

    public enum RpcTargetUse { Temp, Persistent }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target)
        {
            Target = target;
        }

        public SendTo Target { get; }
        public RpcInvokePermission InvokePermission { get; set; }
        public bool RequireOwnership { get; set; }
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
        public BaseRpcTarget Everyone { get; } = new RpcTargetValue(SendTo.Everyone);
        public BaseRpcTarget Owner { get; } = new RpcTargetValue(SendTo.Owner);
        public BaseRpcTarget NotOwner { get; } = new RpcTargetValue(SendTo.NotOwner);
        public BaseRpcTarget Server { get; } = new RpcTargetValue(SendTo.Server);
        public BaseRpcTarget NotServer { get; } = new RpcTargetValue(SendTo.NotServer);
        public BaseRpcTarget ClientsAndHost { get; } = new RpcTargetValue(SendTo.ClientsAndHost);
        public BaseRpcTarget Me { get; } = new RpcTargetValue(SendTo.Me);
        public BaseRpcTarget NotMe { get; } = new RpcTargetValue(SendTo.NotMe);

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
