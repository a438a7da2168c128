/*
 * Converts a lot of RPS records given as text into one nfse XML document, posts it to the
 * AtendenetV2 service as a multipart form, and returns the service reply as read. Cancellation
 * builds a smaller nfse and posts it the same way. RecepcionarLoteRpsTxt picks a parser by the
 * "GN" prefix, hands the first RPS to InicializarAbrasf or InicializarGenerico, serializes the
 * result and passes the XML to InternalRecepcionarLoteRps. GetCodigoTom supplies the city code
 * used both in the form and in the prestador element. Failures become RetNfseEasy error replies
 * kept in the thread-static retNfseEasy, and the static SetExpect100Continue flag loaded by the
 * constructor is handed to EasySslValidator before the posting and conversion calls and undone in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using SharedUtils;
using System.Net;
using System.IO;
using System.Xml.Serialization;
using RenriDex.FrameWork;

namespace RenriDex.AtendenetV2
{
    /// <summary>
    /// Instances hold no fields of their own, so all state shared between calls lives in the two
    /// static fields below, and everything else stays in local variables.
    /// </summary>
    internal class AtendenetV2 : Implementacao
    {
        /// <summary>
        /// Shared by all instances, with one value per thread. It holds the last error reply, set either by the
        /// TabelaDados out parameters or by a catch block. It is read right after being set.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;

        /// <summary>
        /// Not thread-static: there is one value for the whole process, and every constructor call
        /// overwrites it. That includes the instance InternalRecepcionarLoteRps creates to look up
        /// the city code.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        public AtendenetV2(string codIbgeMunicipio)
        {
            // The pushed name is popped when the using block ends, so log lines written inside the
            // block carry it in their context.
            using (ThreadContext.Stacks["NDC"].Push("AtendenetV2"))
            {
                // This changes the culture of the calling thread, not only of this object, and it
                // stays in effect for any later parsing and formatting on that thread.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", 
                            codIbgeMunicipio));

                // The attribute is read per IBGE code from Municipio.config. TryParse accepts
                // "true" or "false" in any letter case; anything else, including null, leaves
                // isParsed false.
                var isParsed = Boolean.TryParse(
                          MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue),
                          out SetExpect100Continue);

                if (!isParsed)
                {
                    // TryParse already writes false when it fails, so this assignment only makes
                    // the fallback explicit before the error is logged.
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Looks the IBGE code up in a fixed table and returns the matching code as a string. Codes
        /// not in the table return the empty string, which then goes unchanged into the cidade form
        /// field and the prestador element. Matching is exact, so a code with surrounding spaces or
        /// missing digits also falls through to the empty result.
        /// </summary>
        internal string GetCodigoTom(string codIbgeMunicipio)
    {
      string result = string.Empty; 


      switch (codIbgeMunicipio)
      {
        case "4204301":
          result = "8083";
          break;
        case "4118204":
          result = "7745";
          break;
        case "4119152":
          result = "5443";
          break;
        case "4200200":
          result = "8003";
          break;
        case "4201257":
          result = "9941";
          break;
        case "4101507":
          result = "7427";
          break;
        case "4201307":
          result = "8025";
          break;
        case "4201703":
          result = "8033";
          break;
        case "4201901":
          result = "8037";
          break;
        case "4202057":
          result = "5549";
          break;
        case "4212809":
          result = "8251";
          break;
        case "4202107":
          result = "8041";
          break;
        case "4202206":
          result = "8043";
          break;
        case "4202305":
          result = "8045";
          break;
        case "4202909":
          result = "8055";
          break;
        case "4104204":
          result = "7481";
          break;
        case "4104303":
          result = "7483";
          break;
        case "4304200":
          result = "8581";
          break;
        case "4104907":
          result = "7495";
          break;
        case "4105805":
          result = "7513";
          break;
        case "4205159":
          result = "9945";
          break;
        case "4107405":
          result = "7545";
          break;
        case "4307815":
          result = "982";
          break;
        case "4205803":
          result = "8115";
          break;
        case "4309209":
          result = "8683";
          break;
        case "4206306":
          result = "8123";
          break;
        case "4108809":
          result = "7571";
          break;
        case "4206504":
          result = "8127";
          break;
        case "4206900":
          result = "8135";
          break;
        case "4310108":
          result = "8703";
          break;
        case "4207502":
          result = "8147";
          break;
        case "4207650":
          result = "9951";
          break;
        case "4208450":
          result = "9985";
          break;
        case "4208500":
          result = "8167";
          break;
        case "4112207":
          result = "7637";
          break;
        case "4209151":
          result = "9957";
          break;
        case "4113205":
          result = "7657";
          break;
        case "4209508":
          result = "8187";
          break;
        case "4209904":
          result = "8195";
          break;
        case "4114005":
          result = "7673";
          break;
        case "4114609":
          result = "7683";
          break;
        case "4115358":
          result = "5487";
          break;
        case "4210605":
          result = "8207";
          break;
        case "4115853":
          result = "5531";
          break;
        case "4210852":
          result = "5559";
          break;
        case "4116802":
          result = "7719";
          break;
        case "4117222":
          result = "7979";
          break;
        case "4211801":
          result = "8231";
          break;
        case "4211900":
          result = "8233";
          break;
        case "4313904":
          result = "8781";
          break;
        case "4314050":
          result = "9825";
          break;
        case "4213203":
          result = "8259";
          break;
        case "4214003":
          result = "8275";
          break;
        case "4214409":
          result = "8283";
          break;
        case "4214607":
          result = "8287";
          break;
        case "4214805":
          result = "8291";
          break;
        case "4214706":
          result = "8289";
          break;
        case "4215109":
          result = "8297";
          break;
        case "4215307":
          result = "8301";
          break;
        case "4123501":
          result = "7971";
          break;
        case "4317202":
          result = "8847";
          break;
        case "4216206":
          result = "8319";
          break;
        case "4320701":
          result = "8917";
          break;
        case "4217808":
          result = "8351";
          break;
        case "4127106":
          result = "7915";
          break;
        case "4127205":
          result = "7917";
          break;
        case "4127403":
          result = "7921";
          break;
        case "4127502":
          result = "7923";
          break;
        case "4218202":
          result = "8357";
          break;
        case "4218301":
          result = "8359";
          break;
        case "4323101":
          result = "8965";
          break;
        case "4219309":
          result = "8379";
          break;
        case "4219358":
          result = "9977";
          break;
        case "4219408":
          result = "8381";
          break;
      }

      return result;


    }

        /// <summary>
        /// Delegates to RecepcionarLoteRpsTxt with the same arguments. Both NDC entries are on the
        /// stack at once, so log lines show both method names.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt,
                string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(string.Format(
                    "Entrando no método AtendenetV2.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", 
                    codIbgeMunicipio));

                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }


        /// <summary>
        /// Delegates to CancelarNfse with the same arguments, keeping both names on the NDC stack
        /// while it runs.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                Log.Debug(string.Format(
                    "Entrando no método AtendenetV2.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return this.CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento,
                        certFileNameOrThumbPrint, senha);
            }
        }


        /// <summary>
        /// Makes no network call and reads no configuration. It returns the IBGE code and the text
        /// formatted into a fixed message.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(string.Format(
                    "Entrando no método AtendenetV2.Echo(). codIbgeMunicípio:[{0}].",
                    codIbgeMunicipio));

                return string.Format("Método chamado AtendenetV2.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].",
                    codIbgeMunicipio, texto);
            }
        }

        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
              string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador,
              string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
              string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                // Does no query: every call builds the same -1038 message, leaves it in
                // retNfseEasy for this thread and returns it as XML.
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", 
                    "Caso necessite, acione o suporte da Mivilia.");

                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Passes the XML to ProtocoloAtendenetV2.GetProtocolo and returns its result. On any
        /// exception it logs the received XML and returns the -1031 message in text form through
        /// MsgErrToStringTxt, while the other methods here return errors through SerializeToXml.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {

                Log.Debug(string.Format(
                  "Entrando no método AtendenetV2.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    // Paired with RestoreValidation in the finally block, so the change is undone
                    // whether GetProtocolo returns or throws.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    return ProtocoloAtendenetV2.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format(
                    "[AtendenetV2] Erro em ws.InternalRecepcionarLoteRps().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}",
                    Environment.NewLine, codIbgeMunicipio, xml), ex);


                    string erroStr = MessageUtils.ExtractMessageAndStackTrace(ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|",
                        erroStr);

                    return retNfseEasy.MsgErrToStringTxt();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }

        }    

        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt,
                                string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                // Records the last step reached. The catch appends it to the error text, so the
                // log shows where processing stopped.
                string posicaoCodigo = string.Empty;

                try
                {
                    var loteRpsAbrasf = new Entidades.LoteRpsAbrasf();
                    var loteGenerico = new Entidades.Generico.Lote();
                    // A lot starting with "GN" goes to the generic parser, and anything else goes
                    // to the ABRASF parser. Null content throws here and ends in the -1037 catch.
                    var isDocGenerico = conteudoLoteTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";

                    if (isDocGenerico)
                    {
                        // On failure the parser fills retNfseEasy through its out parameter, and
                        // that message is returned as it is, without the -1037 wrapper used by the
                        // catch.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGenerico, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Same contract as the generic branch: a false result means retNfseEasy
                        // already holds the parser's error reply.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // Only the first RPS of the lot is converted and sent. posicaoCodigo is an out
                    // parameter, so steps recorded inside the Inicializar methods are visible here
                    // even when they throw. An empty list passes null, and the first field access
                    // then throws into the catch.
                    var nfse = isDocGenerico ? 
                            InicializarGenerico(out posicaoCodigo, codIbgeMunicipio, loteGenerico.ListaRps.FirstOrDefault())
                            : InicializarAbrasf(out posicaoCodigo, codIbgeMunicipio, loteRpsAbrasf.ListaRps.FirstOrDefault());

                    Log.Debug(string.Format("Inicia serialização da NFSe."));

                    // The stream is flushed and rewound to position 0, so the reader gets the
                    // whole serialized document from its start.
                    var sb = SharedUtils.XmlUtils.SerializeToStreamSimpleXml(nfse);
                    sb.Flush();

                    sb.Position = 0L;
                    var sr = new StreamReader(sb);

                    var xmlInputSchemaString = sr.ReadToEnd();
                    sr.Close();
                    sb.Close();


                    Log.Debug(xmlInputSchemaString);
                    Log.Debug(string.Format("Executando chamada do método para envio do lote."));

                    // Set before the call, so any exception that escapes from sending is reported
                    // with this step.
                    posicaoCodigo = "Executando chamada do método para envio do lote.";


                    // The service reply is returned unchanged. InternalRecepcionarLoteRps catches
                    // its own exceptions, so failures while posting come back as its error XML
                    // rather than reaching this catch.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, xmlInputSchemaString,
                        certFileNameOrThumbPrint, senha);
                }

                catch (Exception ex)
                {
                    // The error text is the exception message and stack trace plus the last
                    // posicaoCodigo. For example, it ends in "Erro em RecepcionarLoteRpsTxt:
                    // Endereço Tomador" when the failure came after the address step began.
                    string erroStr = MessageUtils.ExtractMessageAndStackTrace(ex);

                    erroStr = erroStr + "Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo;
                    Log.Error(erroStr, ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", erroStr);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        #region private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml,string certFileNameOrThumbPrint, string senha)

        /// <summary>
        /// Posts the lot XML as a multipart form with four fields. login and senha carry the
        /// certificate argument and the password exactly as given. cidade carries the code from
        /// GetCodigoTom, and f1 carries the UTF-8 bytes of the XML as a file named xmlEnvio.txt.
        /// The reply is returned as raw text.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml,
                                string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                try
                {
                    // The flag is read at this point. The constructor run a few lines below, at
                    // the cidade field, reloads it from configuration for later calls.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    string retornoWebService = string.Empty;

                    Log.Debug(string.Format("XML NFS-e: {0}", FormatarUtils.GetFormatXml(conteudoLoteXml)));

                    var xmlBytes = System.Text.Encoding.UTF8.GetBytes(conteudoLoteXml);
                    var postParameters = new Dictionary<string, object>();
                    postParameters.Add("login", certFileNameOrThumbPrint);
                    postParameters.Add("senha", senha);
                    // A new instance is built only to reach the instance method GetCodigoTom. Its
                    // constructor also reloads SetExpect100Continue and sets the thread culture
                    // again.
                    postParameters.Add("cidade", new AtendenetV2(codIbgeMunicipio).GetCodigoTom(codIbgeMunicipio));
                    postParameters.Add("f1", new FormUpload.FileParameter(xmlBytes, "xmlEnvio.txt", "plain/text"));

                    // The target URL is resolved per IBGE code by WsHelper; the same lookup serves
                    // cancellation.
                    var urlProducao = WsHelper.GetUrl(codIbgeMunicipio);
                    var userAgent = ".NET Framework Client";

                    var webResponse = FormUpload.MultipartFormDataPost(urlProducao, userAgent, postParameters);
                    // The request body is encoded as UTF-8 and the reply is decoded as ISO-8859-1.
                    // Both encodings are fixed here, independent of any header in the response.
                    var responseReader = new StreamReader(webResponse.GetResponseStream(),System.Text.Encoding.GetEncoding("ISO-8859-1"));
                    retornoWebService = responseReader.ReadToEnd();
                    webResponse.Close();

                    Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}",
                        Environment.NewLine, retornoWebService));

                    return retornoWebService;
                }
                catch (System.Security.Cryptography.CryptographicException c)
                {
                    // Catches run from specific to general: cryptographic failures give -1028,
                    // network failures give -1026, and any other exception gives -1037. Each
                    // message is also left in retNfseEasy.
                    string erroStr = MessageUtils.ExtractMessageAndStackTrace(c);
                    Log.Error("Erro em (AtendenetV2) ws.InternalRecepcionarLoteRps().", c);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroStr);

                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException w)
                {
                    string erroStr = MessageUtils.ExtractMessageAndStackTrace(w);
                    Log.Error("Erro em (AtendenetV2) ws.InternalRecepcionarLoteRps().", w);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroStr);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string erroStr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AtendenetV2) ws.InternalRecepcionarLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", erroStr);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restaura o padrão original do .Net Framework em relação ao protocolo HTTP.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion


        #region private nsAtendenetV2.nfse InicializarAbrasf()

        /// <summary>
        /// Maps one ABRASF RPS onto a new nfse with a single service line: amounts go to nf and
        /// itens.lista, the provider to prestador, and the customer to tomador. Amounts are copied
        /// as strings with every dot replaced by a comma, so "1500.75" becomes "1500,75", and null
        /// or empty amounts become "0,00". No numeric parsing or rounding takes place.
        /// </summary>
        private nsAtendenetV2.nfse InicializarAbrasf(out string posicaoCodigo, string codIbgeMunicipio,
            Entidades.RpsAbrasf rpsAbrasf)
        {
            Log.Debug(string.Format("Dados do arquivo copiados para o Hashtable."));

            posicaoCodigo = "Inicia loop";

            // i is never incremented, so the log always reads RPS number 1.
            var i = 0;

            Log.Debug(string.Format("Criando registro do RPS n. " + (i + 1) + "."));

            // itens.lista and nf are created up front because the assignments that follow write
            // into them directly. prestador and tomador are built further down.
            var nsnfse = new nsAtendenetV2.nfse()
            {
                itens = new nsAtendenetV2.itensType()
                {
                    lista = new nsAtendenetV2.listaType()
                },
                nf = new nsAtendenetV2.nfType()
            };


            if (!string.IsNullOrEmpty(rpsAbrasf.ValorServicos))
            {
                // valor_total and valor_rps both take the service value, so they always hold the
                // same text.
                nsnfse.nf.valor_total = rpsAbrasf.ValorServicos.Replace(".", ",");
                nsnfse.nf.valor_rps = rpsAbrasf.ValorServicos.Replace(".", ",");
            }
            else
            {
                nsnfse.nf.valor_total = "0,00";
                nsnfse.nf.valor_rps = "0,00";
            }

            nsnfse.itens.lista.valor_deducao = !string.IsNullOrEmpty(rpsAbrasf.ValorDeducoes) ? rpsAbrasf.ValorDeducoes.Replace(".", ",") : "0,00";

            nsnfse.nf.valor_pis = !string.IsNullOrEmpty(rpsAbrasf.ValorPis) ? rpsAbrasf.ValorPis.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_cofins = !string.IsNullOrEmpty(rpsAbrasf.ValorCofins) ? rpsAbrasf.ValorCofins.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_inss = !string.IsNullOrEmpty(rpsAbrasf.ValorInss) ? rpsAbrasf.ValorInss.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_ir = !string.IsNullOrEmpty(rpsAbrasf.ValorIr) ? rpsAbrasf.ValorIr.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_contribuicao_social = !string.IsNullOrEmpty(rpsAbrasf.ValorCsll) ? rpsAbrasf.ValorCsll.Replace(".", ",") : "0,00";


            nsnfse.itens.lista.valor_tributavel = !string.IsNullOrEmpty(rpsAbrasf.BaseCalculo) ? rpsAbrasf.BaseCalculo.Replace(".", ",") : "0,00";

            // The single line is fixed at quantity 1 under unit code 1, with the unit price equal
            // to the taxable base, so quantity times price reproduces valor_tributavel.
            nsnfse.itens.lista.unidade_codigo = "1";
            nsnfse.itens.lista.unidade_quantidade = "1";
            nsnfse.itens.lista.unidade_valor_unitario = nsnfse.itens.lista.valor_tributavel;

            nsnfse.itens.lista.aliquota_item_lista_servico = !string.IsNullOrEmpty(rpsAbrasf.Aliquota) ? rpsAbrasf.Aliquota.Replace(".", ",") : "0,00";
            nsnfse.itens.lista.valor_issrf = !string.IsNullOrEmpty(rpsAbrasf.ValorIssRetido) ? rpsAbrasf.ValorIssRetido.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_desconto = !string.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado) ? rpsAbrasf.DescontoCondicionado.Replace(".", ",") : "0,00";
            nsnfse.itens.lista.codigo_item_lista_servico = rpsAbrasf.ItemListaServico;
            nsnfse.itens.lista.descritivo = rpsAbrasf.Discriminacao;

            // cidade is the mapped code from GetCodigoTom, and it is empty for IBGE codes missing
            // from the table.
            nsnfse.prestador = new nsAtendenetV2.prestadorType() 
            {
                cidade = GetCodigoTom(codIbgeMunicipio),
                cpfcnpj = rpsAbrasf.CpfCnpjPrestador
            };

            // Convert.ToInt32 returns 0 for null and throws on non-numeric text. The caller
            // reports that throw as -1037 at step "Inicia loop".
            nsnfse.itens.lista.situacao_tributaria = Convert.ToInt32(rpsAbrasf.NaturezaOperacao);

            // Compares the mapped code, not the IBGE code, with MunicipioIncidenciaV2. When the
            // table has no entry, cidade is empty, and the result is 0 unless that field is also
            // empty.
            if (nsnfse.prestador.cidade.Equals(rpsAbrasf.MunicipioIncidenciaV2))
                nsnfse.itens.lista.tributa_municipio_prestador = 1; // SIM
            else
                nsnfse.itens.lista.tributa_municipio_prestador = 0; // NÃO

            nsnfse.itens.lista.codigo_local_prestacao_servico = rpsAbrasf.CodigoMunicipio;

            nsnfse.tomador = new nsAtendenetV2.tomadorType
            {
                nome_razao_social = rpsAbrasf.RazaoSocialTomador
            };

            // With a CPF/CNPJ present, a value longer than 11 characters counts as "J" and any
            // shorter value as "F". For example, 14 digits give "J" and 11 give "F", but a
            // formatted CPF such as "123.456.789-01" is 14 characters long and also gives "J".
            // Without a CPF/CNPJ, tipo is "E" and InscricaoTomador goes to identificador.
            if(!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
            {
                posicaoCodigo = "CNPJ/CPF tomador";

                nsnfse.tomador.cpfcnpj = rpsAbrasf.CpfCnpjTomador;

                if (nsnfse.tomador.cpfcnpj.Length > 11)
                    nsnfse.tomador.tipo = "J";
                else
                    nsnfse.tomador.tipo = "F";
            }
            else
            {
                nsnfse.tomador.tipo = "E";
                nsnfse.tomador.identificador = rpsAbrasf.InscricaoTomador;
            }

            posicaoCodigo = "Endereço Tomador";

            // Address fields are copied as given, with no defaults, so null values stay null in
            // the serialized XML.
            nsnfse.tomador.logradouro = rpsAbrasf.EnderecoTomador;
            nsnfse.tomador.numero_residencia = rpsAbrasf.NumeroEnderecoTomador;
            nsnfse.tomador.complemento = rpsAbrasf.ComplementoTomador;
            nsnfse.tomador.bairro = rpsAbrasf.BairroTomador;
            nsnfse.tomador.cidade = rpsAbrasf.CodigoMunicipioTomador;
            nsnfse.tomador.estado = rpsAbrasf.UfTomador;
            nsnfse.tomador.cep = rpsAbrasf.CepTomador;
            nsnfse.tomador.ie = rpsAbrasf.InscricaoEstadualTomador;
            nsnfse.tomador.pais = rpsAbrasf.CodigoPaisV2;
            nsnfse.tomador.email = rpsAbrasf.EmailTomador;


            string fone = rpsAbrasf.TelefoneTomador;

            // Numbers of at least 10 characters are split after the second character, so
            // "4733334444" gives DDD "47" and number "33334444". Shorter or null numbers leave
            // both fields unset.
            if (fone != null && fone.Length >= 10)
            {
                nsnfse.tomador.ddd_fone_comercial = fone.Substring(0, 2);
                nsnfse.tomador.fone_comercial = fone.Substring(2);
            }

            return nsnfse;
        }
        #endregion

        #region private nsAtendenetV2.nfse InicializarGenerico(...)

        /// <summary>
        /// Performs the same mapping as InicializarAbrasf, reading from the nested Valores,
        /// Prestador, Prestacao and Tomador parts of the generic RPS; a null part throws on its
        /// first access. The differences are the source of the customer's registration, which is
        /// InscricaoMunicipalTomador, and of the phone, which is TelefoneCompletoTomador.
        /// </summary>
        private nsAtendenetV2.nfse InicializarGenerico(out string posicaoCodigo, string codIbgeMunicipio,
        Entidades.Generico.Rps rps)
        {
            Log.Debug(string.Format("Dados do arquivo copiados para o Hashtable."));

            posicaoCodigo = "Inicia loop";

            // As in the ABRASF mapping, i stays 0 and only labels the log line.
            var i = 0;

            Log.Debug(string.Format("Criando registro do RPS n. " + (i + 1) + "."));

            var nsnfse = new nsAtendenetV2.nfse()
            {
                itens = new nsAtendenetV2.itensType()
                {
                    lista = new nsAtendenetV2.listaType()
                },
                nf = new nsAtendenetV2.nfType()
            };


            // Same conversion rule as above: dots become commas, and null or empty values become
            // "0,00".
            if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
            {
                nsnfse.nf.valor_total = rps.Valores.ValorServicos.Replace(".", ",");
                nsnfse.nf.valor_rps = rps.Valores.ValorServicos.Replace(".", ",");
            }
            else
            {
                nsnfse.nf.valor_total = "0,00";
                nsnfse.nf.valor_rps = "0,00";
            }

            nsnfse.itens.lista.valor_deducao = !string.IsNullOrEmpty(rps.Valores.ValorDeducoes) ? rps.Valores.ValorDeducoes.Replace(".", ",") : "0,00";

            nsnfse.nf.valor_pis = !string.IsNullOrEmpty(rps.Valores.ValorPis) ? rps.Valores.ValorPis.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_cofins = !string.IsNullOrEmpty(rps.Valores.ValorCofins) ? rps.Valores.ValorCofins.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_inss = !string.IsNullOrEmpty(rps.Valores.ValorInss) ? rps.Valores.ValorInss.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_ir = !string.IsNullOrEmpty(rps.Valores.ValorIr) ? rps.Valores.ValorIr.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_contribuicao_social = !string.IsNullOrEmpty(rps.Valores.ValorCsll) ? rps.Valores.ValorCsll.Replace(".", ",") : "0,00";


            nsnfse.itens.lista.valor_tributavel = !string.IsNullOrEmpty(rps.Valores.BaseCalculo) ? rps.Valores.BaseCalculo.Replace(".", ",") : "0,00";

            nsnfse.itens.lista.unidade_codigo = "1";
            nsnfse.itens.lista.unidade_quantidade = "1";
            nsnfse.itens.lista.unidade_valor_unitario = nsnfse.itens.lista.valor_tributavel;

            nsnfse.itens.lista.aliquota_item_lista_servico = !string.IsNullOrEmpty(rps.Valores.Aliquota) ? rps.Valores.Aliquota.Replace(".", ",") : "0,00";
            nsnfse.itens.lista.valor_issrf = !string.IsNullOrEmpty(rps.Valores.ValorIssRetido) ? rps.Valores.ValorIssRetido.Replace(".", ",") : "0,00";
            nsnfse.nf.valor_desconto = !string.IsNullOrEmpty(rps.Valores.DescontoCondicionado) ? rps.Valores.DescontoCondicionado.Replace(".", ",") : "0,00";
            nsnfse.itens.lista.codigo_item_lista_servico = rps.ItemListaServico;
            nsnfse.itens.lista.descritivo = rps.Discriminacao;

            nsnfse.prestador = new nsAtendenetV2.prestadorType()
            {
                cidade = GetCodigoTom(codIbgeMunicipio),
                cpfcnpj = rps.Prestador.CpfCnpjPrestador
            };

            // NaturezaOperacaoExigibilidadeIss follows the same Convert.ToInt32 rules: null gives
            // 0, and non-numeric text throws.
            nsnfse.itens.lista.situacao_tributaria = Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss);

            // Compares the mapped prestador code with MunicipioIncidencia: 1 when they are equal,
            // 0 otherwise.
            if (nsnfse.prestador.cidade.Equals(rps.MunicipioIncidencia))
                nsnfse.itens.lista.tributa_municipio_prestador = 1; // SIM
            else
                nsnfse.itens.lista.tributa_municipio_prestador = 0; // NÃO

            nsnfse.itens.lista.codigo_local_prestacao_servico = rps.Prestacao.CodigoMunicipioPrestacao;

            nsnfse.tomador = new nsAtendenetV2.tomadorType
            {
                nome_razao_social = rps.Tomador.RazaoSocialTomador
            };

            // Same J/F/E rule as the ABRASF mapping, based on the character length of the CPF/CNPJ
            // text.
            if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
            {
                posicaoCodigo = "CNPJ/CPF tomador";

                nsnfse.tomador.cpfcnpj = rps.Tomador.CpfCnpjTomador;

                if (nsnfse.tomador.cpfcnpj.Length > 11)
                    nsnfse.tomador.tipo = "J";
                else
                    nsnfse.tomador.tipo = "F";
            }
            else
            {
                nsnfse.tomador.tipo = "E";
                nsnfse.tomador.identificador = rps.Tomador.InscricaoMunicipalTomador;
            }

            posicaoCodigo = "Endereço Tomador";

            nsnfse.tomador.logradouro = rps.Tomador.EnderecoTomador;
            nsnfse.tomador.numero_residencia = rps.Tomador.NumeroEnderecoTomador;
            nsnfse.tomador.complemento = rps.Tomador.ComplementoTomador;
            nsnfse.tomador.bairro = rps.Tomador.BairroTomador;
            nsnfse.tomador.cidade = rps.Tomador.CodigoMunicipioTomador;
            nsnfse.tomador.estado = rps.Tomador.UfTomador;
            nsnfse.tomador.cep = rps.Tomador.CepTomador;
            nsnfse.tomador.ie = rps.Tomador.InscricaoEstadualTomador;
            nsnfse.tomador.pais = rps.Tomador.CodigoPaisTomador;
            nsnfse.tomador.email = rps.Tomador.EmailTomador;


            string fone = rps.Tomador.TelefoneCompletoTomador;

            // Same split as above: the first two characters become the DDD, and numbers under 10
            // characters or null are skipped.
            if (fone != null && fone.Length >= 10)
            {
                nsnfse.tomador.ddd_fone_comercial = fone.Substring(0, 2);
                nsnfse.tomador.fone_comercial = fone.Substring(2);
            }

            return nsnfse;
        }

        #endregion

        #region internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)

        /// <summary>
        /// Builds an nfse holding only nf (numero, situacao "C", and observacao carrying the
        /// cancellation code) and prestador, serializes it, and posts it to the same URL used for
        /// sending. Unlike sending, no cidade form field is added, so the city code travels only
        /// inside the XML. The raw reply is returned, and failures map to -1028, -1026 or -1036.
        /// </summary>
        internal override string CancelarNfse
            (string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento,
                string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                try
                {
                    // Paired with RestoreValidation in the finally block, so the change is undone
                    // on every exit path, including a throw from serialization.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    string retornoWebService = string.Empty;

                    var nsnfse = new nsAtendenetV2.nfse();
                    nsnfse.nf = new nsAtendenetV2.nfType();
                    nsnfse.nf.numero = numNFSe;
                    nsnfse.nf.situacao = "C";
                    nsnfse.nf.observacao = codCancelamento;
                    nsnfse.prestador = new nsAtendenetV2.prestadorType()
                    {
                        cidade = GetCodigoTom(codIbgeMunicipio),
                        cpfcnpj = cnpj
                    };

                    Log.Debug(string.Format("Inicia serialização da NFSe."));

                    // Flushed and rewound to position 0 before reading, as in
                    // RecepcionarLoteRpsTxt, so the whole document is read from the start.
                    var sb = SharedUtils.XmlUtils.SerializeToStreamSimpleXml(nsnfse);
                    sb.Flush();

                    sb.Position = 0L;
                    var sr = new StreamReader(sb);

                    var xmlInputSchemaString = sr.ReadToEnd();
                    sr.Close();
                    sb.Close();

                    Log.Debug(string.Format("XML NFS-e: {0}", FormatarUtils.GetFormatXml(xmlInputSchemaString)));


                    // The form carries only login, senha and f1, with the XML sent as UTF-8 under
                    // the file name xmlEnvio.txt.
                    var xmlBytes = System.Text.Encoding.UTF8.GetBytes(xmlInputSchemaString);
                    var postParameters = new Dictionary<string, object>();
                    postParameters.Add("login", certFileNameOrThumbPrint);
                    postParameters.Add("senha", senha);
                    postParameters.Add("f1", new FormUpload.FileParameter(xmlBytes, "xmlEnvio.txt", "plain/text"));

                    var urlProducao = WsHelper.GetUrl(codIbgeMunicipio);
                    var userAgent = ".NET Framework Client";
                    var webResponse = FormUpload.MultipartFormDataPost(urlProducao, userAgent, postParameters);
                    // The reply is decoded as ISO-8859-1 and returned without any parsing, so the
                    // service's own error replies pass through as ordinary results.
                    var responseReader = new StreamReader(webResponse.GetResponseStream(),System.Text.Encoding.GetEncoding("ISO-8859-1"));
                    retornoWebService = responseReader.ReadToEnd();
                    webResponse.Close();


                    Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", 
                         Environment.NewLine, retornoWebService));

                    return retornoWebService;


                }
                catch (System.Security.Cryptography.CryptographicException c)
                {
                    // Catch order and codes match the sending path, except that the general case
                    // uses -1036 for cancellation.
                    string erroStr = MessageUtils.ExtractMessageAndStackTrace(c);
                    Log.Error("Erro em (AtendenetV2) ws.CancelarNfse().", c);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroStr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException w)
                {
                    string erroStr = MessageUtils.ExtractMessageAndStackTrace(w);
                    Log.Error("Erro em (AtendenetV2) ws.CancelarNfse().", w);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroStr);
                    return retNfseEasy.SerializeToXml();
                }                
                catch (Exception ex)
                {
                    string erroStr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AtendenetV2) ws.CancelarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", erroStr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restaura o padrão original do .Net Framework em relação ao protocolo HTTP.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion


    }
}
