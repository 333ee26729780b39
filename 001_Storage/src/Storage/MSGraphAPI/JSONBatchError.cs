/*
 * Holds a status, code and message, and compares instances by value on all three.
 */
using System;

namespace Storage.MSGraphAPI
{
    public class JSONBatchError : IEquatable<JSONBatchError>
    {
        private int _status;
        private string _code;
        private string _message;

        public JSONBatchError(){}

        public int status
        { get { return _status; } set { _status = value; } }
        public string code 
        { get { return _code; } set { _code = value; } }

        public string message 
        { get { return _message; } set { _message = value; } }

        public bool Equals(JSONBatchError other)
        {
            return other.code == this.code && other.message == this.message && other.status == this.status;
        }

        public override int GetHashCode()
        {
            // Hashes the concatenation of code, status and message, so equal objects hash alike.
            // Example: code "A", status 404 and message "x" hash the string "A404x".
            return (this.code + this.status + this.message).GetHashCode();
        }
        public override bool Equals(Object obj)
        {
            // Returns false for null or for another type before it delegates to the typed
            // comparison.
            JSONBatchError oItem = obj as JSONBatchError;
            if (oItem == null)
                return false;
            else
                return Equals(oItem);
        }

    }
}
