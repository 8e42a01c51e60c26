/*
 * An exception that carries an HTTP status code and, optionally, the reason phrase. The four
 * constructors cover each combination of inner exception and reason phrase. When no reason phrase
 * is given it stays null. Both properties have public setters, so either can still be changed
 * after the exception is built.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace ElvaDex.Mobile.Patient.Cores.Exceptions {
    [DataContract]
    public class HttpException : Exception {
        public HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }

        public HttpException(string message, HttpStatusCode statusCode)
            : base(message) {
            StatusCode = statusCode;
        }

        public HttpException(string message, HttpStatusCode statusCode, string reasonPhrase) : base(message) {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        public HttpException(string message, Exception innerException, HttpStatusCode statusCode) : base(message, innerException) {
            StatusCode = statusCode;
        }

        public HttpException(string message, Exception innerException, HttpStatusCode statusCode, string reasonPhrase) : base(message, innerException) {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }
    }
}
