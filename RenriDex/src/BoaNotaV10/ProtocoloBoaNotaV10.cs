/*
 * Turns the XML replies of an NFS-e web service into pipe-separated text lines. GetProtocolo reads
 * the root element name and hands the XML to one reader per reply type. Each reader deserializes
 * the XML through LoadObject into the matching wsBoaNotaV10 type and builds records whose fields
 * are joined by csv, each record ending with a trailing separator and a newline. The shared
 * ProcessarMensagemRetorno turns each reader's list of returned messages into MensagemRetorno
 * lines, and each reader decides whether those lines come before or after its own records. Roots
 * that are not handled produce an error reply carrying the received XML.
 */
using System.IO;
using System.Xml.Serialization;
using RenriDex.wsBoaNotaV10;
using SharedUtils;

namespace RenriDex.BoaNotaV10
{
    internal class ProtocoloBoaNotaV10 : ProjetoBase
    {
        /// <summary>
        /// Field separator for every output record; records also end with it, so a record has one
        /// more separator than it has fields.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Returns null for a null or empty string; otherwise it deserializes the whole text as
        /// objType. XmlSerializer throws InvalidOperationException when the text does not match
        /// that type, and nothing here catches it, so the exception reaches GetProtocolo's caller.
        /// </summary>
        public static object LoadObject(string value, System.Type objType)
        {
            var objXmlSerializer = new XmlSerializer(objType);
            if (string.IsNullOrEmpty(value)) return null;
            var reader = new StringReader(value);
            return objXmlSerializer.Deserialize(reader);
        }
      
        /// <summary>
        /// Builds one line per returned message, or a single placeholder line when the array is
        /// null; an empty array yields no lines at all.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
           var sRet = string.Empty;
           var vazio = string.Empty;
           if(tcMsgRet != null)
           {
               foreach(MensagemRetorno Msg in tcMsgRet)
               {     

                   // A message is written when it has a code, a correction or message text. For
                   // example, Codigo E160 with null Mensagem and Correcao prints
                   // MensagemRetorno|E160|||. Only when all three are empty does the placeholder
                   // line take its place, once per such entry.
                   if ((!(string.IsNullOrEmpty(Msg.Codigo) && string.IsNullOrEmpty(Msg.Correcao))) ||
                       (!string.IsNullOrEmpty(Msg.Mensagem)))
                   {
                       // Line breaks are stripped from the message and the correction so each
                       // message stays on one output line; Codigo is written as received.
                       sRet += "MensagemRetorno|" + Msg.Codigo + csv +
                               (Msg.Mensagem ?? vazio).Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) + csv +
                               (Msg.Correcao != null ? Msg.Correcao.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : vazio) + csv +
                               System.Environment.NewLine;
                   }
                   else
                   {
                       sRet += "MensagemRetorno|<Codigo>"+"Nenhum" + "|<Mensagem>" + "Vazia"+ "|<Correcao>" + "Vazia" + "...Retorno do Município sem informações." + "|" + System.Environment.NewLine;
                   }

               }
           }
           else
           {
              sRet += "MensagemRetorno|<Codigo>" + "Nenhum" + "|<Mensagem>" + "Vazia" + "|<Correcao>" + "Vazia" + "...Retorno do Município sem informações." + "|" + System.Environment.NewLine;
           }

           return sRet;

        }
     
        private static string retEnviarLoteRpsResposta(string xml)
        {
            var sRet = string.Empty;
            string msgRet = string.Empty;

            // Only this reader passes the text through FormatarUtils.TrocarUTF16_UTF8 before
            // deserializing; the other readers hand the raw text to LoadObject.
            xml = FormatarUtils.TrocarUTF16_UTF8(xml);
            var EnviarLoteRpsResposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

            var Protocolo = string.Empty;
            var DataRecebimento = string.Empty;
            string NumeroLote= string.Empty;

           
              Protocolo = EnviarLoteRpsResposta.Protocolo;
            
              // DataRecebimento is nullable; when it is absent the date field stays empty.
              if (EnviarLoteRpsResposta.DataRecebimento != null)
                   DataRecebimento = ConvertUtils.FormatDate((System.DateTime)EnviarLoteRpsResposta.DataRecebimento);
            
              NumeroLote = EnviarLoteRpsResposta.NumeroLote.ToString();
                
                msgRet += ProcessarMensagemRetorno(EnviarLoteRpsResposta.ListaMensagemRetorno);
     

            // The Protocolo line is written when any of the three values is non-empty. Its fields
            // are in the order lote, date, protocol, and it always precedes the message lines.
            if ((Protocolo + DataRecebimento + NumeroLote).Length > 0)
                sRet += "Protocolo" + "|" + NumeroLote + csv + DataRecebimento + csv + Protocolo + csv + System.Environment.NewLine;

             
            return sRet + msgRet;
        }

        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            var sRet = string.Empty;

            var msgRet = string.Empty;
            var campos = "Situacao" + "|";

            string Situacao = string.Empty;

            var ConsultarSituacaoLoteRpsResposta = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));
            //&<Situacao><1><Não Recebido><2><Não Processado><3><Processado com Erro><4><Processado com Sucesso>
        

            if (ConsultarSituacaoLoteRpsResposta != null)
            {
                // Only the codes 1 to 4 fill Situacao. Any other value leaves it empty, and the
                // return below then drops both the header and the status line.
                switch (ConsultarSituacaoLoteRpsResposta.Situacao.ToString())
                {   
                    case "1":
                        Situacao += "1|Não Recebido" + csv;
                        break;
                    case "2":
                        Situacao += "2|Não Processado" + csv;
                        break;
                    case "3":
                        Situacao += "3|Processado com Erro" + csv;
                        break;
                    case "4":
                        Situacao += "4|Processado com Sucesso" + csv;
                        break;
                }

                sRet = Situacao + System.Environment.NewLine;

                // A batch number whose text is empty becomes a single space, keeping the field
                // count fixed. With lote 12 and code 4 the result begins Situacao|12|4|Processado
                // com Sucesso|.
                campos += (!string.IsNullOrEmpty(ConsultarSituacaoLoteRpsResposta.NumeroLote.ToString())) ? ConsultarSituacaoLoteRpsResposta.NumeroLote + csv : " " + csv;

                msgRet += ProcessarMensagemRetorno(ConsultarSituacaoLoteRpsResposta.ListaMensagemRetorno);

            }

       
            // The header "Situacao|" comes first, followed by the batch number field, then the
            // status line and then the messages. A reply with no status, such as an error reply,
            // gives the message lines alone.
            return (Situacao.Length > 0 ? campos + sRet : string.Empty) + msgRet;

        }

        private static string retConsultarLoteRpsResposta(string xml)
        {
            //ConsultarLoteRpsResposta
            string sRet = string.Empty;
            string msgRet = string.Empty;


            var ConsultarLoteRpsResposta = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            // Here the message lines come first and the NFSe lines follow, the reverse of the
            // order used for the send reply.
            msgRet += ProcessarMensagemRetorno(ConsultarLoteRpsResposta.ListaMensagemRetorno);

            if (ConsultarLoteRpsResposta.ListaNfse != null)
            {
                foreach (tcCompNfse nfse in ConsultarLoteRpsResposta.ListaNfse.CompNfse)
                {
                    // Each NFSe line has nine fields after the NFSe tag: number, verification
                    // code, issue date, RPS type, series and number, cancellation date, replaced
                    // note and replacing note. Absent cancellation or substitution data leave an
                    // empty field so the columns stay aligned.
                    sRet += "NFSe" + csv + nfse.Nfse.InfNfse.Numero + csv + nfse.Nfse.InfNfse.CodigoVerificacao + csv +
                            ConvertUtils.FormatDate(nfse.Nfse.InfNfse.DataEmissao) + csv +
                            nfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + nfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                            nfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                    if ((nfse.NfseCancelamento != null) && (nfse.NfseCancelamento.Confirmacao != null))
                        sRet += ConvertUtils.FormatDate(nfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                    else
                        sRet += csv;
                    sRet += nfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if ((nfse.NfseSubstituicao != null) && (nfse.NfseSubstituicao.SubstituicaoNfse != null))
                        sRet += nfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        sRet += csv;
                    sRet += System.Environment.NewLine;
                }
            }


            return msgRet + sRet;
        }

        private static string retCancelarNfseResposta(string xml)
        {
            //CancelarNfseResposta
            var sRet = string.Empty;

            var CancelarNfseResposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            sRet += ProcessarMensagemRetorno(CancelarNfseResposta.ListaMensagemRetorno);

            var Cancelamento = CancelarNfseResposta.Cancelamento;
            // The cancellation line is written only when a confirmation is present; otherwise just
            // the message lines are returned.
            if ((Cancelamento != null) && (Cancelamento.Confirmacao != null))
                sRet += "Cancelamento|" + ConvertUtils.FormatDate(Cancelamento.Confirmacao.DataHoraCancelamento) + csv +
                        Cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                        Cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv +
                        Cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                        Cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                        Cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                         System.Environment.NewLine;

            return sRet;
        }

        private static string retConsultarNfseRpsResposta(string xml)
        {
            //ConsultarNfseRpsResposta
            string sRet = string.Empty;
            string msgRet = string.Empty;

            var ConsultarNfseRpsResposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            sRet += ProcessarMensagemRetorno(ConsultarNfseRpsResposta.ListaMensagemRetorno);

            var nfse = ConsultarNfseRpsResposta.CompNfse;
            // Without a CompNfse the result is message lines only. Otherwise one NFSe line follows
            // them, in the same nine-field layout as in retConsultarLoteRpsResposta.
            if (nfse == null)
                return sRet;
            msgRet += "NFSe" + csv + nfse.Nfse.InfNfse.Numero +
                                csv + nfse.Nfse.InfNfse.CodigoVerificacao +
                                csv + ConvertUtils.FormatDate(nfse.Nfse.InfNfse.DataEmissao) +
                                csv + nfse.Nfse.InfNfse.IdentificacaoRps.Tipo +
                                csv + nfse.Nfse.InfNfse.IdentificacaoRps.Serie +
                                csv + nfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
            if ((nfse.NfseCancelamento != null) && (nfse.NfseCancelamento.Confirmacao != null))
                msgRet += ConvertUtils.FormatDate(nfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
            else
                msgRet += csv;
            msgRet += nfse.Nfse.InfNfse.NfseSubstituida + csv;
            if ((nfse.NfseSubstituicao != null) && (nfse.NfseSubstituicao.SubstituicaoNfse != null))
                msgRet += nfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
            else
                msgRet += csv;
            msgRet += System.Environment.NewLine;
            

            return sRet + msgRet;
        }

        internal static string GetProtocolo(string xmlRetorno)
        {
            // Chooses the reader by the root element name returned by ObterXmlRoot; the names are
            // matched exactly, including case.
            switch (RenriDex.FrameWork.ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "EnviarLoteRpsResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);

                case "ConsultarSituacaoLoteRpsResposta":
                    return retConsultarSituacaoLoteRpsResposta(xmlRetorno);

                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);

                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);

                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);

                // A reply of the framework's own RetNfseEasy type is deserialized as such, and its
                // error text is returned through MsgErrToStringTxt.
                case "RetNfseEasy":
                    var retRetNfseEasy = (RenriDex.FrameWork.RetNfseEasy)LoadObject(xmlRetorno, typeof(RenriDex.FrameWork.RetNfseEasy));
                    return retRetNfseEasy.MsgErrToStringTxt();
                default:
                    // Any other root yields an error reply with code -1046 whose second part
                    // embeds the received XML inside a CDATA section, so the caller still gets the
                    // original text.
                    var retRetNfseEasy1 = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1046|" + "Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. " + "|", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return retRetNfseEasy1.MsgErrToStringTxt();
            }
        }
    }
}
