// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// Londrina's SIGISS service (urn:sigiss_ws): GerarNota, CancelarNota, ConsultarNfseServicoPrestado, each
// answering RetornoNota (or the text of the query) and the DescricaoErros list.
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class ProvedorLondrina : Provedor
    {
        public ProvedorLondrina(Armazem armazem) : base("LondrinaV10", armazem) { }

        public override XElement Atender(ChamadaSoap chamada)
        {
            var op = chamada.Elemento;
            XNamespace ns = op.Name.Namespace;
            switch (op.Name.LocalName)
            {
                case "GerarNota":
                {
                    var rps = op.Achar("DescricaoRps");
                    var lote = Armazem.ReceberLote(Nome, null, rps.Texto("cnpj") ?? rps.Texto("cpf"), rps.Texto("ccm"), new[]
                    {
                        new RpsRecebido { Numero = rps.Texto("rps_num"), Serie = rps.Texto("rps_serie"), Tipo = rps.Texto("rps_tipo"), Conteudo = rps }
                    });
                    var nota = lote.Notas[0];
                    return Resposta(ns, "GerarNotaResponse", nota.Numero, nota.CodigoVerificacao,
                        "http://127.0.0.1/sigiss/nfse?nota=" + nota.Numero + "&cv=" + nota.CodigoVerificacao, null);
                }
                case "CancelarNota":
                {
                    var pedido = op.Achar("DescricaoCancelaNota");
                    var numero = pedido.Texto("nota");
                    var existente = Armazem.BuscarNota(Nome, numero);
                    if (existente == null || existente.Cancelada)
                        return Resposta(ns, "CancelarNotaResponse", 0, null, null,
                            existente == null ? "Nota " + numero + " não encontrada para o prestador." : "Nota " + numero + " já está cancelada.");
                    var nota = Armazem.Cancelar(Nome, numero, pedido.Texto("cod_cancelamento"));
                    return Resposta(ns, "CancelarNotaResponse", nota.Numero, null, null, null);
                }
                case "ConsultarNfseServicoPrestado":
                {
                    var numero = op.Achar("ConsultarNfseServicoPrestadoEnvio").Texto("numero_nfse");
                    var nota = Armazem.BuscarNota(Nome, numero);
                    var erros = new XElement("DescricaoErros");
                    string texto = null;
                    if (nota == null)
                        erros.Add(Erro("Nota " + numero + " não encontrada para o prestador."));
                    else
                        texto = new XElement("EspelhoNfse",
                            new XElement("Nfse",
                                new XElement("Numero", nota.Numero),
                                new XElement("CodigoVerificacao", nota.CodigoVerificacao),
                                new XElement("DataEmissao", Xml.DataHora(nota.DataEmissao)),
                                new XElement("Situacao", nota.Cancelada ? "Cancelada" : "Normal"))).ToString(SaveOptions.DisableFormatting);
                    return new XElement(ns + "ConsultarNfseServicoPrestadoResponse",
                        new XElement("ConsultarNfseServicoPrestadoResposta", texto), erros);
                }
            }
            return null;
        }

        private static XElement Resposta(XNamespace ns, string nome, long numero, string autenticidade, string link, string erro)
        {
            return new XElement(ns + nome,
                new XElement("RetornoNota",
                    new XElement("Resultado", erro == null ? 1 : 0),
                    new XElement("Nota", numero),
                    new XElement("autenticidade", autenticidade),
                    new XElement("LinkImpressao", link)),
                new XElement("DescricaoErros", erro == null ? null : Erro(erro)));
        }

        private static XElement Erro(string descricao)
        {
            return new XElement("item", new XElement("id", 1), new XElement("DescricaoProcesso", "Validação"), new XElement("DescricaoErro", descricao));
        }
    }
}
