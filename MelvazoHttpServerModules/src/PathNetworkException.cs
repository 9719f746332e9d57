/*
 * Exception that carries an extra PathError string. Each of its three constructors sets PathError
 * and passes any message and inner exception on to Exception.
 */
using System;

namespace Melvazo.HttpServer.Modules
{
    public class PathNetworkException : Exception
    {
        #region Properties

        public string PathError { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// With no message given, the base Exception supplies its default message.
        /// </summary>
        public PathNetworkException(string pathError)
        {
            PathError = pathError;
        }

        public PathNetworkException(string pathError, string message)
            : base(message)
        {
            PathError = pathError;
        }

        public PathNetworkException(string pathError, string message, Exception inner)
            : base(message, inner)
        {
            PathError = pathError;
        }

        #endregion
    }
}
