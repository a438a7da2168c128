// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// Nota Imperial's ws_nfe (namespace "NFe"): PROCESSARPS (a lote of Reg20 RPS -> protocol),
// CONSULTANOTASPROTOCOLO (the lote's notes), CANCELANOTAELETRONICA.
using System.Linq;
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class ProvedorNotaImperial : Provedor
    {
        private static readonly XNamespace NFe = "NFe";

        public ProvedorNotaImperial(Armazem armazem) : base("NotaImperial", armazem) { }

        public override XElement Atender(ChamadaSoap chamada)
        {
            var op = chamada.Elemento;
            switch (op.Name.LocalName)
            {
                case "ws_nfe.PROCESSARPS":
                {
                    var sdt = op.Achar("SDTRPS");
                    var regs = sdt.Descendants().Where(e => e.Name.LocalName == "Reg20Item").ToList();
                    if (regs.Count == 0)
                        return Resposta("PROCESSARPS", "Sdt_processarpsout", false, Mensagem("E01", "Nenhum RPS (Reg20) no lote."));
                    var lote = Armazem.ReceberLote(Nome, null, sdt.Texto("CPFCNPJ"), op.Caminho("Login/CodigoContribuinte"),
                        regs.Select(r => new RpsRecebido { Numero = r.Texto("NumRps"), Serie = r.Texto("SerRps"), Tipo = r.Texto("TipoNFS"), Conteudo = r }));
                    return Resposta("PROCESSARPS", "Sdt_processarpsout", true, new XElement(NFe + "Protocolo", lote.Protocolo));
                }
                case "ws_nfe.CONSULTANOTASPROTOCOLO":
                {
                    var protocolo = op.Texto("Protocolo");
                    var lote = Armazem.BuscarLote(Nome, protocolo);
                    if (lote == null)
                        return Resposta("CONSULTANOTASPROTOCOLO", "Sdt_consultanotasprotocoloout", false, Mensagem("E12", "Protocolo " + protocolo + " não encontrado."));
                    return Resposta("CONSULTANOTASPROTOCOLO", "Sdt_consultanotasprotocoloout", true,
                        new XElement(NFe + "XML_Notas", new XElement(NFe + "Reg20", lote.Notas.Select(n => new XElement(NFe + "Reg20Item",
                            new XElement(NFe + "NumNf", n.Numero),
                            new XElement(NFe + "CodVernf", n.CodigoVerificacao),
                            new XElement(NFe + "DtEmiNf", n.DataEmissao.ToString("yyyy-MM-dd")),
                            new XElement(NFe + "SerRps", n.RpsSerie),
                            new XElement(NFe + "NumRps", n.RpsNumero))))));
                }
                case "ws_nfe.CANCELANOTAELETRONICA":
                {
                    var numero = op.Caminho("Nota/NumeroNota");
                    var existente = Armazem.BuscarNota(Nome, numero);
                    if (existente == null || existente.Cancelada)
                        return Resposta("CANCELANOTAELETRONICA", "Sdt_retornocancelanfe", false,
                            Mensagem(existente == null ? "E20" : "E21", existente == null ? "Nota " + numero + " não encontrada." : "Nota " + numero + " já está cancelada."));
                    Armazem.Cancelar(Nome, numero, op.Caminho("Nota/MotivoCancelamento"));
                    return Resposta("CANCELANOTAELETRONICA", "Sdt_retornocancelanfe", true, null);
                }
            }
            return null;
        }

        private static XElement Resposta(string operacao, string retorno, bool sucesso, XElement conteudo)
        {
            var ret = new XElement(NFe + retorno, new XElement(NFe + "Retorno", sucesso ? "true" : "false"));
            if (conteudo != null && conteudo.Name.LocalName != "Messages")
                ret.Add(conteudo);
            ret.Add(conteudo != null && conteudo.Name.LocalName == "Messages" ? conteudo : new XElement(NFe + "Messages"));
            return new XElement(NFe + ("ws_nfe." + operacao + "Response"), ret);
        }

        private static XElement Mensagem(string id, string descricao)
        {
            return new XElement(NFe + "Messages", new XElement(NFe + "Message",
                new XElement(NFe + "Id", id), new XElement(NFe + "Type", "1"), new XElement(NFe + "Description", descricao)));
        }
    }
}
