/*
 * Builds a multipart/form-data body in memory from a dictionary of fields and POSTs it with
 * HttpWebRequest. Values of type FileParameter become file parts; every other value is written as
 * text. The whole body is built before the request is opened, so its exact length can be sent in
 * advance. The caller receives the response and must dispose it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SharedUtils
{
    /// <summary>Envio de um formulário multipart/form-data por HTTP POST (campos de texto e arquivos).</summary>
    public static class FormUpload
    {
        /// <summary>
        /// This static field hides the Encoding type inside the class, so Escrever's
        /// Encoding.GetBytes writes UTF-8 bytes, which carry no BOM.
        /// </summary>
        private static readonly Encoding Encoding = Encoding.UTF8;

        public class FileParameter
        {
            public byte[] File { get; set; }
            public string FileName { get; set; }
            public string ContentType { get; set; }

            public FileParameter(byte[] file, string fileName, string contentType)
            {
                File = file;
                FileName = fileName;
                ContentType = contentType;
            }
        }

        /// <summary>
        /// Posta os parâmetros (FileParameter como arquivo, os demais como campo de texto) e devolve a
        /// resposta do servidor.
        /// </summary>
        public static HttpWebResponse MultipartFormDataPost(string postUrl, string userAgent, Dictionary<string, object> postParameters)
        {
            // The random 32-character hex Guid makes a clash with text or file content unlikely.
            var boundary = "----------" + Guid.NewGuid().ToString("N");
            var dados = GetMultipartFormData(postParameters, boundary);

            var request = (HttpWebRequest)WebRequest.Create(postUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = userAgent;
            // A new cookie container on each call captures cookies from this response only;
            // nothing carries over between calls.
            request.CookieContainer = new CookieContainer();
            // The length is set before the stream is opened, and the exact byte count of the
            // finished body is sent.
            request.ContentLength = dados.Length;

            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(dados, 0, dados.Length);
            }

            // Non-success HTTP statuses surface as a WebException from GetResponse, not as a
            // returned response.
            return (HttpWebResponse)request.GetResponse();
        }

        private static byte[] GetMultipartFormData(Dictionary<string, object> postParameters, string boundary)
        {
            using (var formData = new MemoryStream())
            {
                var primeiro = true;
                foreach (var param in postParameters)
                {
                    // The CRLF before each part after the first ends the previous part's content.
                    // With fields a="1" and b="2" and boundary B, the body is --B, headers, 1,
                    // CRLF, --B, headers, 2, then CRLF --B-- CRLF.
                    if (!primeiro)
                        Escrever(formData, "\r\n");
                    primeiro = false;

                    var arquivo = param.Value as FileParameter;
                    if (arquivo != null)
                    {
                        Escrever(formData, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                            boundary, param.Key, arquivo.FileName ?? param.Key, arquivo.ContentType ?? "application/octet-stream"));
                        formData.Write(arquivo.File, 0, arquivo.File.Length);
                    }
                    else
                    {
                        // The value is written through string.Format, so a null becomes an empty
                        // text and other objects use their ToString.
                        Escrever(formData, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}",
                            boundary, param.Key, param.Value));
                    }
                }

                Escrever(formData, "\r\n--" + boundary + "--\r\n");
                return formData.ToArray();
            }
        }

        private static void Escrever(Stream stream, string texto)
        {
            var bytes = Encoding.GetBytes(texto);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
