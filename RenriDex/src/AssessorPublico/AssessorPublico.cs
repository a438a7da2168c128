/*
 * Sends generic RPS batches, consultations and cancellations to a municipal NFS-e web service and
 * turns its replies into local XML documents. A text batch enters through EnviarLoteGenerico or
 * RecepcionarLoteRpsTxt. TabelaDados parses it into a Lote, InicializarGenerico maps that to the
 * NFSE request shape, and after serialization InternalRecepcionarLoteRps calls the service's
 * single Execute entry point with the password MD5-hashed. Consult and cancel build a smaller NFSE
 * that holds only IDENTIFICACAO. The constructor reads the static SetExpect100Continue per
 * municipality and it feeds EasySslValidator.OverrideValidation; both overrides are undone in a
 * finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Security.Cryptography;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsAssessorPublico;
using SharedUtils;


namespace RenriDex.AssessorPublico
{
    /// <summary>
    /// Implementação dos Métodos do Assessor Público WS
    /// </summary>
    internal class AssessorPublico : Implementacao      // Implementacao abstrata
    {
        /// <summary>
        /// Static, so every instance and call on a thread shares this one field; each method assigns it and
        /// reads it back straight away to build its error reply.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy = null;

        //Variavel utilizada  para informar se será utilizado o  System.Net.ServicePointManager.Expect100Continue.
        //Depende da versao do servidor utilizada para o envio do xml.
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Construtor da Classe Responsável por ler o Atributo SetExpect100Continue do arquivo Xml de cada município. 
        /// </summary>
        public AssessorPublico(string codIbgeMunicipio)
        {
            // Pushing onto the log4net NDC stack tags every log line inside the using block with
            // this context, and disposing the scope pops it again.
            using (log4net.ThreadContext.Stacks["NDC"].Push("AssessorPublico"))
            {
                // Sets the culture for the calling thread only, not for other threads that later
                // use this instance.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Log.Debug(String.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // TryParse writes straight into the static field, so the value read for this
                // municipality replaces the one every instance sees. A missing or non-boolean
                // attribute makes it return false.
                bool ok = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);
                if (!ok)
                {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }

        }

        #region Métodos Sobrescritos chamados pelo WS Easy

        /// <summary>
        /// Adds nothing beyond logging: the batch goes straight to RecepcionarLoteRpsTxt with the
        /// same arguments.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(String.Format("Entrando no método AssessorPublico.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
                                                           string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                Log.Debug(String.Format("Entrando no método AssessorPublico.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // Applied before the try, so the finally below restores validation on every exit
                // after this point, including exceptions from serialization or the service call,
                // which this method does not catch.
                EasySslValidator.OverrideValidation(SetExpect100Continue);
                try
                {

                // The lookup request carries only the registration number and the batch protocol,
                // which goes in LOTE.
                var nfse = new NFSE
                {
                    IDENTIFICACAO = new IDENTIFICACAO
                    {
                        INSCRICAO = inscricaoEmissor,
                        LOTE = protocolo
                    }
                };

                Log.Debug("Inicia serialização do xml.");
                MemoryStream ms = XmlUtils.SerializeToXmlStream(nfse);
                ms.Flush();
                // Serialization leaves the stream positioned at its end. Rewinding lets ReadToEnd
                // return the XML instead of an empty string.
                ms.Position = 0;
                var streamReader = new StreamReader(ms);
                string xml = streamReader.ReadToEnd();
                streamReader.Close();
                ms.Close();

                Log.Debug("Iniciando chamada ao Web Service (AssessorPublico) ws.ConsultarLoteGenerico().");

                Nfse ws = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);


                // Execute is the one service entry point for all three calls, which differ in the
                // leading integer (3 here, 2 for cancel, 1 for sending). The certificate argument
                // is passed in the user position and the password travels as an MD5 hex digest.
                // The reply is returned unparsed.
                string retorno = ws.Execute(3, certFileNameOrThumbPrint, GerarHashMd5(senha), xml);

                Log.Debug(String.Format("Retorno do ws.ConsultarLoteGenerico(): {0}{1}", Environment.NewLine, retorno));
                return retorno;
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }



        }

        internal override string CancelarNfseAssessorPublico(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoMunicipal, string numeroLote,
                                           string sequenciaIdRps, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseAssessorPublico"))
            {
                Log.Debug(String.Format("Entrando no método AssessorPublico.CancelarAssessorPublico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));


                // Cancelling identifies the note by batch number plus the RPS sequence.
                var nfse = new NFSE
                {
                    IDENTIFICACAO = new IDENTIFICACAO
                    {
                        INSCRICAO = inscricaoMunicipal,
                        LOTE = numeroLote,
                        SEQUENCIA = sequenciaIdRps
                    }
                };

                Log.Debug("Inicia serialização do xml.");
                MemoryStream ms = XmlUtils.SerializeToXmlStream(nfse);
                ms.Flush();
                ms.Position = 0;
                var streamReader = new StreamReader(ms);
                string xml = streamReader.ReadToEnd();
                streamReader.Close();
                ms.Close();

                Log.Debug("Iniciando chamada ao Web Service (AssessorPublico) ws.CancelarNfseAssessorPublico().");

                // No SSL validation override is applied on this path, unlike send and consult.
                Nfse ws = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);

                string retorno = ws.Execute(2, usuario, GerarHashMd5(senha), xml);

                // Parsing has no catch here, so a reply that is not XML surfaces as an exception
                // to the caller.
                XElement root = XElement.Parse(retorno);
                // Takes the first element named NOTA at any depth, matching the local name only so
                // that a namespace on the reply makes no difference. Success is any uppercase
                // match on SUCESSO in its text; for example, "Nota cancelada com sucesso"
                // qualifies.
                XElement xeNota = root.Descendants().FirstOrDefault(d => d.Name.LocalName == "NOTA");
                if (xeNota != null && xeNota.Value.ToUpper().Contains("SUCESSO"))
                {
                    // Builds the NfseCancelamento document that
                    // ProtocoloAssessorPublico.RetNfseCancelamento later reads back into TXT. The
                    // Nota element holds the service's text only when a batch number was supplied.
                    return new XDocument(
                        new XElement("NfseCancelamento",
                            new XElement("Nota",
                                         numeroLote != null ? xeNota.Value : String.Empty),
                            new XElement("DataRecebimento", ConvertUtils.FormatDate(DateTime.Now)),
                            new XElement("Cnpj", cnpj),
                            new XElement("InscricaoMunicipal", inscricaoMunicipal),
                            new XElement("SequenciaIdRps", sequenciaIdRps),
                            new XElement("CodMunicipio", codIbgeMunicipio))).ToString();
                }

                // Reached only when no NOTA reported success, so the service's reply is passed
                // through unchanged.
                Log.Debug(String.Format("Retorno do ws.CancelarNfseAssessorPublico(): {0}{1}", Environment.NewLine, retorno));
                return retorno;
            }
        }

        /// <summary>
        /// Makes no service call and returns the inputs formatted into a fixed sentence.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(String.Format("Entrando no método AssessorPublico.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return String.Format("Método chamado AssessorPublico.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(String.Format("Entrando no método AssessorPublico.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    // Any parse or mapping failure becomes a -1031 message in pipe-delimited TXT
                    // form, matching the TXT output of the success path.
                    return ProtocoloAssessorPublico.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("[AssessorPublico] Erro em ws.ConverterXml2Txt()." +
                                             "{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}" +
                                             "Codigo Municipio: [{1}], {0}XML Recebido: {2}",
                                             Environment.NewLine, codIbgeMunicipio, xml), ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                // en-US here governs the DateTime.Parse calls and the {0:T} time format inside
                // InicializarGenerico.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Log.Debug(String.Format("Entrando no método AssessorPublico.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                // Names the step reached, and is used only to build the error message in the
                // catch.
                var posicao = "";
                Lote lote;
                try
                {
                    // Only batches whose text begins with the exact prefix GN are accepted. A null
                    // batch throws here and ends in the -1037 reply below.
                    bool isGenerico = conteudoLoteTxt.StartsWith("GN");
                    posicao = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // On validation failure, GerarGenerico supplies the error object through
                        // the out parameter, and it is returned serialized without calling the
                        // service.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Thrown so that the catch below turns it into the same -1037 reply as any
                        // other failure, with this text in the detail.
                        throw new Exception("Somente modelo genérico (GN) aceito para o município.");
                    }

                    // posicao is passed as out, so the step InicializarGenerico reached stays
                    // visible in the catch even when it throws midway. For example, a bad
                    // DataEmissao yields "Convertendo Data Emissao RPS para data."
                    NFSE nfse = InicializarGenerico(out posicao, lote);

                    Log.Debug("Inicia serialização do lote.");
                    MemoryStream ms = XmlUtils.SerializeToXmlStream(nfse);
                    ms.Flush();
                    ms.Position = 0;
                    var streamReader = new StreamReader(ms);
                    string conteudoLoteXml = streamReader.ReadToEnd();
                    streamReader.Close();
                    ms.Close();

                    // Credentials carried in the batch take priority. A blank or missing user or
                    // password falls back, each on its own, to the certificate argument or the
                    // senha parameter.
                    string usuario = (lote.Autenticacao != null && !string.IsNullOrWhiteSpace(lote.Autenticacao.Usuario)) ? lote.Autenticacao.Usuario : certFileNameOrThumbPrint;
                    string senhatxt = (lote.Autenticacao != null && !string.IsNullOrWhiteSpace(lote.Autenticacao.Senha)) ? lote.Autenticacao.Senha : senha;

                    Log.Debug("Executando chamada do método para envio do lote.");
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, usuario, senhatxt);

                }
                catch (Exception ex)
                {
                    var msgErr= "(AssessorPublico) Erro em RecepcionarLoteRpsTxt: " + posicao + ". Erro: " + ex.Message;
                    Log.Error(msgErr, ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msgErr);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }
        #endregion

        #region Métodos privados

        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                Log.Debug(String.Format("Entrando no método AssessorPublico.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], usuario[{1}].", codIbgeMunicipio, usuario));

                try
                {
                    // Made inside the try, so the finally restores validation on every path,
                    // including when the override itself throws.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    Nfse ws = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);
                    Log.Debug("Iniciando chamada ao Web Service (AssessorPublico) ws.RecepcionarLoteRps().");
                    Log.Debug(string.Format("XML Envio: [{0}]", conteudoLoteXml));

                    string retorno = ws.Execute(1, usuario, GerarHashMd5(senha), conteudoLoteXml);

                    Log.Debug(String.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, retorno));

                    long protocolo = -1;
                    
                    // A reply that is only a number after trimming, such as " 48213 ", counts as
                    // an accepted batch and is wrapped in a Protocolo document. Any other reply,
                    // such as an NFSE with INCONSISTENCIA, is returned as is for
                    // ProtocoloAssessorPublico to convert.
                    if (long.TryParse(retorno.Trim(), out protocolo))
                    {

                        XElement root = XElement.Parse(conteudoLoteXml);
                        // InicializarGenerico leaves IDENTIFICACAO.LOTE unset, so the first LOTE
                        // in the sent XML is the batch number copied into the first NOTA. A batch
                        // without notes gives an empty NumeroLote.
                        XElement xeLote = root.Descendants().FirstOrDefault(d => d.Name.LocalName == "LOTE");
                        return new XDocument(
                            new XElement("Protocolo",
                                new XElement("NumeroLote", (xeLote != null) ? xeLote.Value : String.Empty),
                                new XElement("DataRecebimento", ConvertUtils.FormatDate(DateTime.Now)),
                                new XElement("ProtocoloAssessorPublico", retorno))).ToString();
                    }
                    
                    return retorno;
                }
                catch (Exception ex)
                {
                    // Failures from the service call and from parsing the sent XML both end as a
                    // -1037 reply carrying message and stack trace.
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex); 
                    
                    Log.Error("Erro em (AssessorPublico) ws.InternalRecepcionarLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
                        return RetNfseEasy.SerializeToXml();

                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        private NFSE InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            posicaoCodigo = "Convertendo Data Inicio (Competência) para data.";
            // Parsed with the thread culture, which is en-US when called from
            // RecepcionarLoteRpsTxt. Month and year go out unpadded, so month 3 becomes "3".
            DateTime dtCompetencia = DateTime.Parse(loteRps.DtInicio);

            NFSE nfse = new NFSE();
            nfse.IDENTIFICACAO = new IDENTIFICACAO
            {
                MESCOMP = dtCompetencia.Month.ToString(),
                ANOCOMP = dtCompetencia.Year.ToString(),
                INSCRICAO = loteRps.InscriaoMunicipalRemetente,
                VERSAO = "1.00"
            };

            // An empty RPS list leaves NOTAS null, so the serializer omits the element instead of
            // writing an empty one.
            nfse.NOTAS = loteRps.ListaRps.Count == 0 ? null : new NOTA[loteRps.ListaRps.Count];

            // Percorrer a lista de Rps ///////////////////////////////////////////
            for (var index = 0; index < loteRps.ListaRps.Count; index++)
            {
                Rps rps = loteRps.ListaRps[index];

                posicaoCodigo = "Convertendo Data Emissao RPS para data.";
                DateTime dtEmissao = DateTime.Parse(rps.DataEmissao);
                NOTA nota = new NOTA();
                nota.RPS = rps.Numero;
                nota.LOTE = loteRps.Numero;
                // Removes every "Rps" (case-sensitive) from the id. "Rps12" becomes "12".
                nota.SEQUENCIA = rps.Id.Replace("Rps", String.Empty);
                nota.DATAEMISSAO = String.Format("{0:dd/MM/yyyy}", dtEmissao);
                // {0:T} uses the thread culture's long time pattern; under en-US, an emission at
                // 14:05:09 becomes "2:05:09 PM".
                nota.HORAEMISSAO = String.Format("{0:T}", dtEmissao);
                // "D" when the service state is blank or equals the provider's state ignoring
                // case, e.g. "sp" against "SP". "F" otherwise, including when Prestador is null
                // and a state is given.
                nota.LOCAL = String.IsNullOrWhiteSpace(rps.Prestacao.UfPrestacao) || (rps.Prestador != null && rps.Prestacao.UfPrestacao.ToUpper() == rps.Prestador.UfPrestador.ToUpper()) ? "D" : "F";
                nota.SITUACAO = rps.Situacao;
                nota.RETIDO = rps.IssRetido;
                nota.ATIVIDADE = rps.CodigoCnae;
                nota.ALIQUOTAAPLICADA = rps.Valores.Aliquota;
                nota.DEDUCAO = rps.Valores.ValorDeducoes;
                nota.IMPOSTO = rps.Valores.ValorIss;
                nota.RETENCAO = rps.Valores.ValorIssRetido;
                nota.OBSERVACAO = rps.Discriminacao;
                nota.CPFCNPJ = rps.Tomador.CpfCnpjTomador;
                nota.NOMERAZAO = rps.Tomador.RazaoSocialTomador;
                nota.NOMEFANTASIA = rps.Tomador.NomeFantasiaTomador;
                nota.MUNICIPIO = rps.Tomador.CodigoMunicipioTomador;
                nota.BAIRRO = rps.Tomador.BairroTomador;
                nota.CEP = rps.Tomador.CepTomador;
                nota.PREFIXO = rps.Tomador.TipoLogradouroTomador;
                nota.LOGRADOURO = rps.Tomador.EnderecoTomador;
                // An absent complement is sent as a single space rather than left out.
                nota.COMPLEMENTO = string.IsNullOrEmpty(rps.Tomador.ComplementoTomador) ? " " : rps.Tomador.ComplementoTomador;
                nota.NUMERO = rps.Tomador.NumeroEnderecoTomador;
                nota.DENTROPAIS = "S";
                nota.PIS = rps.Valores.ValorPis;
                nota.COFINS = rps.Valores.ValorCofins;
                nota.INSS = rps.Valores.ValorInss;
                nota.IR = rps.Valores.ValorIr;
                nota.CSLL = rps.Valores.ValorCsll;
                nota.OUTRASRETENCOES = rps.Valores.OutrasRetencoes;

                // Percorrer a lista de serviços //////////////////////////////
                nota.SERVICOS = rps.ItensServico.Count == 0 ? null : new SERVICO[rps.ItensServico.Count];
                // SERVICOS is null when there are no items, as with NOTAS; otherwise it holds one
                // SERVICO per item in the same order.
                for (int idx = 0; idx < rps.ItensServico.Count; idx++)
                {
                    ItemServico itemServico = rps.ItensServico[idx];
                    nota.SERVICOS[idx] = new SERVICO
                    {
                        DESCRICAO = itemServico.DiscriminacaoServico,
                        VALORUNIT = itemServico.ValorUnitario,
                        QUANTIDADE = itemServico.Quantidade,
                        DESCONTO = itemServico.Desconto,
                    };
                }

                // Fim Lista de Serviços
                nfse.NOTAS[index] = nota;
            }

            return nfse;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the input and writes each of the 16 digest bytes as two
        /// lowercase hex digits, giving 32 characters; a byte of 10 becomes "0a". A null input
        /// throws from GetBytes.
        /// </summary>
        static string GerarHashMd5(String input)
        {
            // Cria um novo objeto MD5
            MD5 md5Hash = MD5.Create();
            // Converte a String para um array de  bytes que será utilizado para gerar o Hash MD5
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            // Os bytes do Hash são convertidos para String
            StringBuilder sb = new StringBuilder();
            foreach (byte t in data)
            {
                sb.Append(t.ToString("x2"));
            }
            return sb.ToString();
        }
        #endregion
       
    }
}
