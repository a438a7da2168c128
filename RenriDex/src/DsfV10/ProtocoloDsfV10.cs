/*
 * Turns a returned XML document into pipe-separated text lines. GetProtocolo clears the shared
 * static buffers, reads the root name, and sends the XML to one of four builders, or to
 * RetNfseEasy. Each builder deserializes the XML through LoadObject and writes a "Protocolo"
 * header line. It adds alert and error lines through ProcessarAlertaErro, then lists its keys or
 * NFSe entries. The builders fill static string fields, so each must run only after GetProtocolo
 * has reset them, and concurrent calls would share the same buffers.
 */
using System;
using System.IO;
using RenriDex.FrameWork;

namespace RenriDex.DsfV10
{
  /// <summary>
  /// Every member is static, so the line buffers below are shared by all callers of the class.
  /// </summary>
  internal class ProtocoloDsfV10 : ProjetoBase
  {
    /// <summary>
    /// Per-call text buffers. AddLineAlerta, AddLineErro and AddLineChaveNfeRps append to them with
    /// +=. Only the reset at the start of GetProtocolo stops lines from an earlier call from
    /// showing up again.
    /// </summary>
    private static string _lineCabecalho = string.Empty;
    private static string _lineAlertas = string.Empty;
    private static string _lineErros = string.Empty;
    private static string _lineChaveNfeRps = string.Empty;
    /// <summary>
    /// Field separator. Every field is written as value plus "|", so each line ends with a trailing
    /// pipe before the newline.
    /// </summary>
    private static string csv = "|";

    /// <summary>
    /// When a member is joined to a string it writes its name, such as "EnvioLoteRps", not its
    /// number. The Description attributes are not read here.
    /// </summary>
    public enum TipoRetorno
    {
      [System.ComponentModel.Description("ConsultaLote")]
      ConsultaLote = 1,
      [System.ComponentModel.Description("EnvioLoteRps")]
      EnvioLoteRps = 2,
      [System.ComponentModel.Description("Cancelamento")]
      Cancelamento = 3,
      [System.ComponentModel.Description("ConsultaSeqRps")]
      ConsultaSeqRps = 4
    }

    /// <summary>
    /// Picks the line prefix in ProcessarAlertaErro: Alerta writes "Alerta|" and any other value
    /// writes "Erro|".
    /// </summary>
    public enum TipoAlertaErro
    {
      [System.ComponentModel.Description("Alerta")]
      Alerta = 1,
      [System.ComponentModel.Description("Erro")]
      Erro = 2
    }

    /// <summary>
    /// Método responsável por converter uma string em objeto
    /// </summary>
    /// <param name="value">string XML</param>
    /// <param name="objType">tipo do Objeto</param>
    /// <returns>object</returns>
    internal static object LoadObject(string value, Type objType)
    {
      System.Xml.Serialization.XmlSerializer serializador = new System.Xml.Serialization.XmlSerializer(objType);
      // For a null or empty string this returns null without reading anything. Otherwise the whole
      // string is deserialized into an instance of objType.
      if (!string.IsNullOrEmpty(value))
      {
        StringReader leitura = new StringReader(value);
        return serializador.Deserialize(leitura);
      }
      else
        return null;
    }

    #region RetornoEnvioLoteRps

    private static string retRetornoEnvioLoteRps(string xml)
    {
      string linha = string.Empty;
      string lineChaveRps = string.Empty;
      nsDsfV10.RetornoEnvioLoteRPS retornoEnvioLoteRps = (nsDsfV10.RetornoEnvioLoteRPS)LoadObject(xml, typeof(nsDsfV10.RetornoEnvioLoteRPS));

      if (retornoEnvioLoteRps.Cabecalho != null)
      {
        // The header always has 13 fields after "Protocolo", padded with empty fields so that each
        // kind of return keeps the same columns. Here the order is type, city, success, batch,
        // sender, date, count, services total, deductions total, three blanks, then Versao in
        // field 13.
        _lineCabecalho = "Protocolo" + csv +
          ProtocoloDsfV10.TipoRetorno.EnvioLoteRps + csv +
          retornoEnvioLoteRps.Cabecalho.CodCidade + csv +
          retornoEnvioLoteRps.Cabecalho.Sucesso + csv +
          retornoEnvioLoteRps.Cabecalho.NumeroLote + csv +
          retornoEnvioLoteRps.Cabecalho.CPFCNPJRemetente + csv +
          retornoEnvioLoteRps.Cabecalho.DataEnvioLote + csv +
          retornoEnvioLoteRps.Cabecalho.QtdNotasProcessadas + csv +
          retornoEnvioLoteRps.Cabecalho.ValorTotalServicos + csv +
          retornoEnvioLoteRps.Cabecalho.ValorTotalDeducoes + csv +
          csv +
          csv +
          csv +
          retornoEnvioLoteRps.Cabecalho.Versao + csv +
          Environment.NewLine;
      }
      // Alerts go to _lineAlertas and errors to _lineErros, so calling them in either order gives
      // the same output.
      ProcessarAlertaErro(retornoEnvioLoteRps.Alertas, TipoAlertaErro.Alerta);
      ProcessarAlertaErro(retornoEnvioLoteRps.Erros, TipoAlertaErro.Erro);

      if (retornoEnvioLoteRps.ChavesNFSeRPS != null)
      {
        string chaveNFe = string.Empty;
        string chaveRPS = string.Empty;
        // Each entry makes one "ChaveNFeRPS|" line. A missing NFe or RPS key leaves only its
        // label, for example "ChaveNFe|ChaveRPS|".
        foreach (nsDsfV10.tpChaveNFeRPS item in retornoEnvioLoteRps.ChavesNFSeRPS)
        {
          chaveNFe = string.Empty;
          chaveRPS = string.Empty;

          if (item.ChaveNFe != null)
          {
            chaveNFe = GetChaveNFe(item.ChaveNFe, csv);
          }
          lineChaveRps = "ChaveNFe" + "|" + chaveNFe;

          if (item.ChaveRPS != null)
          {
            chaveRPS = GetChaveRps(item.ChaveRPS, csv);
          }

          linha = "ChaveRPS" + "|" + chaveRPS;

          // GetChaveNFe ends with a pipe, so the joined text reads
          // "ChaveNFe|insc|num|cod|razao|ChaveRPS|insc|serie|num|data|razao|".
          AddLineChaveNfeRps(lineChaveRps + linha);
        }
      }

      return _lineCabecalho + _lineAlertas + _lineErros + _lineChaveNfeRps;
    }
    #endregion

    #region RetornoConsultaLote
    private static string retRetornoConsultaLote(string xml)
    {
      string linha = string.Empty;
      nsDsfV10.RetornoConsultaLote retornoConsultaLote = (nsDsfV10.RetornoConsultaLote)LoadObject(xml, typeof(nsDsfV10.RetornoConsultaLote));
      if (retornoConsultaLote.Cabecalho != null)
      {
        _lineCabecalho = "Protocolo" + csv +
          ProtocoloDsfV10.TipoRetorno.ConsultaLote + csv +
          retornoConsultaLote.Cabecalho.CodCidade + csv +
          retornoConsultaLote.Cabecalho.Sucesso + csv +
          retornoConsultaLote.Cabecalho.NumeroLote + csv +
          retornoConsultaLote.Cabecalho.CPFCNPJRemetente + csv +
          retornoConsultaLote.Cabecalho.DataEnvioLote + csv +
          retornoConsultaLote.Cabecalho.QtdNotasProcessadas + csv +
          retornoConsultaLote.Cabecalho.ValorTotalServicos + csv +
          retornoConsultaLote.Cabecalho.ValorTotalDeducoes + csv +
          csv +
          csv +
          csv +
          retornoConsultaLote.Cabecalho.Versao + csv +
          Environment.NewLine;
      }
        ProcessarAlertaErro(retornoConsultaLote.Alertas, TipoAlertaErro.Alerta);
        ProcessarAlertaErro(retornoConsultaLote.Erros, TipoAlertaErro.Erro);
      if (retornoConsultaLote.ListaNFSe != null)
      {
        foreach (nsDsfV10.tpConsultaNFSe item in retornoConsultaLote.ListaNFSe)
        {
          // Each NFSe adds one line with 10 fields: six values then four blanks. Two notes give
          // two lines in linha.
          linha += "NFSe" + "|" +
            item.NumeroNFe + csv +
            item.CodigoVerificacao + csv +
            item.DataEmissaoRPS + csv +
            item.TipoRecolhimento + csv +
            item.SerieRPS + csv +
            item.NumeroRPS + csv +  
            csv +
            csv +
            csv +
            csv + 
            Environment.NewLine;
        }
      }

      return _lineCabecalho + _lineAlertas + _lineErros + linha;
    }

    #endregion

    #region RetornoConsultaSeqRps
    private static string retRetornoConsultaSeqRps(string xml)
    {
      nsDsfV10.RetornoConsultaSeqRps retornoConsultaSeqRps = (nsDsfV10.RetornoConsultaSeqRps)LoadObject(xml, typeof(nsDsfV10.RetornoConsultaSeqRps));

      // Fields 10 to 12 of the header, IMPrestador, NroUltimoRps and SeriePrestacao, are used only
      // by this return type. The batch and total columns stay empty.
      _lineCabecalho = "Protocolo" + csv +
        ProtocoloDsfV10.TipoRetorno.ConsultaSeqRps + csv +
        retornoConsultaSeqRps.Cabecalho.CodCid + csv +
        csv +
        csv +
        retornoConsultaSeqRps.Cabecalho.CPFCNPJRemetente + csv +
        csv +
        csv +
        csv +
        csv +
        retornoConsultaSeqRps.Cabecalho.IMPrestador + csv +
        retornoConsultaSeqRps.Cabecalho.NroUltimoRps + csv +
        retornoConsultaSeqRps.Cabecalho.SeriePrestacao + csv +
        retornoConsultaSeqRps.Cabecalho.Versao + csv +
        Environment.NewLine;

      ProcessarAlertaErro(retornoConsultaSeqRps.Alertas, TipoAlertaErro.Alerta);
      ProcessarAlertaErro(retornoConsultaSeqRps.Erros, TipoAlertaErro.Erro);

      return _lineCabecalho + _lineAlertas + _lineErros;
    }
    #endregion

    #region RetornoCancelamentoNFSe
    private static string retRetornoCancelamentoNFSe(string xml)
    {
      string linha = string.Empty;
      nsDsfV10.RetornoCancelamentoNFSe retornoCancelamentoNFSe = (nsDsfV10.RetornoCancelamentoNFSe)LoadObject(xml, typeof(nsDsfV10.RetornoCancelamentoNFSe));

      if (retornoCancelamentoNFSe.Cabecalho != null)
      {
        // Only type, city, success, sender and Versao are filled. The other fields are blank so
        // that Versao stays in field 13.
        _lineCabecalho = "Protocolo" + csv +
          ProtocoloDsfV10.TipoRetorno.Cancelamento + csv +
          retornoCancelamentoNFSe.Cabecalho.CodCidade + csv +
          retornoCancelamentoNFSe.Cabecalho.Sucesso + csv +
          csv +
          retornoCancelamentoNFSe.Cabecalho.CPFCNPJRemetente + csv +
          csv +
          csv +
          csv +
          csv +
          csv +
          csv +
          csv +
          retornoCancelamentoNFSe.Cabecalho.Versao + csv +
          Environment.NewLine;
      }

      ProcessarAlertaErro(retornoCancelamentoNFSe.Alertas, TipoAlertaErro.Alerta);
      ProcessarAlertaErro(retornoCancelamentoNFSe.Erros, TipoAlertaErro.Erro);

      if (retornoCancelamentoNFSe.NotasCanceladas != null)
      {
        foreach (nsDsfV10.tpNotaCancelamentoNFSe item in retornoCancelamentoNFSe.NotasCanceladas)
        {
          // Field 9 holds InscricaoMunicipalPrestador and field 10 holds MotivoCancelamento, after
          // six blanks, so each line has 10 fields like the NFSe lines of a batch query.
          linha += "NFSe" + "|" +
            item.NumeroNota + csv +
            item.CodigoVerificacao + csv +
            csv +
            csv +
            csv +
            csv +
            csv +
            csv +
            item.InscricaoMunicipalPrestador + csv +
            item.MotivoCancelamento + csv +
            Environment.NewLine;
        }
      }

      // Here the cancelled notes come before the alerts and errors. The other builders put their
      // lists after them.
      return _lineCabecalho + linha + _lineAlertas + _lineErros;
    }
    #endregion

    #region Metodos Estaticos
    private static string GetChaveRps(nsDsfV10.tpChaveRPS tp, string csv)
    {
      // Writes five fields, each ending with "|", so the result can be joined directly to a label
      // such as "ChaveRPS|".
      return tp.InscricaoPrestador + csv +
        tp.SerieRPS + csv +
        tp.NumeroRPS + csv +
        tp.DataEmissaoRPS + csv +
        tp.RazaoSocialPrestador + csv;
    }

    private static string GetChaveNFe(nsDsfV10.tpChaveNFe tp, string csv)
    {
      // Writes four fields with a trailing separator, in the same style as GetChaveRps.
      return tp.InscricaoPrestador + csv +
        tp.NumeroNFe + csv +
        tp.CodigoVerificacao + csv +
        tp.RazaoSocialPrestador + csv;
    }

    private static void ProcessarAlertaErro(nsDsfV10.tpEvento[] objAlertaErro, TipoAlertaErro tipo)
    {
      // A missing Alertas or Erros array adds no lines.
      if (objAlertaErro == null)
        return;

      string linha = string.Empty;
      string lineChave = string.Empty;
      string vazio = string.Empty;

      foreach (nsDsfV10.tpEvento item in objAlertaErro)
      {
        lineChave = string.Empty;

        // Line breaks are removed from the description so that each event stays on one text line.
        // For example, "Falha\r\nX" becomes "FalhaX".
        linha = item.Codigo + csv +
          item.Descricao.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) + csv;

        //verifica se existe chaveRPS
        if (item.ChaveRPS != null)
        {
          lineChave = "ChaveRPS" + csv;
          lineChave += GetChaveRps(item.ChaveRPS, csv);
        }

        //verifica chaveNfe
        if (item.ChaveNFe != null)
        {
          // This replaces rather than appends, so when an event has both keys only the NFe key is
          // written.
          lineChave = "ChaveNFe" + csv;
          lineChave += GetChaveNFe(item.ChaveNFe, csv);
        }

        // Any value other than Alerta goes to the error buffer.
        switch (tipo)
        {
          case TipoAlertaErro.Alerta: AddLineAlerta(linha + lineChave); break;
          default: AddLineErro(linha + lineChave); break;
        }
      }
    }
    #endregion

    #region Métodos privados
    private static void AddLineAlerta(string str)
    {
      // Each call adds one whole line, for example "Alerta|code|text|" plus the key fields and a
      // newline.
      _lineAlertas += "Alerta" + "|" + str + Environment.NewLine;
    }

    private static void AddLineErro(string str)
    {
      _lineErros += "Erro" + "|" + str + Environment.NewLine;
    }

    private static void AddLineChaveNfeRps(string str)
    {
      // The prefix marks the lines built in retRetornoEnvioLoteRps from the ChavesNFSeRPS list.
      _lineChaveNfeRps += "ChaveNFeRPS" + "|" + str + Environment.NewLine;
    }
    #endregion

    /// <summary>
    /// Retorna o tipo de protocolo
    /// </summary>
    internal static string GetProtocolo(string xmlRetorno)
    {
      // Clears the shared buffers before any builder runs. If no Cabecalho is present, the header
      // stays empty instead of repeating the previous one.
      _lineCabecalho = string.Empty;
      _lineAlertas = string.Empty;
      _lineErros = string.Empty;
      _lineChaveNfeRps = string.Empty;

        // The string that comes back is matched exactly against the four root names below, and
        // also against "RetNfseEasy".
        string rootXml = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

      switch (rootXml)
      {
        case "RetornoEnvioLoteRPS":
          return retRetornoEnvioLoteRps(xmlRetorno);
        case "RetornoConsultaLote":
          return retRetornoConsultaLote(xmlRetorno);
        case "RetornoConsultaSeqRps":
          return retRetornoConsultaSeqRps(xmlRetorno);
        case "RetornoCancelamentoNFSe":
          return retRetornoCancelamentoNFSe(xmlRetorno);
        // An XML already in RetNfseEasy form is deserialized, and its MsgErrToStringTxt text is
        // returned instead of a header line.
        case "RetNfseEasy":
          RetNfseEasy retNfse = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
          return retNfse.MsgErrToStringTxt();
        // For any other root name, a RetNfseEasy with code -1046 is built, carrying the received
        // XML inside a CDATA section, and its text form is returned.
        default:
          RetNfseEasy RetNfse = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio " + "<![CDATA[" + xmlRetorno + "]]>");
          return RetNfse.MsgErrToStringTxt();
      }
    }

  }
}
