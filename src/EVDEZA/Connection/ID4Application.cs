namespace EVDEZA.Connection
{
    /// <summary>
    /// The player as the manager and the native shell see it.
    /// </summary>
    public interface ID4Application
    {
        string DefaultApplicationType { get; set; }
        int ExecuteUrlRequest(ref RestToken httpToken);
    }
}
