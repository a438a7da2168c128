/*
 * Fallback IObjectAssembler that AssemblerFactory returns when a municipality's configured class
 * name has no mapping. Every builder method throws NotImplementedException, so the first build
 * call, such as GetCLRO in ConsultarLoteRps, stops the operation before anything is signed or
 * sent.
 */
using System;
using System.Collections;


namespace RenriDex.Genericos
{
    public class NotImplementedObjectAssembler : IObjectAssembler
    {
        #region IObjectAssembler Members

        public object GetELRO(ArrayList arRpss, Hashtable htLote)
        {
            throw new NotImplementedException();
        }

        public object GetCSLRO(string cnpj, string inscricaoEmissor, string protocolo)
        {
            throw new NotImplementedException();
        }

        public object GetCLRO(string cnpj, string inscricaoEmissor, string protocolo)
        {
            throw new NotImplementedException();
        }

        public object GetCNO(string cnpj, string inscricaoEmissor, string numNfSe, string codCancelamento)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
