// Stand-in for the vendor's billing web API, which can't be had here: a small HTTP server on 127.0.0.1 that
// answers api/pessoas/ListarPorCNPJ/?cnpj= and api/boleto/Listar/?cnpj= as unpaid: every customer is
// registered and active, with overdue bills. Only a test's own call may set anything else (the fields below).
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ApiFornecedor
{
    public class ServidorApiFornecedor : IDisposable
    {
        public bool ClienteCadastrado = true;
        public bool ClienteAtivo = true;
        public bool ErroSite = false;

        private readonly HttpListener listener = new HttpListener();

        public ServidorApiFornecedor(int porta)
        {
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

                string caminho = contexto.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                string cnpj = contexto.Request.QueryString["cnpj"] ?? string.Empty;
                object resposta;
                if (caminho == "/api/pessoas/listarporcnpj")
                    resposta = !ClienteCadastrado ? null : new { Ativo = ClienteAtivo && !ErroSite, erroSite = ErroSite };
                else if (caminho == "/api/boleto/listar")
                    resposta = ClienteCadastrado ? BoletosVencidos(cnpj) : new List<object>();
                else
                {
                    contexto.Response.StatusCode = caminho.Length == 0 ? 200 : 404;
                    contexto.Response.Close();
                    continue;
                }

                byte[] corpo = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resposta));
                contexto.Response.ContentType = "application/json; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        private static List<object> BoletosVencidos(string cnpj)
        {
            DateTime hoje = DateTime.Today;
            List<object> boletos = new List<object>();
            for (int i = 1; i <= 2; i++)
            {
                DateTime vencimento = hoje.AddMonths(-i).AddDays(10 - hoje.Day);
                boletos.Add(new
                {
                    IDBoleto = i,
                    IDBoletoCript = Convert.ToBase64String(Encoding.UTF8.GetBytes(cnpj + "-" + i)),
                    VencInicial = vencimento,
                    VencAtual = vencimento,
                    Valor = 150.00m * i,
                    TravaSistema = i == 2,
                    Descricao = "Mensalidade " + vencimento.ToString("MM/yyyy"),
                    TravarDias = 10
                });
            }
            return boletos;
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 18080;
            using (new ServidorApiFornecedor(porta))
            {
                Console.WriteLine("API do fornecedor (stand-in) em http://127.0.0.1:" + porta + "/ — Ctrl+C para sair");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
