using RENVOTIX;
using System;
using System.Net;

namespace RENVOTIX
{
    /// <summary>
    /// Base model for middleware data; the routing fields are settable only inside this assembly.
    /// </summary>
    public abstract class CMiddlewareModel : IOctData, ICloneable
    {
        public SProtocolEndPoint Local { get; internal set; }
        public IPEndPoint Remote { get; internal set; }
        public ulong RpcArgUID { get; internal set; }
        public ushort ProtocolID { get; internal set; }
        public ushort MiddlewareID { get; internal set; }
        public ulong SessionID { get; internal set; }

        /// <summary>
        /// A destination that is not a CMiddlewareModel is left unchanged.
        /// </summary>
        public virtual void CloneTo(IOctData oDestination)
        {
            if (oDestination is CMiddlewareModel z)
            {
                z.Local = this.Local;
                z.Remote = this.Remote;
                z.RpcArgUID = this.RpcArgUID;
                z.ProtocolID = this.ProtocolID;
                z.MiddlewareID = this.MiddlewareID;
                z.SessionID = this.SessionID;
            }
        }

        public abstract void Clear();
        public abstract void MarshalTo(COctStream os);
        public abstract void UnmarshalFrom(COctStream os);
        public abstract object Clone();
    }

    public class CMiddlewareModel<T> : CMiddlewareModel where T : IOctData, new()
    {
        public T Data { get; }

        internal CMiddlewareModel(T oData)
        {
            this.Data = oData;
        }

        public override void MarshalTo(COctStream os)
        {
            this.Data.MarshalTo(os);
        }

        public override void UnmarshalFrom(COctStream os)
        {
            this.Data.UnmarshalFrom(os);
        }

        public override void Clear()
        {
            this.Data.Clear();
        }

        public override object Clone()
        {
            // The new model shares the same Data instance, so changes to Data show through both
            // copies; only the routing fields are copied.
            CMiddlewareModel<T> r = new CMiddlewareModel<T>(this.Data);
            this.CloneTo(r);
            return r;
        }

        /// <summary>
        /// Only a CMiddlewareModel&lt;T&gt; with the same T is accepted as a destination; any other
        /// type throws InvalidCastException.
        /// </summary>
        public override void CloneTo(IOctData oDestination)
        {
            if (oDestination is CMiddlewareModel<T> z)
            {
                base.CloneTo(z);
            }
            else
            {
                // A null destination throws NullReferenceException here.
                throw new InvalidCastException(oDestination.GetType().FullName);
            }
        }
    }
}
