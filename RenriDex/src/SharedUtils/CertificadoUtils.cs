/*
 * Loads an X509 certificate from a PFX file path, a Base64 PFX text or a thumbprint looked up in
 * the personal stores, then grades it as Ok, expired, lacking a private key, lacking a chain or
 * null. GetCertificate chooses the source and catches every load failure, so any error ends as a
 * null certificate. For PFX input, CarregarPfx picks the main certificate and puts the remaining
 * ones into a collection it shares with the caller. VerificarSituacao then hands that collection
 * to CadeiaCompleta as extra chain material. A certificate found in a store starts with an empty
 * collection, so only installed certificates can complete its chain.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using log4net;

namespace SharedUtils
{
    /// <summary>
    /// Carrega o certificado digital de um arquivo PFX (com senha), do repositório pessoal (My) do
    /// usuário ou da máquina pelo ThumbPrint, ou de um PFX em Base64, e informa a sua situação.
    /// </summary>
    public static class CertificadoUtils
    {
        /// <summary>
        /// Load failures are logged as errors; chain details and store failures only at debug
        /// level.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(CertificadoUtils));

        /// <summary>
        /// The names are indexed by the numeric enum value, so their order must match values 0 to
        /// 5. Enum.ToString gives no fixed choice among names that share a value, so the log line
        /// uses this array to always print the main name.
        /// </summary>
        private static readonly string[] NomesSituacao = { "Ok", "Vencido", "SemCadeia", "SemChavePrivada", "Nulo", "Indefinida" };

        /// <summary>
        /// Situação do certificado carregado. Os nomes de uma mesma situação compartilham o valor.
        /// </summary>
        public enum SituacaoCertificado
        {
            Ok = 0,
            Vencido = 1,
            SemCadeia = 2,
            SemChavePrivada = 3,
            Nulo = 4,
            Indefinida = 5,

            OK = Ok,
            Normal = Ok,
            Sucesso = Ok,
            Valido = Ok,
            Valida = Ok,
            CertificadoValido = Ok,
            CertificadoCarregado = Ok,
            DentroDoPrazoDeUso = Ok,

            Vencida = Vencido,
            VENCIDO = Vencido,
            CertificadoVencido = Vencido,
            CERT_VENCIDO = Vencido,
            CERT_EXPIRADO = Vencido,
            Expirado = Vencido,
            Expired = Vencido,
            VencidoOuIndisponivel = Vencido,
            VencidoOuNaoIniciado = Vencido,
            VencidoValido = Vencido,

            SemCadeiaCompleta = SemCadeia,
            QuebradaCadeia = SemCadeia,
            CadeiaCompletaNaoEncotrada = SemCadeia,
            CadeiaIncompleta = SemCadeia,
            CadeiaNaoCompleta = SemCadeia,
            CadeiaCertificacaoIncompleta = SemCadeia,
            CadeiaInvalida = SemCadeia,
            CadeiaNaoValida = SemCadeia,
            CarregadoSemCadeia = SemCadeia,
            CertificadoSemCadeia = SemCadeia,
            CertificadoSemCadeiaCompleta = SemCadeia,
            CertificadoCadeiaIncompleta = SemCadeia,
            CertificadoNaoPossuiCadeia = SemCadeia,
            CertificadoFaltandoCertificationAuthority = SemCadeia,
            CertificadoIncompleto = SemCadeia,
            CERTIFICADO_INCOMPLETO = SemCadeia,
            CERT_CADEIA_INCOMPLETA = SemCadeia,
            CERT_INVALIDO = SemCadeia,
            IncompletaInvalida = SemCadeia,
            IncompleteChain = SemCadeia,
            Incompleto = SemCadeia,
            NaoAncorado = SemCadeia,
            NaoPossuiAChain = SemCadeia,
            NaoPossuiCadeiaCompleta = SemCadeia,
            Off_Line = SemCadeia,

            ExisteCertificadoNaoPossuiChavePrivada = SemChavePrivada,
            Carregamento = SemChavePrivada,

            Nula = Nulo,
            NULO = Nulo,
            Null = Nulo,
            CERT_NULO = Nulo,
            StoreNulo = Nulo,
            CertificadoVazio = Nulo,
            CertificadoNulo = Nulo,
            CertificadoNull = Nulo,
            CertificadoNuloOuErroCarregar = Nulo,
            CertificadoNuloOuInexistente = Nulo,
            CertificadoNaoEncontrado = Nulo,
            NaoEncontradoOuNulo = Nulo,
            NuloInexiste = Nulo,
            Inexistente = Nulo,
            Invalido = Nulo,
            Erro = Nulo,
            Outro = Nulo,
            ProblemaCarregarCertificado = Nulo,
            NaoCarregadoProblemaNaInstalacao = Nulo
        }

        /// <summary>
        /// Carrega o certificado: arquivo PFX existente (com a senha), ThumbPrint (repositório My do
        /// usuário e depois da máquina) ou conteúdo PFX em Base64. Com usaKeyStorageFlags a chave
        /// privada é importada no repositório da máquina e persistida.
        /// O certificado carregado é devolvido também quando a situação não é Ok; null quando não
        /// foi possível carregá-lo (situação Nulo).
        /// </summary>
        public static X509Certificate2 GetCertificate(string certFileNameOrThumbPrint, string senha, bool usaKeyStorageFlags, out SituacaoCertificado situacao)
        {
            // The out parameter is set before the early return, so blank input gives null and Nulo
            // without any log entry.
            situacao = SituacaoCertificado.Nulo;
            if (string.IsNullOrWhiteSpace(certFileNameOrThumbPrint))
                return null;

            // With the flag, the private key goes to the machine key set, is kept after the object
            // is disposed and can be exported. Without it, the default key set is used.
            var flags = usaKeyStorageFlags
                ? X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable
                : X509KeyStorageFlags.DefaultKeySet;

            X509Certificate2 certificado = null;
            var cadeia = new X509Certificate2Collection();
            try
            {
                var valor = certFileNameOrThumbPrint.Trim();
                // A path to an existing file is tried first, so a file whose name looks like a
                // thumbprint is still read as a PFX.
                if (File.Exists(valor))
                {
                    certificado = CarregarPfx(File.ReadAllBytes(valor), senha, flags, cadeia);
                }
                else
                {
                    // All characters that are not hex are removed and the rest is uppercased. A
                    // thumbprint pasted with spaces, such as 40 hex digits plus 19 spaces (59
                    // characters), becomes 40 hex characters and passes the test below. A Base64
                    // PFX is far longer than 80 characters and falls through to decoding.
                    var thumbPrint = Regex.Replace(valor, @"[^0-9A-Fa-f]", string.Empty).ToUpperInvariant();
                    if (thumbPrint.Length == 40 && valor.Length < 80)
                        certificado = BuscarNoRepositorio(thumbPrint, StoreLocation.CurrentUser) ?? BuscarNoRepositorio(thumbPrint, StoreLocation.LocalMachine);
                    else
                        certificado = CarregarPfx(Convert.FromBase64String(valor), senha, flags, cadeia);
                }
            }
            catch (Exception ex)
            {
                // Any failure here ends in a null certificate: bad Base64, a wrong password, an
                // unreadable file. Whatever was already added to cadeia is ignored, because
                // VerificarSituacao returns Nulo first.
                Log.Error(string.Format("Erro ao carregar o certificado [{0}].", certFileNameOrThumbPrint), ex);
                certificado = null;
            }

            situacao = VerificarSituacao(certificado, cadeia);
            Log.Debug(string.Format("Situação do certificado: [{0}].", NomesSituacao[(int)situacao]));
            return certificado;
        }

        /// <summary>
        /// Ok; Vencido fora do prazo de validade; SemChavePrivada; SemCadeia quando a cadeia não pode
        /// ser montada até uma raiz (com os certificados do próprio PFX e os dos repositórios).
        /// </summary>
        private static SituacaoCertificado VerificarSituacao(X509Certificate2 certificado, X509Certificate2Collection cadeia)
        {
            // The checks run in a fixed order and the first failure wins. An expired certificate
            // without a private key therefore reports Vencido, not SemChavePrivada.
            if (certificado == null)
                return SituacaoCertificado.Nulo;

            var agora = DateTime.Now;
            // The certificate is also out of date before NotBefore, not only after NotAfter.
            if (agora > certificado.NotAfter || agora < certificado.NotBefore)
                return SituacaoCertificado.Vencido;

            if (!certificado.HasPrivateKey)
                return SituacaoCertificado.SemChavePrivada;

            if (!CadeiaCompleta(certificado, cadeia))
                return SituacaoCertificado.SemCadeia;

            return SituacaoCertificado.Ok;
        }

        private static bool CadeiaCompleta(X509Certificate2 certificado, X509Certificate2Collection cadeia)
        {
            try
            {
                using (var chain = new X509Chain())
                {
                    // Revocation is not checked, so no CRL or OCSP lookup is made. An untrusted
                    // root is allowed, so a chain ending at an uninstalled root can still build.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    // Certificates from the PFX are offered as intermediates, so a chain exported
                    // with the file can complete without being installed.
                    chain.ChainPolicy.ExtraStore.AddRange(cadeia);

                    if (!chain.Build(certificado))
                    {
                        foreach (var status in chain.ChainStatus)
                            Log.Debug(string.Format("Cadeia do certificado: [{0}] {1}", status.Status, status.StatusInformation));
                        return false;
                    }

                    // A cadeia tem que chegar a uma raiz (autoassinada).
                    var raiz = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                    // Because untrusted roots are allowed, this requires the last element to be
                    // self-issued (raw subject equal to raw issuer). A chain that stops at an
                    // intermediate counts as incomplete.
                    return raiz.SubjectName.RawData.SequenceEqual(raiz.IssuerName.RawData);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Erro ao verificar a cadeia do certificado.", ex);
                // Any error while building the chain is reported as SemCadeia, not as a load
                // failure.
                return false;
            }
        }

        private static X509Certificate2 CarregarPfx(byte[] pfx, string senha, X509KeyStorageFlags flags, X509Certificate2Collection cadeia)
        {
            var colecao = new X509Certificate2Collection();
            colecao.Import(pfx, senha, flags);

            X509Certificate2 certificado = null;
            foreach (var item in colecao)
            {
                // The first certificate with a private key becomes the main one. With no private
                // key present, the first certificate is used, and it later grades as
                // SemChavePrivada.
                if (certificado == null && item.HasPrivateKey)
                    certificado = item;
            }
            if (certificado == null && colecao.Count > 0)
                certificado = colecao[0];

            // Comparison is by reference, so every imported object except the chosen one goes into
            // the caller's chain collection.
            foreach (var item in colecao)
            {
                if (item != certificado)
                    cadeia.Add(item);
            }
            // A single imported certificate triggers the extra read of the file's other
            // certificates. An empty import skips it and returns null.
            if (colecao.Count == 1)
                AdicionarCadeiaPfxMono(pfx, senha, certificado, cadeia);
            return certificado;
        }

        /// <summary>
        /// No Mono a importação do PFX devolve só o certificado com a chave; os demais certificados do
        /// arquivo (a cadeia exportada junto) são lidos com o leitor PKCS12 do próprio Mono.
        /// </summary>
        private static void AdicionarCadeiaPfxMono(byte[] pfx, string senha, X509Certificate2 certificado, X509Certificate2Collection cadeia)
        {
            // The PKCS12 reader is looked up only when the Mono.Runtime type exists; on other
            // runtimes the method returns at once.
            var tipoPkcs12 = Type.GetType("Mono.Runtime") == null ? null
                : Type.GetType("Mono.Security.X509.PKCS12, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (tipoPkcs12 == null)
                return;
            try
            {
                // The reader is built through reflection from the PFX bytes and password. Each
                // certificate it lists is rebuilt from its RawData.
                var pkcs12 = Activator.CreateInstance(tipoPkcs12, pfx, senha);
                foreach (var item in (System.Collections.IEnumerable)tipoPkcs12.GetProperty("Certificates").GetValue(pkcs12, null))
                {
                    var outro = new X509Certificate2((byte[])item.GetType().GetProperty("RawData").GetValue(item, null));
                    // The main certificate is skipped by thumbprint, since here it is a different
                    // object from the one already chosen.
                    if (outro.Thumbprint != certificado.Thumbprint)
                        cadeia.Add(outro);
                }
            }
            catch (Exception ex)
            {
                // A failure here leaves the chain as it is; the certificate still loads and may
                // then grade as SemCadeia.
                Log.Debug("Cadeia do PFX não lida: " + ex.Message);
            }
        }

        private static X509Certificate2 BuscarNoRepositorio(string thumbPrint, StoreLocation local)
        {
            var store = new X509Store(StoreName.My, local);
            try
            {
                // OpenExistingOnly makes a missing store throw, which is caught below and turned
                // into null, so the next location can be tried.
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                // validOnly is false, so expired certificates are also found and are then reported
                // as Vencido. Only the first match is returned.
                var encontrados = store.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, false);
                return encontrados.Count > 0 ? encontrados[0] : null;
            }
            catch (Exception ex)
            {
                Log.Debug(string.Format("Repositório My de {0} não disponível: {1}", local, ex.Message));
                return null;
            }
            finally
            {
                // Close runs even when Open failed.
                store.Close();
            }
        }
    }
}
