/*
 * Declares three contracts whose types chain together: an assembler returns Objects, a signer
 * turns an Object into a string, and the web service client's send methods take strings.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections;

namespace RenriDex.Genericos
{
    public interface IObjectAssembler
    {
        Object GetELRO(ArrayList arRpss, Hashtable htLote);

        Object GetCSLRO(string cnpj, string inscricaoEmissor, string protocolo);

        Object GetCLRO(string cnpj, string inscricaoEmissor, string protocolo);

        Object GetCNO(String cnpj, String inscricaoEmissor, String numNfSe, String codCancelamento);
    }

    public interface IWebServiceClient
    {
        void SetParams(string codIbgeMunicipio, string ambiente, X509Certificate2 cert);
        void EnviarLoteRpsEnvio(string obj);
        void ConsultarSituacaoLoteRps(string obj);
        void ConsultarLoteRps(string obj);
        void CancelarNfse(string obj);
        /// <summary>
        /// The send methods return void, so the reply is read afterwards through this method.
        /// </summary>
        string GetXmlResponse();
    }

    public interface IXmlSigner
    {
        string SignELR(Object obj);
        string SignCSLR(Object obj);
        string SignCLR(Object obj);
        string SignCN(Object obj);
        void SetCert(X509Certificate2 cert);
    }
}
