/*
 * Validates the license for a batch of NFS-e records before it is processed. It pulls the issuer
 * CNPJ and issue date out of either an XML batch or one of several pipe-delimited or fixed-width
 * TXT layouts, then checks a '<cnpj>.license' file in the configured licenses directory.
 * ValidarLicenciamento drives the flow: ObterDataCnpjNumRps extracts the data, GerenciarLicenca
 * creates or renews the file through the licensing web service, and ValidarCnpjData runs ordered
 * checks on it. If the batch CNPJ's own license fails, the same checks run against
 * '00000000000000.license'. Check failures come back as RetNfseEasy values with a negative code,
 * while layout and XML-root errors are thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.Reflection;
using System.Text.RegularExpressions;
using SharedUtils;

namespace RenriDex.FrameWork
{
    /// <summary>
    /// All members are static and log through ProjetoBase.Log.
    /// </summary>
    class ProcessarLicencaEasy : ProjetoBase
    {

        #region -- Métodos Licenciamento: ProcessarLicencaEasy --

        /// <summary>
        /// Obter CNPJ e Data de Emissão (Recurso de Validação de Licença)
        /// </summary>
        /// <param name="conteudoLoteTxt">Conteúdo do lote TXT</param>
        /// <param name="codIbgeMunicipio">Código de Município para implementação de nova funcionalidade</param>
        /// <returns></returns>
        internal static string[] ObterDataCnpjNumRps(string conteudoLoteTxt, string codIbgeMunicipio)
        {
            // Returns a two-slot array: [0] is the issuer CNPJ and [1] is the issue date, both as
            // text read from the batch. Valid XML is read by regex. Any other content is read as
            // TXT, either in the GN layout or in the layout named by the municipality's ALayout
            // setting. The NDC push labels every log line written inside this block and is popped
            // when the using ends.
            using (log4net.ThreadContext.Stacks["NDC"].Push("ObterDataCnpjNumRps"))
            {
                string dataEmissao = string.Empty;
                string cnpj = string.Empty;
                string numRps = string.Empty;
                // On the XML path a slot stays null when its regex finds nothing. On the TXT path
                // both slots are overwritten with cnpj and dataEmissao, which start out empty.
                string[] d_and_c = new string[2];
                string _error = string.Empty;
                // IsValidXmlDoc returns false for ordinary TXT content, so this test also decides
                // between the XML reader and the TXT readers.
                if (IsValidXmlDoc(conteudoLoteTxt, out _error))
                {
                    // The first case-insensitive match wins, and digits must follow the '>'
                    // directly. So '<Cnpj>123</Cnpj>' yields '123', while a closing tag or a
                    // wrapper such as 'CpfCnpj>' followed by '<' does not match.
                    Regex regex = new Regex(@"Cnpj\>(\d+)", RegexOptions.IgnoreCase);
                    Match match = regex.Match(conteudoLoteTxt);
                    if (match.Success)
                    {
                        d_and_c[0] = match.Groups[1].Value;
                    }
                    // This match is case-sensitive and captures only digits, '-', 'T' and ':'
                    // after the tag. Group 2 is the value and group 1 also includes the tag name.
                    // The capture stops at the first other character, such as '<' or the '.' of
                    // fractional seconds.
                    regex = new Regex(@"(DataEmissao\>([0-9\-T:]+))", RegexOptions.Multiline);
                    match = regex.Match(conteudoLoteTxt);

                    if (match.Success)
                    {
                        d_and_c[1] = match.Groups[2].Value;
                    }
                }
                else
                {
                    // GN content uses fixed record tags (GN01, GN21, GN10) and needs no
                    // municipality setting.
                    bool flagLayout = conteudoLoteTxt.StartsWith("GN");
                    if (flagLayout)
                    {
                        try
                        {
                            cnpj = ObterCnpj(conteudoLoteTxt);
                            dataEmissao = ObterDataEmissao(conteudoLoteTxt);
                        }
                        catch (Exception)
                        {
                            // Any failure in the GN readers, such as a matching line with too few
                            // '|' fields, reaches the caller as this generic exception instead of
                            // the original one.
                            throw new Exception("Erro ao obter CNPJ e Data de emissão (Genérico) - Validação licença.");
                        }
                    }
                    else
                    {
                        StringReader strReader = null;
                        string ALayout = string.Empty;
                        try
                        {
                            // These three templates are used only in the Fatal log messages after
                            // the loop, to show the expected field order.
                            string _layout_A = "A|IdLote|NumLote|CnpjPrestador|InscricaoPrestador|QuantidadeRps|";
                            string _layout_D = @"D|IdRps|DataEmissao|NaturezaOperacao|RegimeEspecialTributacao|OptanteSimplesNacional|IncentivadorCultural|Status|";
                            string _layout_H = "H | CpfCnpjP | InscricaoP |";

                            strReader = new StringReader(conteudoLoteTxt);
                            string line;

                            // Procurar pelo codigo de municipio na lista existente
                            try
                            {
                                // The municipality's layout name selects the case in the switch
                                // below. An unknown code is logged as Fatal and rethrown as
                                // NotImplementedException, which ValidarLicenciamento does not
                                // catch.
                                ALayout = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.ALayout);
                            }
                            catch (Exception err)
                            {
                                string msgError = string.Format("Codigo de Município {0} não implementado. Gerado registro no Log.", codIbgeMunicipio);
                                ProjetoBase.Log.Fatal(msgError, err);
                                throw new NotImplementedException(msgError);
                            }

                            ProjetoBase.Log.Debug(string.Format("Lendo arquivo de dados TXT."));

                            // Every line is examined. When several lines match a record type, the
                            // last one wins, because each match overwrites cnpj or dataEmissao.
                            while ((line = strReader.ReadLine()) != null)
                            {
                                #region "Filtro"

                                // Validando se linha tem indicador de layout possível!
                                int pos = line.Trim("\n\r ".ToCharArray()).IndexOf('|');
                                // pos is the index of the first '|' after trimming CR, LF and
                                // spaces, and only positions 1 to 5 count as a record tag. For
                                // example 'A|' gives 1 and 'N08|' gives 3. A line without '|' (-1)
                                // or starting with '|' (0) is skipped by every pipe-layout branch.
                                bool flagIndicadorLinha = ((pos > 0 & pos < 6) ? true : false);

                                #endregion

                                // The comparison is exact and case-sensitive on the setting text,
                                // and any unlisted layout name falls to default.
                                switch (ALayout)
                                {
                                    case "TiplanSPV22":
                                        // The whole content, not the current line, decides the
                                        // sub-format. Content starting with '1' is fixed-width
                                        // with a one-character record type; anything else is read
                                        // as the A/D pipe layout.
                                        if (conteudoLoteTxt.Trim().StartsWith("1"))
                                        { 
                                            // A line shorter than the range read here, including
                                            // an empty line, throws ArgumentOutOfRangeException,
                                            // and it is not caught in this method.
                                            switch (line.Substring(0, 1))
                                            {
                                                case "1":
                                                    // In the fixed-width form, the CNPJ is the 14
                                                    // characters at offsets 28 to 41 of record type 1.
                                                    cnpj = line.Substring(28, 14);
                                                    break;
                                                case "2":
                                                    // The issue date is the 8 characters at offsets 23
                                                    // to 30 of record type 2. Because its length is 8,
                                                    // ValidarPeriodoLicenca later parses it as yyyyMMdd.
                                                    dataEmissao = line.Substring(23, 8);
                                                    break;
                                                case "3":
                                                    break;
                                                case "9":
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            if (line.Trim("\n\r ".ToCharArray()).ToUpper().StartsWith("A") & flagIndicadorLinha)
                                            {
                                                // Fields are split from the untrimmed line, so for
                                                // 'A|1|5|123|456|2|' field 3 is '123'.
                                                cnpj = line.Split('|')[3].Trim();
                                            }
                                            if (line.Trim("\n\r ".ToCharArray()).ToUpper().StartsWith("D") & flagIndicadorLinha)
                                            {
                                                dataEmissao = line.Split('|')[2].Trim();
                                            }
                                            else { }
                                        }
                                        break;
                                    case "QuatroRSistemasV20":
                                    case "AtendenetV2":
                                    case "SaatriV21":
                                    case "GiapV10":
                                    case "FiorilliV21":
                                    case "VitoriaESV21":
                                    case "JoaoPessoaPBV20":
                                    case "DorsarioV20":
                                    case "GovDigitalV21":
                                        // For these layouts the date is field 2 of a D line and
                                        // the CNPJ is field 1 of an H line; A lines are ignored.
                                        if (line.Trim("\n\r ".ToCharArray()).ToUpper().StartsWith("D") & flagIndicadorLinha)
                                        {
                                            dataEmissao = line.Split('|')[2].Trim();
                                        }
                                        if (line.Trim("\n\r ".ToCharArray()).ToUpper().StartsWith("H") & flagIndicadorLinha)
                                        {
                                            cnpj = line.Split('|')[1].Trim();
                                        }
                                        else { }
                                        break;
                                    case "DsfV10":
                                    case "DsfSaoLuisV10":
                                        // DSF layouts use three-character tags. N02 gives the date
                                        // at field 5 and the RPS number at field 2, and N08 gives
                                        // the CNPJ at field 1. Splitting a matching line with
                                        // fewer fields throws IndexOutOfRangeException.
                                        if (line.Trim("\n\r ".ToCharArray()).ToUpper().StartsWith("N02") & flagIndicadorLinha)
                                        {
                                            dataEmissao = line.Split('|')[5].Trim();
                                            numRps      = line.Split('|')[2].Trim();
                                        }
                                        if (line.Trim("\n\r ".ToCharArray()).ToUpper().StartsWith("N08") & flagIndicadorLinha)
                                        {
                                            cnpj = line.Split('|')[1].Trim();
                                        }
                                        else { }
                                        break;
                                    default:
                                        // Default accepts both A and H lines as CNPJ sources, so
                                        // whichever comes later in the file overwrites the other.
                                        // An H line is only checked when the line is not a D line.
                                        if (line.Trim("\n\r ".ToCharArray()).ToUpper().StartsWith("A") & flagIndicadorLinha)
                                        {
                                            cnpj = line.Split('|')[3].Trim();
                                        }
                                        if (line.Trim("\n\r ".ToCharArray()).ToUpper().StartsWith("D") & flagIndicadorLinha)
                                        {
                                            dataEmissao = line.Split('|')[2].Trim();
                                        }
                                        else if (line.Trim("\n\r ".ToCharArray()).ToUpper().StartsWith("H") & flagIndicadorLinha)
                                        {
                                            cnpj = line.Split('|')[1].Trim();
                                        }
                                        else { }
                                        break;
                                }
                            }
                            // Missing values are only logged, not thrown, and the empty strings
                            // are returned to the caller.
                            if (string.IsNullOrEmpty(cnpj))
                                ProjetoBase.Log.Fatal(
                                    string.Format("CNPJ não encontrado no arquivo TXT, validação da licença irá falhar." + Environment.NewLine + " --> Verifique formato do arquivo TXT do GRUPO A:[{0}] ou do GRUPO H:[{1}]", _layout_A, _layout_H));
                            if (string.IsNullOrEmpty(dataEmissao))
                                ProjetoBase.Log.Fatal(
                                    string.Format("Data de emissão não encontrada no arquivo TXT, validação da licença irá falhar." + Environment.NewLine + " --> Verifique formato do arquivo TXT do GRUPO D:[{0}]", _layout_D));
                        }
                        finally
                        {
                            // Disposing in finally releases the reader even when a layout line
                            // throws.
                            if (strReader != null)
                                strReader.Dispose();
                        }
                    }
                    // Reached for both TXT variants; cnpj and dataEmissao are still empty when
                    // nothing matched.
                    d_and_c[0] = cnpj;
                    d_and_c[1] = dataEmissao;
                }
                return d_and_c;
            }
        }

        /// <summary>
        /// Resolves '&lt;cnpj&gt;.license' inside the licenses directory and reports it through
        /// _pathArquivoLicenca. It returns false with code -1007 when the CNPJ cannot form a file
        /// name or the file does not exist. Both out values are set first, so every return leaves
        /// them defined.
        /// </summary>
        private static bool ObterArquivoLicenca(string _licenceDir, string _cnpj, out string _pathArquivoLicenca, out RetNfseEasy _retNfseEasy)
        {
            _retNfseEasy = null;
            _pathArquivoLicenca = string.Empty;

            // A relative directory from the settings is resolved against Main.DllPath, not the
            // process working directory.
            if (!Path.IsPathRooted(_licenceDir))
                _licenceDir = System.IO.Path.Combine(Main.DllPath, _licenceDir);

            string pattern = $@"{_cnpj}.license";

            // A CNPJ containing a character not allowed in file names, such as '/', is refused
            // here before any path is built. A null or empty CNPJ passes, and the lookup then
            // searches for '.license'.
            if (!NomeArquivoLicencaValido(_cnpj))
            {
                _retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1007|Arquivo de licença não encontrado para o CNPJ utilizado no arquivo.|", $"Arquivo procurado: {pattern}");
                return false;
            }

            string path = System.IO.Path.Combine(_licenceDir, pattern);

            Log.Debug($"Abrindo arquivo de Licença no diretório: [{path}] --> CNPJ:[{_cnpj}].");

            // Only existence is checked here; the callers read the file.
            if (!File.Exists(path))
            {
                _retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1007|Arquivo de licença não encontrado para o CNPJ utilizado no arquivo.|", $"Arquivo procurado: {pattern}");
                return false;
            }

            _pathArquivoLicenca = path;

            return true;
        }

        private static bool NomeArquivoLicencaValido(string cnpj)
        {
            // Returns true for null or empty text, and for any text with no character from
            // Path.GetInvalidFileNameChars. GerenciarLicenca also calls it before writing a new
            // file.
            return string.IsNullOrEmpty(cnpj) || cnpj.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        internal static bool ValidarCodigoLicenca(string _chaveLic, string cnpj, string date, out string[] _resDecypher, out RetNfseEasy _retNfseEasy)
        {
            // Splits the ABXmlUtils.BXml result for the license text on '-' and returns the pieces
            // in _resDecypher; later checks read piece [0] as the licensed CNPJ and piece [1] as
            // the due date. Two or three pieces are accepted and any other count gives -1003,
            // while an empty CNPJ or date from the batch gives -1001. _resDecypher is set even
            // when false is returned.
            _retNfseEasy = null;
            string _cnpj_name = ABXmlUtils.BXml(_chaveLic);
            _resDecypher = _cnpj_name.Split(new string[] { "-" }, StringSplitOptions.None);

            string descricao = "--> Verifique nas linhas 'A' e 'D' os campos [CNPJ] e [Data de Emissão] quanto a POSIÇÃO e TAMANHO. Ainda, no campo [Data de Emissão] o formato correto: [YYYY-MM-DDThh:mm:ss].";

            // For example, text with one '-' gives 2 pieces and passes, while text with no '-'
            // gives 1 piece and fails with -1003.
            if ((_resDecypher.Length != 2) & (_resDecypher.Length != 3))
            {
                _retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1003|Informe um código de licença válido. Valor decifrado está com formato errado.|", descricao);
                return false;
            }

            // This runs after the format check, so a malformed key reports -1003 even when the
            // batch data is also missing.
            if (string.IsNullOrEmpty(cnpj) || string.IsNullOrEmpty(date)) 
            {
                _retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1001|Licença não pode ser validade. Verifique os parâmetos e se ainda persistir, acione o suporte.|", descricao);
                return false;
            }

            return true;
        }

        private static bool CompararCnpjArquivoECnpjLicenca(string cnpj, string date, string[] resDecypher, out RetNfseEasy _retNfseEasy)
        {
            // Compares the trimmed batch CNPJ with piece [0] by exact string equality. A
            // formatting difference, such as dots or slashes in only one of them, fails with
            // -1005.
            _retNfseEasy = null;

            // Validando CNPJ.
            string erro = string.Empty;
            // Reading resDecypher[1] here depends on ValidarCodigoLicenca having already accepted
            // at least two pieces.
            Log.Debug(string.Format("Arquivo de LICENCA, decodificando: --> CNPJ:[{0}] --> VALIDADE:[{1}].\n Iniciando Validacao...", resDecypher[0], resDecypher[1]));
            if (!cnpj.Trim().Equals(resDecypher[0]))
            {
                erro = "CNPJ Licenciado:[" + resDecypher[0] + "], CNPJ no Arquivo:[" + cnpj.Trim() + "]| --> Forneça um Cnpj Autorizado.";
                _retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1005|CNPJ utilizado não está autorizado ou licenciado. Adicione seu licenciamento.|", erro);
                return false;
            }

            return true;
        }

        private static bool ValidarPeriodoLicenca(string cnpj, string date, string[] resDecypher, out RetNfseEasy _retNfseEasy)
        {
            // The date checks run only when piece [1] is exactly 8 characters, read as yyyyMMdd;
            // any other length returns true with no date check. When they run, today must not be
            // after the due date, and the batch issue date must not lie a full day or more in the
            // future.
            _retNfseEasy = null;

            string erro = string.Empty;

            // Validando data de Licença!
            if (resDecypher[1].Length == 8)       // Data = YYYYMMDD
            {
                DateTime dtVencimento = DateTime.ParseExact(resDecypher[1], "yyyyMMdd", CultureInfo.InvariantCulture);
                // Only date parts are compared, so the license still holds on its due day and
                // fails from the next day on.
                if (DateTime.Now.Date > dtVencimento)
                {
                    erro = "(1.) Validade da Licença expirada. Verefique a data de emissão no seu documento TXT." + 
                           "(2.) Data de Validade da Licenca:[" + resDecypher[1] + "], Data de Emissao da NFSe:[" + date + "]" +
                           "(3.) Corrija o documento com data de emissao dentro da validade do licenciamento.";
                    _retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1004|Licença expirada. Acione o suporte da Mivilia e renove seu licenciamento.|", erro);
                    return false;
                }
                // An 8-character issue date, as in the fixed-width form, is parsed as yyyyMMdd.
                // Anything else goes to DateTime.Parse with the current culture, and text it
                // cannot read throws FormatException, which nothing on this call path catches.
                DateTime dtLicenca = (date.Length == 8 ? DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture) : DateTime.Parse(date));
                TimeSpan _intervaloDtLicenca = new System.TimeSpan(0);    // Diferença entre datas
                _intervaloDtLicenca = DateTime.Now.Subtract(dtLicenca);
                // Days truncates toward zero. An issue date 5 hours ahead gives 0 and passes,
                // while one 30 hours ahead gives -1 and fails with -1004.
                if (_intervaloDtLicenca.Days < 0)
                {
                    erro = "(1.) Validade da Licença expirada. RPS tem data maior que a atual." + 
                            " (2.) Ajuste a configuração de DATA/HORA no seu sistema e valide a DATA de emissão no seu documento TXT." +
                            " (3.) Data de Validade da Licenca:[" + dtVencimento.ToString("yyyy-MM-ddTHH:mm:ss") + "], Data de Emissao da NFSe:[" + date + "]." +
                            " (4.) Corrija o documento com data de emissao dentro da validade do licenciamento.";
                    _retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1004|Licença expirada. Acione o suporte da Mivilia e renove seu licenciamento.|", erro);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fileTxtOrXml"></param>
        /// <param name="codIbgeMunicipio">Código de município para novas implementações</param>
        /// <param name="retNfseEasy"></param>
        /// <returns></returns>
        internal static bool ValidarLicenciamento(string fileTxtOrXml, string codIbgeMunicipio, out RetNfseEasy retNfseEasy)
        {
            // The order matters: the license file is created or renewed first, so the checks below
            // read the current file. Exceptions from ObterDataCnpjNumRps are not caught and reach
            // the caller. retNfseEasy ends as null on success and holds the error to report
            // otherwise.
            using (log4net.ThreadContext.Stacks["NDC"].Push("ValidarLicenciamento"))
            {
                string[] cnpjDateNumRps = ObterDataCnpjNumRps(fileTxtOrXml, codIbgeMunicipio);

                // Se não existe licença, criar uma nova!
                bool licGerenciada = GerenciarLicenca(cnpjDateNumRps, out retNfseEasy);
                // A false result means the web-service step threw, and retNfseEasy holds -1061.
                // Validation stops before any file check.
                if (!licGerenciada)
                {
                    return false;
                }

                // Manter CNPJ para posterior utilização
                string cnpj = cnpjDateNumRps[0];

                // licenceDir is only logged here; ValidarCnpjData reads the setting again itself.
                string licenceDir = "";
                if (Main.DllAppSettings.AppSettings.LicensesDirectory != null)
                    licenceDir = Main.DllAppSettings.AppSettings.LicensesDirectory;
                Log.Debug(string.Format("--> Parâmetro do Diretório de licenças:[{0}], Recebido do arquivo TXT, --> CNPJ:[{1}], --> Data:[{2}].", licenceDir, cnpjDateNumRps[0].Trim(), cnpjDateNumRps[1]));
                
                // The first attempt uses the batch CNPJ and returns at once on success, so the
                // code below runs only after that attempt failed.
                bool validCnpjData = ValidarCnpjData(cnpjDateNumRps[0], cnpjDateNumRps[1], out retNfseEasy);
                if (validCnpjData)
                {
                    retNfseEasy = null;
                    return true;
                }

                // The first error is kept here because the next call overwrites retNfseEasy.
                RetNfseEasy retNfseEasyCnpj = retNfseEasy;

                // This fallback attempt uses the file '00000000000000.license' with the same issue
                // date.
                bool validCnpjDataMaster = ValidarCnpjData("00000000000000", cnpjDateNumRps[1], out retNfseEasy);

                // When the fallback failed with something other than -1007, meaning its file was
                // found, both results' messages and errors are joined into retNfseEasy with '**'
                // separators. When the fallback file does not exist, the batch CNPJ's own error is
                // reported instead.
                if ((retNfseEasyCnpj != null) & (retNfseEasy != null)) 
                {
                    if (!retNfseEasy.Codigo.Equals(-1007))
                    {
                        retNfseEasy.Mensagem = "CNPJ[" + cnpj + "] " + retNfseEasy.Mensagem + "**" + "CNPJ Master[00000000000000] " + retNfseEasyCnpj.Mensagem + "**";
                        retNfseEasy.Erro = "CNPJ[" + cnpj + "] " + retNfseEasy.Erro + "**" + "CNPJ Master[00000000000000] " + retNfseEasyCnpj.Erro + "**";
                    }
                    else
                        retNfseEasy = retNfseEasyCnpj;
                }
                // Either attempt succeeding clears the error, so callers see null.
                if (validCnpjData || validCnpjDataMaster)
                {
                    retNfseEasy = null;
                    return true;
                }

                return false;
                
            }
        }

        private static bool ValidarCnpjData(string cnpj, string data, out RetNfseEasy retNfseEasy)
        {
            // The value is read straight from settings; ObterArquivoLicenca resolves it against
            // Main.DllPath when it is relative.
            string workDir = Main.DllAppSettings.AppSettings.LicensesDirectory;

            string licencaPath = string.Empty;

            // 1. Obter arquivo de Licença
            if (!ObterArquivoLicenca(workDir, cnpj, out licencaPath, out retNfseEasy))
            {
                Log.Debug(retNfseEasy.MsgErrToStringTxt());
                return false;
            }
                

            // 2. Validar arquivo de licença com DESСRIPTOGRAFIA da chave
            string cod_license = File.ReadAllText(licencaPath);
            // This array is replaced by the out value of ValidarCodigoLicenca.
            string[] resDecypher = new string[3];
               if (!ValidarCodigoLicenca(cod_license, cnpj, data, out resDecypher, out retNfseEasy))
               {
                   Log.Debug(retNfseEasy.MsgErrToStringTxt());
                   return false;
               }

               // 3. Comparar o CNPJ do arquivo de Licença vs. CNPJ da NFS-e
               if (!CompararCnpjArquivoECnpjLicenca(cnpj, data, resDecypher, out retNfseEasy))
               {
                   Log.Debug(retNfseEasy.MsgErrToStringTxt());
                   return false;
               }

               // 4. Verificar se data de licença expirou
               if (!ValidarPeriodoLicenca(cnpj, data, resDecypher, out retNfseEasy))
               {
                   Log.Debug(retNfseEasy.MsgErrToStringTxt());
                   return false;
               }

               // Validações Completadas com sucesso.
               retNfseEasy = null;
               return true;

           
        }

        /// <summary>
        /// Gerenciar licença
        /// 
        ///     1. Verificar se arquivo de licença de uso existe, se não cria um novo
        ///     2. Verificar se data de vencimento da licença atual é menor que a data corrente + 3 dias
        ///        ou maior que a data corrente + 30 dias, se verdadeiro, renova o periodo da licença 
        /// </summary>
        /// <param name="strCnpjDateNumRps"></param>
        /// <param name="retNfseEasy"></param>
        /// <returns></returns>
        private static bool GerenciarLicenca(string[] strCnpjDateNumRps, out RetNfseEasy retNfseEasy)
        {
            // Calls the licensing web service at CaminhoWsGerenciamentoLicencas. With no usable
            // local license it requests one and writes it; with an existing license it requests a
            // new one depending on the due date. Any exception is turned into code -1061 and
            // logged as XML, including a network failure, a license text without '-' or an
            // unreadable date. An empty answer from the service leaves the file unchanged and
            // still returns true.
            retNfseEasy = null;
            ProjetoBase.Log.Debug(string.Format("--> Inicio do processo de gerenciamento de licença para o CNPJ: {0}.", strCnpjDateNumRps[0]));
            try
            {
                string licencaPath = string.Empty;

                // Obter arquivo de Licença
                string licenca = ObterLicencaDecrypt(strCnpjDateNumRps[0], out licencaPath);
                // Empty means the file is missing, the CNPJ cannot be a file name, or
                // ABXmlUtils.BXml returned only whitespace.
                if (string.IsNullOrWhiteSpace(licenca))
                {
                    RenriDex.wsGerenciamentoLicencas.GerenciamentoLicencasService ws = new RenriDex.wsGerenciamentoLicencas.GerenciamentoLicencasService();

                    ws.Url = Main.DllAppSettings.AppSettings.CaminhoWsGerenciamentoLicencas;

                    // Sends the CNPJ, an empty second argument and this library's version from
                    // ObterVersaoDll, which is empty when the assembly file is not found.
                    string novaLicenca = ws.ValidarLicenca(strCnpjDateNumRps[0], string.Empty, ObterVersaoDll("RenriDex.dll"));
                    // The name check is repeated here because licencaPath is empty on this branch
                    // and a new path is built from the CNPJ.
                    if (!string.IsNullOrEmpty(novaLicenca) && NomeArquivoLicencaValido(strCnpjDateNumRps[0]))
                    {
                        // Path.Combine returns the second part unchanged when it is rooted, so an
                        // absolute LicensesDirectory is used as is, the same way
                        // ObterArquivoLicenca resolves it.
                        licencaPath = System.IO.Path.Combine(System.IO.Path.Combine(Main.DllPath, Main.DllAppSettings.AppSettings.LicensesDirectory), strCnpjDateNumRps[0] + ".license");
                        GravarLicenca(licencaPath, novaLicenca);

                        ProjetoBase.Log.Debug(string.Format("--> Nova licença criada. Path: {0}", licencaPath));
                    }
                }
                else
                {
                    // The text after the first '-' is read as the due date in yyyyMMdd form. Text
                    // without '-', or in another format, throws and ends in the -1061 catch.
                    DateTime vencimento = DateTime.ParseExact(licenca.Split('-')[1], "yyyyMMdd", CultureInfo.InvariantCulture);

                    // A due date 2 days ahead renews, one 10 days ahead keeps the file, and one 40
                    // days ahead renews. Now carries the time of day while the due date is
                    // midnight, so a due date exactly 3 days ahead already renews, and one exactly
                    // 30 days ahead does not.
                    if (DateTime.Now.AddDays(3) >= vencimento || DateTime.Now.AddDays(30) < vencimento)
                    {
                        RenriDex.wsGerenciamentoLicencas.GerenciamentoLicencasService ws = new RenriDex.wsGerenciamentoLicencas.GerenciamentoLicencasService();

                        ws.Url = Main.DllAppSettings.AppSettings.CaminhoWsGerenciamentoLicencas;

                        string novaLicenca = ws.ValidarLicenca(strCnpjDateNumRps[0], string.Empty, ObterVersaoDll("RenriDex.dll"));
                        if (!string.IsNullOrEmpty(novaLicenca))
                        {
                            // licencaPath is the existing file found by ObterLicencaDecrypt, and
                            // it is overwritten.
                            GravarLicenca(licencaPath, novaLicenca);
                            ProjetoBase.Log.Debug(string.Format("--> Vencimento da licença atualizado."));
                        }
                    }
                }
                ProjetoBase.Log.Debug(string.Format("--> Fim do processo de gerenciamento de licença para o CNPJ: {0}.", strCnpjDateNumRps[0]));
                return true;
            }
            catch (Exception err)
            {
                // err.Message goes into Erro, so the XML log keeps the original cause.
                retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1061|Erro no gerenciamento de licenças. Verifique a configuração da TAG [CaminhoWsGerenciamentoLicencas] no arquivo [UserRenriDex.config] ou bloqueio de firewall.|", err.Message);
                string msgErrorXml = retNfseEasy.SerializeToXml();
                Log.Error(msgErrorXml);
                return false;
            }
        }

        private static string ObterLicencaDecrypt(string cnpj, out string pathArquivoLicenca)
        {
            // Returns the ABXmlUtils.BXml result for the license file text, or empty when
            // ObterArquivoLicenca fails. Its error value is dropped, and the caller treats empty
            // as no license.
            string workDir = Main.DllAppSettings.AppSettings.LicensesDirectory;

            // 1. Obter arquivo de Licença
            if (!ObterArquivoLicenca(workDir, cnpj, out pathArquivoLicenca, out RetNfseEasy retNfseEasy))
            {
                return string.Empty;
            }

            return ABXmlUtils.BXml(File.ReadAllText(pathArquivoLicenca));
        }

        private static void GravarLicenca(string pathArquivoLicenca, string novaLicenca)
        {
            // Creates or overwrites the file with the new text. An I/O error propagates to
            // GerenciarLicenca's catch and becomes -1061.
            var writer = new StreamWriter(pathArquivoLicenca);
            writer.Write(novaLicenca);
            writer.Close();
        }

        internal static bool IsValidXmlResponse(string xml, out string error)
        {
            // Succeeds only when the text loads as a full XML document with one root; otherwise
            // the parser's message is returned in error. XmlResolver is null, so external DTDs or
            // entities are not fetched while parsing.
            error = string.Empty;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(xml);
            }
            catch (Exception err)
            {
                error = err.Message;
                return false;
            }
            return true;
        }

        internal static bool IsValidXmlDoc(string Xml, out string outError)
        { 
            // Validity takes two passes. First, a Fragment-mode XmlReader with character checks
            // reads the whole text; then LoadXml requires a single well-formed document. Several
            // top-level elements, or plain TXT text, can pass the fragment pass but fail LoadXml.
            // Either way false is returned with the parser message.
            bool isValid = true;

            XmlReader read = null;
            outError = string.Empty;
            try
            {
                XmlReaderSettings settingsResp = new XmlReaderSettings();
                settingsResp.ConformanceLevel = ConformanceLevel.Fragment;
                settingsResp.IgnoreWhitespace = true;
                settingsResp.CheckCharacters = true;
                settingsResp.IgnoreComments = true;

                read = XmlReader.Create(new StringReader(Xml), settingsResp);
                while (read.Read()) { }
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(Xml);
            }
            catch (XmlException _ex) { outError = _ex.Message; isValid = false; }
            catch (Exception _ex) { outError = _ex.Message; isValid = false; }
            finally { if (read != null) { read.Close(); } }

            return isValid;
        }

        internal static string ObterXmlRoot(string xmlDoc)
        {
            // Returns the root element's local name without its prefix, so '<ns:Lote>' gives
            // 'Lote'. Invalid XML is logged and thrown as an Exception whose message is the -1008
            // pipe text.
            string _xmlRoot = string.Empty;
            string error;
            if (IsValidXmlResponse(xmlDoc, out error))
            {
                XmlDocument _xml = new XmlDocument();
                _xml.XmlResolver = null;
                _xml.LoadXml(xmlDoc);
                XmlElement root = _xml.DocumentElement;
                if (root != null)
                    _xmlRoot = root.LocalName;
            }
            else
            {
                Log.Error($"MensagemNfseEasy|-1008|O documento XML contem erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|\n" + error);
                RetNfseEasy _retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1008|O documento XML contem erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|",
                    error);
                throw new Exception(_retNfseEasy.MsgErrToStringTxt());
            }

            return _xmlRoot;
        }

        private static string ObterCnpj(string conteudoLoteTxt)
        {
            // Splits on '\n' only, so CRLF lines keep a trailing '\r', which the Trim on each
            // field removes. StartsWith does not trim, so a line with leading spaces is not
            // matched. A matching line with too few fields throws, and ObterDataCnpjNumRps
            // replaces that with its generic exception.
            string cnpj = string.Empty;

            string linhaA = conteudoLoteTxt.Split('\n').FirstOrDefault(l => l.ToString().StartsWith("GN01"));
            if (linhaA != null)
            {
                cnpj = linhaA.Split('|')[3].Trim();
            }

            // The GN21 line is a fallback used only when no GN01 line exists or its field 3 is
            // empty.
            if (string.IsNullOrEmpty(cnpj))
            {
                string linhaH = conteudoLoteTxt.Split('\n').FirstOrDefault(l => l.ToString().StartsWith("GN21"));
                if (linhaH != null)
                {
                    cnpj = linhaH.Split('|')[1].Trim();
                }
            }
            if (string.IsNullOrEmpty(cnpj))
                ProjetoBase.Log.Fatal(
                    string.Format("CNPJ não encontrado no arquivo TXT, validação da licença irá falhar." + Environment.NewLine + " --> Verifique formato do arquivo TXT da linha GN01:[{0}] ou da linha GN21:[{1}]", "GN01 | IdLote | NumeroLote | CpfCnpjRemetenteLote | InscricaoMunicipalRemetenteLote | QuantidadeRps |", "GN21 | IssRetido | ResponsavelRetencao | ItemListaServico | CodigoCnae | CodigoTributacaoMunicipio | CodigoMunucipo | CodigoPais |"));

            return cnpj;
        }

        private static string ObterDataEmissao(string conteudoLoteTxt)
        {
            // Takes field 5 of the first line starting with 'GN10', so for 'GN10|a|b|c|d|e|' the
            // result is 'e'. An empty result is logged as Fatal and returned.
            string dataEmissao = string.Empty;

            string linhaA = conteudoLoteTxt.Split('\n').FirstOrDefault(l => l.ToString().StartsWith("GN10"));
            if (linhaA != null)
            {
                dataEmissao = linhaA.Split('|')[5].Trim();
            }

            if (string.IsNullOrEmpty(dataEmissao))
                ProjetoBase.Log.Fatal(
                    string.Format("Data de emissão não encontrada no arquivo TXT, validação da licença irá falhar." + Environment.NewLine + " --> Verifique formato do arquivo TXT da linha GN06:[{0}]", "GN10 | IdRps | NumeroRps | SerieRps | TipoRps | DataEmissao | Status | SituacaoRPS |"));

            return dataEmissao;
        }

        /// <summary>
        /// Obter versão do arquivo dll
        ///     Ex: ObterVersaoDll("RenriDex.dll");
        /// </summary>
        /// <param name="assemblyFileName">nome do arquivo dll</param>
        /// <returns></returns>
        private static string ObterVersaoDll(string assemblyFileName)
        {
            string appBinPath = AppDomain.CurrentDomain.BaseDirectory;
            string binDir = Path.Combine(appBinPath, "bin");

            Assembly _assembly = null;

            if (File.Exists(Path.Combine(appBinPath, assemblyFileName)))
            {
                _assembly = Assembly.LoadFrom(Path.Combine(appBinPath, assemblyFileName));
            }
            else if (HostingEnvironment.IsHosted)
            {
                if (File.Exists(Path.Combine(binDir, assemblyFileName)))
                {
                    _assembly = Assembly.LoadFrom(Path.Combine(binDir, assemblyFileName));
                }
            }

            return _assembly != null ? _assembly.GetName().Version.ToString() : string.Empty;
        }

        #endregion
    }
}
