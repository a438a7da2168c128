using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using RenriDex.FrameWork;
using RenriDex.wsTiplanV22;
using SharedUtils;
using nsTiplanSPV22 = RenriDex.TiplanSPV22;
using AssinaDocs = SharedUtils.AssinaDocs;
using ConvertUtils = SharedUtils.ConvertUtils;
using FormatarUtils = SharedUtils.FormatarUtils;
using ThreadContext = log4net.ThreadContext;
namespace RenriDex.TiplanSPV22
{
    internal class TiplanSPV22 : Implementacao
    {
        #region methods

        /// <summary>
        /// Schema version sent in every request header and as the first argument of each
        /// web-service call.
        /// </summary>
        internal static int VersaoSchema => 1;

        public TiplanSPV22(string codIbgeMunicipio)
        {
            using (ThreadContext.Stacks["NDC"].Push("TiplanSPV22"))
            {
                // The culture is forced to en-US so that decimal.Parse and DateTime.Parse in the
                // loaders use a dot as the decimal separator and US date order. The setting stays
                // on the calling thread after the constructor returns.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");
                // The Expect100 attribute is read per municipality. A missing or non-boolean value
                // turns the option off and logs an error.
                var parsed = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100), out SetExpect100Continue);
                if (!parsed)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }


        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string ConsultarLoteGenerico(string codIbgeMunicipio,
            string cnpj, string inscricaoEmissor,
            string protocolo, string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // converter a string em txt
                var txt = ConverterXml2Txt("", consulta);

                // Splitting on both CR and LF with empty entries removed lets the text parse
                // whether lines end in CRLF or LF.
                var linhas = txt.Split(Environment.NewLine.ToCharArray(),StringSplitOptions.RemoveEmptyEntries);

                //buscar a linha correspondente, se não encontrar -1
                var linhaSituacao = linhas.FirstOrDefault(x => x.StartsWith("Situacao"));
                if (linhaSituacao == null)
                {
                    ProjetoBase.Log.Debug($"Erro no ConsultarSituacaoLoteRps {consulta}");
                    return -1;
                }
                var partes = linhaSituacao.Split("|".ToCharArray());
                return int.Parse(partes[2]);
            }
        }

        internal override string CancelarNfseGenerico(string codIbgeMunicipio,
            string cnpj, string inscricaoEmissor, string numNfse,
            string codCancelamento, string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string CriarXmlEnvio(string conteudoLoteTxt)
        {
            var comandoRealizado = "Entrando em TiplanSPV22.CriarXmlEnvio()";

            try
            {
                var pedidoEnvioLoteRps = conteudoLoteTxt.StartsWith("GN") ? InicializarGenerico(out comandoRealizado, conteudoLoteTxt, out var retornoNfseEasy) : InicializarAbrasf(out comandoRealizado, conteudoLoteTxt, out retornoNfseEasy);
                if (!string.IsNullOrEmpty(retornoNfseEasy))
                    return retornoNfseEasy;
                var xmlStream = XmlUtils.SerializeToXmlStream(pedidoEnvioLoteRps);
                xmlStream.Flush();
                xmlStream.Position = 0;
                var sr = new StreamReader(xmlStream);

                var xml = sr.ReadToEnd();
                sr.Close();
                xmlStream.Close();

                return xml;
            }
            catch (Exception ex)
            {
                // The step recorded in comandoRealizado goes into the -1043 message, showing which
                // field the loader was on when it failed.
                var conteudo = $"Erro em CriarXmlEnvio: {comandoRealizado}. Erro: {ex.Message}";

                ProjetoBase.Log.Error(conteudo, ex);
                retNfseEasy =
                    new RetNfseEasy(@"MensagemNfseEasy|-1043| Falha na carga do arquivo TXT para processamento.|", conteudo);
                return retNfseEasy.SerializeToXml();
            }
        }

        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");
                return $"Método chamado TiplanSPV22.Echo(). Código IBGE:[{codIbgeMunicipio}]. Texto ECHO[{texto}].";
            }
        }

        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}].");
                try
                {
                    // Parse failures come back as pipe-separated error text (code -1031) rather
                    // than XML, unlike the other methods.
                    return ProtocoloTiplanSPV22.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error($"[TiplanSPV22] Erro em ws.InternalRecepcionarLoteRps().{Environment.NewLine }--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {Environment.NewLine }Codigo Municipio: [{codIbgeMunicipio}], {Environment.NewLine }XML Recebido: {xml}", ex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.RecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                var comando = "Entrando em TiplanSPV22.RecepcionarLoteRpsTxt()";

                try
                {
                    // A "GN" prefix selects the generic layout. Any other content goes to the
                    // ABRASF or fixed-width loader.
                    var pedidoEnvioLoteRps = conteudoLoteTxt.StartsWith("GN") ? InicializarGenerico(out comando, conteudoLoteTxt, out var retornoNfseEasy) : InicializarAbrasf(out comando, conteudoLoteTxt, out retornoNfseEasy);
                    // A non-empty validation message means the text failed validation. The message
                    // is returned as is and nothing is signed or sent.
                    if (!string.IsNullOrEmpty(retornoNfseEasy)) return retornoNfseEasy;
                    var xmlStream = XmlUtils.SerializeToXmlStream(pedidoEnvioLoteRps);
                    xmlStream.Flush();
                    xmlStream.Position = 0;
                    var sr = new StreamReader(xmlStream);

                    var notaEmFormatoXml = sr.ReadToEnd();
                    sr.Close();
                    xmlStream.Close();

                    return InternalRecepcionarLoteRps(codIbgeMunicipio, notaEmFormatoXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // comando holds the last step the loader reached, so the -1037 message names
                    // the field being parsed when the exception happened.
                    var conteudo = $"Erro em {nameof(RecepcionarLoteRpsTxt)}: {comando}. Erro: {ex.Message}";
                    ProjetoBase.Log.Error(conteudo, ex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", conteudo );
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Este método não está implementado no TiplanSPV22, pois o manual não define sua implementação.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                try
                {
                    // Certificate validation is overridden on entry and restored in finally on
                    // every path, including the early returns. Each method that touches the
                    // service keeps this pairing.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.ConsultarSituacaoLoteRps(). Método não utilizado. codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                    var mensagem = $"Método TiplanSPV22.ConsultarSituacaoLoteRps() não utilizado. codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].";

                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1042|Método não utilizado na definição do modelo ABRASF, consulte o Manual do Município.|", mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var conteudo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(conteudo, ex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", conteudo);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.ConsultarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                const string cMETHOD = "PedidoConsultaLote";

                try
                {
                    // The override must come before the certificate load and the web-service call.
                    // RestoreValidation in finally undoes it even when a certificate status causes
                    // an early return.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out var situacaoCertificado);

                    // Certificate states outside the listed cases fall through and processing
                    // continues with that certificate.
                    switch (situacaoCertificado)
                    {
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.OK:
                            break;
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.CERT_INVALIDO:
                            return new RetNfseEasy(@"MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.CERT_VENCIDO:
                            return new RetNfseEasy(@"MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.NULO:
                            return new RetNfseEasy(@"MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var pedCabec = new nsTiplanSPV22.PedidoConsultaLoteCabecalho
                    {
                        CPFCNPJRemetente =
                            new nsTiplanSPV22.tpCPFCNPJ {Item = cnpj, ItemElementName = nsTiplanSPV22.ItemChoiceType.CNPJ},
                        NumeroLote = Convert.ToInt64(protocolo),
                        Versao = VersaoSchema
                    };

                    var pedConsulta = new nsTiplanSPV22.PedidoConsultaLote {Cabecalho = pedCabec};

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlStream = XmlUtils.SerializeToXmlStream(pedConsulta);
                    xmlStream.Flush();
                    xmlStream.Position = 0;

                    ProjetoBase.Log.Debug("Assinando documento XML.");
                    var pedConsultaStr = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, cMETHOD, cert));
                    xmlStream.Close();

                    var ws = WsHelper.GetWebService<LoteNFe>(codIbgeMunicipio);
                    // The same certificate signs the XML and authenticates the TLS client
                    // connection.
                    ws.ClientCertificates.Add(cert);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanSPV22) ws.ConsultaLote().");
                    var retConsultaStr = ws.ConsultaLote(VersaoSchema, pedConsultaStr);
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}{retConsultaStr}");

                    return retConsultaStr;
                }
                catch (CryptographicException cex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(cex);
                    ProjetoBase.Log.Error("Erro em (TiplanSPV22) ws.ConsultarLoteRps().", cex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(wex);
                    ProjetoBase.Log.Error("Erro em (TiplanSPV22) ws.ConsultarLoteRps().", wex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (TiplanSPV22) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string ConsultarNfseGenerico(string codIbgeMunicipio,
            string cnpjEmissor, string inscricaoEmissor,
            string numNfse, string dataInicial, string dataFinal,
            string cnpjTomador, string inscricaoTomador,
            string cnpjIntermediario, string inscricaoIntermediario,
            string razaoSocialIntermediario, string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }


        internal override string ConsultarNfse(string codIbgeMunicipio,
            string cnpjEmissor, string inscricaoEmissor,
            string numNfSe, string dataInicial, string dataFinal,
            string cnpjTomador, string inscricaoTomador,
            string cnpjIntermediario, string inscricaoIntermediario,
            string razaoSocialIntermediario, string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.ConsultarNfse(). Método não utilizado. codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                    var mensagem = $"Ops, Método TiplanSPV22.ConsultarNfse() não implementado ainda..... codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].";

                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1042|Método não utilizado na definição do modelo ABRASF, consulte o Manual do Município.|", mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var conteudo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(conteudo, ex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", conteudo);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj,
            string inscricaoEmissor, string numNFSe,
            string codCancelamento, string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    const string cMETHOD = "PedidoCancelamentoNFe";

                    var cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out var situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.OK:
                            break;
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.CERT_INVALIDO:
                            return new RetNfseEasy(@"MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.CERT_VENCIDO:
                            return new RetNfseEasy(@"MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.NULO:
                            return new RetNfseEasy(@"MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var pedCabec = new nsTiplanSPV22.PedidoCancelamentoNFeCabecalho
                    {
                        CPFCNPJRemetente = new nsTiplanSPV22.tpCPFCNPJ
                        {
                            Item = cnpj,
                            ItemElementName =
                                (cnpj.Length > 11 ? nsTiplanSPV22.ItemChoiceType.CNPJ : nsTiplanSPV22.ItemChoiceType.CPF)
                        },
                        transacao = true,
                        Versao = VersaoSchema
                    };

                    var pedCancelamento = new nsTiplanSPV22.PedidoCancelamentoNFe
                    {
                        Cabecalho = pedCabec,
                        Detalhe = new nsTiplanSPV22.PedidoCancelamentoNFeDetalhe[1]
                    };

                    pedCancelamento.Detalhe[0] = new nsTiplanSPV22.PedidoCancelamentoNFeDetalhe();
                    pedCancelamento.Detalhe[0].ChaveNFe = new nsTiplanSPV22.tpChaveNFe();
                    pedCancelamento.Detalhe[0].ChaveNFe.InscricaoPrestador = Convert.ToInt64(inscricaoEmissor);
                    pedCancelamento.Detalhe[0].ChaveNFe.NumeroNFe = Convert.ToInt64(numNFSe);

                    ProjetoBase.Log.Debug("Assinando documento XML.");
                    // The per-invoice cancellation signature is built from the registration and
                    // invoice number strings as received. It is computed before serialisation so
                    // that it lands inside the signed XML.
                    pedCancelamento.Detalhe[0].AssinaturaCancelamento = SharedUtils.AssinaDocs.AssinaCancelamentoSmfSP(inscricaoEmissor, numNFSe, cert);

                    ProjetoBase.Log.Debug("Serializando o objeto para Cancelamento");
                    var xmlStream = XmlUtils.SerializeToXmlStream(pedCancelamento);
                    xmlStream.Position = 0;
                    xmlStream.Flush();

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");
                    var pedCancelamentoStr = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, cMETHOD, cert));

                    ProjetoBase.Log.Debug($"Documento XML de pedido de Cancelamento Assinado:{Environment.NewLine}{SharedUtils.FormatarUtils.GetFormatXml(pedCancelamentoStr)}");

                    xmlStream.Close();

                    var ws = WsHelper.GetWebService<LoteNFe>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    var val = string.Empty;

                    // Cancellation is only called in production. Elsewhere a fixed
                    // RetornoCancelamentoNFe with Sucesso=false is returned, so callers parse the
                    // same response shape in both environments.
                    if (Main.Ambiente.ToUpper().StartsWith("P"))
                    {
                        ProjetoBase.Log.Debug("Entrando em PRODUCAO e chamando ws.EnvioLoteRPS()");
                        val = ws.CancelamentoNFe(VersaoSchema, pedCancelamentoStr);
                        ProjetoBase.Log.Debug($"Resposta do WS EnvioLoteRPS:{Environment.NewLine}{val}");
                    }
                    else
                    {
                        val = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><n:RetornoCancelamentoNFe xmlns:n=\"http://www.prefeitura.sp.gov.br/nfe\" xmlns:tipos=\"http://www.prefeitura.sp.gov.br/nfe/tipos\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Cabecalho Versao=\"1\"><Sucesso>false</Sucesso></Cabecalho>  <Erro>    <Codigo>000</Codigo>     <Descricao>Retorno NFS-eEasy: ATENÇÃO, não EXISTE cancelamento no ambiente de HOMOLOGACAO em SP (classe TiplanV22), somente no ambiente de produção.</Descricao>    <ChaveRPS><InscricaoPrestador>00000000</InscricaoPrestador><SerieRPS>None</SerieRPS><NumeroRPS>0000000</NumeroRPS></ChaveRPS></Erro></n:RetornoCancelamentoNFe>";
                        ProjetoBase.Log.Debug("Não tem cancelamento em HOMOLOGACAO, somente no ambiente de produção");
                    }

                    return val;
                }
                catch (CryptographicException cex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(cex);
                    ProjetoBase.Log.Error("Erro em (TiplanSPV22) ws.CancelarNfse().", cex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(wex);
                    ProjetoBase.Log.Error("Erro em (TiplanSPV22) ws.CancelarNfse().", wex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (TiplanSPV22) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion

        #region statics

        /// <summary>
        /// retNfseEasy and SetExpect100Continue are static. retNfseEasy has one copy per thread;
        /// every instance and thread shares the Expect100 setting of the most recently built
        /// instance.
        /// </summary>
        [ThreadStatic]
        internal static RenriDex.FrameWork.RetNfseEasy retNfseEasy = null;

        internal static bool SetExpect100Continue = false;
        #endregion

        #region Funções auxiliares
        private static string InternalRecepcionarLoteRps(
            string codIbgeMunicipio,
            string conteudoLoteXml,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                const string cMETHOD = "PedidoEnvioLoteRPS";
                ProjetoBase.Log.Debug($"Entrando no método TiplanSPV22.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out var situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.OK:
                            break;
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.CERT_INVALIDO:
                            return new RetNfseEasy(@"MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.CERT_VENCIDO:
                            return new RetNfseEasy(@"MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case SharedUtils.CertificadoUtils.SituacaoCertificado.NULO:
                            return new RetNfseEasy(@"MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    ProjetoBase.Log.Debug("Certificado carregado. Assinando documento xml.");
                    // Signing happens in two passes. First each RPS element is signed with the
                    // city-specific routine, then the whole lot is signed as PedidoEnvioLoteRPS.
                    // The order matters because the lot signature has to cover the RPS signatures.
                    var xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
                    const string cIdApp = "PedidoEnvioLoteRPS";
                    const string tagApp = "RPS";
                    xmlStream = AssinaDocsSP.AssinaLoteSmfSP(xmlStream, cIdApp, tagApp, cert);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados. Iniciando assinatura do Lote Xml de Rps´s.");
                    var pedEnvioLoteStr = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, cMETHOD, cert));

                    var ws = WsHelper.GetWebService<LoteNFe>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    ProjetoBase.Log.Debug($"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{SharedUtils.FormatarUtils.GetFormatXml(pedEnvioLoteStr)}");

                    var val = string.Empty;

                    // Any environment value starting with P (case-insensitive) is treated as
                    // production. Every other value goes to the test-send operation, which
                    // processes the lot without issuing invoices.
                    if (Main.Ambiente.ToUpper().StartsWith("P"))
                    {
                        ProjetoBase.Log.Debug("Entrando em PRODUCAO e chamando ws.EnvioLoteRPS()");
                        val = ws.EnvioLoteRPS(VersaoSchema, pedEnvioLoteStr);
                        ProjetoBase.Log.Debug($"Resposta do WS EnvioLoteRPS:{Environment.NewLine}{val}");
                    }
                    else
                    {
                        ProjetoBase.Log.Debug("Entrando em HOMOLOGACAO (Teste SP) e chamando ws.TesteEnvioLoteRPS()");
                        val = ws.TesteEnvioLoteRPS(VersaoSchema, pedEnvioLoteStr);
                        ProjetoBase.Log.Debug($"Resposta do WS TesteEnvioLoteRPS:{Environment.NewLine}{val}");
                    }

                    return val;
                }
                catch (Exception ex)
                {
                    var mensagem = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(@"MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Get a substring of the string. It will only return up to the end of the string, and not overflow it. 
        /// </summary>
        private static string GetInfo(string linha, int idx, int length)
        {
            using (ThreadContext.Stacks["NDC"].Push("GetInfo"))
            {
                // Positions passed to GetInfo follow the layout's 1-based column numbers, so
                // position 1 is the record-type character.
                idx--;
                // GetInfo takes a 1-based position, so idx is shifted to 0-based before Substring.
                // When the field would run past the end of the line, length is cut to what
                // remains; for a 20-character line, GetInfo(linha, 15, 10) reads positions 15 to
                // 20 (6 characters). A start past the end still throws from Substring.
                if (idx + length > linha.Length) length = linha.Length - idx;
                linha = linha.Substring(idx, length);
                return linha.Trim();
            }
        }

        private static PedidoEnvioLoteRPSCabecalho CarregaCabecalho(string linha, out string inscMuncPrestador)
        {
            using (ThreadContext.Stacks["NDC"].Push("CarregaCabecalho"))
            {
                ProjetoBase.Log.Debug("Entrando no método e carregando dados para formatar o cabeçalho.");
                inscMuncPrestador = string.Empty;

                var pedEnvioLoteCabec = new PedidoEnvioLoteRPSCabecalho { Versao = VersaoSchema };
                try
                {
                    // The remitter is read from columns 29 to 42. A header line too short to reach
                    // column 29 makes Substring throw, which is reported as a missing CNPJ/CPF.
                    pedEnvioLoteCabec.CPFCNPJRemetente = new nsTiplanSPV22.tpCPFCNPJ { ItemElementName = nsTiplanSPV22.ItemChoiceType.CNPJ, Item = GetInfo(linha, 29, 14) };
                }
                catch
                {
                    ProjetoBase.Log.Fatal("Erro: A primeira linha no modelo TXT e SP deve informar o CNPJ/CPF do remetente.");
                    throw new Exception("Erro: A primeira linha no modelo TXT e SP deve informar o CNPJ/CPF do remetente.");
                }

                // Header layout: registration at 5 to 12, start date at 13 to 20 and end date at
                // 21 to 28, both as AAAAMMDD.
                inscMuncPrestador = GetInfo(linha, 5, 8);
                pedEnvioLoteCabec.dtInicio = ConvertUtils.StringAAAAMMDDToDate(GetInfo(linha, 13, 8));
                pedEnvioLoteCabec.dtFim = ConvertUtils.StringAAAAMMDDToDate(GetInfo(linha, 21, 8));

                return pedEnvioLoteCabec;
            }
        }

        private static nsTiplanSPV22.tpRPS CarregaRPS(string linha, string inscMuncPrestador)
        {
            using (ThreadContext.Stacks["NDC"].Push("CarregaRPS"))
            {
                ProjetoBase.Log.Debug("Entrando no método <CarregaRPS> e processando dados do RPS...");
                var ret = new nsTiplanSPV22.tpRPS();
                // A single space is a placeholder. The real RPS signature is filled in later by
                // the per-RPS signing pass.
                ret.Assinatura = " ";

                ret.ChaveRPS = new nsTiplanSPV22.tpChaveRPS
                {
                    InscricaoPrestador = Convert.ToInt64(inscMuncPrestador),
                    NumeroRPS = Convert.ToInt64(GetInfo(linha, 12, 12)),
                    SerieRPS = GetInfo(linha, 7, 5)
                };

                if (GetInfo(linha, 1, 1) == "2")
                    ret.TipoRPS = GetInfo(linha, 2, 5).ToUpper() == "RPS" ? nsTiplanSPV22.tpTipoRPS.RPS : nsTiplanSPV22.tpTipoRPS.RPSM;
                else if (GetInfo(linha, 1, 1) == "3")
                    ret.TipoRPS = nsTiplanSPV22.tpTipoRPS.RPSC;

                ret.DataEmissao = ConvertUtils.StringAAAAMMDDToDate(GetInfo(linha, 24, 8));

                // The status character at position 32 also selects the taxation type; I (exempt)
                // and J (ISS suspended by court order) are the schema's A and X. C and E set
                // the status instead and leave taxation unset. Any other character aborts the
                // whole batch.
                if ("TIFJ".IndexOf(GetInfo(linha, 32, 1)) >= 0)
                {
                    ret.StatusRPS = nsTiplanSPV22.tpStatusNFe.N;
                    switch (GetInfo(linha, 32, 1))
                    {
                        case "T":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.T;
                            break;
                        case "F":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.F;
                            break;
                        case "I":
                        case "A":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.A;
                            break;
                        case "B":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.B;
                            break;
                        case "M":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.M;
                            break;
                        case "N":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.N;
                            break;
                        case "P":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.P;
                            break;
                        case "J":
                        case "X":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.X;
                            break;
                        case "V":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.V;
                            break;
                        case "C":
                            ret.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.C;
                            break;
                    }
                }
                else if ("CE".IndexOf(GetInfo(linha, 32, 1)) >= 0)
                {
                    switch (GetInfo(linha, 32, 1))
                    {
                        case "C":
                            ret.StatusRPS = nsTiplanSPV22.tpStatusNFe.C;
                            break;
                        case "E":
                            ret.StatusRPS = nsTiplanSPV22.tpStatusNFe.E;
                            break;
                    }
                }
                else
                {
                    ProjetoBase.Log.Fatal($"Erro: Status RPS inválido na Posição 32. Esperado valores {{T,I,J,F,C,E}}. Recebido:{GetInfo(linha, 32, 1)}");
                    throw new Exception($"Erro: Status RPS inválido na Posição 32. Esperado valores {{T,I,J,F,C,E}}. Recebido:{GetInfo(linha, 32, 1)}");
                }

                // Money fields in the fixed-width layout carry two implied decimals, so
                // "000000000012345" becomes 123.45.
                ret.ValorServicos = Decimal.Parse(GetInfo(linha, 33, 15)) / 100;
                ret.ValorDeducoes = Decimal.Parse(GetInfo(linha, 48, 15)) / 100;

                ret.CodigoServico = Convert.ToInt32(GetInfo(linha, 63, 5).Trim());
                // The rate field has four implied decimals and is stored as a fraction: "0500"
                // becomes 0.05.
                ret.AliquotaServicos = Decimal.Parse(GetInfo(linha, 68, 4)) / 10000;

                ret.ISSRetido = (GetInfo(linha, 72, 1) == "1");

                // Leading zeros are stripped only to decide CPF or CNPJ. More than 11 significant
                // digits means a CNPJ, sent as the full 14 columns from 74. Otherwise the CPF is
                // read from the last 11 of those 14 columns (77 to 87).
                var isCnpj = GetInfo(linha, 74, 14).TrimStart("0".ToCharArray()).Length > 11;
                ret.CPFCNPJTomador = new nsTiplanSPV22.tpCPFCNPJ();
                ret.CPFCNPJTomador.Item = isCnpj ? GetInfo(linha, 74, 14) : GetInfo(linha, 77, 11);
                ret.CPFCNPJTomador.ItemElementName = isCnpj ? nsTiplanSPV22.ItemChoiceType.CNPJ : nsTiplanSPV22.ItemChoiceType.CPF;

                if (GetInfo(linha, 1, 1) == "2")
                {
                    ProjetoBase.Log.Debug("Documento é um RPS normal ou misto. Convertendo dados...");
                    // Registration fields are only sent when present and greater than zero, so
                    // all-zero padding is left out.
                    if (!String.IsNullOrEmpty(GetInfo(linha, 88, 8)) && Convert.ToInt64(GetInfo(linha, 88, 8)) > 0)
                    {
                        ret.InscricaoMunicipalTomador = Convert.ToInt64(GetInfo(linha, 88, 8));
                        ret.InscricaoMunicipalTomadorSpecified = true;
                    }

                    if (!String.IsNullOrEmpty(GetInfo(linha, 96, 12)) && Convert.ToInt64(GetInfo(linha, 96, 12)) > 0)
                    {
                        ret.InscricaoEstadualTomador = Convert.ToInt64(GetInfo(linha, 96, 12));
                        ret.InscricaoEstadualTomadorSpecified = true;
                    }

                    ret.RazaoSocialTomador = GetInfo(linha, 108, 75);

                    ret.EnderecoTomador = new nsTiplanSPV22.tpEndereco();
                    ret.EnderecoTomador.TipoLogradouro = GetInfo(linha, 183, 3);
                    ret.EnderecoTomador.Logradouro = GetInfo(linha, 186, 50);
                    ret.EnderecoTomador.NumeroEndereco = GetInfo(linha, 236, 10);
                    ret.EnderecoTomador.ComplementoEndereco = GetInfo(linha, 246, 30);
                    ret.EnderecoTomador.Bairro = GetInfo(linha, 276, 30);
                    try
                    {
                        // The city column must hold a numeric IBGE code. A city name fails
                        // conversion and is rethrown with a message asking for the code.
                        ret.EnderecoTomador.Cidade =
                            (GetInfo(linha, 306, 50) != "" ? Convert.ToInt32(GetInfo(linha, 306, 50)) : 0);
                    }
                    catch
                    {
                        ProjetoBase.Log.Error(
                            "ATENÇÃO: Erro gerado, deve ser informado o Codigo IBGE ao invés do nome do Município.");
                        throw new Exception("Erro: Deve ser informado o Codigo IBGE ao invés do nome do Município.");
                    }

                    // Cidade and CEP are flagged as specified only when their columns are
                    // non-blank, so a blank column does not send a zero.
                    ret.EnderecoTomador.CidadeSpecified = (GetInfo(linha, 306, 50) != "");

                    ret.EnderecoTomador.UF = GetInfo(linha, 356, 2);
                    ret.EnderecoTomador.CEP = (GetInfo(linha, 358, 8) != "" ? Convert.ToInt32(GetInfo(linha, 358, 8).Trim()) : 0);
                    ret.EnderecoTomador.CEPSpecified = (GetInfo(linha, 358, 8) != "");

                    // A blank email becomes null so that the optional element is left out of the
                    // XML.
                    ret.EmailTomador = string.IsNullOrEmpty(GetInfo(linha, 366, 75)) ? null : GetInfo(linha, 366, 75);
                    ret.Discriminacao = GetInfo(linha, 441, 1000);
                }
                else
                {
                    ProjetoBase.Log.Debug("Documento é um Cupom Fiscal. Convertendo dados...");
                    // Lines of type 3 keep only the description, which starts at column 88. The
                    // tomador address fields are not read.
                    ret.Discriminacao = GetInfo(linha, 88, 1000).Trim();
                }

                return ret;
            }
        }

        private static PedidoEnvioLoteRPSCabecalho CarregaRodaPe(string linha, PedidoEnvioLoteRPSCabecalho cabec)
        {
            using (ThreadContext.Stacks["NDC"].Push("CarregaRodaPe"))
            {
                ProjetoBase.Log.Debug($"Gerando dados do cabeçalho. Dados fornecidos: [{linha}].");
                // Trailer layout: count at 2 to 8, service total at 9 to 23 and deduction total at
                // 24 to 38.
                cabec.QtdRPS = Convert.ToInt64(GetInfo(linha, 2, 7));
                // Totals in the trailer use the same two implied decimals as each RPS line;
                // "000000000100000" becomes 1000.00.
                cabec.ValorTotalServicos = Decimal.Parse(GetInfo(linha, 9, 15)) / 100;
                cabec.ValorTotalDeducoes = Decimal.Parse(GetInfo(linha, 24, 15)) / 100;
                cabec.ValorTotalDeducoesSpecified = cabec.ValorTotalDeducoes > 0;

                return cabec;
            }
        }

        #endregion

        #region Inicializador ABRASF

        #region overrides

        /// <summary>
        /// Inicializa arquivo Txt na estrutura do modelo da ABRASF
        /// </summary>
        private PedidoEnvioLoteRPS InicializarAbrasf(out string posicaoCodigo, string conteudoLoteTxt, out string retornoNfseEasy)
        {
            posicaoCodigo = string.Empty;
            retornoNfseEasy = string.Empty;
            var pedidoEnvioLoteRps = new PedidoEnvioLoteRPS();
            var cabec = new PedidoEnvioLoteRPSCabecalho();
            var rps = new ArrayList();

            // Content starting with "A" is read through the ABRASF table. Content starting with
            // "1" uses the fixed-width layout. Anything else is rejected.
            if (conteudoLoteTxt.Trim().StartsWith("A"))
            {
                // The start date begins at MaxValue and the end date at MinValue, so the first RPS
                // sets both. With an empty RPS list they stay at these extremes and go into the
                // header unchanged.
                var dtInicial = DateTime.MaxValue;
                var dtFinal = DateTime.MinValue;
                decimal decTotalServicos = 0;
                decimal decTotalDeducao = 0;

                posicaoCodigo = "Iniciando validação de dados.";
                // When validation fails, the coded message is returned as XML through
                // retornoNfseEasy together with an empty request. Callers must check that string
                // before serialising the request.
                if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out var linhasAbrasf, out retNfseEasy))
                {
                    retornoNfseEasy = retNfseEasy.SerializeToXml();
                    return new PedidoEnvioLoteRPS();
                }

                ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");

                posicaoCodigo = "Inicia loop";
                foreach (var item in linhasAbrasf.ListaRps)
                {
                    var regRps = new nsTiplanSPV22.tpRPS();
                    regRps.Assinatura = " ";

                    posicaoCodigo = "ChaveRPS";
                    long instMunicipal = 0;
                    // Inscription and RPS number must be all digits. A failure throws with a
                    // message, and the caller turns it into the -1037 or -1043 reply.
                    if (!long.TryParse(linhasAbrasf.InscriaoPrestador.ToString(), out instMunicipal))
                        throw new Exception("Inscrição Municipal deve ser somente NÚMEROS.");
                    long numeroRps = 0;
                    if (!long.TryParse(item.Num, out numeroRps))
                        throw new Exception("Número do RPS deve conter somente NÚMEROS.");

                    posicaoCodigo = "ChaveRPS";
                    regRps.ChaveRPS = new nsTiplanSPV22.tpChaveRPS()
                    {
                        InscricaoPrestador = instMunicipal,
                        NumeroRPS = numeroRps,
                        SerieRPS = item.Serie
                    };

                    posicaoCodigo = "TipoRPS";
                    switch (item.Tipo)
                    {
                        case "RPS":
                            regRps.TipoRPS = nsTiplanSPV22.tpTipoRPS.RPS;
                            break;
                        case "RPS-C":
                            regRps.TipoRPS = nsTiplanSPV22.tpTipoRPS.RPSC;
                            break;
                        case "RPS-M":
                            regRps.TipoRPS = nsTiplanSPV22.tpTipoRPS.RPSM;
                            break;
                    }

                    posicaoCodigo = "DataEmissao";
                    // DataEmissao is parsed under the thread culture set in the constructor. Each
                    // date widens the lot's start and end range.
                    regRps.DataEmissao = DateTime.Parse(item.DataEmissao);
                    if (dtInicial > regRps.DataEmissao) dtInicial = regRps.DataEmissao;
                    if (dtFinal < regRps.DataEmissao) dtFinal = regRps.DataEmissao;

                    posicaoCodigo = "TributacaoRPS";
                    // Both the numeric code (1 to 10) and the letter are accepted for the same
                    // taxation type. Unknown values leave the enum at its default.
                    switch (item.NaturezaOperacao)
                    {
                        case "1":
                        case "T":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.T;
                            break;
                        case "2":
                        case "F":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.F;
                            break;
                        case "3":
                        case "A":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.A;
                            break;
                        case "4":
                        case "B":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.B;
                            break;
                        case "5":
                        case "M":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.M;
                            break;
                        case "6":
                        case "N":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.N;
                            break;
                        case "7":
                        case "P":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.P;
                            break;
                        case "8":
                        case "X":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.X;
                            break;
                        case "9":
                        case "V":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.V;
                            break;
                        case "10":
                        case "C":
                            regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.C;
                            break;
                    }

                    posicaoCodigo = "Status";
                    // Unknown status values leave StatusRPS at its default.
                    switch (item.Status)
                    {
                        case "N":
                            regRps.StatusRPS = nsTiplanSPV22.tpStatusNFe.N;
                            break;
                        case "C":
                            regRps.StatusRPS = nsTiplanSPV22.tpStatusNFe.C;
                            break;
                        case "E":
                            regRps.StatusRPS = nsTiplanSPV22.tpStatusNFe.E;
                            break;
                        default:
                            break;
                    }

                    posicaoCodigo = "Valor Serviços";
                    if (!string.IsNullOrEmpty(item.ValorServicos))
                    {
                        regRps.ValorServicos = decimal.Parse(item.ValorServicos);
                        decTotalServicos += regRps.ValorServicos;
                    }

                    posicaoCodigo = "Valor Deduções";
                    if (!string.IsNullOrEmpty(item.ValorDeducoes))
                    {
                        regRps.ValorDeducoes = decimal.Parse(item.ValorDeducoes);
                        decTotalDeducao += regRps.ValorDeducoes;
                    }

                    if (!string.IsNullOrEmpty(item.ValorPis))
                    {
                        posicaoCodigo = "Valor PIS";
                        regRps.ValorPIS = decimal.Parse(item.ValorPis);
                        regRps.ValorPISSpecified = true;
                    }

                    if (!string.IsNullOrEmpty(item.ValorCofins))
                    {
                        posicaoCodigo = "Valor Cofins";
                        regRps.ValorCOFINS = decimal.Parse(item.ValorCofins);
                        regRps.ValorCOFINSSpecified = true;
                    }

                    if (!string.IsNullOrEmpty(item.ValorInss))
                    {
                        posicaoCodigo = "Valor INSS";
                        regRps.ValorINSS = decimal.Parse(item.ValorInss);
                        regRps.ValorINSSSpecified = true;
                    }

                    if (!string.IsNullOrEmpty(item.ValorIr))
                    {
                        posicaoCodigo = "Valor IR";
                        regRps.ValorIR = decimal.Parse(item.ValorIr);
                        regRps.ValorIRSpecified = true;
                    }

                    if (!string.IsNullOrEmpty(item.ValorCsll))
                    {
                        posicaoCodigo = "Valor CSLL";
                        regRps.ValorCSLL = decimal.Parse(item.ValorCsll);
                        regRps.ValorCSLLSpecified = true;
                    }

                    posicaoCodigo = "Codigo Serviço";
                    regRps.CodigoServico = Convert.ToInt32(item.CodigoTributacaoMunicipio);

                    posicaoCodigo = "Aliquota";
                    // Rates in the text layouts are percentages, stored here as fractions: "5"
                    // becomes 0.05, "2.5" becomes 0.025.
                    regRps.AliquotaServicos = decimal.Parse(item.Aliquota) * new decimal(.01);

                    var iss = item.IssRetido;
                    regRps.ISSRetido = (iss == "S" || iss == "1");

                    if (!string.IsNullOrEmpty(item.CpfCnpjTomador))
                    {
                        regRps.CPFCNPJTomador = new nsTiplanSPV22.tpCPFCNPJ();
                        regRps.CPFCNPJTomador.Item = item.CpfCnpjTomador;
                        // Length decides the document type: more than 11 characters is a CNPJ,
                        // otherwise a CPF.
                        if (item.CpfCnpjTomador.Length > 11)
                            regRps.CPFCNPJTomador.ItemElementName = nsTiplanSPV22.ItemChoiceType.CNPJ;
                        else
                            regRps.CPFCNPJTomador.ItemElementName = nsTiplanSPV22.ItemChoiceType.CPF;
                    }

                    if(!string.IsNullOrEmpty(item.InscricaoTomador))
                    {
                        regRps.InscricaoMunicipalTomador = Convert.ToInt64(item.InscricaoTomador);
                        regRps.InscricaoMunicipalTomadorSpecified = true;
                    }

                    if (!string.IsNullOrEmpty(item.InscricaoEstadualTomador))
                    {
                        regRps.InscricaoEstadualTomador = Convert.ToInt64(item.InscricaoEstadualTomador);
                        regRps.InscricaoEstadualTomadorSpecified = true;
                    }

                    if (!string.IsNullOrEmpty(item.RazaoSocialTomador)) regRps.RazaoSocialTomador = item.RazaoSocialTomador;

                    // The address block is only created when a street is given. Cidade and CEP are
                    // flagged as specified only when present.
                    if (!string.IsNullOrEmpty(item.EnderecoTomador))
                    {
                        regRps.EnderecoTomador = new nsTiplanSPV22.tpEndereco();

                        regRps.EnderecoTomador.Logradouro = item.EnderecoTomador;
                        regRps.EnderecoTomador.NumeroEndereco = item.NumeroEnderecoTomador;
                        if (!string.IsNullOrEmpty(item.ComplementoTomador)) regRps.EnderecoTomador.ComplementoEndereco = item.ComplementoTomador;
                        if (!string.IsNullOrEmpty(item.BairroTomador)) regRps.EnderecoTomador.Bairro = item.BairroTomador;
                        if (!string.IsNullOrEmpty(item.CodigoMunicipioTomador))
                        {
                            posicaoCodigo = "Código do município do Tomador";
                            regRps.EnderecoTomador.Cidade = int.Parse(item.CodigoMunicipioTomador);
                            regRps.EnderecoTomador.CidadeSpecified = true;
                        }
                        regRps.EnderecoTomador.UF = item.UfTomador;
                        if (!string.IsNullOrEmpty(item.CepTomador))
                        {
                            posicaoCodigo = "Cep do Tomador";
                            regRps.EnderecoTomador.CEP = int.Parse(item.CepTomador);
                            regRps.EnderecoTomador.CEPSpecified = true;
                        }
                    }

                    if (!string.IsNullOrEmpty(item.EmailTomador)) regRps.EmailTomador = item.EmailTomador;
                    regRps.Discriminacao = item.Discriminacao;

                    rps.Add(regRps);
                }

                cabec.CPFCNPJRemetente = new nsTiplanSPV22.tpCPFCNPJ();
                cabec.CPFCNPJRemetente.Item = linhasAbrasf.CpfCnpjPrestador;
                if (linhasAbrasf.CpfCnpjPrestador.Length > 11)
                    cabec.CPFCNPJRemetente.ItemElementName = nsTiplanSPV22.ItemChoiceType.CNPJ;
                else
                    cabec.CPFCNPJRemetente.ItemElementName = nsTiplanSPV22.ItemChoiceType.CPF;

                posicaoCodigo = "Quantidade RPS";
                // QtdRPS comes from the declared count in the file, not from the number of RPS
                // actually loaded.
                cabec.QtdRPS = long.Parse(linhasAbrasf.QuantidadeRps);
                cabec.dtFim = dtFinal;
                cabec.dtInicio = dtInicial;
                cabec.ValorTotalServicos = decTotalServicos;
                // Deductions are only marked as specified when their sum is positive, so a zero
                // total is left out of the XML. The service total is always written.
                if (decTotalDeducao > 0)
                {
                    cabec.ValorTotalDeducoes = decTotalDeducao;
                    cabec.ValorTotalDeducoesSpecified = true;
                }

                cabec.Versao = VersaoSchema;
            }
            else
            {
                if (conteudoLoteTxt.Trim().StartsWith("1"))
                {
                    var myReader = new StringReader(conteudoLoteTxt);
                    string linha;
                    string inscMuncPrestador = string.Empty;

                    // Each line is routed by its first character: 1 is the header, 2 is an RPS, 3
                    // a coupon (RPS-C) and 9 is the trailer. Other first characters are skipped. An
                    // empty line makes Substring throw.
                    while ((linha = myReader.ReadLine()) != null)
                    {
                        switch (linha.Substring(0, 1))
                        {
                            case "1":
                                // The header must come before the RPS lines. Until it is read, the
                                // provider's municipal registration stays empty, and
                                // Convert.ToInt64 in CarregaRPS fails on it.
                                cabec = CarregaCabecalho(linha, out inscMuncPrestador);
                                break;
                            case "2":
                            case "3":
                                rps.Add(CarregaRPS(linha, inscMuncPrestador));
                                break;
                            case "9":
                                // CarregaRodaPe writes into the same header object, so the return
                                // value is not needed.
                                CarregaRodaPe(linha, cabec);
                                break;
                        }
                    }
                }
                else
                {
                    throw new Exception("Envie um arquivo TXT válido");
                }
            }

            pedidoEnvioLoteRps.Cabecalho = cabec;
            // The ArrayList is converted to the typed array the serialiser needs. An empty list
            // gives an empty RPS array.
            pedidoEnvioLoteRps.RPS = (nsTiplanSPV22.tpRPS[]) rps.ToArray(typeof(nsTiplanSPV22.tpRPS));

            return pedidoEnvioLoteRps;
        }

        #endregion

        #endregion

        #region Inicializador Generico

        #region overrides

        private PedidoEnvioLoteRPS InicializarGenerico(out string posicaoCodigo, string conteudoLoteTxt, out string retornoNfseEasy)
        {
            posicaoCodigo = string.Empty;
            retornoNfseEasy = string.Empty;
            var pedidoEnvioLoteRps = new PedidoEnvioLoteRPS();
            var cabec = new PedidoEnvioLoteRPSCabecalho();
            var rps = new ArrayList();
            // The start date begins at MaxValue and the end date at MinValue, so the first RPS
            // sets both. With no RPS they reach the header unchanged.
            var dtInicial = DateTime.MaxValue;
            var dtFinal = DateTime.MinValue;
            decimal decTotalServicos = 0;
            decimal decTotalDeducao = 0;

            posicaoCodigo = "Iniciando validação de dados.";
            if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out var linhaNota, out retNfseEasy))
            {
                retornoNfseEasy = retNfseEasy.SerializeToXml();
                return new PedidoEnvioLoteRPS();
            }

            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");

            posicaoCodigo = "Inicia loop";
            foreach (var item in linhaNota.ListaRps)
            {
                var regRps = new nsTiplanSPV22.tpRPS
                {
                    Assinatura = " "
                };

                posicaoCodigo = "InscriaoMunicipalRemetente";
                long instMunicipal = 0;
                if (!long.TryParse(linhaNota.InscriaoMunicipalRemetente, out instMunicipal))
                    throw new Exception("Inscrição Municipal deve ser somente NÚMEROS.");
                long numeroRps = 0;
                if (!long.TryParse(item.Numero, out numeroRps))
                    throw new Exception("Número do RPS deve conter somente NÚMEROS.");

                posicaoCodigo = "ChaveRPS";
                regRps.ChaveRPS = new nsTiplanSPV22.tpChaveRPS()
                {
                    InscricaoPrestador = instMunicipal,
                    NumeroRPS = numeroRps,
                    SerieRPS = item.Serie
                };

                posicaoCodigo = "TipoRPS";
                switch (item.Tipo)
                {
                    case "RPS":
                        regRps.TipoRPS = nsTiplanSPV22.tpTipoRPS.RPS;
                        break;
                    case "RPS-C":
                        regRps.TipoRPS = nsTiplanSPV22.tpTipoRPS.RPSC;
                        break;
                    case "RPS-M":
                        regRps.TipoRPS = nsTiplanSPV22.tpTipoRPS.RPSM;
                        break;
                }

                posicaoCodigo = "DataEmissao";
                regRps.DataEmissao = DateTime.Parse(item.DataEmissao);
                if (dtInicial > regRps.DataEmissao) dtInicial = regRps.DataEmissao;
                if (dtFinal < regRps.DataEmissao) dtFinal = regRps.DataEmissao;

                posicaoCodigo = "TributacaoRPS";
                switch (item.NaturezaOperacaoExigibilidadeIss)
                {
                    case "1":
                    case "T":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.T;
                        break;
                    case "2":
                    case "F":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.F;
                        break;
                    case "3":
                    case "A":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.A;
                        break;
                    case "4":
                    case "B":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.B;
                        break;
                    case "5":
                    case "M":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.M;
                        break;
                    case "6":
                    case "N":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.N;
                        break;
                    case "7":
                    case "P":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.P;
                        break;
                    case "8":
                    case "X":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.X;
                        break;
                    case "9":
                    case "V":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.V;
                        break;
                    case "10":
                    case "C":
                        regRps.TributacaoRPS = nsTiplanSPV22.tpTributacaoNFe.C;
                        break;
                }

                posicaoCodigo = "Status";
                switch (item.Status)
                {
                    case "N":
                        regRps.StatusRPS = nsTiplanSPV22.tpStatusNFe.N;
                        break;
                    case "C":
                        regRps.StatusRPS = nsTiplanSPV22.tpStatusNFe.C;
                        break;
                    case "E":
                        regRps.StatusRPS = nsTiplanSPV22.tpStatusNFe.E;
                        break;
                    default:
                        break;
                }

                posicaoCodigo = "Valor Serviços";
                if (!string.IsNullOrEmpty(item.Valores.ValorServicos))
                {
                    regRps.ValorServicos = decimal.Parse(item.Valores.ValorServicos);
                    decTotalServicos += regRps.ValorServicos;
                }

                posicaoCodigo = "Valor Deduções";
                if (!string.IsNullOrEmpty(item.Valores.ValorDeducoes))
                {
                    regRps.ValorDeducoes = decimal.Parse(item.Valores.ValorDeducoes);
                    decTotalDeducao += regRps.ValorDeducoes;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    regRps.ValorPIS = decimal.Parse(item.Valores.ValorPis);
                    regRps.ValorPISSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    regRps.ValorCOFINS = decimal.Parse(item.Valores.ValorCofins);
                    regRps.ValorCOFINSSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    regRps.ValorINSS = decimal.Parse(item.Valores.ValorInss);
                    regRps.ValorINSSSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    regRps.ValorIR = decimal.Parse(item.Valores.ValorIr);
                    regRps.ValorIRSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    regRps.ValorCSLL = decimal.Parse(item.Valores.ValorCsll);
                    regRps.ValorCSLLSpecified = true;
                }

                posicaoCodigo = "Codigo Serviço";
                regRps.CodigoServico = Convert.ToInt32(item.CodigoTributacaoMunicipio);

                posicaoCodigo = "Aliquota";
                // Same percentage-to-fraction conversion as the ABRASF layout: "5" becomes 0.05.
                regRps.AliquotaServicos = decimal.Parse(item.Valores.Aliquota) * new decimal(.01);


                posicaoCodigo = "ValorCargaTributaria";
                // The tax-burden fields are optional. Whitespace-only input leaves them unset.
                if (!string.IsNullOrWhiteSpace(item.Valores.ValorCargaTributaria))
                {
                    regRps.ValorCargaTributaria = decimal.Parse(item.Valores.ValorCargaTributaria);
                    regRps.ValorCargaTributariaSpecified = true;

                }

                posicaoCodigo = "PercentualCargaTributaria";
                if (!string.IsNullOrWhiteSpace(item.Valores.PercentualCargaTributaria))
                {
                    // The percentage is stored as a fraction, the same way as the rate: "13.45"
                    // becomes 0.1345.
                    regRps.PercentualCargaTributaria = decimal.Parse(item.Valores.PercentualCargaTributaria) * new decimal(.01);
                    regRps.PercentualCargaTributariaSpecified = true;

                }

                posicaoCodigo = "FonteCargaTributaria";
                if (!string.IsNullOrWhiteSpace(item.Valores.FonteCargaTributaria))
                {
                    regRps.FonteCargaTributaria = item.Valores.FonteCargaTributaria;
                }


                var iss = item.IssRetido;
                regRps.ISSRetido = (iss == "S" || iss == "1");

                if (!string.IsNullOrEmpty(item.Tomador.CpfCnpjTomador))
                {
                    regRps.CPFCNPJTomador = new nsTiplanSPV22.tpCPFCNPJ() { Item = item.Tomador.CpfCnpjTomador};
                    regRps.CPFCNPJTomador.ItemElementName = (item.Tomador.CpfCnpjTomador.Length > 11) ? nsTiplanSPV22.ItemChoiceType.CNPJ : nsTiplanSPV22.ItemChoiceType.CPF;
                }

                if (!string.IsNullOrEmpty(item.Tomador.InscricaoMunicipalTomador))
                {
                    regRps.InscricaoMunicipalTomador = Convert.ToInt64(item.Tomador.InscricaoMunicipalTomador);
                    regRps.InscricaoMunicipalTomadorSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Tomador.InscricaoEstadualTomador))
                {
                    regRps.InscricaoEstadualTomador = Convert.ToInt64(item.Tomador.InscricaoEstadualTomador);
                    regRps.InscricaoEstadualTomadorSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Tomador.RazaoSocialTomador)) regRps.RazaoSocialTomador = item.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(item.Tomador.EnderecoTomador))
                {
                    regRps.EnderecoTomador = new nsTiplanSPV22.tpEndereco();

                    regRps.EnderecoTomador.Logradouro = item.Tomador.EnderecoTomador;
                    regRps.EnderecoTomador.NumeroEndereco = item.Tomador.NumeroEnderecoTomador;

                    if (!string.IsNullOrEmpty(item.Tomador.ComplementoTomador)) regRps.EnderecoTomador.ComplementoEndereco = item.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(item.Tomador.BairroTomador)) regRps.EnderecoTomador.Bairro = item.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(item.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        regRps.EnderecoTomador.Cidade = int.Parse(item.Tomador.CodigoMunicipioTomador);
                        regRps.EnderecoTomador.CidadeSpecified = true;
                    }
                    regRps.EnderecoTomador.UF = item.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(item.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        regRps.EnderecoTomador.CEP = int.Parse(item.Tomador.CepTomador);
                        regRps.EnderecoTomador.CEPSpecified = true;
                    }
                }

                if (!string.IsNullOrEmpty(item.Tomador.EmailTomador)) regRps.EmailTomador = item.Tomador.EmailTomador;

                // The intermediary document type is chosen by length, the same way as for the
                // tomador.
                if (!string.IsNullOrEmpty(item.Intermediario.CpfCnpj))
                {
                    regRps.CPFCNPJIntermediario = new nsTiplanSPV22.tpCPFCNPJ(){ Item = item.Intermediario.CpfCnpj, ItemElementName = (item.Intermediario.CpfCnpj.Length > 11) ? nsTiplanSPV22.ItemChoiceType.CNPJ : nsTiplanSPV22.ItemChoiceType.CPF   };
                }

                if (!string.IsNullOrEmpty(item.Intermediario.Inscricao))
                {
                    regRps.InscricaoMunicipalIntermediario = Convert.ToInt64(item.Intermediario.Inscricao);
                    regRps.InscricaoMunicipalIntermediarioSpecified = true;
                }

                // MunicipioPrestacao is sent only when a code is given, and it must be an int.
                if (!string.IsNullOrEmpty(item.Prestacao.CodigoMunicipioPrestacao))
                {
                    regRps.MunicipioPrestacao = Convert.ToInt32(item.Prestacao.CodigoMunicipioPrestacao);
                    regRps.MunicipioPrestacaoSpecified = true;
                }

                regRps.Discriminacao = item.Discriminacao;

                rps.Add(regRps);
            }

            cabec.CPFCNPJRemetente = new nsTiplanSPV22.tpCPFCNPJ() { Item = linhaNota.CpfCnpjRemetente };

            cabec.CPFCNPJRemetente.ItemElementName = (linhaNota.CpfCnpjRemetente.Length > 11) ? nsTiplanSPV22.ItemChoiceType.CNPJ : nsTiplanSPV22.ItemChoiceType.CPF;

            posicaoCodigo = "Quantidade RPS";
            // QtdRPS is the declared count from the file, not the size of the list built above.
            cabec.QtdRPS = long.Parse(linhaNota.QuantidadeRps);
            cabec.dtFim = dtFinal;
            cabec.dtInicio = dtInicial;
            cabec.ValorTotalServicos = decTotalServicos;
            // Only a positive deduction total is sent; zero leaves the optional element out.
            if (decTotalDeducao > 0)
            {
                cabec.ValorTotalDeducoes = decTotalDeducao;
                cabec.ValorTotalDeducoesSpecified = true;
            }
            cabec.Versao = VersaoSchema;

            pedidoEnvioLoteRps.Cabecalho = cabec;
            pedidoEnvioLoteRps.RPS = (nsTiplanSPV22.tpRPS[])rps.ToArray(typeof(nsTiplanSPV22.tpRPS));

            return pedidoEnvioLoteRps;
        }

        #endregion

        #endregion
    }
}
