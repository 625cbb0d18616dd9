using System.Collections;
using System.Net;

namespace Zallelia.Dbtool.Client
{
    /// <summary>
    /// Waits for the response of a web request without blocking the frame.
    /// </summary>
    public class JsonWebAsync
    {
        public RequestState requestState;

        /// Leaves the response in requestState.webResponse, or leaves that null with errorMessage
        /// set when the request fails.
        public IEnumerator GetResponse(HttpWebRequest request)
        {
            requestState = new RequestState();
            requestState.webRequest = request;

            var asyncResult = request.BeginGetResponse(null, null);

            while (!asyncResult.IsCompleted)
            {
                yield return null;
            }

            try
            {
                requestState.webResponse = (HttpWebResponse)request.EndGetResponse(asyncResult);
            }
            catch (WebException ex)
            {
                requestState.errorMessage = ex.Message;
            }
        }
    }
}
