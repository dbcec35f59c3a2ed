/*
 * Adapts a controller typed on CMiddlewareModel<T> to callers that see only the non-generic model:
 * NewModel creates a model stamped with this middleware's ID, and GetController casts each
 * incoming model back to CMiddlewareModel<T>.
 */
using System;
using System.Threading.Tasks;

namespace RENVOTIX
{
    internal class CMiddleware<T> : IMiddleware where T : IOctData, new()
    {
        private ushort m_wMiddlewareID;
        private Func<CMiddlewareModel, Task<short>> m_cbController;

        public Func<CMiddlewareModel<T>, Task<short>> Controller { get; }

        public CMiddleware(ushort wMiddlewareID, Func<CMiddlewareModel<T>, Task<short>> cbController)
        {
            this.m_wMiddlewareID = wMiddlewareID;
            this.Controller = cbController;
        }

        public CMiddlewareModel NewModel()
        {
            return new CMiddlewareModel<T>(new T()) { MiddlewareID = this.m_wMiddlewareID };
        }

        public Func<CMiddlewareModel, Task<short>> GetController()
        {
            if (this.m_cbController == null)
            {
                // The adapter is built on the first call and cached, so later calls return the
                // same delegate.
                this.m_cbController = oModel => this.Controller((CMiddlewareModel<T>)oModel);
            }
            return this.m_cbController;
        }
    }
}
