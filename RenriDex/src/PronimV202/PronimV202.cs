/*
 * Implements the NFS-e adapter for this web-service family behind the Implementacao base: the
 * constructor, the generic entry points and the XML-to-text converter. The constructor reads the
 * municipality's expect100 setting into a static flag, which every service call in the class later
 * passes to EasySslValidator.OverrideValidation. It also fixes the culture of the constructing
 * thread, which the date and decimal parsing in the lot builders depends on. The generic entry
 * points only push a log context and delegate to the V2 methods. Errors are reported by writing
 * the thread-static RetNfseEasy and returning its serialized form.
 */
using System;
using System.Threading;
using log4net;
using RenriDex.Entidades;
using RenriDex.PronimV100;
using RenriDex.FrameWork;
using SharedUtils;

namespace RenriDex.PronimV202
{
    internal partial class PronimV202 : Implementacao
    {
        /// <summary>
        /// Shared by every instance, with one value per thread. Each failing call overwrites it
        /// before serializing its own error.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy;
        /// <summary>
        /// Static but not thread-static, so one value serves every instance and thread. Each
        /// constructor run overwrites it from its own municipality's configuration, and the value
        /// written last is what every later service call uses.
        /// </summary>
        internal static bool SetExpect100Continue;

        public PronimV202(string codIbgeMunicipio)
        {
            // Pushing onto the log4net NDC stack tags each log line written inside the block with
            // this name. Disposing the returned scope pops it again, so nested pushes build up a
            // context path.
            using (ThreadContext.Stacks["NDC"].Push("PronimV202"))
            {
                // Only the constructing thread gets en-US. DateTime.Parse and decimal.Parse in the
                // builders use the culture of whichever thread runs them; under en-US, '10.50'
                // parses as 10.5.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                //pega o valor do config e armazena.
                bool success;
                // TryParse writes the static field directly. Null or any text other than a
                // case-insensitive true or false fails and leaves the flag false.
                success = Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100), out SetExpect100Continue);
                if (!success)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // The generic send receives the text layout, so it goes through parsing and object
                // building before the signing and sending step.
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // Makes no service call and touches no state; a reply shows only that dispatch
                // reached this class for the given code.
                return string.Format("Método chamado PronimV202.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    // Drops exactly one leading character when the text does not start with '<'.
                    // With two such characters one remains and parsing fails into the catch. Empty
                    // text throws in Substring and null throws in StartsWith; both are reported as
                    // -1031.
                    if (!xml.StartsWith("<"))
                        xml = xml.Substring(1);
                    // Model '2' from the municipality settings selects the 2.02 protocol reader;
                    // any other value uses the 1.00 reader.
                    if (Main.GetModelo(codIbgeMunicipio) == "2")
                        return ProtocoloPronimV202.GetProtocolo(xml);
                    return ProtocoloPronimV100.GetProtocolo(xml);
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error(string.Format("[PronimV202] Erro em ws.ConverterXml2Txt().{0}--> Erro na analise do documento XML recebido. " +
                                                        "Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}",
                        Environment.NewLine, codIbgeMunicipio, xml), e);
                    string inner = MessageUtils.ExtractMessageAndStackTrace(e);
                    //lança erro mensagem no sistema
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou " +
                                                  "caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", inner);

                    // The service methods return SerializeToXml(), but this converter returns the
                    // error through MsgErrToStringTxt(), matching its text output.
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }
    }
}
