namespace SylaRio.InterProcessComm
{
    /// <summary>
    /// Starts, stops and releases the listeners of a channel.
    /// </summary>
    public interface IChannelManager
    {
        void Initialize();
        void Stop();
        void Close();
    }
}
