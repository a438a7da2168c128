using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using RenriDex.FrameWork;

namespace RenriDex.GovDigitalV21
{

    internal class ProtocoloGovDigitalV21 : ProjetoBase
    {
        private static string csv = "|";

        internal static object LoadObject(string value, Type objType)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(objType);

            if (!string.IsNullOrEmpty(value))
            {
                StringReader stringReader = new StringReader(value);
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
                {
                    return serializer.Deserialize(xmlReader);
                }
            }
            return null;
        }

        private static string ProcessarMensagemRetorno(nsGovDigitalV21.tcMensagemRetorno[] tcMsgRet)
        {
            string strMensagemRet = string.Empty;
            string strVazio = string.Empty;

            if (tcMsgRet == null)
                return "";

            foreach (var mensagem in tcMsgRet)
            {
                if ((!string.IsNullOrEmpty(mensagem.Codigo) || !string.IsNullOrEmpty(mensagem.Correcao) || !string.IsNullOrEmpty(mensagem.Mensagem)))
                {
                    strMensagemRet += "MensagemRetorno" + csv +
                                        mensagem.Codigo + csv +
                                        (mensagem.Mensagem != null ? mensagem.Mensagem.Replace(Environment.NewLine, strVazio).Replace("\n", strVazio).Replace("\r", strVazio) : string.Empty) + csv +
                                        (mensagem.Correcao != null ? mensagem.Correcao.Replace(Environment.NewLine, strVazio).Replace("\n", strVazio).Replace("\r", strVazio) : string.Empty) + csv + Environment.NewLine;
                }
                else
                {
                    strMensagemRet += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv +
                                       "<Correcao>Vazia...Retorno do Município sem informações.|" +
                                       System.Environment.NewLine;
                }
            }

            return strMensagemRet;
        }

        private static string ProcessarListaMensagemRetorno(nsGovDigitalV21.ListaMensagemRetorno lmr)
        {
            string strMensagemRet = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                strMensagemRet += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                strMensagemRet += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv +
                                   "<Correcao>Vazia...Retorno do Município sem informações.|" +
                                   System.Environment.NewLine;
            }
            return strMensagemRet;
        }

        private static string retEnviarLoteRpsSincronoResposta(string xml)
        {
            string prot = string.Empty;
            string msgRet = string.Empty;
            string nfse = string.Empty;

            XDocument documento = XDocument.Parse(xml);
            XElement raiz = documento.Root;
            XNamespace ns = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");

            prot += "Protocolo" + csv +
                    (raiz.Element(ns + "NumeroLote") != null ? raiz.Element(ns + "NumeroLote").Value : "") + csv +
                    (raiz.Element(ns + "DataRecebimento") != null ? raiz.Element(ns + "DataRecebimento").Value : "") + csv +
                    (raiz.Element(ns + "Protocolo") != null ? raiz.Element(ns + "Protocolo").Value : "") + csv +
                    System.Environment.NewLine;

            XElement listaNfse = raiz.Element(ns + "ListaNfse");
            if (listaNfse != null && listaNfse.HasElements)
            {
                IEnumerable<XElement> compNfseLista = listaNfse.Elements(ns + "CompNfse");
                foreach (XElement compNfse in compNfseLista)
                {
                    XElement infNfse = compNfse.Element(ns + "Nfse").Element(ns + "InfNfse");
                    XElement identificacaoRps = infNfse.Element(ns + "DeclaracaoPrestacaoServico").Element(ns + "InfDeclaracaoPrestacaoServico").Element(ns + "Rps").Element(ns + "IdentificacaoRps");

                    nfse += "NFSe" + csv +
                            infNfse.Element(ns + "Numero").Value + csv +
                            infNfse.Element(ns + "CodigoVerificacao").Value + csv +
                            infNfse.Element(ns + "DataEmissao").Value + csv +
                            identificacaoRps.Element(ns + "Tipo").Value + csv +
                            identificacaoRps.Element(ns + "Serie").Value + csv +
                            identificacaoRps.Element(ns + "Numero").Value + csv;

                    XElement nfseCancelamento = compNfse.Element(ns + "NfseCancelamento");
                    if (nfseCancelamento != null)
                        nfse += nfseCancelamento.Element(ns + "Confirmacao").Element(ns + "DataHora").Value + csv;
                    else
                        nfse += csv;

                    nfse += (infNfse.Element(ns + "NfseSubstituida") != null ? infNfse.Element(ns + "NfseSubstituida").Value : "") + csv;

                    XElement nfseSubstituicao = compNfse.Element(ns + "NfseSubstituicao");
                    if (nfseSubstituicao != null)
                        nfse += nfseSubstituicao.Element(ns + "SubstituicaoNfse").Element(ns + "NfseSubstituidora").Value + csv;
                    else
                        nfse += csv;

                    nfse += System.Environment.NewLine;
                }

                IEnumerable<XElement> mensagens = listaNfse.Elements(ns + "MensagemRetorno");
                foreach (XElement mensagem in mensagens)
                {
                    msgRet += "MensagemRetorno" + csv +
                              mensagem.Element(ns + "Codigo").Value + csv +
                              mensagem.Element(ns + "Mensagem").Value + csv +
                              (mensagem.Element(ns + "Correcao") != null ? mensagem.Element(ns + "Correcao").Value : "") + csv +
                              System.Environment.NewLine;
                }
            }

            XElement listaMensagemRetornoLote = raiz.Element(ns + "ListaMensagemRetornoLote");
            if (listaMensagemRetornoLote != null && listaMensagemRetornoLote.HasElements)
            {
                IEnumerable<XElement> mensagensLote = listaMensagemRetornoLote.Elements(ns + "MensagemRetorno");
                foreach (XElement mensagem in mensagensLote)
                {
                    XElement identificacaoRps = mensagem.Element(ns + "IdentificacaoRps");
                    msgRet += "MensagemRetornoLote" + csv +
                              identificacaoRps.Element(ns + "Tipo").Value + csv +
                              identificacaoRps.Element(ns + "Serie").Value + csv +
                              identificacaoRps.Element(ns + "Numero").Value + csv +
                              mensagem.Element(ns + "Codigo").Value + csv +
                              mensagem.Element(ns + "Mensagem").Value + csv +
                              System.Environment.NewLine;
                }
            }

            XElement listaMensagemRetorno = raiz.Element(ns + "ListaMensagemRetorno");
            if (listaMensagemRetorno != null && listaMensagemRetorno.HasElements)
            {
                IEnumerable<XElement> mensagens = listaMensagemRetorno.Elements(ns + "MensagemRetorno");
                foreach (XElement mensagem in mensagens)
                {
                    msgRet += "MensagemRetorno" + csv +
                              mensagem.Element(ns + "Codigo").Value + csv +
                              mensagem.Element(ns + "Mensagem").Value + csv +
                              (mensagem.Element(ns + "Correcao") != null ? mensagem.Element(ns + "Correcao").Value : "") + csv +
                              System.Environment.NewLine;
                }
            }

            return prot + nfse + msgRet;
        }

        private static string retConsultarLoteRpsResposta(string xml)
        {
            string nfse = string.Empty;
            string msgRet = string.Empty;
            string situacao = string.Empty;

            var ret = (nsGovDigitalV21.ConsultarLoteRpsResposta)LoadObject(xml, typeof(nsGovDigitalV21.ConsultarLoteRpsResposta));

            switch (ret.Situacao.ToString())
            {
                case "1":
                    situacao += "Situacao||1|Não Recebido" + csv + System.Environment.NewLine;
                    break;
                case "2":
                    situacao += "Situacao||2|Não Processado" + csv + System.Environment.NewLine;
                    break;
                case "3":
                    situacao += "Situacao||3|Processado com Erro" + csv + System.Environment.NewLine;
                    break;
                case "4":
                    situacao += "Situacao||4|Processado com Sucesso" + csv + System.Environment.NewLine;
                    break;
            }

            if (ret.Item is nsGovDigitalV21.ListaMensagemRetorno)
            {
                msgRet += ProcessarListaMensagemRetorno((nsGovDigitalV21.ListaMensagemRetorno)ret.Item);
            }
            else if (ret.Item is nsGovDigitalV21.ListaMensagemRetornoLote)
            {
                foreach (var mensagem in ((nsGovDigitalV21.ListaMensagemRetornoLote)ret.Item).MensagemRetorno)
                {
                    msgRet += "MensagemRetornoLote" + csv +
                              (mensagem.IdentificacaoRps != null ? (object)mensagem.IdentificacaoRps.Tipo : string.Empty) + csv +
                              (mensagem.IdentificacaoRps != null ? (object)mensagem.IdentificacaoRps.Serie : string.Empty) + csv +
                              (mensagem.IdentificacaoRps != null ? (object)mensagem.IdentificacaoRps.Numero : string.Empty) + csv +
                              mensagem.Codigo + csv +
                              mensagem.Mensagem + csv +
                              System.Environment.NewLine;
                }
            }
            else if (ret.Item is nsGovDigitalV21.ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (var compNfse in ((nsGovDigitalV21.ConsultarLoteRpsRespostaListaNfse)ret.Item).CompNfse)
                {
                    var infNfse = compNfse.Nfse.InfNfse;
                    var identificacaoRps = infNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;

                    nfse += "NFSe" + csv +
                            infNfse.Numero + csv +
                            infNfse.CodigoVerificacao + csv +
                            SharedUtils.ConvertUtils.FormatDate(infNfse.DataEmissao) + csv +
                            identificacaoRps.Tipo + csv +
                            identificacaoRps.Serie + csv +
                            identificacaoRps.Numero + csv;

                    if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.Confirmacao != null)
                        nfse += SharedUtils.ConvertUtils.FormatDate(compNfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                    else
                        nfse += csv;

                    nfse += infNfse.NfseSubstituida + csv;

                    if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                        nfse += compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        nfse += csv;

                    nfse += System.Environment.NewLine;
                }
            }

            return situacao + msgRet + nfse;
        }

        private static string retConsultarNfseRpsResposta(string xml)
        {
            string nfse = string.Empty;
            string msgRet = string.Empty;

            var ret = (nsGovDigitalV21.ConsultarNfseRpsResposta)LoadObject(xml, typeof(nsGovDigitalV21.ConsultarNfseRpsResposta));

            if (ret.Item is nsGovDigitalV21.ListaMensagemRetorno)
            {
                msgRet += ProcessarListaMensagemRetorno((nsGovDigitalV21.ListaMensagemRetorno)ret.Item);
            }
            else if (ret.Item is nsGovDigitalV21.tcCompNfse)
            {
                var compNfse = (nsGovDigitalV21.tcCompNfse)ret.Item;
                var infNfse = compNfse.Nfse.InfNfse;
                var identificacaoRps = infNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;

                nfse += "NFSe" + csv +
                        infNfse.Numero + csv +
                        infNfse.CodigoVerificacao + csv +
                        SharedUtils.ConvertUtils.FormatDate(infNfse.DataEmissao) + csv +
                        identificacaoRps.Tipo + csv +
                        identificacaoRps.Serie + csv +
                        identificacaoRps.Numero + csv;

                if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.Confirmacao != null)
                    nfse += SharedUtils.ConvertUtils.FormatDate(compNfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                else
                    nfse += csv;

                nfse += infNfse.NfseSubstituida + csv;

                if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    nfse += compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    nfse += csv;

                nfse += System.Environment.NewLine;
            }

            return msgRet + nfse;
        }

        private static string retCancelarNfseResposta(string xml)
        {
            string prot = string.Empty;

            var ret = (nsGovDigitalV21.CancelarNfseResposta)LoadObject(xml, typeof(nsGovDigitalV21.CancelarNfseResposta));

            var listaMensagemRetorno = ret.Item as nsGovDigitalV21.ListaMensagemRetorno;
            if (listaMensagemRetorno != null)
            {
                prot += ProcessarListaMensagemRetorno(listaMensagemRetorno);
            }
            else
            {
                var retCancelamento = (nsGovDigitalV21.tcRetCancelamento)ret.Item;
                var confirmacao = retCancelamento.NfseCancelamento.Confirmacao;
                var infPedido = confirmacao.Pedido.InfPedidoCancelamento;

                prot += "Cancelamento" + csv +
                        SharedUtils.ConvertUtils.FormatDate(confirmacao.DataHora) + csv +
                        infPedido.CodigoCancelamento + csv +
                        infPedido.IdentificacaoNfse.CpfCnpj.Item + csv +
                        infPedido.IdentificacaoNfse.InscricaoMunicipal + csv +
                        infPedido.IdentificacaoNfse.Numero + csv +
                        infPedido.IdentificacaoNfse.CodigoMunicipio + csv +
                        System.Environment.NewLine;
            }

            return prot;
        }

        private static string retGerarNfseResposta(string xml)
        {
            string prot = string.Empty;
            string outros = string.Empty;
            string msgRet = string.Empty;

            var ret = (nsGovDigitalV21.GerarNfseResposta)LoadObject(xml, typeof(nsGovDigitalV21.GerarNfseResposta));

            if (ret.Item is nsGovDigitalV21.GerarNfseRespostaListaNfse)
            {
                var listaNfse = (nsGovDigitalV21.GerarNfseRespostaListaNfse)ret.Item;
                var compNfse = listaNfse.CompNfse;

                if (compNfse != null)
                {
                    var infNfse = compNfse.Nfse.InfNfse;
                    var infDeclaracao = infNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
                    var identificacaoRps = infDeclaracao.Rps.IdentificacaoRps;

                    prot += "NFSe" + csv +
                            infNfse.Numero + csv +
                            infNfse.CodigoVerificacao + csv +
                            infNfse.DataEmissao.ToString("s") + csv +
                            infNfse.NfseSubstituida + csv +
                            identificacaoRps.Tipo + csv +
                            identificacaoRps.Serie + csv +
                            identificacaoRps.Numero + csv +
                            SharedUtils.ConvertUtils.FormatDate(infDeclaracao.Rps.DataEmissao) + csv +
                            infDeclaracao.Rps.Status + csv +
                            SharedUtils.ConvertUtils.FormatDate(infDeclaracao.Competencia) + csv +
                            System.Environment.NewLine;

                    if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.Confirmacao != null)
                    {
                        var confirmacao = compNfse.NfseCancelamento.Confirmacao;
                        var infPedido = confirmacao.Pedido.InfPedidoCancelamento;

                        prot += "Cancelamento" + csv +
                                SharedUtils.ConvertUtils.FormatDate(confirmacao.DataHora) + csv +
                                infPedido.CodigoCancelamento + csv +
                                infPedido.IdentificacaoNfse.CpfCnpj.Item + csv +
                                infPedido.IdentificacaoNfse.InscricaoMunicipal + csv +
                                infPedido.IdentificacaoNfse.Numero + csv +
                                infPedido.IdentificacaoNfse.CodigoMunicipio + csv +
                                System.Environment.NewLine;
                    }

                    if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    {
                        prot += "NfseSubstituicao" + csv + compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv + System.Environment.NewLine;
                    }
                }

                var alertas = listaNfse.ListaMensagemAlertaRetorno;
                if (alertas != null)
                {
                    foreach (var alerta in alertas)
                        outros += "MensagemRetorno" + csv + alerta.Codigo + csv
                                + (alerta.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv
                                + (alerta.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv + System.Environment.NewLine;
                }
            }

            if (ret.Item is nsGovDigitalV21.ListaMensagemRetorno)
            {
                msgRet += ProcessarListaMensagemRetorno((nsGovDigitalV21.ListaMensagemRetorno)ret.Item);
            }

            return prot + outros + msgRet;
        }

        internal static string GetProtocolo(string xmlRetorno)
        {
            switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "GerarNfseResposta":
                    return retGerarNfseResposta(xmlRetorno);
                case "EnviarLoteRpsSincronoResposta":
                    return retEnviarLoteRpsSincronoResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);
                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);
                case "RetNfseEasy":
                    RetNfseEasy retNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retNfseEasy.MsgErrToStringTxt();
                default:
                    RetNfseEasy retErrFim = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                         " Retornando Xml recebido do municipio <![CDATA["+xmlRetorno+"]]>");

                    return retErrFim.MsgErrToStringTxt();

            }
        }
    }
}

namespace RenriDex.GovBRV104
{

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class tcNfse
    {

        private tcInfNfse infNfseField;

        private SignatureType[] signatureField;

        /// <remarks/>
        public tcInfNfse InfNfse
        {
            get
            {
                return this.infNfseField;
            }
            set
            {
                this.infNfseField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public SignatureType[] Signature
        {
            get
            {
                return this.signatureField;
            }
            set
            {
                this.signatureField = value;
            }
        }
    }

}
