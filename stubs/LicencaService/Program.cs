// Stand-in for the vendor's licence-management SOAP service (GerenciamentoLicencasService.ValidarLicenca, called by RenriDex's ProcessarLicencaEasy): it never issues a licence.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace LicencaService
{
    internal static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tempuri = "http://tempuri.org/";

        /// <summary>
        /// Usage: LicencaService.exe [porta] (default 8096). Listens on http://127.0.0.1:porta/ until stopped.
        /// </summary>
        private static int Main(string[] args)
        {
            var porta = args.Length > 0 ? int.Parse(args[0]) : 8096;
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", porta));
            listener.Start();
            Console.WriteLine("LicencaService (stand-in) ouvindo em http://127.0.0.1:{0}/", porta);

            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                    Responder(ctx);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        private static void Responder(HttpListenerContext ctx)
        {
            string corpo;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                corpo = reader.ReadToEnd();

            XElement operacao = null;
            try
            {
                operacao = XDocument.Parse(corpo).Descendants(Soap + "Body").Elements().FirstOrDefault();
            }
            catch (Exception)
            {
            }

            if (operacao == null || operacao.Name != Tempuri + "ValidarLicenca")
            {
                Escrever(ctx, 500, new XElement(Soap + "Fault",
                    new XElement("faultcode", "s:Client"),
                    new XElement("faultstring", "Operação não suportada.")));
                return;
            }

            // The licence is always refused: the reply carries no licence, so nothing is written
            // to the licences folder and the caller's licence check fails.
            var cnpj = (string)operacao.Element(Tempuri + "cnpj");
            Console.WriteLine("ValidarLicenca recusada para o CNPJ [{0}].", cnpj);
            Escrever(ctx, 200, new XElement(Tempuri + "ValidarLicencaResponse",
                new XElement(Tempuri + "ValidarLicencaResult")));
        }

        private static void Escrever(HttpListenerContext ctx, int status, XElement conteudo)
        {
            var envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
                new XElement(Soap + "Body", conteudo)));
            var bytes = Encoding.UTF8.GetBytes(envelope.Declaration + envelope.ToString(SaveOptions.DisableFormatting));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
