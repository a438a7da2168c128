// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// Assessor Público's single operation Nfse.Execute(Operacao, Usuario, Senha, Webxml): 1 sends an NFSE
// document (the reply is the protocol), 2 cancels a note of a lote, 3 answers a lote's notes.
using System.Linq;
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class ProvedorAssessorPublico : Provedor
    {
        public ProvedorAssessorPublico(Armazem armazem) : base("AssessorPublico", armazem) { }

        public override XElement Atender(ChamadaSoap chamada)
        {
            if (chamada.Elemento.Name.LocalName != "Nfse.Execute")
                return null;
            var nfse = Xml.Ler(chamada.Parametro("Webxml"));
            string resultado;
            switch (chamada.Parametro("Operacao"))
            {
                case "1": resultado = Enviar(nfse); break;
                case "2": resultado = Cancelar(nfse).ToString(SaveOptions.DisableFormatting); break;
                case "3": resultado = Consultar(nfse).ToString(SaveOptions.DisableFormatting); break;
                default: resultado = Inconsistencia("OPERACAO", "Operação inválida.").ToString(SaveOptions.DisableFormatting); break;
            }
            return Envolver(chamada.Elemento.Name.Namespace, "Nfse.ExecuteResponse", "Resultado", true, resultado);
        }

        private string Enviar(XElement nfse)
        {
            var ident = nfse.Achar("IDENTIFICACAO");
            var notas = nfse.Descendants().Where(e => e.Name.LocalName == "NOTA").ToList();
            if (notas.Count == 0)
                return Inconsistencia("NOTAS", "Nenhuma nota no arquivo.").ToString(SaveOptions.DisableFormatting);
            var lote = Armazem.ReceberLote(Nome, notas[0].Texto("LOTE"), null, ident.Texto("INSCRICAO"),
                notas.Select(n => new RpsRecebido { Numero = n.Texto("RPS"), Serie = n.Texto("SERIECOD"), Tipo = "1", Conteudo = n }));
            return lote.Protocolo;
        }

        private Lote BuscarLote(string lote)
        {
            return Armazem.BuscarLote(Nome, lote) ?? Armazem.BuscarLotePorNumero(Nome, null, lote);
        }

        private XElement Consultar(XElement nfse)
        {
            var numero = nfse.Achar("IDENTIFICACAO").Texto("LOTE");
            var lote = BuscarLote(numero);
            if (lote == null)
                return Inconsistencia(numero, "Lote " + numero + " não encontrado.");
            return new XElement("NFSE", new XElement("NOTAS", lote.Notas.Select(n => new XElement("NOTA",
                new XElement("COD", n.Numero),
                new XElement("RPS", n.RpsNumero),
                new XElement("LOTE", lote.NumeroLote),
                new XElement("SEQUENCIA", n.Rps.Texto("SEQUENCIA")),
                new XElement("DATA", n.DataEmissao.ToString("dd/MM/yyyy")),
                new XElement("HORA", n.DataEmissao.ToString("HH:mm:ss")),
                new XElement("SERIECOD", n.RpsSerie),
                new XElement("SITUACAO", n.Cancelada ? "CANCELADA" : "NORMAL")))));
        }

        private XElement Cancelar(XElement nfse)
        {
            var ident = nfse.Achar("IDENTIFICACAO");
            var numeroLote = ident.Texto("LOTE");
            var sequencia = ident.Texto("SEQUENCIA");
            var lote = BuscarLote(numeroLote);
            var nota = lote == null ? null : lote.Notas.FirstOrDefault(n => n.Rps.Texto("SEQUENCIA") == sequencia || n.RpsNumero == sequencia);
            if (nota == null)
                return Inconsistencia(numeroLote + "/" + sequencia, "Nota da sequência " + sequencia + " do lote " + numeroLote + " não encontrada.");
            if (nota.Cancelada)
                return Inconsistencia(numeroLote + "/" + sequencia, "Nota " + nota.Numero + " já está cancelada.");
            Armazem.Cancelar(Nome, nota.Numero.ToString(), null);
            return new XElement("NFSE", new XElement("NOTA", "NOTA " + nota.Numero + " CANCELADA COM SUCESSO"));
        }

        private static XElement Inconsistencia(string chave, string erro)
        {
            return new XElement("NFSE", new XElement("INCONSISTENCIA", new XElement("CHAVE", chave), new XElement("ERRO", erro)));
        }
    }
}
