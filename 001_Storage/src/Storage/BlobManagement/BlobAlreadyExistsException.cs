/*
 * An exception for a blob that already exists. It carries the blob's file name, which reads
 * "Unknown" until set, and a sorted map of its properties.
 */
using System;
using System.Collections.Generic;

namespace Storage.BlobManagement
{
    public class BlobAlreadyExistsException : Exception
    {
        private string m_fileName = "Unknown";
        private SortedList<String, string> m_properties = new SortedList<string, string>();

        public BlobAlreadyExistsException()
        { }

        public BlobAlreadyExistsException(string message)
            : base(message)
        {
        }

        public BlobAlreadyExistsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public string FileName
        {
            get { return m_fileName; }
            set { m_fileName = value; }
        }

        /// <summary>
        /// Returns the stored list itself, not a copy. SetProperties swaps in a new list, so a
        /// reference taken earlier keeps the old contents.
        /// </summary>
        public SortedList<String, string> Properties
        {
            get { return m_properties; }
        }

        internal void SetProperties(SortedList<string, string> properties)
        {
            m_properties = properties;
        }
    }
}
