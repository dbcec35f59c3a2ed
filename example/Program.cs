/*
 * The server gets middleware 1 and a handler for SUM, and the client adds the same middleware so
 * it can build a model for it. Three requests then run in turn: a remote call carrying that model,
 * a one-way send, and a call the server makes to itself, with oHandled pacing the remote steps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RENVOTIX;

// Starts the protocol and RPC services, makes two points on 127.0.0.1 and calls from one to the other.
var oRpc = CRpcPtcServiceFrontend.Run( CService.Run<CProtocolServiceFrontend>( s => new CProtocolServiceFrontend() ) );
using var oServer = await oRpc.FrontEnd.CreatePoint();
using var oClient = await oRpc.FrontEnd.CreatePoint();
var sServer = oServer.ProtocolPoint.LocalEndPoint;
// Released once per handler run; the waits after the remote call and the send keep each next step
// from starting before the server has handled the last.
var oHandled = new SemaphoreSlim( 0 );

oServer.AddMiddleware<CPair>( 1 ,m =>
{
	Console.WriteLine( $"middleware {m.MiddlewareID} on protocol {m.ProtocolID} from {m.Remote}: {m.Data.A}, {m.Data.B}" );
	return Task.FromResult( (short)0 );
} );
oServer.RegisterRpcRecv<CPair>( CPair.SUM ,c =>
{
	Console.WriteLine( $"handler: {c.Request.A} + {c.Request.B}" );
	c.Reply( new CPair { A = (short)(c.Request.A + c.Request.B) } );
	oHandled.Release();
} );

oClient.AddMiddleware<CPair>( 1 ,m => Task.FromResult( (short)0 ) );
var oModel = (CMiddlewareModel<CPair>)oClient.NewModel( 1 );
oModel.Data.A = 7;
oModel.Data.B = 8;
// Sends 2 and 3 with the model, so the server's middleware prints 7, 8 and the handler answers 5.
var oRemote = await oClient.CallRpc<CPair>( sServer ,new CPair { A = 2 ,B = 3 } ,2000 ,oModel );
Console.WriteLine( $"remote CallRpc: {oRemote.Ret.A}" );
await oHandled.WaitAsync();
await oClient.SendRpc( sServer ,new CPair { A = 10 ,B = 20 } );
await oHandled.WaitAsync();
// An endpoint without an address names the point itself, so 4 + 5 is served in process and gives
// 9.
var oLocal = await oServer.CallRpc<CPair>( new SProtocolEndPoint() ,new CPair { A = 4 ,B = 5 } ,2000 );
Console.WriteLine( $"local CallRpc: {oLocal.Ret.A}" );

/// <summary>
/// Two numbers; the answer carries their sum in A.
/// </summary>
class CPair : IRpcArg
{
	public const ushort SUM = 1;
	public short A;
	public short B;
	public ushort ProtocolID => SUM;
	public void Clear() => A = B = 0;
	/// <summary>
	/// Writes A then B as two little-endian shorts; UnmarshalFrom must read them in the same order.
	/// </summary>
	public void MarshalTo( COctStream os )
	{
		os.Writer.Write( A );
		os.Writer.Write( B );
	}
	public void UnmarshalFrom( COctStream os )
	{
		os.Reader.Read( out A );
		os.Reader.Read( out B );
	}
	public void CloneTo( IOctData oDestination )
	{
		((CPair)oDestination).A = A;
		((CPair)oDestination).B = B;
	}
	public object Clone() => new CPair { A = A ,B = B };
}
