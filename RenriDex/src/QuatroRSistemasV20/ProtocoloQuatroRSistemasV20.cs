/*
 * Turns the XML responses of a municipal NFS-e web service into pipe-separated text records, one
 * record per line. GetProtocolo reads the root element name and sends the XML to the matching ret*
 * method. For two response kinds it first rewrites date elements through XmlDocument. Each ret*
 * method deserializes with LoadObject into the nsQuatroRSistemasV20 classes and branches on the
 * runtime type of the response's Item choice. It then appends "NFSe", "Protocolo", "Cancelamento"
 * or "MensagemRetorno" records. The only shared state is the static csv separator; every method is
 * static and builds its result in local strings.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using log4net;
using SharedUtils;
using RenriDex.FrameWork;
using RenriDex.QuatroRSistemasV20.nsQuatroRSistemasV20;


namespace RenriDex.QuatroRSistemasV20
{
  /// <summary>
  /// Static converters from service response XML to text, reached through GetProtocolo; the class
  /// keeps no per-call state, and Log used below is not declared in this class.
  /// </summary>
  class ProtocoloQuatroRSistemasV20 : ProjetoBase
  {
    /// <summary>
    /// Field separator written after every field, including the last one, so each record ends with
    /// a trailing pipe before the newline, e.g. "MensagemRetorno|E10|text|fix|".
    /// </summary>
    private static string csv = "|";

    #region [METODOS_PRIVADOS]
    /// <summary>
    /// Creates an XmlSerializer for objType and deserializes the whole string; a null or empty
    /// value returns null without parsing, and malformed XML makes XmlSerializer throw an
    /// InvalidOperationException, which reaches the caller.
    /// </summary>
    internal static object LoadObject(string value, Type objType)
    {
      XmlSerializer serializer = new XmlSerializer(objType);
      if (!string.IsNullOrEmpty(value))
      {
        StringReader reader = new StringReader(value);
        return serializer.Deserialize(reader);
      }
      return null;
    }

    /// <summary>
    /// Writes one "MensagemRetorno" record per array element, with the fields Codigo, Mensagem and
    /// Correcao; a null array gives "", and an empty array also gives "".
    /// </summary>
    private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
    {
      string retorno = string.Empty;
      // Empty replacement text, so the Replace chains below delete CR, LF and CRLF and a
      // multi-line message stays on one record line.
      string retQuebraLinha = string.Empty;
      if (tcMsgRet == null) return "";
      foreach (tcMensagemRetorno mensagem in tcMsgRet)
      {
        // A message is written normally when Codigo or Correcao is non-empty, or when Mensagem is
        // non-empty; only when all three are null or empty is the fixed placeholder record
        // written. Example: Codigo "E10" with null Mensagem and Correcao gives
        // "MensagemRetorno|E10|||".
        if (!(string.IsNullOrEmpty(mensagem.Codigo) && string.IsNullOrEmpty(mensagem.Correcao)) || !string.IsNullOrEmpty(mensagem.Mensagem))
        {
          retorno += "MensagemRetorno" + csv + 
                     mensagem.Codigo + csv + 
                     (mensagem.Mensagem != null ? mensagem.Mensagem.Replace("\r\n", retQuebraLinha).Replace("\n", retQuebraLinha).Replace("\r", retQuebraLinha) : string.Empty) + csv +
                     (mensagem.Correcao != null ? mensagem.Correcao.Replace("\r\n", retQuebraLinha).Replace("\n", retQuebraLinha).Replace("\r", retQuebraLinha) : string.Empty) + csv +
                                      System.Environment.NewLine;
        }
        else
        {
          retorno += "MensagemRetorno" + csv + 
                     "<Codigo>Nenhum" + csv + 
                     "<Mensagem>Vazia" + csv +
                     "<Correcao>Vazia...Retorno do Município sem informações." + csv +
                                      System.Environment.NewLine;
        }
      }
      return retorno;
    }

    /// <summary>
    /// Wraps ProcessarMensagemRetorno; a null MensagemRetorno array gives one placeholder record,
    /// while a non-null empty array gives an empty string.
    /// </summary>
    private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
    {
      string retorno = string.Empty;

      if (lmr.MensagemRetorno != null)
      {
        retorno += ProcessarMensagemRetorno(lmr.MensagemRetorno);
      }
      else
      {
        retorno += "MensagemRetorno" + csv + 
                   "<Codigo>Nenhum" + csv + 
                   "<Mensagem>Vazia" + csv +
                   "<Correcao>Vazia...Retorno do Município sem informações." + csv +
                                    System.Environment.NewLine;
      }
      return retorno;
    }

    /// <summary>
    /// Handles the synchronous batch-send response and returns, in this order: an optional
    /// Protocolo line, then at most one NFSe line, then the message or alert records.
    /// </summary>
    private static string retEnviarLoteRpsResposta(string xml)
    {
      string retorno = string.Empty;
      string retUsaErro = string.Empty;
      string retUsaNfse = string.Empty;

      var objRetorno = (EnviarLoteRpsSincronoResposta)LoadObject(xml, typeof(EnviarLoteRpsSincronoResposta));

      string protocolo = objRetorno.Protocolo;
      // DataRecebimento is written only when DataRecebimentoSpecified is set, which is how
      // XmlSerializer marks an optional value-type element; otherwise the field is empty.
      string dataRecebimento = objRetorno.DataRecebimentoSpecified ? objRetorno.DataRecebimento.ToString("yyyy-MM-ddTHH:mm:ss") : "";
      string numeroLote = objRetorno.NumeroLote;

      // Item holds exactly one of three shapes: the issued NFSe with its alerts, per-RPS batch
      // errors, or plain messages; any other type adds nothing.
      if (objRetorno.Item is EnviarLoteRpsSincronoRespostaListaNfse)
      {
        // CompNfse is a single object here, not an array, so this branch writes one NFSe line. Its
        // fields are number, verification code, issue date, then the RPS type, series and number.
        var NfseLote = ((EnviarLoteRpsSincronoRespostaListaNfse)objRetorno.Item).CompNfse;
        retUsaNfse +=
            "NFSe" + csv +
            NfseLote.Nfse.InfNfse.Numero + csv +
            NfseLote.Nfse.InfNfse.CodigoVerificacao + csv +
            ConvertUtils.FormatDate(NfseLote.Nfse.InfNfse.DataEmissao) + csv +
            NfseLote.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
            NfseLote.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
            NfseLote.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
        // A missing cancellation still writes its separator, so the substitution columns that
        // follow keep their positions.
        if (NfseLote.NfseCancelamento != null && NfseLote.NfseCancelamento.Confirmacao != null)
          retUsaNfse += ConvertUtils.FormatDate(NfseLote.NfseCancelamento.Confirmacao.DataHora) + csv;
        else
          retUsaNfse += csv;
        retUsaNfse += NfseLote.Nfse.InfNfse.NfseSubstituida + csv;
        // NfseSubstituidora is written when a substitution exists, otherwise an empty field, which
        // keeps the column count the same for every NFSe line.
        if (NfseLote.NfseSubstituicao != null && NfseLote.NfseSubstituicao.SubstituicaoNfse != null) retUsaNfse += NfseLote.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv; else retUsaNfse += csv;
        retUsaNfse += System.Environment.NewLine;

        // Alerts that come with a successful NFSe are collected with the error records and written
        // after the NFSe line.
        retUsaErro += ProcessarMensagemRetorno(((EnviarLoteRpsSincronoRespostaListaNfse)objRetorno.Item).ListaMensagemAlertaRetorno);

      }
      else if (objRetorno.Item is ListaMensagemRetornoLote)
      {
        // One "MensagemRetornoLote" record per batch error, giving the RPS type, series and number
        // (empty when IdentificacaoRps is absent), then Codigo and Mensagem. The (object) casts
        // give both conditional branches a common type.
        foreach (tcMensagemRetornoLote mensagemRetornoLote in ((ListaMensagemRetornoLote)objRetorno.Item).MensagemRetorno)
        {
          retUsaErro += "MensagemRetornoLote" + csv +
                     (mensagemRetornoLote.IdentificacaoRps != null ? (object)mensagemRetornoLote.IdentificacaoRps.Tipo : string.Empty) + csv +
                     (mensagemRetornoLote.IdentificacaoRps != null ? (object)mensagemRetornoLote.IdentificacaoRps.Serie : string.Empty) + csv +
                     (mensagemRetornoLote.IdentificacaoRps != null ? (object)mensagemRetornoLote.IdentificacaoRps.Numero : string.Empty) + csv +
                     mensagemRetornoLote.Codigo + csv +
                     mensagemRetornoLote.Mensagem + csv + System.Environment.NewLine;
        }
      }
      else if (objRetorno.Item is ListaMensagemRetorno)
      {
        retUsaErro += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objRetorno.Item);
      }

      // The Protocolo line is written when any of the three values is non-empty; null parts
      // concatenate as "". Example: only NumeroLote "15" gives length 2 and the line
      // "Protocolo|15|||".
      if ((protocolo + dataRecebimento + numeroLote).Length > 0)
        retorno +=
          "Protocolo" + csv +
          numeroLote + csv + // Número do Lote
          dataRecebimento + csv + // Data de Recebimento
          protocolo + csv +
          System.Environment.NewLine;

      return retorno + retUsaNfse + retUsaErro;
    }

    /// <summary>
    /// Converts the batch-query response with the same record layouts as the send handler, but
    /// returns the error records before the NFSe lines.
    /// </summary>
    private static string retConsultarLoteRpsResposta(string xml)
    {
      string retUsaNfse = string.Empty;
      string retUsaErro = string.Empty;

      var objRetorno = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

      if (objRetorno.Item is ListaMensagemRetorno)
      {
        retUsaErro += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objRetorno.Item);
      }
      else if (objRetorno.Item is ListaMensagemRetornoLote)
      {
        foreach (tcMensagemRetornoLote mensagemRetornoLote in ((ListaMensagemRetornoLote)objRetorno.Item).MensagemRetorno)
        {
          retUsaErro += "MensagemRetornoLote" + csv +
                     (mensagemRetornoLote.IdentificacaoRps != null ? (object)mensagemRetornoLote.IdentificacaoRps.Tipo : string.Empty) + csv +
                     (mensagemRetornoLote.IdentificacaoRps != null ? (object)mensagemRetornoLote.IdentificacaoRps.Serie : string.Empty) + csv +
                     (mensagemRetornoLote.IdentificacaoRps != null ? (object)mensagemRetornoLote.IdentificacaoRps.Numero : string.Empty) + csv +
                     mensagemRetornoLote.Codigo + csv +
                     mensagemRetornoLote.Mensagem + csv + System.Environment.NewLine;
        }
      }
      else if (objRetorno.Item is ConsultarLoteRpsRespostaListaNfse)
      {
        // CompNfse is an array here, so each note in the batch produces its own NFSe line, in
        // document order.
        foreach (nsQuatroRSistemasV20.tcCompNfse NfseLote in ((ConsultarLoteRpsRespostaListaNfse)objRetorno.Item).CompNfse)
        {
          retUsaNfse +=
              "NFSe" + csv +
              NfseLote.Nfse.InfNfse.Numero + csv +
              NfseLote.Nfse.InfNfse.CodigoVerificacao + csv +
              ConvertUtils.FormatDate(NfseLote.Nfse.InfNfse.DataEmissao) + csv +
              NfseLote.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
              NfseLote.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
              NfseLote.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
          if (NfseLote.NfseCancelamento != null && NfseLote.NfseCancelamento.Confirmacao != null)
            retUsaNfse += ConvertUtils.FormatDate(NfseLote.NfseCancelamento.Confirmacao.DataHora) + csv;
          else
            retUsaNfse += csv;
          retUsaNfse += NfseLote.Nfse.InfNfse.NfseSubstituida + csv;
          if (NfseLote.NfseSubstituicao != null && NfseLote.NfseSubstituicao.SubstituicaoNfse != null) retUsaNfse += NfseLote.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv; else retUsaNfse += csv;
          retUsaNfse += System.Environment.NewLine;
        }
      }
      return retUsaErro + retUsaNfse;
    }

    /// <summary>
    /// Converts the query-by-RPS response: either plain messages or a single tcCompNfse. It uses
    /// the same NFSe line layout as the batch handlers, and any other Item type gives an empty
    /// string.
    /// </summary>
    private static string retConsultarNfseRpsResposta(string xml)
    {
      string retUsaNfse = string.Empty;
      string retUsaErro = string.Empty;

      var objRetorno = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

      if (objRetorno.Item is ListaMensagemRetorno)
      {
        retUsaErro += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objRetorno.Item);
      }

      else if (objRetorno.Item is tcCompNfse)
      {
        tcCompNfse NfseLote = (tcCompNfse)objRetorno.Item;
        retUsaNfse +=
            "NFSe" + csv +
            NfseLote.Nfse.InfNfse.Numero + csv +
            NfseLote.Nfse.InfNfse.CodigoVerificacao + csv +
            ConvertUtils.FormatDate(NfseLote.Nfse.InfNfse.DataEmissao) + csv +
            NfseLote.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
            NfseLote.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
            NfseLote.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
        if (NfseLote.NfseCancelamento != null && NfseLote.NfseCancelamento.Confirmacao != null)
          retUsaNfse += ConvertUtils.FormatDate(NfseLote.NfseCancelamento.Confirmacao.DataHora) + csv;
        else
          retUsaNfse += csv;
        retUsaNfse += NfseLote.Nfse.InfNfse.NfseSubstituida + csv;
        if (NfseLote.NfseSubstituicao != null && NfseLote.NfseSubstituicao.SubstituicaoNfse != null) retUsaNfse += NfseLote.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv; else retUsaNfse += csv;
        retUsaNfse += System.Environment.NewLine;
      }
      return retUsaErro + retUsaNfse;
    }

    /// <summary>
    /// Converts the cancellation response. Anything that is not a message list is cast to
    /// RetCancelamento, and only the first NfseCancelamento entry is written.
    /// </summary>
    private static string retCancelarNfseResposta(string xml)
    {
      string retorno = string.Empty;
      var objRetorno = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

      if (objRetorno.Item is ListaMensagemRetorno)
      {
        retorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objRetorno.Item);
      }
      else
      {

        var NfseCancelada = (RetCancelamento)objRetorno.Item;
        // The "Cancelamento|" literal is the same as "Cancelamento" plus csv. The fields are
        // confirmation date, cancellation code, CPF/CNPJ choice value, municipal registration,
        // NFSe number and municipality code.
        retorno +=
            "Cancelamento|" +
            ConvertUtils.FormatDate(NfseCancelada.NfseCancelamento[0].Confirmacao.DataHora) + csv +
            NfseCancelada.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
            NfseCancelada.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
            NfseCancelada.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
            NfseCancelada.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
            NfseCancelada.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                            System.Environment.NewLine;
      }
      return retorno;
    }

    /// <summary>
    /// Converts the generate-NFSe response. Its NFSe line has a longer layout than the other
    /// handlers: NfseSubstituida comes before the RPS identification, and RPS issue date, Status
    /// and Competencia are added. Cancellation and substitution are written as separate lines.
    /// </summary>
    private static string retGerarNfseResposta(string xml)
    {
      string retorno = string.Empty;
      string retUsaNfse = string.Empty;
      string retUsaErro = string.Empty;

      GerarNfseResposta objRetorno = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));

      if (objRetorno.Item is GerarNfseRespostaListaNfse)
      {
        nsQuatroRSistemasV20.tcCompNfse nfse = ((GerarNfseRespostaListaNfse)objRetorno.Item).CompNfse;
        // With no CompNfse no NFSe lines are written, but the alert list below is still read.
        if (nfse != null)
        {
          retUsaNfse +=
              "NFSe" + csv +
              nfse.Nfse.InfNfse.Numero + csv +
              nfse.Nfse.InfNfse.CodigoVerificacao + csv +
              ConvertUtils.FormatDate(nfse.Nfse.InfNfse.DataEmissao) + csv +
              nfse.Nfse.InfNfse.NfseSubstituida + csv +
              nfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
              nfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
              nfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv +
              ConvertUtils.FormatDate(nfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + csv +
              nfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status + csv +
              ConvertUtils.FormatDate(nfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia) + csv +
                              System.Environment.NewLine;

          // Same Cancelamento layout as retCancelarNfseResposta, written only when the
          // confirmation exists.
          if (nfse.NfseCancelamento != null && nfse.NfseCancelamento.Confirmacao != null)
          {
            retUsaNfse +=
                "Cancelamento" + csv +
                ConvertUtils.FormatDate(nfse.NfseCancelamento.Confirmacao.DataHora) + csv +
                nfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                nfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
                nfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                nfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                nfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                                System.Environment.NewLine;
          }

          // Substitution gets its own "NfseSubstituicao" line here, instead of a column on the
          // NFSe line.
          if (nfse.NfseSubstituicao != null && nfse.NfseSubstituicao.SubstituicaoNfse != null)
            retUsaNfse += "NfseSubstituicao" + csv + nfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv + System.Environment.NewLine;
        }

        var ret = ((GerarNfseRespostaListaNfse)objRetorno.Item).ListaMensagemAlertaRetorno;
        if (ret != null)
        {
          // Alerts are formatted inline, in the same layout as ProcessarMensagemRetorno, but
          // without the placeholder for messages whose fields are all empty.
          foreach (tcMensagemRetorno mensagem in ret) retUsaErro += "MensagemRetorno" + csv + mensagem.Codigo + csv +
                                (mensagem.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv +
                                (mensagem.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv +
                                System.Environment.NewLine;
        }
      }

      // A separate if, not an else, but Item has a single runtime type, so at most one of the two
      // branches adds records.
      if (objRetorno.Item is ListaMensagemRetorno)
      {
        retUsaErro += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objRetorno.Item);
      }

      return retorno + retUsaNfse + retUsaErro;
    }

    /// <summary>
    /// Rewrites the date elements of a GerarNfseResponse before deserialization. The path to
    /// CompNfse is built with the root element's prefix: a root of "ns2:GerarNfseResposta" gives
    /// "ns2:GerarNfseResposta/ns2:ListaNfse/ns2:CompNfse".
    /// </summary>
    private static string CorrigeTagsDataTime(string _xml, string _path)
    {
      XmlDocument xmldoc = new XmlDocument();
      // Whitespace-only text is dropped on load, and the result is taken from InnerXml and
      // trimmed, so the returned XML is compact.
      xmldoc.PreserveWhitespace = false;
      xmldoc.LoadXml(_xml);

      string _prefix = xmldoc.DocumentElement != null ? xmldoc.DocumentElement.Prefix : string.Empty;
      _prefix = string.IsNullOrEmpty(_prefix) ? string.Empty : _prefix + ":";
      string _node = _prefix + "GerarNfseResposta/" + _prefix + "ListaNfse/" + _prefix + "CompNfse";

      XmlNode xmlnode = XmlUtils.FindXmlNode(xmldoc, _node);

      if (xmlnode != null)
      {
        // The invariant culture makes parsing independent of the machine's regional settings, so
        // the same text parses the same way on any server.
        System.Globalization.CultureInfo _usa = System.Globalization.CultureInfo.InvariantCulture;

        // Steps from CompNfse to its first child element and uses that child's prefix. The
        // searches below then run relative to each child of that element.
        xmlnode = xmlnode.FirstChild;


        if (xmlnode != null)
        {
          _prefix = string.IsNullOrEmpty(xmlnode.Prefix) ? string.Empty : xmlnode.Prefix + ":";

          foreach (XmlNode nodes in xmlnode)
          {
            _node = _prefix + "DataEmissao";
            XmlNode Emissao = XmlUtils.FindXmlNode(nodes, _node);
            if (Emissao != null)
            {
              DateTime _data;
              // A parsable value is rewritten with ConvertUtils.FormatDate; an unparsable one is
              // logged with its raw text and replaced with a fixed literal so the element still
              // holds a date.
              if (DateTime.TryParse(Emissao.InnerText, _usa, System.Globalization.DateTimeStyles.None, out _data))
              {
                Emissao.InnerText = ConvertUtils.FormatDate(_data);
              }
              else
              {
                Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}].Gravando 2000-01-01.", Emissao.InnerText));
                Emissao.InnerText = "2001-01-01T00:00:00";
              }
            }

            // The RPS issue date sits under
            // DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps; every step carries the
            // same prefix taken from the first child.
            _node = _prefix + "DeclaracaoPrestacaoServico" + "/" + _prefix + "InfDeclaracaoPrestacaoServico" + "/" + _prefix + "Rps" + "/" + _prefix + "DataEmissao";
            XmlNode RpsEmissao = XmlUtils.FindXmlNode(nodes, _node);
            if (RpsEmissao != null)
            {
              DateTime _data;
              if (DateTime.TryParse(RpsEmissao.InnerText, _usa, System.Globalization.DateTimeStyles.None, out _data))
              {
                RpsEmissao.InnerText = ConvertUtils.FormatDate(_data);
              }
              else
              {
                Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Gravando 2000-01-01", RpsEmissao.InnerText));
                RpsEmissao.InnerText = "2000-01-01";
              }
            }

            // Competencia is one level higher than the RPS date, directly under
            // InfDeclaracaoPrestacaoServico.
            _node = _prefix + "DeclaracaoPrestacaoServico" + "/" + _prefix + "InfDeclaracaoPrestacaoServico" + "/" + _prefix + "Competencia";
            XmlNode Competencia = XmlUtils.FindXmlNode(nodes, _node);
            if (Competencia != null)
            {
              DateTime _data;
              if (DateTime.TryParse(Competencia.InnerText, _usa, System.Globalization.DateTimeStyles.None, out _data))
              {
                Competencia.InnerText = ConvertUtils.FormatDate(_data);
              }
              else
              {
                Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Gravando 2000-01-01", Competencia.InnerText));
                Competencia.InnerText = "2000-01-01";
              }
            }
          }
        }
      }

      _xml = xmldoc.InnerXml.Trim();
      return _xml;
    }

    /// <summary>
    /// Normalizes only the first element named Competencia returned by XmlUtils.GetAllXmlNodes.
    /// With no match the XML is returned compacted but otherwise unchanged.
    /// </summary>
    private static string CorrigeTagsDataTimeCompetencia(string _xml, string _path)
    {
      XmlDocument xmldoc = new XmlDocument();
      xmldoc.PreserveWhitespace = false;
      xmldoc.LoadXml(_xml);

      var results = XmlUtils.GetAllXmlNodes(xmldoc, "Competencia");
      if (results.Count > 0)
      {
        XmlNode node = (XmlNode)results[0];

        System.Globalization.CultureInfo _usa = System.Globalization.CultureInfo.InvariantCulture;

        DateTime _data;
        // Same parse-or-fallback rule as CorrigeTagsDataTime: a value is either reformatted, or
        // logged and replaced.
        if (DateTime.TryParse(node.InnerText, _usa, System.Globalization.DateTimeStyles.None, out _data))
        {
          node.InnerText = ConvertUtils.FormatDate(_data);
        }
        else
        {
          Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido Competencia[{0}].Gravando 2000-01-01.", node.InnerText));
          node.InnerText = "2001-01-01T00:00:00";
        }
      }

      _xml = xmldoc.InnerXml.Trim();
      return _xml;
    }
    #endregion

    #region [METODOS PUBLICOS]
    /// <summary>
    /// Entry point. It dispatches on the root element name returned by
    /// ProcessarLicencaEasy.ObterXmlRoot, and every branch returns text in the pipe-separated
    /// record format.
    /// </summary>
    internal static string GetProtocolo(string xmlRetorno)
    {
      switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
      {
        case "GerarNfseResposta":
          // Dates are normalized before deserialization, only for this response kind and for
          // ConsultarNfseRpsResposta below.
          xmlRetorno = CorrigeTagsDataTime(xmlRetorno, "Nfse");
          return retGerarNfseResposta(xmlRetorno);

        case "EnviarLoteRpsSincronoResposta":
          return retEnviarLoteRpsResposta(xmlRetorno);

        case "ConsultarLoteRpsResposta":
          return retConsultarLoteRpsResposta(xmlRetorno);

        case "ConsultarNfseRpsResposta":
          xmlRetorno = CorrigeTagsDataTimeCompetencia(xmlRetorno, "Nfse");
          return retConsultarNfseRpsResposta(xmlRetorno);

        case "CancelarNfseResposta":
          return retCancelarNfseResposta(xmlRetorno);

        case "RetNfseEasy":
          // A RetNfseEasy root is already an error envelope, so it is deserialized directly and
          // rendered by its own MsgErrToStringTxt.
          var retEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
          return retEasy.MsgErrToStringTxt();

        default:
          // Unknown roots give an error record with code -1046, followed by the received XML
          // wrapped in a CDATA section, so the caller still gets the raw response text.
          var retErro = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
          return retErro.MsgErrToStringTxt();
      }
    }
    #endregion

  }
}
