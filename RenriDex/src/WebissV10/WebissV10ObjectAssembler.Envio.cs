/*
 * Builds the WebissV10 request objects for three operations: sending an RPS batch, querying a
 * batch's status by protocol, and cancelling an NFS-e. The input is plain strings, a list of tcRps
 * and a Hashtable of batch fields. The methods share no state. Each one fills a new request from
 * its own arguments only and returns it typed as object.
 */
using System.Collections;

namespace RenriDex.WebissV10
{
    public partial class WebissV10ObjectAssembler
    {
        /// <summary>
        /// Builds the batch from RPSs already assembled (tcRps) and the batch fields keyed by their
        /// element names (Cnpj, InscricaoMunicipal, NumeroLote, Id).
        /// </summary>
        public object GetELRO(ArrayList arRpss, Hashtable htLote)
        {
            EnviarLoteRpsEnvio enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();

            enviarLoteRpsEnvio.LoteRps = new tcLoteRps();
            // A key missing from htLote gives null here, because the Hashtable indexer returns
            // null. A value that is not a string throws InvalidCastException at the cast.
            enviarLoteRpsEnvio.LoteRps.Cnpj = (string) htLote["Cnpj"];
            enviarLoteRpsEnvio.LoteRps.InscricaoMunicipal = (string) htLote["InscricaoMunicipal"];
            enviarLoteRpsEnvio.LoteRps.NumeroLote = (string) htLote["NumeroLote"];
            // When Id is null or empty, it is built by joining Cnpj, InscricaoMunicipal and
            // NumeroLote after "Lote". For example, Cnpj "111", InscricaoMunicipal "22" and
            // NumeroLote "3" give "Lote111223". Null parts add nothing to the result.
            enviarLoteRpsEnvio.LoteRps.Id = string.IsNullOrEmpty((string) htLote["Id"])
                ? "Lote" + enviarLoteRpsEnvio.LoteRps.Cnpj + enviarLoteRpsEnvio.LoteRps.InscricaoMunicipal + enviarLoteRpsEnvio.LoteRps.NumeroLote
                : (string) htLote["Id"];
            // Copying into a tcRps[] throws InvalidCastException if any element of arRpss is not a
            // tcRps. An empty list gives an empty array, and QuantidadeRps is then 0.
            enviarLoteRpsEnvio.LoteRps.ListaRps = (tcRps[]) arRpss.ToArray(typeof(tcRps));
            enviarLoteRpsEnvio.LoteRps.QuantidadeRps = arRpss.Count;

            return enviarLoteRpsEnvio;
        }

        public object GetCSLRO(string cnpj, string inscricaoEmissor, string protocolo)
        {
            ConsultarSituacaoLoteRpsEnvio consultarSituacaoLoteRpsEnvio = new ConsultarSituacaoLoteRpsEnvio();

            consultarSituacaoLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
            consultarSituacaoLoteRpsEnvio.Prestador.Cnpj = cnpj;
            consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
            consultarSituacaoLoteRpsEnvio.Protocolo = protocolo;

            return consultarSituacaoLoteRpsEnvio;
        }

        /// <summary>
        /// Builds the cancellation request; the municipality code is not among the parameters, so
        /// IdentificacaoNfse.CodigoMunicipio stays 0.
        /// </summary>
        public object GetCNO(string cnpj, string inscricaoEmissor, string numNfSe, string codCancelamento)
        {
            CancelarNfseEnvio cancelarNfseEnvio = new CancelarNfseEnvio();

            cancelarNfseEnvio.Pedido = new tcPedidoCancelamento();
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            // The Id joins the literal "Canc" with the issuer's cnpj and the NFS-e number. For
            // example, cnpj "111" and numNfSe "45" give "Canc11145".
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id = "Canc" + cnpj + numNfSe;
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNfSe;

            return cancelarNfseEnvio;
        }
    }
}
