/*
 * Builds the request for querying an RPS lot by protocol: GetCLRO fills a ConsultarLoteRpsEnvio
 * with the provider's CNPJ, municipal registration and protocol, and returns it typed as object.
 */
using RenriDex.Genericos;

namespace RenriDex.WebissV10
{
    public partial class WebissV10ObjectAssembler : IObjectAssembler
    {
        public object GetCLRO(string cnpj, string inscricaoEmissor, string protocolo)
        {
            ConsultarLoteRpsEnvio consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();

            consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
            consultarLoteRpsEnvio.Prestador.Cnpj = cnpj;
            consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
            consultarLoteRpsEnvio.Protocolo = protocolo;

            return consultarLoteRpsEnvio;
        }
    }
}
