/*
 * Groups a protocol session with an info record holding local and remote endpoints, a session ID
 * and a table of local RPC handlers.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace RENVOTIX
{
	public class CRpcPtcSession
	{
		internal CProtocolSession m_oSession;

		internal CInfo m_oInfo;

		internal class CInfo
		{
			public IPEndPoint m_oLocal ;
			public IPEndPoint m_oRemote ;
			public SProtocolSession m_sSessionID ;
			public CVector<Func<ushort ,IRpcArg ,CMiddlewareModel[] ,Task<IOctData>>> m_oLocalRpcCallback;
		}
	}
}
