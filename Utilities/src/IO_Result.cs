/*
 * Carries the outcome of one request made by IO_Layer.Process. It holds a success or failure
 * state, the response body or error text, the caught WebException on failure, and the open
 * WebResponse only when the caller asked to keep it. TestFailure turns a FAILURE state into an
 * S3Exception.
 */
using System;
using System.Net;
using System.IO;

namespace Utilities
{
    /// <summary>
    /// Wraps a server response
    /// </summary>
    public class IO_Result
    {
        /// <summary>
        /// The Result of Request
        /// </summary>
        public IO_ResultState state;
        /// <summary>
        /// The Response to a Request. If The State is a success it's the Server's Response body (empty if it wasn't read), if there's a failure it's an Error Message or the Server's Response
        /// </summary>
        public string result;
        /// <summary>
        /// If a WebException is thrown this will catch the object if and only if state = FAILURE
        /// </summary>
        public Exception innerException;
        /// <summary>
        /// Provides Access to Web Response Headers, Descriptions, Response Type, and method to Read the Response Stream
        /// </summary>
        public WebResponse response;
        /// <summary>
        /// Used for successes, so innerException stays null.
        /// </summary>
        public IO_Result(IO_ResultState state, string result, WebResponse response = null)
        {
            this.state = state;
            this.result = result;
            this.response = response;
        }

        /// <summary>
        /// Used for failures, keeping the WebException that caused them alongside the server's
        /// error text.
        /// </summary>
        public IO_Result(IO_ResultState state, string result, Exception e, WebResponse response = null)
        {
            this.state = state;
            this.result = result;
            this.innerException = e;
            this.response = response;
        }
        /// <summary>
        /// Throws only on FAILURE, with the response or error text as the message and "Failure" as
        /// the summary; on SUCCESS it returns without effect.
        /// </summary>
        public void TestFailure()
        {
            if (state == IO_ResultState.FAILURE)
            {
                throw new S3Exception(result, "Failure");
            }
        }
        public enum IO_ResultState { FAILURE, SUCCESS }
    }
}
