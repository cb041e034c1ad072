namespace EVDEZA.Connection.Reflection
{
    /// <summary>
    /// What D4Type.FindTypeFromDirectory returns: the matching types or their files.
    /// </summary>
    public enum D4MatchType
    {
        TYPE,
        FILENAME
    }
}
