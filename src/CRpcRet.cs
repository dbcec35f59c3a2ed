/*
 * Pairs a decoded RPC return value with its raw reply bytes, which are empty for local calls.
 */
namespace RENVOTIX
{
	public partial class CRpcRet<T> where T : IOctData, new()
	{
		private T m_oRet;

		public SRpcRawRet RawRet { get; }

		public T Ret => m_oRet;

		internal CRpcRet( SRpcRawRet sRawRet ,T oRet )
		{
			RawRet = sRawRet;
			m_oRet = oRet;
		}
	} 
}
