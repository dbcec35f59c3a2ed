/*
 * Carries RPC calls over a protocol point, with a middleware section in front of each argument. On
 * the wire a request is a ushort model count, then each model's ushort middleware ID and data,
 * then the ushort protocol ID and the argument. A reply starts with a middleware ID and a short
 * error code. Incoming contexts go from _HandleProtocolContext through the middleware chain to the
 * handler that RegisterRpcRecv stored for the protocol ID. Endpoints without a remote skip the
 * wire and call the local handler table directly. Middlewares must be added before a request
 * naming their ID is parsed, or parsing throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;


namespace RENVOTIX
{
	public interface IRpcArg :IOctData ,ICloneable
	{
		/// <summary>
		/// Written ahead of the argument body and used to index the local handler table, so it must
		/// match the ID the receiver registered.
		/// </summary>
		ushort ProtocolID { get; }
	}


	public partial class CRpcPtcPoint : IDisposable
	{
		/// <summary>
		/// Middlewares by ID; only AddMiddleware fills it, and it never replaces an entry.
		/// </summary>
		private CSkipList<ushort, IMiddleware> m_oMiddlewares = new CSkipList<ushort, IMiddleware>();

		/// <summary>
		/// Handlers for contexts arriving from the wire, indexed by protocol ID.
		/// </summary>
		private CVector<DOnRpcCall> m_oRpcCallback = new CVector<DOnRpcCall>();

		/// <summary>
		/// Handlers for calls whose endpoint has no remote, indexed by the argument's ProtocolID;
		/// each gets the caller's channel, the argument and the models.
		/// </summary>
		private CVector<Func<ushort, IRpcArg, CMiddlewareModel[], Task<IOctData>>> m_oLocalRpcCallback =
			new CVector<Func<ushort, IRpcArg, CMiddlewareModel[], Task<IOctData>>>();

		public CProtocolPoint ProtocolPoint { get; private set; }

		internal CRpcPtcPoint( CProtocolPoint oProtocolPoint )
		{
			ProtocolPoint = oProtocolPoint;
			// Takes over the point's context callback, so from now on incoming contexts go through
			// the middleware handling here.
			ProtocolPoint.OnContext = _HandleProtocolContext;
		}

		/// <summary>
		/// Every path either hands the context to a registered handler or returns it, so a context
		/// without a protocol ID or handler is never leaked. The middleware section is read and
		/// run first; a refusal is answered with the middleware's ID and error code, and a section
		/// that cannot be read is returned unanswered.
		/// </summary>
		private async void _HandleProtocolContext( CProtocolContext oContext )
		{
			try
			{
				var oModels = new Dictionary<ushort ,CMiddlewareModel>();
				_UnmarshalMiddlewareModel( oContext.Stream ,oModels );
				if( !_TryGetProtocolIDFromContext( oContext ,out var wProtocolID ) )
				{
					oContext.Return();
					return ;
				}

				var cbOnRpcCall = m_oRpcCallback.At( wProtocolID );
				if( cbOnRpcCall == null )
				{
					oContext.Return();
					return ;
				}
				// On success _HandleMiddleware rebuilds the context stream, so the handler
				// reparses a middleware section that holds only models not marked IsBreak.
				await _HandleMiddleware( oContext ,wProtocolID ,oModels );
				cbOnRpcCall( oContext );
			}
			catch( Exception e )
			{
				if( e is CMiddlewareException oError )
				{
					oContext.Answer( os =>
					{
						os.Writer.Write( oError.MiddlewareID );
						os.Writer.Write( oError.ErrorCode );
					} );
				}
				oContext.Return();
			}
		}

		private bool _TryGetProtocolIDFromContext( CProtocolContext oContext ,out ushort wProtocolID )
		{
			if( oContext.TryGetProtocolID() is { } oProtocolID )
			{
				wProtocolID = oProtocolID;
				return true;
			}
			wProtocolID = default;
			return false;
		}

		public Task SendRpc( SProtocolEndPoint sEndPoint ,IRpcArg oRpcArg ,params CMiddlewareModel[] oModels )
		{
			// A remote endpoint gets the models and argument marshalled under protocol 0 and sent
			// with no reply read. A local endpoint returns the handler's task directly, so its
			// result or exception reaches the awaiting caller.
			return sEndPoint.HasRemote() ? ProtocolPoint.Send( sEndPoint ,CMarshal.MarshalProtocol( 0 ,m =>
			{
				_MarshalMiddlewareModel( m ,oModels );
				_MarshalRpcArg( m ,oRpcArg );
			} )) : _HandleLocalRpc( sEndPoint ,oRpcArg ,oModels );
		}

		private Task<IOctData> _HandleLocalRpc( SProtocolEndPoint sEndPoint ,IRpcArg oRpcArg ,params CMiddlewareModel[] oModels )
		{
			// Passes the endpoint's ChannelID as the caller's channel.
			return m_oLocalRpcCallback[oRpcArg.ProtocolID]( sEndPoint.ChannelID ,oRpcArg ,oModels );
		}

		public async Task<CRpcRet<TRet>> CallRpc<TRet>( SProtocolEndPoint sEndPoint ,IRpcArg oRpcArg ,uint dwTimeoutMilliSec ,params CMiddlewareModel[] oModels )
			where TRet : IOctData,new()
		{
			if( sEndPoint.HasRemote() )
			{
				// From here _CallRpc owns the rented stream and disposes it in a finally, whether
				// the call succeeds, times out or is refused.
				var oRpcArgStream = COctStream.Rent();
				MarshalRpcArg( oRpcArgStream ,oRpcArg ,oModels );
				return await _CallRpc<TRet>( sEndPoint ,oRpcArgStream ,dwTimeoutMilliSec );
			}
			else
			{
				// Task.WaitAsync throws TimeoutException when the handler runs past the limit; for
				// example, 500 becomes a half-second limit. The raw return is empty because no
				// bytes were exchanged.
				var oRet = (TRet)await _HandleLocalRpc( sEndPoint ,oRpcArg ,oModels ).WaitAsync( TimeSpan.FromMilliseconds( dwTimeoutMilliSec ) );
				return new CRpcRet<TRet>(new SRpcRawRet() ,oRet);
			}
		}

		private async Task<CRpcRet<TRet>> _CallRpc<TRet>( SProtocolEndPoint sEndPoint ,COctStream oRpcArgStream ,uint dwTimeoutMilliSec )
			where TRet : IOctData ,new()
		{
			try
			{
				var oRet = await ProtocolPoint.CallProtocol( sEndPoint ,async m =>
				{
					m.Writer.Write( oRpcArgStream.GetBuffer() );
				} ,dwTimeoutMilliSec );
				var os = oRet.Reader;
				var oRetData = new TRet();
				// A nonzero middleware error code is the receiver's refusal: the body is then not
				// read, and the code is raised with its middleware ID.
				UnmarshalRpcRet( os ,out var wMiddlewareID ,out var wMiddlewareErrorCode ,oRetData );
				if( wMiddlewareErrorCode != 0 )
				{
					throw new CMiddlewareException( wMiddlewareID ,wMiddlewareErrorCode );
				}
				// RawRet spans the whole reply from offset 0, header included.
				return new CRpcRet<TRet>( new SRpcRawRet( os.GetBuffer() ,0 ,os.Length) ,oRetData );
			}
			finally
			{
				oRpcArgStream.Dispose();
			}
		}

		public void RegisterRpcRecv<TArg>( ushort wProtocolID ,Action<CRpcPtcContext<TArg>> cbOnRpcRecv ) where TArg: IRpcArg, new()
		{
			// Both tables get a handler for this ID, so the one callback serves both remote and
			// same-process calls.
			m_oRpcCallback[wProtocolID] = _HandleRpc;
			m_oLocalRpcCallback[wProtocolID] = _HandleLocalRpc;

			// async void: exceptions here are not observed by any caller (the call goes unanswered),
			// and the context is returned even if parsing or the handler throws.
			async void _HandleRpc( CProtocolContext oContext )
			{
				try
				{
					// This section is the one _HandleMiddleware rebuilt. The raw request captures
					// the bytes from the stream's current offset, before the section is read.
					var (_ ,oArgRawRequest ,oModels) = _ParseMiddleware( oContext );

					var os = oContext.Stream;
					CMarshal.Unmarshal( os ,out TArg oArg );
					var oRpcContext = new CRpcPtcContext<TArg>( this ,oContext.Remote.ChannelID ,oArgRawRequest ,oArg ,oModels ,oContext );
					cbOnRpcRecv( oRpcContext );
				}
				catch
				{
				}
				finally
				{
					oContext.Return();
				}
			}

			async Task<IOctData> _HandleLocalRpc( ushort wRemoteChannel ,IRpcArg oArg ,CMiddlewareModel[] oMiddlewareModels )
			{
				// Yields so the caller gets the task back before middleware and the handler run.
				await Task.Yield();
				var (oRequest ,oModels) = await _HandleLocalMiddleware( wRemoteChannel ,(TArg)oArg ,oMiddlewareModels );
				var oRpcContext = new CRpcPtcContext<TArg>( this ,wRemoteChannel ,new SRpcRawRequest() ,oRequest ,oModels ,null );
				cbOnRpcRecv( oRpcContext );
				// Awaits the context itself; its result is the value CallRpc casts to TRet.
				return await oRpcContext;
			}
		}

		public void Close( SProtocolEndPoint sEndPoint )
		{
			ProtocolPoint.Close( sEndPoint );
		}

		/// <summary>
		/// Runs each model whose ID has a registered middleware, in dictionary order, after giving
		/// it the protocol ID, argument UID, remote address and session. A zero result moves on to
		/// the next model. A nonzero result goes to _Execute and is then polled, yielding each
		/// round, until _CheckErrorCode reports a reason. Reason 1 continues with the next model;
		/// any other reason raises CMiddlewareException with that error code.
		/// </summary>
		private async Task _ExecMiddleware( Dictionary<ushort ,CMiddlewareModel> oModels ,ushort wProtocolID ,ulong qwRpcArgUID ,IPEndPoint oRemote ,ulong qwSessionID )
		{
			foreach( var (wMiddlewareID,oModel) in oModels )
			{
				if( !m_oMiddlewares.TryGetValue( wMiddlewareID ,out var oMiddleware ) )
				{
					continue;
				}

				var cbController = oMiddleware.GetController();
				oModel._Init( wProtocolID ,qwRpcArgUID ,oRemote ,qwSessionID );
				var eErrorCode = await cbController( oModel );
				oModel._Execute( eErrorCode );
				if( eErrorCode == 0 )
				{
					continue;
				}

				while( true )
				{
					await Task.Yield();
					if( oModel._CheckErrorCode(0 ,out var qwReason) )
					{
						if( qwReason != 1 )
						{
							throw new CMiddlewareException( wMiddlewareID ,eErrorCode );
						}
						break;
					}
				}
			}
		}

		private async Task _HandleMiddleware( CProtocolContext oContext ,ushort wProtocolID ,Dictionary<ushort ,CMiddlewareModel> oModels )
		{
			await _ExecMiddleware( oModels ,wProtocolID ,0 ,oContext.Remote.Address ,oContext.SessionID );
			
			COctStream oStream = default;
			try
			{
				oStream = COctStream.Rent();
				// Keeps only models not marked IsBreak and writes them as a new section, then
				// appends the rest of the original stream from its current offset.
				oModels.Map( m => !m.Value.IsBreak ,out var oTargetModels );
				_MarshalMiddlewareModel( oStream ,oTargetModels.Values.ToArray() );
				oContext.Stream.ReadTo( oStream.Writer ,oContext.Stream.Offset );
				// On success the rented stream goes to the context through Reset and is not
				// disposed here; it is disposed only when rebuilding throws.
				oContext.Reset( oStream );
			}
			catch
			{
				oStream?.Dispose();
				throw;
			}
		}

#nullable enable
		private (ushort wProtocolID, SRpcRawRequest sRawRequest, Dictionary<ushort, CMiddlewareModel> oMiddlewareModels) 
			_ParseMiddleware( CProtocolContext oContext )
		{
			var oStream = oContext.Stream;
			// Captures the request bytes before the section and protocol ID are read, which leaves
			// the stream at the argument.
			var oRawReq = new  SRpcRawRequest( oStream.GetBuffer() ,oStream.Offset ,oStream.Length );
			var oModels = new Dictionary<ushort ,CMiddlewareModel>();
			UnmarshalRpcArg( oStream ,out var wProtocolID ,oModels ,out _);
			return (wProtocolID ,oRawReq ,oModels);
		}
#nullable disable

		private async Task<KeyValuePair<TArg ,Dictionary<ushort ,CMiddlewareModel>>> 
			_HandleLocalMiddleware<TArg>( ushort wRemoteChannel ,TArg oRpcArg ,CMiddlewareModel[] oModels )
			where TArg : IRpcArg ,new()
		{
			COctStream oStream = default;
			oRpcArg = (TArg)oRpcArg.Clone();
			try
			{
				oStream = COctStream.Rent();
				_MarshalMiddlewareModel( oStream ,oModels );
				_MarshalRpcArg( oStream ,oRpcArg );

				// Round-trips through the wire format so local middleware sees the models as a
				// remote receiver would, but with no remote address and session 0.
				oStream.Reader.Seek( 0 ,SeekOrigin.Begin );
				var oModelDict = new Dictionary<ushort ,CMiddlewareModel>();
				UnmarshalRpcArg( oStream ,out var wProtocolID ,oModelDict ,out _ );

				await _ExecMiddleware( oModelDict ,wProtocolID ,0 ,null ,0 );
				oModelDict.Map( m => !m.Value.IsBreak ,out oModelDict );

				// Rewrites from the start with only the models not marked IsBreak, then reads the
				// section and the argument back into the clone.
				oStream.Writer.Seek( 0 ,SeekOrigin.Begin );

				_MarshalMiddlewareModel( oStream ,oModelDict.Values.ToArray() );
				_MarshalRpcArg( oStream ,oRpcArg );

				oStream.Reader.Seek( 0 ,SeekOrigin.Begin );

				oModelDict = new Dictionary<ushort ,CMiddlewareModel>();
				UnmarshalRpcArg( oStream ,out _ ,oModelDict ,out _ );
				CMarshal.Unmarshal( oStream ,oRpcArg );

				
				return KeyValuePair.Create( oRpcArg ,oModelDict );
			}
			finally
			{
				oStream?.Dispose();
			}
		}

		private void _UnmarshalMiddlewareModel( COctStream os ,Dictionary<ushort ,CMiddlewareModel> oModels )
		{
			// A count of 0 leaves the dictionary empty. A repeated ID replaces the earlier model,
			// and an ID without a registered middleware throws before its data is read.
			os.Reader.Read( out ushort wCount );
			for( var i = 0; i < wCount; ++i )
			{
				os.Reader.Read( out ushort wMiddlewareID );
				if( !m_oMiddlewares.TryGetValue( wMiddlewareID ,out var oMiddleware ) )
				{
					throw new InvalidOperationException( $"无效中间件ID:{wMiddlewareID}" );
				}

				var oModel = oMiddleware.NewModel();
				oModel._Unmarshal( os );
				oModels[wMiddlewareID] = oModel;
			}
		}

		private static void _MarshalMiddlewareModel( COctStream os ,params CMiddlewareModel[] oModels )
		{
			// For example, two models write 2, then each model's ID followed by its own data.
			os.Writer.Write( (ushort)oModels.Length );
			foreach( var oModel in oModels )
			{
				os.Writer.Write( oModel.MiddlewareID );
				oModel._Marshal( os );
			}
		}

		private static void _MarshalRpcArg( COctStream os ,IRpcArg oArg )
		{
			os.Writer.Write( oArg.ProtocolID );
			CMarshal.Marshal( os ,oArg );
		}

		internal static void MarshalRpcArg( COctStream os ,IRpcArg oArg ,params CMiddlewareModel[] oModels )
		{
			_MarshalMiddlewareModel( os ,oModels );
			_MarshalRpcArg( os ,oArg );
		}

		internal void UnmarshalRpcArg( COctStream os ,out ushort wProtocolID ,Dictionary<ushort ,CMiddlewareModel> oModels ,out int dwModelsBeginOffset )
		{
			// Records where the section began, and leaves the stream at the argument body, after
			// the protocol ID.
			dwModelsBeginOffset = os.Offset;
			_UnmarshalMiddlewareModel( os ,oModels );
			os.Reader.Read( out wProtocolID );
		}

		internal static void UnmarshalRpcArg<TArg>( COctStream os ,out ushort wProtocolID ,TArg oArg ) where TArg: IRpcArg
		{
			CMarshal.Unmarshal( os ,out wProtocolID );
			CMarshal.Unmarshal( os ,oArg );
		}

		internal static void UnmarshalRpcRet( COctStream os ,out ushort wMiddlewareID ,out short wMiddlewareErrorCode )
		{
			os.Reader.Read( out wMiddlewareID );
			os.Reader.Read( out wMiddlewareErrorCode );
		}

		internal static void UnmarshalRpcRet<TRet>( COctStream os ,out ushort wMiddlewareID ,out short wMiddlewareErrorCode ,TRet oRet )
			where TRet : IOctData
		{
			CMarshal.Unmarshal( os ,out wMiddlewareID );
			CMarshal.Unmarshal( os ,out wMiddlewareErrorCode );
			// A refusal carries no body, so oRet stays as constructed.
			if( wMiddlewareErrorCode != 0 )
			{
				return ;
			}
			CMarshal.Unmarshal( os ,oRet );
		}

		public void Dispose()
		{
			ProtocolPoint.Dispose();
		}

		public bool AddMiddleware<T>( ushort wMiddlewareID ,Func<CMiddlewareModel<T> ,Task<short>> cbController ) where T : IOctData ,new()
		{
			// An existing ID is kept and false is returned, so the first registration wins.
			if( m_oMiddlewares.ContainsKey( wMiddlewareID ) )
			{
				return false;
			}

			var oMiddleware = new CMiddleware<T>( wMiddlewareID ,cbController );
			m_oMiddlewares[wMiddlewareID] = oMiddleware;
			return true;
		}

		public CMiddlewareModel NewModel( ushort wMiddlewareID )
		{
			return m_oMiddlewares[wMiddlewareID].NewModel();
		}
	}
}
