using RENVOTIX;
using System;
using System.Collections.Generic;

namespace RENVOTIX
{
    public class CRpcPtcContext<TArg> where TArg : IRpcArg, new()
    {
        private TArg m_oRequest;

        internal CProtocolContext m_oContext;

        private readonly CRpcPtcSession m_oSession;
        /// <summary>
        /// Middleware models keyed by middleware id.
        /// </summary>
        private readonly Dictionary<ushort, CMiddlewareModel> m_dicMiddlewareModels;

        public SRpcRawRequest RawRequest { get; }
        /// <summary>
        /// A null request is reported as ObjectDisposedException, so access after release fails.
        /// </summary>
        public TArg Request => this.m_oRequest ?? throw new ObjectDisposedException(nameof(CRpcPtcContext<TArg>));
    }
}
