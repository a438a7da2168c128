// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// the ABRASF messages (layout 1.0 and 2.0x) that most providers carry inside their SOAP calls. Requests
// are read by local names; replies are written in the namespaces the provider's reply classes read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class Abrasf
    {
        private readonly string provedor;
        private readonly Armazem armazem;
        /// <summary>1 for ABRASF 1.0 (InfRps), 2 for 2.0x (InfDeclaracaoPrestacaoServico).</summary>
        public int Versao = 2;
        /// <summary>Namespace of the types (tcCompNfse's content, ListaMensagemRetorno).</summary>
        public XNamespace Tipos;
        /// <summary>Namespace of a reply root and of its own elements, by the reply's name; Tipos when null.</summary>
        public Func<string, XNamespace> Raiz;
        /// <summary>ABRASF 1.0 reply element of a cancellation: Cancelamento (tcCancelamentoNfse) or RetCancelamento.</summary>
        public string ElementoCancelamento = "Cancelamento";
        /// <summary>Element of the confirmation inside NfseCancelamento (Confirmacao, or ConfirmacaoCancelamento).</summary>
        public string ElementoConfirmacao = "Confirmacao";
        /// <summary>The cancellation request carries the number as InfPedidoCancelamento/Numero instead of IdentificacaoNfse.</summary>
        public bool NumeroNoPedido;
        /// <summary>The cancellation reply is the short form: Sucesso, DataHora (and a MensagemRetorno when refused).</summary>
        public bool CancelamentoSimples;
        /// <summary>Codes of this provider's error messages.</summary>
        public string ErroProtocolo = "E86", ErroRps = "E4", ErroNfse = "E78", ErroCancelada = "E79";

        public Abrasf(string provedor, Armazem armazem, XNamespace ns)
        {
            this.provedor = provedor;
            this.armazem = armazem;
            Tipos = ns;
        }

        private XNamespace NsRaiz(string resposta) { return Raiz == null ? Tipos : Raiz(resposta); }

        /// <summary>The reply to one ABRASF message, or null for a message this layout doesn't know.</summary>
        public XElement Processar(XElement msg)
        {
            if (msg == null)
                return null;
            switch (msg.Name.LocalName)
            {
                case "EnviarLoteRpsEnvio": return EnviarLote(msg, "EnviarLoteRpsResposta", false);
                case "EnviarLoteRpsSincronoEnvio": return EnviarLote(msg, "EnviarLoteRpsSincronoResposta", true);
                case "GerarNfseEnvio": return GerarNfse(msg);
                case "ConsultarSituacaoLoteRpsEnvio": return ConsultarSituacao(msg);
                case "ConsultarLoteRpsEnvio": return ConsultarLote(msg);
                case "ConsultarNfseRpsEnvio":
                case "ConsultarNfsePorRpsEnvio": return ConsultarPorRps(msg);
                case "ConsultarNfseEnvio": return ConsultarNfse(msg, "ConsultarNfseResposta");
                case "ConsultarNfseServicoPrestadoEnvio": return ConsultarNfse(msg, "ConsultarNfseServicoPrestadoResposta");
                case "ConsultarNfseServicoTomadoEnvio": return ConsultarNfse(msg, "ConsultarNfseServicoTomadoResposta");
                case "ConsultarNfseFaixaEnvio": return ConsultarNfse(msg, "ConsultarNfseFaixaResposta");
                case "CancelarNfseEnvio": return Cancelar(msg);
                case "SubstituirNfseEnvio": return Substituir(msg);
            }
            return null;
        }

        // ---- reading the requests ----

        public static string Cnpj(XElement e)
        {
            return e.Texto("Cnpj") ?? e.Texto("Cpf") ?? "";
        }

        /// <summary>The RPS of a lote (ListaRps/Rps), or the one RPS of GerarNfse/SubstituirNfse.</summary>
        public RpsRecebido LerRps(XElement rps)
        {
            var inf = rps.Achar("InfDeclaracaoPrestacaoServico") ?? rps.Achar("InfRps") ?? rps;
            var id = inf.Achar("IdentificacaoRps");
            return new RpsRecebido
            {
                Numero = id.Texto("Numero"),
                Serie = id.Texto("Serie"),
                Tipo = id.Texto("Tipo"),
                Conteudo = inf
            };
        }

        private IEnumerable<RpsRecebido> ListaRps(XElement lote)
        {
            var lista = lote.Achar("ListaRps");
            return (lista == null ? Enumerable.Empty<XElement>() : lista.Elements().Where(e => e.Name.LocalName == "Rps"))
                .Select(LerRps).ToList();
        }

        // ---- replies ----

        private XElement EnviarLote(XElement msg, string resposta, bool sincrono)
        {
            var loteXml = msg.Achar("LoteRps");
            var rpss = ListaRps(loteXml).ToList();
            XNamespace r = NsRaiz(resposta);
            if (rpss.Count == 0)
                return new XElement(r + resposta, Mensagens("E11", "Lote sem RPS.", "Informe ao menos um RPS no lote."));
            var lote = armazem.ReceberLote(provedor, loteXml.Texto("NumeroLote"), Cnpj(msg), msg.Texto("InscricaoMunicipal"), rpss);
            var el = new XElement(r + resposta,
                new XElement(r + "NumeroLote", lote.NumeroLote),
                new XElement(r + "DataRecebimento", Xml.DataHora(lote.DataRecebimento)),
                new XElement(r + "Protocolo", lote.Protocolo));
            if (sincrono)
                el.Add(new XElement(r + "ListaNfse", lote.Notas.Select(n => CompNfse(r, n))));
            return el;
        }

        private XElement GerarNfse(XElement msg)
        {
            XNamespace r = NsRaiz("GerarNfseResposta");
            var rps = LerRps(msg.Achar("Rps"));
            var inf = rps.Conteudo;
            var prestador = inf.Achar("Prestador");
            var lote = armazem.ReceberLote(provedor, null, prestador == null ? "" : Cnpj(prestador), prestador.Texto("InscricaoMunicipal"), new[] { rps });
            return new XElement(r + "GerarNfseResposta",
                new XElement(r + "ListaNfse", lote.Notas.Select(n => CompNfse(r, n))));
        }

        private XElement ConsultarSituacao(XElement msg)
        {
            XNamespace r = NsRaiz("ConsultarSituacaoLoteRpsResposta");
            var lote = armazem.BuscarLote(provedor, msg.Texto("Protocolo"));
            if (lote == null)
                return new XElement(r + "ConsultarSituacaoLoteRpsResposta", ProtocoloInexistente());
            // Situacao is fixed here for every lote found, whatever its RPSs hold. A real ABRASF
            // service reports the lote's actual processing state.
            return new XElement(r + "ConsultarSituacaoLoteRpsResposta",
                new XElement(r + "NumeroLote", lote.NumeroLote),
                new XElement(r + "Situacao", 4));
        }

        private XElement ConsultarLote(XElement msg)
        {
            XNamespace r = NsRaiz("ConsultarLoteRpsResposta");
            var protocolo = msg.Texto("Protocolo");
            var lote = protocolo != null ? armazem.BuscarLote(provedor, protocolo) : armazem.BuscarLotePorNumero(provedor, Cnpj(msg), msg.Texto("NumeroLote"));
            var el = new XElement(r + "ConsultarLoteRpsResposta");
            if (Versao >= 2)
                el.Add(new XElement(r + "Situacao", lote == null ? 1 : 4));
            if (lote == null)
                el.Add(ProtocoloInexistente());
            else
                el.Add(new XElement(r + "ListaNfse", lote.Notas.Select(n => CompNfse(r, n))));
            return el;
        }

        private XElement ConsultarPorRps(XElement msg)
        {
            XNamespace r = NsRaiz("ConsultarNfseRpsResposta");
            var id = msg.Achar("IdentificacaoRps");
            var nota = armazem.BuscarPorRps(provedor, id.Texto("Numero"), id.Texto("Serie"));
            if (nota == null)
                return new XElement(r + "ConsultarNfseRpsResposta", Mensagens(ErroRps, "Esse RPS não existe na base de dados.",
                    "Informe o número, a série e o tipo de um RPS convertido em NFS-e."));
            return new XElement(r + "ConsultarNfseRpsResposta", CompNfse(r, nota));
        }

        private XElement ConsultarNfse(XElement msg, string resposta)
        {
            XNamespace r = NsRaiz(resposta);
            var numero = msg.Texto("NumeroNfse") ?? msg.Texto("NumeroNfseInicial");
            var prestador = msg.Achar("Prestador");
            var notas = !string.IsNullOrEmpty(numero)
                ? new[] { armazem.BuscarNota(provedor, numero) }.Where(n => n != null).ToList()
                : armazem.Notas(provedor, prestador == null ? null : Cnpj(prestador));
            if (notas.Count == 0)
                return new XElement(r + resposta, Mensagens(ErroNfse, "Nenhuma NFS-e encontrada para os dados informados.", "Confira o número e o período da NFS-e."));
            return new XElement(r + resposta, new XElement(r + "ListaNfse", notas.Select(n => CompNfse(r, n))));
        }

        private XElement Cancelar(XElement msg)
        {
            XNamespace r = NsRaiz("CancelarNfseResposta");
            var ident = msg.Achar("IdentificacaoNfse") ?? msg.Achar("InfPedidoCancelamento");
            var numero = (ident == null ? null : ident.Texto("Numero")) ?? msg.Texto("NumeroNfse");
            var codigo = msg.Texto("CodigoCancelamento");
            var anterior = armazem.BuscarNota(provedor, numero);
            var jaCancelada = anterior != null && anterior.Cancelada;
            var nota = armazem.Cancelar(provedor, numero, codigo);
            if (CancelamentoSimples)
            {
                var erro = nota == null ? "Número da NFS-e " + numero + " inexistente para esse prestador." : jaCancelada ? "Essa NFS-e já está cancelada." : null;
                return new XElement(r + "CancelarNfseResposta",
                    new XElement(r + "Sucesso", erro == null ? "true" : "false"),
                    new XElement(r + "DataHora", Xml.DataHora(erro == null ? nota.DataCancelamento.Value : DateTime.Now)),
                    erro == null ? null : new XElement(Tipos + "MensagemRetorno",
                        new XElement(Tipos + "Codigo", nota == null ? ErroNfse : ErroCancelada),
                        new XElement(Tipos + "Mensagem", erro),
                        new XElement(Tipos + "Correcao", "Confira o número da NFS-e informado.")));
            }
            if (nota == null)
                return new XElement(r + "CancelarNfseResposta", NfseInexistente(numero));
            if (jaCancelada)
                return new XElement(r + "CancelarNfseResposta", Mensagens(ErroCancelada, "Essa NFS-e já está cancelada.", "Confira o número da NFS-e."));
            return new XElement(r + "CancelarNfseResposta", Versao >= 2 || ElementoCancelamento == "RetCancelamento"
                ? new XElement(r + "RetCancelamento", NfseCancelamento(Tipos, nota))
                : new XElement(r + ElementoCancelamento, NfseCancelamento(Tipos, nota).Elements()));
        }

        private XElement Substituir(XElement msg)
        {
            XNamespace r = NsRaiz("SubstituirNfseResposta");
            var numero = msg.Achar("IdentificacaoNfse").Texto("Numero");
            var antiga = armazem.BuscarNota(provedor, numero);
            if (antiga != null && antiga.Cancelada)
                return new XElement(r + "SubstituirNfseResposta", Mensagens(ErroCancelada, "Essa NFS-e já está cancelada.", "Confira o número da NFS-e."));
            var nova = armazem.Substituir(provedor, numero, msg.Texto("CodigoCancelamento"), LerRps(msg.Achar("Rps")));
            if (nova == null)
                return new XElement(r + "SubstituirNfseResposta", NfseInexistente(numero));
            return new XElement(r + "SubstituirNfseResposta",
                new XElement(r + "RetSubstituicao",
                    new XElement(r + "NfseSubstituida", CompNfse(Tipos, antiga)),
                    new XElement(r + "NfseSubstituidora", CompNfse(Tipos, nova))));
        }

        // ---- pieces ----

        public XElement CompNfse(XNamespace r, Nota n)
        {
            var t = Tipos;
            var inf = new XElement(t + "InfNfse", new XAttribute("Id", "Nfse" + n.Numero),
                new XElement(t + "Numero", n.Numero),
                new XElement(t + "CodigoVerificacao", n.CodigoVerificacao),
                new XElement(t + "DataEmissao", Xml.DataHora(n.DataEmissao)));
            if (Versao >= 2)
            {
                if (n.NfseSubstituida.HasValue)
                    inf.Add(new XElement(t + "NfseSubstituida", n.NfseSubstituida));
                if (n.OutrasInformacoes != null)
                    inf.Add(new XElement(t + "OutrasInformacoes", n.OutrasInformacoes));
                inf.Add(new XElement(t + "DeclaracaoPrestacaoServico", Xml.NoNamespace(n.Rps, t)));
            }
            else
            {
                var rps = Xml.NoNamespace(n.Rps, t);
                inf.Add(rps.Elements().Where(e => e.Name.LocalName == "IdentificacaoRps"));
                var data = rps.Element(t + "DataEmissao");
                if (data != null)
                    inf.Add(new XElement(t + "DataEmissaoRps", data.Value));
                inf.Add(rps.Elements().Where(e => !new[] { "IdentificacaoRps", "DataEmissao", "Status", "RpsSubstituido" }.Contains(e.Name.LocalName)));
                if (n.NfseSubstituida.HasValue)
                    inf.Add(new XElement(t + "NfseSubstituida", n.NfseSubstituida));
                if (n.OutrasInformacoes != null)
                    inf.Add(new XElement(t + "OutrasInformacoes", n.OutrasInformacoes));
            }
            // Nfse here holds only InfNfse. In ABRASF, the issued Nfse also carries the
            // municipality's XML signature after InfNfse.
            var comp = new XElement(r + "CompNfse", new XElement(t + "Nfse", inf));
            if (n.Cancelada)
                comp.Add(NfseCancelamento(t, n));
            if (n.NfseSubstituidora.HasValue)
                comp.Add(new XElement(t + "NfseSubstituicao",
                    new XElement(t + "SubstituicaoNfse", new XAttribute("Id", "Subst" + n.Numero),
                        new XElement(t + "NfseSubstituidora", n.NfseSubstituidora))));
            return comp;
        }

        private XElement NfseCancelamento(XNamespace r, Nota n)
        {
            var t = Tipos;
            var identificacao = new XElement(t + "IdentificacaoNfse", new XElement(t + "Numero", n.Numero));
            if (Versao >= 2)
                identificacao.Add(new XElement(t + "CpfCnpj", new XElement(t + (n.Cnpj != null && n.Cnpj.Length > 11 ? "Cnpj" : "Cpf"), n.Cnpj)));
            else
                identificacao.Add(new XElement(t + "Cnpj", n.Cnpj));
            if (!string.IsNullOrEmpty(n.InscricaoMunicipal))
                identificacao.Add(new XElement(t + "InscricaoMunicipal", n.InscricaoMunicipal));
            var municipio = n.Rps == null ? null : n.Rps.Texto("CodigoMunicipio");
            if (!string.IsNullOrEmpty(municipio))
                identificacao.Add(new XElement(t + "CodigoMunicipio", municipio));
            var inf = new XElement(t + "InfPedidoCancelamento", new XAttribute("Id", "Canc" + n.Numero),
                NumeroNoPedido ? new XElement(t + "Numero", n.Numero) : identificacao);
            if (!string.IsNullOrEmpty(n.CodigoCancelamento))
                inf.Add(new XElement(t + "CodigoCancelamento", n.CodigoCancelamento));
            var confirmacao = new XElement(t + ElementoConfirmacao, new XAttribute("Id", "Conf" + n.Numero),
                new XElement(t + "Pedido", inf),
                new XElement(t + "DataHora", Xml.DataHora(n.DataCancelamento.Value)));
            if (Versao < 2)
                confirmacao.Add(new XElement(t + "InfConfirmacaoCancelamento",
                    new XElement(t + "Sucesso", "true"),
                    new XElement(t + "DataHora", Xml.DataHora(n.DataCancelamento.Value))));
            return new XElement(r + "NfseCancelamento", confirmacao);
        }

        public XElement Mensagens(string codigo, string mensagem, string correcao)
        {
            var t = Tipos;
            return new XElement(t + "ListaMensagemRetorno",
                new XElement(t + "MensagemRetorno",
                    new XElement(t + "Codigo", codigo),
                    new XElement(t + "Mensagem", mensagem),
                    new XElement(t + "Correcao", correcao)));
        }

        public XElement ProtocoloInexistente()
        {
            return Mensagens(ErroProtocolo, "Número do protocolo de recebimento do lote inexistente na base de dados.",
                "Confira o número do protocolo informado.");
        }

        public XElement NfseInexistente(string numero)
        {
            return Mensagens(ErroNfse, "Número da NFS-e " + numero + " inexistente na base de dados para esse prestador.",
                "Confira o número da NFS-e informado.");
        }
    }
}
