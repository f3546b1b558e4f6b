/*
 * Builds and sends one HTTP request from state that derived classes fill in: a URI and verb set by
 * the constructor, request headers in a sorted list, and a body built up from UTF-8 text or raw
 * bytes. Process turns that state into an HttpWebRequest, writes the body, reads the reply and
 * returns an IO_Result. It also copies the reply's headers into responseHeaders for
 * ResHeaderExists and GetResHeaderValue. Set the URI, verb, headers and data before calling
 * Process; afterwards the response header accessors reflect the latest call.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.IO;

namespace Utilities
{
    /// <summary>
    /// A base class providing networking capabilities
    /// </summary>
    public class IO_Layer
    {
        /// <summary>
        /// Holds the request from the latest Process call and is replaced on each call.
        /// </summary>
        protected HttpWebRequest mWebReq;

        protected string verb = "";
        protected string uri = "";

        /// <summary>
        /// Request headers keyed by name; SortedList keeps the keys unique and makes Process apply
        /// them in sorted key order.
        /// </summary>
        protected SortedList<string, string> headers = new SortedList<string, string>();
        /// <summary>
        /// Request body bytes, which Process writes only when the list is non-empty.
        /// </summary>
        protected List<byte> data = new List<byte>();
        /// <summary>
        /// Headers from the latest response, cleared at the start of every Process call.
        /// </summary>
        protected SortedList<string, string> responseHeaders = new SortedList<string, string>();

        protected IO_Layer()
        {
        }

        /// <summary>
        /// Find out if a particular response type was returned
        /// </summary>
        /// <param name="key">The name fo the response object</param>
        /// <returns>True if it exists</returns>
        public bool ResHeaderExists(string key)
        {
            return responseHeaders.Keys.Contains(key);
        }
        /// <summary>
        /// Get the value for a particular response object
        /// </summary>
        /// <param name="key">The name of the response object</param>
        /// <returns>The value of the response object</returns>
        public string GetResHeaderValue(string key)
        {
            // Throws KeyNotFoundException when the key is absent, so check with ResHeaderExists
            // first.
            return responseHeaders[key];
        }
        /// <summary>
        /// The networking interface
        /// </summary>
        /// <param name="aURI">The request URI</param>
        /// <returns>A Web Request Object</returns>
        protected virtual HttpWebRequest CreateWebRequest(string aURI)
        {
            return (HttpWebRequest)WebRequest.Create(aURI);
        }

        protected IO_Layer(string uri, string verb)
        {
            this.verb = verb;
            this.uri = uri;
        }
        /// <summary>
        /// Add a Request Header
        /// Note that there are multiple dictionaries responsible for Headers and Response Headers, Headers are Sent in a Request, Request Headers are Received in a Response
        /// </summary>
        /// <param name="name">The name of the request header</param>
        /// <param name="value">The value to set it to</param>
        protected void AddHeader(string name, string value)
        {
            // SortedList.Add throws ArgumentException if the name is already present; use
            // SetHeaderValue to replace a value.
            headers.Add(name, value);
        }
        /// <summary>
        /// Modifies a value of a existing Request Header
        /// Note that there are multiple dictionaries responsible for Headers and Response Headers, Headers are Sent in a Request, Request Headers are Received in a Response
        /// </summary>
        /// <param name="name">The name of the request header</param>
        /// <param name="value">The value to set it to</param>
        protected void SetHeaderValue(string name, string value)
        {
            // Adds the header when it is missing or overwrites it when it is present.
            headers[name] = value;
        }
        /// <summary>
        /// Appends a string onto the byte buffer
        /// </summary>
        /// <param name="data">The data to append</param>
        protected void AddData(string data)
        {
            // Text is encoded as UTF-8 before being appended, so the buffer length counts bytes,
            // not characters: "é" adds two bytes.
            this.data.AddRange(Encoding.UTF8.GetBytes(data));
        }
        /// <summary>
        /// Appends an array of bytes onto the byte buffer
        /// </summary>
        /// <param name="data">The array of bytes to append</param>
        protected void AddData(List<byte> data)
        {
            this.data.AddRange(data);
        }
        /// <summary>
        /// Returns a boolean value indicating whether a request header exists
        /// </summary>
        /// <param name="key">The key for the request header</param>
        /// <returns>True if the key has been set</returns>
        protected bool HeaderExists(string key)
        {
            return headers.Keys.Contains(key);
        }
        /// <summary>
        /// Returns the value of an existing request header
        /// </summary>
        /// <param name="key">The key for the request header</param>
        /// <returns>The request headers value</returns>
        protected string GetHeaderValue(string key)
        {
            return headers[key];
        }
        /// <summary>
        /// Adds a custom headers to the protected member sortedlist responseHeaders
        /// </summary>
        /// <param name="name">The name of the header</param>
        /// <param name="value">The value of the header</param>
        protected void AddResHeader(string name, string value)
        {
            responseHeaders.Add(name, value);
        }
        /// <summary>
        /// Sends the network request and collects the response body and response headers
        /// </summary>
        /// <param name="bReturnResponse">True to hand the open response object back in the result instead of closing it</param>
        /// <param name="bReadResponseOnError">True to read the response body, on success as well as on error</param>
        /// <returns>The result of the request</returns>
        protected IO_Result Process(bool bReturnResponse = false, bool bReadResponseOnError = true)
        {
            // Cleared first so headers from an earlier response never mix with this one; headers
            // and data are not reset, so calling Process again resends the same headers and body.
            responseHeaders.Clear();

            // An empty URI or verb throws before any request is created.
            if (uri == "")
            {
                throw new Exception("Invalid URI");
            }
            if (verb == "")
            {
                throw new Exception("Invalid Verb");
            }

            mWebReq = CreateWebRequest(uri);
            // Infinite disables the timeout, so GetRequestStream and GetResponse wait indefinitely.
            mWebReq.Timeout = System.Threading.Timeout.Infinite;
            mWebReq.Method = verb;

            WebHeaderCollection webHeaders = mWebReq.Headers;
            foreach (string key in headers.Keys)
            {
                // Content-Type and Content-Length must go through their HttpWebRequest properties
                // because Headers.Add rejects them as restricted headers; the cases match only
                // these exact spellings, so any other spelling goes to Headers.Add.
                switch (key)
                {
                    // .NET has a quirk to handle these 2 differently..
                    case "Content-Type":
                        mWebReq.ContentType = headers[key];
                        break;
                    case "Content-Length":
                        // Convert.ToInt32 throws FormatException for non-numeric text and
                        // OverflowException above Int32.MaxValue, for example "3000000000".
                        mWebReq.ContentLength = Convert.ToInt32(headers[key]);
                        break;
                    default:
                        webHeaders.Add(key, headers[key]);
                        break;
                }
            }
            // The request stream is opened only when there is a body, so a request with no data
            // sends none.
            if (data.Count > 0)
            {
                using (Stream stream = mWebReq.GetRequestStream())
                {
                    stream.Write(data.ToArray(), 0, data.Count);
                    stream.Flush();
                }
            }

            WebResponse response = null;
            try
            {
                response = mWebReq.GetResponse();
                string result = "";

                // When the flag is false, result stays empty and the body stream is left unread.
                if (bReadResponseOnError == true)
                {
                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    result = sr.ReadToEnd();
                    sr.Close();
                }
                
                // The response object goes into the result only when bReturnResponse is true;
                // otherwise the finally block closes it.
                return (bReturnResponse) ? new IO_Result(IO_Result.IO_ResultState.SUCCESS, result, response) : new IO_Result(IO_Result.IO_ResultState.SUCCESS, result);
            }
            catch (WebException e)
            {
                // A connection failure has no server response, so it propagates to the caller
                // instead of becoming a FAILURE result.
                if (e.Status == WebExceptionStatus.ConnectFailure)
                {
                    throw e;
                }
                // Protocol errors such as a 4xx or 5xx status carry the server's response here;
                // other failures may give null, which leaves sMessage empty.
                response = e.Response;
                string sMessage = string.Empty;
                if (bReadResponseOnError == true && response != null)
                {
                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    sMessage = sr.ReadToEnd();
                    sr.Close();
                }
                return (bReturnResponse) ? new IO_Result(IO_Result.IO_ResultState.FAILURE, sMessage, e, response) : new IO_Result(IO_Result.IO_ResultState.FAILURE, sMessage, e);
            }
            finally
            {
                // Runs after either return value is built, so responseHeaders is filled before the
                // caller sees the result; it stays empty when a connection failure was rethrown,
                // because response is still null then.
                if (response != null)
                {
                    for (int i = 0; i < response.Headers.Count; i++)
                    {
                        // Skips a name that is already present, since SortedList.Add would throw
                        // on a duplicate key.
                        if (responseHeaders.Keys.Contains(response.Headers.Keys[i]) == false)
                        {
                            responseHeaders.Add(response.Headers.Keys[i], response.Headers[i]);
                        }
                    }

                    // A response handed back to the caller stays open, and the caller then owns
                    // closing it.
                    if (bReturnResponse == false)
                    {
                        response.Close();
                    }
                }
            }
        }
    }
}
