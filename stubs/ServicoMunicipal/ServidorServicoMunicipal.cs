// Stand-in for the municipalities' NFS-e web services, which can't be had here: a small HTTP server on
// 127.0.0.1 (port given on the command line, 8095 by default, the one config/Municipio.config names),
// one path per provider (http://127.0.0.1:8095/GinfesV30, .../AbrasfV201, ...). It answers the SOAP
// operations that RenriDex's generated proxies call, with their element names and namespaces, and a
// plain GET (TestarComunicacaoWS). The work is done for real in one in-memory store (Armazem.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class ServidorServicoMunicipal : IDisposable
    {
        public const int PortaPadrao = 8095;

        public readonly Armazem Armazem = new Armazem();
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Provedor> provedores = new Dictionary<string, Provedor>(StringComparer.OrdinalIgnoreCase);

        public ServidorServicoMunicipal(int porta)
        {
            foreach (var p in Provedor.Todos(Armazem))
                provedores[p.Nome] = p;
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            listener.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        private void Atender()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Responder(contexto));
            }
        }

        private void Responder(HttpListenerContext contexto)
        {
            try
            {
                var segmentos = contexto.Request.Url.AbsolutePath.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                Provedor provedor = null;
                if (segmentos.Length > 0)
                    provedores.TryGetValue(segmentos[0], out provedor);

                if (contexto.Request.HttpMethod != "POST")
                {
                    Escrever(contexto, provedor == null && segmentos.Length > 0 ? 404 : 200, "text/plain",
                        provedor == null ? "Servico municipal (stand-in)" : "Servico " + provedor.Nome + " (stand-in) no ar");
                    return;
                }
                if (provedor == null)
                {
                    Escrever(contexto, 404, "text/plain", "Provedor desconhecido");
                    return;
                }

                string corpo;
                using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                    corpo = leitor.ReadToEnd();

                var chamada = ChamadaSoap.Ler(corpo, contexto.Request.Headers["SOAPAction"], contexto.Request.ContentType,
                    string.Join("/", segmentos.Skip(1)));
                XElement resposta;
                try
                {
                    resposta = provedor.Atender(chamada);
                }
                catch (Exception ex)
                {
                    Escrever(contexto, 500, chamada.ContentType, chamada.Falha(ex.Message));
                    return;
                }
                if (resposta == null)
                {
                    Escrever(contexto, 500, chamada.ContentType, chamada.Falha("Operação não suportada: " + chamada.Operacao));
                    return;
                }
                Escrever(contexto, 200, chamada.ContentType, chamada.Envelope(resposta));
            }
            catch (Exception ex)
            {
                try { Escrever(contexto, 500, "text/plain", ex.Message); } catch { }
            }
        }

        private static void Escrever(HttpListenerContext contexto, int status, string tipo, string texto)
        {
            var bytes = Encoding.UTF8.GetBytes(texto);
            contexto.Response.StatusCode = status;
            contexto.Response.ContentType = tipo;
            contexto.Response.ContentLength64 = bytes.Length;
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : PortaPadrao;
            using (new ServidorServicoMunicipal(porta))
            {
                Console.WriteLine("Serviço municipal de NFS-e (stand-in) em http://127.0.0.1:" + porta + "/<Provedor> — Ctrl+C para sair");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    /// <summary>One SOAP request: its operation element, its parameters, and how to answer it.</summary>
    public class ChamadaSoap
    {
        public const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";

        public string Acao;
        public string Caminho;
        public XNamespace SoapNs;
        public string ContentType;
        /// <summary>The first element of the Body.</summary>
        public XElement Elemento;
        public XElement Cabecalho;

        /// <summary>The operation: the SOAPAction's last part, else the body element's local name (less "Request").</summary>
        public string Operacao
        {
            get
            {
                var acao = (Acao ?? "").Trim('"', ' ');
                if (acao.Length > 0)
                {
                    var nome = acao.Substring(acao.LastIndexOfAny(new[] { '/', '#', ':' }) + 1);
                    if (nome.Length > 0 && !nome.Contains("."))
                        return nome;
                }
                var local = Elemento == null ? "" : Elemento.Name.LocalName;
                return local.EndsWith("Request") ? local.Substring(0, local.Length - "Request".Length) : local;
            }
        }

        public static ChamadaSoap Ler(string corpo, string acao, string contentType, string caminho)
        {
            var doc = XDocument.Parse(corpo);
            var envelope = doc.Root;
            var body = envelope.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
            var chamada = new ChamadaSoap
            {
                Acao = acao,
                Caminho = caminho,
                SoapNs = envelope.Name.Namespace,
                Elemento = body == null ? null : body.Elements().FirstOrDefault(),
                Cabecalho = envelope.Elements().FirstOrDefault(e => e.Name.LocalName == "Header")
            };
            chamada.ContentType = chamada.SoapNs == Soap12 ? "application/soap+xml; charset=utf-8" : "text/xml; charset=utf-8";
            if (chamada.SoapNs == Soap12 && string.IsNullOrEmpty(acao) && contentType != null)
            {
                var i = contentType.IndexOf("action=", StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                    chamada.Acao = contentType.Substring(i + 7).Split(';')[0].Trim('"');
            }
            return chamada;
        }

        /// <summary>The text of a parameter (a child of the operation element) by local name, or null.</summary>
        public string Parametro(string nome)
        {
            var e = Elemento == null ? null : Elemento.Descendants().FirstOrDefault(x => x.Name.LocalName == nome);
            return e == null ? null : e.Value;
        }

        /// <summary>The XML message the client sent: the first parameter whose text is an XML document, or an element child.</summary>
        public XElement Mensagem(params string[] nomes)
        {
            if (Elemento == null)
                return null;
            if (Elemento.Name.LocalName.EndsWith("Envio"))
                return Elemento;
            IEnumerable<XElement> candidatos = Elemento.Elements();
            if (nomes.Length > 0)
                candidatos = candidatos.Where(e => nomes.Contains(e.Name.LocalName)).Concat(candidatos.Where(e => !nomes.Contains(e.Name.LocalName)));
            foreach (var parametro in candidatos)
            {
                if (parametro.HasElements)
                    return parametro;
                var texto = parametro.Value.Trim();
                if (texto.StartsWith("<"))
                {
                    var xml = Xml.Ler(texto);
                    if (xml != null && !Cabecalhos.Contains(xml.Name.LocalName))
                        return xml;
                }
            }
            return Elemento.HasElements && Elemento.Elements().All(e => e.HasElements) ? Elemento : null;
        }

        private static readonly string[] Cabecalhos = { "cabecalho", "Cabecalho", "cabecalhoNfse" };

        public string Envelope(XElement conteudo)
        {
            var env = new XElement(SoapNs + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapNs.NamespaceName),
                new XElement(SoapNs + "Body", conteudo));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + env.ToString(SaveOptions.DisableFormatting);
        }

        public string Falha(string mensagem)
        {
            XElement falha = SoapNs == Soap12
                ? new XElement(SoapNs + "Fault",
                    new XElement(SoapNs + "Code", new XElement(SoapNs + "Value", "soap:Receiver")),
                    new XElement(SoapNs + "Reason", new XElement(SoapNs + "Text", new XAttribute(XNamespace.Xml + "lang", "pt-BR"), mensagem)))
                : new XElement(SoapNs + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", mensagem));
            return Envelope(falha);
        }
    }

    public static class Xml
    {
        public static XElement Ler(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return null;
            try { return XElement.Parse(texto.Trim()); }
            catch (System.Xml.XmlException) { return null; }
        }

        /// <summary>First descendant (or self) with this local name, whatever its namespace.</summary>
        public static XElement Achar(this XElement e, string nome)
        {
            if (e == null) return null;
            if (e.Name.LocalName == nome) return e;
            return e.Descendants().FirstOrDefault(x => x.Name.LocalName == nome);
        }

        public static string Texto(this XElement e, string nome)
        {
            var x = Achar(e, nome);
            return x == null ? null : x.Value.Trim();
        }

        /// <summary>Text at this path below e ("A/B/C": each part the first descendant with that local name), or null.</summary>
        public static string Caminho(this XElement e, string caminho)
        {
            var atual = e;
            foreach (var parte in caminho.Split('/'))
            {
                atual = atual == null ? null : atual.Descendants().FirstOrDefault(x => x.Name.LocalName == parte);
            }
            return atual == null ? null : atual.Value.Trim();
        }

        /// <summary>A copy of e with every element moved into ns (the XML signature keeps its own).</summary>
        public static XElement NoNamespace(XElement e, XNamespace ns)
        {
            if (e.Name.NamespaceName == "http://www.w3.org/2000/09/xmldsig#")
                return new XElement(e);
            return new XElement(ns + e.Name.LocalName,
                e.Attributes().Where(a => !a.IsNamespaceDeclaration),
                e.Nodes().Select(n => n is XElement ? (object)NoNamespace((XElement)n, ns) : n is XText ? new XText(((XText)n).Value) : null));
        }

        public static string DataHora(DateTime d) { return d.ToString("yyyy-MM-dd'T'HH:mm:ss"); }
        public static string Data(DateTime d) { return d.ToString("yyyy-MM-dd"); }
    }
}
