// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// the DSF layout (ReqEnvioLoteRPS, ReqConsultaLote, ConsultaSeqRps, ReqCancelamentoNFSe). The reply
// root is in the "lote" namespace, its content unqualified; the lote number it gives is the protocol.
using System;
using System.Linq;
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class ProvedorDsf : ProvedorSoap
    {
        private static readonly XNamespace Lote = "http://localhost:8080/WsNFe2/lote";

        public ProvedorDsf(Armazem armazem) : base("DsfV10", armazem) { }

        protected override XElement Processar(string operacao, XElement msg, ChamadaSoap chamada)
        {
            if (msg == null)
                return null;
            switch (msg.Name.LocalName)
            {
                case "ReqEnvioLoteRPS": return Enviar(msg);
                case "ReqConsultaLote": return ConsultarLote(msg);
                case "ConsultaSeqRps": return ConsultarSequencial(msg);
                case "ReqCancelamentoNFSe": return Cancelar(msg);
            }
            return null;
        }

        private XElement Enviar(XElement msg)
        {
            var cab = msg.Element("Cabecalho") ?? msg.Achar("Cabecalho");
            var rpss = msg.Achar("Lote").Elements().Where(e => e.Name.LocalName == "RPS").ToList();
            var lote = Armazem.ReceberLote(Nome, null, cab.Texto("CPFCNPJRemetente"), rpss.Select(r => r.Texto("InscricaoMunicipalPrestador")).FirstOrDefault(),
                rpss.Select(r => new RpsRecebido
                {
                    Numero = r.Texto("NumeroRPS"),
                    Serie = r.Texto("SerieRPS"),
                    Tipo = r.Texto("TipoRPS"),
                    Conteudo = r
                }));
            lote.NumeroLote = lote.Protocolo;
            return new XElement(Lote + "RetornoEnvioLoteRPS",
                Cabecalho(cab.Texto("CodCidade"), true, lote, cab.Texto("CPFCNPJRemetente")),
                new XElement("ChavesNFSeRPS", lote.Notas.Select(n => new XElement("ChaveNFSeRPS", ChaveNFe(n), ChaveRps(n)))));
        }

        private XElement ConsultarLote(XElement msg)
        {
            var cab = msg.Achar("Cabecalho");
            var lote = Armazem.BuscarLote(Nome, cab.Texto("NumeroLote"));
            if (lote == null)
                return new XElement(Lote + "RetornoConsultaLote",
                    Cabecalho(cab.Texto("CodCidade"), false, null, cab.Texto("CPFCNPJRemetente")),
                    Erro("1302", "Lote " + cab.Texto("NumeroLote") + " não encontrado para o remetente."));
            return new XElement(Lote + "RetornoConsultaLote",
                Cabecalho(cab.Texto("CodCidade"), true, lote, cab.Texto("CPFCNPJRemetente")),
                new XElement("ListaNFSe", lote.Notas.Select(n => new XElement("ConsultaNFSe",
                    new XElement("NumeroNFe", n.Numero),
                    new XElement("CodigoVerificacao", n.CodigoVerificacao),
                    new XElement("SerieRPS", n.RpsSerie),
                    new XElement("NumeroRPS", n.RpsNumero),
                    new XElement("DataEmissaoRPS", n.Rps.Texto("DataEmissaoRPS")),
                    new XElement("TipoRecolhimento", n.Rps.Texto("TipoRecolhimento"))))));
        }

        private XElement ConsultarSequencial(XElement msg)
        {
            var cab = msg.Achar("Cabecalho");
            var im = cab.Texto("IMPrestador");
            var ultimo = Armazem.Notas(Nome, null)
                .Where(n => (n.InscricaoMunicipal ?? "").TrimStart('0') == (im ?? "").TrimStart('0'))
                .Select(n => { long x; return long.TryParse(n.RpsNumero, out x) ? x : 0; })
                .DefaultIfEmpty(0).Max();
            return new XElement(Lote + "RetornoConsultaSeqRps",
                new XElement("Cabecalho",
                    new XElement("CodCid", cab.Texto("CodCid")),
                    new XElement("IMPrestador", im),
                    new XElement("CPFCNPJRemetente", cab.Texto("CPFCNPJRemetente")),
                    new XElement("SeriePrestacao", cab.Texto("SeriePrestacao")),
                    new XElement("NroUltimoRps", ultimo),
                    new XElement("Versao", 1)));
        }

        private XElement Cancelar(XElement msg)
        {
            var cab = msg.Achar("Cabecalho");
            var canceladas = new XElement("NotasCanceladas");
            var erros = new XElement("Erros");
            foreach (var pedido in msg.Achar("Lote").Elements().Where(e => e.Name.LocalName == "Nota"))
            {
                var numero = pedido.Texto("NumeroNota");
                var existente = Armazem.BuscarNota(Nome, numero);
                if (existente == null || existente.Cancelada)
                {
                    erros.Add(Evento("Erro", existente == null ? "1305" : "1306",
                        existente == null ? "NFS-e " + numero + " não encontrada para o prestador." : "NFS-e " + numero + " já está cancelada."));
                    continue;
                }
                var nota = Armazem.Cancelar(Nome, numero, pedido.Texto("MotivoCancelamento"));
                canceladas.Add(new XElement("Nota",
                    new XElement("InscricaoMunicipalPrestador", pedido.Texto("InscricaoMunicipalPrestador")),
                    new XElement("NumeroNota", nota.Numero),
                    new XElement("CodigoVerificacao", nota.CodigoVerificacao),
                    new XElement("MotivoCancelamento", nota.CodigoCancelamento)));
            }
            return new XElement(Lote + "RetornoCancelamentoNFSe",
                new XElement("Cabecalho",
                    new XElement("CodCidade", cab.Texto("CodCidade")),
                    new XElement("Sucesso", erros.HasElements ? "false" : "true"),
                    new XElement("CPFCNPJRemetente", cab.Texto("CPFCNPJRemetente")),
                    new XElement("Versao", 1)),
                erros.HasElements ? erros : null,
                canceladas.HasElements ? canceladas : null);
        }

        private static XElement Cabecalho(string codCidade, bool sucesso, Lote lote, string cnpj)
        {
            var cab = new XElement("Cabecalho",
                new XElement("CodCidade", codCidade),
                new XElement("Sucesso", sucesso ? "true" : "false"));
            if (lote != null)
                cab.Add(new XElement("NumeroLote", lote.NumeroLote));
            cab.Add(new XElement("CPFCNPJRemetente", cnpj));
            if (lote != null)
                cab.Add(new XElement("DataEnvioLote", Xml.DataHora(lote.DataRecebimento)),
                    new XElement("QtdNotasProcessadas", lote.Notas.Count),
                    new XElement("ValorTotalServicos", lote.Notas.Sum(n => Decimal(n.Rps.Texto("ValorTotal") ?? n.Rps.Caminho("Itens/Item/ValorTotal")))),
                    new XElement("ValorTotalDeducoes", "0"));
            cab.Add(new XElement("Versao", 1));
            return cab;
        }

        private static decimal Decimal(string valor)
        {
            decimal d;
            return decimal.TryParse(valor, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        private static XElement ChaveNFe(Nota n)
        {
            return new XElement("ChaveNFe",
                new XElement("InscricaoPrestador", n.InscricaoMunicipal),
                new XElement("NumeroNFe", n.Numero),
                new XElement("CodigoVerificacao", n.CodigoVerificacao),
                new XElement("RazaoSocialPrestador", n.Rps.Texto("RazaoSocialPrestador")));
        }

        private static XElement ChaveRps(Nota n)
        {
            return new XElement("ChaveRPS",
                new XElement("InscricaoPrestador", n.InscricaoMunicipal),
                new XElement("SerieRPS", n.RpsSerie),
                new XElement("NumeroRPS", n.RpsNumero),
                new XElement("DataEmissaoRPS", n.Rps.Texto("DataEmissaoRPS")),
                new XElement("RazaoSocialPrestador", n.Rps.Texto("RazaoSocialPrestador")));
        }

        private static XElement Erro(string codigo, string descricao)
        {
            return new XElement("Erros", Evento("Erro", codigo, descricao));
        }

        private static XElement Evento(string nome, string codigo, string descricao)
        {
            return new XElement(nome, new XElement("Codigo", codigo), new XElement("Descricao", descricao));
        }
    }
}
