/*
 * Turns a response XML into pipe-separated text records, one per line, each led by a tag such as
 * Protocolo, Alerta, Erro, ChaveNFeRPS or Detalhe. GetProtocolo is the entry point. It clears five
 * static line buffers and picks a handler by the document's root element name. The handler
 * deserializes that root through LoadObject and GetNodeXML and appends records through the AddLine
 * methods. The buffers are joined in a fixed order, so header lines come first, then alerts,
 * errors, key lines and details, whatever order the XML used. Because the buffers and m_root are
 * static, every call to the class shares them.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using log4net;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenriDex.FrameWork;
using SharedUtils;

namespace RenriDex.TiplanSPV22
{
    internal class ProtocoloTiplanSPV22 : ProjetoBase
    {
        /// <summary>
        /// Holds the last document parsed by LoadObject; each call replaces it.
        /// </summary>
        private static XmlDocument m_root;
        /// <summary>
        /// Receives the extracted root XML, with the XML declaration in front, on each LoadObject
        /// call that has input.
        /// </summary>
        private static string m_protNFe = string.Empty;

        /// <summary>
        /// There is one buffer per record kind. Each AddLine method appends to its own buffer, and
        /// GetProtocolo empties all five before each conversion.
        /// </summary>
        private static string lineCabecalho = string.Empty;
        private static string lineAlerta = string.Empty;
        private static string lineErro = string.Empty;
        private static string lineChaveNFeRPS = string.Empty;
        private static string lineDetalhe = string.Empty;

        /// <summary>
        /// This separator is placed between the values of every record.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Parses value, extracts the element named after objType under the nfse prefix, and
        /// deserializes it into an objType instance. For typeof(RetornoConsulta) the XPath is
        /// /nfse:RetornoConsulta. A null or empty value returns null without any parsing.
        /// </summary>
        private static object LoadObject(string value, Type objType)
        {
            string root = string.Empty;
            XmlSerializer xs = new XmlSerializer(objType);

            if (!string.IsNullOrEmpty(value))
			{
                m_root = new XmlDocument();
                // With no resolver set, external resources referenced by the XML are not fetched
                // while the document loads.
                m_root.XmlResolver = null;
                m_root.PreserveWhitespace = false;
                m_root.LoadXml(value);

                root = GetNodeXML(m_root, "/nfse:" + objType.Name);
                // An XML declaration is put in front of the extracted fragment before the
                // serializer reads it.
                root = m_protNFe = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + root;

                TextReader tr = new StringReader(root);
                return xs.Deserialize(tr);
            }
            else
                return null;        
        }

        /// <summary>
        /// Returns the outer XML of the first node matched by path, evaluated with the nfse prefix
        /// bound to the namespace registered below.
        /// </summary>
        private static string GetNodeXML(XmlDocument xd, string path)
        {
            string rValue = "";

            XPathNavigator nav = xd.CreateNavigator();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            // Every path passed in uses the nfse prefix, so the prefix must be mapped here.
            // Without SetContext on the compiled expression, the prefix could not be resolved.
            nsmgr.AddNamespace("nfse", "http://www.prefeitura.sp.gov.br/nfe");

            XPathExpression expr = nav.Compile(path);
            expr.SetContext(nsmgr);

            XPathNodeIterator iterador = nav.Select(expr);

            if (iterador == null)
            {
                throw new ArgumentException("Erro no formato do protocolo!. Não encontrou a Tag <" + path + "> do resultado da resposta da PM SP. Registrando o ERRO no LOG da aplicação e encerrando o Processamento.");
            }

            // MoveNext places the iterator on the first match, and Current is read only after that
            // call.
            iterador.MoveNext();
            rValue = iterador.Current.OuterXml;

            return rValue;
        }

        /// <summary>
        /// Converts a batch submission response into a header record, then alert and error records,
        /// then one ChaveNFeRPS record per returned key pair.
        /// </summary>
        private static void retProtEnvRps(string xml)
        {
            string strDetail = string.Empty;
            RetornoEnvioLoteRPS objResposta = (RetornoEnvioLoteRPS)LoadObject(xml, typeof(RetornoEnvioLoteRPS));

            if (objResposta.Cabecalho != null)
            {
                // Header layout is Sucesso|Versao|. When InformacoesLote exists, it is followed by
                // lot number, provider registration, sender document, that document's element
                // name, send date, processed count, processing time, services total and deductions
                // total, each ending in the separator.
                string str = objResposta.Cabecalho.Sucesso.ToString() + csv + 
                             objResposta.Cabecalho.Versao + csv;

                if (objResposta.Cabecalho.InformacoesLote != null)
                {
                    strDetail = objResposta.Cabecalho.InformacoesLote.NumeroLote + csv + 
                                objResposta.Cabecalho.InformacoesLote.InscricaoPrestador + csv + 
                                objResposta.Cabecalho.InformacoesLote.CPFCNPJRemetente.Item + csv +
                                objResposta.Cabecalho.InformacoesLote.CPFCNPJRemetente.ItemElementName + csv + 
                                ConvertUtils.FormatDate(objResposta.Cabecalho.InformacoesLote.DataEnvioLote) + csv +
                                objResposta.Cabecalho.InformacoesLote.QtdNotasProcessadas + csv + 
                                objResposta.Cabecalho.InformacoesLote.TempoProcessamento + csv + 
                                objResposta.Cabecalho.InformacoesLote.ValorTotalServicos + csv + 
                                objResposta.Cabecalho.InformacoesLote.ValorTotalDeducoes + csv;
                }

                AddLineCabecalho(str + strDetail);
            }

            ProcessarAlertaErro(objResposta.Alerta, TipoAlertaErro.Alerta);
            ProcessarAlertaErro(objResposta.Erro, TipoAlertaErro.Erro);

            // Each pair gives one record holding ChaveNFe|... and ChaveRPS|.... The text passed in
            // already ends in a line break and AddLineChaveNFeRPS adds another, so each record is
            // followed by an empty line.
            if (objResposta.ChaveNFeRPS != null)
            {
                string strDetAler = string.Empty;
                string strDetAlerRps = string.Empty;
                string strChaveNFe = string.Empty;
                string strChaveRPS = string.Empty;
                
                for (int i = 0; i < objResposta.ChaveNFeRPS.Length; i++)
                {
                    if (objResposta.ChaveNFeRPS[i].ChaveNFe != null)
                    {
                        strChaveNFe = GetChaveNFe(objResposta.ChaveNFeRPS[i].ChaveNFe, csv);
                        strDetAler = "ChaveNFe" + "|" + strChaveNFe;
                    }

                    if (objResposta.ChaveNFeRPS[i].ChaveRPS != null)
                    {
                        strChaveRPS = GetChaveRPS(objResposta.ChaveNFeRPS[i].ChaveRPS, csv);
                        strDetAlerRps = "ChaveRPS" + "|" + strChaveRPS;
                    }

                    AddLineChaveNFeRPS(strDetAler + strDetAlerRps + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Produces InscricaoPrestador|SerieRPS|NumeroRPS| with a trailing separator, so callers
        /// can append further fields directly.
        /// </summary>
        private static string GetChaveRPS(tpChaveRPS tp, string csv)
        {
            return tp.InscricaoPrestador + csv + tp.SerieRPS + csv + tp.NumeroRPS + csv;
        }

        /// <summary>
        /// Produces InscricaoPrestador|NumeroNFe|CodigoVerificacao|, with the same trailing
        /// separator as GetChaveRPS.
        /// </summary>
        private static string GetChaveNFe(tpChaveNFe tp, string csv)
        {            
            return tp.InscricaoPrestador + csv + tp.NumeroNFe + csv + tp.CodigoVerificacao + csv;
        }

        /// <summary>
        /// Converts a query response. Unlike the batch response, its header record is
        /// Versao|Sucesso, in that order and with no trailing separator.
        /// </summary>
        private static void retProtConsulta(string xml)
        {
            string strChaveNFe = string.Empty;
            string strEvenNFe = string.Empty;
            string strChaveRPS = string.Empty;
            string strEvenRPS = string.Empty;

            RetornoConsulta objResposta = (RetornoConsulta)LoadObject(xml, typeof(RetornoConsulta));

            if (objResposta.Cabecalho != null)
            {
                AddLineCabecalho(objResposta.Cabecalho.Versao + csv + objResposta.Cabecalho.Sucesso.ToString());
            }

            ProcessarAlertaErro(objResposta.Alerta, TipoAlertaErro.Alerta);
            ProcessarAlertaErro(objResposta.Erro, TipoAlertaErro.Erro);

            // The NFe and RPS strings are cleared on each iteration, so a missing key leaves its
            // part of the line empty.
            if (objResposta.NFe != null && objResposta.NFe.Length > 0)
            {
                foreach (tpNFe obNFe in objResposta.NFe)
                {
                    strEvenNFe = string.Empty;
                    strEvenRPS = string.Empty;
                    if (obNFe.ChaveNFe != null)
                    {
                        strChaveNFe = GetChaveNFe(obNFe.ChaveNFe, csv);
                        strEvenNFe = "ChaveNFe" + "|" + strChaveNFe;
                    }
                    if (obNFe.ChaveRPS != null)
                    {
                        strChaveRPS = GetChaveRPS(obNFe.ChaveRPS, csv);

                        // The RPS part also carries the emission date as yyyy-MM-ddTHH:mm:ss. When
                        // DataCancelamentoSpecified is true, the cancellation date follows in the
                        // same format; otherwise that field stays empty between its separators.
                        strEvenRPS = "ChaveRPS" + "|" + strChaveRPS +
                               obNFe.DataEmissaoNFe.ToString("yyyy-MM-ddTHH:mm:ss") + "|" +
                               (obNFe.DataCancelamentoSpecified ? obNFe.DataCancelamento.ToString("yyyy-MM-ddTHH:mm:ss") : string.Empty) +
                               "|";
                    }

                    AddLineChaveNFeRPS(strEvenNFe + strEvenRPS + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Converts a registration query response into a Versao|Sucesso header, alerts, errors,
        /// then one Detalhe record per entry holding InscricaoMunicipal|EmiteNFe|.
        /// </summary>
        private static void retProtConsultaCNPJ(string xml)
        {
            string strDetail = string.Empty;

            //conveter o objeto 
            RetornoConsultaCNPJ objResposta = (RetornoConsultaCNPJ)LoadObject(xml, typeof(RetornoConsultaCNPJ));

            if (objResposta.Cabecalho != null)
            {
                AddLineCabecalho(objResposta.Cabecalho.Versao + csv + objResposta.Cabecalho.Sucesso.ToString());
            }

            ProcessarAlertaErro(objResposta.Alerta, TipoAlertaErro.Alerta);
            ProcessarAlertaErro(objResposta.Erro, TipoAlertaErro.Erro);

            //verifico se existem detalhes            
            if (objResposta.Detalhe != null)
            {
                for (int i = 0; i < objResposta.Detalhe.Length; i++)
                {
                    strDetail = objResposta.Detalhe[i].InscricaoMunicipal + csv +
                                objResposta.Detalhe[i].EmiteNFe.ToString() + csv;
                    AddLineDetalhe(strDetail);
                }
            }
        }

        /// <summary>
        /// Lot information responses share the header layout of the batch response, so
        /// ProcessarCabecalho builds the header here.
        /// </summary>
        private static void retProtInformacoesLote(string xml)
        {            
            //conveter o objeto 
            RetornoInformacoesLote objResposta = (RetornoInformacoesLote)LoadObject(xml, typeof(RetornoInformacoesLote));

            ProcessarCabecalho(objResposta.Cabecalho);
            ProcessarAlertaErro(objResposta.Alerta, TipoAlertaErro.Alerta);
            ProcessarAlertaErro(objResposta.Erro, TipoAlertaErro.Erro);
        }

        /// <summary>
        /// Builds the same Sucesso|Versao|... header as retProtEnvRps from a lot information
        /// header; a null header adds no record.
        /// </summary>
        private static void ProcessarCabecalho(RetornoInformacoesLoteCabecalho p)
        {
            if (p == null)
                return;

            string strDetail = string.Empty;
                    
            string str = p.Sucesso.ToString() + csv +
                         p.Versao + csv;

            if (p.InformacoesLote != null)
            {
                strDetail = p.InformacoesLote.NumeroLote + csv +
                            p.InformacoesLote.InscricaoPrestador + csv +
                            p.InformacoesLote.CPFCNPJRemetente.Item + csv +
                            p.InformacoesLote.CPFCNPJRemetente.ItemElementName + csv +
                            ConvertUtils.FormatDate(p.InformacoesLote.DataEnvioLote) + csv +
                            p.InformacoesLote.QtdNotasProcessadas + csv +
                            p.InformacoesLote.TempoProcessamento + csv +
                            p.InformacoesLote.ValorTotalServicos + csv +
                            p.InformacoesLote.ValorTotalDeducoes + csv;
            }

            AddLineCabecalho(str + strDetail);            
        }        

        /// <summary>
        /// Writes one Alerta or Erro record per event: Codigo|Descricao|, followed by the event's
        /// RPS or NFe key when Item holds one. A null array writes nothing.
        /// </summary>
        private static void ProcessarAlertaErro(tpEvento[] objAlertaErro,TipoAlertaErro tipo)
        {
            if (objAlertaErro == null)
                return;

            string strDetail = string.Empty;
            // strDetAlerErro is reset for each event. An event with no key of its own has an
            // empty key part.
            string strDetAlerErro = string.Empty;

            string lnBreak = string.Empty;

            for (int i = 0; i < objAlertaErro.Length; i++)
            {
                strDetAlerErro = string.Empty;
                // Line breaks in the description are replaced by lnBreak so each event stays on
                // one record line. The \r\n pair is replaced before the single characters so it
                // counts as one break; a Descricao of a\r\nb becomes ab.
                strDetail = objAlertaErro[i].Codigo + csv +
                            objAlertaErro[i].Descricao.Replace("\r\n",lnBreak).Replace("\n",lnBreak).Replace("\r",lnBreak) + csv;

                if (objAlertaErro[i].Item != null)
                {
                    // The key kind is chosen by the runtime type name of Item, and an Item of any
                    // other type adds no key part.
                    if (objAlertaErro[i].Item.GetType().Name == "tpChaveRPS")
                    {
                        strDetAlerErro = "ChaveRPS" + csv;
                        strDetAlerErro = strDetAlerErro + GetChaveRPS((tpChaveRPS)objAlertaErro[i].Item, csv);
                    }

                    if (objAlertaErro[i].Item.GetType().Name == "tpChaveNFe")
                    {
                        strDetAlerErro = "ChaveNFe" + csv;
                        strDetAlerErro = strDetAlerErro + GetChaveNFe((tpChaveNFe)objAlertaErro[i].Item, csv);
                    }
                }

                // Only Alerta goes to the alert buffer; Erro and any other value go to the error
                // buffer.
                switch (tipo)
                {
                    case TipoAlertaErro.Alerta:
                        AddLineAlerta(strDetail + strDetAlerErro);
                        break;
                    default:
                        AddLineErro(strDetail + strDetAlerErro);
                        break;
                }
            }
        }

        /// <summary>
        /// Cancellation responses add only a Versao|Sucesso header plus alert and error records.
        /// </summary>
        private static void retProtCancNFe(string xml)
        {
            string strDetail = string.Empty;
            RetornoCancelamentoNFe objResposta = (RetornoCancelamentoNFe)LoadObject(xml, typeof(RetornoCancelamentoNFe));

            if (objResposta.Cabecalho != null)
            {
                AddLineCabecalho(objResposta.Cabecalho.Versao + csv + objResposta.Cabecalho.Sucesso.ToString());
            }

            ProcessarAlertaErro(objResposta.Alerta, TipoAlertaErro.Alerta);
            ProcessarAlertaErro(objResposta.Erro, TipoAlertaErro.Erro);
        }

        /// <summary>
        /// Each AddLine method puts the record tag in front and ends the record with a line break.
        /// </summary>
        private static void AddLineCabecalho(string str) { lineCabecalho = lineCabecalho + "Protocolo|" + str + Environment.NewLine; }
        private static void AddLineAlerta(string str) { lineAlerta = lineAlerta + "Alerta|" + str + Environment.NewLine; }
        private static void AddLineErro(string str) { lineErro = lineErro + "Erro|" + str + Environment.NewLine; }
        private static void AddLineChaveNFeRPS(string str) { lineChaveNFeRPS = lineChaveNFeRPS + "ChaveNFeRPS|" + str + Environment.NewLine; }
        private static void AddLineDetalhe(string str) { lineDetalhe = lineDetalhe + "Detalhe|" + str + Environment.NewLine; }

        /// <summary>
        /// Selects which buffer ProcessarAlertaErro writes to.
        /// </summary>
        public enum TipoAlertaErro 
        {
        	[Description("Alerta")] Alerta = 1,
	        [Description("Erro")]   Erro = 2,
        }

        /// <summary>
        /// Returns the whole text conversion of xmlRetorno, built from the buffers or taken
        /// directly from a RetNfseEasy message.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            string strRetorno = string.Empty;
            // The static buffers still hold the previous call's lines, so all five are cleared
            // before any handler runs.
            lineDetalhe = strRetorno;
            lineChaveNFeRPS = strRetorno;
            lineErro = strRetorno;
            lineAlerta = strRetorno;
            lineCabecalho = strRetorno;

            // Dispatch is by root element name. RetNfseEasy and unrecognized roots return their
            // own text at once and never touch the buffers.
            switch(ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "RetornoEnvioLoteRPS": retProtEnvRps(xmlRetorno); break;
                case "RetornoConsulta": retProtConsulta(xmlRetorno); break;
                case "RetornoCancelamentoNFe": retProtCancNFe(xmlRetorno); break;
                case "RetornoConsultaCNPJ": retProtConsultaCNPJ(xmlRetorno); break;
                case "RetornoInformacoesLote": retProtInformacoesLote(xmlRetorno); break;
                case "RetNfseEasy":
                    RetNfseEasy laRetNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return laRetNfseEasy.MsgErrToStringTxt();
                default:
                    // For an unrecognized root, the returned text carries code -1046 and the
                    // received XML wrapped in a CDATA section.
                    RetNfseEasy lobjRetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return lobjRetNfseEasy.MsgErrToStringTxt();
            }            

            // Buffers are joined by record kind, not by the order in which items appeared in the
            // XML.
            return lineCabecalho + lineAlerta + lineErro + lineChaveNFeRPS + lineDetalhe;
        }
    }
}
