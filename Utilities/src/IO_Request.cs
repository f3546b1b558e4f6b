/*
 * The IO_Layer for one plain request: a URI, a verb and, when given, a JSON body.
 */
namespace Utilities
{
    /// <summary>
    /// One request to a server, sent by IO_Layer.Process
    /// </summary>
    public class IO_Request : IO_Layer
    {
        public IO_Request(string uri, string verb, string jsonBody = null)
            : base(uri, verb)
        {
            if (jsonBody != null)
            {
                AddHeader("Content-Type", "application/json");
                AddData(jsonBody);
            }
        }

        /// <summary>
        /// Sends the request; the flags are those of IO_Layer.Process
        /// </summary>
        public IO_Result Send(bool bReturnResponse, bool bReadResponseOnError)
        {
            return Process(bReturnResponse, bReadResponseOnError);
        }
    }
}
