using System;
using System.Collections;
using System.Collections.Generic;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// An error reported by the shop or a module: the exception, a message for the visitor and
    /// the fields (UserArray) or field/value pairs (UserTable) it concerns.
    /// </summary>
    [Serializable]
    public class Error
    {
        public Error()
        {
        }

        public Error(Exception lastException, string userMessage, ArrayList userArray)
        {
            LastException = lastException;
            UserMessage = userMessage;
            UserArray = userArray;
        }

        public Exception LastException { get; set; }

        public string UserMessage { get; set; }

        public ArrayList UserArray { get; set; }

        public Hashtable UserTable { get; set; }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(UserMessage))
                return UserMessage;
            if (LastException != null)
                return LastException.Message;
            return base.ToString();
        }
    }

    /// <summary>
    /// The errors collected while a request is processed, oldest first.
    /// </summary>
    [Serializable]
    public class ErrorList
    {
        private readonly List<Error> _errors = new List<Error>();

        public int Count
        {
            get { return _errors.Count; }
        }

        public void Add(Error error)
        {
            if (error != null)
                _errors.Add(error);
        }

        public void Add(Exception lastException)
        {
            Add(new Error(lastException, null, null));
        }

        public void Add(Exception lastException, string userMessage)
        {
            Add(new Error(lastException, userMessage, null));
        }

        public void Add(Exception lastException, ArrayList userArray)
        {
            Add(new Error(lastException, null, userArray));
        }

        public void Add(Exception lastException, string userMessage, ArrayList userArray)
        {
            Add(new Error(lastException, userMessage, userArray));
        }

        public void Clear()
        {
            _errors.Clear();
        }

        /// <summary>
        /// Takes the oldest error out of the list; null when the list is empty.
        /// </summary>
        public Error GetFirstError()
        {
            if (_errors.Count == 0)
                return null;
            Error first = _errors[0];
            _errors.RemoveAt(0);
            return first;
        }

        /// <summary>
        /// The newest error (left in the list); null when the list is empty.
        /// </summary>
        public Error GetLastError()
        {
            if (_errors.Count == 0)
                return null;
            return _errors[_errors.Count - 1];
        }
    }
}
