using System;
using System.IO;

namespace RENVOTIX
{
	internal delegate void DOnRpcCall( CProtocolContext oContext );

	/// <summary>
	/// One message that arrived on a protocol point: its payload, sender and session.
	/// </summary>
	public class CProtocolContext
	{
		private readonly CProtocolPoint m_oPoint;
		private readonly ushort m_wSerial;

		public COctStream Stream { get; private set; }
		public SProtocolEndPoint Remote { get; }
		public ulong SessionID { get; }

		internal CProtocolContext( CProtocolPoint oPoint ,SProtocolEndPoint sRemote ,ulong qwSessionID ,ushort wSerial ,COctStream oStream )
		{
			m_oPoint = oPoint;
			Remote = sRemote;
			SessionID = qwSessionID;
			m_wSerial = wSerial;
			Stream = oStream;
		}

		/// <summary>
		/// Reads the ushort at the cursor without moving it; null when fewer than two bytes are left.
		/// </summary>
		public ushort? TryGetProtocolID()
		{
			if( Stream.Length - Stream.Offset < 2 )
			{
				return null;
			}
			Stream.Reader.Read( out ushort wProtocolID );
			Stream.Reader.Seek( Stream.Offset - 2 ,SeekOrigin.Begin );
			return wProtocolID;
		}

		/// <summary>
		/// Takes oStream in place of the payload, read from its start.
		/// </summary>
		public void Reset( COctStream oStream )
		{
			Stream.Dispose();
			Stream = oStream;
			Stream.Reader.Seek( 0 ,SeekOrigin.Begin );
		}

		public void Return()
		{
			Stream.Dispose();
		}

		/// <summary>
		/// Sends the answer that cbMarshal writes to the caller; a one-way message takes none.
		/// </summary>
		public void Answer( Action<COctStream> cbMarshal )
		{
			if( m_wSerial != 0 )
			{
				_ = m_oPoint.Send( Remote ,CMarshal.MarshalProtocol( (ushort)(m_wSerial | CProtocolPoint.ANSWER) ,cbMarshal ) );
			}
		}
	}
}
