/*
 * Builds the query and cancellation request XML for both schema versions; the invoking methods
 * pick the V202 or V100 builder from the municipality model. Query builders only fill and
 * serialize an object. Cancellation builders also strip the default W3C namespace from the
 * CancelarNfseEnvio root and sign the Pedido element with the issuer certificate. The 2.02
 * builders choose Cpf or Cnpj after stripping formatting; the 1.00 builders always use Cnpj.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using RenriDex.Entidades;
using RenriDex.FrameWork;
using SharedUtils;
using RenriDex.srPronimV202;

namespace RenriDex.PronimV202
{
    internal partial class PronimV202
    {
        /// <summary>
        /// '.', '-' and '/' are stripped before measuring, so '12.345.678/0001-99' counts 14 and is
        /// tagged Cnpj, and '123.456.789-01' counts 11 and is tagged Cpf. Item keeps the text as
        /// given.
        /// </summary>
        private static string GetXmlConsultaV202(string cnpj, string inscricaoEmissor, string protocolo)
        {
            //2.02 inicializa objeto e modifica para arquivo configurado com consultar por protocolo
            
            var consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio
            {
                //Prestador
                Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = cnpj,
                        ItemElementName = FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                    },
                    InscricaoMunicipal = inscricaoEmissor
                },
                //Protocolo
                Protocolo = protocolo,
            };

            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
            // Serialized as is, without the namespace removal applied to lots and cancellations.
            string consultarLoteRpsEnvioXml = XmlUtils.Serialize(consultarLoteRpsEnvio);
            ProjetoBase.Log.Debug(string.Format("Objeto Consulta Serializado, XML:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(consultarLoteRpsEnvioXml)));
            return consultarLoteRpsEnvioXml;
        }

        private static string GetXmlConsultaV100(string cnpj, string inscricaoEmissor, string protocolo)
        {
            // The 1.00 schema has only a Cnpj element, so the document goes there with no CPF/CNPJ
            // choice.
            var consultarLoteRpsEnvio = new RenriDex.PronimV100.ConsultarLoteRpsEnvio
            {
                //Prestador
                Prestador = new RenriDex.PronimV100.tcIdentificacaoPrestador
                {
                    Cnpj = cnpj,
                    InscricaoMunicipal = inscricaoEmissor
                },
                //Protocolo
                Protocolo = protocolo,
            };

            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
            //gera o XML de consulta que será enviado!
            string consultarLoteRpsEnvioXml = XmlUtils.Serialize(consultarLoteRpsEnvio);
            ProjetoBase.Log.Debug(string.Format("Objeto Consulta Serializado, XML:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(consultarLoteRpsEnvioXml)));
            return consultarLoteRpsEnvioXml;
            
        }

        /// <summary>
        /// The municipality code is trimmed and converted to int; non-numeric text throws, which
        /// CancelarNfseV2 reports as -1015.
        /// </summary>
        private static string GetXmlCancelarV202(string cnpj, string inscricaoEmissor, string numNFSe, string codIbgeMunicipio, string codCancelamento, X509Certificate2 cert)
        {
            // Modificação para atender à chamada passada pelo cliente de código de cancelamento
            var cancelarNfseEnvio = new CancelarNfseEnvio
            {
                Pedido = new tcPedidoCancelamento
                {
                    InfPedidoCancelamento = new tcInfPedidoCancelamento
                    {
                        IdentificacaoNfse = new tcIdentificacaoNfse
                        {
                            CpfCnpj = new tcCpfCnpj
                            {
                                Item = cnpj,
                                ItemElementName = FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                            },
                            InscricaoMunicipal = inscricaoEmissor,
                            Numero = numNFSe,
                            CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim()),
                        },
                    },
                }
            };
            // The cancellation code is optional: empty input leaves CodigoCancelamentoSpecified
            // false and the element out.
            if (!string.IsNullOrEmpty(codCancelamento))
            {
                cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            }
            
            // The id gets a time-of-day suffix, so 14:05:09.123 gives '-14h05m09s123ms'. Two
            // cancellations of one NFS-e get different ids unless they fall in the same
            // millisecond of different days or the same moment.
            string id = string.Format("Canc_{0}{1}{2}", cnpj, numNFSe, DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id = id; //A ABRASF não define a necessidade deste composto, mas como é parte do exemplo do WSDL informe o seguinte composto: Cancelar +cnpj + numNFSe.
            
            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
            //recebe a string para cancelamento
            string cancelarNfseEnvioString = XmlUtils.Serialize(cancelarNfseEnvio);
            // Namespace removal happens before signing, so the signature covers the document
            // exactly as sent.
            cancelarNfseEnvioString = XmlUtils.RemoverNamespaceW3C(cancelarNfseEnvioString, "CancelarNfseEnvio");
            ProjetoBase.Log.Debug(string.Format("Protocolo de Cancelamento: {0}{1}", Environment.NewLine, cancelarNfseEnvioString));
            //assinando o documento Xml Protocolo de Cancelamento

            //cria um stream para carregar o Xml do lote
            var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(cancelarNfseEnvioString));
            ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
            // AssinaLote signs under CancelarNfseEnvio/Pedido and returns a stream that replaces
            // ms.
            ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", cert);
            string cancelarNfseEnvAssinado = XmlUtils.MsToString(ms);

            return cancelarNfseEnvAssinado;
        }

        /// <summary>
        /// In 1.00 the cancellation code is a string field, copied even when empty or null.
        /// </summary>
        private static string GetXmlCancelarV100(string cnpj, string inscricaoEmissor, string numNFSe, string codIbgeMunicipio, string codCancelamento, X509Certificate2 cert)
        {
            // Modificação para atender à chamada passada pelo cliente de código de cancelamento
            var cancelarNfseEnvio = new RenriDex.PronimV100.CancelarNfseEnvio
            {
                Pedido = new RenriDex.PronimV100.tcPedidoCancelamento
                {
                    InfPedidoCancelamento = new RenriDex.PronimV100.tcInfPedidoCancelamento
                    {
                        IdentificacaoNfse = new RenriDex.PronimV100.tcIdentificacaoNfse
                        {
                            Cnpj = cnpj,
                            InscricaoMunicipal = inscricaoEmissor,
                            Numero = numNFSe,
                            CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim()),
                        },
                        CodigoCancelamento = codCancelamento, // Código padrão "1" (código de Cancelamento da NFS-e).
                    },
                }
            };

            // The 1.00 id is 'Canc' + CNPJ + NFS-e number with no separator or time suffix, so
            // repeated requests for one NFS-e share an id.
            string id = string.Format("Canc{0}{1}", cnpj, numNFSe); //A ABRASF não define a necessidade deste composto, mas como é parte do exemplo do WSDL informe o seguinte composto: Cancelar +cnpj + numNFSe.
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id = id;
            
            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
            //recebe a string para cancelamento
            string cancelarNfseEnvioString = XmlUtils.Serialize(cancelarNfseEnvio);
            cancelarNfseEnvioString = XmlUtils.RemoverNamespaceW3C(cancelarNfseEnvioString, "CancelarNfseEnvio");

            //cria um stream para carregar o Xml do lote
            ProjetoBase.Log.Debug("Convertendo string para array de bytes");
            var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(cancelarNfseEnvioString));

            //essa é a string que será assinada e irá servir de base para o envio posterior ao WS
            ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
            ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", cert);


            string cancelarNfseEnvAssinado = XmlUtils.MsToString(ms);

            return cancelarNfseEnvAssinado;
        }

        private static string GetXmlConsultarNfseRpsV202(string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps)
        {
            var consultarNfsRps = new ConsultarNfseRpsEnvio
            {
                //Prestador
                Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = cnpj,
                        ItemElementName = FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                    },
                    InscricaoMunicipal = inscricaoEmissor
                },
                //RPS
                IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = numRps,
                    Serie = serieRps,
                }
            };
            try
            {
                // tipoRps must convert to sbyte: '1' gives 1 and null gives 0, while 'abc' or
                // '200' throws.
                consultarNfsRps.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
            }
            catch (Exception )
            {
                ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                // On failure the builder returns this plain message text in place of XML.
                return "TipoRps deve ser um tipo SByte (Signed Byte)";
            }

            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
            //Gera o XML de consulta que será enviado!
            return XmlUtils.Serialize(consultarNfsRps);
        }

        private static string GetXmlConsultarNfseRpsV100(string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps)
        {
            var consultarNfsRps = new RenriDex.PronimV100.ConsultarNfseRpsEnvio
            {
                //Prestador
                Prestador = new RenriDex.PronimV100.tcIdentificacaoPrestador
                {
                    Cnpj = cnpj,
                    InscricaoMunicipal = inscricaoEmissor
                },
                //RPS
                IdentificacaoRps = new RenriDex.PronimV100.tcIdentificacaoRps
                {
                    Numero = numRps,
                    Serie = serieRps
                },
            };
            try
            {
                // Same conversion rule for the 1.00 type: null gives 0, and non-numeric or
                // out-of-range text returns the plain message.
                consultarNfsRps.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
            }
            catch (Exception )
            {
                ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                return "TipoRps deve ser um tipo SByte (Signed Byte)";
            }

            ProjetoBase.Log.Debug("Serializando o objeto para consulta");
            //Gera o XML de consulta que será enviado!
            return XmlUtils.Serialize(consultarNfsRps);
        }
    }
}
