using System.Collections.Generic;

namespace SylaRio.InterProcessComm
{
    /// <summary>
    /// A connection that a response is written through, one message per array.
    /// </summary>
    public interface IInterProcessConnection
    {
        void WriteBytes(List<byte[]> messages);
    }
}
