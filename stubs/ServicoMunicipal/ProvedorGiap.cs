// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// GIAP's run(token, xml, operacao): operation 5 issues the note of an Nfse/EmissaoNota, 4 cancels
// the Nfse/CancelaNota's note. The reply is returned as text, as the provider passes it on.
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class ProvedorGiap : ProvedorSoap
    {
        public ProvedorGiap(Armazem armazem) : base("GiapV10", armazem)
        {
            RetornoQualificado = false;
            Retorno = op => "return";
        }

        protected override XElement Processar(string operacao, XElement msg, ChamadaSoap chamada)
        {
            if (operacao != "run" || msg == null)
                return null;
            switch (chamada.Parametro("operacao"))
            {
                case "5":
                {
                    var emissao = msg.Achar("EmissaoNota");
                    if (emissao == null)
                        return Mensagem("10", "EmissaoNota não informada.");
                    var tomador = emissao.Achar("DadosTomador");
                    var lote = Armazem.ReceberLote(Nome, null, chamada.Parametro("token"), emissao.Texto("InscricaoMunicipal"), new[]
                    {
                        new RpsRecebido { Numero = emissao.Texto("IdBloco"), Conteudo = emissao }
                    });
                    var nota = lote.Notas[0];
                    return new XElement("retorno", new XElement("notaFiscal",
                        new XElement("numeroNota", nota.Numero),
                        new XElement("codigoVerificacao", nota.CodigoVerificacao),
                        new XElement("dataEmissao", Xml.DataHora(nota.DataEmissao)),
                        new XElement("tomador", tomador == null ? null : tomador.Texto("RazaoSocial")),
                        new XElement("situacao", "Emitida")));
                }
                case "4":
                {
                    var pedido = msg.Achar("CancelaNota");
                    var numero = pedido.Texto("NumeroNota");
                    var existente = Armazem.BuscarNota(Nome, numero);
                    if (existente == null || existente.Cancelada)
                        return Mensagem(existente == null ? "40" : "41", existente == null ? "Nota " + numero + " não encontrada." : "Nota " + numero + " já está cancelada.");
                    var nota = Armazem.Cancelar(Nome, numero, pedido.Texto("CodigoMotivo"));
                    return new XElement("retorno", new XElement("notaFiscal",
                        new XElement("numeroNota", nota.Numero),
                        new XElement("dataCancelamento", Xml.DataHora(nota.DataCancelamento.Value)),
                        new XElement("situacao", "Cancelada")));
                }
            }
            return Mensagem("1", "Operação inválida.");
        }

        private static XElement Mensagem(string codigo, string descricao)
        {
            return new XElement("retorno", new XElement("mensagem", new XElement("codigo", codigo), new XElement("descricao", descricao)));
        }
    }
}
