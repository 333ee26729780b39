using System;

namespace Storage.BlobManagement
{
    public class BlobException : Exception
    {
        private string m_blobOperator;

        public BlobException()
        { }

        public BlobException(string message)
            : base(message)
        {
        }

        public BlobException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public string BlobOperation
        {
            get { return m_blobOperator; }
            set { m_blobOperator = value; }
        }

        /// <summary>
        /// Always begins with the operation name and ":", even when BlobOperation is null, which
        /// gives ":message".
        /// </summary>
        public override string Message
        {
            get { return BlobOperation + ":" + base.Message; }
        }
    }
}
