/*
 * Asks a remote web API whether a customer, identified by a document number, is registered and
 * active, and turns the customer's overdue boletos into Parcela items. PendenciaFinanceira's
 * constructor drives the whole sequence. It calls ListarPessoaPorCNPJ first and stops on a
 * reported site error or an inactive customer. Only then does it call ListarBoletoVencido and map
 * each boleto. Both HTTP calls return null when there is no internet connection. Callers read the
 * outcome through properties after construction, and any exception sets only the error flag.
 */
namespace GENOMA.Licenca
{
    using Auxiliar;
    using DevExpress.XtraEditors;
    using GENOMA.DAL;
    using Modelos;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Net.Http;
    using System.Windows.Forms;

    public class Parcela
    {
        public int CodigoParcela { get; set; }

        public int NumeroParcela { get; set; }

        public DateTime VencimentoOriginal { get; set; }

        public DateTime Vencimento { get; set; }

        public decimal Valor { get; set; }

        public bool BloqueiaSistema { get; set; }

        public string Historico { get; set; }

        public string Chave { get; set; }
    }

    public class PendenciaFinanceira
    {
        /// <summary>
        /// Holds the converted form of the constructor argument, which both API calls receive.
        /// </summary>
        private readonly string CPFCNPJ = string.Empty;
        private readonly bool cliente_cadastrado = false;
        private readonly bool cliente_inativo = false;
        private readonly bool erro_site = false;
        private readonly List<Parcela> listaParcelas = new List<Parcela>();

        public PendenciaFinanceira(string cpfcnpj)
        {
            try
            {
                ClienteBoleto clienteBol = new ClienteBoleto();
                CPFCNPJ = Converter.toSoLetrasNumeros(cpfcnpj);

                Clientes pesss = clienteBol.ListarPessoaPorCNPJ(CPFCNPJ);

                // A null customer, from being offline or from a failed cloud fallback, leaves
                // every flag false and the list empty.
                if (pesss != null)
                {
                    erro_site = pesss.erroSite;
                    cliente_cadastrado = true;

                    if (erro_site)
                        return;

                    if(!pesss.Ativo)
                    {
                        cliente_inativo = true;
                        return;
                    }

                    IEnumerable<ClienteBoleto> listaBoleto = clienteBol.ListarBoletoVencido(CPFCNPJ);

                    if (listaBoleto == null)
                        return;

                    // ClienteTravaDias is overwritten for each boleto, so the last one wins. For
                    // example, TravarDias values of 5 then 10 leave 10.
                    listaBoleto.ToList().ForEach(item => 
                    {
                        this.ClienteTravaDias = item.TravarDias;
                        // The casts of VencInicial and VencAtual throw when either is null. The
                        // catch then sets the error flag, and any parcels already added stay in
                        // the list.
                        Parcela parc = new Parcela
                        {
                            CodigoParcela = item.IDBoleto,
                            NumeroParcela = 0,
                            VencimentoOriginal = (DateTime)item.VencInicial,
                            Vencimento = (DateTime)item.VencAtual,
                            Valor = (item.Valor),
                            BloqueiaSistema = item.TravaSistema,
                            Historico = item.Descricao,
                            Chave = "controle.fornecedor.example/Boleto/DownloadBoleto/?idboleto=" + item.IDBoletoCript
                        };

                        listaParcelas.Add(parc);
                    });
                }
            }
            catch
            {
                erro_site = true;
            }
        }

        /// <summary>
        /// Stays 0 when there are no boletos or the method returns early.
        /// </summary>
        public int ClienteTravaDias { get; set; }

        public bool ClienteCadastrado
        {
            get { return cliente_cadastrado; }
        }

        public bool ClienteInativo
        {
            get { return cliente_inativo; }
        }

        public bool Erro_Site
        {
            get { return erro_site; }
        }

        public List<Parcela> Parcelas
        {
            get { return listaParcelas; }
        }
    }

    /// <summary>
    /// Deserialized straight from the customer lookup response; erroSite is reported by the service
    /// itself.
    /// </summary>
    public class Clientes
    {
        public bool Ativo { get; set; }
        public bool erroSite { get; set; }      
    }

    public class ClienteBoleto
    {
        public int IDBoleto { get; set; }
        public string IDBoletoCript { get; set; }
        public int IDPessoa { get; set; }
        public int PessoaAtiva { get; set; }
        public int IDContrato { get; set; }
        public int IDContratoItem { get; set; }
        public int IDRemessa { get; set; }
        public int IDRetorno { get; set; }
        public string Razao { get; set; }
        public string Objeto { get; set; }
        public DateTime DataEmissao { get; set; }
        public DateTime? DataPagto { get; set; }
        public DateTime? VencAtual { get; set; }
        public DateTime? VencInicial { get; set; }
        public bool TravaSistema { get; set; }
        public string NossoNumero { get; set; }
        public string CodBarra { get; set; }
        public string Status { get; set; }
        public string Descricao { get; set; }
        public string Empresa { get; set; }
        public decimal Valor { get; set; }
        public decimal ValorPago { get; set; }
        public int NumBanco { get; set; }
        public int NumRetorno { get; set; }
        public decimal TarifaRetorno { get; set; }
        public string OcorrenciaRetorno { get; set; }
        public DateTime? DataRetorno { get; set; }
        public int Total { get; set; }
        public int QtdeEnviado { get; set; }
        public int QtdeParcela { get; set; }
        public int TravarDias { get; set; }

        /// <summary>
        /// Blocks on the HTTP task's Result, so the caller waits for the response. A JSON "null"
        /// body yields null, the same as being offline.
        /// </summary>
        public IEnumerable<ClienteBoleto> ListarBoletoVencido(string cnpj)
        {
            if(!Verificar.IsInternet(false))
                return null;

            using (var cliente = new HttpClient())
            {
                // The configured base must end with '/' because the path is appended directly to
                // it.
                var ur = (ConfigurationManager.AppSettings["ApiFornecedor"] ?? "http://api.fornecedor.example/") + "api/boleto/Listar/?cnpj=" + cnpj;
                var json = cliente.GetStringAsync(ur);
                return JsonConvert.DeserializeObject<IEnumerable<ClienteBoleto>>(json.Result);
            }
        }

        public Clientes ListarPessoaPorCNPJ(string cnpj)
        {
            if (!Verificar.IsInternet(false))
                return null;

            using (var cliente = new HttpClient())
            {
                var ur = (ConfigurationManager.AppSettings["ApiFornecedor"] ?? "http://api.fornecedor.example/") + "api/pessoas/ListarPorCNPJ/?cnpj=" + cnpj;
                var json = cliente.GetStringAsync(ur);
                Clientes pess = JsonConvert.DeserializeObject<Clientes>(json.Result);

                // When the API returns no customer, a true result from ConsultarPessoaCloud
                // substitutes an active customer with no error. Otherwise null is returned and the
                // constructor treats the customer as unregistered.
                if(pess == null)
                {
                    DALConfiguracoes dALConfiguracoes = new DALConfiguracoes();

                    if (dALConfiguracoes.ConsultarPessoaCloud())
                    {
                        pess = new Clientes
                        {
                            erroSite = false,
                            Ativo = true
                        };
                    }
                }

                return pess;
            }
        }
    }    
}
