namespace Mellera.Api4.Wrapper.Entities
{
    public class UploadResult
    {
        /// <summary>
        /// The stored file once the upload is complete, else null.
        /// </summary>
        public FileMetadata Metadata { get; set; }
        /// <summary>
        /// The offset the next chunk starts at.
        /// </summary>
        public long Progress { get; set; }
    }
}
