namespace EVDEZA.Connection
{
    public delegate void DotNetPlayerDomainMessage(MessageToken messageToken);

    public delegate void DotNetPlayerDomainTrace(string trace, string traceName);

    public delegate void DotNetPlayerDomainNews(NewsMessageToken newsMessageToken);

    /// <summary>
    /// Native callback asked to install an assembly; it receives the assembly name as a CoTaskMem
    /// string.
    /// </summary>
    public unsafe delegate void InstallAssemblyCallBack(void* assemblyName);
}
