using System;
using System.Net;
using System.Threading.Tasks;

namespace RENVOTIX
{
	public abstract class CServiceFrontend
	{
		protected abstract void _Awake();

		internal void _Start()
		{
			_Awake();
		}
	}

	public class CService<T> where T : CServiceFrontend
	{
		public T FrontEnd { get; internal set; }
	}

	public static class CService
	{
		/// <summary>
		/// Creates the service's frontend with cbCreateFrontEnd and wakes it.
		/// </summary>
		public static CService<T> Run<T>( Func<CService<T> ,T> cbCreateFrontEnd ) where T : CServiceFrontend
		{
			var oService = new CService<T>();
			oService.FrontEnd = cbCreateFrontEnd( oService );
			oService.FrontEnd._Start();
			return oService;
		}
	}

	/// <summary>
	/// Service frontend that creates protocol points.
	/// </summary>
	public class CProtocolServiceFrontend : CServiceFrontend
	{
		protected override void _Awake()
		{
		}

		/// <summary>
		/// Binds the endpoint's address; without one, 127.0.0.1 on a free port.
		/// </summary>
		public Task<CProtocolPoint> CreatePoint( SProtocolEndPoint? sLocalEndPoint )
		{
			return Task.FromResult( new CProtocolPoint( sLocalEndPoint ?? new SProtocolEndPoint( new IPEndPoint( IPAddress.Loopback ,0 ) ) ) );
		}
	}
}
