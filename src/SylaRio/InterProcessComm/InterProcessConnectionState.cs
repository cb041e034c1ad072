/*
 * States that NamedPipeWrapper records on a PipeHandle as it changes.
 */
namespace SylaRio.InterProcessComm
{
    public enum InterProcessConnectionState
    {
        NotSet,
        Created,
        ConnectedToClient,
        ConnectedToServer,
        Disconnected,
        Closed
    }
}
