namespace EVDEZA.Connection
{
    /// <summary>
    /// Implemented by a plug-in's application server. D4Application finds it by its static
    /// Singleton property and routes each RestToken to it.
    /// </summary>
    public interface IApplicationServerRest
    {
        void InitRestApplication(string pipeName);
        int ExecuteUrlRequest(ref RestToken restToken);
        void Close();
    }
}
