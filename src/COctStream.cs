using System;
using System.Buffers.Binary;
using System.IO;

namespace RENVOTIX
{
	/// <summary>
	/// A growable byte buffer with one cursor, which is both its reader and its writer: Offset is
	/// where the next read or write happens, Length how far it was written. The buffer is kept at
	/// exactly Length bytes, so GetBuffer gives the written bytes and no more. Values are little
	/// endian.
	/// </summary>
	public class COctStream : IDisposable
	{
		private byte[] m_aBuffer;

		internal COctStream( byte[] aBuffer )
		{
			m_aBuffer = aBuffer;
		}

		public COctStream Reader => this;
		public COctStream Writer => this;
		public int Offset { get; private set; }
		public int Length => m_aBuffer.Length;

		public static COctStream Rent()
		{
			return new COctStream( Array.Empty<byte>() );
		}

		public void Dispose()
		{
			m_aBuffer = Array.Empty<byte>();
			Offset = 0;
		}

		public byte[] GetBuffer()
		{
			return m_aBuffer;
		}

		public void Seek( int dwOffset ,SeekOrigin eOrigin )
		{
			Offset = eOrigin switch { SeekOrigin.Current => Offset + dwOffset ,SeekOrigin.End => Length + dwOffset ,_ => dwOffset };
		}

		public void Read( out ushort w )
		{
			w = BinaryPrimitives.ReadUInt16LittleEndian( m_aBuffer.AsSpan( Offset ,2 ) );
			Offset += 2;
		}

		public void Read( out short s )
		{
			s = BinaryPrimitives.ReadInt16LittleEndian( m_aBuffer.AsSpan( Offset ,2 ) );
			Offset += 2;
		}

		public void Write( ushort w )
		{
			BinaryPrimitives.WriteUInt16LittleEndian( _Advance( 2 ) ,w );
		}

		public void Write( short s )
		{
			BinaryPrimitives.WriteInt16LittleEndian( _Advance( 2 ) ,s );
		}

		public void Write( byte[] a )
		{
			Write( a ,0 ,a.Length );
		}

		public void Write( byte[] a ,int dwOffset ,int cb )
		{
			a.AsSpan( dwOffset ,cb ).CopyTo( _Advance( cb ) );
		}

		/// <summary>
		/// Copies the bytes from dwOffset to the end into the writer and leaves the cursor at the end.
		/// </summary>
		public void ReadTo( COctStream oWriter ,int dwOffset )
		{
			oWriter.Write( m_aBuffer ,dwOffset ,Length - dwOffset );
			Offset = Length;
		}

		private Span<byte> _Advance( int cb )
		{
			if( Offset + cb > m_aBuffer.Length )
			{
				Array.Resize( ref m_aBuffer ,Offset + cb );
			}
			Offset += cb;
			return m_aBuffer.AsSpan( Offset - cb ,cb );
		}
	}
}
