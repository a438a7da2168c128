// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// Valterel's WCF services WSEntrada (nfdEntrada, nfdEntradaCancelar) and WSSaida (nfdSaida). A tbnfd
// received gets a recibo (the protocol); nfdSaida answers the recibo's notes; cancelling marks them.
using System.Linq;
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class ProvedorValterel : ProvedorSoap
    {
        public ProvedorValterel(Armazem armazem) : base("ValterelV10", armazem)
        {
            Retorno = op => "return";
        }

        protected override XElement Processar(string operacao, XElement msg, ChamadaSoap chamada)
        {
            if (msg == null)
                return null;
            switch (operacao)
            {
                case "nfdEntrada": return Entrada(msg, chamada);
                case "nfdEntradaCancelar": return Cancelar(msg);
                case "nfdSaida": return Saida(msg);
            }
            return null;
        }

        private XElement Entrada(XElement tbnfd, ChamadaSoap chamada)
        {
            var nfds = tbnfd.Name.LocalName == "nfd" ? new[] { tbnfd } : tbnfd.Elements().Where(e => e.Name.LocalName == "nfd").ToArray();
            if (nfds.Length == 0)
                return Erro("Nenhuma nfd no documento enviado.");
            var lote = Armazem.ReceberLote(Nome, null, chamada.Parametro("cpfUsuario"), nfds[0].Texto("inscricaomunicipalemissor"),
                nfds.Select(n => new RpsRecebido { Numero = n.Texto("numeronfd"), Serie = n.Texto("codseriedocumento"), Conteudo = n }));
            return new XElement("nfd",
                new XElement("recibo",
                    new XElement("codrecibo", lote.Protocolo),
                    new XElement("datahora", lote.DataRecebimento.ToString("dd/MM/yyyy HH:mm:ss"))));
        }

        private XElement Saida(XElement nfd)
        {
            var recibo = nfd.Texto("codrecibo");
            var lote = Armazem.BuscarLote(Nome, recibo);
            if (lote == null)
                return new XElement("tbnfd", new XElement("nfderro",
                    new XElement("codigo", "101"), new XElement("mensagem", "Recibo " + recibo + " não encontrado.")));
            return new XElement("tbnfd", new XElement("nfdok", new XElement("NewDataSet",
                lote.Notas.Select(n => new XElement("NOTA_FISCAL",
                    new XElement("NumeroNota", n.Numero),
                    new XElement("ChaveValidacao", n.CodigoVerificacao),
                    new XElement("DataEmissao", n.DataEmissao.ToString("dd/MM/yyyy HH:mm:ss")),
                    new XElement("CodigoSerie", n.RpsSerie),
                    new XElement("NumeroRps", n.RpsNumero),
                    new XElement("Situacao", n.Cancelada ? "CANCELADA" : "EMITIDA"))))));
        }

        private XElement Cancelar(XElement nfd)
        {
            var numero = nfd.Texto("numeronf");
            var existente = Armazem.BuscarNota(Nome, numero);
            if (existente == null || existente.Cancelada)
                return Erro(existente == null ? "Nota fiscal " + numero + " não encontrada." : "Nota fiscal " + numero + " já está cancelada.");
            var nota = Armazem.Cancelar(Nome, numero, nfd.Texto("motivocancelamento"));
            return new XElement("nfd",
                new XElement("recibo",
                    new XElement("codrecibo", "C" + nota.Numero),
                    new XElement("datahora", nota.DataCancelamento.Value.ToString("dd/MM/yyyy HH:mm:ss"))),
                new XElement("numeronf", nota.Numero),
                new XElement("situacao", "CANCELADA"));
        }

        private static XElement Erro(string mensagem)
        {
            return new XElement("nfd", new XElement("nfderro", new XElement("codigo", "100"), new XElement("mensagem", mensagem)));
        }
    }
}
