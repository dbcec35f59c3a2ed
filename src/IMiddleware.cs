/*
 * Gives CRpcPtcPoint each middleware's controller and fresh models for unmarshalling.
 */
using System;
using System.Threading.Tasks;


namespace RENVOTIX
{
	internal interface IMiddleware
	{
		Func<CMiddlewareModel ,Task<short>> GetController();
		CMiddlewareModel NewModel();
	}
}
