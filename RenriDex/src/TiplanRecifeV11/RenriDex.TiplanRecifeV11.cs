/*
 * Builds, signs and sends NFS-e requests to a municipal SOAP web service and returns the service's
 * raw XML reply, or a numbered RetNfseEasy error message when a step fails. A text lot is parsed
 * into a generic or Abrasf entity, mapped onto the proxy's EnviarLoteRpsEnvio type, serialized,
 * stripped of its W3C namespace, signed per RPS and then as a whole, and posted by
 * InternalRecepcionarLoteRps. Each web method loads the X.509 certificate, turns three known
 * certificate states into fixed messages, and sends its request XML through the proxy that
 * WsHelper resolves from the municipality code. ConsultarLoteGenerico reads the lot status before
 * deciding whether to fetch the lot.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using log4net;
using RenriDex.FrameWork;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.wsTiplanRecifeV11;
using SharedUtils;

namespace RenriDex.TiplanRecifeV11
{
    /// <summary>
    /// Classe que implementa interface do sistema EASY vesão 11 para o município de Recife.
    /// </summary>
    class TiplanRecifeV11 : Implementacao
    {
        #region Variáveis

        /// <summary>
        /// A static slot shared by all instances, with one copy per thread. Every error path overwrites it
        /// just before serializing it. Read it only right after assigning it, never across calls.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;

        /// <summary>
        /// Static, so every instance shares one value and each constructor call overwrites it for
        /// all of them; the last instance built decides it. It starts false and stays false when
        /// the configuration value cannot be parsed.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        #endregion

        #region Construtor da classe

        /// <summary>
        /// Construtor da classe
        /// </summary>
        public TiplanRecifeV11(string codIbgeMunicipio)
        {
            // Pushes a tag onto the log4net nested diagnostic context; disposing the returned
            // scope pops it, so only log lines written inside this block carry the tag. Every
            // method in the class repeats this pattern with its own name.
            using (ThreadContext.Stacks["NDC"].Push("TiplanRecifeV11"))
            {
                // Changes the culture of the constructing thread only, not of the instance, and it
                // stays changed after the constructor returns. Later DateTime.Parse, decimal.Parse
                // and Convert calls on this thread read input with en-US rules, for example
                // "10.50" becomes 10.5 while "10,50" becomes 1050 because the comma is a group
                // separator. Calls made from another thread keep that thread's own culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // Carregar o valor do campo expect100 do Municipio.config para a propriedade 'SetExpect100Continue'
                var sBool = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100);

                // Boolean.TryParse accepts "true" or "false" in any letter case, with surrounding
                // spaces allowed, so "True" gives true, while "1", "sim" or a missing value fail.
                // It writes straight into the static field, so a failed parse also resets any
                // value an earlier instance set.
                var success = Boolean.TryParse(sBool, out SetExpect100Continue);
                if (!success)
                {
                    // On failure the flag ends as false and the error is logged, but the
                    // constructor still completes, so a bad configuration value never stops the
                    // instance from being created.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }
        #endregion Construtor da classe

        #region Enviar Lote Generico

        /// <summary>
        /// Envio de Lote Txt
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="conteudoLoteTxt"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // The generic send goes through the text path, so conteudoLoteTxt must be a text
                // lot in the layout TabelaDados understands, not XML; passing XML here would reach
                // the text parsers and fail there.
                return RecepcionarLoteRpsTxt(
                    codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        #endregion

        #region Consultar Lote Generico

        /// <summary>
        /// Consulta o lote recepcionado de forma genérica, antes de tentar consultar o lote primeiro 
        /// checa a situação do lote; se for menor ou igual a [2] devolve a própria consulta de situação
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="cnpj"></param>
        /// <param name="inscricaoEmissor">parámetro implementado apenas para compatibilidade com outras cidades</param>
        /// <param name="protocolo"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                              string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // The first call asks the web service for the lot's status. It returns either the
                // service's reply or one of this class's error messages, and both are handed on to
                // ProcessarConsultaSituacao unchanged.
                string consulta = ConsultarSituacaoLoteRps(
                    codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);

                // Reduces the reply to a single status number. A reply with no line starting with
                // "Situacao" yields -1 instead of throwing.
                int situacaoLote = ProcessarConsultaSituacao(consulta);

                // Statuses 2 and below, and the -1 from a reply without a status line, end here
                // and give the caller the status reply itself. Only a status of 3 or higher
                // triggers the second web call, so a lot with status 4 costs two round trips and
                // two certificate loads.
                if (situacaoLote <= 2)
                    return consulta;

                // Issues a fresh request with the same protocol and loads the certificate again,
                // because ConsultarLoteRps does not share anything with the status call made
                // above.
                return ConsultarLoteRps(
                   codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Função que realiza um split do resultado da ConsultarSitucaoLote retornando apenas a Situacao [Enum]
        /// </summary>
        /// <param name="consulta"></param>
        /// <returns></returns>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // The reply is first converted to the pipe-separated text form with an empty
                // municipality code. Only the lines of that text are inspected, not the XML
                // itself.
                var resultado = ConverterXml2Txt("", consulta);

                // Environment.NewLine.ToCharArray() splits on each newline character separately;
                // on Windows that means both '\r' and '\n', and RemoveEmptyEntries drops the empty
                // pieces between them, so each real line appears once.
                var array = resultado.Split(Environment.NewLine.ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries);

                // Only the first matching line counts. The test is a case-sensitive prefix match,
                // so a line beginning "SituacaoLote" would also be taken.
                var procSituacao = array.FirstOrDefault(x => x.StartsWith("Situacao"));

                // A null here covers both a reply that has no status at all and an error text
                // without a status line, and both give -1.
                if (procSituacao == null)
                {
                    ProjetoBase.Log.Debug(string.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    return -1;
                }

                // Splits the status line on '|' and reads the third field as the status, so a line
                // such as "Situacao|A|3" yields 3. A line with fewer than three fields throws
                // IndexOutOfRangeException and a non-numeric third field throws FormatException.
                // Neither is caught here or in ConsultarLoteGenerico, so either exception reaches
                // the caller of ConsultarLoteGenerico.
                var sit = procSituacao.Split("|".ToCharArray());
                return int.Parse(sit[2]);
            }
        }

        #endregion

        #region Cancelar Nfse Generico

        /// <summary>
        /// Cancelar do Nfse gería do sistema Easy de forma genérica
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="cnpj"></param>
        /// <param name="inscricaoEmissor"></param>
        /// <param name="numNfse"></param>
        /// <param name="codCancelamento"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns>XML retornado do webservice</returns>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse,
            string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse,
                                           codCancelamento, certFileNameOrThumbPrint,
                                           senha);
            }
        }

        #endregion

        #region ECHO

        /// <summary>
        /// Makes no network call and loads no certificate. It only returns a formatted string that
        /// contains both arguments, so it can be used to check that requests are routed to this
        /// class.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return
                    String.Format("Método chamado TiplanRecifeV11.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].",
                        codIbgeMunicipio, texto);
            }
        }
        #endregion

        #region Converter Xml para Txt

        /// <summary>
        /// O método converte um XML devolvido pelo emissor da NFSe em um 
        /// TXT para emissão das notas do Easy.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="xml">XML devolvido pelo emissor da NFSe que será convertido.</param>
        /// <returns>String no formato TXT que será utilizado pelo Easy.</returns>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {

                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    // The conversion is delegated in full to another class. This method only adds
                    // logging and turns any exception into an error message.
                    return TelvevexRecifeV11.ProtocoloTelvevexRecifeV11.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(
                        $"[TiplanV10] Erro em ws.InternalRecepcionarLoteRps().{Environment.NewLine}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {Environment.NewLine}Codigo Municipio: [{codIbgeMunicipio}], {Environment.NewLine}XML Recebido: {xml}",
                        ex);
                    // Unlike the other methods, which return SerializeToXml, this returns the text
                    // form from MsgErrToStringTxt. Callers such as ProcessarConsultaSituacao
                    // therefore get text on both success and failure.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }
        #endregion

        #region RecepcionarLoteRps

        /// <summary>
        /// Recepcionar o arquivo XML com as notas a serem processados no município, mediante login e senha do WebService.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município essa informação é utilizada para acessar dados no Municipio.config [Url's]</param>
        /// <param name="conteudoLoteXml">Conteúdo a ser enviado ao webservice do município</param>
        /// <param name="certFileNameOrThumbPrint">Certificado de acesso ao webservice [X509]</param>
        /// <param name="senha">Senha do certfificado X509</param>
        /// <returns>Retorna o XML de acordo com o layout da prefeitura.</returns>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio,
            string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }
        #endregion

        #region RecepcionarLoteRpsTxt

        /// <summary>
        /// Recepcionar o arquivo XML com as notas a serem processados no município, mediante login e senha do WebService.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município essa informação é utilizada para acessar dados no Municipio.config [Url's]</param>
        /// <param name="conteudoLoteTxt">Conteúdo do TXT a ser convertido e enviado ao webservice do município</param>
        /// <param name="certFileNameOrThumbPrint">Certificado de acesso ao webservice [X509]</param>
        /// <param name="senha">Senha do certfificado X509</param>
        /// <returns>Retorna o XML de acordo com o layout da prefeitura.</returns>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio,
            string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);
                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Holds a short label for the last step reached. The catch below puts it into the
                // error message, so a failure can be traced to the field or phase that caused it.
                var posicaoCodigo = string.Empty;

                try
                {
                    var lote = new LoteRpsAbrasf();
                    var loteGenerico = new Entidades.Generico.Lote();

                    // A lot whose text starts with "GN" is treated as the generic layout and any
                    // other as the Abrasf layout. A null conteudoLoteTxt throws here, and the
                    // catch turns that into the -1037 message.
                    var isGenerico = conteudoLoteTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";

                    if (isGenerico)
                    {
                        // On failure the parser fills the thread-static retNfseEasy through its
                        // out parameter and that message is returned as XML. The out parameter is
                        // assigned on success as well, so the field is overwritten either way.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGenerico, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Same contract as the generic branch: a false result means retNfseEasy
                        // already carries the reason, and nothing is sent to the web service.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out lote, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // posicaoCodigo is passed as out, so it is an alias of the local variable.
                    // Each label the builder sets becomes visible here at once, even when the
                    // builder throws partway through, which lets the catch name the field that
                    // failed.
                    var loteRps = (isGenerico)
                                              ? InicializarGenerico(out posicaoCodigo, loteGenerico)
                                              : InicializarAbrasf(out posicaoCodigo, lote);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");

                    // The stream must be flushed and rewound before it is read; without Position =
                    // 0 the reader would start at the end of the serialized data and return an
                    // empty string.
                    var memXml = XmlUtils.SerializeToXmlStream(loteRps);
                    memXml.Flush();
                    memXml.Position = 0;

                    // Carrega o XML em uma string para ajustar o namespace
                    var stream = new StreamReader(memXml);
                    // The serialized lot keeps its namespace at this point.
                    // InternalRecepcionarLoteRps removes the W3C namespace before it signs, so
                    // this string must not be signed or changed in between.
                    var conteudoLoteXml = stream.ReadToEnd();
                    stream.Close();
                    memXml.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // The XML path and the text path meet here: RecepcionarLoteRps sends
                    // caller-supplied XML to the same method, so signing and sending are written
                    // only once.
                    return InternalRecepcionarLoteRps(
                        codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by InternalRecepcionarLoteRps are caught inside that
                    // method, so this catch mainly sees parse and mapping failures from
                    // InicializarAbrasf and InicializarGenerico, such as a FormatException with
                    // posicaoCodigo set to "Valor PIS".
                    var msgErr = "(wsTiplanRecifeV11) Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo + ". " + "Erro: " + ex.Message;
                    ProjetoBase.Log.Error(msgErr, ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msgErr);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        #endregion

        #region ConsultarSituacaoLoteRps

        /// <summary>
        /// Consultar Situação do Lote RPS de um município.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município essa informação é utilizada para acessar dados no Municipio.config [Url's]</param>
        /// <param name="cnpj">CNPJ da empresa que emitiu o lote (prestador de serviço)</param>
        /// <param name="inscricaoEmissor">Inscrição da empresa emissora.</param>
        /// <param name="protocolo">Protocolo recebido na chamada do método RecepcionarLoteRps.</param>
        /// <param name="certFileNameOrThumbPrint">Certificado de acesso ao webservice [X509]</param>
        /// <param name="senha">Senha do certfificado X509</param>
        /// <returns>XML de resposta ou Exception</returns>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // The third argument becomes true when the X509KeyStorageFlags setting holds
                    // any non-blank text. The out value tells the switch below whether the
                    // certificate can be used.
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificate =
                        CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoCertificado);

                    // Three certificate states return a fixed error message at once, without
                    // calling the network. Because Ok shares the default label, any other value of
                    // the enum also goes on to the web call.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.NaoPossuiAChain:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();

                        // The request carries only the provider's CNPJ, municipal registration and
                        // the protocol returned when the lot was sent.
                        case CertificadoUtils.SituacaoCertificado.Ok:
                        default:

                            var cabecalho = new ConsultarSituacaoLoteRpsEnvio();

                            cabecalho.Prestador = new tcIdentificacaoPrestador();
                            cabecalho.Prestador.Cnpj = cnpj;
                            cabecalho.Prestador.InscricaoMunicipal = inscricaoEmissor;
                            cabecalho.Protocolo = protocolo;

                            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                            string cabec = XmlUtils.Serialize(cabecalho);

                            // Removes the W3C namespace declarations from the serialized request
                            // before sending. The element name passed as the second argument
                            // selects where the removal is applied.
                            cabec = XmlUtils.RemoverNamespaceW3C(cabec, "ConsultarSituacaoLoteRpsEnvio");

                            // The proxy is resolved from the municipality code on each call. The
                            // certificate is attached to the proxy's client certificates so the
                            // TLS connection can present it to the service.
                            var wsproxy = WsHelper.GetWebService<RenriDex.wsTiplanRecifeV11.Nfse_v01>(codIbgeMunicipio);
                            wsproxy.ClientCertificates.Add(certificate);

                            ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanRecifeV11) ws.ConsultarSituacaoLoteRps().");
                            // The reply is returned as the service sends it, without parsing, so
                            // an error reported by the service reaches the caller as ordinary XML,
                            // not as an exception.
                            var retorno = wsproxy.ConsultarSituacaoLoteRps(cabec);
                            ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, retorno));

                            return retorno;

                    }

                }
                catch (CryptographicException ex)
                {
                    // The specific catches must come before the general one, because C# rejects a
                    // catch for Exception placed ahead of a more specific type.
                    // CryptographicException maps to -1028 and WebException, which covers
                    // connection and HTTP failures of the proxy call, maps to -1026.
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.RecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.RecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    // Any other failure, such as one raised while serializing the request, is
                    // reported as -1032, the code kept for this operation.
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ConsultarSituaçãoLoteRps", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                } 
  
            }
        }
        #endregion

        #region ConsultarNfsePorRps

        /// <summary>
        /// Consulta as NFS-e geradas a partir de um lote de RPS enviado pela Instituição emissora da NFS-e.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município essa informação é utilizada para acessar dados no Municipio.config [Url's]</param>
        /// <param name="cnpj">CNPJ da empresa que emitiu o lote (prestador de serviço)</param>
        /// <param name="inscricaoEmissor">Inscrição da empresa emissora.</param>
        /// <param name="numRps">Número do RPS envidado.</param>
        /// <param name="serieRps">Série do RPS enviado.</param>
        /// <param name="tipoRps"> Tipo do RPS enviado.</param>
        /// <param name="certFileNameOrThumbPrint">Certificado de acesso ao webservice [X509]</param>
        /// <param name="senha">Senha do certfificado X509</param>
        /// <returns>XML de resposta ou Exception</returns>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio,
                             string cnpj, string inscricaoEmissor, string numRps, string serieRps,
                             string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificate =
                        CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.NaoPossuiAChain:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Ok:
                        default:

                            var cabecalho = new ConsultarNfseRpsEnvio();

                            cabecalho.Prestador = new tcIdentificacaoPrestador();
                            cabecalho.Prestador.Cnpj = cnpj;
                            cabecalho.Prestador.InscricaoMunicipal = inscricaoEmissor;

                            cabecalho.IdentificacaoRps = new tcIdentificacaoRps();
                            cabecalho.IdentificacaoRps.Numero = numRps;
                            cabecalho.IdentificacaoRps.Serie = serieRps;

                            // The RPS type must fit a signed byte (-128 to 127): "1" gives 1,
                            // "200" throws OverflowException and "x" throws FormatException. A
                            // null tipoRps gives 0 without throwing, because Convert.ToSByte
                            // returns 0 for a null string.
                            try
                            {
                                cabecalho.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                            }
                            catch (Exception)
                            {
                                ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                                // Returns plain text here, not a serialized RetNfseEasy, so
                                // callers that expect XML from this method receive something else
                                // in this one case.
                                return "TipoRps deve ser um tipo SByte (Signed Byte)";
                            }

                            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                            // The request identifies one RPS by number, series and type, together
                            // with the provider that issued it.
                            string cabec = XmlUtils.Serialize(cabecalho);

                            cabec = XmlUtils.RemoverNamespaceW3C(cabec, "ConsultarNfsePorRps");

                            var wsproxy = WsHelper.GetWebService<RenriDex.wsTiplanRecifeV11.Nfse_v01>(codIbgeMunicipio);
                            wsproxy.ClientCertificates.Add(certificate);

                            ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanRecifeV11) ws.ConsultarNfsePorRps().");
                            // The reply is returned unchanged. Errors from the network or from
                            // certificate handling reach the catches below and map to -1026 and
                            // -1028, and anything else maps to -1033.
                            var retorno = wsproxy.ConsultarNfsePorRps(cabec);
                            ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, retorno));

                            return retorno;

                    }
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                }
            }
        }
        #endregion

        #region ConsultarLoteRps

        /// <summary>
        /// Consulta as NFS-e geradas a partir de um lote de RPS enviado pela Instituição emissora da NFS-e.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município essa informação é utilizada para acessar dados no Municipio.config [Url's]</param>
        /// <param name="cnpj">CNPJ da empresa que emitiu o lote (prestador de serviço)</param>
        /// <param name="inscricaoEmissor">Inscrição da empresa emissora.</param>
        /// <param name="protocolo">Protocolo de envio do lote</param>
        /// <param name="certFileNameOrThumbPrint">Certificado de acesso ao webservice [X509]</param>
        /// <param name="senha">Senha do certfificado X509</param>
        /// <returns>XML de resposta ou Exception</returns>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                             string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificate =
                        CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.NaoPossuiAChain:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Ok:
                        default:

                            var cabecalho = new ConsultarLoteRpsEnvio();

                            cabecalho.Prestador = new tcIdentificacaoPrestador();
                            cabecalho.Prestador.Cnpj = cnpj;
                            cabecalho.Prestador.InscricaoMunicipal = inscricaoEmissor;
                            // Same header as the status query, but sent to ConsultarLoteRps, which
                            // returns the lot's content instead of only its status.
                            cabecalho.Protocolo = protocolo;

                            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                            string cabec = XmlUtils.Serialize(cabecalho);

                            cabec = XmlUtils.RemoverNamespaceW3C(cabec, "ConsultarLoteRpsEnvio");

                            var wsproxy = WsHelper.GetWebService<RenriDex.wsTiplanRecifeV11.Nfse_v01>(codIbgeMunicipio);
                            wsproxy.ClientCertificates.Add(certificate);

                            ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanRecifeV11) ws.ConsultarLoteRps().");
                            // The raw reply is returned to the caller. ConsultarLoteGenerico only
                            // reaches this call after the lot status has been read as 3 or higher.
                            var retorno = wsproxy.ConsultarLoteRps(cabec);
                            ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, retorno));

                            return retorno;
                    }


                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.ConsultarLoteRps().", ex);
                    // -1034 marks a failure in this operation that is neither cryptographic nor
                    // network related.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                }
            }
        }
        #endregion

        #region ConsultarNfseGenerico

        /// <summary>
        /// Consultar da NFS-e gería do sistema Easy de forma genérica
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="cnpjEmissor"></param>
        /// <param name="inscricaoEmissor"></param>
        /// <param name="numNfse"></param>
        /// <param name="dataInicial"></param>
        /// <param name="dataFinal"></param>
        /// <param name="cnpjTomador"></param>
        /// <param name="inscricaoTomador"></param>
        /// <param name="cnpjIntermediario"></param>
        /// <param name="inscricaoIntermediario"></param>
        /// <param name="razaoSocialIntermediario"></param>
        /// <param name="certFileNameOrThumbPrint">Certificado de acesso ao webservice [X509]</param>
        /// <param name="senha">Senha do certfificado X509</param>
        /// <returns></returns>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor,
            string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador,
            string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario,
            string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return
                    ConsultarNfse(
                        codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador,
                        inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario,
                        certFileNameOrThumbPrint, senha);
            }
        }
        #endregion

        #region ConsultarNfse

        /// <summary>
        /// Consulta as NFS-e geradas.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município essa informação é utilizada para acessar dados no Municipio.config [Url's]</param>
        /// <param name="cnpjEmissor">CNPJ da empresa que emitiu o lote (prestador de serviço)</param>
        /// <param name="inscricaoEmissor">Inscrição da empresa emissora.</param>
        /// <param name="numNfSe">Numero das NFS-e ATENÇÃO: Passar NUMERO DA NOTA.</param>
        /// <param name="dataInicial">Data Inicial da emissão das Notas a ser consultada</param>
        /// <param name="dataFinal">Data Final da consulta das Notas a ser consultada</param>
        /// <param name="cnpjTomador">CNPJ do tomador caso não tenha deixar [""] vazio</param>
        /// <param name="inscricaoTomador">Inscrição do tomador caso não tenha deixar [""] vazio</param>
        /// <param name="cnpjIntermediario">CNPJ do Intermediário caso não tenha deixar [""] vazio</param>
        /// <param name="inscricaoIntermediario">Inscrição do Intermediário caso não tenha deixar [""] vazio</param>
        /// <param name="razaoSocialIntermediario">Razão Social do Intermediário caso não tenha deixar [""] vazio</param>
        /// <param name="certFileNameOrThumbPrint">Certificado de acesso ao webservice [X509]</param>
        /// <param name="senha">Senha do certfificado X509</param>
        /// <returns></returns>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
             string numNfSe, string dataInicial, string dataFinal,
             string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario,
             string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificate =
                        CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.NaoPossuiAChain:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Ok:
                        default:

                            var cabecalho = new ConsultarNfseEnvio();

                            cabecalho.Prestador = new tcIdentificacaoPrestador();
                            cabecalho.Prestador.Cnpj = cnpjEmissor;
                            cabecalho.Prestador.InscricaoMunicipal = inscricaoEmissor;

                            // Every filter below is optional and is left unset when its argument
                            // is null or empty, so XmlSerializer leaves it out of the request.
                            if (!string.IsNullOrEmpty(numNfSe)) cabecalho.NumeroNfse = numNfSe;

                            // The period is sent only when both dates are present. A single date
                            // alone is ignored, not sent as an open-ended range.
                            if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                            {
                                cabecalho.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();

                                cabecalho.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                                cabecalho.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                            }

                            // The tomador block exists only when cnpjTomador is given. An
                            // inscricaoTomador passed without a CPF/CNPJ is dropped silently.
                            if (!string.IsNullOrEmpty(cnpjTomador))
                            {
                                cabecalho.Tomador = new tcIdentificacaoTomador();
                                cabecalho.Tomador.CpfCnpj = new tcCpfCnpj();

                                cabecalho.Tomador.CpfCnpj.Item = cnpjTomador;
                                // The choice is made on the length after RemoveFormat with the
                                // characters ".-/": more than 12 gives Cnpj, for example 14
                                // digits, and 12 or fewer gives Cpf, for example 11 digits. The
                                // RPS builders below use a different rule, comparing the raw
                                // length with 11.
                                if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                                    cabecalho.Tomador.CpfCnpj.ItemElementName = RenriDex.wsTiplanRecifeV11.ItemChoiceType.Cnpj;
                                else
                                    cabecalho.Tomador.CpfCnpj.ItemElementName = RenriDex.wsTiplanRecifeV11.ItemChoiceType.Cpf;

                                // Set inside the CPF/CNPJ branch, so it is sent only together with
                                // a tomador CPF/CNPJ.
                                cabecalho.Tomador.InscricaoMunicipal = inscricaoTomador;
                            }

                            // The intermediary block also depends only on its CPF/CNPJ.
                            // Registration and corporate name are copied only when that CPF/CNPJ
                            // is present.
                            if (!string.IsNullOrEmpty(cnpjIntermediario))
                            {
                                cabecalho.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                                cabecalho.IntermediarioServico.CpfCnpj = new tcCpfCnpj();

                                cabecalho.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                                if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                                    cabecalho.IntermediarioServico.CpfCnpj.ItemElementName = RenriDex.wsTiplanRecifeV11.ItemChoiceType.Cnpj;
                                else
                                    cabecalho.IntermediarioServico.CpfCnpj.ItemElementName = RenriDex.wsTiplanRecifeV11.ItemChoiceType.Cpf;

                                cabecalho.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                                cabecalho.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                            }

                            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                            string cabec = XmlUtils.Serialize(cabecalho);

                            cabec = XmlUtils.RemoverNamespaceW3C(cabec, "ConsultarNfseEnvio");

                            // The request is logged before sending, formatted for reading. The
                            // query is not signed, unlike the cancellation and lot-sending
                            // requests.
                            ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(cabec)));

                            var wsproxy = WsHelper.GetWebService<RenriDex.wsTiplanRecifeV11.Nfse_v01>(codIbgeMunicipio);
                            wsproxy.ClientCertificates.Add(certificate);

                            ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanRecifeV11) ws.ConsultarNfse().");
                            // The proxy receives the serialized text without a signature. Only the
                            // client certificate on the connection identifies the caller.
                            var retorno = wsproxy.ConsultarNfse(cabec);
                            ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine, retorno));

                            return retorno;

                    }

                
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.ConsultarNfse().", ex);
                    // -1035 is the general failure code for this query; a failure in
                    // ConvertUtils.StringToDate, for example, ends here.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", ex.Message);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        #endregion


        #region CancelarNfse

        /// <summary>
        /// Método de Cancelamento da Nfse.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município essa informação é utilizada para acessar dados no Municipio.config [Url's]</param>
        /// <param name="cnpj">CNPJ da empresa que emitiu o lote (prestador de serviço)</param>
        /// <param name="inscricaoEmissor">Inscrição da empresa emissora.</param>
        /// <param name="numNFSe">Numero da NFS-e a ser cancelada</param>
        /// <param name="codCancelamento">Código de cancelamento de NFS-e caso o município não tenha especificado deixar "0"</param>
        /// <param name="certFileNameOrThumbPrint">Certificado de acesso ao webservice [X509]</param>
        /// <param name="senha">Senha do certfificado X509</param>
        /// <returns></returns>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                      string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificate =
                     CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                     !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.NaoPossuiAChain:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Ok:
                        default:

                            var cabecalho = new CancelarNfseEnvio();
                            cabecalho.Pedido = new tcPedidoCancelamento();
                            cabecalho.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                            cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                            cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                            cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                            cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                            // The municipality code must be numeric after trimming. A code with
                            // letters throws FormatException and a null code throws
                            // NullReferenceException, and both end in the -1036 message below.
                            cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                            cabecalho.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;
                            // The Id joins "Canc", the CNPJ and the invoice number exactly as
                            // given, so CNPJ 12345678000199 with invoice 15 gives
                            // "Canc1234567800019915". Formatting characters in either argument
                            // stay in the Id.
                            var id = string.Format("Canc{0}{1}", cnpj, numNFSe);
                            cabecalho.Pedido.InfPedidoCancelamento.Id = id;

                            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                            string cabec = XmlUtils.Serialize(cabecalho);

                            cabec = XmlUtils.RemoverNamespaceW3C(cabec, "CancelarNfseEnvio");

                            ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                            // The request is turned into UTF-8 bytes because AssinaDocs works on
                            // streams. The bytes hold the text after namespace removal, so that is
                            // the content that gets signed.
                            MemoryStream memcancel = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(cabec));

                            ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                            // Signs at the CancelarNfseEnvio/Pedido path with the same certificate
                            // used for the connection. The signed stream replaces the unsigned
                            // one, and the text sent below comes only from it.
                            memcancel = AssinaDocs.AssinaLote(memcancel, "CancelarNfseEnvio/Pedido", certificate);

                            // The signed XML is read back into a string and sent exactly as
                            // produced. Any edit after this point would change content covered by
                            // the signature.
                            var cabecalhoStr = XmlUtils.MsToString(memcancel);

                            ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(cabecalhoStr)));

                            var wsproxy = WsHelper.GetWebService<RenriDex.wsTiplanRecifeV11.Nfse_v01>(codIbgeMunicipio);
                            wsproxy.ClientCertificates.Add(certificate);

                            ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanRecifeV11) ws.CancelarNfse().");
                            // Unlike the queries, the payload here is the signed text. A failure
                            // to sign surfaces as a CryptographicException and maps to -1028.
                            var retorno = wsproxy.CancelarNfse(cabecalhoStr);
                            ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, retorno));

                            return retorno;
                    }

                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.CancelarNfse().", ex);
                    // -1036 gathers every failure that is not cryptographic or network related,
                    // including a non-numeric municipality code.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                } 
            }
        }
        #endregion

        #region Metodos privados
        #region InternalRecepcionarLoteRps
        /// <summary>
        /// Recepcionar o arquivo XML com as notas a serem processados no município, mediante login e senha do WebService.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município essa informação é utilizada para acessar dados no Municipio.config [Url's]</param>
        /// <param name="conteudoLoteXml">Conteúdo a ser enviado ao webservice do município</param>
        /// <param name="certFileNameOrThumbPrint">Certificado de acesso ao webservice [X509]</param>
        /// <param name="senha">Senha do certfificado X509</param>
        /// <returns></returns>
        static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            // Static, so it depends on no instance state apart from the thread-static retNfseEasy
            // used in its catches. Both RecepcionarLoteRps and RecepcionarLoteRpsTxt funnel into
            // it.
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {

                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanRecifeV11.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    const string tagAssinatura = "EnviarLoteRpsEnvio";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    // The certificate is loaded once and used for both signatures and the TLS
                    // client certificate, so all three must come from the same key.
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificado =
                        CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // A certificate problem returns before anything is signed or sent, so no
                    // partial request ever reaches the service.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.NaoPossuiAChain:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Ok:
                        default:
                            ProjetoBase.Log.Debug("Certificado carregado.");

                            // The namespace is removed before any signing, so the signatures are
                            // computed over the text without it. Removing it after signing would
                            // change content the signatures cover.
                            conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsEnvio");

                            var msXml = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
                            const string tagAssinaturaRps = "ListaRps";
                            const string tagAssRps = "Rps";
                            // Each Rps element under ListaRps is signed first. This must come
                            // before the lot signature, because signing the RPS afterwards would
                            // alter content the lot signature already covers.
                            msXml = AssinaDocs.AssinaListaRps(msXml, tagAssinaturaRps, tagAssRps, certificado);

                            ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                            // Signs the EnviarLoteRpsEnvio root as the last step. Nothing may
                            // alter xmlLoteAssinado before it is sent.
                            msXml = AssinaDocs.AssinaLote(msXml, tagAssinatura, certificado);

                            // The signed stream is read into a string only after both signatures
                            // are in place; this string is what gets logged and sent.
                            var xmlLoteAssinado = XmlUtils.MsToString(msXml);

                            ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlLoteAssinado)));

                            var wsproxy = WsHelper.GetWebService<RenriDex.wsTiplanRecifeV11.Nfse_v01>(codIbgeMunicipio);
                            // The proxy is built per call for the given municipality, and the
                            // signing certificate is also the client certificate for the
                            // connection.
                            wsproxy.ClientCertificates.Add(certificado);

                            ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanRecifeV11) ws.RecepcionarLoteRps().");
                            // Returns the service's reply unchanged, typically the answer to the
                            // lot submission. The caller must read any rejection from that XML,
                            // because it does not arrive as an exception.
                            var retorno = wsproxy.RecepcionarLoteRps(xmlLoteAssinado);
                            ProjetoBase.Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, retorno));

                            return retorno;

                    }
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex.Message);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanRecifeV11) ws.InternalRecepcionarLoteRps().", ex);
                    // -1037 is also the code used by RecepcionarLoteRpsTxt's own catch, so the
                    // same code can come from parsing the text or from sending the lot.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", ex.Message);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        #endregion
        #region Método de Inicialização

        /// <summary>
        /// Maps the parsed Abrasf lot onto the proxy types field by field. Empty optional text
        /// leaves a field unset, numeric text is parsed under the thread's current culture, and any
        /// parse failure propagates to the caller with posicaoCodigo naming the last labelled step.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";

            // Cria a lista de Rps
            var listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];

            //Pega os RPS da lista e alimenta o Objeto

            var ct = 0;
            // The array was sized from ListaRps.Count before the loop, and ct fills it in
            // enumeration order, so RPS order in the lot follows the order of the parsed list.
            foreach (RpsAbrasf rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (ct + 1) + ".");

                var Rps = new tcRps();
                var infRps = new tcInfRps();
                Rps.InfRps = infRps;

                infRps.IdentificacaoRps = new tcIdentificacaoRps()
                         {
                             Numero = rpsAbrasf.Num,
                             Serie = rpsAbrasf.Serie,
                             Tipo = ConvertUtils.GetSbyte(rpsAbrasf.Tipo)
                         };


                // Without an explicit Id, one is built from number, series and type joined without
                // separators: number "10", series "A" and type "1" give "Rps10A1".
                if (!string.IsNullOrEmpty(rpsAbrasf.IdRps))
                    infRps.Id = rpsAbrasf.IdRps;
                else
                    infRps.Id = "Rps" + rpsAbrasf.Num + rpsAbrasf.Serie + rpsAbrasf.Tipo;

                // DateTime.Parse uses the current culture, en-US if this thread built the
                // instance. A slash-separated value is then read month first, while a year-first
                // ISO value parses the same in any culture.
                infRps.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);
                // Parses to int and then narrows to a signed byte: "1" gives 1, "300" throws
                // OverflowException in ToSByte, and a null value gives 0 without an error.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rpsAbrasf.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                // The regime is sent only when present, and the Specified flag must be set as
                // well, or XmlSerializer leaves the element out of the XML.
                if (!string.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }

                // Only "S" or "1" mean yes (1); every other value, including "N", "0", lowercase
                // "s" and null, becomes 2. The same mapping is used for IncentivadorCultural and
                // IssRetido below.
                switch (rpsAbrasf.OptanteSimplesNacional)
                {
                    case "S":
                    case "1":
                        infRps.OptanteSimplesNacional = 1;
                        break;
                    default:
                        infRps.OptanteSimplesNacional = 2;
                        break;
                }

                switch (rpsAbrasf.IncentivadorCultural)
                {
                    case "S":
                    case "1":
                        infRps.IncentivadorCultural = 1;
                        break;
                    default:
                        infRps.IncentivadorCultural = 2;
                        break;
                }

                infRps.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS block exists only when its number is given. Its series and
                // type are copied even if empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps()
                                   {
                                       Numero = rpsAbrasf.NumSubst,
                                       Serie = rpsAbrasf.SerieSubst,
                                       Tipo = ConvertUtils.GetSbyte(rpsAbrasf.TipoSubst)
                                   };
                }

                // Servico and Valores are always created, so the service block is present even
                // when every value below is empty.
                infRps.Servico = new tcDadosServico() { Valores = new tcValores() };
                posicaoCodigo = "Valor Serviços";

                // ValorServicos has no Specified flag here and is set only when present.
                // posicaoCodigo was set just before the test, unlike the fields below, which set
                // their label inside the branch.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = decimal.Parse(rpsAbrasf.ValorServicos);

                // Each optional amount follows the same rule: parsed with decimal.Parse only when
                // non-empty, then flagged as Specified so it is serialized. A failed parse leaves
                // posicaoCodigo on that field's label for the error message.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(rpsAbrasf.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(rpsAbrasf.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(rpsAbrasf.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(rpsAbrasf.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(rpsAbrasf.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(rpsAbrasf.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }

                // IssRetido is always sent, as 1 or 2, even when the source field is empty, in
                // which case it is 2.
                switch (rpsAbrasf.IssRetido)
                {
                    case "S":
                    case "1":
                        infRps.Servico.Valores.IssRetido = 1;
                        break;
                    default:
                        infRps.Servico.Valores.IssRetido = 2;
                        break;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsAbrasf.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(rpsAbrasf.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The input is a percentage and is sent as a fraction: "5" gives 0.05 and
                    // "2.5" gives 0.025. The factor comes from new decimal(0.01), which converts
                    // the double to 0.01 exactly.
                    infRps.Servico.Valores.Aliquota = (decimal.Parse(rpsAbrasf.Aliquota) * new decimal(0.01));
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rpsAbrasf.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(rpsAbrasf.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(rpsAbrasf.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // Copied as is, even when empty, unlike CodigoTributacaoMunicipio just below,
                // which is set only when present.
                infRps.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;

                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 rejects formatted codes: a value with '-' or '/' in it
                    // throws FormatException and stops the whole lot.
                    infRps.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                    infRps.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;

                infRps.Servico.Discriminacao = rpsAbrasf.Discriminacao;

                // CodigoMunicipio is parsed with Int32.Parse only when present and has no
                // Specified flag in this mapping.
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRps.Servico.CodigoMunicipio = Int32.Parse(rpsAbrasf.CodigoMunicipio);
                }

                infRps.Prestador = new tcIdentificacaoPrestador()
                             {
                                 Cnpj = rpsAbrasf.CpfCnpjPrestador,
                                 InscricaoMunicipal = rpsAbrasf.InscricaoPrestador
                             };

                // The tomador object is always created, so an empty tomador block is sent when no
                // tomador data exist.
                infRps.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;

                // The identification block appears if either the CPF/CNPJ or the municipal
                // registration is present, and each part is then filled only when that part is
                // present.
                if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador) || !string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        // The choice uses the raw length, formatting included: 11 digits give Cpf
                        // and 14 digits give Cnpj, but a formatted CPF such as "123.456.789-09"
                        // has 14 characters and is tagged Cnpj.
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                                                     {
                                                         Item = rpsAbrasf.CpfCnpjTomador,
                                                         ItemElementName =
                                                             rpsAbrasf.CpfCnpjTomador.Length > 11
                                                                 ? ItemChoiceType.Cnpj
                                                                 : ItemChoiceType.Cpf
                                                     };
                    }
                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;
                }


                // The address block depends only on the street field. Number, complement,
                // neighbourhood, city, UF and CEP are dropped when the street is empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco
                                {
                                    Endereco = rpsAbrasf.EnderecoTomador,
                                    Numero = rpsAbrasf.NumeroEnderecoTomador
                                };

                    if (!string.IsNullOrEmpty(rpsAbrasf.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // Int32.Parse drops leading zeros and rejects separators, so the code must
                        // be plain digits.
                        infRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infRps.Tomador.Endereco.Uf = rpsAbrasf.UfTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // The CEP is stored as an int: "01001000" becomes 1001000 and "50000-000"
                        // throws FormatException with posicaoCodigo set to "Cep do Tomador".
                        infRps.Tomador.Endereco.Cep = Int32.Parse(rpsAbrasf.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // A contact block is created when either email or phone is present, and each is
                // copied only when non-empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador) || !string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    infRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador))
                        infRps.Tomador.Contato.Email = rpsAbrasf.EmailTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                        infRps.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }

                // Any one of the three intermediary fields creates the block, so an intermediary
                // can be sent with only a name, only a registration or only a CPF/CNPJ.
                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario) ||
                    !string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario))
                        infRps.IntermediarioServico.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;

                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario))
                        infRps.IntermediarioServico.InscricaoMunicipal = rpsAbrasf.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj()
                                                     {
                                                         Item = rpsAbrasf.CpfCnpjIntermediario,
                                                         ItemElementName =
                                                             rpsAbrasf.CpfCnpjIntermediario.Length > 11
                                                                 ? ItemChoiceType.Cnpj
                                                                 : ItemChoiceType.Cpf
                                                     };
                    }
                }

                // The construction block depends only on the work code. Art is copied alongside it
                // and is dropped when the work code is empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                                   {
                                       Art = rpsAbrasf.CCArt,
                                       CodigoObra = rpsAbrasf.CCCodigoObra,
                                   };
                }

                // Only reached when the whole RPS mapped without an exception, so any parse error
                // aborts the entire lot and no partial array is returned.
                listaRps[ct] = Rps;
                ct++;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";

            var loteRps = new EnviarLoteRpsEnvio();
            var lote = new tcLoteRps();
            loteRps.LoteRps = lote;

            // The lot header takes the provider from the lot record, not from the individual RPS,
            // so the two can differ without any check here.
            lote.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            lote.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            lote.NumeroLote = loteRpsAbrasf.NumLote;

            // The fallback Id joins "Lote", provider CPF/CNPJ, registration and lot number without
            // separators.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                lote.Id = loteRpsAbrasf.IdLote;
            else
                lote.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            // The count comes from the same list that sized the array, so QuantidadeRps always
            // equals the number of RPS sent.
            lote.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            lote.ListaRps = listaRps;

            return loteRps;
        }

        #endregion

        #region Método de Inicialização

        /// <summary>
        /// Mirrors InicializarAbrasf for the generic lot entity, reading amounts from the nested
        /// Valores object and party data from the Prestador, Tomador and Intermediario objects.
        /// Those nested objects are dereferenced without checks, so a null one throws
        /// NullReferenceException, which RecepcionarLoteRpsTxt reports as -1037.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";

            // Cria a lista de Rps
            var listaRps = new tcRps[loteRps.ListaRps.Count];

            //Pega os RPS da lista e alimenta o Objeto

            var ct = 0;
            // Each entry of ListaRps is cast to Rps by the foreach, so an element of another type
            // would throw InvalidCastException.
            foreach (Rps genericoRps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (ct + 1) + ".");

                var rps = new tcRps();
                var infRps = new tcInfRps();
                rps.InfRps = infRps;

                infRps.IdentificacaoRps = new tcIdentificacaoRps()
                         {
                             Numero = genericoRps.Numero,
                             Serie = genericoRps.Serie,
                             Tipo = ConvertUtils.GetSbyte(genericoRps.Tipo)
                         };


                // Without an explicit Id, it is built as "Rps" plus number, series and type, just
                // as in the Abrasf mapping.
                if (!string.IsNullOrEmpty(genericoRps.Id))
                    infRps.Id = genericoRps.Id;
                else
                    infRps.Id = "Rps" + genericoRps.Numero + genericoRps.Serie + genericoRps.Tipo;

                infRps.DataEmissao = DateTime.Parse(genericoRps.DataEmissao);
                // The operation nature is read from NaturezaOperacaoExigibilidadeIss and narrowed
                // through int to a signed byte, so values outside -128 to 127 throw
                // OverflowException.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(genericoRps.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(genericoRps.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(genericoRps.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }

                // Same "S"/"1" means 1, anything else 2 rule as in the Abrasf mapping. The
                // cultural incentive flag is read from IncentivadorCulturalFiscal.
                switch (genericoRps.OptanteSimplesNacional)
                {
                    case "S":
                    case "1":
                        infRps.OptanteSimplesNacional = 1;
                        break;
                    default:
                        infRps.OptanteSimplesNacional = 2;
                        break;
                }

                switch (genericoRps.IncentivadorCulturalFiscal)
                {
                    case "S":
                    case "1":
                        infRps.IncentivadorCultural = 1;
                        break;
                    default:
                        infRps.IncentivadorCultural = 2;
                        break;
                }

                infRps.Status = ConvertUtils.GetSbyte(genericoRps.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(genericoRps.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps()
                                   {
                                       Numero = genericoRps.NumSubstituido,
                                       Serie = genericoRps.SerieSubstituido,
                                       Tipo = ConvertUtils.GetSbyte(genericoRps.TipoSubstituido),
                                   };
                }

                // Accessing genericoRps.Valores below requires that object to exist. Each amount
                // is parsed under the thread's current culture and flagged Specified only when
                // present.
                infRps.Servico = new tcDadosServico() {Valores = new tcValores()};
                posicaoCodigo = "Valor Serviços";

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = decimal.Parse(genericoRps.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(genericoRps.Valores.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(genericoRps.Valores.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(genericoRps.Valores.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(genericoRps.Valores.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(genericoRps.Valores.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(genericoRps.Valores.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }

                // IssRetido is read from the RPS itself, not from Valores, and is always sent as 1
                // or 2.
                switch (genericoRps.IssRetido)
                {
                    case "S":
                    case "1":
                        infRps.Servico.Valores.IssRetido = 1;
                        break;
                    default:
                        infRps.Servico.Valores.IssRetido = 2;
                        break;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(genericoRps.Valores.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(genericoRps.Valores.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The same percentage-to-fraction conversion as in the Abrasf mapping: "3"
                    // becomes 0.03.
                    infRps.Servico.Valores.Aliquota = (decimal.Parse(genericoRps.Valores.Aliquota) * new decimal(0.01));
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(genericoRps.Valores.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(genericoRps.Valores.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(genericoRps.Valores.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(genericoRps.Valores.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(genericoRps.Valores.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                infRps.Servico.ItemListaServico = genericoRps.ItemListaServico;

                if (!string.IsNullOrEmpty(genericoRps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRps.Servico.CodigoCnae = Convert.ToInt32(genericoRps.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(genericoRps.CodigoTributacaoMunicipio))
                    infRps.Servico.CodigoTributacaoMunicipio = genericoRps.CodigoTributacaoMunicipio;

                infRps.Servico.Discriminacao = genericoRps.Discriminacao;

                if (!string.IsNullOrEmpty(genericoRps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRps.Servico.CodigoMunicipio = Int32.Parse(genericoRps.CodigoMunicipio);
                }

                // Provider data come from the nested Prestador object of each RPS.
                infRps.Prestador = new tcIdentificacaoPrestador()
                             {
                                 Cnpj = genericoRps.Prestador.CpfCnpjPrestador,
                                 InscricaoMunicipal = genericoRps.Prestador.InscricaoMunicipalPrestador
                             };

                // The tomador block is always created. Its identification uses the raw length test
                // against 11 characters, as in the Abrasf mapping.
                infRps.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(genericoRps.Tomador.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = genericoRps.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(genericoRps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(genericoRps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        // Eleven characters or fewer give Cpf and more give Cnpj, counting any
                        // formatting characters.
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                                                     {
                                                         Item = genericoRps.Tomador.CpfCnpjTomador,
                                                         ItemElementName = genericoRps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                                                     };
                    }
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.InscricaoMunicipalTomador))
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = genericoRps.Tomador.InscricaoMunicipalTomador;
                }


                // As in the Abrasf mapping, the rest of the address is sent only when the street
                // field is present. The CEP and city code are parsed as int.
                if (!string.IsNullOrEmpty(genericoRps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco
                                {
                                    Endereco = genericoRps.Tomador.EnderecoTomador,
                                    Numero = genericoRps.Tomador.NumeroEnderecoTomador
                                };

                    if (!string.IsNullOrEmpty(genericoRps.Tomador.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = genericoRps.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(genericoRps.Tomador.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = genericoRps.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(genericoRps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(genericoRps.Tomador.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infRps.Tomador.Endereco.Uf = genericoRps.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(genericoRps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = Int32.Parse(genericoRps.Tomador.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The phone comes from TelefoneCompletoTomador; a contact block is created when
                // either it or the email is present.
                if (!string.IsNullOrEmpty(genericoRps.Tomador.EmailTomador) || !string.IsNullOrEmpty(genericoRps.Tomador.TelefoneCompletoTomador))
                {
                    infRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.EmailTomador))
                        infRps.Tomador.Contato.Email = genericoRps.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(genericoRps.Tomador.TelefoneCompletoTomador))
                        infRps.Tomador.Contato.Telefone = genericoRps.Tomador.TelefoneCompletoTomador;
                }

                // Reads Intermediario unconditionally, so the generic RPS must carry an
                // Intermediario object even when no intermediary exists.
                if (!string.IsNullOrEmpty(genericoRps.Intermediario.RazaoSocial) ||
                    !string.IsNullOrEmpty(genericoRps.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(genericoRps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!string.IsNullOrEmpty(genericoRps.Intermediario.RazaoSocial))
                        infRps.IntermediarioServico.RazaoSocial = genericoRps.Intermediario.RazaoSocial;

                    if (!string.IsNullOrEmpty(genericoRps.Intermediario.Inscricao))
                        infRps.IntermediarioServico.InscricaoMunicipal = genericoRps.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(genericoRps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj()
                                                     {
                                                         Item = genericoRps.Intermediario.CpfCnpj,
                                                         ItemElementName = genericoRps.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                                                     };
                    }
                }

                // Construction data are sent only when CcCodigoObra is present, with CcArt copied
                // alongside.
                if (!string.IsNullOrEmpty(genericoRps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = genericoRps.CcArt,
                        CodigoObra = genericoRps.CcCodigoObra,
                    };
                }

                // The slot index advances only after a complete mapping, and an exception leaves
                // the array unreturned.
                listaRps[ct] = rps;
                ct++;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";

            var loteXml = new EnviarLoteRpsEnvio();
            var lote = new tcLoteRps();
            loteXml.LoteRps = lote;

            // The lot header uses the sender fields of the generic lot for CNPJ, registration and
            // number.
            lote.Cnpj = loteRps.CpfCnpjRemetente;
            lote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            lote.NumeroLote = loteRps.Numero;

            // The fallback Id joins "Lote", sender CPF/CNPJ, registration and lot number, matching
            // the Abrasf rule.
            if (!string.IsNullOrEmpty(loteRps.Id))
                lote.Id = loteRps.Id;
            else
                lote.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            // The count matches the array length, since both come from the same ListaRps.
            lote.QuantidadeRps = loteRps.ListaRps.Count;
            lote.ListaRps = listaRps;

            return loteXml;
        }

        #endregion

        #endregion
    }
}
