/*
 * Holds a middleware payload together with the call's addressing data (local and remote endpoints,
 * RPC argument UID, and protocol, middleware and session IDs) and the controller's result. The
 * generic subclass forwards marshaling and clearing to its T payload, while the base copies the
 * addressing fields during cloning. Internal members let the assembly fill the call data through
 * _Init, record a result through _Execute, and then read it through IsBreak or _CheckErrorCode.
 */
using System;
using System.Net;

namespace RENVOTIX
{
    public abstract class CMiddlewareModel : IOctData, ICloneable
    {
        public SProtocolEndPoint Local { get; internal set; }
        public IPEndPoint Remote { get; internal set; }
        public ulong RpcArgUID { get; internal set; }
        public ushort ProtocolID { get; internal set; }
        public ushort MiddlewareID { get; internal set; }
        public ulong SessionID { get; internal set; }

        /// <summary>
        /// The controller's result, which _Execute records.
        /// </summary>
        private short m_eErrorCode;

        /// <summary>
        /// A model whose controller did not let the call continue; it is not handed on.
        /// </summary>
        internal bool IsBreak => this.m_eErrorCode != 0;

        /// <summary>
        /// Local and MiddlewareID are not set here; CMiddleware.NewModel sets MiddlewareID when it
        /// creates the model.
        /// </summary>
        internal void _Init(ushort wProtocolID, ulong qwRpcArgUID, IPEndPoint oRemote, ulong qwSessionID)
        {
            this.ProtocolID = wProtocolID;
            this.RpcArgUID = qwRpcArgUID;
            this.Remote = oRemote;
            this.SessionID = qwSessionID;
        }

        internal void _Execute(short eErrorCode)
        {
            this.m_eErrorCode = eErrorCode;
        }

        /// <summary>
        /// The recorded result is final, so the check always succeeds; the reason is 1 when the
        /// result is eExpected and 0 otherwise.
        /// </summary>
        internal bool _CheckErrorCode(short eExpected, out ulong qwReason)
        {
            // With a recorded result of 0 and eExpected 0 the reason is 1, and with -1 recorded it
            // is 0; before any _Execute the recorded result is the default 0.
            qwReason = this.m_eErrorCode == eExpected ? 1UL : 0UL;
            return true;
        }

        internal void _Marshal(COctStream os)
        {
            this.MarshalTo(os);
        }

        internal void _Unmarshal(COctStream os)
        {
            this.UnmarshalFrom(os);
        }

        public virtual void CloneTo(IOctData oDestination)
        {
            // A destination that is not a middleware model is left untouched, and the payload is
            // not part of this copy.
            if (oDestination is CMiddlewareModel oModel)
            {
                oModel.Local = this.Local;
                oModel.Remote = this.Remote;
                oModel.RpcArgUID = this.RpcArgUID;
                oModel.ProtocolID = this.ProtocolID;
                oModel.MiddlewareID = this.MiddlewareID;
                oModel.SessionID = this.SessionID;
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
            // The clone receives this model's Data instance rather than a new T, then gets the
            // addressing fields through CloneTo.
            CMiddlewareModel<T> oClone = new CMiddlewareModel<T>(this.Data);
            this.CloneTo(oClone);
            return oClone;
        }

        public override void CloneTo(IOctData oDestination)
        {
            // The exact generic type is required, so a model with another payload type throws
            // InvalidCastException naming the destination's type.
            if (oDestination is CMiddlewareModel<T> oModel)
            {
                base.CloneTo(oModel);
            }
            else
            {
                throw new InvalidCastException(oDestination.GetType().FullName);
            }
        }
    }
}
