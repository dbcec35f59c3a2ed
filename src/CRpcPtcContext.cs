/*
 * Gives a handler the decoded request and the raw request of one RPC call, along with a way to
 * answer it. When no protocol context is present the call is in-process: Reply completes a task
 * that the local caller reaches by awaiting this context through GetAwaiter. Otherwise Reply
 * writes the answer through the protocol context.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace RENVOTIX
{
    public class CRpcPtcContext<TArg> where TArg : IRpcArg, new()
    {
        private TArg m_oRequest;

        internal CProtocolContext m_oContext;

        private readonly CRpcPtcSession m_oSession;
        private readonly Dictionary<ushort, CMiddlewareModel> m_dicMiddlewareModels;

        public SRpcRawRequest RawRequest { get; }
        /// <summary>
        /// Reading this throws ObjectDisposedException while the stored request is null.
        /// </summary>
        public TArg Request => this.m_oRequest ?? throw new ObjectDisposedException(nameof(CRpcPtcContext<TArg>));

        /// <summary>
        /// The answer of an in-process call, which the local caller awaits.
        /// </summary>
        private readonly TaskCompletionSource<IOctData> m_oLocalRet = new TaskCompletionSource<IOctData>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal CRpcPtcContext(CRpcPtcPoint oPoint, ushort wRemoteChannel, SRpcRawRequest sRawRequest, TArg oRequest, Dictionary<ushort, CMiddlewareModel> oModels, CProtocolContext oContext)
        {
            this.RawRequest = sRawRequest;
            this.m_oRequest = oRequest;
            this.m_dicMiddlewareModels = oModels;
            this.m_oContext = oContext;
        }

        internal TaskAwaiter<IOctData> GetAwaiter()
        {
            return this.m_oLocalRet.Task.GetAwaiter();
        }

        /// <summary>
        /// Answers the call: in-process to the local caller, or to the remote caller as
        /// [ushort 0][short 0][oRet].
        /// </summary>
        public void Reply(IOctData oRet)
        {
            if (this.m_oContext == null)
            {
                // TrySetResult turns a second reply into a no-op, and the awaiting caller's
                // continuation runs asynchronously rather than inline in Reply.
                this.m_oLocalRet.TrySetResult(oRet);
                return;
            }
            this.m_oContext.Answer(os =>
            {
                os.Writer.Write((ushort)0);
                os.Writer.Write((short)0);
                CMarshal.Marshal(os, oRet);
            });
        }
    }
}
