/*
 * Maps a municipality's IBGE code to a provider-specific subclass and supplies the default
 * behavior for every web-service operation those subclasses may override. GetImplementacao reads
 * the class name configured for the code through MunicipioSettings, picks the matching subclass in
 * a fixed switch, and constructs it with the same code. Callers are expected to call
 * GetImplementacao first and then invoke operations on the returned instance; any operation a
 * subclass does not override falls through to the base version here. Lookup failures surface as
 * thrown exceptions whose message is RetNfseEasy error text. Unimplemented operations instead
 * return a serialized RetNfseEasy error with code -1038 and log it at Fatal level.
 */
using System;
using SharedUtils;
using log4net;

namespace RenriDex.FrameWork
{
    /// <summary>
    /// Every virtual member below follows one pattern: build a message naming the method and the
    /// runtime class, wrap it in a RetNfseEasy under code -1038, log it at Fatal level, and return
    /// SerializeToXml, ignoring all parameters. A subclass supplies an operation only by overriding
    /// it with exactly the same parameter list, since the C# override keyword binds only to an
    /// identical signature.
    /// </summary>
    internal class Implementacao : ProjetoBase
    {
        /// <summary>
        /// Metodo estático que cria uma instancia de Implementacao conforme codigo IBGE recebido.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <returns>instancia da Implementacao</returns>
        internal static Implementacao GetImplementacao(string codIbgeMunicipio)
        {
            // log4net's NDC stack receives "GetImplementacao" for the duration of the using block,
            // so every log line written here carries that context, including the Fatal entries in
            // both catches. Disposing the returned handle pops the stack again whether the method
            // returns or throws.
            using (ThreadContext.Stacks["NDC"].Push("GetImplementacao"))
            {
                // This outer try encloses the configuration read, the switch and its default
                // branch. Any exception raised inside, including the ones built deliberately
                // below, therefore ends in the catch at the bottom and is wrapped again.
                try
                {
                    //---Retorna qual é o nome da Implementação conforme codIbgeMunicipio recebido.
                    Log.Info(string.Format(" --> Localizar Código IBGE:[{0}]", codIbgeMunicipio));
                    string implementacaoName;
                    // The inner try isolates the configuration read, so a failure there is first
                    // described with the -1018 text before the outer handler sees it.
                    try
                    {
                        // The class name comes from the municipality configuration, keyed by the
                        // IBGE code and the NomeClasseMunicipio attribute. The returned string is
                        // matched against the case labels below; it is not resolved as a type name
                        // by reflection.
                        implementacaoName = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.NomeClasseMunicipio);
                    }
                    catch (Exception exc)
                    {
                        // Builds the detailed text for the log: the received code followed by the
                        // message and stack trace extracted from the configuration exception.
                        string msgError = string.Format("Classe não encontrada para CodIbge Recebido: [{0}]. ", codIbgeMunicipio);
                        msgError = msgError + MessageUtils.ExtractMessageAndStackTrace(exc);
                        Log.Fatal("Erro em GetImplementacao():", exc);
                        // RetNfseEasy receives a pipe-separated header carrying code -1018 and, as
                        // its second argument, the detailed text. MsgErrToStringTxt then renders
                        // both into the string used as the new exception's message.
                        RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1018|Codigo de Município não implementado. Gerado registro no Log.|", msgError);
                        // The new exception does not carry exc as an inner exception. Only the
                        // message text, already folded into msgError, reaches the outer catch.
                        throw new Exception(retEasyError.MsgErrToStringTxt());
                    }

                    // --- chama o metodo e recupera o retorno
                    Log.Info(string.Format("Nome da Classe Selecionada:[{0}].", implementacaoName));
                    // Matching is an exact, case-sensitive string comparison. A null name from
                    // configuration matches no case and reaches default, as does any spelling that
                    // differs only in case, such as "abrasfV201".
                    switch (implementacaoName)
                    {
                        case "AbrasfV201":
                            // Each case constructs a new instance on every call and passes the
                            // same IBGE code to its constructor, so two calls for one municipality
                            // yield two separate objects. For example, a configured value
                            // "AbrasfV201" returns a fresh AbrasfV201.AbrasfV201 built with that
                            // code.
                            return new AbrasfV201.AbrasfV201(codIbgeMunicipio);
                        case "WebissV10":
                            return new WebissV10.WebissV10(codIbgeMunicipio);
                        case "AbacoV10":
                            return new AbacoV10.AbacoV10(codIbgeMunicipio);
                        case "GinfesV30":
                            return new GinfesV30.GinfesV30(codIbgeMunicipio);
                        case "TiplanAbrasfV10":
                            return new TiplanAbrasfV10.TiplanAbrasfV10(codIbgeMunicipio);
                        case "TiplanSPV22":
                            return new TiplanSPV22.TiplanSPV22(codIbgeMunicipio);
                        case "BoaNotaV10":
                            return new BoaNotaV10.BoaNotaV10(codIbgeMunicipio);
                        case "SimplISSV10":
                            return new SimplISSV10.SimplISSV10(codIbgeMunicipio);
                        case "NotaCariocaV10":
                            return new NotaCariocaV10.NotaCariocaV10(codIbgeMunicipio);
                        case "ThemaV10":
                            return new ThemaV10.ThemaV10(codIbgeMunicipio);
                        case "ISSnetV10":
                            return new ISSnetV10.ISSnetV10(codIbgeMunicipio);
                        case "BHISSV10":
                            return new BHISSV10.BHISSV10(codIbgeMunicipio);
                        case "SaatriV21":
                            return new SaatriV21.SaatriV21(codIbgeMunicipio);
                        case "BethaV10":
                            return new BethaV10.BethaV10(codIbgeMunicipio);
                        case "BethaV202":
                            return new BethaV202.BethaV202(codIbgeMunicipio);
                        case "AtendenetV2":
                            return new AtendenetV2.AtendenetV2(codIbgeMunicipio);
                        case "DsfV10":
                            return new DsfV10.DsfV10(codIbgeMunicipio);
                        case "DsfSaoLuisV10":
                            return new DsfSaoLuisV10.DsfSaoLuisV10(codIbgeMunicipio);
                        case "QuatroRSistemasV20":
                            return new QuatroRSistemasV20.QuatroRSistemasV20(codIbgeMunicipio);
                        case "GiapV10":
                            return new GiapV10.GiapV10(codIbgeMunicipio);
                        case "DorsarioV20":
                            return new DorsarioV20.DorsarioV20(codIbgeMunicipio);
                        case "JoaoPessoaPBV20":
                            return new JoaoPessoaPBV20.JoaoPessoaPBV20(codIbgeMunicipio);
                        // The configured key and the constructed type are spelled differently
                        // here. The value in configuration must read "VitoriaESV21", while the
                        // instance created is VitoriaESV201.VitoriaESV201.
                        case "VitoriaESV21":
                            return new VitoriaESV201.VitoriaESV201(codIbgeMunicipio);
                        case "FiorilliV21":
                            return new FiorilliV21.FiorilliV21(codIbgeMunicipio);
                        case "GovDigitalV21":
                            return new GovDigitalV21.GovDigitalV21(codIbgeMunicipio);
                        case "TinusV10":
                            return new TinusV10.TinusV10(codIbgeMunicipio);
                        case "ValterelV10":
                            return new ValterelV10.ValterelV10(codIbgeMunicipio);
                        case "GovBRV104":
                            return new GovBRV104.GovBRV104(codIbgeMunicipio);
                        case "SIAMV202":
                            return new SIAMV202.SIAMV202(codIbgeMunicipio);
                        case "SalvadorBAV10":
                            return new SalvadorBAV10.SalvadorBAV10(codIbgeMunicipio);
                        case "FortalezaIssV100":
                            return new FortalezaIssV100.FortalezaIssV100(codIbgeMunicipio);
                        case "TiplanRecifeV11":
                            return new TiplanRecifeV11.TiplanRecifeV11(codIbgeMunicipio);
                        case "AraucariaV100":
                            return new AraucariaV100.AraucariaV100(codIbgeMunicipio);
                        case "FisslexV100":
                            return new FisslexV100.FisslexV100(codIbgeMunicipio);
                        case "LondrinaV10":
                            return new LondrinaV10.LondrinaV10(codIbgeMunicipio);
                        case "SigCorp":
                            return new SigCorp.SigCorp(codIbgeMunicipio);
                        case "MaringaV201":
                            return new MaringaV201.MaringaV201(codIbgeMunicipio);
                        case "FintelIssV20":
                            return new FintelIssV20.FintelIssV20(codIbgeMunicipio);
                        // The configuration value must match this label as written,
                        // "AssesorPublico", even though the namespace and class constructed are
                        // spelled AssessorPublico.
                        case "AssesorPublico":
                            return new AssessorPublico.AssessorPublico(codIbgeMunicipio);
                        case "CoplanV202":
                            return new CoplanV202.CoplanV202(codIbgeMunicipio);
                        // The key "EloTechV201" yields an instance of EloTechV201_Temp, so
                        // overrides for this provider are looked up on that class.
                        case "EloTechV201":
                            return new EloTechV201.EloTechV201_Temp(codIbgeMunicipio);
                        // Case matters on both sides: the configured value is "GeNFeV10", while
                        // the namespace and class are GeNfeV10.
                        case "GeNFeV10":
                            return new GeNfeV10.GeNfeV10(codIbgeMunicipio);
                        case "DuetoV10":
                            return new DuetoV10.DuetoV10(codIbgeMunicipio);
                        case "PronimV202":
                            return new PronimV202.PronimV202(codIbgeMunicipio);
                        case "GoianiaGOV20":
                            return new GoianiaGOV20.GoianiaGOV20(codIbgeMunicipio);
                        case "NotaImperial":
                            return new NotaImperial.NotaImperial(codIbgeMunicipio);
                        case "SemFazOnlineV20":
                            return new SemFazOnlineV20.SemFazOnlineV20(codIbgeMunicipio);
                        case "PortalFacilV202":
                            return new PortalFacilV202.PortalFacilV202(codIbgeMunicipio);
                        case "Bauru":
                            return new Bauru.Bauru(codIbgeMunicipio);
                        case "WebIssV202":
                            return new WebIssV202.WebIssV202(codIbgeMunicipio);
                        // The key "NeAv201" constructs NeAv201 from the NeAV201 namespace;
                        // configuration must use the capitalization of the key.
                        case "NeAv201":
                            return new NeAV201.NeAv201(codIbgeMunicipio);
                        // Reached when the configuration read succeeded but produced a name with
                        // no matching case, including null. Adding a provider needs both a
                        // configuration entry and a new case here; with either one missing, the
                        // call ends in an exception.
                        default:
                            // Unlike the inner catch, this message puts the -1018 header and the
                            // municipality into one string. That string serves both as the Fatal
                            // log text and as RetNfseEasy's only constructor argument.
                            string msgError = string.Format("MensagemNfseEasy|-1018|Codigo de Município não implementado. Gerado registro no Log.|" +
                                        " --> Municipio:[{0}].", codIbgeMunicipio);
                            Log.Fatal(msgError);
                            RetNfseEasy retEasy = new RetNfseEasy(msgError);
                            // This throw is caught by the enclosing catch below, so the caller
                            // ultimately sees a -1019 message with this text embedded in its
                            // details.
                            throw new Exception(retEasy.MsgErrToStringTxt());
                    }
                }
                catch (Exception exc)
                {
                    // Runs for every exception raised in the try: from the configuration path,
                    // from the default branch, or from a subclass constructor. For example, an
                    // unmatched name first produces the -1018 message, whose text is then appended
                    // here after the "GERAR" prefix and wrapped again.
                    string msgError = string.Format("Exceção na chamada para GERAR a Classe para CodIbge Recebido: [{0}]. ", codIbgeMunicipio);
                    msgError = msgError + MessageUtils.ExtractMessageAndStackTrace(exc);
                    Log.Fatal("Exceção em GetImplementacao(), erro: " + msgError, exc);
                    // Code -1019 is what the caller receives for any failure in this method. The
                    // earlier -1018 details survive only inside this message text and in the log.
                    RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1019|Erro retornado pela Biblioteca da classe.|", msgError);
                    // The original exception object is logged by Log.Fatal but not attached to the
                    // thrown one. Callers must therefore read the message string instead of
                    // inspecting an inner exception.
                    throw new Exception(retEasyError.MsgErrToStringTxt());
                }
            } // using Log4net
        }

        #region Métodos Virtuais, Não implementados - Padrão ABRASF

        /// <summary>
        /// Default for the connectivity check. It receives a text to echo but, unless overridden,
        /// returns the -1038 XML error instead. GetType().Name reports the runtime class, so on a
        /// GinfesV30 instance the message ends in "classe GinfesV30", not Implementacao.
        /// </summary>
        internal virtual string Echo(string codIbgeMunicipio, string texto)
        {
            string msgError = "Entrando no método Main.Echo: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            // The error is returned, not thrown. Callers reaching this default get an ordinary
            // string and must inspect the XML to tell a provider response from this error.
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Default for turning an XML response into text. The xml argument is never read, so even
        /// null or empty input yields the same error XML.
        /// </summary>
        internal virtual string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            string msgError = "Entrando no método Main.ConverterXml2Txt: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// This default writes no file to caminhoPdf. Checking for a PDF on disk does not replace
        /// reading the returned string, which here is only the error XML.
        /// </summary>
        internal virtual string ConverterRps2Pdf(string codIbgeMunicipio, string conteudoLoteTxt, string caminhoPdf)
        {
            string msgError = "Entrando no método ConverterRps2Pdf: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }
        /// <summary>
        /// Lot submission taking XML content plus a certificate file name or thumbprint and its
        /// password. The default never loads the certificate, so a bad path or thumbprint raises no
        /// error here.
        /// </summary>
        internal virtual string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.RecepcionarLoteRps: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Text-input counterpart of RecepcionarLoteRps. Overriding one does not provide the other,
        /// so a subclass that accepts both formats must override both.
        /// </summary>
        internal virtual string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.RecepcionarLoteRpsTxt: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// V2 variant with the same parameters as RecepcionarLoteRps. The two are separate virtual
        /// slots and dispatch independently.
        /// </summary>
        internal virtual string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.RecepcionarLoteRpsV2: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Text-input counterpart of RecepcionarLoteRpsV2, with the content parameter named for
        /// text rather than XML.
        /// </summary>
        internal virtual string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.RecepcionarLoteRpsV2Txt: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Generation in the V2 family from a single RPS in XML rather than a lot.
        /// </summary>
        internal virtual string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.GerarNfseV2: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Text-input form of GerarNfseV2. Like its siblings, it ignores the content and the
        /// credentials and produces only the -1038 error.
        /// </summary>
        internal virtual string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.GerarNfseV2Txt: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Status query by protocol, identified by cnpj, inscricaoEmissor and protocolo. None of
        /// these is validated in the default, so empty or null values still yield the same error
        /// XML.
        /// </summary>
        internal virtual string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarSituacaoLoteRps: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Lookup of an NFS-e by RPS number, series and type. All three arrive as strings, leaving
        /// any numeric parsing to the overrides.
        /// </summary>
        internal virtual string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarNfsePorRps: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// V2 form of ConsultarNfsePorRps with an identical parameter list.
        /// </summary>
        internal virtual string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarNfsePorRpsV2: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Lot query keyed by protocol. It shares its signature with ConsultarSituacaoLoteRps, so
        /// the same arguments fit either call.
        /// </summary>
        internal virtual string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarLoteRps: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Dsf-family lot query, identified by codCidade, cnpjRemetente and numLote instead of a
        /// protocol.
        /// </summary>
        internal virtual string ConsultarLoteRpsDsf(string codIbgeMunicipio, string codCidade, string cnpjRemetente, string numLote, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarLoteRpsDsf: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Dsf-family query for the RPS sequence. It takes inscricao and seriePrestacao in addition
        /// to the city code and the sender CNPJ.
        /// </summary>
        internal virtual string ConsultarSequencialRpsDsf(string codIbgeMunicipio, string codCidade, string cnpjRemetente, string inscricao, string seriePrestacao, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarSequencialRpsDsf: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// V2 lot query with the same parameters as ConsultarLoteRps.
        /// </summary>
        internal virtual string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarLoteRpsV2: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Broad NFS-e query with filters for the emitter, the note number, a date range, the
        /// tomador and the intermediário. Dates are plain strings here, so their format is fixed
        /// only by the override that parses them.
        /// </summary>
        internal virtual string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarNfse: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// V2 query for services provided. It takes separate emission and competência date ranges
        /// plus a pagina argument for paging.
        /// </summary>
        internal virtual string ConsultarNfseServicoPrestadoV2(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
            string numNFSe, string dataInicialEmissao, string dataFinalEmissao,
            string dataInicialCompetencia, string dataFinalCompetencia,
            string cnpjTomador, string inscricaoTomador, string cnpjIntermediario,
            string inscricaoIntermediario, string pagina, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarNfseServicoPrestadoV2: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// V2 query for services taken. It adds cnpjConsulente and inscricaoConsulente in front of
        /// the filters used by ConsultarNfseServicoPrestadoV2.
        /// </summary>
        internal virtual string ConsultarNfseServicoTomadoV2(string codIbgeMunicipio, string cnpjConsulente, string inscricaoConsulente,
            string cnpjEmissor, string inscricaoEmissor, string numNFSe, string dataInicialEmissao, string dataFinalEmissao,
            string dataInicialCompetencia, string dataFinalCompetencia,
            string cnpjTomador, string inscricaoTomador, string cnpjIntermediario,
            string inscricaoIntermediario, string pagina, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarNfseServicoTomadoV2: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Cancellation by NFS-e number and cancellation code in the base family.
        /// </summary>
        internal virtual string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe,
                                    string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.CancelarNfse: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Dsf-family cancellation, which needs codVerificacao and a textual motCancelamento
        /// besides the note number.
        /// </summary>
        internal virtual string CancelarNfseDsf(string codIbgeMunicipio, string codCidade, string cnpjRemetente, string inscricao, string numNFSe, 
                                          string codVerificacao, string motCancelamento, 
                                          string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.CancelarNfseDsf: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Giap-family cancellation, taking both numRps and numNFSe plus operacao and token.
        /// </summary>
        internal virtual string CancelarNfseGiap(string codIbgeMunicipio, string cnpj, string inscricao, string numRps, string numNFSe, string codCancelamento, string operacao, string token, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.CancelarNfseDsf: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Parameter order differs from the rest: ambiente comes before codIbgeMunicipio. The
        /// signature also has usuario and senha but no certificate reference, so callers cannot
        /// reuse the usual argument order.
        /// </summary>
        internal virtual string CancelarNfseAssessorPublico(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoMunicipal, string numeroLote, string sequenciaIdRps, string usuario, string senha)
        {
            string msgError = "Entrando no método Main.CancelarNfseAssessorPublico: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// V2 cancellation with the same parameters as CancelarNfse.
        /// </summary>
        internal virtual string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe,
                                    string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.CancelarNfseV2: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// V2 substitution from a single XML document carrying the replacement.
        /// </summary>
        internal virtual string SubstituirNfseV2(string codIbgeMunicipio, string conteudoSubstitutoXml, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.SubstituirNfseV2: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Text-input substitution. Unlike the XML form, it takes the replaced note's cnpj,
        /// inscricaoEmissor, numNFSe and codCancelamento as separate arguments.
        /// </summary>
        internal virtual string SubstituirNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main.SubstituirNfseV2Txt: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        #endregion Métodos Virtuais, Não implementados - Padrão ABRASF.

        #region Métodos Genéricos

        /// <summary>
        /// Generic lot submission from text content. It follows the same default pattern as the
        /// operations above and differs only in the name inside the logged message.
        /// </summary>
        internal virtual string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main30.EnviarLoteGenerico: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Generic lot query by protocol, with the argument shape of ConsultarLoteRps.
        /// </summary>
        internal virtual string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main30.ConsultarLoteGenerico: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Generic cancellation, with the same argument shape as CancelarNfse.
        /// </summary>
        internal virtual string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main30.CancelarNfseGenerico: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Generic NFS-e query, taking the same filters as ConsultarNfse.
        /// </summary>
        internal virtual string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
                                                      string numNfSe, string dataInicial, string dataFinal,
                                                      string cnpjTomador, string inscricaoTomador,
                                                      string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
                                                      string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main30.ConsultarNfseGenerico: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Generic substitution, mirroring the arguments of SubstituirNfseTxtV2.
        /// </summary>
        internal virtual string SubstituirNfseGenerico(string codIbgeMunicipio, string conteudoRpsTxt, string cnpj, string inscricaoEmissor, string numNfse,
                                                       string codCancelamento,
                                                       string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main30.SubstituirNfseGenerico: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Generic query by RPS, with the same arguments as ConsultarNfsePorRps.
        /// </summary>
        internal virtual string ConsultarNfsePorRpsGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            string msgError = "Entrando no método Main30.ConsultarNfsePorRpsGenerico: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Takes only the lot text, with no IBGE code or certificate. In the default it returns the
        /// -1038 error XML, so a caller that uses the result as a ready envelope would pass that
        /// error along as content.
        /// </summary>
        internal virtual string CriarXmlEnvio(string conteudoLoteTxt)
        {
            string msgError = "Entrando no método Main30.CriarXmlEnvio: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        #endregion Métodos Genéricos.

        #region Métodos Virtuais, Não implementados - Fiorilli/Tinus

        /// <summary>
        /// Fiorilli/Tinus cancellation. It takes senhaCert alongside certFileNameOrThumbPrint, plus
        /// a separate usuario and senha pair.
        /// </summary>
        internal virtual string CancelarNfseFiorilli(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe,
                                                            string codCancelamento, string certFileNameOrThumbPrint, string senhaCert,
                                                            string usuario, string senha)
        {
            string msgError = "Entrando no método Main.CancelarNfseFiorilli: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Fiorilli/Tinus query by RPS, with the same certificate and usuario/senha arguments as
        /// CancelarNfseFiorilli.
        /// </summary>
        internal virtual string ConsultarNfsePorRpsFiorilli(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps,
                                                            string certFileNameOrThumbPrint, string senhaCert,
                                                            string usuario, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarNfsePorRpsFiorilli: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Fiorilli/Tinus lot query by protocolo, again with both the certificate password and the
        /// user credentials.
        /// </summary>
        internal virtual string ConsultarLoteRpsFiorilli(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senhaCert, 
                                                         string usuario, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarLoteRpsFiorilli: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Fiorilli/Tinus generation from RPS text.
        /// </summary>
        internal virtual string GerarNfseTxtFiorilli(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senhaCert, 
                                                     string usuario, string senha)
        {
            string msgError = "Entrando no método Main.GerarNfseTxtFiorilli: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Fiorilli/Tinus generation from RPS XML, the XML counterpart of GerarNfseTxtFiorilli.
        /// </summary>
        internal virtual string GerarNfseFiorilli(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senhaCert, 
                                                  string usuario, string senha)
        {
            string msgError = "Entrando no método Main.GerarNfseFiorilli: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Fiorilli/Tinus lot reception from text.
        /// </summary>
        internal virtual string RecepcionarLoteRpsTxtFiorilli(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senhaCert,
                                                              string usuario, string senha)
        {
            string msgError = "Entrando no método Main.RecepcionarLoteRpsTxtFiorilli: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Fiorilli/Tinus lot reception from XML.
        /// </summary>
        internal virtual string RecepcionarLoteRpsFiorilli(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senhaCert,
                                                           string usuario, string senha)
        {
            string msgError = "Entrando no método Main.RecepcionarLoteRpsFiorilli: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        #endregion Métodos Virtuais, Não implementados - Fiorilli/Tinus

        #region Métodos Valterel

        /// <summary>
        /// Valterel reception from XML, with senhaCert and a separate usuario and senha.
        /// </summary>
        internal virtual string RecepcionarNfseValterel(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senhaCert,
                                                       string usuario, string senha)
        {
            string msgError = "Entrando no método Main.RecepcionarNfseValterel: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Valterel reception from text, the text counterpart of RecepcionarNfseValterel.
        /// </summary>
        internal virtual string RecepcionarNfseTxtValterel(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senhaCert,
                                                          string usuario, string senha)
        {
            string msgError = "Entrando no método Main.RecepcionarNfseValterel: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Valterel query identified by recibo rather than by protocol or RPS.
        /// </summary>
        internal virtual string ConsultarNfseValterel(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string recibo, string certFileNameOrThumbPrint, string senhaCert,
                                                     string usuario, string senha)
        {
            string msgError = "Entrando no método Main.ConsultarNfseValterel: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// Valterel cancellation, which takes a textual motCancelamento instead of a cancellation
        /// code.
        /// </summary>
        internal virtual string CancelarNfseValterel(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string motCancelamento, string certFileNameOrThumbPrint, string senhaCert,
                                                     string usuario, string senha)
        {
            string msgError = "Entrando no método Main.CancelarNfseValterel: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        #endregion Métodos Valterel.

        #region Métodos Londrina

        /// <summary>
        /// Londrina text submission. Besides the certificate senha, it takes cpf and senhaUsuario
        /// as a second set of credentials.
        /// </summary>
        internal virtual string GerarNotaTxtLondrina(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha, string cpf, string senhaUsuario)
        {
            string msgError = "Entrando no método Main.RecepcionarLoteRpsTxtLondrina: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }
        #endregion Métodos Londrina

        #region MétodosLimeira

        /// <summary>
        /// Limeira text RPS processing, with the same parameter layout as GerarNotaTxtLondrina.
        /// </summary>
        internal virtual string ProcessarRpsLimeiratxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha, string cpf, string senhaUsario)
        {
            string msgError = "Entrando no método Main.ProcessarRpsLimeiratxt: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        #endregion Métodos Limeira.

        #region Métodos EloTech


        /// <summary>
        /// EloTech lot query by numeroLote, taking senhaCert and senhaWs as two distinct passwords.
        /// </summary>
        internal virtual string ConsultarLoteRpsEloTech(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numeroLote, string certFileNameOrThumbPrint, string senhaCert, string senhaWs)
        {
            string msgError = "Entrando no método Main.ConsultarLoteRpsEloTech: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// EloTech query by RPS, with the same two passwords as ConsultarLoteRpsEloTech.
        /// </summary>
        internal virtual string ConsultarNfsePorRpsEloTech(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senhaCert, string senhaWs)
        {
            string msgError = "Entrando no método Main.ConsultarNfsePorRpsEloTech: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// EloTech cancellation, which needs chaveAcesso besides the note number and the
        /// cancellation code.
        /// </summary>
        internal virtual string CancelarNfseEloTech(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numeroNfse, string chaveAcesso, string codCancelamento, string certFileNameOrThumbPrint, string senhaCert, string senhaWs)
        {
            string msgError = "Entrando no método Main.CancelarNfseEloTech: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }
        #endregion Métodos EloTech

        #region Métodos NotaImperial

        /// <summary>
        /// NotaImperial query with no certificate or password parameters. It is identified by
        /// codigoContribuinte, codigoUsuario and protocolo.
        /// </summary>
        internal virtual string ConsultarLoteNotaImperial(string codIbgeMunicipio, string cnpj, string codigoContribuinte, string codigoUsuario, string protocolo)
        {
            string msgError = "Entrando no método Main.ConsultarLoteNotaImperial: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        /// <summary>
        /// NotaImperial cancellation, taking the series and number of both the note and the RPS,
        /// plus valorNota and podeCancelarGuia, all as strings.
        /// </summary>
        internal virtual string CancelarNfseNotaImperial(string codIbgeMunicipio, string cnpj, string codigoContribuinte, string codigoUsuario,
                                                            string serieNota, string numeroNota,
                                                            string serieRps, string numeroRps,
                                                            string valorNota, string motivoCancelamento, string podeCancelarGuia)
        {
            string msgError = "Entrando no método Main.CancelarNfseNotaImperial: não implementado para classe " + GetType().Name;
            RetNfseEasy retEasyError = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", msgError);

            Log.Fatal(msgError);
            return retEasyError.SerializeToXml();
        }

        #endregion Métodos NotaImperial
    }
}
