using System;
using System.Net;

namespace Quaretix.InShop.UnitedHttp
{
    /// <summary>
    /// Outcome of an HTTP call: status and body, or the error that ended it.
    /// </summary>
    public class HttpResult
    {
        public HttpResult(HttpStatusCode statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public HttpResult(Error failure)
        {
            if (failure == null)
                throw new ArgumentNullException("failure");
            Failure = failure;
            StatusCode = failure.StatusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }

        public string Body { get; private set; }

        /// <summary>The error, when the call failed (null otherwise).</summary>
        public Error Failure { get; private set; }

        /// <summary>True when there is no error and the status is 2xx.</summary>
        public bool IsSuccess
        {
            get { return Failure == null && (int)StatusCode >= 200 && (int)StatusCode < 300; }
        }

        /// <summary>
        /// Why an HTTP call failed: message, HTTP status (0 when no response came) and the
        /// exception, if any.
        /// </summary>
        public class Error
        {
            public Error(string message, HttpStatusCode statusCode, Exception exception)
            {
                Message = message;
                StatusCode = statusCode;
                Exception = exception;
            }

            public string Message { get; private set; }

            public HttpStatusCode StatusCode { get; private set; }

            public Exception Exception { get; private set; }

            public override string ToString()
            {
                return ((int)StatusCode == 0 ? string.Empty : "HTTP " + (int)StatusCode + ": ") + Message;
            }
        }
    }
}
