/*
 * Sends, queries and cancels service notes through a SOAP web service chosen by the municipality
 * code passed in, and converts replies to text through ProtocoloSigCorp. The constructor reads an
 * Expect100Continue flag into a static field. Each service method passes that flag to
 * EasySslValidator.OverrideValidation before calling out and undoes it in a finally block. Sending
 * fills a request object from a parsed batch, querying writes its SOAP envelope by hand and cuts
 * the note or error block out of the raw reply, and cancelling uses the generated proxy. Failures
 * are caught, stored in the per-thread RetNfseEasy field and returned as its XML.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using log4net;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsSigCorp2;
using SharedUtils;
using Lote = RenriDex.Entidades.Generico.Lote;
using Util = RenriDex.FrameWork.Util;

namespace RenriDex.SigCorp
{
    internal class SigCorp : Implementacao
    {
        /// <summary>
        /// The field is static, so the value read by the most recently constructed instance applies
        /// to every instance on every thread.
        /// </summary>
        internal static bool SetExpect100Continue;

        public SigCorp(string codIbgeMunicipio)
        {
            using (ThreadContext.Stacks["NDC"].Push("SigCorp"))
            {
                // Sets only the constructing thread's culture to en-US. Parsing done later on this
                // same thread, such as DateTime.TryParse in InicilizarGenerico, follows that
                // culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");

                // A missing or non-boolean config value becomes false and is logged as an error;
                // construction does not fail.
                var success = Boolean.TryParse(SharedUtils.MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, SharedUtils.MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);
                if (!success)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error($@" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Opens a SOAP envelope and body in SOAP encoding style and declares the soap, tns, xsi
        /// and xsd prefixes. ConsultarLoteGenerico passes it, with _soapHeaderTail, around a
        /// hand-written body that relies on those prefixes.
        /// </summary>
        private static string _soapHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:sigiss_ws\" xmlns:types=\"urn:sigiss_ws/encodedTypes\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body soap:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">";
        private static string _soapHeaderTail = "</soap:Body></soap:Envelope>";

        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNota"))
            {
                ProjetoBase.Log.Debug($"Entrando no método SigCorp.GerarNota(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                var xmlEnvio = string.Empty;

                try
                {
                    // This call must stay paired with RestoreValidation in the finally block, so
                    // that the override ends with this call even on early returns and exceptions.
                    EasySslValidator.OverrideValidation(SigCorp.SetExpect100Continue);

                    Lote lote = null;
                    // On a parse failure, GerarGenerico fills the thread-static RetNfseEasy, and
                    // its XML is returned without calling the service. The finally block still
                    // restores validation.
                    if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out RetNfseEasy))
                    {
                        return RetNfseEasy.SerializeToXml();
                    }

                    // xmlEnvio receives the name of the step InicilizarGenerico has reached.
                    // Because an out argument is written through as the method runs, it still
                    // names that step when a validation exception escapes, and the general catch
                    // appends it to the log.
                    tcDescricaoRps req = InicilizarGenerico(lote, senha, out xmlEnvio);

                    // Para retirar os xsd:int do inicio das tags usado no retorno do ws
                    MemoryStream ms = XmlUtils.SerializeToStreamSimpleXml(req);

                    // The stream must be rewound to position 0 before reading; otherwise the
                    // reader starts at the end of what was written and returns an empty string.
                    ms.Flush();
                    ms.Position = 0;

                    StreamReader sr = new StreamReader(ms);
                    var xmlRequest = sr.ReadToEnd();
                    sr.Close();
                    ms.Close();

                    // The password element's content is replaced by *** before logging. Singleline
                    // lets the match span line breaks inside the element.
                    ProjetoBase.Log.Debug("XML gerado: " + Regex.Replace(xmlRequest, "(<senha[^>]*>).*?(</senha>)", "$1***$2", RegexOptions.Singleline));

                    var ws = WsHelper.GetWebService<WebServiceSigISS>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SigCorp) ws.EnviarLoteGenerico().");

                    tcEstruturaDescricaoErros[] dadosErros;
                    var relatorioEnvio = ws.GerarNota(req, out dadosErros);

                    // A Resultado of 0 makes the method return the serialized error array instead
                    // of the report.
                    var retorno = relatorioEnvio.Resultado == 0 ? XmlUtils.Serialize(dadosErros) : XmlUtils.Serialize(relatorioEnvio);

                    ProjetoBase.Log.Debug($"Retorno do ws.GerarNota(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (WebException ex)
                {
                    // Network failures return code -1026 and all other exceptions return -1037.
                    // The WebException handler must stay before the general one, because C#
                    // rejects a more specific catch placed after a broader one.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (SigCorp) ws.GerarNota().", ex);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", message);

                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (SigCorp) ws.GerarNota():" + xmlEnvio, ex);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", message);

                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNotaPrestador"))
            {
                ProjetoBase.Log.Debug($"Entrando no método SigCorp.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}].");

                try
                {
                    EasySslValidator.OverrideValidation(SigCorp.SetExpect100Continue);

                    var pdPrestador = new tcDadosPrestador();

                    int ccm;

                    // ccm is an int in the SOAP body, so a non-numeric value aborts before any
                    // network call and comes back through the catch as a -1035 error.
                    if (!int.TryParse(inscricaoEmissor, out ccm))
                        throw new Exception("Inscrição estadual inválida. Deve ser um número inteiro.");

                    pdPrestador.ccm = ccm;
                    pdPrestador.cnpj = cnpj;
                    pdPrestador.senha = senha;

                    var ws = WsHelper.GetWebService<WebServiceSigISS>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SigCorp) ws.ConsultarNotaPrestador().");


                    // In SOAP encoding style, DadosPrestador refers through href #id1 to the
                    // separate tcDadosPrestador element whose id is id1. Each string value passes
                    // through SecurityElement.Escape so that characters such as < and & cannot
                    // break the XML, while ccm is an int and needs no escaping. The protocolo
                    // argument is sent as the note number.
                    var result = HelperWs.CallWebService(ws.Url, "urn:sigiss_ws#ConsultarNotaPrestador", SigCorp._soapHeader,
                        $"<tns:ConsultarNotaPrestador><DadosPrestador href=\"#id1\" /><Nota xsi:type=\"xsd:int\">{SecurityElement.Escape(protocolo)}</Nota></tns:ConsultarNotaPrestador>" +
                        $"<tns:tcDadosPrestador id=\"id1\" xsi:type=\"tns:tcDadosPrestador\"><ccm xsi:type=\"xsd:int\">{pdPrestador.ccm}</ccm>" +
                        $"<cnpj xsi:type=\"xsd:string\">{SecurityElement.Escape(pdPrestador.cnpj)}</cnpj>" +
                        $"<senha xsi:type=\"xsd:string\">{SecurityElement.Escape(pdPrestador.senha)}</senha></tns:tcDadosPrestador>",
                        SigCorp._soapHeaderTail);

                    // The raw reply is searched for a note block first. When GetXmlDadosNota
                    // returns null, the error path builds a DescricaoErros document instead.
                    var xmlRetorno = GetXmlDadosNota(result) ?? GetXmlDescricaoErros(result, protocolo);

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarLoteGenerico(): {Environment.NewLine}{xmlRetorno}");

                    return xmlRetorno;
                }
                catch (Exception ex)
                {
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (SigCorp) ws.ConsultarNotaPrestador()", ex);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", message);

                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string CancelarNfseGenerico(
            string codIbgeMunicipio,
            string cnpj,
            string inscricaoEmissor,
            string numNfSe,
            string codCancelamento,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGiap"))
            {
                ProjetoBase.Log.Debug($"Entrando no método SigCorp.CancelarNfseGiap(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                try
                {
                    EasySslValidator.OverrideValidation(SigCorp.SetExpect100Continue);

                    int ccm;
                    if (!int.TryParse(inscricaoEmissor, out ccm))
                        throw new Exception("Inscrição estadual inválida. Deve ser um número inteiro.");

                    var pdPrestador = new tcDadosPrestador()
                    {
                        ccm = ccm,
                        cnpj = cnpj,
                        senha = senha,
                    };

                    int nota;

                    // A non-integer note number throws before the service is called and is
                    // reported by the general catch.
                    if (!int.TryParse(numNfSe, out nota))
                        throw new Exception("Número da nota inválida. Deve ser um número inteiro.");

                    var pdCancelaNota = new tcDescricaoCancelaNota()
                    {
                        nota = nota,
                        motivo = codCancelamento,
                        email = "" // é um campo obrigatorio vazio
                    };

                    var ws = WsHelper.GetWebService<WebServiceSigISS>(codIbgeMunicipio);

                    tcEstruturaDescricaoErros[] dadosErros;
                    var relatorio = ws.CancelarNota(pdPrestador, pdCancelaNota, out dadosErros);

                    string retorno;
                    // Resultado 0 returns the serialized error array. Otherwise DataCancelamento
                    // is set to local now before serializing, which gives ProcessarRetornoNota the
                    // non-empty DataCancelamento it needs to emit a Cancelamento line.
                    if (relatorio.Resultado == 0)
                    {
                        retorno = XmlUtils.Serialize(dadosErros);
                    }
                    else
                    {
                        relatorio.DataCancelamento = DateTime.Now;

                        retorno = XmlUtils.Serialize(relatorio);
                    }

                    ProjetoBase.Log.Debug($"Retorno do ws.CancelarNfse(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (WebException ex)
                {
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (SigCorp) ws.CancelarNfse().", ex);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", message);

                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (SigCorp) ws.CancelarNfse().", ex);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", message);

                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método SigCorp.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                try
                {
                    // Any exception from GetProtocolo, such as malformed XML, is logged with the
                    // received XML. It is returned as a text line, not as XML like the other
                    // methods return.
                    return ProtocoloSigCorp.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error($"[SigCorp] Erro em ws.ConverterXml2Txt()." +
                                      $"{Environment.NewLine}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " +
                                      $"{Environment.NewLine}Codigo Municipio: [{codIbgeMunicipio}], " +
                                      $"{Environment.NewLine}XML Recebido: {xml}", ex);

                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);

                    var retornoErro = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", message);

                    return retornoErro.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Only the first RPS of the batch is mapped, and an empty list makes First throw.
        /// posicaoCodigo is set to a step's name before that step runs, so the caller can tell
        /// where a failure happened. Decimal strings have dots swapped for commas, so 1500.50
        /// becomes 1500,50, and null values stay null through ?.Replace.
        /// </summary>
        private static tcDescricaoRps InicilizarGenerico(Lote loteRps, string senha, out string posicaoCodigo)
        {
            posicaoCodigo = string.Empty;
            var rps = loteRps.ListaRps.First();

            // A null, empty or whitespace password argument falls back to the batch's
            // Autenticacao.Senha. A non-numeric InscricaoMunicipalPrestador makes int.Parse throw
            // while posicaoCodigo is still empty.
            var req = new tcDescricaoRps()
            {
                ccm = int.Parse(rps.Prestador.InscricaoMunicipalPrestador),
                cnpj = rps.Prestador.CpfCnpjPrestador,
                senha = !string.IsNullOrWhiteSpace(senha) ? senha : loteRps.Autenticacao.Senha,

                aliquota_simples = rps.Valores.Aliquota?.Replace(".", ",")
            };

            posicaoCodigo = "ItemListaServico"; int idt;
            if (!int.TryParse(rps.ItemListaServico, out idt))
            {
                throw new Exception($"Item lista de serviço deve ser um inteiro.");
            }
            req.servico = idt;

            req.situacao = rps.Situacao;
            req.valor = rps.Valores.ValorServicos?.Replace(".", ",");
            req.@base = rps.Valores.BaseCalculo?.Replace(".", ",");
            req.descricaoNF = rps.Discriminacao;


            posicaoCodigo = "TipoTomador"; int tomadorTipo;
            // A non-integer tomador type throws, with the accepted codes as the exception message.
            if (!int.TryParse(rps.Tomador.TipoTomador, out tomadorTipo))
            {
                string tomadorTipoMsg = "Tipo do tomador deve ser (Manual SigCorp):" + Environment.NewLine;
                tomadorTipoMsg += "1 – PFNI (Somente com Autorização da Prefeitura)" + Environment.NewLine;
                tomadorTipoMsg += "2 – Pessoa Física" + Environment.NewLine;
                tomadorTipoMsg += "3 – Jurídica do Município" + Environment.NewLine;
                tomadorTipoMsg += "4 – Jurídica de Fora" + Environment.NewLine;
                tomadorTipoMsg += "5 – Jurídica de Fora do País." + Environment.NewLine;

                throw new Exception(tomadorTipoMsg);
            }

            posicaoCodigo = "Tomador";
            req.tomador_tipo = tomadorTipo;
            req.tomador_cnpj = rps.Tomador.CpfCnpjTomador;
            req.tomador_email = rps.Tomador.EmailTomador;
            req.tomador_ie = rps.Tomador.InscricaoEstadualTomador;
            req.tomador_im = rps.Tomador.InscricaoMunicipalTomador;
            req.tomador_razao = rps.Tomador.RazaoSocialTomador;
            req.tomador_fantasia = rps.Tomador.NomeFantasiaTomador;
            req.tomador_endereco = rps.Tomador.EnderecoTomador;
            req.tomador_numero = rps.Tomador.NumeroEnderecoTomador;
            req.tomador_complemento = rps.Tomador.ComplementoTomador;
            req.tomador_bairro = rps.Tomador.BairroTomador;
            req.tomador_CEP = rps.Tomador.CepTomador;
            req.tomador_cod_cidade = rps.Tomador.CodigoMunicipioTomador;
            req.tomador_fone = rps.Tomador.TelefoneCompletoTomador;
            req.tomador_ramal = rps.Tomador.Ramal;
            req.tomador_fax = rps.Tomador.Fax;

            posicaoCodigo = "NumeroRps"; int numeroRps;
            if (!int.TryParse(rps.Numero, out numeroRps))
            {
                throw new Exception("Número rps deve ser um inteiro.");
            }
            req.rps_num = numeroRps;


            req.rps_serie = rps.Serie;


            posicaoCodigo = "DataEmissao"; DateTime dataEmissao;
            // The date is parsed with the current thread culture and sent as three separate ints
            // for day, month and year.
            if (!DateTime.TryParse(rps.DataEmissao, out dataEmissao))
            {
                throw new Exception($"Erro na data de emissão do RPS.");
            }

            req.rps_dia = dataEmissao.Day;
            req.rps_mes = dataEmissao.Month;
            req.rps_ano = dataEmissao.Year;

            // TipoObra is checked only when present, and a non-integer value throws with the
            // accepted codes as the message.
            if (!string.IsNullOrEmpty(rps.TipoObra))
            {
                posicaoCodigo = "TipoObra";
                int tObra;
                if (!int.TryParse(rps.TipoObra, out tObra))
                {
                    string tipoObraMensagem = "Tipo da obra deve ser (Manual SigCorp):" + Environment.NewLine;
                    tipoObraMensagem += "1 – Minha Casa Minha Vida" + Environment.NewLine;
                    tipoObraMensagem += "2 – Regime Presumido" + Environment.NewLine;
                    tipoObraMensagem += "3 – Regime Ordinário" + Environment.NewLine;

                    throw new Exception(tipoObraMensagem);
                }
            }
            return req;
        }


        /// <summary>
        /// A self-closing tcDadosNota element means no note, so null is returned and the caller
        /// takes the error path. Otherwise the text is cut from &lt;DadosNota through the end of
        /// &lt;/DadosNota&gt;, where 12 is the length of that tag. Namespace and xsi:type
        /// attributes are then stripped by regex before the text is parsed.
        /// </summary>
        private string GetXmlDadosNota(string xml)
        {
            if (xml.Contains("tcDadosNota\"/>"))
            {
                return null;
            }

            if (xml.Contains("DadosNota"))
            {
                xml = xml.Substring(xml.IndexOf("<DadosNota", StringComparison.Ordinal));
                xml = xml.Substring(0, xml.IndexOf("</DadosNota>", StringComparison.Ordinal) + 12);

                string xmlNS = Regex.Replace(xml, "xmlns[:xsi|:xsd]*=\".*?\"", "");
                xmlNS = Regex.Replace(xmlNS, " xsi[:type]*=\".*?\"", "");

                xmlNS = xmlNS.Replace("&", "&amp;");

                XElement reformulando = Util.StripNameSpace(XElement.Parse(xmlNS));
                return reformulando.ToString();
            }
            return null;
        }

        /// <summary>
        /// Cuts the DescricaoErros block the same way, 17 being the length of
        /// &lt;/DescricaoErros&gt;. The not-found item is inserted right after the last
        /// &lt;/item&gt;, which is 7 characters long, so it follows the service's own items.
        /// SOAP-ENC:arrayType attributes are removed as well.
        /// </summary>
        private string GetXmlDescricaoErros(string xml, string protocolo)
        {
            if (xml.Contains("DescricaoErros"))
            {
                xml = xml.Substring(xml.IndexOf("<DescricaoErros", StringComparison.Ordinal));
                xml = xml.Substring(0, xml.IndexOf("</DescricaoErros>", StringComparison.Ordinal) + 17);

                var novoItemString = $"<item><DescricaoErro>Nota número {protocolo} não encontrada.</DescricaoErro><DescricaoProcesso>Favor informar o número da nota corretamente.</DescricaoProcesso></item>";

                var temp = xml.Substring(0, xml.LastIndexOf("</item>", StringComparison.Ordinal) + 7);
                var temp2 = xml.Substring(xml.LastIndexOf("</item>", StringComparison.Ordinal) + 7);

                xml = temp + novoItemString + temp2;

                string xmlNS = Regex.Replace(xml, "xmlns[:xsi|:xsd]*=\".*?\"", "");
                xmlNS = Regex.Replace(xmlNS, " xsi[:type]*=\".*?\"", "");
                xmlNS = Regex.Replace(xmlNS, " SOAP-ENC[:arrayType]*=\".*?\"", "");

                XElement reformulando = Util.StripNameSpace(XElement.Parse(xmlNS));

                return reformulando.ToString();
            }

            // When the reply has no DescricaoErros at all, a one-item document with the same
            // not-found message is returned.
            return $"<DescricaoErros><item><DescricaoErro>Nota número {protocolo} não encontrada.</DescricaoErro><DescricaoProcesso>Favor informar o número da nota corretamente.</DescricaoProcesso></item></DescricaoErros>";
        }

        /// <summary>
        /// Static field, one copy per thread, holding the last error built on that thread, and
        /// also filled by TabelaDados.GerarGenerico.
        /// </summary>
        [ThreadStatic]
        internal static RenriDex.FrameWork.RetNfseEasy RetNfseEasy;
    }
}
