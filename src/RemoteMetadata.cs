namespace WelsaTo
{
    /// <summary>
    /// What the server says of a package in answer to a HEAD request.
    /// </summary>
    internal sealed class RemoteMetadata
    {
        public string ETag;
        public string LastModified;
        public long ContentLength;
    }
}
