/*
 * Carries the middleware ID and the short error code a middleware reported, and builds Message
 * from both; for example, ID 3 with code -2 gives "3-procotol interface occurs error:-2".
 */
using System;

namespace RENVOTIX
{
    /// <summary>
    /// 中间件接口的异常
    /// </summary>
    public class CMiddlewareException : Exception
    {
        public ushort MiddlewareID { get; }
        public short ErrorCode { get; }

        internal CMiddlewareException(ushort wMiddlewareID, short eErrorCode)
        {
            this.MiddlewareID = wMiddlewareID;
            this.ErrorCode = eErrorCode;
        }

        public override string Message => $"{this.MiddlewareID}-procotol interface occurs error:{this.ErrorCode}";
    }
}
