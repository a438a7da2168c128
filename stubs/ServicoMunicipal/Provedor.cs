// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// one small handler per provider family, answering the operations of that provider's generated proxy.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public abstract class Provedor
    {
        public readonly string Nome;
        protected readonly Armazem Armazem;

        protected Provedor(string nome, Armazem armazem)
        {
            Nome = nome;
            Armazem = armazem;
        }

        /// <summary>The body of the SOAP reply, or null for an operation this provider doesn't have.</summary>
        public abstract XElement Atender(ChamadaSoap chamada);

        /// <summary>Every provider the stand-in serves, each under its path (its name).</summary>
        public static IEnumerable<Provedor> Todos(Armazem armazem)
        {
            // ABRASF 2.01: <Op>Request(nfseCabecMsg, nfseDadosMsg) -> <Op>Response/outputXML
            yield return new ProvedorAbrasfSoap("AbrasfV201", armazem, new Abrasf("AbrasfV201", armazem, "http://www.abrasf.org.br/nfse.xsd"))
            {
                Resposta = op => op + "Response",
                Retorno = op => "outputXML"
            };
            // ABRASF 1.0 (WebISS): <Op>(cabec, msg) -> <Op>Response/<Op>Result
            yield return new ProvedorAbrasfSoap("WebissV10", armazem, new Abrasf("WebissV10", armazem, "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")
            {
                Versao = 1,
                ElementoCancelamento = "RetCancelamento"
            });
            // ABRASF 1.0 (Ginfes v3): <Op>V3(arg0 cabecalho, arg1 mensagem) -> <Op>V3Response/return (unqualified)
            yield return new ProvedorAbrasfSoap("GinfesV30", armazem, new Abrasf("GinfesV30", armazem, "http://www.ginfes.com.br/tipos_v03.xsd")
            {
                Versao = 1,
                Raiz = resposta => resposta == "CancelarNfseResposta" ? "http://www.ginfes.com.br/servico_cancelar_nfse_resposta"
                    : "http://www.ginfes.com.br/servico_" + Ginfes(resposta) + "_resposta_v03.xsd",
                CancelamentoSimples = true
            })
            {
                RetornoQualificado = false,
                Retorno = op => "return"
            };
            // ABRASF 2.01 (Fiorilli): <op>(EnviarLoteRpsSincronoEnvio..., username, password) -> <op>Response/<...Resposta>
            yield return new ProvedorAbrasfSoap("FiorilliV21", armazem, new Abrasf("FiorilliV21", armazem, "http://www.abrasf.org.br/nfse.xsd")) { RespostaXml = true };
            // ABRASF 2.01 variant (EloTech 1.2): bare document, the message itself is the Body's element, the reply too
            yield return new ProvedorAbrasfSoap("EloTechV201", armazem, new Abrasf("EloTechV201", armazem, "http://shad.elotech.com.br/schemas/iss/nfse_v1_2.xsd")
            {
                ElementoConfirmacao = "ConfirmacaoCancelamento",
                NumeroNoPedido = true
            }) { Bare = true };
            // DSF (Campinas): enviar/testeEnviar/consultarLote/consultarSequencialRps/cancelar(mensagemXml) -> <op>Response/<op>Return
            yield return new ProvedorDsf(armazem) { RetornoQualificado = false, Retorno = op => op + "Return" };
            // Valterel (WCF, SOAP 1.1): WSEntrada.nfdEntrada/nfdEntradaCancelar, WSSaida.nfdSaida -> <op>Response/return
            yield return new ProvedorValterel(armazem);
            // Londrina (SIGISS, urn:sigiss_ws): GerarNota/CancelarNota/ConsultarNfseServicoPrestado
            yield return new ProvedorLondrina(armazem);
            // Assessor Público: Nfse.Execute(Operacao, Usuario, Senha, Webxml) -> Nfse.ExecuteResponse/Resultado
            yield return new ProvedorAssessorPublico(armazem);
            // Nota Imperial (ws_nfe, namespace NFe): PROCESSARPS/CONSULTANOTASPROTOCOLO/CANCELANOTAELETRONICA
            yield return new ProvedorNotaImperial(armazem);
            // GIAP: run(token, xml, operacao) -> runResponse/return
            yield return new ProvedorGiap(armazem);
            // Saatri (WCF Infse, http://tempuri.org/): <Op>(nfseCabecMsg, nfseDadosMsg) -> <Op>Response/<Op>Result
            yield return new ProvedorSaatri(armazem);
        }

        private static string Ginfes(string resposta)
        {
            switch (resposta)
            {
                case "EnviarLoteRpsResposta": return "enviar_lote_rps";
                case "ConsultarSituacaoLoteRpsResposta": return "consultar_situacao_lote_rps";
                case "ConsultarLoteRpsResposta": return "consultar_lote_rps";
                case "ConsultarNfseRpsResposta": return "consultar_nfse_rps";
                default: return "consultar_nfse";
            }
        }

        /// <summary>A wrapped document/literal reply: &lt;resposta xmlns=ns&gt;&lt;retorno&gt;text&lt;/retorno&gt;.</summary>
        public static XElement Envolver(XNamespace ns, string resposta, string retorno, bool retornoQualificado, string texto)
        {
            return new XElement(ns + resposta, new XElement((retornoQualificado ? ns : XNamespace.None) + retorno, texto));
        }
    }

    /// <summary>
    /// A provider whose SOAP operations carry one XML message as text (a header message may go beside
    /// it) and return the reply message as text in the operation's response element, or as an element.
    /// </summary>
    public abstract class ProvedorSoap : Provedor
    {
        public Func<string, string> Resposta = op => op + "Response";
        public Func<string, string> Retorno = op => op + "Result";
        public bool RetornoQualificado = true;
        /// <summary>The reply message goes as an element, not as text: inside the response element (wrapped) or alone in the Body (bare).</summary>
        public bool RespostaXml, Bare;

        protected ProvedorSoap(string nome, Armazem armazem) : base(nome, armazem) { }

        /// <summary>The reply message to the request message of an operation, or null when not supported.</summary>
        protected abstract XElement Processar(string operacao, XElement mensagem, ChamadaSoap chamada);

        public override XElement Atender(ChamadaSoap chamada)
        {
            var operacao = chamada.Elemento.Name.LocalName;
            if (operacao.EndsWith("Request"))
                operacao = operacao.Substring(0, operacao.Length - "Request".Length);
            var resposta = Processar(operacao, chamada.Mensagem(), chamada);
            if (resposta == null)
                return null;
            if (Bare)
                return resposta;
            if (RespostaXml)
                return new XElement(chamada.Elemento.Name.Namespace + Resposta(operacao), resposta);
            return Envolver(chamada.Elemento.Name.Namespace, Resposta(operacao), Retorno(operacao), RetornoQualificado,
                resposta.ToString(SaveOptions.DisableFormatting));
        }
    }

    /// <summary>A provider that carries ABRASF messages.</summary>
    public class ProvedorAbrasfSoap : ProvedorSoap
    {
        public readonly Abrasf Abrasf;

        public ProvedorAbrasfSoap(string nome, Armazem armazem, Abrasf abrasf) : base(nome, armazem)
        {
            Abrasf = abrasf;
        }

        protected override XElement Processar(string operacao, XElement mensagem, ChamadaSoap chamada)
        {
            return Abrasf.Processar(mensagem);
        }
    }
}
