/*
 * A remoting object whose null lease keeps it alive while its host domain runs.
 */
using System;

namespace EVDEZA.Connection
{
    [Serializable()]
    public class FlushLocker : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
