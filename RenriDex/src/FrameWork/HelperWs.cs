using System;
using System.Net;
using System.IO;
using System.Xml;

namespace RenriDex.FrameWork
{

    /// <summary>
    /// Help utility functions for calling Web Services.
    /// </summary>
    public class HelperWs
    {
        /// <summary>
        /// Call a webservice.
        /// </summary>
        /// <param name="url">Webservice URL.</param>
        /// <param name="action">Webservice action.</param>
        /// <param name="header">Soap envelope header.</param>
        /// <param name="message">Webservice body.</param>
        /// <param name="headerTail">Soap envelope tail.</param>
        /// <returns>Result of the webservice execution.</returns>
        public static string CallWebService(string url, string action,
            string header, string message, string headerTail)
        {
            // The three parts are concatenated and parsed as one document, so header and tail must
            // together form a well-formed envelope around the message; malformed XML throws here
            // before any network call is made.
            XmlDocument soapEnvelopeXml = CreateSoapEnvelope(header, message,
                headerTail);

            // Cria um request object
            HttpWebRequest webRequest = CreateWebRequest(url, action);

            // Inseri o Soap envelope no request object
            InsertSoapEnvelopeIntoWebRequest(soapEnvelopeXml, webRequest);

            // Inicia uma chamada assincrona do Webservice
            IAsyncResult asyncResult = webRequest.BeginGetResponse(null, null);

            // Suspende a execução atual até que a chamada termine
            if (!asyncResult.AsyncWaitHandle.WaitOne(webRequest.Timeout))
            {
                webRequest.Abort();
            }

            // Pega o resultado da chamada do Webservice
            string soapResult;

            // Fecha os Stream automaticamente
            using (WebResponse webResponse = webRequest.EndGetResponse(asyncResult))
            {
                // Fecha os Stream automaticamente
                using (StreamReader rd = new
                StreamReader(webResponse.GetResponseStream()))
                {
                    // The whole reply is read into memory as text, with no size limit, and
                    // returned unparsed, including any SOAP fault body.
                    soapResult = rd.ReadToEnd();
                }
            }

            // An HTTP error status makes EndGetResponse throw a WebException, so a fault reply
            // never reaches this line as a returned string.
            return soapResult;
        }

        /// <summary>
        /// Create a web request to call a webservice.
        /// </summary>
        /// <param name="url">Webservice URL.</param>
        /// <param name="action">Webservice action.</param>
        /// <returns>The created web request.</returns>
        private static HttpWebRequest CreateWebRequest(string url, string action)
        {
            // The cast fails for non-HTTP schemes, since WebRequest.Create returns a different
            // request type for them.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            // The action string is sent verbatim; SOAP 1.1 services commonly expect it quoted, so
            // callers supply the quotes if needed.
            webRequest.Headers.Add("SOAPAction", action);
            webRequest.ContentType = "text/xml;charset=\"utf-8\"";
            webRequest.Accept = "text/xml";
            webRequest.Method = "POST";
            return webRequest;
        }

        /// <summary>
        /// Create a soap envelope.
        /// </summary>
        /// <param name="header">Soap header.</param>
        /// <param name="message">Soap message.</param>
        /// <param name="tail">Soap tail.</param>
        /// <returns>Soap envelope XML.</returns>
        private static XmlDocument CreateSoapEnvelope(string header,
            string message, string tail)
        {
            // The envelope is parsed rather than written as raw text, which validates it and lets
            // Save emit it with its own encoding declaration.
            XmlDocument soapEnvelopeDocument = new XmlDocument();
            soapEnvelopeDocument.LoadXml(header + message + tail);
            return soapEnvelopeDocument;
        }

        /// <summary>
        /// Insert the soap envelope in the web request to call the webservice.
        /// </summary>
        /// <param name="soapEnvelopeXml">Soap Envelope.</param>
        /// <param name="webRequest">Web request.</param>
        private static void InsertSoapEnvelopeIntoWebRequest(XmlDocument
        soapEnvelopeXml, HttpWebRequest webRequest)
        {
            // Fecha os Stream automaticamente
            using (Stream stream = webRequest.GetRequestStream())
            {
                // Disposing the stream ends the request body; it must be closed before
                // BeginGetResponse, or the request cannot be sent.
                soapEnvelopeXml.Save(stream);
            }
        }
    }
}
