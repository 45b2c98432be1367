/*
 * Issues asynchronous HTTP GET requests for an ad file or a beacon URL and records the outcome on
 * the SomaAd object passed in. GetFile and GetBeacon clear the three error fields, start the
 * request, and pass a RequestState carrying the request and the SomaAd to the matching callback.
 * ResponseReceived copies the content type and response stream onto the SomaAd, raises
 * NewFileAvailable so subscribers can read them, and then closes the response and stream.
 * BeaconResponseReceived only completes the request and closes the response. Exceptions caught
 * along these paths are reported as text in the SomaAd error fields rather than rethrown.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Threading;
using Microsoft.Phone.Shell;

namespace Wombat.SOMAWP7
{
    internal class DataAccess
    {
        /// <summary>
        /// Handlers take no arguments, so subscribers must read results and errors from the SomaAd
        /// they passed to GetFile.
        /// </summary>
        public delegate void OnFileAvailable();
        /// <summary>
        /// Raised on the callback thread once a GetFile request completes, whether it succeeded or
        /// failed.
        /// </summary>
        public event OnFileAvailable NewFileAvailable;

        /// <summary>
        /// Travels through BeginGetResponse as the async state, so the callback can finish the
        /// right request and knows which SomaAd to write to.
        /// </summary>
        public class RequestState
        {
            public HttpWebRequest httpRequest;
            public Stream responseStream;
            public SomaAd somaAd;

            public RequestState()
            {
                httpRequest = null;
                responseStream = null;
                somaAd = null;
            }
        }

        /// <summary>
        /// *****NON-UI-THREAD******
        /// </summary>
        /// <param name="fileUrl">Url for file access command</param>
        /// <param name="somaAd">object with SomaAd protocol data</param>
        public void GetFile(string fileUrl, SomaAd somaAd)
        {
            // Clearing all three fields first means any message left afterwards belongs to this
            // request, not an earlier one.
            somaAd.errorMessage1 = "";
            somaAd.errorMessage2 = "";
            somaAd.errorMessage3 = "";

            // A null or empty URL skips the request entirely, so no callback runs and
            // NewFileAvailable is not raised for this call.
            if ((fileUrl != null) && (fileUrl != ""))
            {
                try
                {
                    HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(fileUrl);
                    httpRequest.UseDefaultCredentials = true;
                    httpRequest.Method = "Get";
                    httpRequest.UserAgent = Globals.userAgent;

                    // Returns at once; the response is handled later in ResponseReceived, so an
                    // empty errorMessage1 after GetFile only means the request was started.
                    httpRequest.BeginGetResponse(ResponseReceived, new RequestState() { httpRequest = httpRequest, somaAd = somaAd });
                }
                catch (WebException we)
                {
                    somaAd.errorMessage2 = "Get File Failed";
                    // A timeout, or a failure with no server response, reports the exception
                    // message and status; otherwise the status code and description from the
                    // server's response are reported.
                    if ((we.Status.ToString() == "Timeout") || (we.Response == null))
                    {
                        somaAd.errorMessage1 = we.Message;
                        somaAd.errorMessage3 = we.Status.ToString();
                    }
                    else
                    {
                        HttpWebResponse response = (HttpWebResponse)we.Response;
                        somaAd.errorMessage3 = response.StatusDescription;
                        somaAd.errorMessage1 = response.StatusCode.ToString();
                    }
                }
                catch (IOException ioe)
                {
                    somaAd.errorMessage1 = ioe.Message;
                }
                catch (SystemException se)
                {
                    somaAd.errorMessage1 = se.Message;
                }
                catch (Exception ex)
                {
                    somaAd.errorMessage1 = ex.Message;
                }
            }
            else
            {
                somaAd.errorMessage1 = "No fileUrl specified";
            }
        }
        // *****NON-UI-THREAD******
        //
        protected void ResponseReceived(IAsyncResult ar)
        {
            // Declared outside the try so the catch blocks and the cleanup after them can reach
            // these values.
            SomaAd somaAd = null;
            HttpWebResponse httpResponse = null;
            Stream responseStream = null;

            try
            {
                /// Extract the RequestState state object that we passed
                /// in the call to BeginGetResponse
                RequestState requestState = (RequestState)ar.AsyncState;
                somaAd = requestState.somaAd;
                HttpWebRequest httpRequest = requestState.httpRequest;

                // EndGetResponse throws WebException for network failures and error statuses, and
                // the catch blocks below turn that into error fields.
                httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(ar);
                if (httpResponse == null)
                {
                    somaAd.errorMessage2 = "httpResponse Failed";
                    somaAd.errorMessage1 = "httpResponse null";
                }   

                HttpStatusCode status = httpResponse.StatusCode;
                // A non-OK status is recorded, but execution continues and the stream is still
                // handed to the SomaAd.
                if (status != System.Net.HttpStatusCode.OK)
                {
                    somaAd.errorMessage2 = "httpResponse Failed";
                    somaAd.errorMessage1 = status.ToString();
                }

                somaAd.returnContentType = httpResponse.ContentType;
                responseStream =  httpResponse.GetResponseStream();
                // The stream is shared with the SomaAd so NewFileAvailable handlers can read the
                // body before it is closed below.
                somaAd.returnStream = responseStream;
            }
            catch (WebException we)
            {
                somaAd.errorMessage2 = "Get File Failed";
                if ((we.Status.ToString() == "Timeout") || (we.Response == null))
                {
                    somaAd.errorMessage1 = we.Message;
                    somaAd.errorMessage3 = we.Status.ToString();
                }
                else
                {
                    HttpWebResponse response = (HttpWebResponse)we.Response;
                    somaAd.errorMessage3 = response.StatusDescription;
                    somaAd.errorMessage1 = response.StatusCode.ToString();
                    // The error response is closed here because the cleanup at the end only
                    // handles the response obtained in the try block.
                    response.Close();
                }
            }
            catch (IOException ioe)
            {
                somaAd.errorMessage1 = "IO Exception during communications";
                somaAd.errorMessage3 = ioe.Message;
            }
            catch (SystemException se)
            {
                somaAd.errorMessage1 = "System Exception during communications";
                somaAd.errorMessage3 = se.Message;
            }
            catch (Exception ex)
            {
                somaAd.errorMessage1 = "Exception during communications";
                somaAd.errorMessage3 = ex.Message;
            }

            /// Trigger the event
            if (NewFileAvailable != null)
            {
                // Raised for both success and failure; handlers tell the cases apart by checking
                // the error fields.
                NewFileAvailable();
            }

            /// error exits
            if (httpResponse != null)
            {
                // Cleanup runs after the event so the stream stays readable while handlers run;
                // afterwards the SomaAd's returnStream refers to a closed stream.
                httpResponse.Close();
                httpResponse.Dispose();
            }

            if (responseStream != null)
            {
                responseStream.Close();
                responseStream.Dispose();
            }
        }

        /// <summary>
        /// *****NON-UI-THREAD******
        /// </summary>
        /// <param name="beaconUrl">Url for file access command</param>
        /// <param name="somaAd">object with SomaAd protocol data</param>
        public void GetBeacon(string beaconUrl, SomaAd somaAd)
        {
            somaAd.errorMessage1 = "";
            somaAd.errorMessage2 = "";
            somaAd.errorMessage3 = "";

            if ((beaconUrl != null) && (beaconUrl != ""))
            {
                try
                {
                    HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(beaconUrl);
                    httpRequest.UseDefaultCredentials = true;
                    httpRequest.Method = "Get";
                    httpRequest.UserAgent = Globals.userAgent;


                    // Beacon responses go to BeaconResponseReceived, which reads no body and
                    // raises no event.
                    httpRequest.BeginGetResponse(BeaconResponseReceived, new RequestState() { httpRequest = httpRequest, somaAd = somaAd });
                }
                catch (WebException we)
                {
                    somaAd.errorMessage2 = "Get File Failed";
                    if ((we.Status.ToString() == "Timeout") || (we.Response == null))
                    {
                        somaAd.errorMessage1 = we.Message;
                        somaAd.errorMessage3 = we.Status.ToString();
                    }
                    else
                    {
                        HttpWebResponse response = (HttpWebResponse)we.Response;
                        somaAd.errorMessage3 = response.StatusDescription;
                        somaAd.errorMessage1 = response.StatusCode.ToString();
                    }
                }
                catch (Exception ex)
                {
                    somaAd.errorMessage1 = ex.Message;
                }
            }
            else
            {
                somaAd.errorMessage1 = "No fileUrl specified";
            }
        }
        // *****NON-UI-THREAD******
        //
        protected void BeaconResponseReceived(IAsyncResult ar)
        {
            /// Extract the RequestState state object that we passed
            /// in the call to BeginGetResponse
            RequestState requestState = (RequestState)ar.AsyncState;
            // Read before the try so the catch blocks can record errors on this SomaAd.
            SomaAd somaAd = requestState.somaAd;
            HttpWebResponse httpResponse = null;

            try
            {
                HttpWebRequest httpRequest = requestState.httpRequest;
                // For a beacon only completing the request matters; the response content is never
                // read.
                httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(ar);
            }
            catch (WebException we)
            {
                somaAd.errorMessage2 = "Get File Failed";
                if ((we.Status.ToString() == "Timeout") || (we.Response == null))
                {
                    somaAd.errorMessage1 = we.Message;
                    somaAd.errorMessage3 = we.Status.ToString();
                }
                else
                {
                    HttpWebResponse response = (HttpWebResponse)we.Response;
                    somaAd.errorMessage3 = response.StatusDescription;
                    somaAd.errorMessage1 = response.StatusCode.ToString();
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                somaAd.errorMessage1 = ex.Message;
            }

            /// error exits
            if (httpResponse != null)
            {
                httpResponse.Close();
            }
        }
    }
}
