/*
 * Turns the XML replies of a municipal service-invoice web service into pipe-separated text lines.
 * GetProtocolo reads the root element name and hands the XML to one ret method per reply type.
 * Each of those deserializes the XML through LoadObject into its generated class and walks the
 * choice items to build lines such as Protocolo, Situacao, NFSe, Cancelamento and MensagemRetorno.
 * The ProcessarListaMensagemRetorno overloads and ProcessarMensagemRetorno render the message
 * lists that several replies share. All methods are static and share only the csv separator field.
 */
using System;
using System.Collections.Generic;
using SharedUtils;
using RenriDex.FrameWork;
using RenriDex.nsISSnetV10;

namespace RenriDex.ISSnetV10
{
	class ProtocoloISSnetV10 : ProjetoBase
	{
		#region LoadObject
		/// <summary>
		/// Deserializes value into objType. A null or empty value returns null without reading
		/// anything, so callers get null rather than an exception for an empty reply.
		/// </summary>
		internal static object LoadObject(string value, Type objType)
		{
			System.Xml.Serialization.XmlSerializer xmlSer = new System.Xml.Serialization.XmlSerializer(objType);
			if (!string.IsNullOrEmpty(value))
			{
				System.IO.StringReader reader = new System.IO.StringReader(value);
				System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
				// With Prohibit, a DOCTYPE in the input raises an XmlException. With a null
				// resolver, no external resource is fetched while reading.
				settings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
				settings.XmlResolver = null;
				using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(reader, settings))
				{
					return xmlSer.Deserialize(xmlReader);
				}
			}
			return null;

		}
		#endregion

		#region Processa os lotes de mensagens
		/// <summary>
		/// Writes one MensagemRetorno line per message, as Codigo, Mensagem and Correcao. For
		/// example, Codigo "E10", Mensagem "a\r\nb" and a null Correcao give
		/// "MensagemRetorno|E10|ab||".
		/// </summary>
		private static string ProcessarMensagemRetorno(IEnumerable<tcMensagemRetorno> tcMsgRet)
		{
			const string crLf = "\r\n";
			const string lf = "\n";
			const string cr = "\r";

			string output = string.Empty;
			string empty = string.Empty;

			foreach (tcMensagemRetorno tcMr in tcMsgRet)
			{
				// CR and LF are removed from Mensagem and Correcao so each message stays on one
				// output line. A message whose three fields are all empty becomes a fixed
				// placeholder line instead.
				if ((!string.IsNullOrEmpty(tcMr.Codigo) || !string.IsNullOrEmpty(tcMr.Correcao) || !string.IsNullOrEmpty(tcMr.Mensagem)))
					output += "MensagemRetorno|" + tcMr.Codigo + csv + tcMr.Mensagem.Replace(crLf, empty).Replace(lf, empty).Replace(cr, empty) + csv + (tcMr.Correcao != null ? tcMr.Correcao.Replace(crLf, empty).Replace(lf, empty).Replace(cr, empty) : string.Empty) + csv + Environment.NewLine;
				else
					output += "MensagemRetorno|" + "<Codigo>Nenhum|" + "<Mensagem>Vazia|" + "<Correcao>Vazia..." + "Retorno do Município sem informações.|" + Environment.NewLine;
			}
			return output;

		}

		/// <summary>
		/// The four overloads share one body because each reply's generated list class is a
		/// separate type with its own MensagemRetorno. A null list yields the placeholder line, so
		/// the caller never gets empty text for a present list element.
		/// </summary>
		private static string ProcessarListaMensagemRetorno(CancelarNfseRespostaListaMensagemRetorno lmr)
		{
			string output = string.Empty;

			if (lmr.MensagemRetorno == null)
			{
				output += "MensagemRetorno|" + "<Codigo>Nenhum|" + "<Mensagem>Vazia|" + "<Correcao>Vazia..." + "Retorno do Município sem informações.|" + Environment.NewLine;
			}
			else
				output += ProcessarMensagemRetorno(lmr.MensagemRetorno);

			return output;

		}

		private static string ProcessarListaMensagemRetorno(ConsultarSituacaoLoteRpsRespostaListaMensagemRetorno lmr)
		{
			string output = string.Empty;

			if (lmr.MensagemRetorno == null)
			{
				output += "MensagemRetorno|" + "<Codigo>Nenhum|" + "<Mensagem>Vazia|" + "<Correcao>Vazia..." + "Retorno do Município sem informações.|" + Environment.NewLine;
			}
			else
				output += ProcessarMensagemRetorno(lmr.MensagemRetorno);

			return output;
		}

		private static string ProcessarListaMensagemRetorno(EnviarLoteRpsRespostaListaMensagemRetorno lmr)
		{
			string output = string.Empty;

			if (lmr.MensagemRetorno == null)
			{
				output += "MensagemRetorno|" + "<Codigo>Nenhum|" + "<Mensagem>Vazia|" + "<Correcao>Vazia..." + "Retorno do Município sem informações.|" + Environment.NewLine;
			}
			else
				output += ProcessarMensagemRetorno(lmr.MensagemRetorno);

			return output;

		}

		private static string ProcessarListaMensagemRetorno(ConsultarNfseRpsRespostaListaMensagemRetorno lmr)
		{
			string output = string.Empty;

			if (lmr.MensagemRetorno == null)
			{
				output += "MensagemRetorno|" + "<Codigo>Nenhum|" + "<Mensagem>Vazia|" + "<Correcao>Vazia..." + "Retorno do Município sem informações.|" + Environment.NewLine;
			}
			else
				output += ProcessarMensagemRetorno(lmr.MensagemRetorno);

			return output;

		}
		#endregion


		/// <summary>
		/// Builds an optional Protocolo line followed by any message lines. The fields are always
		/// NumeroLote, DataRecebimento and Protocolo, in that order, whatever order the XML uses.
		/// </summary>
		private static string retEnviarLoteRpsResposta(string xml)
		{

			string listaMensagens = String.Empty;
			string linhaProtocolo = String.Empty;
			string protocolo = String.Empty;
			string dataRecebimento = String.Empty;
			string NumeroLote = String.Empty;

			EnviarLoteRpsResposta EnviarLoteRpsResp = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

			// Items and ItemsElementName are parallel arrays from the serializer's choice mapping.
			// The name at index i tells which element Items[i] came from, which is needed because
			// NumeroLote and Protocolo both arrive as strings.
			for (int i = 0; i < EnviarLoteRpsResp.Items.Length; i++)
				switch (EnviarLoteRpsResp.ItemsElementName[i])
				{

					case ItemsChoiceType3.Protocolo:
						protocolo = (string)EnviarLoteRpsResp.Items[i];
						break;
					case ItemsChoiceType3.DataRecebimento:
                        dataRecebimento = ConvertUtils.FormatDate((DateTime)EnviarLoteRpsResp.Items[i]);
						break;
					case ItemsChoiceType3.NumeroLote:
						NumeroLote = (string)EnviarLoteRpsResp.Items[i];
						break;
					case ItemsChoiceType3.ListaMensagemRetorno:
						listaMensagens += ProcessarListaMensagemRetorno((EnviarLoteRpsRespostaListaMensagemRetorno)EnviarLoteRpsResp.Items[i]);
						break;
				}

			// The line is written only when at least one of the three values is non-empty. For
			// example, lote "12" alone gives "Protocolo|12|||".
			if ((protocolo + dataRecebimento + NumeroLote).Length > 0)
				linhaProtocolo += "Protocolo|" + NumeroLote + csv + dataRecebimento + csv + protocolo + csv + Environment.NewLine;

			return String.Concat(linhaProtocolo, listaMensagens);
		}

		/// <summary>
		/// Builds a Situacao line from the string items and the situation code, then appends any
		/// message lines.
		/// </summary>
		private static string retConsultarSituacaoLoteRpsResposta(string xml)
		{
			string outString = string.Empty;
			string linhaSituacao = "Situacao|";
			string tmpListaMsg = string.Empty;
			string tmpSitLote = string.Empty;

			ConsultarSituacaoLoteRpsResposta ConsultarSituacaoLoteRpsResp = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));
			// Items are told apart by runtime type: strings, an sbyte situation code, or the
			// message list.
			foreach (var item in ConsultarSituacaoLoteRpsResp.Items)
			{
				if (item is ConsultarSituacaoLoteRpsRespostaListaMensagemRetorno)
				{
					tmpListaMsg += ProcessarListaMensagemRetorno((ConsultarSituacaoLoteRpsRespostaListaMensagemRetorno)item);
					// Clearing here drops the "Situacao|" prefix and any strings gathered so far.
					// Strings that come after the list are still appended, but without the prefix.
					linhaSituacao = string.Empty;
				}
				else
					if (item is string)
					{
						// An empty string is written as a single space, so the field count on the
						// line stays the same.
						linhaSituacao += !String.IsNullOrEmpty(item.ToString()) ? item + csv : " " + csv;
					}
					else
						if (item is sbyte)
						{
							// Codes 1 to 4 are written with a description. Any other value is
							// written alone. outString is rebuilt from the accumulated tmpSitLote
							// each time, so it holds every code seen plus one trailing newline.
							switch (item.ToString())
							{
								case "1":
									tmpSitLote += "1" + csv + "Não Recebido" + csv;
									break;
								case "2":
									tmpSitLote += "2" + csv + "Não Processado" + csv;
									break;
								case "3":
									tmpSitLote += "3" + csv + "Processado com Erro" + csv;
									break;
								case "4":
									tmpSitLote += "4" + csv + "Processado com Sucesso" + csv;

									break;

								default:
									tmpSitLote += item + csv;
									break;
							}
							outString = tmpSitLote + Environment.NewLine;
						}
			}

			// For example, items "L1", "P1" and (sbyte)4 give "Situacao|L1|P1|4|Processado com
			// Sucesso|" followed by a newline. The prefix line carries no newline of its own, so
			// the code continues on the same line.
			return String.Concat(linhaSituacao, outString, tmpListaMsg);
		}

		/// <summary>
		/// Item is either a lot message list or an NFSe list. Any other type leaves both parts
		/// empty and returns an empty string.
		/// </summary>
		private static string retConsultarLoteRpsResposta(string xml)
		{
			string retornoMsg = string.Empty;
			string retornoNFE = string.Empty;
			string dataCancelamento = "";
			bool cancelamentoDeferido = new bool();



			ConsultarLoteRpsResposta ConsultarLoteRpsResp = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));
			if (ConsultarLoteRpsResp.Item is ConsultarLoteRpsRespostaListaMensagemRetorno)
			{
				foreach (tcMensagemRetornoLote tmr in ((ConsultarLoteRpsRespostaListaMensagemRetorno)ConsultarLoteRpsResp.Item).MensagemRetorno)
				{
					// Layout: "MensagemRetornoLote|Tipo|Serie|Numero|Codigo|Mensagem|", one line
					// per RPS message.
					retornoMsg += "MensagemRetornoLote" + csv + tmr.IdentificacaoRps.Tipo + csv + tmr.IdentificacaoRps.Serie + csv + tmr.IdentificacaoRps.Numero + csv + tmr.Codigo + csv + tmr.Mensagem + csv + Environment.NewLine;
				}
			}
			else
				if (ConsultarLoteRpsResp.Item is ConsultarLoteRpsRespostaListaNfse)
				{
					foreach (tcCompNfse tcCompNfse in ((ConsultarLoteRpsRespostaListaNfse)ConsultarLoteRpsResp.Item).CompNfse)
					{
						// Starts the NFSe line with Numero, CodigoVerificacao, DataEmissao and the
						// RPS Tipo, Serie and Numero. The cancellation date, an empty field and
						// the substitute number follow.
						retornoNFE += "NFSe" + csv + tcCompNfse.Nfse.InfNfse.Numero + csv + tcCompNfse.Nfse.InfNfse.CodigoVerificacao + csv + ConvertUtils.FormatDate(tcCompNfse.Nfse.InfNfse.DataEmissao) + csv + tcCompNfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + tcCompNfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv + tcCompNfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
						if (tcCompNfse.NfseCancelamento != null && (tcCompNfse.NfseCancelamento.Confirmacao) != null)
						{
							// The scan stops at the first DateTime item or at a message list. A
							// bool is read only if it comes before them.
							for (int j = 0; j < tcCompNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items.Length; j++)
							{
								if (tcCompNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j] is DateTime)
								{
									dataCancelamento = ConvertUtils.FormatDate((DateTime)tcCompNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j]);
									break;
								}
								else
									if (tcCompNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j] is tcInfConfirmacaoCancelamentoListaMensagemRetorno)
									{
										// A message list inside the cancellation is added after
										// the lines from earlier invoices.
										retornoMsg += "NFSe" + "|";
										// The first message continues the "NFSe|" text on the same
										// line; later messages start their own lines with no
										// prefix. For example, two messages give "NFSe|C1|M1|X1|"
										// followed by "C2|M2|X2|".
										foreach (tcMensagemRetorno tcmr in ((tcInfConfirmacaoCancelamentoListaMensagemRetorno)tcCompNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j]).MensagemRetorno)
										{
											retornoMsg += tcmr.Codigo + csv + tcmr.Mensagem + csv + tcmr.Correcao + csv + Environment.NewLine;
										}
										break;
									}
									else
										if (tcCompNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j] is bool)
										{
											cancelamentoDeferido = (bool)tcCompNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j];
										}
							}
							retornoNFE += dataCancelamento + csv;
						}
						else
							retornoNFE += csv;
						// This empty field is always added, so every NFSe line has the same number
						// of fields whether or not the invoice was cancelled.
						retornoNFE += csv;
						// The substitute invoice number is written only when both NfseSubstituicao
						// and SubstituicaoNfse are present. Otherwise the field is left empty.
						if (tcCompNfse.NfseSubstituicao != null)
							if (tcCompNfse.NfseSubstituicao.SubstituicaoNfse != null)
								retornoNFE += tcCompNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
							else
								retornoNFE += csv;
						else
							retornoNFE += csv;
						retornoNFE += Environment.NewLine;
					}
				}
			// All message text comes before all NFSe lines, because the two parts are joined only
			// here.
			return retornoMsg + retornoNFE;
		}


		/// <summary>
		/// Returns either the reply's message lines or, for a confirmed cancellation, an optional
		/// message block followed by one Cancelamento line.
		/// </summary>
		private static string retCancelarNfseResposta(string xml)
		{

			string retornoMsg = string.Empty;
			string CancDataDesfazimento = "";
			bool CancDeferido = new bool();

			CancelarNfseResposta CancelarNfseResp = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
			if (CancelarNfseResp.Item is CancelarNfseRespostaListaMensagemRetorno)
			{
				retornoMsg += ProcessarListaMensagemRetorno((CancelarNfseRespostaListaMensagemRetorno)CancelarNfseResp.Item);
			}
			else
			{
				// Any Item that is not the message list is cast to tcCancelamentoNfse, so a reply
				// holding neither shape throws here.
				tcCancelamentoNfse CancelarNfseConfirmacao = (tcCancelamentoNfse)CancelarNfseResp.Item;
				for (int i = 0; i < CancelarNfseConfirmacao.Confirmacao.InfConfirmacaoCancelamento.Items.Length; i++)
				{
					if (CancelarNfseConfirmacao.Confirmacao.InfConfirmacaoCancelamento.Items[i] is DateTime)
					{
						CancDataDesfazimento = ConvertUtils.FormatDate((DateTime)CancelarNfseConfirmacao.Confirmacao.InfConfirmacaoCancelamento.Items[i]);
						break;
					}
					else
						if (CancelarNfseConfirmacao.Confirmacao.InfConfirmacaoCancelamento.Items[i] is tcInfConfirmacaoCancelamentoListaMensagemRetorno)
						{
							// This message text is kept ahead of the Cancelamento line built
							// after the loop.
							retornoMsg = "NFSe" + "|";
							// Each message is written as Codigo, Mensagem and Correcao. The first
							// message follows "NFSe|" on the same line.
							foreach (tcMensagemRetorno tcmr in ((tcInfConfirmacaoCancelamentoListaMensagemRetorno)CancelarNfseConfirmacao.Confirmacao.InfConfirmacaoCancelamento.Items[i]).MensagemRetorno)
							{
								retornoMsg += tcmr.Codigo + csv + tcmr.Mensagem + csv + tcmr.Correcao + csv + Environment.NewLine;
							}
							break;
						}
						else
							if (CancelarNfseConfirmacao.Confirmacao.InfConfirmacaoCancelamento.Items[i] is bool)
							{
								CancDeferido = (bool)CancelarNfseConfirmacao.Confirmacao.InfConfirmacaoCancelamento.Items[i];
							}
				}
				// Layout:
				// "Cancelamento|date|CodigoCancelamento|Cnpj|InscricaoMunicipal|Numero|CodigoMunicipio|".
				// The date stays empty when no DateTime item was reached before a message list
				// ended the scan.
				retornoMsg += "Cancelamento" + "|" + CancDataDesfazimento + csv + CancelarNfseConfirmacao.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv + CancelarNfseConfirmacao.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv + CancelarNfseConfirmacao.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv + CancelarNfseConfirmacao.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv + CancelarNfseConfirmacao.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv + Environment.NewLine;
			}

			return retornoMsg;
		}

		/// <summary>
		/// Handles a single-invoice query. It produces either the message lines or one NFSe line
		/// laid out as in the lot query.
		/// </summary>
		private static string retConsultarNfseRpsResposta(string xml)
		{
			string retornoMsg = string.Empty;
			string retornoNFE = string.Empty;
			string dataCancelamento = "";
			bool cancelamentoDeferido = new bool();


			ConsultarNfseRpsResposta ConsultarNFSeRPSResp = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));
			if (ConsultarNFSeRPSResp.Item is ConsultarNfseRpsRespostaListaMensagemRetorno)
			{
				retornoMsg = ProcessarListaMensagemRetorno((ConsultarNfseRpsRespostaListaMensagemRetorno)ConsultarNFSeRPSResp.Item);
			}
			else
				if (ConsultarNFSeRPSResp.Item is tcCompNfse)
				{
					tcCompNfse tcNfse = ((tcCompNfse)ConsultarNFSeRPSResp.Item);
					retornoNFE += "NFSe" + csv + tcNfse.Nfse.InfNfse.Numero + csv + tcNfse.Nfse.InfNfse.CodigoVerificacao + csv + ConvertUtils.FormatDate(tcNfse.Nfse.InfNfse.DataEmissao) + csv + tcNfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + tcNfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv + tcNfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
					if (tcNfse.NfseCancelamento != null && (tcNfse.NfseCancelamento.Confirmacao) != null)
					{
						for (int j = 0; j < tcNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items.Length; j++)
						{
							if (tcNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j] is DateTime)
							{
								dataCancelamento = ConvertUtils.FormatDate((DateTime)tcNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j]);
								break;
							}
							else
								if (tcNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j] is tcInfConfirmacaoCancelamentoListaMensagemRetorno)
								{
									// Assignment here replaces retornoMsg, which is still empty in
									// this branch.
									retornoMsg = "NFSe" + "|";
									foreach (tcMensagemRetorno tcmr in ((tcInfConfirmacaoCancelamentoListaMensagemRetorno)tcNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j]).MensagemRetorno)
									{
										retornoMsg += tcmr.Codigo + csv + tcmr.Mensagem + csv + tcmr.Correcao + csv + Environment.NewLine;
									}
									break;
								}
								else
									if (tcNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j] is bool)
									{
										cancelamentoDeferido = (bool)tcNfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.Items[j];
									}
						}
						retornoNFE += dataCancelamento + csv;
					}
					else
						retornoNFE += csv;
					retornoNFE += csv;
					if (tcNfse.NfseSubstituicao != null)
						if (tcNfse.NfseSubstituicao.SubstituicaoNfse != null)
							retornoNFE += tcNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
						else
							retornoNFE += csv;
					else
						retornoNFE += csv;
					retornoNFE += Environment.NewLine;
				}
			return retornoMsg + retornoNFE;
		}


		/// <summary>
		/// Chooses the converter by the root element name of the reply. Each converter receives the
		/// full, unchanged XML string.
		/// </summary>
		internal static string GetProtocolo(string xmlRetorno)
		{
			string retorno = "";
			switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
			{
				case "EnviarLoteRpsResposta":
					retorno = retEnviarLoteRpsResposta(xmlRetorno);
					break;
				case "ConsultarSituacaoLoteRpsResposta":
					retorno = retConsultarSituacaoLoteRpsResposta(xmlRetorno);
					break;
				case "ConsultarLoteRpsResposta":
					retorno = retConsultarLoteRpsResposta(xmlRetorno);
					break;
				case "CancelarNfseResposta":
					retorno = retCancelarNfseResposta(xmlRetorno);
					break;
				case "ConsultarNfseRpsResposta":
					retorno = retConsultarNfseRpsResposta(xmlRetorno);
					break;
				case "RetNfseEasy":
					// A reply already in the error type is deserialized and rendered through that
					// type's own text conversion.
					RetNfseEasy retTxt = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
					retorno = retTxt.MsgErrToStringTxt();
					break;
				default:
					// An unrecognised root produces a fixed error line, with the received XML
					// embedded in a CDATA section after it.
					RetNfseEasy err = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
					retorno = err.MsgErrToStringTxt();
					break;
			}

			return retorno;
		}


		/// <summary>
		/// This is the field separator for every line built here. The static initializer runs
		/// before any static method of the class is first used, so it is set even though it is
		/// declared last.
		/// </summary>
		private static string csv = "|";
	}
}
