/*
 * LastWebException holds the HTTP status of the last failed request; CatchLastWebException opens
 * one call of a client, so that the status speaks only of requests made within that call.
 */
using System;

namespace DSSP_Utils
{
    /// <summary>
    /// The HTTP status of the last failed request, 0 when none failed
    /// </summary>
    public class LastWebException
    {
        public int LastStatusCode { get; set; }
    }

    /// <summary>
    /// Clears the last status at the start of a call: use it in a using block around the call
    /// </summary>
    public class CatchLastWebException : IDisposable
    {
        public CatchLastWebException(LastWebException lastWebException)
        {
            lastWebException.LastStatusCode = 0;
        }

        public void Dispose()
        {
        }
    }
}
