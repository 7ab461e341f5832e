namespace FileCopyService
{
    /// <summary>
    /// The copy service's queue: the id of the system copy queue its items are read from and written back to.
    /// </summary>
    public static class CopyFileMain
    {
        public const string AUTHID = "17CC9C70-0486-4D5E-BD25-42C6F8074482";
    }
}
