// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// Saatri's WCF service Infse (namespace http://tempuri.org/): the ABRASF 2.01 operations, and
// IncluirOutrasInformacoesNaNfse, which writes OutrasInformacoes into a kept NFS-e.
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class ProvedorSaatri : ProvedorAbrasfSoap
    {
        public ProvedorSaatri(Armazem armazem) : base("SaatriV21", armazem, new Abrasf("SaatriV21", armazem, "http://www.abrasf.org.br/nfse.xsd")) { }

        protected override XElement Processar(string operacao, XElement mensagem, ChamadaSoap chamada)
        {
            if (operacao != "IncluirOutrasInformacoesNaNfse")
                return base.Processar(operacao, mensagem, chamada);
            var t = Abrasf.Tipos;
            var numero = chamada.Parametro("numeroNfse");
            var nota = Armazem.BuscarNota(Nome, numero);
            if (nota == null || nota.CodigoVerificacao != (chamada.Parametro("codigoVerificacao") ?? "").Trim())
                return new XElement(t + "IncluirOutrasInformacoesNaNfseResposta", Abrasf.NfseInexistente(numero));
            nota.OutrasInformacoes = chamada.Parametro("outrasInformacoes");
            return new XElement(t + "IncluirOutrasInformacoesNaNfseResposta",
                new XElement(t + "ListaNfse", Abrasf.CompNfse(t, nota)));
        }
    }
}
