/*
 * Thin helpers over COctStream: MarshalProtocol starts a new stream with the serial and lets the
 * callback append the payload, while the rest hand reading to IOctData or to the stream's reads at
 * its cursor.
 */
using System;

namespace RENVOTIX
{
	public static class CMarshal
	{
		/// <summary>
		/// A protocol message: the ushort serial (0 for one-way) followed by what cbMarshal writes.
		/// </summary>
		public static COctStream MarshalProtocol( ushort wSerial ,Action<COctStream> cbMarshal )
		{
			var os = COctStream.Rent();
			os.Write( wSerial );
			cbMarshal( os );
			return os;
		}

		public static void Marshal( COctStream os ,IOctData oData )
		{
			oData.MarshalTo( os );
		}

		public static void Unmarshal( COctStream os ,IOctData oData )
		{
			oData.UnmarshalFrom( os );
		}

		public static void Unmarshal<T>( COctStream os ,out T oData ) where T : IOctData ,new()
		{
			// Each call reads into a new T.
			oData = new T();
			oData.UnmarshalFrom( os );
		}

		public static void Unmarshal( COctStream os ,out ushort w )
		{
			os.Read( out w );
		}

		public static void Unmarshal( COctStream os ,out short s )
		{
			os.Read( out s );
		}
	}
}
