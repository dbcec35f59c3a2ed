/*
 * xUnit tests of RPC points made from one shared service, each test binding its own loopback
 * points. They check replies, handler counts, timeouts, sessions, middleware order and refusals,
 * and model cloning. s_sLocal sends a call into the calling point itself, and _Doubler gives
 * several tests the same handler for protocol 1 with a call counter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RENVOTIX;
using Xunit;

public class CNumber : IRpcArg
{
	/// <summary>
	/// Settable so a test can send a protocol id that no handler is registered for.
	/// </summary>
	public ushort ProtocolID { get; set; } = 1;
	public short Value;
	public void Clear() => Value = 0;
	public void MarshalTo( COctStream os ) => os.Writer.Write( Value );
	public void UnmarshalFrom( COctStream os ) => os.Reader.Read( out Value );
	public void CloneTo( IOctData oDestination ) => ((CNumber)oDestination).Value = Value;
	public object Clone() => new CNumber { ProtocolID = ProtocolID ,Value = Value };
}

/// <summary>
/// A separate data type, so models of the two types cannot be cloned into each other.
/// </summary>
public class COtherNumber : CNumber
{
}

public class RpcTests
{
	private static readonly CService<CRpcPtcServiceFrontend> s_oRpc =
		CRpcPtcServiceFrontend.Run( CService.Run<CProtocolServiceFrontend>( s => new CProtocolServiceFrontend() ) );
	/// <summary>
	/// The default has no Address, so it names the point that makes the call.
	/// </summary>
	private static readonly SProtocolEndPoint s_sLocal = new SProtocolEndPoint();

	private static Task<CRpcPtcPoint> _Point() => s_oRpc.FrontEnd.CreatePoint();
	private static SProtocolEndPoint _To( CRpcPtcPoint o ) => o.ProtocolPoint.LocalEndPoint;
	private static Task<short> _Result( short e ) => Task.FromResult( e );

	/// <summary>
	/// Registers protocol 1 on the point, answering twice the request; gives the count of calls.
	/// </summary>
	private static Func<int> _Doubler( CRpcPtcPoint o )
	{
		var n = 0;
		o.RegisterRpcRecv<CNumber>( 1 ,c =>
		{
			// Interlocked because the handler may run on a different thread than the test that
			// reads the count.
			Interlocked.Increment( ref n );
			c.Reply( new CNumber { Value = (short)(c.Request.Value * 2) } );
		} );
		return () => n;
	}

	[Fact]
	public async Task RemoteCall_AnswersEachRequest()
	{
		using var a = await _Point();
		using var b = await _Point();
		var cbRawRequest = 0;
		b.RegisterRpcRecv<CNumber>( 1 ,c =>
		{
			// Overwritten by each call; both requests give 6.
			cbRawRequest = c.RawRequest.Count;
			c.Reply( new CNumber { Value = (short)(c.Request.Value * 2) } );
		} );
		var r3 = await a.CallRpc<CNumber>( _To( b ) ,new CNumber { Value = 3 } ,2000 );
		var r5 = await a.CallRpc<CNumber>( _To( b ) ,new CNumber { Value = 5 } ,2000 );
		Assert.Equal( 6 ,r3.Ret.Value );
		Assert.Equal( 10 ,r5.Ret.Value );
		Assert.Equal( 6 ,cbRawRequest );
		// The raw answer of the second call ends with 10, 0, which is the reply's Value in little
		// endian.
		Assert.Equal( new byte[] { 0 ,0 ,0 ,0 ,10 ,0 } ,new ArraySegment<byte>( r5.RawRet.Array ,r5.RawRet.Offset ,r5.RawRet.Count ).ToArray() );
	}

	[Fact]
	public async Task RemoteSend_RunsHandlerOnce()
	{
		using var a = await _Point();
		using var b = await _Point();
		var cbCalls = _Doubler( b );
		// One-way, so nothing is awaited from b; the later call's answer is awaited before the
		// count, which expects both runs.
		await a.SendRpc( _To( b ) ,new CNumber { Value = 7 } );
		await a.CallRpc<CNumber>( _To( b ) ,new CNumber() ,2000 );
		Assert.Equal( 2 ,cbCalls() );
	}

	[Fact]
	public async Task LocalCallAndSend_AreServedInProcess()
	{
		using var a = await _Point();
		var cbCalls = _Doubler( a );
		var r = await a.CallRpc<CNumber>( s_sLocal ,new CNumber { Value = 4 } ,2000 );
		await a.SendRpc( s_sLocal ,new CNumber { Value = 1 } );
		Assert.Equal( 8 ,r.Ret.Value );
		// A local call never crosses the socket, so there are no raw answer bytes.
		Assert.Null( r.RawRet.Array );
		Assert.Equal( 2 ,cbCalls() );
	}

	[Fact( Timeout = 10000 )]
	public async Task UnansweredCalls_TimeOut_AndPeerGoesOn()
	{
		using var a = await _Point();
		using var b = await _Point();
		a.RegisterRpcRecv<CNumber>( 1 ,c => { } );
		// The handler never replies, so the call times out after 300 ms.
		await Assert.ThrowsAsync<TimeoutException>( () => a.CallRpc<CNumber>( s_sLocal ,new CNumber() ,300 ) );
		b.RegisterRpcRecv<CNumber>( 1 ,c => c.Reply( new CNumber { Value = (short)(100 / c.Request.Value) } ) );
		// Protocol 9 has no handler on b, so no answer comes.
		await Assert.ThrowsAsync<TimeoutException>( () => a.CallRpc<CNumber>( _To( b ) ,new CNumber { ProtocolID = 9 } ,300 ) );
		// 100 / 0 throws in b's handler and no reply is sent; the next line shows b still answers,
		// 100 / 2 = 50.
		await Assert.ThrowsAsync<TimeoutException>( () => a.CallRpc<CNumber>( _To( b ) ,new CNumber { Value = 0 } ,300 ) );
		Assert.Equal( 50 ,(await a.CallRpc<CNumber>( _To( b ) ,new CNumber { Value = 2 } ,2000 )).Ret.Value );
	}

	[Fact]
	public async Task Close_StartsNewSession_AndDispose_FreesSocket()
	{
		using var a = await _Point();
		var b = await _Point();
		_Doubler( b );
		var oSessions = new List<ulong>();
		b.AddMiddleware<CNumber>( 5 ,m =>
		{
			oSessions.Add( m.SessionID );
			return _Result( 0 );
		} );
		// The model comes from b's middleware 5, so each call records its session there.
		Task _Call() => a.CallRpc<CNumber>( _To( b ) ,new CNumber() ,2000 ,b.NewModel( 5 ) );
		await _Call();
		await _Call();
		// Drops a's session on b; the third call must get a new SessionID.
		b.Close( _To( a ) );
		await _Call();
		Assert.Equal( oSessions[0] ,oSessions[1] );
		Assert.NotEqual( oSessions[1] ,oSessions[2] );

		b.Dispose();
		// Binding the freed address again succeeds only if Dispose released the port.
		new UdpClient( _To( b ).Address ).Dispose();
	}

	[Fact]
	public async Task Middleware_RunsBeforeHandler_RemoteAndLocal()
	{
		using var a = await _Point();
		using var b = await _Point();
		var oEvents = new List<string>();
		var oSeen = new List<CMiddlewareModel<CNumber>>();
		Assert.True( b.AddMiddleware<CNumber>( 3 ,m =>
		{
			oEvents.Add( "middleware" );
			oSeen.Add( m );
			return _Result( 0 );
		} ) );
		// A second middleware with id 3 is refused, and the first one stays in place.
		Assert.False( b.AddMiddleware<CNumber>( 3 ,m => _Result( 0 ) ) );
		b.RegisterRpcRecv<CNumber>( 1 ,c =>
		{
			oEvents.Add( "handler" );
			c.Reply( c.Request );
		} );
		var oModel = (CMiddlewareModel<CNumber>)b.NewModel( 3 );
		oModel.Data.Value = 42;
		Assert.Equal( 3 ,oModel.MiddlewareID );

		Assert.Equal( 5 ,(await a.CallRpc<CNumber>( _To( b ) ,new CNumber { Value = 5 } ,2000 ,oModel )).Ret.Value );
		Assert.Equal( 6 ,(await b.CallRpc<CNumber>( s_sLocal ,new CNumber { Value = 6 } ,2000 ,oModel )).Ret.Value );
		Assert.Equal( new[] { "middleware" ,"handler" ,"middleware" ,"handler" } ,oEvents );
		foreach( var m in oSeen )
		{
			// Both runs see the model's 42, the protocol id 1 taken from CNumber, and middleware
			// id 3.
			Assert.Equal( (42 ,(ushort)1 ,(ushort)3) ,(m.Data.Value ,m.ProtocolID ,m.MiddlewareID) );
		}
		Assert.Equal( _To( a ).Address ,oSeen[0].Remote );
		Assert.NotEqual( 0UL ,oSeen[0].SessionID );
	}

	[Fact]
	public async Task Middleware_Refusals_EndInExceptions_AndReceiverGoesOn()
	{
		using var a = await _Point();
		using var b = await _Point();
		using var c = await _Point();
		var cbCalls = _Doubler( b );
		// A nonzero result refuses the call; the code 7 comes back as ErrorCode.
		b.AddMiddleware<CNumber>( 4 ,m => _Result( 7 ) );
		c.AddMiddleware<CNumber>( 6 ,m => _Result( 0 ) );

		var e = await Assert.ThrowsAsync<CMiddlewareException>( () => a.CallRpc<CNumber>( _To( b ) ,new CNumber() ,2000 ,b.NewModel( 4 ) ) );
		Assert.Equal( (4 ,7) ,(e.MiddlewareID ,e.ErrorCode) );
		await Assert.ThrowsAsync<CMiddlewareException>( () => b.CallRpc<CNumber>( s_sLocal ,new CNumber() ,2000 ,b.NewModel( 4 ) ) );

		// b has no middleware 6: the remote call gets no answer, while the local call throws at
		// once.
		await Assert.ThrowsAsync<TimeoutException>( () => a.CallRpc<CNumber>( _To( b ) ,new CNumber() ,300 ,c.NewModel( 6 ) ) );
		await Assert.ThrowsAsync<InvalidOperationException>( () => b.CallRpc<CNumber>( s_sLocal ,new CNumber() ,2000 ,c.NewModel( 6 ) ) );

		// No refused call reached the handler, yet b still serves: 1 * 2 = 2.
		Assert.Equal( 0 ,cbCalls() );
		Assert.Equal( 2 ,(await a.CallRpc<CNumber>( _To( b ) ,new CNumber { Value = 1 } ,2000 )).Ret.Value );
	}

	[Fact]
	public async Task ModelClone_CopiesRoutingAndSharesData()
	{
		using var a = await _Point();
		_Doubler( a );
		CMiddlewareModel<CNumber> oRan = null;
		a.AddMiddleware<CNumber>( 3 ,m =>
		{
			oRan = m;
			return _Result( 0 );
		} );
		a.AddMiddleware<COtherNumber>( 8 ,m => _Result( 0 ) );
		await a.CallRpc<CNumber>( s_sLocal ,new CNumber() ,2000 ,a.NewModel( 3 ) );

		var oCopy = (CMiddlewareModel<CNumber>)oRan.Clone();
		// Clone copies the ids but shares the same Data object.
		Assert.Same( oRan.Data ,oCopy.Data );
		Assert.Equal( (oRan.ProtocolID ,oRan.MiddlewareID) ,(oCopy.ProtocolID ,oCopy.MiddlewareID) );
		// The destination's data is a COtherNumber, so the copy fails with InvalidCastException.
		Assert.Throws<InvalidCastException>( () => oRan.CloneTo( a.NewModel( 8 ) ) );
	}
}
