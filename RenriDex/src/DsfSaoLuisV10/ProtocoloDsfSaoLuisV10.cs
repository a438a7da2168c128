    /*
     * Turns a municipal NFS-e response XML into pipe-separated text lines. GetProtocolo resets the
     * shared static line buffers and strips namespaces from the document. It then patches a few
     * values so XmlSerializer can read them, reformats RPS emission dates, and dispatches on the
     * root element name to one of the ret* parsers. Those parsers deserialize into typed objects
     * and build a header line. Alert and error events go through ProcessarAlertaErro into the
     * static _lineAlertas and _lineErros buffers, key pairs go into _lineChaveNfeRps, and each
     * parser returns the concatenation in a fixed order.
     */
    namespace RenriDex.DsfSaoLuisV10
    {
        using nsDsfSaoLuisV10;

        using SharedUtils;

        using System;
        using System.Collections.Generic;
        using System.ComponentModel;
        using System.Globalization;
        using System.IO;
        using System.Linq;
        using System.Xml;
        using System.Xml.Linq;
        using System.Xml.Serialization;

        using RenriDex.FrameWork;

        internal class ProtocoloDsfSaoLuisV10 : ProjetoBase
        {
            /// <summary>
            /// These buffers are static and shared by every parser in the class, so GetProtocolo
            /// must clear them before each response, or lines from a previous call would be
            /// returned again.
            /// </summary>
            private static string _lineCabecalho = string.Empty;
            private static string _lineAlertas = string.Empty;
            private static string _lineErros = string.Empty;
            private static string _lineChaveNfeRps = string.Empty;
            /// <summary>
            /// Column separator used throughout; GetChaveRps and GetChaveNFe receive it as a
            /// parameter that shadows this field.
            /// </summary>
            private static string csv = "|";

            /// <summary>
            /// Selects which buffer ProcessarAlertaErro appends to; the Description attributes are
            /// not read in this class, since concatenation uses the enum name.
            /// </summary>
            public enum TipoAlertaErro
            {
                [Description("Alerta")]
                Alerta = 1,

                [Description("Erro")]
                Erro = 2
            }

            /// <summary>
            /// Written into the second column of each header line; string concatenation yields the
            /// member name, for example "EnvioLoteRps".
            /// </summary>
            public enum TipoRetorno
            {
                [Description("ConsultaLote")]
                ConsultaLote = 1,
                [Description("EnvioLoteRps")]
                EnvioLoteRps = 2,
                [Description("Cancelamento")]
                Cancelamento = 3,
                [Description("ConsultaSeqRps")]
                ConsultaSeqRps = 4
            }

            /// <summary>
            /// Builds a new XmlSerializer for the requested type on every call; null or empty input
            /// returns null instead of deserializing.
            /// </summary>
            internal static object LoadObject(string value, Type objType)
            {
                XmlSerializer xmlSerializer = new XmlSerializer(objType);
                if (!string.IsNullOrEmpty(value))
                {
                    StringReader textReader = new StringReader(value);
                    return xmlSerializer.Deserialize(textReader);
                }
                return null;
            }

            /// <summary>
            /// Header line, then alerts, errors and one or two key lines per ChavesNFSeRPS entry;
            /// relies on the static buffers having been cleared by GetProtocolo.
            /// </summary>
            private static string retRetornoEnvioLoteRps(string xml)
            {
                var ret = (RetornoEnvioLoteRPS)LoadObject(xml, typeof(RetornoEnvioLoteRPS));

                #region Cabeçalho
                if (ret.Cabecalho != null)
                {
                    // Ten filled columns, then four separators leave three empty columns, so
                    // Versao lands in the 14th pipe-separated field.
                    _lineCabecalho = "Protocolo" + csv + TipoRetorno.EnvioLoteRps + csv + ret.Cabecalho.CodCidade + csv + ret.Cabecalho.Sucesso + csv + ret.Cabecalho.NumeroLote + csv + ret.Cabecalho.CPFCNPJRemetente + csv + ret.Cabecalho.DataEnvioLote + csv + ret.Cabecalho.QtdNotasProcessadas + csv + ret.Cabecalho.ValorTotalServicos + csv + ret.Cabecalho.ValorTotalDeducoes + csv + csv + csv + csv + ret.Cabecalho.Versao + csv + Environment.NewLine;
                }
                #endregion

                #region Alertas & Erros
                ProcessarAlertaErro(ret.Alertas, TipoAlertaErro.Alerta);
                ProcessarAlertaErro(ret.Erros, TipoAlertaErro.Erro);
                #endregion

                #region NF-e e Recibo
                if (ret.ChavesNFSeRPS != null)
                {
                    // An entry with both keys yields two lines, the NFe key first and then the RPS
                    // key; an entry with neither yields nothing.
                    foreach (tpChaveNFeRPS tpChaveNfe in ret.ChavesNFSeRPS)
                    {
                        string lineNf = string.Empty;
                        string lineRps = string.Empty;
                        if (tpChaveNfe.ChaveNFe != null)
                        {
                            lineNf = "ChaveNFe|" + GetChaveNFe(tpChaveNfe.ChaveNFe, csv);
                        }
                        if (tpChaveNfe.ChaveRPS != null)
                        {
                            lineRps = "ChaveRPS|" + GetChaveRps(tpChaveNfe.ChaveRPS, csv);
                        }
                        if (!string.IsNullOrWhiteSpace(lineNf))
                            AddLineChaveNfeRps(lineNf);

                        if (!string.IsNullOrWhiteSpace(lineRps)) AddLineChaveNfeRps(lineRps);
                    }
                }
                #endregion

                // Output order is fixed: header, alerts, errors, keys; a missing Cabecalho leaves
                // the header empty.
                return _lineCabecalho + _lineAlertas + _lineErros + _lineChaveNfeRps;
            }

            /// <summary>
            /// Same header layout as the lot-submission response, followed by one NFSe line per
            /// consulted note, collected in a local string rather than a static buffer.
            /// </summary>
            private static string retRetornoConsultaLote(string xml)
            {
                var ret = (RetornoConsultaLote)LoadObject(xml, typeof(RetornoConsultaLote));

                #region Cabeçalho
                if (ret.Cabecalho != null)
                {
                    _lineCabecalho = "Protocolo" + csv + TipoRetorno.ConsultaLote + csv + ret.Cabecalho.CodCidade + csv + ret.Cabecalho.Sucesso + csv + ret.Cabecalho.NumeroLote + csv + ret.Cabecalho.CPFCNPJRemetente + csv + ret.Cabecalho.DataEnvioLote + csv + ret.Cabecalho.QtdNotasProcessadas + csv + ret.Cabecalho.ValorTotalServicos + csv + ret.Cabecalho.ValorTotalDeducoes + csv + csv + csv + csv + ret.Cabecalho.Versao + csv + Environment.NewLine;
                }
                #endregion

                string _lineNfseConsultada = string.Empty;

                #region Alertas & Erros
                ProcessarAlertaErro(ret.Alertas, TipoAlertaErro.Alerta);
                ProcessarAlertaErro(ret.Erros, TipoAlertaErro.Erro);
                #endregion

                #region NFS-e
                if (ret.ListaNFSe != null)
                {
                    foreach (tpConsultaNFSe tpNFSeConsultada in ret.ListaNFSe)
                    {
                        string valorDeduzir = string.Empty;
                        // ValorDeduzir is written only when the serializer marked it as present;
                        // otherwise its column stays empty, so an absent value and zero can be
                        // told apart.
                        if (tpNFSeConsultada.ValorDeduzirSpecified.Equals(true))
                            valorDeduzir = tpNFSeConsultada.ValorDeduzir.ToString();

                        _lineNfseConsultada = _lineNfseConsultada + "NFSe|" + tpNFSeConsultada.NumeroNFe + csv + tpNFSeConsultada.CodigoVerificacao + csv + tpNFSeConsultada.DataEmissaoRPS + csv + tpNFSeConsultada.TipoRecolhimento + csv + tpNFSeConsultada.SerieRPS + csv + tpNFSeConsultada.NumeroRPS + csv + valorDeduzir + csv + csv + csv + csv + Environment.NewLine;
                    }
                }
                #endregion

                return _lineCabecalho + _lineAlertas + _lineErros + _lineNfseConsultada;
            }

            /// <summary>
            /// Header for the sequence query carries CodCid, the sender document, IMPrestador and
            /// NroUltimoRps in their own columns; this response has no key or note lines.
            /// </summary>
            private static string retRetornoConsultaSeqRps(string xml)
            {
                RetornoConsultaSeqRps ret = (RetornoConsultaSeqRps)LoadObject(xml, typeof(RetornoConsultaSeqRps));

                #region Cabeçalho
                _lineCabecalho = "Protocolo" + csv + TipoRetorno.ConsultaSeqRps + csv + ret.Cabecalho.CodCid + csv + csv + ret.Cabecalho.CPFCNPJRemetente + csv + csv + csv + csv + csv + ret.Cabecalho.IMPrestador + csv + ret.Cabecalho.NroUltimoRps + csv + csv + ret.Cabecalho.Versao + csv + Environment.NewLine;
                #endregion

                #region Alertas & Erros
                ProcessarAlertaErro(ret.Alertas, TipoAlertaErro.Alerta);
                ProcessarAlertaErro(ret.Erros, TipoAlertaErro.Erro);
                #endregion

                return _lineCabecalho + _lineAlertas + _lineErros;
            }

            /// <summary>
            /// Cancelled-note lines are collected locally and placed right after the header, ahead
            /// of alerts and errors, unlike the other parsers.
            /// </summary>
            private static string retRetornoCancelamentoNFSe(string xml)
            {
                string _lineNotasCanceladas = string.Empty;

                var ret = (RetornoCancelamentoNFSe)LoadObject(xml, typeof(RetornoCancelamentoNFSe));

                #region Cabeçalho
                if (ret.Cabecalho != null)
                {
                    // Sucesso sits in the fourth column and Versao, after eight separators, again
                    // in the 14th field.
                    _lineCabecalho = "Protocolo" + csv + TipoRetorno.Cancelamento + csv + ret.Cabecalho.CodCidade + csv + ret.Cabecalho.Sucesso + csv + csv + ret.Cabecalho.CPFCNPJRemetente + csv + csv + csv + csv + csv + csv + csv + csv + ret.Cabecalho.Versao + csv + Environment.NewLine;
                }
                #endregion

                #region Alertas & Erros
                ProcessarAlertaErro(ret.Alertas, TipoAlertaErro.Alerta);
                ProcessarAlertaErro(ret.Erros, TipoAlertaErro.Erro);
                #endregion

                #region NFS-e Canceladas
                if (ret.NotasCanceladas != null)
                {
                    foreach (tpNotaCancelamentoNFSe tpNotaCancelada in ret.NotasCanceladas)
                    {
                        // Each cancelled note puts number and verification code first, then seven
                        // empty columns, then the provider's municipal registration and the
                        // cancellation reason.
                        _lineNotasCanceladas = _lineNotasCanceladas + "NFSe|" + tpNotaCancelada.NumeroNota + csv + tpNotaCancelada.CodigoVerificacao + csv + csv + csv + csv + csv + csv + csv + tpNotaCancelada.InscricaoMunicipalPrestador + csv + tpNotaCancelada.MotivoCancelamento + csv + Environment.NewLine;
                    }
                }
                #endregion

                return _lineCabecalho + _lineNotasCanceladas + _lineAlertas + _lineErros;
            }

            /// <summary>
            /// Handles an echoed request document: every descendant whose local name is Erro
            /// becomes one line, matched regardless of namespace, and the static buffers are not
            /// used.
            /// </summary>
            private static string RetReqEnvioLoteRps(string xml)
            {
                XElement xelement = XElement.Parse(xml);
                IEnumerable<XElement> elements = from el in xelement.Descendants()
                                                 where el.Name.LocalName == "Erro"
                                                 select el;

                string retorno = string.Empty;

                foreach (XElement erro in elements)
                {
                    // Example: an Erro element with text "abc" gives the line "Erro||abc||".
                    retorno = retorno + "Erro" + "||" + erro.Value + "||" + Environment.NewLine;
                }
                return retorno;
            }

            /// <summary>
            /// Five RPS key fields, each followed by the separator, so the result ends with a
            /// trailing "|".
            /// </summary>
            private static string GetChaveRps(tpChaveRPS tp, string csv)
            {
                return tp.InscricaoPrestador + csv + tp.SerieRPS + csv + tp.NumeroRPS + csv + tp.DataEmissaoRPS + csv + tp.RazaoSocialPrestador + csv;
            }
            /// <summary>
            /// Four NFe key fields with a trailing separator, matching the layout of GetChaveRps.
            /// </summary>
            private static string GetChaveNFe(tpChaveNFe tp, string csv)
            {
                return tp.InscricaoPrestador + csv + tp.NumeroNFe + csv + tp.CodigoVerificacao + csv + tp.RazaoSocialPrestador + csv;
            }

            /// <summary>
            /// Appends one or more lines per event to the alert or error buffer; a null array adds
            /// nothing.
            /// </summary>
            private static void ProcessarAlertaErro(tpEvento[] objAlertaErro, TipoAlertaErro tipo)
            {
                if (objAlertaErro == null) return;
                string lineAlertaErro = string.Empty;
                string replace = string.Empty;

                foreach (tpEvento tpAlertaErro in objAlertaErro)
                {
                    string lineRps = string.Empty;
                    string lineNfe = string.Empty;
                    // Line breaks in the description are replaced so each event stays on a single
                    // output line; code and description form the first two columns.
                    lineAlertaErro = tpAlertaErro.Codigo + csv + tpAlertaErro.Descricao.Replace("\r\n", replace).Replace("\n", replace).Replace("\r", replace) + csv;
                    if (tpAlertaErro.ChaveRPS != null)
                    {
                        lineRps = "ChaveRPS" + csv;
                        lineRps += GetChaveRps(tpAlertaErro.ChaveRPS, csv);
                    }
                    if (tpAlertaErro.ChaveNFe != null)
                    {
                        lineNfe = "ChaveNFe" + csv;
                        lineNfe += GetChaveNFe(tpAlertaErro.ChaveNFe, csv);
                    }
                    // An event with both keys is emitted twice, once with the NFe key and once
                    // with the RPS key; an event with no key is emitted once with only code and
                    // description.
                    switch (tipo)
                    {
                        case TipoAlertaErro.Alerta:
                            if (!string.IsNullOrWhiteSpace(lineNfe))
                                AddLineAlerta(lineAlertaErro + lineNfe);
                            if (!string.IsNullOrWhiteSpace(lineRps))
                                AddLineAlerta(lineAlertaErro + lineRps);
                            if (string.IsNullOrWhiteSpace(lineNfe) && string.IsNullOrWhiteSpace(lineRps)) AddLineAlerta(lineAlertaErro);
                            break;
                        case TipoAlertaErro.Erro:
                            if (!string.IsNullOrWhiteSpace(lineNfe))
                                AddLineErro(lineAlertaErro + lineNfe);
                            if (!string.IsNullOrWhiteSpace(lineRps))
                                AddLineErro(lineAlertaErro + lineRps);
                            if (string.IsNullOrWhiteSpace(lineNfe) && string.IsNullOrWhiteSpace(lineRps)) AddLineErro(lineAlertaErro);
                            break;
                    }
                }
            }

            /// <summary>
            /// Each appended line gets its "Alerta|" prefix and its own newline.
            /// </summary>
            private static void AddLineAlerta(string str)
            {
                _lineAlertas = _lineAlertas + "Alerta|" + str + Environment.NewLine;
            }

            /// <summary>
            /// Each appended line gets its "Erro|" prefix and its own newline.
            /// </summary>
            private static void AddLineErro(string str)
            {
                _lineErros = _lineErros + "Erro|" + str + Environment.NewLine;
            }

            /// <summary>
            /// Wraps a "ChaveNFe|…" or "ChaveRPS|…" line with the "ChaveNFSeRPS|" prefix.
            /// </summary>
            private static void AddLineChaveNfeRps(string str)
            {
                _lineChaveNfeRps = _lineChaveNfeRps + "ChaveNFSeRPS|" + str + Environment.NewLine;
            }

            /// <summary>
            /// Entry point that takes a raw response XML and returns its text form; clearing the
            /// buffers first is required because the parsers only append to them.
            /// </summary>
            internal static string GetProtocolo(string xmlRetorno)
            {
                #region fields reset
                _lineCabecalho = string.Empty;
                _lineAlertas = string.Empty;
                _lineErros = string.Empty;
                _lineChaveNfeRps = string.Empty;
                #endregion

                #region correção
                // Namespaces are removed first so the later lookups by local name and the
                // SelectNodes paths without a prefix match.
                XElement doc = StripNameSpace(XElement.Parse(xmlRetorno));

                // Each correction below touches only the first matching element in the document,
                // because FirstOrDefault is used.
                var qtdNotasProcessadas = doc.Descendants().FirstOrDefault(el => el.Name.LocalName == "QtdNotasProcessadas");
                if (qtdNotasProcessadas != null && string.IsNullOrWhiteSpace(qtdNotasProcessadas.Value))
                {
                    // An empty quantity becomes "0" because the serializer cannot read an empty
                    // string as a number.
                    qtdNotasProcessadas.Value = "0";
                }

                var serieRps = doc.Descendants().FirstOrDefault(el => el.Name.LocalName == "SerieRPS");
                if (serieRps != null)
                {
                    serieRps.Value = "NF";
                }

                var tipoRecolhimento = doc.Descendants().FirstOrDefault(el => el.Name.LocalName == "TipoRecolhimento");
                if (tipoRecolhimento != null)
                {
                    // Any value other than A, R or C is replaced by A; for example "X" becomes
                    // "A", while "R" stays "R".
                    tipoRecolhimento.Value = (tipoRecolhimento.Value != "A" && tipoRecolhimento.Value != "R" && tipoRecolhimento.Value != "C") ? "A" : tipoRecolhimento.Value;
                }

                var tempoProcessamento = doc.Descendants().FirstOrDefault(el => el.Name.LocalName == "TempoProcessamento");
                if (tempoProcessamento != null)
                {
                    // Dots are removed, so "1.250" becomes "1250".
                    tempoProcessamento.Value = tempoProcessamento.Value.Replace(".", "");
                }

                var sucesso = doc.Descendants().FirstOrDefault(el => el.Name.LocalName == "Sucesso");
                if (sucesso != null)
                {
                    // The serializer reads booleans only in forms such as "true" and "false", so
                    // "S" and "N" are mapped; any other value is left unchanged.
                    if (sucesso.Value == "S")
                    {
                        sucesso.Value = "true";
                    }
                    else if (sucesso.Value == "N")
                    {
                        sucesso.Value = "false";
                    }
                }

                // The document is moved into an XmlDocument because CorrigirDataEmissaoRps works
                // with XmlNode APIs.
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(doc.ToString());
                xmlRetorno = CorrigirDataEmissaoRps(xml);
                #endregion

                // Dispatch uses the root element name obtained from the corrected XML; each known
                // name maps to exactly one parser.
                switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
                {
                    case "RetornoEnvioLoteRPS":
                        return retRetornoEnvioLoteRps(xmlRetorno);

                    case "RetornoConsultaLote":
                        return retRetornoConsultaLote(xmlRetorno);

                    case "RetornoConsultaSeqRps":
                        return retRetornoConsultaSeqRps(xmlRetorno);

                    case "RetornoCancelamentoNFSe":
                        return retRetornoCancelamentoNFSe(xmlRetorno);

                    case "ReqEnvioLoteRPS":
                        return RetReqEnvioLoteRps(xmlRetorno);

                    case "RetNfseEasy":
                        RetNfseEasy oRetornoEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                        return oRetornoEasy.MsgErrToStringTxt();

                    default:

                        // Unknown roots produce an error message that embeds the corrected XML
                        // inside a CDATA section.
                        var retEasy = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                            " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                        return retEasy.MsgErrToStringTxt();
                }
            }

            /// <summary>
            /// Rebuilds the tree using local names only; attributes are not carried over, and an
            /// element that has child elements keeps only those children, not its own text.
            /// </summary>
            private static XElement StripNameSpace(XElement root)
            {
                return new XElement(root.Name.LocalName,
                    root.HasElements
                        ? root.Elements().Select(StripNameSpace)
                        : (object)root.Value);
            }

            /// <summary>
            /// Rewrites each ChaveRPS/DataEmissaoRPS found under ChavesNFSeRPS/ChaveNFSeRPS below
            /// the root element, then returns the serialized document.
            /// </summary>
            private static string CorrigirDataEmissaoRps(XmlDocument xdoc)
            {
                XmlElement root = xdoc.DocumentElement;
                var chavesNfeRps = root?.SelectNodes("ChavesNFSeRPS");
                if (chavesNfeRps != null)
                {
                    foreach (XmlElement chavenfse in chavesNfeRps)
                    {
                        // Every ChaveNFSeRPS child of each ChavesNFSeRPS is visited.
                        foreach (XmlElement chaveNfse in chavenfse.SelectNodes("ChaveNFSeRPS"))
                        if (chaveNfse != null)
                        {
                            XmlElement elementChaveRps = chaveNfse["ChaveRPS"];
                            if (elementChaveRps != null)
                            {
                                XmlElement dataEmissaoRps = elementChaveRps["DataEmissaoRPS"];
                                if (dataEmissaoRps != null)
                                {
                                    // The value must be exactly in dd/MM/yyyy form; ParseExact
                                    // throws a FormatException otherwise, which aborts the whole
                                    // conversion.
                                    DateTime dt = DateTime.ParseExact(dataEmissaoRps.InnerXml, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                                    dataEmissaoRps.InnerXml = ConvertUtils.FormatDate(dt);
                                }
                            }
                        }
                    }
                }
                // The returned string is what gets dispatched and deserialized, so the date
                // rewrite has to happen before deserialization.
                return xdoc.OuterXml;
            }
        }
    }
