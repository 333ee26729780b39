/*
 * An exception tagged with the blob operation that failed. Message puts that operation in front of
 * the base message.
 */
using System;

namespace Storage.BlobManagement
{
    public class BlobException : Exception
    {
        private string m_blobOperation;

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
            get { return m_blobOperation; }
            set { m_blobOperation = value; }
        }

        /// <summary>
        /// If BlobOperation was never set, the result starts with a bare colon, as in ":not found".
        /// </summary>
        public override string Message
        {
            get { return BlobOperation + ":" + base.Message; }
        }
    }
}
