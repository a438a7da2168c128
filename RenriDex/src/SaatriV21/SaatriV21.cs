/*
 * Implements the NFS-e operations of Implementacao for one SOAP service at layout version 2.01.
 * TXT input is parsed by TabelaDados, mapped to a tcDeclaracaoPrestacaoServico by
 * InicializarGenerico or InicializarAbrasf, serialized, and handed to the same private senders
 * that XML input uses. TXT starting with "GN" uses the generic layout, and any other TXT uses
 * ABRASF. Each web call runs between EasySslValidator.OverrideValidation(SetExpect100Continue) and
 * RestoreValidation, on a fresh client from GetClient that WsHelper.GetService prepares, and
 * returns the service reply unchanged. Handled failures come back as RetNfseEasy messages.
 * SetExpect100Continue, written by the constructor, is the state every call shares.
 */
using System;
using System.IO;
using System.Linq;
using RenriDex.FrameWork;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using SharedUtils;
using nsSaatriV21 = RenriDex.SaatriV21;
using RenriDex.FrameWork.nsHeaderSaatriV21;
using System.Threading;
using System.Globalization;
using System.Diagnostics;
using System.ServiceModel;
using RenriDex.wsSaatriV21;
using log4net;

namespace RenriDex.SaatriV21
{
      /// <summary>
      /// Each override does one of three things. It answers locally (Echo and the -1038 stubs),
      /// forwards to another method here, or builds a request object from its arguments and sends
      /// it, either through an internal sender or through an inline copy of the same sequence. The
      /// class declares no instance fields: everything shared between calls lives in the two static
      /// fields below.
      /// </summary>
      class SaatriV21 : Implementacao
    {
         
        /// <summary>
        /// Static, so it is shared by every instance, with one value per thread. ConsultarNfseGenerico and
        /// ConsultarNfsePorRpsV2 write to this field, while the other methods declare a local of
        /// the same name that hides it.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Shared by every instance and every thread, unlike retNfseEasy above. Each constructor
        /// call overwrites it, so the last instance built decides the value that every later web
        /// call passes to EasySslValidator.OverrideValidation. It holds false until a constructor
        /// first runs.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the expect100 attribute for the given municipality from the municipality
        /// configuration and stores the parsed flag in the static SetExpect100Continue. The culture
        /// change affects only the thread running the constructor. DateTime.Parse, decimal.Parse
        /// and the Convert calls used later follow the culture of whichever thread runs them.
        /// </summary>
        public SaatriV21(string codIbgeMunicipio)
        {
            // Push returns a disposable, and leaving the using block pops the "NDC" entry again,
            // also when an exception leaves the block. Log lines written inside therefore carry
            // the method name only while it runs. Nested calls, such as GerarNfseTxtV2 reaching
            // InternalGerarNfseV2, stack their names one on top of the other.
            using (ThreadContext.Stacks["NDC"].Push("SaatriV21"))
            {
                // With en-US the dot is the decimal separator and dates follow the en-US order,
                // for parsing that later runs on this same thread.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug(String.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                //Verifica se existe parametro no arquivo .config necessário para executar esta classe.
                //Caso não seja preenchido corretamente, o parâmetro será setado com false;
                var retSetExpect100Continue = Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.expect100), out SetExpect100Continue);
                // Boolean.TryParse accepts only "true" or "false", in any letter case and with
                // surrounding white space allowed; anything else fails, including a missing
                // attribute. For example "True" gives true, while "1" or "sim" fails and the flag
                // ends up false.
                if (!retSetExpect100Continue)
                {
                    // On failure web calls behave as if the attribute were false, and the problem
                    // shows up only in the error log.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }


        /// <summary>
        /// Routes a TXT batch to GerarNfseTxtV2, the path that generates a single NFS-e, not to a
        /// batch reception call. The mapping step reads only the first RPS of the parsed lot, so a
        /// TXT carrying several RPS produces one request, for the first. The return is whatever
        /// GerarNfseTxtV2 returns: the service reply or a RetNfseEasy error XML.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {

                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ",codIbgeMunicipio));

                //Envia um txt. Dentro do método o txt é convertido em XML.
                return GerarNfseTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// The generic lot query maps one to one onto ConsultarLoteRpsV2, with the same arguments
        /// in the same order, so the certificate check and error handling there apply unchanged.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }


        /// <summary>
        /// Forwards to CancelarNfseV2, which builds and sends the cancellation request; an empty
        /// codCancelamento leaves the cancellation code out of the XML there.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint,  senha);
            }
        }

        /// <summary>
        /// Never contacts the service. The result depends only on the two arguments, echoed back in
        /// a fixed sentence, and no validator override or client is involved.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método SaatriV21.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado SaatriV21.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Ignores all its arguments and answers with a fixed -1038 message serialized as XML. No
        /// client is created and the validator is not touched.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                //Não implementado pois ABRASF não possui este método, somente
                //ConsultarLoteRps ou ConsultarNfsePorRps
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return retNfseEasy.SerializeToXml();
            }
        }


        /// <summary>
        /// Extracts the protocol from an XML document through ProtocoloSaatriV21.GetProtocolo and
        /// returns that result directly. On any exception the error is returned in text form
        /// through MsgErrToStringTxt, not as serialized XML like the other methods. The local
        /// retNfseEasy hides the thread-static field, so this path never changes it.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                RetNfseEasy retNfseEasy = null;
                ProjetoBase.Log.Debug(string.Format("Entrando no método SaatriV21.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloSaatriV21.GetProtocolo(xml);
                }
                catch (Exception ee)
                {
                    // The whole received document is written to the error log together with the
                    // municipality code and the exception.
                    ProjetoBase.Log.Error(String.Format("[SaatriV21] Erro em ws.InternalRecepcionarLoteRps().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}"
                                                           + "Codigo Municipio: [{1}], {0}"
                                                           + "XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ee);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ee.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }


        /// <summary>
        /// Fixed layout version "2.01". The header calls below pass the literal "2.01" to
        /// cabecalho.GetCabec rather than reading this property, so a version change has to be made
        /// in both places.
        /// </summary>
        internal static string m_versao
        {

            get { return ("2.01"); }
        }
        
        /// <summary>
        /// XML entry point for batch reception. The document is sent exactly as received through
        /// InternalRecepcionarLoteRpsV2, with no parsing or mapping on this side.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Always returns the -1038 XML, built on a local that hides the thread-static field. TXT
        /// reaches the service only through GerarNfseTxtV2 (also reached from EnviarLoteGenerico)
        /// and SubstituirNfseTxtV2.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia.");
                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// XML entry point for generation. The caller's RPS document goes unchanged to
        /// InternalGerarNfseV2, the same sender GerarNfseTxtV2 uses after converting TXT, so both
        /// paths share the header, the client setup and the error codes.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método SaatriV21.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }


        /// <summary>
        /// Converts a TXT RPS into a GerarNfseEnvio and sends it. The steps are: pick the layout
        /// from the first two characters, parse with TabelaDados, map the first RPS with
        /// InicializarGenerico or InicializarAbrasf, serialize, then call InternalGerarNfseV2.
        /// Parser rejections return the parser's own RetNfseEasy. Exceptions during mapping or
        /// serialization return -1053 with the last step name appended. Errors from the web call
        /// itself are converted inside InternalGerarNfseV2 and arrive as its return value.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método SaatriV21.GerarNfseV2Txt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                // Filled either by the TabelaDados parsers through their out argument when they
                // reject the text, or by the catch block. This local hides the thread-static
                // field.
                RetNfseEasy retNfseEasy;
                // Records the current step for the error message. It is passed by out to the
                // mapping methods, so each step name they assign is visible in the catch block
                // even when they throw midway. Example: a ValorPis of "abc" makes decimal.Parse
                // throw while the variable holds "Valor PIS", and the message ends with "Erro em
                // GerarNfseTxtV2: Valor PIS".
                string posicaoCodigo = string.Empty;
                
                try
                {
                    // The parser that runs replaces its object through the out argument; the
                    // object for the other layout is never read.
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRpsGenerico = new Lote();

                    // The check is case-sensitive: "gn" selects the ABRASF parser, as does any
                    // other text, including an empty string. A null conteudoRpsTxt throws here and
                    // is reported by the catch as -1053 with an empty step name, since
                    // posicaoCodigo is still empty at this point.
                    var ehLayoutGenerico = conteudoRpsTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";

                    if (ehLayoutGenerico)
                    {
                        // A false return means the parser rejected the text and has set
                        // retNfseEasy. That message is serialized and returned without building or
                        // sending anything.
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRpsGenerico, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    //Cria Objeto Lote e insere dados
                    nsSaatriV21.GerarNfseEnvio oGerarNfseEnvio = new nsSaatriV21.GerarNfseEnvio()
                    {
                        Rps = ehLayoutGenerico ? InicializarGenerico(out posicaoCodigo, loteRpsGenerico) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf)
                    };

                    // By now the mapping method has filled the whole declaration, including its
                    // Id; posicaoCodigo holds the last step it reached.
                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");

                    //Serializa o objeto (Retorna MemoryStream)
                    var oMemoryStream = SharedUtils.XmlUtils.SerializeToXmlStream(oGerarNfseEnvio);

                    //Converta-a em String para ser utilizado
                    oMemoryStream.Flush();
                    // Rewinding makes the reader start at the first byte whatever position the
                    // serializer left, since ReadToEnd reads from the current position onward.
                    oMemoryStream.Position = 0;
                    StreamReader sr = new StreamReader(oMemoryStream);
                    string documentoConvertido = sr.ReadToEnd();

                    sr.Close();
                    oMemoryStream.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");

                    posicaoCodigo = "Executando chamada do método para envio do Rps.";

                    // The step name is updated first, so a failure on the way into the sender is
                    // reported as the send step. Failures of the web call are turned into XML
                    // inside the sender and come back as a normal return value.
                    return InternalGerarNfseV2(codIbgeMunicipio,documentoConvertido,certFileNameOrThumbPrint, senha);

                }
                catch (Exception ex)
                {
                    // msgEx combines the exception message and stack trace from MessageUtils with
                    // the last step name. The RetNfseEasy built from it is returned as XML with
                    // code -1053.
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    msgEx += ("Erro em GerarNfseTxtV2: " + posicaoCodigo);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.GerarNfseTxtV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                
            }
        }



        /// <summary>
        /// XML entry point for substitution. The substitution document is forwarded untouched to
        /// InternalSubstituirNfseV2.
        /// </summary>
        internal override string SubstituirNfseV2(string codIbgeMunicipio, string conteudoSubstitutoXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("SubstituirNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método SaatriV21.SubstituirNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalSubstituirNfseV2(codIbgeMunicipio, conteudoSubstitutoXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Builds a SubstituirNfseEnvio from a TXT RPS plus the identification of the NFS-e being
        /// replaced, then sends it with InternalSubstituirNfseV2. Parsing and RPS mapping follow
        /// the same layout choice and step tracking as GerarNfseTxtV2. The difference is the
        /// cancellation request wrapped around the mapped RPS. Exceptions before the send return
        /// code -1020 rather than -1053.
        /// </summary>
        internal override string SubstituirNfseTxtV2(string codIbgeMunicipio,  string conteudoRpsTxt,  string cnpj,  string inscricaoEmissor,  string numNFSe, 
                                                     string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("SubstituirNfseTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método SaatriV21.SubstituirNfseTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,certFileNameOrThumbPrint));

                RetNfseEasy retNfseEasy;
                string posicaoCodigo = string.Empty;
                
                try
                {
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRpsGenerico = new Lote();

                    // Same layout rule as GerarNfseTxtV2: a case-sensitive "GN" prefix selects the
                    // generic parser, anything else ABRASF.
                    var ehLayoutGenerico = conteudoRpsTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";

                    if (ehLayoutGenerico)
                    {
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRpsGenerico, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    //Cria Objeto Lote e insere dados
                    var rps = ehLayoutGenerico ? InicializarGenerico(out posicaoCodigo, loteRpsGenerico) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    // Wraps the mapped RPS and a cancellation request for NFS-e numNFSe in one
                    // element. The Id joins numNFSe and the RPS declaration Id: numNFSe "15" and a
                    // generated declaration Id "Rps10A1" give "SubstNFSe15RpsRps10A1". The
                    // CPF/CNPJ choice counts the characters of cnpj exactly as passed, 11 giving
                    // Cpf and more giving Cnpj. codIbgeMunicipio must be an integer after
                    // trimming, or Convert.ToInt32 throws into the -1020 handler.
                    nsSaatriV21.SubstituirNfseEnvio cancelamento = new nsSaatriV21.SubstituirNfseEnvio()
                    {
                        SubstituicaoNfse = new SubstituirNfseEnvioSubstituicaoNfse()
                        {
                            Id = "SubstNFSe" + numNFSe + "Rps" + rps.InfDeclaracaoPrestacaoServico.Id,
                            Rps = rps,
                            Pedido = new tcPedidoCancelamento()
                            {
                                InfPedidoCancelamento = new tcInfPedidoCancelamento()
                                {
                                    IdentificacaoNfse = new tcIdentificacaoNfse()
                                    {
                                        CpfCnpj = new tcCpfCnpj() { Item = cnpj, ItemElementName = (cnpj.Length > 11 ? nsSaatriV21.ItemChoiceType.Cnpj : nsSaatriV21.ItemChoiceType.Cpf) },
                                        InscricaoMunicipal = inscricaoEmissor,
                                        Numero = numNFSe,
                                        CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim())
                                    },
                                    CodigoCancelamento = ConvertUtils.GetSbyte(codCancelamento)
                                }
                            }
                        }
                    };

                    // The cancellation Id is "Canc" followed directly by cnpj and numNFSe, with no
                    // separator or time part: cnpj "12345678000190" and number "15" give
                    // "Canc1234567800019015". It is assigned after construction on the nested
                    // InfPedidoCancelamento.
                    string idCancel = string.Format("Canc{0}{1}", cnpj, numNFSe);

                    cancelamento.SubstituicaoNfse.Pedido.InfPedidoCancelamento.Id = idCancel;

                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");

                    //Serializa o objeto (Retorna MemoryStream)
                    var oMemoryStream = SharedUtils.XmlUtils.SerializeToXmlStream(cancelamento);

                    //Converta-a em String para ser utilizado
                    oMemoryStream.Flush();
                    // Rewound before reading for the same reason as in GerarNfseTxtV2.
                    oMemoryStream.Position = 0;
                    StreamReader sr = new StreamReader(oMemoryStream);
                    string documentoConvertido = sr.ReadToEnd();

                    sr.Close();
                    oMemoryStream.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");

                    posicaoCodigo = "Executando chamada do método para envio do Rps.";

                    // InternalSubstituirNfseV2 converts its own failures into -1015 XML, so errors
                    // of the web call come back as a return value, not through the catch below.
                    return InternalSubstituirNfseV2(codIbgeMunicipio, documentoConvertido, certFileNameOrThumbPrint, senha);

                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    msgEx += ("Erro em SubstituirNfseTxtV2: " + posicaoCodigo);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.SubstituirNfseTxtV2().", ex);
                    // Reported as -1020 whatever step failed; the appended step name tells which
                    // one.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                
            }
        }

        /// <summary>
        /// Queries the result of a batch sent earlier, by its protocol. It first loads the
        /// certificate and returns a specific error when its state is not Ok, before any request is
        /// built or any client created. Of the methods here, only this one checks the certificate
        /// before building the request. On success it returns the service reply as received, and
        /// any exception is returned as -1015 XML.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.ConsultarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                RenriDex.FrameWork.RetNfseEasy retNfseEasy = null;
                RenriDex.wsSaatriV21.InfseClient oInfse = null;

                try
                {
                    // Placed inside the try so that the finally block always pairs it with
                    // RestoreValidation, including on the early certificate returns below and on
                    // exceptions.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Carregar Certificado a ser utilizado            
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true when the X509KeyStorageFlags app setting holds
                    // any non-blank text, whatever that text is. The out state drives the switch
                    // below.
                    var X509Cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        // Each listed state returns its own code: -1059 for expired or not yet
                        // valid, -1058 for an incomplete chain, -1060 for not loaded. Each is
                        // returned as XML, and the finally block still restores validation.
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.VencidoOuNaoIniciado:
                                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|");
                                return retNfseEasy.SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.SemCadeia:
                                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|");
                                return retNfseEasy.SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Erro:
                                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|");
                                return retNfseEasy.SerializeToXml();
                        }
                    }

                    //Cria Objeto Lote e insere dados
                    nsSaatriV21.ConsultarLoteRpsEnvio consultarLoteRpsEnvio = new nsSaatriV21.ConsultarLoteRpsEnvio();

                    // Only the provider identification and the protocol go into this request, both
                    // copied as given, with no trimming.
                    consultarLoteRpsEnvio.Prestador = new nsSaatriV21.tcIdentificacaoPrestador();
                    consultarLoteRpsEnvio.Prestador.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                    consultarLoteRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
                    // Dots, dashes and slashes are stripped before counting, so 11 digits is sent
                    // as Cpf and 14 as Cnpj. Item itself keeps the original formatting.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        consultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRpsEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The request is serialized to a string and passed as the data argument of the
                    // service operation, next to a separate header string, instead of being sent
                    // as a typed object.
                    string xml = SharedUtils.XmlUtils.Serialize(consultarLoteRpsEnvio);

                    //Inicia o ws
                    oInfse = GetClient();

                    // GetClient returns a client built with a fixed binding and address. Every
                    // sender here hands it to WsHelper.GetService, with the municipality,
                    // certificate reference and password, between GetClient and the operation
                    // call; keep that order when adding calls.
                    WsHelper.GetService<wsSaatriV21.InfseClient, wsSaatriV21.Infse>(oInfse, codIbgeMunicipio, certFileNameOrThumbPrint, senha);
                    
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SaatriV21) ws.ConsultarLoteRpsV2().");
                    // Every operation here sends this header, built for "2.01", as its first
                    // argument; only IncluirOutrasInformacoesNaNfse calls an operation without
                    // one.
                    string cabec = cabecalho.GetCabec("2.01");
                    var saida = oInfse.ConsultarLoteRps(cabec, xml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRpsV2(): {0}{1}", Environment.NewLine, saida));

                    // The reply is returned as the raw string from the service, with no parsing,
                    // so whatever the service reports inside it reaches the caller unchanged.
                    return saida;
                }
                catch (Exception ex)
                {
                    // Any exception becomes a -1015 message carrying the exception text and stack
                    // trace, SOAP faults and communication errors included.
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.ConsultarLoteRpsV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Only an Opened client is closed. A null client, from a failure before
                    // GetClient, or one in any other state, such as Faulted after a failed call,
                    // is left as it is.
                    if (oInfse != null && oInfse.State == System.ServiceModel.CommunicationState.Opened)
                        oInfse.Close();

                    // Runs last on every path, including the early returns above, and undoes the
                    // OverrideValidation call made at the start of the try.
                    EasySslValidator.RestoreValidation();
                }

            }
        }


        /// <summary>
        /// Looks up the NFS-e generated from one RPS, identified by provider, number, series and
        /// type. The flow matches ConsultarLoteRpsV2 without the certificate check. No local
        /// retNfseEasy is declared here, so the catch writes the thread-static field and the last
        /// error object stays reachable on the same thread.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.ConsultarNfsePorRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                //Inicia o ws
                RenriDex.wsSaatriV21.InfseClient oInfse = null;

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    nsSaatriV21.ConsultarNfseRpsEnvio consultarNfseRpsEnvio = new nsSaatriV21.ConsultarNfseRpsEnvio();

                    consultarNfseRpsEnvio.Prestador = new nsSaatriV21.tcIdentificacaoPrestador();
                    consultarNfseRpsEnvio.Prestador.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                    consultarNfseRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
                    consultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName =  (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? nsSaatriV21.ItemChoiceType.Cnpj : nsSaatriV21.ItemChoiceType.Cpf);
                    consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    consultarNfseRpsEnvio.IdentificacaoRps = new nsSaatriV21.tcIdentificacaoRps();
                    consultarNfseRpsEnvio.IdentificacaoRps.Numero = numRps;
                    consultarNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;
                    // tipoRps must fit a signed byte: "1" gives 1, while "A" throws
                    // FormatException and "200" throws OverflowException. Both failures are
                    // answered with a plain-text message rather than XML. A null tipoRps does not
                    // fail, because Convert.ToSByte returns 0 for it. The early return still runs
                    // the finally block, which only restores validation since no client exists
                    // yet.
                    try { consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps); }
                    catch (Exception) { ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)"); return "TipoRps deve ser um tipo SByte (Signed Byte)"; }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string xml = SharedUtils.XmlUtils.Serialize(consultarNfseRpsEnvio);

                    //Inicia o ws
                    oInfse = GetClient();

                    WsHelper.GetService<wsSaatriV21.InfseClient, wsSaatriV21.Infse>(oInfse, codIbgeMunicipio, certFileNameOrThumbPrint, senha);

                    string cabec = cabecalho.GetCabec("2.01");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SaatriV21) wcfClient.ConsultarNfsePorRps().");
                    var saida = oInfse.ConsultarNfsePorRps(cabec, xml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do wcfClient.ConsultarNfsePorRpsV2(): {0}{1}", Environment.NewLine, saida));

                    return saida;
                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.ConsultarNfsePorRpsV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    if (oInfse != null && oInfse.State == System.ServiceModel.CommunicationState.Opened)
                        oInfse.Close();

                    EasySslValidator.RestoreValidation();
                }

            }
        }

        /// <summary>
        /// Lists NFS-e issued by a provider, optionally narrowed by number, one period, taker,
        /// intermediary and page. Optional parts are added only when their inputs are non-empty, so
        /// empty arguments leave the matching elements out of the request. Like
        /// ConsultarNfsePorRpsV2 it declares no local retNfseEasy, so its catch writes the
        /// thread-static field.
        /// </summary>
        internal override string ConsultarNfseServicoPrestadoV2(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNFSe, 
                                                                string dataInicialEmissao, string dataFinalEmissao, 
                                                                string dataInicialCompetencia, string dataFinalCompetencia, 
                                                                string cnpjTomador, string inscricaoTomador, 
                                                                string cnpjIntermediario, string inscricaoIntermediario, 
                                                                string pagina, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseServicoPrestadoV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.ConsultarNfseServicoPrestadoV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                //Inicia o ws
                RenriDex.wsSaatriV21.InfseClient oInfse = null;

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Cria Objeto Lote e insere dados
                    nsSaatriV21.ConsultarNfseServicoPrestadoEnvio consultarNfseServicoPrestadoEnvio = new nsSaatriV21.ConsultarNfseServicoPrestadoEnvio();

                    consultarNfseServicoPrestadoEnvio.Prestador = new nsSaatriV21.tcIdentificacaoPrestador();
                    consultarNfseServicoPrestadoEnvio.Prestador.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                    consultarNfseServicoPrestadoEnvio.Prestador.CpfCnpj.Item = cnpjEmissor;
                    if (FormatarUtils.RemoveFormat(cnpjEmissor, ".-/").Length > 11)
                        consultarNfseServicoPrestadoEnvio.Prestador.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cnpj;
                    else
                        consultarNfseServicoPrestadoEnvio.Prestador.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cpf;
                    consultarNfseServicoPrestadoEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // NumeroNfse is set only when a number is given; otherwise the element stays
                    // unset.
                    if (!string.IsNullOrEmpty(numNFSe)) consultarNfseServicoPrestadoEnvio.NumeroNfse = numNFSe;

                    //Pode Informar DataCompetencia ou DataEmissão
                    if (!string.IsNullOrEmpty(dataInicialEmissao) && !string.IsNullOrEmpty(dataFinalEmissao))
                    {
                        // Item carries at most one period. When both emission dates are present
                        // the emission period wins and any competence dates are ignored. When only
                        // one date of a pair is given that pair is skipped, and with neither pair
                        // complete Item stays unset. Dates are converted by
                        // ConvertUtils.StringToDate.
                        var periodoEmissao = new nsSaatriV21.ConsultarNfseServicoPrestadoEnvioPeriodoEmissao();
                        periodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicialEmissao);
                        periodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinalEmissao);
                        consultarNfseServicoPrestadoEnvio.Item = periodoEmissao;
                    }
                    else if (!string.IsNullOrEmpty(dataInicialCompetencia) && !string.IsNullOrEmpty(dataFinalCompetencia))
                    {
                        var periodoCompetencia = new nsSaatriV21.ConsultarNfseServicoPrestadoEnvioPeriodoCompetencia();
                        periodoCompetencia.DataInicial = ConvertUtils.StringToDate(dataInicialCompetencia);
                        periodoCompetencia.DataFinal = ConvertUtils.StringToDate(dataFinalCompetencia);
                        consultarNfseServicoPrestadoEnvio.Item = periodoCompetencia;
                    }

                    // The taker block depends on cnpjTomador alone. An inscription without a
                    // CPF/CNPJ is dropped, while a CPF/CNPJ without inscription produces the block
                    // with whatever inscricaoTomador holds, null included.
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        consultarNfseServicoPrestadoEnvio.Tomador = new nsSaatriV21.tcIdentificacaoTomador();
                        consultarNfseServicoPrestadoEnvio.Tomador.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                        consultarNfseServicoPrestadoEnvio.Tomador.CpfCnpj.Item = cnpjTomador;
                        if (FormatarUtils.RemoveFormat(cnpjTomador,".-/").Length > 11)
                            consultarNfseServicoPrestadoEnvio.Tomador.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cnpj;
                        else
                            consultarNfseServicoPrestadoEnvio.Tomador.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cpf;

                        consultarNfseServicoPrestadoEnvio.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    // Same rule for the intermediary: only a non-empty cnpjIntermediario creates
                    // the block.
                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultarNfseServicoPrestadoEnvio.Intermediario = new nsSaatriV21.tcIdentificacaoIntermediario();
                        consultarNfseServicoPrestadoEnvio.Intermediario.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                        consultarNfseServicoPrestadoEnvio.Intermediario.CpfCnpj.Item = cnpjIntermediario;
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 11)
                            consultarNfseServicoPrestadoEnvio.Intermediario.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cnpj;
                        else
                            consultarNfseServicoPrestadoEnvio.Intermediario.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cpf;

                        consultarNfseServicoPrestadoEnvio.Intermediario.InscricaoMunicipal = inscricaoIntermediario;
                    }

                    // pagina is copied as a string with no checks; null or empty values pass
                    // through as they are.
                    consultarNfseServicoPrestadoEnvio.Pagina = pagina;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string xml = SharedUtils.XmlUtils.Serialize(consultarNfseServicoPrestadoEnvio);

                    // The argument is built before Log.Debug is called, so GetFormatXml formats
                    // the request even when debug logging is off.
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e por Serviço Prestado sem Assinatura:{0}{1}", Environment.NewLine, SharedUtils.FormatarUtils.GetFormatXml(xml)));

                    //Inicia o ws
                    oInfse = GetClient();

                    WsHelper.GetService<wsSaatriV21.InfseClient, wsSaatriV21.Infse>(oInfse, codIbgeMunicipio, certFileNameOrThumbPrint, senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SaatriV21) ws.ConsultarNfseServicoPrestadoV2().");
                    string cabec = cabecalho.GetCabec("2.01");
                    var saida = oInfse.ConsultarNfseServicoPrestado(cabec, xml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfseServicoPrestadoV2(): {0}{1}", Environment.NewLine, saida));

                    return saida;
                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.ConsultarNfseServicoPrestadoV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    if (oInfse != null && oInfse.State == System.ServiceModel.CommunicationState.Opened)
                        oInfse.Close();

                    EasySslValidator.RestoreValidation();
                }             

            }
        }


        /// <summary>
        /// Lists NFS-e taken as a service, on behalf of a consulting party. It differs from
        /// ConsultarNfseServicoPrestadoV2 by the mandatory Consulente block and by a separate
        /// handler for FaultException&lt;ExcecaoDetalhes&gt;, which gives the same -1015 result as
        /// the general handler. Its own local retNfseEasy hides the thread-static field.
        /// </summary>
        internal override string ConsultarNfseServicoTomadoV2(string codIbgeMunicipio, string cnpjConsulente, string inscricaoConsulente,
                                                                string cnpjEmissor, string inscricaoEmissor, string numNFSe,
                                                                string dataInicialEmissao, string dataFinalEmissao,
                                                                string dataInicialCompetencia, string dataFinalCompetencia,
                                                                string cnpjTomador, string inscricaoTomador,
                                                                string cnpjIntermediario, string inscricaoIntermediario,
                                                                string pagina, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseServicoTomadoV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.ConsultarNfseServicoTomadoV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                //Variaveis
                RenriDex.FrameWork.RetNfseEasy retNfseEasy = null;
                RenriDex.wsSaatriV21.InfseClient oInfse = null;

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Cria Objeto Lote e preenche os dados
                    nsSaatriV21.ConsultarNfseServicoTomadoEnvio consultarNfseServicoTomadoEnvio = new nsSaatriV21.ConsultarNfseServicoTomadoEnvio();

                    // Consulente and Prestador are always created, even for empty arguments; only
                    // the optional filters below depend on their inputs.
                    consultarNfseServicoTomadoEnvio.Consulente = new nsSaatriV21.tcIdentificacaoConsulente();
                    consultarNfseServicoTomadoEnvio.Consulente.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                    consultarNfseServicoTomadoEnvio.Consulente.CpfCnpj.Item = cnpjConsulente;
                    if (FormatarUtils.RemoveFormat(cnpjConsulente, ".-/").Length > 11)
                        consultarNfseServicoTomadoEnvio.Consulente.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cnpj;
                    else
                        consultarNfseServicoTomadoEnvio.Consulente.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cpf;
                    consultarNfseServicoTomadoEnvio.Consulente.InscricaoMunicipal = inscricaoConsulente;

                    consultarNfseServicoTomadoEnvio.Prestador = new nsSaatriV21.tcIdentificacaoPrestador();
                    consultarNfseServicoTomadoEnvio.Prestador.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                    consultarNfseServicoTomadoEnvio.Prestador.CpfCnpj.Item = cnpjEmissor;
                    if (FormatarUtils.RemoveFormat(cnpjEmissor, ".-/").Length > 11)
                        consultarNfseServicoTomadoEnvio.Prestador.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cnpj;
                    else
                        consultarNfseServicoTomadoEnvio.Prestador.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cpf;
                    consultarNfseServicoTomadoEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    if (!string.IsNullOrEmpty(numNFSe)) consultarNfseServicoTomadoEnvio.NumeroNfse = numNFSe;

                    //Pode Informar DataCompetencia ou DataEmissão
                    if (!string.IsNullOrEmpty(dataInicialEmissao) && !string.IsNullOrEmpty(dataFinalEmissao))
                    {
                        // Period choice is the same as in the service-provided query: emission
                        // first, then competence, each only when both of its dates are present.
                        var periodoEmissao = new nsSaatriV21.ConsultarNfseServicoTomadoEnvioPeriodoEmissao();
                        periodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicialEmissao);
                        periodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinalEmissao);
                        consultarNfseServicoTomadoEnvio.Item = periodoEmissao;
                    }
                    else if (!string.IsNullOrEmpty(dataInicialCompetencia) && !string.IsNullOrEmpty(dataFinalCompetencia))
                    {
                        var periodoCompetencia = new nsSaatriV21.ConsultarNfseServicoTomadoEnvioPeriodoCompetencia();
                        periodoCompetencia.DataInicial = ConvertUtils.StringToDate(dataInicialCompetencia);
                        periodoCompetencia.DataFinal = ConvertUtils.StringToDate(dataFinalCompetencia);
                        consultarNfseServicoTomadoEnvio.Item = periodoCompetencia;
                    }

                    // Taker and intermediary are each added only when their CPF/CNPJ is non-empty,
                    // as in the service-provided query.
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        consultarNfseServicoTomadoEnvio.Tomador = new nsSaatriV21.tcIdentificacaoTomador();
                        consultarNfseServicoTomadoEnvio.Tomador.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                        consultarNfseServicoTomadoEnvio.Tomador.CpfCnpj.Item = cnpjTomador;
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 11)
                            consultarNfseServicoTomadoEnvio.Tomador.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cnpj;
                        else
                            consultarNfseServicoTomadoEnvio.Tomador.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cpf;

                        consultarNfseServicoTomadoEnvio.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultarNfseServicoTomadoEnvio.Intermediario = new nsSaatriV21.tcIdentificacaoIntermediario();
                        consultarNfseServicoTomadoEnvio.Intermediario.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                        consultarNfseServicoTomadoEnvio.Intermediario.CpfCnpj.Item = cnpjIntermediario;
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 11)
                            consultarNfseServicoTomadoEnvio.Intermediario.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cnpj;
                        else
                            consultarNfseServicoTomadoEnvio.Intermediario.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cpf;

                        consultarNfseServicoTomadoEnvio.Intermediario.InscricaoMunicipal = inscricaoIntermediario;
                    }

                    // Page is copied as given, with no range check.
                    consultarNfseServicoTomadoEnvio.Pagina = pagina;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string xml = SharedUtils.XmlUtils.Serialize(consultarNfseServicoTomadoEnvio);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e por Serviço Prestado sem Assinatura:{0}{1}", Environment.NewLine, SharedUtils.FormatarUtils.GetFormatXml(xml)));

                    //Inicia o ws
                    oInfse = GetClient();

                    WsHelper.GetService<wsSaatriV21.InfseClient, wsSaatriV21.Infse>(oInfse, codIbgeMunicipio, certFileNameOrThumbPrint, senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SaatriV21) ws.ConsultarNfseServicoTomadoV2().");
                    string cabec = cabecalho.GetCabec("2.01");
                    var saida = oInfse.ConsultarNfseServicoTomado(cabec, xml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfseServicoTomadoV2(): {0}{1}", Environment.NewLine, saida));

                    return saida;

                }
                catch (FaultException<RenriDex.wsSaatriV21.ExcecaoDetalhes> fex)
                {
                    // This handler comes before the general one because C# requires a catch for a
                    // derived exception type to precede one for Exception. Both answer -1015 with
                    // the message and stack trace.
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(fex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.ConsultarNfseServicoTomado().", fex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.ConsultarNfseServicoTomado().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    if (oInfse != null && oInfse.State == System.ServiceModel.CommunicationState.Opened)
                        oInfse.Close();

                    EasySslValidator.RestoreValidation();
                }

            }
        }


        /// <summary>
        /// Asks the service to cancel one NFS-e. The request identifies it by issuer CPF/CNPJ,
        /// municipal registration, number and municipality code, optionally with a cancellation
        /// code. It also carries an Id that includes the current time of day. The web call follows
        /// the common sequence, and every exception becomes -1015 XML, with
        /// FaultException&lt;ExcecaoDetalhes&gt; handled in its own catch.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                //Variaveis
                RenriDex.FrameWork.RetNfseEasy retNfseEasy = null;
                RenriDex.wsSaatriV21.InfseClient oInfse = null;

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Cria Objeto Lote e preenche os dados
                    nsSaatriV21.CancelarNfseEnvio cancelarNfseEnvio = new nsSaatriV21.CancelarNfseEnvio();

                    // The request is assembled level by level, since each nested object must exist
                    // before its members can be set.
                    cancelarNfseEnvio.Pedido = new nsSaatriV21.tcPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento = new nsSaatriV21.tcInfPedidoCancelamento();

                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nsSaatriV21.tcIdentificacaoNfse();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nsSaatriV21.tcCpfCnpj();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cnpj;
                    else
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nsSaatriV21.ItemChoiceType.Cpf;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // codIbgeMunicipio is trimmed and must parse as an Int32 under the current
                    // culture: " 1234567 " gives 1234567. A non-numeric value throws and is
                    // answered with -1015 before any client is created.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());

                    // The code is sent only when given. CodigoCancelamentoSpecified follows the
                    // XmlSerializer convention, so while it stays false CodigoCancelamento is left
                    // out of the XML. The value goes through ConvertUtils.GetUltimoSbyte, a
                    // different helper from the GetSbyte used by SubstituirNfseTxtV2.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                    }

                    // The Id appends the local time of day to "Canc_", cnpj and the number, and
                    // the custom format writes seconds without padding. At 14:05:09.123, cnpj
                    // "12345678000190" and number "15" give "Canc_1234567800019015-14h05m9s123ms".
                    // Two calls for the same NFS-e in the same millisecond get the same Id.
                    string idCancel = string.Format("Canc_{0}{1}{2}", cnpj, numNFSe, System.DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id = idCancel;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string xml = SharedUtils.XmlUtils.Serialize(cancelarNfseEnvio);

                    //Inicia o ws
                    oInfse = GetClient();

                    WsHelper.GetService<wsSaatriV21.InfseClient, wsSaatriV21.Infse>(oInfse, codIbgeMunicipio, certFileNameOrThumbPrint, senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SaatriV21) ws.CancelarNfseV2().");

                    string cabec = cabecalho.GetCabec("2.01");

                    // Header and request are logged formatted before the call; the XML actually
                    // sent is still the unformatted xml string.
                    ProjetoBase.Log.Debug(string.Format("Cabeçalho e Documento XML do pedido de Cancelamento Sem Assinatura:{0}Cabeçalho/Cancelamento:{0}{1}{0}{2}", Environment.NewLine, SharedUtils.FormatarUtils.GetFormatXml(cabec), SharedUtils.FormatarUtils.GetFormatXml(xml)));

                    var saida = oInfse.CancelarNfse(cabec, xml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfseV2(): {0}{1}", Environment.NewLine, saida));

                    return saida;

                }
                catch (FaultException<RenriDex.wsSaatriV21.ExcecaoDetalhes> fex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(fex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.CancelarNfse().", fex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    if (oInfse != null && oInfse.State == System.ServiceModel.CommunicationState.Opened)
                        oInfse.Close();

                    EasySslValidator.RestoreValidation();
                }

            }
        }


        /// <summary>
        /// Common sender for batch reception. It takes ready XML, adds the 2.01 header and calls
        /// RecepcionarLoteRps. Being private, it is reached only from RecepcionarLoteRpsV2. The
        /// reply is returned as received; SOAP faults and all other exceptions become -1015 XML.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SaatriV21.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                RenriDex.FrameWork.RetNfseEasy retNfseEasy = null;
                RenriDex.wsSaatriV21.InfseClient oInfse = null;

                try
                {
                    // Inside the try, so RestoreValidation in finally runs even if the override
                    // itself throws.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //Inicia o ws
                    oInfse = GetClient();

                    WsHelper.GetService<wsSaatriV21.InfseClient, wsSaatriV21.Infse>(oInfse, codIbgeMunicipio, certFileNameOrThumbPrint, senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SaatriV21) ws.RecepcionarLoteRpsV2.");

                    string cabec = cabecalho.GetCabec("2.01");

                    // The formatted copy exists only for the log; RecepcionarLoteRps receives the
                    // original conteudoLoteXml.
                    ProjetoBase.Log.Debug(string.Format("XML sem Assinatura:{0}Cabeçalho/RecepcionarLoteRps:{0}{1}{0}{2}", Environment.NewLine, SharedUtils.FormatarUtils.GetFormatXml(cabec), SharedUtils.FormatarUtils.GetFormatXml(conteudoLoteXml)));

                    var saida = oInfse.RecepcionarLoteRps(cabec, conteudoLoteXml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRpsV2(): {0}{1}", Environment.NewLine, saida));

                    return saida;

                }
                catch (FaultException<RenriDex.wsSaatriV21.ExcecaoDetalhes> fex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(fex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.RecepcionarLoteRps().", fex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.RecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    if (oInfse != null && oInfse.State == System.ServiceModel.CommunicationState.Opened)
                        oInfse.Close();

                    EasySslValidator.RestoreValidation();
                }

            }
        }

          
        /// <summary>
        /// Common sender for generation, reached from GerarNfseV2 with caller XML and from
        /// GerarNfseTxtV2 with XML serialized from the mapped RPS. Three handlers split the
        /// failures only for logging. A MessageSecurityException also logs its inner exception, and
        /// a FaultException&lt;ExcecaoDetalhes&gt; logs the CodigoErro and Mensagem of its detail.
        /// All three return the same -1015 XML.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método SaatriV21.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                RenriDex.FrameWork.RetNfseEasy retNfseEasy = null;
                RenriDex.wsSaatriV21.InfseClient oInfse = null;

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //Inicia o ws
                    oInfse = GetClient();

                    WsHelper.GetService<wsSaatriV21.InfseClient, wsSaatriV21.Infse>(oInfse, codIbgeMunicipio, certFileNameOrThumbPrint, senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SaatriV21) ws.GerarNfseV2.");

                    string cabec = cabecalho.GetCabec("2.01");

                    ProjetoBase.Log.Debug(string.Format("Cabeçalho e Documento XML do pedido de Cancelamento Sem Assinatura:{0}Cabeçalho/GerarNfseV2:{0}{1}{0}{2}", Environment.NewLine, SharedUtils.FormatarUtils.GetFormatXml(cabec), SharedUtils.FormatarUtils.GetFormatXml(conteudoRpsXml)));

                    // Whatever string the service returns is passed back unchanged; nothing here
                    // inspects it.
                    var saida = oInfse.GerarNfse(cabec, conteudoRpsXml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.GerarNfse(): {0}{1}", Environment.NewLine, saida));

                    return saida;

                }
                catch (System.ServiceModel.Security.MessageSecurityException secEx)
                {
                    // The inner exception is written as its own log entry next to the outer one.
                    ProjetoBase.Log.Error("Erro em (SaatriV21) InternalGerarNfseV2(). MessageSecurityException", secEx);
                    ProjetoBase.Log.Error("Erro em (SaatriV21) InternalGerarNfseV2(). MessageSecurityException inner exception", secEx.InnerException);
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(secEx);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.GerarNfse().", secEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                catch (FaultException<RenriDex.wsSaatriV21.ExcecaoDetalhes> fex)
                {
                    // Detail is the ExcecaoDetalhes object carried by the fault; its code and
                    // message are logged as separate lines before the full exception.
                    ProjetoBase.Log.Error("Código: " + fex.Detail.CodigoErro);
                    ProjetoBase.Log.Error("Mensagem: " + fex.Detail.Mensagem);
                    ProjetoBase.Log.Error("Falha na especificacao do contrato SOAP (contractually-specified SOAP faults)", fex);
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(fex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.GerarNfse().", fex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.GerarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Same close rule as the other senders: only an Opened client is closed, and
                    // the log entry is written only in that case.
                    if (oInfse != null && oInfse.State == System.ServiceModel.CommunicationState.Opened)
                    {
                        ProjetoBase.Log.Error("Fechando WCF Client...");
                        oInfse.Close();
                    }

                    EasySslValidator.RestoreValidation();
                }

            }
        }


  

        /// <summary>
        /// Builds a new client on every call and caches nothing, so each operation uses its own
        /// channel and closes it in its finally block. The binding combines transport security with
        /// a user-name credential carried in the SOAP message. The address given here is the one
        /// the client is constructed with, and callers hand the client to WsHelper.GetService
        /// before use.
        /// </summary>
        private static RenriDex.wsSaatriV21.InfseClient GetClient()
        {
                
                // The security mode is fixed in the constructor; the message credential type below
                // only applies because the mode includes message credentials.
                BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportWithMessageCredential);
                binding.Name = "BasicHttpBinding_Infse";
                binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
                        
                return new RenriDex.wsSaatriV21.InfseClient(binding, new EndpointAddress("http://tempuri.org"));

        }

        /// <summary>
        /// Common sender for substitution, reached from SubstituirNfseV2 with caller XML and from
        /// SubstituirNfseTxtV2 with the serialized SubstituirNfseEnvio. It logs the received
        /// document formatted, sends it with the 2.01 header through SubstituirNfse, and returns
        /// the reply unchanged, or -1015 XML on any exception.
        /// </summary>
        private static string InternalSubstituirNfseV2(string codIbgeMunicipio, string conteudoSubstitutoXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalSubstituirNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método SaatriV21.InternalSubstituirNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                RenriDex.wsSaatriV21.InfseClient oInfse = null;
                RenriDex.FrameWork.RetNfseEasy retNfseEasy = null;

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");
                    ProjetoBase.Log.Debug(string.Format("RPS sem assinatura:{0}{1}", Environment.NewLine, SharedUtils.FormatarUtils.GetFormatXml(conteudoSubstitutoXml)));

                    //Inicia o ws
                    oInfse = GetClient();
                    WsHelper.GetService<wsSaatriV21.InfseClient, wsSaatriV21.Infse>(oInfse, codIbgeMunicipio, certFileNameOrThumbPrint, senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SaatriV21) ws.SubstituirNfseV2.");

                    string cabec = cabecalho.GetCabec("2.01");

                    // The header and the untouched document are the two arguments; the formatted
                    // copy logged above is not sent.
                    var saida = oInfse.SubstituirNfse(cabec, conteudoSubstitutoXml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.SubstituirNfse(): {0}{1}", Environment.NewLine, saida));

                    return saida;
                }
                catch (FaultException<RenriDex.wsSaatriV21.ExcecaoDetalhes> fex)
                {
                    ProjetoBase.Log.Error("Falha na especificacao do contrato SOAP (contractually-specified SOAP faults)", fex);
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(fex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.SubstituirNfse().", fex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.SubstituirNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    if (oInfse != null && oInfse.State == System.ServiceModel.CommunicationState.Opened)
                        oInfse.Close();

                    EasySslValidator.RestoreValidation();
                }

            }
        }


        /// <summary>
        /// Calls the service operation IncluirOutrasInformacoesNaNfse with inscricao, numNfse,
        /// codVerificacao and outrasObs as four separate arguments, without a header. It follows
        /// the same validator, client and close sequence as the other senders and returns the reply
        /// unchanged, or -1015 XML on any exception.
        /// </summary>
        internal static string IncluirOutrasInformacoesNaNfse(string ambiente, string codIbgeMunicipio, string inscricao, 
                                                             string numNfse, string codVerificacao, string outrasObs,  string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("IncluirOutrasInformacoesNaNfse"))
            {
                RenriDex.wsSaatriV21.InfseClient oInfse = null;
                RenriDex.FrameWork.RetNfseEasy retNfseEasy = null;

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Inicie nova instancia de Client
                    oInfse = GetClient();

                    // The municipality, certificate and password passed here are the only
                    // configuration the client receives before the call.
                    WsHelper.GetService<wsSaatriV21.InfseClient, wsSaatriV21.Infse>(oInfse, codIbgeMunicipio, certFileNameOrThumbPrint, senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SaatriV21) ws.IncluirOutrasInformacoesNaNfse.");

                    var saida = oInfse.IncluirOutrasInformacoesNaNfse(inscricao, numNfse, codVerificacao, outrasObs);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.IncluirOutrasInformacoesNaNfse(): {0}{1}", Environment.NewLine, saida));

                    return saida;
                }
                catch (FaultException<RenriDex.wsSaatriV21.ExcecaoDetalhes> fex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(fex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.IncluirOutrasInformacoesNaNfse().", fex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsSaatriV21) ws.IncluirOutrasInformacoesNaNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    if (oInfse != null && oInfse.State == System.ServiceModel.CommunicationState.Opened)
                        oInfse.Close();

                    EasySslValidator.RestoreValidation();
                }

            }
        }


        /// <summary>
        /// Maps the first RPS of a parsed ABRASF lot, field by field, into the service's
        /// tcDeclaracaoPrestacaoServico. Before each step that can throw, it stores a step name in
        /// posicaoCodigo, which the caller appends to its error message. Optional numbers are set
        /// together with their Specified flag, so XmlSerializer leaves them out when the source
        /// text is empty, and plain strings are copied only when non-empty. It throws on text it
        /// cannot parse and leaves the handling to the caller.
        /// </summary>
        private tcDeclaracaoPrestacaoServico InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
{
    ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
    // Only this first RPS is mapped; the rest of ListaRps is ignored. First() throws
    // InvalidOperationException on an empty list before posicaoCodigo is assigned, so the caller's
    // variable keeps the value it had before the call.
    var RpsAbrasf = loteRpsAbrasf.ListaRps.First();

    posicaoCodigo = "Inicia criação do RPS";
    ProjetoBase.Log.Debug("Criando registro do RPS");

    tcDeclaracaoPrestacaoServico rps = new tcDeclaracaoPrestacaoServico();

    tcInfDeclaracaoPrestacaoServico declaracao = new tcInfDeclaracaoPrestacaoServico();

    tcInfRps infRps = new tcInfRps();

    rps.InfDeclaracaoPrestacaoServico = declaracao;
    declaracao.Rps = infRps;

    // Tipo is converted with ConvertUtils.GetSbyte, while a generated Id below uses the Tipo text
    // as read. With no IdRps, Num "10", Serie "A" and Tipo "1" give the Id "Rps10A1".
    infRps.IdentificacaoRps = new tcIdentificacaoRps()
    {
        Numero = RpsAbrasf.Num,
        Serie = RpsAbrasf.Serie,
        Tipo = ConvertUtils.GetSbyte(RpsAbrasf.Tipo)
    };

    //Caso seja informado o id completo do RPS, será utilizado, caso contrário, será gerado.
    if (!string.IsNullOrEmpty(RpsAbrasf.IdRps))
        declaracao.Id = RpsAbrasf.IdRps;
    else
        declaracao.Id = "Rps" + RpsAbrasf.Num + RpsAbrasf.Serie + RpsAbrasf.Tipo;

    posicaoCodigo = "DataEmissao";
    // DateTime.Parse uses the current thread's culture. A missing or empty DataEmissao throws here
    // and is reported under the step name DataEmissao.
    infRps.DataEmissao = DateTime.Parse(RpsAbrasf.DataEmissao);

    posicaoCodigo = "Status";
    infRps.Status = ConvertUtils.GetSbyte(RpsAbrasf.Status);

    posicaoCodigo = "RegimeEspecialTributacao";
    // Convert.ToSByte accepts only whole numbers from -128 to 127; anything else throws and is
    // reported as RegimeEspecialTributacao.
    if (!string.IsNullOrEmpty(RpsAbrasf.RegimeEspecialTributacao))
    {
        declaracao.RegimeEspecialTributacao = Convert.ToSByte(RpsAbrasf.RegimeEspecialTributacao);
        declaracao.RegimeEspecialTributacaoSpecified = true;
    }

    var optanteSimples = RpsAbrasf.OptanteSimplesNacional;
    // Only "S" or "1" mean yes and give 1. Every other value, including "N", a lowercase "s",
    // empty or null, gives 2. The same rule is applied to IncentivoFiscal below.
    declaracao.OptanteSimplesNacional = optanteSimples == "S" || optanteSimples == "1" ? (sbyte)1 : (sbyte)2;

    var incentivador = RpsAbrasf.IncentivadorCultural;
    declaracao.IncentivoFiscal = incentivador == "S" || incentivador == "1" ? (sbyte)1 : (sbyte)2;

    //Competencia
    posicaoCodigo = "CompetenciaV2";
    // Uses IsNullOrWhiteSpace, unlike the IsNullOrEmpty checks elsewhere, so a competence made
    // only of spaces is skipped instead of reaching DateTime.Parse.
    if (!string.IsNullOrWhiteSpace(RpsAbrasf.CompetenciaV2))
        declaracao.Competencia = DateTime.Parse(RpsAbrasf.CompetenciaV2);

    posicaoCodigo = "RpsSubstituida";
    // The replaced-RPS block is created only when its number is present. Series and type are then
    // taken as they are, with the type converted by GetSbyte.
    if (!string.IsNullOrEmpty(RpsAbrasf.NumSubst))
    {
        infRps.RpsSubstituido = new tcIdentificacaoRps()
        {
            Numero = RpsAbrasf.NumSubst,
            Serie = RpsAbrasf.SerieSubst,
            Tipo = ConvertUtils.GetSbyte(RpsAbrasf.TipoSubst)
        };
    }

    // Servico and its Valores are always created, so the service block exists in every request
    // even if no value is filled.
    declaracao.Servico = new tcDadosServico() { Valores = new tcValoresDeclaracaoServico() };

    posicaoCodigo = "Valor Serviços";
    // ValorServicos has no Specified flag, so when the text is empty it stays at the decimal
    // default 0. decimal.Parse follows the current culture: under en-US "1234.56" gives 1234.56,
    // and "1234,56" gives 123456 because the comma is read as a group separator.
    if (!string.IsNullOrEmpty(RpsAbrasf.ValorServicos))
        declaracao.Servico.Valores.ValorServicos = decimal.Parse(RpsAbrasf.ValorServicos);

    //Valor Deduções
    if (!string.IsNullOrEmpty(RpsAbrasf.ValorDeducoes))
    {
        // From here each amount sets its step name inside its own if, so the name changes only for
        // values that are parsed. Each parsed value turns on its Specified flag so that it is
        // written to the XML.
        posicaoCodigo = "Valor deduções";
        declaracao.Servico.Valores.ValorDeducoes = decimal.Parse(RpsAbrasf.ValorDeducoes);
        declaracao.Servico.Valores.ValorDeducoesSpecified = true;
    }

    //Pis
    if (!string.IsNullOrEmpty(RpsAbrasf.ValorPis))
    {
        posicaoCodigo = "Valor PIS";
        declaracao.Servico.Valores.ValorPis = decimal.Parse(RpsAbrasf.ValorPis);
        declaracao.Servico.Valores.ValorPisSpecified = true;
    }

    //Cofins
    if (!string.IsNullOrEmpty(RpsAbrasf.ValorCofins))
    {
        posicaoCodigo = "Valor Cofins";
        declaracao.Servico.Valores.ValorCofins = decimal.Parse(RpsAbrasf.ValorCofins);
        declaracao.Servico.Valores.ValorCofinsSpecified = true;
    }

    //Inss
    if (!string.IsNullOrEmpty(RpsAbrasf.ValorInss))
    {
        posicaoCodigo = "Valor INSS";
        declaracao.Servico.Valores.ValorInss = decimal.Parse(RpsAbrasf.ValorInss);
        declaracao.Servico.Valores.ValorInssSpecified = true;
    }

    //Ir
    if (!string.IsNullOrEmpty(RpsAbrasf.ValorIr))
    {
        posicaoCodigo = "Valor IR";
        declaracao.Servico.Valores.ValorIr = decimal.Parse(RpsAbrasf.ValorIr);
        declaracao.Servico.Valores.ValorIrSpecified = true;
    }

    //Csll
    if (!string.IsNullOrEmpty(RpsAbrasf.ValorCsll))
    {
        posicaoCodigo = "Valor CSLL";
        declaracao.Servico.Valores.ValorCsll = decimal.Parse(RpsAbrasf.ValorCsll);
        declaracao.Servico.Valores.ValorCsllSpecified = true;
    }

    //OutrasRetenções
    if (!string.IsNullOrEmpty(RpsAbrasf.OutrasRetencoes))
    {
        posicaoCodigo = "Outras Retenções";
        declaracao.Servico.Valores.OutrasRetencoes = decimal.Parse(RpsAbrasf.OutrasRetencoes);
        declaracao.Servico.Valores.OutrasRetencoesSpecified = true;
    }

    //Aliquota
    if (!string.IsNullOrEmpty(RpsAbrasf.Aliquota))
    {
        posicaoCodigo = "Aliquota";
        declaracao.Servico.Valores.Aliquota = decimal.Parse(RpsAbrasf.Aliquota);
        declaracao.Servico.Valores.AliquotaSpecified = true;
    }

    //ValorIss
    if (!string.IsNullOrEmpty(RpsAbrasf.ValorIss))
    {
        posicaoCodigo = "Valor ISS";
        declaracao.Servico.Valores.ValorIss = decimal.Parse(RpsAbrasf.ValorIss);
        declaracao.Servico.Valores.ValorIssSpecified = true;
    }

    //DescontoCondicionado
    if (!string.IsNullOrEmpty(RpsAbrasf.DescontoCondicionado))
    {
        posicaoCodigo = "Desconto Condicionado";
        declaracao.Servico.Valores.DescontoCondicionado = decimal.Parse(RpsAbrasf.DescontoCondicionado);
        declaracao.Servico.Valores.DescontoCondicionadoSpecified = true;
    }

    //DescontoIncondicionado
    if (!string.IsNullOrEmpty(RpsAbrasf.DescontoIncondicionado))
    {
        posicaoCodigo = "Desconto Incondicionado";
        declaracao.Servico.Valores.DescontoIncondicionado = decimal.Parse(RpsAbrasf.DescontoIncondicionado);
        declaracao.Servico.Valores.DescontoIncondicionadoSpecified = true;
    }

    posicaoCodigo = "IssRetido";
    // IssRetido is always set, with no emptiness check, unlike the optional values around it.
    declaracao.Servico.IssRetido = ConvertUtils.GetSbyte(RpsAbrasf.IssRetido);

    if (!string.IsNullOrEmpty(RpsAbrasf.ItemListaServico))
        declaracao.Servico.ItemListaServico = RpsAbrasf.ItemListaServico;

    // The V2-suffixed source fields are the ones this mapping reads; here ResponsavelRetencaoV2
    // feeds ResponsavelRetencao.
    if (!string.IsNullOrEmpty(RpsAbrasf.ResponsavelRetencaoV2))
    {
        posicaoCodigo = "Responsável retenção";
        declaracao.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(RpsAbrasf.ResponsavelRetencaoV2);
        declaracao.Servico.ResponsavelRetencaoSpecified = true;
    }

    if (!string.IsNullOrEmpty(RpsAbrasf.CodigoCnae))
    {
        posicaoCodigo = "Código CNAE";
        // Convert.ToInt32 needs plain digits, so a CNAE written with dots or a dash throws and is
        // reported as Código CNAE.
        declaracao.Servico.CodigoCnae = Convert.ToInt32(RpsAbrasf.CodigoCnae);
        declaracao.Servico.CodigoCnaeSpecified = true;
    }

    if (!string.IsNullOrEmpty(RpsAbrasf.CodigoTributacaoMunicipio))
        declaracao.Servico.CodigoTributacaoMunicipio = RpsAbrasf.CodigoTributacaoMunicipio;

    if (!string.IsNullOrEmpty(RpsAbrasf.Discriminacao))
        declaracao.Servico.Discriminacao = RpsAbrasf.Discriminacao;

    if (!string.IsNullOrEmpty(RpsAbrasf.CodigoMunicipio))
    {
        posicaoCodigo = "Código Município";
        // CodigoMunicipio has no Specified flag and is set only when text is present; otherwise it
        // keeps the int default 0.
        declaracao.Servico.CodigoMunicipio = int.Parse(RpsAbrasf.CodigoMunicipio);
    }

    //Campo CodigoPaisV2 ao invés de CodigoPais
    if (!string.IsNullOrEmpty(RpsAbrasf.CodigoPaisV2))
        declaracao.Servico.CodigoPais = RpsAbrasf.CodigoPaisV2;

    // The step name is set before the check, so a failing sbyte.Parse of ExigibilidadeISSV2 is
    // reported as ExigibilidadeIss. The value must be a whole number from -128 to 127.
    posicaoCodigo = "ExigibilidadeIss";
    //Campo ExigibilidadeISSV2 ao invés de ExigibilidadeISS
    if (!string.IsNullOrEmpty(RpsAbrasf.ExigibilidadeISSV2))
        declaracao.Servico.ExigibilidadeISS = sbyte.Parse(RpsAbrasf.ExigibilidadeISSV2);

    //Campo MunicipioIncidenciaV2 ao invés de MunicipioIncidencia
    if (!string.IsNullOrEmpty(RpsAbrasf.MunicipioIncidenciaV2))
    {
        posicaoCodigo = "Município Incidência";
        declaracao.Servico.MunicipioIncidencia = Convert.ToInt32(RpsAbrasf.MunicipioIncidenciaV2);
        declaracao.Servico.MunicipioIncidenciaSpecified = true;
    }

    //Campo NumeroProcessoV2 ao invés de NumeroProcesso
    if (!string.IsNullOrEmpty(RpsAbrasf.NumeroProcessoV2))
        declaracao.Servico.NumeroProcesso = RpsAbrasf.NumeroProcessoV2;

    posicaoCodigo = "Dados do prestador";
    // Prestador is mandatory: CpfCnpjPrestador is read without a null check, so a missing value
    // throws here under "Dados do prestador". The CPF/CNPJ choice counts characters as given, with
    // no punctuation removed: 11 gives Cpf, 12 or more gives Cnpj.
    declaracao.Prestador = new tcIdentificacaoPrestador()
    {
        CpfCnpj = new tcCpfCnpj()
        {
            Item = RpsAbrasf.CpfCnpjPrestador,
            ItemElementName = RpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
        },

        InscricaoMunicipal = RpsAbrasf.InscricaoPrestador
    };

    // The taker element is always created, even when none of its fields is filled.
    declaracao.Tomador = new tcDadosTomador();

    if (!string.IsNullOrEmpty(RpsAbrasf.RazaoSocialTomador))
        declaracao.Tomador.RazaoSocial = RpsAbrasf.RazaoSocialTomador;

    //Campo CpfCnpjTomador ao invés de CnpjTomador
    if (!string.IsNullOrEmpty(RpsAbrasf.CpfCnpjTomador))
    {
        // The identification block exists only when a CPF/CNPJ is present; an inscription on its
        // own is not sent.
        declaracao.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

        posicaoCodigo = "CNPJ/CPF do tomador";
        //Campo: CpfCnpjTomador, INscricaoMunicipal; ao invés de:CnpjTomador, CpfTomador, InscricaoTomador
        declaracao.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
        {
            Item = RpsAbrasf.CpfCnpjTomador,
            ItemElementName = RpsAbrasf.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
        };

        if (!string.IsNullOrEmpty(RpsAbrasf.InscricaoTomador))
            declaracao.Tomador.IdentificacaoTomador.InscricaoMunicipal = RpsAbrasf.InscricaoTomador;

    }

    //Campo: Endereco: Cep(CepFormatado); ao invés de: Endereco, Cep.
    if (!string.IsNullOrEmpty(RpsAbrasf.EnderecoTomador))
    {
        posicaoCodigo = "Endereço Tomador";
        // The address is built only when the street is present. Numero and Uf are copied inside
        // the block without checks, null included. Complement, district, city code, country and
        // postal code each need their own value.
        declaracao.Tomador.Endereco = new tcEndereco()
        {
            Endereco = RpsAbrasf.EnderecoTomador,
            Numero = RpsAbrasf.NumeroEnderecoTomador
        };

        if (!string.IsNullOrEmpty(RpsAbrasf.ComplementoTomador))
            declaracao.Tomador.Endereco.Complemento = RpsAbrasf.ComplementoTomador;

        if (!string.IsNullOrEmpty(RpsAbrasf.BairroTomador))
            declaracao.Tomador.Endereco.Bairro = RpsAbrasf.BairroTomador;
        
        if (!string.IsNullOrEmpty(RpsAbrasf.CodigoMunicipioTomador))
        {
            posicaoCodigo = "Código do município do Tomador";

            declaracao.Tomador.Endereco.CodigoMunicipio = int.Parse(RpsAbrasf.CodigoMunicipioTomador);
            declaracao.Tomador.Endereco.CodigoMunicipioSpecified = true;
        }
        declaracao.Tomador.Endereco.Uf = RpsAbrasf.UfTomador;

        //Campo: CodigoPaisTomadorV2 ao invés de: CodigoPaisTomador.
        if (!string.IsNullOrEmpty(RpsAbrasf.CodigoPaisTomadorV2))
            declaracao.Tomador.Endereco.CodigoPais = RpsAbrasf.CodigoPaisTomadorV2;

        if(!string.IsNullOrEmpty(RpsAbrasf.CepTomador))
        {
            posicaoCodigo = "Cep do Tomador";
            declaracao.Tomador.Endereco.Cep = RpsAbrasf.CepTomador;
        }

    }

    //Campo: EmailTomador, TelefoneTomador; ao invés de: Email, DddTelefone, TelefoneTomador.
    if (!string.IsNullOrEmpty(RpsAbrasf.EmailTomador) || !string.IsNullOrEmpty(RpsAbrasf.TelefoneTomador))
    {
        // A contact block is created when at least one of e-mail and phone is present, and each of
        // the two is filled only if present.
        declaracao.Tomador.Contato = new tcContato();

        if (!string.IsNullOrEmpty(RpsAbrasf.EmailTomador))
            declaracao.Tomador.Contato.Email = RpsAbrasf.EmailTomador;

        if (!string.IsNullOrEmpty(RpsAbrasf.TelefoneTomador))
            declaracao.Tomador.Contato.Telefone = RpsAbrasf.TelefoneTomador;
    }

    // The intermediary is included when it has a name, a municipal registration or a CPF/CNPJ. The
    // CPF/CNPJ is always read for the element choice, so a name or registration given with a null
    // CpfCnpjIntermediario throws at the Length read. That failure is reported under "CNPJ/CPF
    // Intermediário".
    if (!(string.IsNullOrEmpty(RpsAbrasf.RazaoSocialIntermediario) && string.IsNullOrEmpty(RpsAbrasf.InscricaoIntermediario)) || !string.IsNullOrEmpty(RpsAbrasf.CpfCnpjIntermediario))
    {
        declaracao.Intermediario = new tcDadosIntermediario();

        if (!string.IsNullOrEmpty(RpsAbrasf.RazaoSocialIntermediario))
            declaracao.Intermediario.RazaoSocial = RpsAbrasf.RazaoSocialIntermediario;

        declaracao.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();

        posicaoCodigo = "CNPJ/CPF Intermediário";
        declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
        {
            Item = RpsAbrasf.CpfCnpjIntermediario,
            ItemElementName = RpsAbrasf.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
        };

        if (!string.IsNullOrEmpty(RpsAbrasf.InscricaoIntermediario))
            declaracao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = RpsAbrasf.InscricaoIntermediario;

    }

    // Construction data depends on the work code; Art is copied alongside it whether or not it is
    // filled.
    if (!string.IsNullOrEmpty(RpsAbrasf.CCCodigoObra))
    {
        posicaoCodigo = "Código de Obra";
        declaracao.ConstrucaoCivil = new tcDadosConstrucaoCivil()
        {
            Art = RpsAbrasf.CCArt,
            CodigoObra = RpsAbrasf.CCCodigoObra
        };
    }

    ProjetoBase.Log.Debug("RPS criado.");

    // The declaration and RPS info created at the start are attached to this object by reference,
    // so every assignment above is reachable through it.
    return rps;
}


        /// <summary>
        /// Generic-layout counterpart of InicializarAbrasf, with the same output and the same step
        /// names, read from the nested objects of a Lote. Valores, Prestador, Tomador and
        /// Intermediario of the first RPS are dereferenced without null checks, so the parser must
        /// supply all of them. A missing one throws NullReferenceException at the step being
        /// processed.
        /// </summary>
        private nsSaatriV21.tcDeclaracaoPrestacaoServico InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            // As in the ABRASF path, only the first RPS is mapped, and an empty list throws before
            // posicaoCodigo is assigned.
            var RpsGenerico = loteRps.ListaRps.First();

            posicaoCodigo = "Inicia criação do RPS";
            ProjetoBase.Log.Debug("Criando registro do RPS");

            tcDeclaracaoPrestacaoServico rps = new tcDeclaracaoPrestacaoServico();

            tcInfDeclaracaoPrestacaoServico declaracao = new tcInfDeclaracaoPrestacaoServico();

            tcInfRps infRps = new tcInfRps();

            rps.InfDeclaracaoPrestacaoServico = declaracao;
            declaracao.Rps = infRps;

            // An explicit Id is used as is. Otherwise the Id is "Rps" followed by the Numero,
            // Serie and Tipo text, so Numero "7", Serie "B" and Tipo "2" give "Rps7B2".
            infRps.IdentificacaoRps = new tcIdentificacaoRps()
            {
                Numero = RpsGenerico.Numero,
                Serie = RpsGenerico.Serie,
                Tipo = ConvertUtils.GetSbyte(RpsGenerico.Tipo)
            };

            //Caso seja informado o id completo do RPS, será utilizado, caso contrário, será gerado.
            if (!string.IsNullOrEmpty(RpsGenerico.Id))
                declaracao.Id = RpsGenerico.Id;
            else
                declaracao.Id = "Rps" + RpsGenerico.Numero + RpsGenerico.Serie + RpsGenerico.Tipo;


            posicaoCodigo = "DataEmissao";
            // Same culture-dependent DateTime.Parse as the ABRASF path; an empty DataEmissao
            // throws under the step name DataEmissao.
            infRps.DataEmissao = DateTime.Parse(RpsGenerico.DataEmissao);

            posicaoCodigo = "Status";
            infRps.Status = ConvertUtils.GetSbyte(RpsGenerico.Status);

            posicaoCodigo = "RegimeEspecialTributacao";
            if (!string.IsNullOrEmpty(RpsGenerico.RegimeEspecialTributacao))
            {
                declaracao.RegimeEspecialTributacao = Convert.ToSByte(RpsGenerico.RegimeEspecialTributacao);
                declaracao.RegimeEspecialTributacaoSpecified = true;
            }

            var optanteSimples = RpsGenerico.OptanteSimplesNacional;
            // Same yes rule as the ABRASF path: "S" or "1" gives 1, anything else gives 2. The
            // incentive flag reads IncentivadorCulturalFiscal.
            declaracao.OptanteSimplesNacional = optanteSimples == "S" || optanteSimples == "1" ? (sbyte)1 : (sbyte)2;

            var incentivador = RpsGenerico.IncentivadorCulturalFiscal;
            declaracao.IncentivoFiscal = incentivador == "S" || incentivador == "1" ? (sbyte)1 : (sbyte)2;

            //Competencia
            posicaoCodigo = "CompetenciaV2";
            // DataCompetencia takes the place of CompetenciaV2, with the same white-space check.
            // The step name stays CompetenciaV2, so error messages match the ABRASF path.
            if (!string.IsNullOrWhiteSpace(RpsGenerico.DataCompetencia))
                declaracao.Competencia = DateTime.Parse(RpsGenerico.DataCompetencia);

            posicaoCodigo = "RpsSubstituida";
            if (!string.IsNullOrEmpty(RpsGenerico.NumSubstituido))
            {
                infRps.RpsSubstituido = new tcIdentificacaoRps()
                {
                    Numero = RpsGenerico.NumSubstituido,
                    Serie = RpsGenerico.SerieSubstituido,
                    Tipo = ConvertUtils.GetSbyte(RpsGenerico.TipoSubstituido)
                };
            }

            declaracao.Servico = new tcDadosServico() { Valores = new tcValoresDeclaracaoServico() };

            posicaoCodigo = "Valor Serviços";
            // Amounts come from RpsGenerico.Valores. Each follows the same parse and Specified
            // pattern as the ABRASF mapping, with the same culture-dependent decimal.Parse.
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.ValorServicos))
                declaracao.Servico.Valores.ValorServicos = decimal.Parse(RpsGenerico.Valores.ValorServicos);

            //Valor Deduções
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.ValorDeducoes))
            {
                posicaoCodigo = "Valor deduções";
                declaracao.Servico.Valores.ValorDeducoes = decimal.Parse(RpsGenerico.Valores.ValorDeducoes);
                declaracao.Servico.Valores.ValorDeducoesSpecified = true;
            }

            //Pis
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.ValorPis))
            {
                posicaoCodigo = "Valor PIS";
                declaracao.Servico.Valores.ValorPis = decimal.Parse(RpsGenerico.Valores.ValorPis);
                declaracao.Servico.Valores.ValorPisSpecified = true;
            }

            //Cofins
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.ValorCofins))
            {
                posicaoCodigo = "Valor Cofins";
                declaracao.Servico.Valores.ValorCofins = decimal.Parse(RpsGenerico.Valores.ValorCofins);
                declaracao.Servico.Valores.ValorCofinsSpecified = true;
            }

            //Inss
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.ValorInss))
            {
                posicaoCodigo = "Valor INSS";
                declaracao.Servico.Valores.ValorInss = decimal.Parse(RpsGenerico.Valores.ValorInss);
                declaracao.Servico.Valores.ValorInssSpecified = true;
            }

            //Ir
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.ValorIr))
            {
                posicaoCodigo = "Valor IR";
                declaracao.Servico.Valores.ValorIr = decimal.Parse(RpsGenerico.Valores.ValorIr);
                declaracao.Servico.Valores.ValorIrSpecified = true;
            }

            //Csll
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.ValorCsll))
            {
                posicaoCodigo = "Valor CSLL";
                declaracao.Servico.Valores.ValorCsll = decimal.Parse(RpsGenerico.Valores.ValorCsll);
                declaracao.Servico.Valores.ValorCsllSpecified = true;
            }

            //OutrasRetenções
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.OutrasRetencoes))
            {
                posicaoCodigo = "Outras Retenções";
                declaracao.Servico.Valores.OutrasRetencoes = decimal.Parse(RpsGenerico.Valores.OutrasRetencoes);
                declaracao.Servico.Valores.OutrasRetencoesSpecified = true;
            }

            //Aliquota
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.Aliquota))
            {
                posicaoCodigo = "Aliquota";
                declaracao.Servico.Valores.Aliquota = decimal.Parse(RpsGenerico.Valores.Aliquota);
                declaracao.Servico.Valores.AliquotaSpecified = true;
            }

            //ValorIss
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.ValorIss))
            {
                posicaoCodigo = "Valor ISS";
                declaracao.Servico.Valores.ValorIss = decimal.Parse(RpsGenerico.Valores.ValorIss);
                declaracao.Servico.Valores.ValorIssSpecified = true;
            }

            //DescontoCondicionado
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.DescontoCondicionado))
            {
                posicaoCodigo = "Desconto Condicionado";
                declaracao.Servico.Valores.DescontoCondicionado = decimal.Parse(RpsGenerico.Valores.DescontoCondicionado);
                declaracao.Servico.Valores.DescontoCondicionadoSpecified = true;
            }

            //DescontoIncondicionado
            if (!string.IsNullOrEmpty(RpsGenerico.Valores.DescontoIncondicionado))
            {
                posicaoCodigo = "Desconto Incondicionado";
                declaracao.Servico.Valores.DescontoIncondicionado = decimal.Parse(RpsGenerico.Valores.DescontoIncondicionado);
                declaracao.Servico.Valores.DescontoIncondicionadoSpecified = true;
            }

            posicaoCodigo = "IssRetido";
            declaracao.Servico.IssRetido = ConvertUtils.GetSbyte(RpsGenerico.IssRetido);


            if (!string.IsNullOrEmpty(RpsGenerico.ItemListaServico))
                declaracao.Servico.ItemListaServico = RpsGenerico.ItemListaServico;


            if (!string.IsNullOrEmpty(RpsGenerico.ResponsavelRetencao))
            {
                posicaoCodigo = "Responsável retenção";
                declaracao.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(RpsGenerico.ResponsavelRetencao);
                declaracao.Servico.ResponsavelRetencaoSpecified = true;
            }

            if (!string.IsNullOrEmpty(RpsGenerico.CodigoCnae))
            {
                posicaoCodigo = "Código CNAE";
                declaracao.Servico.CodigoCnae = Convert.ToInt32(RpsGenerico.CodigoCnae);
                declaracao.Servico.CodigoCnaeSpecified = true;
            }

            if (!string.IsNullOrEmpty(RpsGenerico.CodigoTributacaoMunicipio))
                declaracao.Servico.CodigoTributacaoMunicipio = RpsGenerico.CodigoTributacaoMunicipio;

            if (!string.IsNullOrEmpty(RpsGenerico.Discriminacao))
                declaracao.Servico.Discriminacao = RpsGenerico.Discriminacao;

            if (!string.IsNullOrEmpty(RpsGenerico.CodigoMunicipio))
            {
                posicaoCodigo = "Código Município";
                declaracao.Servico.CodigoMunicipio = int.Parse(RpsGenerico.CodigoMunicipio);
            }

            if (!string.IsNullOrEmpty(RpsGenerico.CodigoPais))
                declaracao.Servico.CodigoPais = RpsGenerico.CodigoPais;

            posicaoCodigo = "ExigibilidadeIss";
            // NaturezaOperacaoExigibilidadeIss supplies ExigibilidadeISS and must parse as an
            // sbyte from -128 to 127.
            if (!string.IsNullOrEmpty(RpsGenerico.NaturezaOperacaoExigibilidadeIss))
                declaracao.Servico.ExigibilidadeISS = sbyte.Parse(RpsGenerico.NaturezaOperacaoExigibilidadeIss);

            if (!string.IsNullOrEmpty(RpsGenerico.MunicipioIncidencia))
            {
                posicaoCodigo = "Município Incidência";
                declaracao.Servico.MunicipioIncidencia = Convert.ToInt32(RpsGenerico.MunicipioIncidencia);
                declaracao.Servico.MunicipioIncidenciaSpecified = true;
            }

            if (!string.IsNullOrEmpty(RpsGenerico.NumeroProcesso))
                declaracao.Servico.NumeroProcesso = RpsGenerico.NumeroProcesso;

            posicaoCodigo = "Dados do prestador";
            // As in the ABRASF path, the provider CPF/CNPJ is required and classified by its raw
            // length.
            declaracao.Prestador = new tcIdentificacaoPrestador()
            {
                CpfCnpj = new tcCpfCnpj()
                {
                    Item = RpsGenerico.Prestador.CpfCnpjPrestador,
                    ItemElementName = RpsGenerico.Prestador.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                },

                InscricaoMunicipal = RpsGenerico.Prestador.InscricaoMunicipalPrestador
            };

            // The taker element is always present; RpsGenerico.Tomador must be non-null for the
            // reads that follow.
            declaracao.Tomador = new tcDadosTomador();

            if (!string.IsNullOrEmpty(RpsGenerico.Tomador.RazaoSocialTomador))
                declaracao.Tomador.RazaoSocial = RpsGenerico.Tomador.RazaoSocialTomador;

            if (!string.IsNullOrEmpty(RpsGenerico.Tomador.CpfCnpjTomador))
            {
                declaracao.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                posicaoCodigo = "CNPJ/CPF do tomador";
                declaracao.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                {
                    Item = RpsGenerico.Tomador.CpfCnpjTomador,
                    ItemElementName = RpsGenerico.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                };

                if (!string.IsNullOrEmpty(RpsGenerico.Tomador.InscricaoMunicipalTomador))
                    declaracao.Tomador.IdentificacaoTomador.InscricaoMunicipal = RpsGenerico.Tomador.InscricaoMunicipalTomador;

            }

            // Address rules match the ABRASF path: the street triggers the block, and Numero and
            // Uf are copied without checks.
            if (!string.IsNullOrEmpty(RpsGenerico.Tomador.EnderecoTomador))
            {
                posicaoCodigo = "Endereço Tomador";
                declaracao.Tomador.Endereco = new tcEndereco()
                {
                    Endereco = RpsGenerico.Tomador.EnderecoTomador,
                    Numero = RpsGenerico.Tomador.NumeroEnderecoTomador
                };

                if (!string.IsNullOrEmpty(RpsGenerico.Tomador.ComplementoTomador))
                    declaracao.Tomador.Endereco.Complemento = RpsGenerico.Tomador.ComplementoTomador;

                if (!string.IsNullOrEmpty(RpsGenerico.Tomador.BairroTomador))
                    declaracao.Tomador.Endereco.Bairro = RpsGenerico.Tomador.BairroTomador;

                if (!string.IsNullOrEmpty(RpsGenerico.Tomador.CodigoMunicipioTomador))
                {
                    posicaoCodigo = "Código do município do Tomador";

                    declaracao.Tomador.Endereco.CodigoMunicipio = int.Parse(RpsGenerico.Tomador.CodigoMunicipioTomador);
                    declaracao.Tomador.Endereco.CodigoMunicipioSpecified = true;
                }
                declaracao.Tomador.Endereco.Uf = RpsGenerico.Tomador.UfTomador;

                if (!string.IsNullOrEmpty(RpsGenerico.Tomador.CodigoPaisTomador))
                    declaracao.Tomador.Endereco.CodigoPais = RpsGenerico.Tomador.CodigoPaisTomador;

                if (!string.IsNullOrEmpty(RpsGenerico.Tomador.CepTomador))
                {
                    posicaoCodigo = "Cep do Tomador";
                    declaracao.Tomador.Endereco.Cep = RpsGenerico.Tomador.CepTomador;
                }
            }

            // The phone comes from TelefoneCompletoTomador; the contact block needs either it or
            // the e-mail.
            if (!string.IsNullOrEmpty(RpsGenerico.Tomador.EmailTomador) || !string.IsNullOrEmpty(RpsGenerico.Tomador.TelefoneCompletoTomador))
            {
                declaracao.Tomador.Contato = new tcContato();

                if (!string.IsNullOrEmpty(RpsGenerico.Tomador.EmailTomador))
                    declaracao.Tomador.Contato.Email = RpsGenerico.Tomador.EmailTomador;

                if (!string.IsNullOrEmpty(RpsGenerico.Tomador.TelefoneCompletoTomador))
                    declaracao.Tomador.Contato.Telefone = RpsGenerico.Tomador.TelefoneCompletoTomador;
            }

            // Same inclusion rule as the ABRASF path: a name, a registration or a CPF/CNPJ. A null
            // Intermediario.CpfCnpj reached through the name or registration throws at the Length
            // read.
            if (!(string.IsNullOrEmpty(RpsGenerico.Intermediario.RazaoSocial) && string.IsNullOrEmpty(RpsGenerico.Intermediario.Inscricao)) || !string.IsNullOrEmpty(RpsGenerico.Intermediario.CpfCnpj))
            {
                declaracao.Intermediario = new tcDadosIntermediario();

                if (!string.IsNullOrEmpty(RpsGenerico.Intermediario.RazaoSocial))
                    declaracao.Intermediario.RazaoSocial = RpsGenerico.Intermediario.RazaoSocial;

                declaracao.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();

                posicaoCodigo = "CNPJ/CPF Intermediário";
                declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
                {
                    Item = RpsGenerico.Intermediario.CpfCnpj,
                    ItemElementName = RpsGenerico.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                };

                if (!string.IsNullOrEmpty(RpsGenerico.Intermediario.Inscricao))
                    declaracao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = RpsGenerico.Intermediario.Inscricao;

            }

            if (!string.IsNullOrEmpty(RpsGenerico.CcCodigoObra))
            {
                posicaoCodigo = "Código de Obra";
                // Construction data depends on CcCodigoObra; CcArt is copied along with it whether
                // or not it is filled.
                declaracao.ConstrucaoCivil = new tcDadosConstrucaoCivil()
                {
                    Art = RpsGenerico.CcArt,
                    CodigoObra = RpsGenerico.CcCodigoObra
                };
            }

            ProjetoBase.Log.Debug("RPS criado.");

            // GerarNfseTxtV2 uses the returned object as the Rps of GerarNfseEnvio.
            // SubstituirNfseTxtV2 places it in the substitution and builds the substitution Id
            // from its InfDeclaracaoPrestacaoServico.Id.
            return rps;
        }




    }
}
