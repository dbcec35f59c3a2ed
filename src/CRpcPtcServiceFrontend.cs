/*
 * Starts a service frontend on top of a protocol service frontend and wraps each protocol point it
 * creates in a new CRpcPtcPoint, which then takes over that point's context callback.
 */
using System;
using System.Threading.Tasks;


namespace RENVOTIX
{
	public class CRpcPtcServiceFrontend : CServiceFrontend
	{
		public CProtocolServiceFrontend ProtocolServiceFrontend { get; private set; }

		public static CService<CRpcPtcServiceFrontend> Run( CService<CProtocolServiceFrontend> oProtocolService )
		{
			return CService.Run<CRpcPtcServiceFrontend>( oService => new CRpcPtcServiceFrontend()
			{
				ProtocolServiceFrontend = oProtocolService.FrontEnd,
			} );
		}

		protected override void _Awake()
		{
		}

		public async Task<CRpcPtcPoint> CreatePoint( SProtocolEndPoint? sLocalEndPoint = null )
		{
			var oPoint = await ProtocolServiceFrontend.CreatePoint( sLocalEndPoint );
			return new CRpcPtcPoint( oPoint );
		}
	} 
}
