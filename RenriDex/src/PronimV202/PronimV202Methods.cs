/*
 * Turns parsed text lots and single RPS into request XML and passes it to the internal send
 * methods of this class, which sign it and call the service. For text input, TabelaDados parses
 * the content, the builders create the request object, and the object is serialized through a
 * MemoryStream. A leading 'GN' selects the generic layout and anything else the ABRASF layout. The
 * municipality model picks the 2.02 or 1.00 types for lots. Each step writes a label to
 * posicaoCodigo, and the catch blocks put it in the error so a failure names the field being
 * processed.
 */
using System;
using System.IO;
using System.Linq;
using SharedUtils;
using log4net;
using RenriDex.Entidades;
using RenriDex.FrameWork;
using RenriDex.srPronimV202;

namespace RenriDex.PronimV202
{
    internal partial class PronimV202 : Implementacao
    {
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // The caller already has lot XML, so nothing is parsed or built; the content goes
                // straight to namespace removal, signing and sending.
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], " +
                                                    "certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                string posicaoCodigo = string.Empty;

                try
                {
                    // Returns either the parsed lot or, when validation fails, the validation
                    // error already serialized as XML. A string result is passed back to the
                    // caller unchanged.
                    var item = GerarLoteRps(out posicaoCodigo, conteudoLoteTxt);
                    if (item is string)
                        return (string)item;
                    // Same 'GN' test as inside GerarLoteRps, so the casts below match the concrete
                    // type the parser produced.
                    bool isGenerico = conteudoLoteTxt.StartsWith("GN");
                    ProjetoBase.Log.Debug("Inicializando objeto (Sincrono)");

                    string loteRpsXml = string.Empty;

                    // Model '2' builds the 2.02 request types; any other model builds the 1.00
                    // types, whose builders map some fields differently, such as dividing the rate
                    // by 100.
                    if (Main.GetModelo(codIbgeMunicipio) == "2")
                    {
                        var o = isGenerico ? InicializarGenerico(out posicaoCodigo, (Entidades.Generico.Lote)item) : InicializarAbrasf(out posicaoCodigo, (LoteRpsAbrasf)item);
                        ProjetoBase.Log.Debug("Inicia serialização do lote.");
                        loteRpsXml = GerarLoteRpsXml(XmlUtils.SerializeToXmlStream(o));
                    }
                    else
                    {
                        var o = isGenerico ? InicializarGenericoV100(out posicaoCodigo, (Entidades.Generico.Lote)item) : InicializarAbrasfV100(out posicaoCodigo, (LoteRpsAbrasf)item);
                        ProjetoBase.Log.Debug("Inicia serialização do lote.");
                        loteRpsXml = GerarLoteRpsXml(XmlUtils.SerializeToXmlStream(o));
                    }
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    // Marks that building finished. InternalRecepcionarLoteRpsV2 catches its own
                    // exceptions and returns error XML, so send failures do not reach the catch
                    // below; the label shown there normally comes from the builders.
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, loteRpsXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    // Label first, then exception text and stack. A bad date in any RPS gives
                    // 'Erro em RecepcionarLoteRpsTxtV2: [DataEmissao].' followed by the exception,
                    // because the out parameter shares storage with this local and each assignment
                    // inside the builders is visible here at once.
                    string erro = string.Format("Erro em RecepcionarLoteRpsTxtV2: [{0}].", posicaoCodigo);
                    erro += MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em (PronimV202) ws.RecepcionarLoteRpsTxtV2().", e);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: " +
                                                  "Recepcionar Lotes.|", erro);
                    //retorna xml
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.GerarNfseV2Txt(). codIbgeMunicípio:[{0}], " +
                                                    "certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                string posicaoCodigo = string.Empty;

                try
                {
                    // Both objects are overwritten by the parser's out argument; only the branch
                    // chosen by the prefix fills the one used below.
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteGenerico = new Entidades.Generico.Lote();
                    bool isGenerico = conteudoRpsTxt.StartsWith("GN");
                    RetNfseEasy retornoValidacao;

                    posicaoCodigo = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // On failure the parser fills retornoValidacao, and that error is
                        // returned as XML.
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteGenerico, out retornoValidacao))
                            return retornoValidacao.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retornoValidacao))
                            return retornoValidacao.SerializeToXml();
                    }
                    // Unlike the lot path, this always builds the 2.02 request types whatever the
                    // municipality's model. The single RPS is wrapped in a full lot so the lot
                    // builders can be reused.
                    var item = isGenerico ? InicializarGenerico(out posicaoCodigo, loteGenerico) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);
                    // Only the first RPS is sent; any further ones are built but not used. An
                    // empty list makes First() throw InvalidOperationException, reported as -1053.
                    var gerarNfseEnvio = new GerarNfseEnvio { Rps = item.LoteRps.ListaRps.First() };
                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");
                    
                    // Rewinds to position 0 before reading, so ReadToEnd returns the whole
                    // document whatever position serialization left.
                    MemoryStream ms = XmlUtils.SerializeToXmlStream(gerarNfseEnvio);
                    ms.Flush();
                    ms.Position = 0;
                    StreamReader tr = new StreamReader(ms);
                    string rpsEnvioXml = tr.ReadToEnd();
                    tr.Close();
                    ms.Close();
                    
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");
                    posicaoCodigo = "Executando chamada do método para envio do Rps.";

                    return InternalGerarNfseV2(codIbgeMunicipio, rpsEnvioXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    string erro = MessageUtils.ExtractMessageAndStackTrace(e);
                    // Here the exception text comes first and the label last, the reverse of the
                    // lot path.
                    erro += "Erro em GerarNfseTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em ws.GerarNfseTxtV2().", e);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", erro);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        internal static Cabecalho GerarCabecalho(string codIbgeMunicipio)
        {
            var modeloLayout = Main.GetModelo(codIbgeMunicipio);
            // Both version fields follow the model: '2' gives 2.02 and anything else 1.00. Every
            // service call builds a fresh header this way.
            var cabecalho = new Cabecalho() { versao = modeloLayout == "2" ? "2.02" : "1.00", versaoDados = modeloLayout == "2" ? "2.02" : "1.00" };
            return cabecalho;
        }

        /// <summary>
        /// Returns object so one call can carry either outcome; callers test for string before
        /// casting.
        /// </summary>
        private object GerarLoteRps(out string posicaoCodigo, string conteudoLoteTxt)
        {
            bool isGenerico = conteudoLoteTxt.StartsWith("GN");
            posicaoCodigo = "Iniciando validação de dados.";
            LoteRpsAbrasf loteRpsAbrasf;
            RetNfseEasy retornoValidacao;
            if (isGenerico)
            {
                Entidades.Generico.Lote loteGenerico;
                if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGenerico, out retornoValidacao))
                    return retornoValidacao.SerializeToXml();
                return loteGenerico;
            }
            // Any content not starting with 'GN' is parsed as ABRASF, empty text included.
            if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retornoValidacao))
                return retornoValidacao.SerializeToXml();
            return loteRpsAbrasf;
        }

        private string GerarLoteRpsXml(MemoryStream ms)
        {
            // Resets the position so ReadToEnd gets the whole document, then closes the stream;
            // the MemoryStream cannot be read again after this call.
            ms.Flush();
            ms.Position = 0;
            StreamReader tr = new StreamReader(ms);
            string xml = tr.ReadToEnd();
            tr.Close();
            ms.Close();
            return xml;
        }
    }
}
