/*
 * Carries a message object and a settable result between application domains by reference. The
 * constructor fixes the data, and returning null from InitializeLifetimeService gives the remote
 * object no lease timeout.
 */
using System;

namespace EVDEZA.Connection
{
    public class MessageToken : MarshalByRefObject
    {
        private object messageData = null;
        private object result = null;

        public object MessageData
        {
            get
            {
                return messageData;
            }
        }

        public object Result
        {
            get
            {
                return result;
            }
            set
            {
                result = value;
            }
        }

        public MessageToken(object messageData)
        {
            this.messageData = messageData;
        }
        
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
