using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RENVOTIX
{
	/// <summary>
	/// An address and channel; without an address it names the local point itself.
	/// </summary>
	public struct SProtocolEndPoint
	{
		public IPEndPoint Address { get; }
		public ushort ChannelID { get; }

		public SProtocolEndPoint( IPEndPoint oAddress ,ushort wChannelID = 0 )
		{
			Address = oAddress;
			ChannelID = wChannelID;
		}

		public bool HasRemote()
		{
			return Address != null;
		}
	}

	/// <summary>
	/// A peer's session on a protocol point, from its first frame until Close.
	/// </summary>
	public class CProtocolSession
	{
		public ulong SessionID { get; }

		internal CProtocolSession( ulong qwSessionID )
		{
			SessionID = qwSessionID;
		}
	}

	public struct SProtocolSession
	{
		public ulong SessionID;
	}

	/// <summary>
	/// One UDP socket. A frame is [ushort sender's channel][ushort serial][payload]: serial 0 is
	/// one-way, 1 to 0x7FFF a call, and a call's serial with 0x8000 set its answer.
	/// </summary>
	public class CProtocolPoint : IDisposable
	{
		internal const ushort ANSWER = 0x8000;

		private static long s_qwLastSessionID;

		private readonly UdpClient m_oSocket;
		private readonly ConcurrentDictionary<IPEndPoint ,CProtocolSession> m_oSessions = new ConcurrentDictionary<IPEndPoint ,CProtocolSession>();
		private readonly ConcurrentDictionary<ushort ,TaskCompletionSource<COctStream>> m_oCalls = new ConcurrentDictionary<ushort ,TaskCompletionSource<COctStream>>();
		private int m_dwLastSerial;

		/// <summary>
		/// Takes every context that arrives; without it a context is returned unanswered.
		/// </summary>
		internal Action<CProtocolContext> OnContext;

		/// <summary>
		/// The bound address, for peers to send to.
		/// </summary>
		public SProtocolEndPoint LocalEndPoint { get; }

		internal CProtocolPoint( SProtocolEndPoint sLocalEndPoint )
		{
			m_oSocket = new UdpClient( sLocalEndPoint.Address );
			LocalEndPoint = new SProtocolEndPoint( (IPEndPoint)m_oSocket.Client.LocalEndPoint ,sLocalEndPoint.ChannelID );
			_ = _Receive();
		}

		/// <summary>
		/// Sends a message made by CMarshal.MarshalProtocol and disposes it.
		/// </summary>
		public async Task Send( SProtocolEndPoint sEndPoint ,COctStream os )
		{
			var oFrame = COctStream.Rent();
			oFrame.Write( LocalEndPoint.ChannelID );
			oFrame.Write( os.GetBuffer() );
			os.Dispose();
			await m_oSocket.SendAsync( oFrame.GetBuffer() ,oFrame.Length ,sEndPoint.Address );
		}

		/// <summary>
		/// Gives the answer's payload, or throws TimeoutException when none came in time.
		/// </summary>
		public async Task<COctStream> CallProtocol( SProtocolEndPoint sEndPoint ,Func<COctStream ,Task> cbMarshal ,uint dwTimeoutMilliSec )
		{
			var wSerial = (ushort)((uint)Interlocked.Increment( ref m_dwLastSerial ) % (ANSWER - 1) + 1);
			var oAnswer = new TaskCompletionSource<COctStream>( TaskCreationOptions.RunContinuationsAsynchronously );
			m_oCalls[wSerial] = oAnswer;
			try
			{
				var os = COctStream.Rent();
				os.Write( wSerial );
				await cbMarshal( os );
				await Send( sEndPoint ,os );
				return await oAnswer.Task.WaitAsync( TimeSpan.FromMilliseconds( dwTimeoutMilliSec ) );
			}
			finally
			{
				m_oCalls.TryRemove( wSerial ,out _ );
			}
		}

		/// <summary>
		/// Ends the session with that peer; its next frame opens a new one.
		/// </summary>
		public void Close( SProtocolEndPoint sEndPoint )
		{
			m_oSessions.TryRemove( sEndPoint.Address ,out _ );
		}

		public void Dispose()
		{
			m_oSocket.Dispose();
		}

		private async Task _Receive()
		{
			while( true )
			{
				UdpReceiveResult sReceived;
				try
				{
					sReceived = await m_oSocket.ReceiveAsync();
				}
				catch( SocketException )
				{
					continue;
				}
				catch( ObjectDisposedException )
				{
					return ;
				}

				var aFrame = sReceived.Buffer;
				if( aFrame.Length < 4 )
				{
					continue;
				}
				var wSerial = BinaryPrimitives.ReadUInt16LittleEndian( aFrame.AsSpan( 2 ) );
				var os = new COctStream( aFrame[4..] );
				if( wSerial >= ANSWER )
				{
					if( m_oCalls.TryGetValue( (ushort)(wSerial - ANSWER) ,out var oAnswer ) )
					{
						oAnswer.TrySetResult( os );
					}
					continue;
				}

				var oSession = m_oSessions.GetOrAdd( sReceived.RemoteEndPoint ,_ => new CProtocolSession( (ulong)Interlocked.Increment( ref s_qwLastSessionID ) ) );
				var sRemote = new SProtocolEndPoint( sReceived.RemoteEndPoint ,BinaryPrimitives.ReadUInt16LittleEndian( aFrame ) );
				var oContext = new CProtocolContext( this ,sRemote ,oSession.SessionID ,wSerial ,os );
				if( OnContext == null )
				{
					oContext.Return();
					continue;
				}
				OnContext( oContext );
			}
		}
	}
}
