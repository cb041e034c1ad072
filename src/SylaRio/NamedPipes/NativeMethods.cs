namespace SylaRio.NamedPipes
{
    public static class NativeMethods
    {
        /// <summary>
        /// No pipe of that name exists.
        /// </summary>
        public const uint ERROR_FILE_NOT_FOUND = 2;
    }
}
