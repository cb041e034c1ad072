namespace EVDEZA.Connection
{
    /// <summary>
    /// The manager as the native shell sees it.
    /// </summary>
    public interface ID4ApplicationManager
    {
    }
}
