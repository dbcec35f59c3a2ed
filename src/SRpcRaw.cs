/*
 * Array, offset and count views over request and reply bytes taken from a stream's buffer; the
 * default instances that local calls use have a null Array.
 */
using System;

namespace RENVOTIX
{
	public struct SRpcRawRequest
	{
		public byte[] Array { get; }
		public int Count { get; }
		public int Offset { get; }

		internal SRpcRawRequest( byte[] array ,int offset ,int count )
		{
			Array = array;
			Offset = offset;
			Count = count;
		}
	}

	public struct SRpcRawRet
	{
		public byte[] Array { get; }
		public int Count { get; }
		public int Offset { get; }

		internal SRpcRawRet( byte[] array ,int offset ,int count )
		{
			Array = array;
			Offset = offset;
			Count = count;
		}
	}
}
