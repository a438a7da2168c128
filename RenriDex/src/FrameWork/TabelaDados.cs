/*
 * Turns the text of an RPS batch into in-memory structures, with one public entry point per input
 * layout. The pipe-delimited ABRASF layout fills LoteRpsAbrasf and RpsAbrasf objects, and the
 * generic GN-tagged layout fills a Lote with Rps children. Two tag-indexed layouts (N01 to NW, and
 * S1 to S6) are read into Hashtable and ArrayList trees. In every layout each record begins with a
 * tag that selects a helper, and the helper maps each field position to one property or key.
 * Values stay as strings, and only record identifiers are rewritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;

namespace RenriDex.FrameWork
{
    /// <summary>
    /// Holds only static parsing routines plus a static logger, so separate calls share nothing
    /// except log output.
    /// </summary>
    internal class TabelaDados
    {
        /// <param name="conteudoLoteTxt">conteúdo do arquivo TXT</param>
        /// <param name="loteRpsAbrasf">contem todos os lotes Abrasf</param>
        /// <param name="retNfeEasy">correto: mensagem de sucesso | erro: mensagem de erro</param>
        /// <returns>true or false</returns>
        public static bool GerarAbrasf(string conteudoLoteTxt, out LoteRpsAbrasf loteRpsAbrasf, out RetNfseEasy retNfeEasy)
        {
            // Pushes "GerarTabelaDados" onto the log4net NDC stack for the whole parse. Disposing
            // the scope at the end of the using block pops it again, so only log lines written
            // during this parse carry that context.
            using (log4net.ThreadContext.Stacks["NDC"].Push("GerarTabelaDados"))
            {
                // The batch and its empty ListaRps exist before validation runs. A caller that
                // reads the out parameter after a false return therefore gets an empty batch, not
                // null.
                loteRpsAbrasf = new LoteRpsAbrasf() { ListaRps = new List<RpsAbrasf>() };
                // Stays null until either the validation error or the success message is built
                // further down.
                retNfeEasy = null;

                var validador = new ValidadorEntradaTxt();
                string erro;
                // The whole text is validated before any parsing starts. On failure no line is
                // read, and the validator's detail text comes back in erro.
                if (!validador.ValidarLote(conteudoLoteTxt, out erro))
                {
                    // The error result carries code -1020, a fixed message and the validator's
                    // detail text. It is logged at fatal level and the method returns false
                    // without touching the batch again.
                    retNfeEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", erro);
                    Log.Fatal("Retorno RetNfseEasy: " + retNfeEasy.MsgErrToStringTxt());
                    return false;
                }

                Log.Debug("Inicia leitura dos valores fornecidos no arquivo.");
                // The full raw input goes to the debug log, so every parse can be replayed from
                // the log when debug output is on.
                Log.Debug(string.Format("Arquivo recebido: [{0}]", conteudoLoteTxt));

                // Lines are cut only on '\n', so a trailing '\r' from CRLF input stays on each
                // line. It disappears where tags and values are trimmed, which includes the tag
                // lookup and every helper.
                var grupos = conteudoLoteTxt.Split("\n".ToCharArray());

                // Placeholder for any fields read before the first D line. The first D replaces it
                // without adding it to the batch, so such fields are dropped.
                var rpsAbrasf = new RpsAbrasf
                {
                    ListaParcelaRpsAbrasfs = new List<ParcelaRpsAbrasf>()
                };

                // True only until the first D line. It stops that first D from pushing the
                // placeholder RPS into the batch list.
                bool primeiraOuUnicaVez = true;
                // Tag of the previous line, including the synthetic "ContinuacaoG" tag. This lets
                // the description of a G line continue over several physical lines.
                string linhaAnterior = string.Empty;

                Log.Debug("Iniciando Processamento dos Grupos:");

                foreach (var grupo in grupos)
                {
                    /* Este método irá dividir a linha nos seus grupos */
                    var splitLinha = grupo.Split(new[] { '|' });

                    //Pega o primeiro caracter que identifica o tipo de registro para gravar os itens na hash table
                    var registro = splitLinha[0].Trim().ToUpper();

                    // After a G line or a continuation, any line whose tag is not G01 is treated
                    // as more description text. G01 must therefore follow the description
                    // directly, and any other tag or a blank line in that spot is absorbed into
                    // Discriminacao. Example: a G line, then a line "mais texto", then a G01 line.
                    // The middle line is appended to the description and G01 ends the run.
                    if ((linhaAnterior == "G" || linhaAnterior == "ContinuacaoG") && registro != "G01")
                    {
                        registro = "ContinuacaoG";
                    }

                    Log.Debug(string.Format("{0}:", registro));

                    // Each branch passes every position of the split line to its helper, and the
                    // helper picks the positions it knows. The tag at index 0 and positions past
                    // the helper's last case are ignored. Extra trailing fields do no harm, and
                    // missing ones leave properties untouched.
                    switch (registro)
                    {
                        case "A": /* linha A: identifica o Lote*/
                            // The ABRASF helpers assign even empty fields. A repeated A line
                            // therefore overwrites earlier header values, blanks included,
                            // position by position.
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                loteRpsAbrasf = AdicionarObjetosGrupoA(loteRpsAbrasf, splitLinha, i);
                            }
                            break;
                        // A D line closes the RPS being built and opens a new one. The previous
                        // RPS is added to the batch only when this is not the first D.
                        case "D":
                            if (!primeiraOuUnicaVez)
                            {
                                Log.Debug(string.Format("Data de Emissão RPS: [{0}]", rpsAbrasf.DataEmissao));
                                // Adding happens before the new object is created, so the finished
                                // RPS keeps every line read since the previous D.
                                loteRpsAbrasf.ListaRps.Add(rpsAbrasf);
                            }

                            primeiraOuUnicaVez = false;

                            //atribuindo um novo objeto
                            rpsAbrasf = new RpsAbrasf()
                            {
                                ListaParcelaRpsAbrasfs = new List<ParcelaRpsAbrasf>()
                            };

                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                // The helper returns the instance it was given, so this
                                // reassignment keeps the same object and only follows the shared
                                // call pattern.
                                rpsAbrasf = AdicioanarObjetosGrupoD(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "E":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoE(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "F":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoF(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        // Position 4 of a G line holds the description, which may continue on the
                        // lines that follow until a G01 line appears.
                        case "G":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoG(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        // Reading a G01 line also ends a G description run, because the tag check
                        // above lets G01 through unchanged.
                        case "G01":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoG01(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "H":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoH(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "I":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoI(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "I01":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoI01(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "J":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoJ(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "K":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoK(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "L":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoL(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "M":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoM(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "P":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoP(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        // Each PP line becomes a new parcel appended to the current RPS. Parcel
                        // order follows file order, and several PP lines give several parcels.
                        case "PP":
                            //atribuindo um novo objeto
                            var parcelaRpsAbrasf = new ParcelaRpsAbrasf();

                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                parcelaRpsAbrasf = AdicioanarObjetosGrupoPP(parcelaRpsAbrasf, splitLinha, i);
                            }
                            // The parcel goes into the list of the RPS opened by the latest D, not
                            // into the batch.
                            rpsAbrasf.ListaParcelaRpsAbrasfs.Add(parcelaRpsAbrasf);
                            break;
                        case "X":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoX(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "Y":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoY(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "Y01":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoY01(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "Z":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoZ(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        case "W":
                            for (var i = 0; i < splitLinha.Length; i++)
                            {
                                rpsAbrasf = AdicioanarObjetosGrupoW(rpsAbrasf, splitLinha, i);
                            }
                            break;
                        // Continuation of a G description. With five or more pipe-separated parts,
                        // the line is read as the tail of the G record. Part 0 is appended to
                        // Discriminacao untrimmed, and parts 1 to 4 set the four fields that sit
                        // at positions 5 to 8 of a G line. Example: "fim|111|222|333|444|" has six
                        // parts, so "fim" is appended and the four codes are stored.
                        case "ContinuacaoG":
                            var grupoCompleto = grupo.Split('|');
                            if (grupoCompleto.Count() > 4)
                            {
                                for (var i = 0; i < grupoCompleto.Length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0: rpsAbrasf.Discriminacao += grupoCompleto[i]; break;
                                        case 1: rpsAbrasf.CodigoMunicipio = grupoCompleto[i]; break;
                                        case 2: rpsAbrasf.CodigoPaisV2 = grupoCompleto[i]; break;
                                        case 3: rpsAbrasf.MunicipioIncidenciaV2 = grupoCompleto[i]; break;
                                        case 4: rpsAbrasf.NumeroProcessoV2 = grupoCompleto[i]; break;
                                    }
                                }
                            }
                            else
                            {
                                // A line with fewer than five parts is plain text. It is trimmed
                                // and appended with a line break, and any pipes in it are kept as
                                // text. Example: "texto livre" adds "texto livre" followed by a
                                // newline.
                                rpsAbrasf.Discriminacao += grupo.Trim() + Environment.NewLine;
                            }
                            break;
                    }

                    // Stores the possibly rewritten tag, so "ContinuacaoG" carries forward from
                    // line to line until a G01 line breaks the chain.
                    linhaAnterior = registro;
                }

                Log.Debug(string.Format("Data de Emissão RPS: [{0}]", rpsAbrasf.DataEmissao));
                // The RPS under construction at the end of input is always added. A valid input
                // therefore yields at least one RPS even with no D line, and the last D's RPS is
                // included.
                loteRpsAbrasf.ListaRps.Add(rpsAbrasf);
            }

            // The success result is built after the NDC scope has closed, and this path always
            // returns true.
            retNfeEasy = new RetNfseEasy("MensagemNfseEasy|1|Carregado dados Texto modelo ABRASF com Sucesso.|");
            return true;
        }

        /// <summary>
        /// Parses the generic GN layout. The text is cut into one chunk per GN10 record, and
        /// CriarLoteGenerico reads the optional GN01-GN05 header chunk, then builds one Rps per
        /// remaining chunk. No validation runs first. The method returns true with the success
        /// message whenever no exception escapes.
        /// </summary>
        public static bool GerarGenerico(string conteudoLoteTxt, out Entidades.Generico.Lote lote, out RetNfseEasy retNfeEasy)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GerarTabelaDados"))
            {
                Log.Debug("Inicia leitura dos valores fornecidos no arquivo.");
                // Rewrites "GN10 |" (tag, one space, pipe) to "GN10|" so both spellings split
                // alike. Two or more spaces before the pipe are not rewritten.
                conteudoLoteTxt = conteudoLoteTxt.Replace("GN10 |", "GN10|");
                // Splitting removes the "GN10|" text itself. Each chunk after the first starts
                // with the rest of its GN10 line, and the text before the first GN10 is the first
                // chunk. Example: "GN01|..\nGN10|1|..\nGN30|x|\nGN10|2|.." gives three chunks: the
                // header, "1|..\nGN30|x|\n" and "2|..".
                var grupos = conteudoLoteTxt.Split(new[] { "GN10|" }, StringSplitOptions.None).ToList();
                // All building, header handling and RPS creation happen in CriarLoteGenerico. This
                // method only normalises and splits the text.
                lote = CriarLoteGenerico(grupos);
            }

            retNfeEasy = new RetNfseEasy("MensagemNfseEasy|1|Carregado dados Texto modelo ABRASF com Sucesso.|");
            return true;
        }

        /// <param name="conteudoLoteTxt">conteúdo do arquivo TXT</param>
        /// <param name="arRpss">ArrayList com os RPS's</param>
        /// <param name="htLote">HasTable com o cabeçalho do lote</param>
        /// <param name="retNfseEasy">correto: mensagem de sucesso</param>
        /// <returns>true or false</returns>
        public static bool GerarDsf(string conteudoLoteTxt, out ArrayList arRpss, out Hashtable htLote, out RetNfseEasy retNfseEasy)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GerarTabelaDados"))
            {
                // Both out collections are set before parsing. htLote is replaced again each time
                // an N01 record appears.
                arRpss = new ArrayList();
                htLote = new Hashtable();
                // Maps each record tag to its ordered list of field names. The positional values
                // that follow a tag are stored under these names.
                var htRegistros = new Hashtable();
                // No failure path assigns this, so it stays null until the success result at the
                // end.
                retNfseEasy = null;

                //Nessa ArrayList personalizamos os campos que iremos montar o TXT
                //nessa ordem que está aqui
                #region Layout DSF
                string loteRecebe = "N01|IDLOTE|CODCIDADE|CPFCNPJREMETENTE|RAZAOSOCIALREMETENTE|DTINICIO|DTFIM|QTDRPS|VALORTOTALSERVICOS|VALORTOTALDEDUCOES|" + Environment.NewLine +
                    "N02|IDRPS|NUMRPS|SERIERPS|TIPORPS|DATAEMISSAORPS|SITUACAORPS|SERIEPRESTACAO|CODIGOATIVIDADECNAE|ALIQUOTAATIVIDADE|TIPORECOLHIMENTO|MOTCANCELAMENTO|" + Environment.NewLine +
                    "N03|NUMERORPSSUBSTITUIDO|SERIERPSSUBSTITUIDO|NUMERONFSESUBSTITUIDA|DATAEMISSAONFSESUBSTITUIDA|" + Environment.NewLine +
                    "N04|OPERACAO|TRIBUTACAO|MUNICIPIOPRESTACAO|MUNICIPIOPRESTACAODESCRICAO|DESCRICAORPS|CPFCNPJINTERMEDIARIO|" + Environment.NewLine +
                    "N05|INSCRICAOMUNICIPALTOMADOR|CPFCNPJTOMADOR|RAZAOSOCIALTOMADOR|DOCTOMADORESTRANGEIRO|" + Environment.NewLine +
                    "N06|TIPOLOGRADOUROTOMADOR|LOGRADOUROTOMADOR|NUMEROENDERECOTOMADOR|COMPLEMENTOENDERECOTOMADOR|TIPOBAIRROTOMADOR|BAIRROTOMADOR|CIDADETOMADOR|CIDADETOMADORDESCRICAO|CEPTOMADOR|" + Environment.NewLine +
                    "N07|EMAILTOMADOR|DDDTOMADOR|TELEFONETOMADOR|" + Environment.NewLine +
                    "N08|CPFCNPJPRESTADOR|INSCRICAOMUNICIPALPRESTADOR|RAZAOSOCIALPRESTADOR|DDDPRESTADOR|TELEFONEPRESTADOR|" + Environment.NewLine +
                    "N09|VALORPIS|VALORCOFINS|VALORINSS|VALORIR|VALORCSLL|" + Environment.NewLine +
                    "N10|ALIQUOTAPIS|ALIQUOTACOFINS|ALIQUOTAINSS|ALIQUOTAIR|ALIQUOTACSLL|" + Environment.NewLine +
                    "N11|DEDUCAOPOR|TIPODEDUCAO|CPFCNPJREFERENCIA|NUMERONFREFERENCIA|VALORTOTALREFERENCIA|PERCENTUALDEDUZIR|VALORDEDUZIR|" + Environment.NewLine +
                    "N12|DISCRIMINACAOSERVICO|QUANTIDADE|VALORUNITARIO|VALORTOTAL|TRIBUTAVEL|" + Environment.NewLine +
                    "NX|CAMINHOLOGOPDF|RODAPETEXTOLIVRE|" + Environment.NewLine +
                    "NY|EMAILPRESTADOR|ENDERECOPRESTADOR|MUNICIPIOPRESTADOR|UFPRESTADOR|CEPPRESTADOR|UFTOMADOR|DESCRICAOCNAE|DESCRICAOITEMLISTASERVICO|CODITEMLISTASERVICO|" + Environment.NewLine +
                    "NZ|NUMNFSE|CODVERIFICACAO|DATAEMISSAONFSE|DATACANCELAMENTO|NUMNFSESUBSTITUIDA|" + Environment.NewLine +
                    //campos adicionais. Deve-se informar o nome ao valor do parametro GERAL_KEY_ADICIONAR_CAMPO_PDF e na tabela GERAL.camposadicionaispdf deve está o caminho das linha verticas em pixel
                    "NW|NOMECAMPO1|DESCRICAOCAMPO1|NOMECAMPO2|DESCRICAOCAMPO2|NOMECAMPO3|DESCRICAOCAMPO3|NOMECAMPO4|DESCRICAOCAMPO4|";
                #endregion

                // Each layout line becomes one htRegistros entry. The part before the first pipe
                // is the key, and the trimmed parts between the first and the last pipe are the
                // field names. Example: "N07|EMAILTOMADOR|DDDTOMADOR|TELEFONETOMADOR|" splits into
                // five parts, the last one empty after the trailing pipe, so N07 maps to three
                // names.
                var strReader = new System.IO.StringReader(loteRecebe);
                string linha = "";

                //aqui tem que passar tudo para uma Hashtable
                while ((linha = strReader.ReadLine()) != null)
                {
                    var partes = linha.Split('|');

                    var campos = new ArrayList();
                    //tira o primeiro e último elementos do registro
                    for (int j = 1; j < partes.Length - 1; j++)
                        campos.Add(partes[j].Trim());

                    // Hashtable.Add throws on a repeated key, so each tag may appear only once in
                    // the layout string.
                    htRegistros.Add(partes[0], campos);
                }

                //Escreve LINHAS
                Log.Debug("Inicia leitura dos valores fornecidos no arquivo.");
                
                // The whole input is split on '|' alone, so line breaks stay attached to the tag
                // piece that follows them. They are trimmed off before lookup. Example:
                // "...|5555|\r\nN08|..." yields the piece "\r\nN08", which is read as tag N08.
                string[] conteudo = conteudoLoteTxt.Split('|');

                // i2 always points at a tag piece. htTmp is the RPS currently being filled and
                // stays null until the first N02.
                int i2 = 0;
                Hashtable htTmp = null;
                // The final piece is never visited as a tag. It is whatever follows the last pipe,
                // normally nothing or a line break.
                while (i2 < conteudo.Length - 1)
                {
                    // A tag missing from the layout gives a null campos, and reading campos.Count
                    // below then throws NullReferenceException.
                    ArrayList campos = ((ArrayList)htRegistros[conteudo[i2].Trim("\n\r ".ToCharArray()).ToUpper()]);

                    if (conteudo[i2].Trim("\n\r ".ToCharArray()).ToUpper() == "N01")
                    {
                        // A later N01 replaces the header wholesale, so only the last N01 in the
                        // input survives.
                        htLote = new Hashtable();
                        for (int j = 0; j < campos.Count; j++)
                        {
                            // Values are read at offsets 1 to count after the tag. An input cut
                            // off in the middle of a record throws IndexOutOfRangeException here
                            // or in the matching loops below.
                            htLote.Add(campos[j], conteudo[i2 + j + 1].Trim("\n\r ".ToCharArray()));
                        }
                    }

                    if (conteudo[i2].Trim("\n\r ".ToCharArray()).ToUpper() == "N02")
                    {
                        // An N02 starts a new RPS table pre-seeded with empty DEDUCOES and
                        // SERVICOS lists. It is appended to arRpss at once, so later records
                        // change an object that is already in the result.
                        htTmp = new Hashtable();
                        htTmp.Add("DEDUCOES", new ArrayList());
                        htTmp.Add("SERVICOS", new ArrayList());
                        arRpss.Add(htTmp);
                    }

                    // Each N11 builds its own table in the current RPS's DEDUCOES list, so an RPS
                    // may hold several deductions. An N11 before any N02 dereferences a null
                    // htTmp.
                    if (conteudo[i2].Trim("\n\r ".ToCharArray()).ToUpper() == "N11")
                    {
                        Hashtable htDS = new Hashtable();
                        for (int j = 0; j < campos.Count; j++)
                        {
                            htDS.Add(campos[j], conteudo[i2 + j + 1].Trim("\n\r ".ToCharArray()));
                        }
                        ((ArrayList)htTmp["DEDUCOES"]).Add(htDS);
                    }

                    // Each N12 adds one service table to SERVICOS, in input order.
                    if (conteudo[i2].Trim("\n\r ".ToCharArray()).ToUpper() == "N12")
                    {
                        Hashtable htSs = new Hashtable();
                        for (int j = 0; j < campos.Count; j++)
                        {
                            htSs.Add(campos[j], conteudo[i2 + j + 1].Trim("\n\r ".ToCharArray()));
                        }
                        ((ArrayList)htTmp["SERVICOS"]).Add(htSs);
                    }

                    // All other records, N02 included, write their fields straight into the
                    // current RPS table. For the tags in this layout, the substring test matches
                    // only N01, N11 and N12. Hashtable.Add rejects duplicate keys, so each such
                    // record can appear once per RPS, and a second one throws ArgumentException.
                    if (!"N01N11N12".Contains(conteudo[i2].Trim("\n\r ".ToCharArray()).ToUpper()))
                    {
                        for (int j = 0; j < campos.Count; j++)
                            htTmp.Add(campos[j], conteudo[i2 + j + 1].Trim());
                    }

                    // Skips the tag and its fields to reach the next tag. Example: N07 at index 10
                    // has three fields, so the next tag is read at index 14.
                    i2 += campos.Count + 1;
                }
            }
            // Reached only when the loop finishes without an exception. The DSF path never returns
            // false.
            retNfseEasy = new RetNfseEasy("MensagemNfseEasy|1|Carregado dados Texto modelo DSF com Sucesso.|");
            return true;
        }

        /// <summary>
        /// Correspondente ao no de saída "consultar dados key"
        /// </summary>
        /// <param name="conteudoRpsTxt">Conteúdo do RPS no arquivo txt</param>
        /// <param name="htRps"> htRps.FATURAS = ArrayList com S4
        /// htRps.SERVICOS = ArrayList com S5
        /// htRps = contem o cabeçalho do RPS</param>
        public static void GerarValterel(string conteudoRpsTxt,
            out Hashtable htRps)
        {
            // Reads an S1-S6 tagged RPS text into one Hashtable. S1, S2, S3 and S6 fields become
            // top-level keys of htRps. Each S4 record is appended as a table to FATURAS, and each
            // S5 record to SERVICOS. The method has no status result, so problems surface only as
            // exceptions.
            using (log4net.ThreadContext.Stacks["NDC"].Push("GerarTabelaDadosV2"))
            {
                // Both lists exist before parsing, so FATURAS and SERVICOS are present even when
                // the text has no S4 or S5 record.
                htRps = new Hashtable();
                htRps.Add("FATURAS", new ArrayList());
                htRps.Add("SERVICOS", new ArrayList());

                Hashtable htTmp;
                string loteRecebe = "S1|NUMERONFD|SERIE|NATUREZAOPERACAO|CODCIDADE|INSCRICAO|DATAEMISSAO|" + Environment.NewLine +
                                    "S2|NUMERORT|CODIGOSERIERT|DATAEMISSAORT|" + Environment.NewLine +
                                    "S3|RAZAOSOCIALTOMADOR|NOMEFANTASIATOMADOR|ENDERECOTOMADOR|CIDADETOMADOR|UFTOMADOR|PAISTOMADOR|TELEFONETOMADOR|FAXTOMADOR|CEPTOMADOR|BAIRROTOMADOR|EMAILTOMADOR|CPFCNPJTOMADOR|INSCRICAOESTADUALTOMADOR|INSCRICAOTOMADOR|" + Environment.NewLine +
                                    "S4|NUMFATURA|VENCIMENTOFATURA|VALORFATURA|" + Environment.NewLine +
                                    "S5|QTDESERVICO|DESCRICAO|CODATIVIDADE|VALORUNITARIO|ALIQUOTA|IMPOSTORETIDO|" + Environment.NewLine +
                                    "S6|PIS|COFINS|CSLL|IRRF|INSS|";

                // Same tag-to-field-names table as in GerarDsf, but the names here are not
                // trimmed. The layout contains no spaces, so the keys come out the same.
                var htRegistros = new Hashtable();

                var strReader = new System.IO.StringReader(loteRecebe);
                string linha = "";

                while ((linha = strReader.ReadLine()) != null)
                {
                    var partes = linha.Split('|');

                    var campos = new ArrayList();

                    for (int j = 1; j < partes.Length - 1; j++)
                        campos.Add(partes[j]);

                    // Each tag occurs once in the layout string, so Add does not meet a duplicate
                    // key.
                    htRegistros.Add(partes[0], campos);
                }//while

                //Escreve LINHAS
                Log.Debug("Inicia leitura dos valores fornecidos no arquivo.");
                

                // The whole text is split on '|'. Line breaks stay on the following tag piece and
                // are removed before comparison.
                string[] conteudo = conteudoRpsTxt.Split('|');
                int i = 0;
                // Unlike GerarDsf, the final piece is visited too. A piece holding only a line
                // break trims to "", which has no layout entry.
                while (i < conteudo.Length)
                {
                    // This lookup strips '\n' and then whitespace, and the comparisons below trim
                    // "\n\r " explicitly. Both forms agree on tag names.
                    ArrayList campos = ((ArrayList)htRegistros[conteudo[i].Replace("\n", "").Trim().ToUpper()]);

                    // Each S4 becomes one invoice table in FATURAS, keyed by the S4 field names.
                    if (conteudo[i].Trim("\n\r ".ToCharArray()).ToUpper() == "S4")
                    {
                        htTmp = new Hashtable();
                        for (int j = 0; j < campos.Count; j++)
                        {
                            htTmp.Add(campos[j], conteudo[i + j + 1].Trim("\n\r ".ToCharArray()));
                        }
                        ((ArrayList)htRps["FATURAS"]).Add(htTmp);
                    }

                    // Each S5 becomes one service table in SERVICOS, in input order.
                    if (conteudo[i].Trim("\n\r ".ToCharArray()).ToUpper() == "S5")
                    {
                        htTmp = new Hashtable();
                        for (int j = 0; j < campos.Count; j++)
                        {
                            htTmp.Add(campos[j], conteudo[i + j + 1].Trim("\n\r ".ToCharArray()));
                        }
                        ((ArrayList)htRps["SERVICOS"]).Add(htTmp);
                    }

                    // Header records write into htRps directly. An empty piece also matches the
                    // substring test and skips this block. For unknown tags campos is null, and
                    // the loop condition stops before any access. Hashtable.Add throws
                    // ArgumentException on a repeated key, so S1, S2, S3 and S6 may each occur
                    // once.
                    if (!"S4S5".Contains(conteudo[i].Trim("\n\r ".ToCharArray()).ToUpper()))
                    {
                        for (int j = 0; campos != null && j < campos.Count; j++)
                            htRps.Add(campos[j], conteudo[i + j + 1].Trim());
                    }

                    // Advances by the record's field count, which lands on the record's last value
                    // rather than the next tag. That value is then looked up as a tag, normally
                    // finds no entry, and the null branch steps one more piece. Example: S4 at
                    // index 0 has three fields. The index moves to 3, which holds VALORFATURA's
                    // value, and then to 4.
                    if (campos != null)
                        i += campos.Count;
                    else
                        i++;
                }//while
            }//using
        }

        /// <summary>
        /// Maps one position of an A line onto the batch header: 1 id, 2 batch number, 3 provider
        /// CPF/CNPJ, 4 registration, 5 RPS count. Any other position leaves the batch unchanged,
        /// and the same instance is returned.
        /// </summary>
        private static LoteRpsAbrasf AdicionarObjetosGrupoA(LoteRpsAbrasf loteRpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Tipo de registro- Lote
                case 1:

                    long idLote;
                    // A purely numeric id gets the "Lote" prefix, so "123" becomes "Lote123",
                    // while "ABC1" stays "ABC1". A number too large for long, such as twenty
                    // digits, fails TryParse and keeps no prefix.
                    loteRpsAbrasf.IdLote = (long.TryParse(splitLinha[i].Trim(), out idLote) ? "Lote" : string.Empty) + splitLinha[i].Trim();
                    break;
                case 2:
                    loteRpsAbrasf.NumLote = splitLinha[i].Trim();
                    break;

                case 3:
                    loteRpsAbrasf.CpfCnpjPrestador = splitLinha[i].Trim();
                    break;
                case 4:
                    loteRpsAbrasf.InscriaoPrestador = splitLinha[i].Trim();
                    break;
                case 5:
                    loteRpsAbrasf.QuantidadeRps = splitLinha[i].Trim();
                    break;
            }
            return loteRpsAbrasf;
        }

        /// <summary>
        /// Maps positions 1 to 8 of a D line: id, issue date, operation nature, special regime,
        /// Simples flag, cultural incentive, status and competence.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoD(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Tipo de registro RPS

                case 1:
                    rpsAbrasf.IdRps = splitLinha[i].Trim();
                    
                    long idRps;
                    // A numeric id gets the "Rps" prefix, so "42" becomes "Rps42". This assignment
                    // is the one that remains.
                    rpsAbrasf.IdRps = (long.TryParse(splitLinha[i].Trim(), out idRps) ? "Rps" : string.Empty) + splitLinha[i].Trim();
                    break;

                case 2:
                    rpsAbrasf.DataEmissao = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.NaturezaOperacao = splitLinha[i].Trim();
                    break;
                case 4:
                    rpsAbrasf.RegimeEspecialTributacao = splitLinha[i].Trim();
                    break;
                case 5:
                    rpsAbrasf.OptanteSimplesNacional = splitLinha[i].Trim();
                    break;
                case 6:
                    rpsAbrasf.IncentivadorCultural = splitLinha[i].Trim();
                    break;
                case 7:
                    rpsAbrasf.Status = splitLinha[i].Trim();
                    break;
                case 8:
                    rpsAbrasf.CompetenciaV2 = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 to 3 of an E line give the RPS number, series and type.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoE(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Identificação do RPS
                case 1:
                    rpsAbrasf.Num = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.Serie = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.Tipo = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 to 3 of an F line give number, series and type of the replaced RPS, in the
        /// same order as E.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoF(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Dados de substituição da NFS-e
                case 1:
                    rpsAbrasf.NumSubst = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.SerieSubst = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.TipoSubst = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 to 8 of a G line. Positions 5 to 8 line up with parts 1 to 4 of a long
        /// continuation line, which can set them again.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoG(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Informações sobre a Natureza da Operação

                case 1:
                    rpsAbrasf.ItemListaServico = splitLinha[i].Trim();
                    break;
                    case 2:
                    rpsAbrasf.CodigoCnae = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.CodigoTributacaoMunicipio = splitLinha[i].Trim();
                    break;
                case 4:
                    rpsAbrasf.Discriminacao = string.IsNullOrWhiteSpace(rpsAbrasf.Discriminacao) ? splitLinha[i].Trim() : Environment.NewLine + splitLinha[i].Trim();
                    break;
                case 5:
                    rpsAbrasf.CodigoMunicipio = splitLinha[i].Trim();
                    break;
                case 6:
                    rpsAbrasf.CodigoPaisV2 = splitLinha[i].Trim();
                    break;
                case 7:
                    rpsAbrasf.MunicipioIncidenciaV2 = splitLinha[i].Trim();
                    break;
                case 8:
                    rpsAbrasf.NumeroProcessoV2 = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// The 18 positions of a G01 line are kept as raw strings with no numeric check, so decimal
        /// format and signs are whatever the file supplies.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoG01(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Valores do serviço


                case 1:
                    rpsAbrasf.ValorServicos = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.ValorDeducoes = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.ValorPis = splitLinha[i].Trim();
                    break;
                case 4:
                    rpsAbrasf.ValorCofins = splitLinha[i].Trim();
                    break;
                case 5:
                    rpsAbrasf.ValorInss = splitLinha[i].Trim();
                    break;
                case 6:
                    rpsAbrasf.ValorIr = splitLinha[i].Trim();
                    break;
                case 7:
                    rpsAbrasf.ValorCsll = splitLinha[i].Trim();
                    break;
                case 8:
                    rpsAbrasf.IssRetido = splitLinha[i].Trim();
                    break;
                case 9:
                    rpsAbrasf.ValorIss = splitLinha[i].Trim();
                    break;
                case 10:
                    rpsAbrasf.ValorIssRetido = splitLinha[i].Trim();
                    break;
                case 11:
                    rpsAbrasf.OutrasRetencoes = splitLinha[i].Trim();
                    break;
                case 12:
                    rpsAbrasf.BaseCalculo = splitLinha[i].Trim();
                    break;
                case 13:
                    rpsAbrasf.Aliquota = splitLinha[i].Trim();
                    break;
                case 14:
                    rpsAbrasf.ValorLiquidoNfse = splitLinha[i].Trim();
                    break;
                case 15:
                    rpsAbrasf.DescontoIncondicionado = splitLinha[i].Trim();
                    break;
                case 16:
                    rpsAbrasf.DescontoCondicionado = splitLinha[i].Trim();
                    break;
                
                //NOVO V2
                case 17:
                    rpsAbrasf.ResponsavelRetencaoV2 = splitLinha[i].Trim();
                    break;
                case 18:
                    rpsAbrasf.ExigibilidadeISSV2 = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 and 2 of an H line give the provider's CPF/CNPJ and registration on the RPS.
        /// These are separate from the batch-level values read from the A line.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoH(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Identificação do Prestador de Serviço
                case 1:
                    rpsAbrasf.CpfCnpjPrestador = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.InscricaoPrestador = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        private static RpsAbrasf AdicioanarObjetosGrupoI(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Identificação do Tomador de Serviço
                case 1:
                    rpsAbrasf.CpfCnpjTomador = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.InscricaoTomador = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.RazaoSocialTomador = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// An I01 line adds a single value at position 1, the taker's state registration. All other
        /// positions are ignored.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoI01(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Identificação do Tomador de Serviço                
                case 1:
                    rpsAbrasf.InscricaoEstadualTomador = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 to 8 of a J line give the taker's address, ending with the country code at
        /// position 8.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoJ(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Identificação do endereço do Tomador de Serviço
                case 1:
                    rpsAbrasf.EnderecoTomador = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.NumeroEnderecoTomador = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.ComplementoTomador = splitLinha[i].Trim();
                    break;
                case 4:
                    rpsAbrasf.BairroTomador = splitLinha[i].Trim();
                    break;
                case 5:
                    rpsAbrasf.CodigoMunicipioTomador = splitLinha[i].Trim();
                    break;
                case 6:
                    rpsAbrasf.UfTomador = splitLinha[i].Trim();
                    break;
                case 7:
                    rpsAbrasf.CepTomador = splitLinha[i].Trim();
                    break;
                
                //NOVO V2
                case 8:
                    rpsAbrasf.CodigoPaisTomadorV2 = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 and 2 of a K line give phone and e-mail, stored exactly as written.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoK(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Contato do Tomador de Serviço
                case 1:
                    rpsAbrasf.TelefoneTomador = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.EmailTomador = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }


        /// <summary>
        /// Positions 1 to 3 of an L line give CPF/CNPJ, company name and registration of the
        /// intermediary.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoL(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Intermediado dos Servicos do Tomador do Serviço
                case 1:
                    rpsAbrasf.CpfCnpjIntermediario = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.RazaoSocialIntermediario = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.InscricaoIntermediario = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 and 2 of an M line fill the two construction fields.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoM(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Construção Civil
                case 1:
                    rpsAbrasf.CCCodigoObra = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.CCArt = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 and 2 of a P line give the payment condition and parcel count. The count is
        /// not checked against the number of PP lines.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoP(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Condições de pagamento
                case 1:
                    rpsAbrasf.Condicao = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.QtdParcelas = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Fills the parcel created for one PP line: number, due date and value at positions 1 to
        /// 3.
        /// </summary>
        private static ParcelaRpsAbrasf AdicioanarObjetosGrupoPP(ParcelaRpsAbrasf parcelaRpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Condições de pagamento - Informações de parcelas
                case 1:
                    parcelaRpsAbrasf.Parcela = splitLinha[i].Trim();
                    break;
                case 2:
                    parcelaRpsAbrasf.DataVencimento = splitLinha[i].Trim();
                    break;
                case 3:
                    parcelaRpsAbrasf.Valor = splitLinha[i].Trim();
                    break;
            }
            return parcelaRpsAbrasf;
        }

        /// <summary>
        /// Positions 1 and 2 of an X line give the logo path and the free footer text.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoX(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Observações RPS
                //CASO QUEIRA INCLUIR ALGUMA LOGO NO CABEÇALHO DO PDF
                case 1:
                    rpsAbrasf.CaminhoLogoPdf = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.RodapeTextoLivre = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 to 11 of a Y line carry extra provider, taker and description fields.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoY(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Campos adicionais para alguns municípios que não são do padrão ABRASF
                //Adequações de leiaute 
                case 1:
                    rpsAbrasf.RazaoSocialPrestador = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.EnderecoPrestador = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.MunicipioPrestador = splitLinha[i].Trim();
                    break;
                case 4:
                    rpsAbrasf.UfPrestador = splitLinha[i].Trim();
                    break;
                case 5:
                    rpsAbrasf.MunicipioTomador = splitLinha[i].Trim();
                    break;
                case 6:
                    rpsAbrasf.UfTomadorDeprecate = splitLinha[i].Trim();
                    break;
                case 7:
                    rpsAbrasf.TelefonePrestador = splitLinha[i].Trim();
                    break;
                case 8:
                    rpsAbrasf.MunicipioPrestacao = splitLinha[i].Trim();
                    break;
                case 9:
                    rpsAbrasf.DescricaoItemListaServico = splitLinha[i].Trim();
                    break;
                case 10:
                    rpsAbrasf.DescricaoCnae = splitLinha[i].Trim();
                    break;
                case 11:
                    rpsAbrasf.DescricaoNaturezaOperacao = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 and 2 of a Y01 line give the provider's postal code and e-mail.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoY01(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //Campos adicionais para alguns municípios que não são do padrão ABRASF
                //Adequações de leiaute 
                case 1:
                    rpsAbrasf.CepPrestador = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.EmailPrestador = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 to 5 of a Z line hold data of an already issued NFS-e: number, verification
        /// code, issue date, cancellation date and the replaced number.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoZ(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //usado para gerar PDF. Deve ser colocado na linha 0 os dados do RPS gerado
                case 1:
                    rpsAbrasf.NumNFSe = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.CodVerificacao = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.DataEmissaoNfse = splitLinha[i].Trim();
                    break;
                case 4:
                    rpsAbrasf.DataCancelamento = splitLinha[i].Trim();
                    break;
                case 5:
                    rpsAbrasf.NumNFSeSubstituida = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Positions 1 to 8 of a W line are four name/description pairs, read in alternating order.
        /// </summary>
        private static RpsAbrasf AdicioanarObjetosGrupoW(RpsAbrasf rpsAbrasf, string[] splitLinha, int i)
        {
            switch (i)
            {
                //usado para incluir campos adicionais no PDF.
                case 1:
                    rpsAbrasf.NomeCampo1 = splitLinha[i].Trim();
                    break;
                case 2:
                    rpsAbrasf.DescricaoCampo1 = splitLinha[i].Trim();
                    break;
                case 3:
                    rpsAbrasf.NomeCampo2 = splitLinha[i].Trim();
                    break;
                case 4:
                    rpsAbrasf.DescricaoCampo2 = splitLinha[i].Trim();
                    break;
                case 5:
                    rpsAbrasf.NomeCampo3 = splitLinha[i].Trim();
                    break;
                case 6:
                    rpsAbrasf.DescricaoCampo3 = splitLinha[i].Trim();
                    break;
                case 7:
                    rpsAbrasf.NomeCampo4 = splitLinha[i].Trim();
                    break;
                case 8:
                    rpsAbrasf.DescricaoCampo4 = splitLinha[i].Trim();
                    break;
            }
            return rpsAbrasf;
        }

        /// <summary>
        /// Builds the generic batch from the chunks made by GerarGenerico. Blank chunks are dropped
        /// first, which removes the empty piece left when the text starts with "GN10|". If the
        /// first remaining chunk starts with GN01, its lines fill the batch header and the chunk is
        /// removed. Each other chunk becomes one Rps, in input order.
        /// </summary>
        private static Entidades.Generico.Lote CriarLoteGenerico(List<string> grupos)
        {
            // An input with no non-blank chunk leaves the list empty, and grupos[0] below then
            // throws ArgumentOutOfRangeException.
            grupos = grupos.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();

            var lote = new Entidades.Generico.Lote { ListaRps = new List<Entidades.Generico.Rps>() };

            Log.Info("Inciando Processamento Grupos Genéricos:");

            //Processa GN01 do lote
            if (grupos[0].StartsWith("GN01"))
            {
                // The header chunk is split on '\n'. The StartsWith check is case-sensitive and
                // needs GN01 at the very start, so leading spaces or a lowercase tag send the
                // header through the RPS path instead.
                var splitLote = grupos[0].Split("\n".ToCharArray());

                foreach (var linha in splitLote)
                {
                    //Separa os títulos das linhas pelo caracter |
                    var splitLinha = linha.Split(new[] { '|' });
                    //Pega o primeiro caracter que identifica o tipo de registro para gravar os itens na hash table
                    var registro = splitLinha[0].Trim().ToUpper();

                    Log.Debug(string.Format("Processando Linha {0}:", registro));

                    // Only GN01 to GN05 are read in the header chunk. Any other line there is
                    // ignored.
                    switch (registro)
                    {
                        case "GN01":
                            lote = InicializarLinhaGn01(lote, splitLinha);    /* Linha GN01: identifica o Lote*/
                            break;
                        case "GN02":
                            lote = InicializarLinhaGn02(lote, splitLinha);    /* Linha GN02: identifica o Remetente*/                                                      
                            break;
                        case "GN03":
                            // GN03 builds a new Autenticacao each time, so with two GN03 lines
                            // only the last line's fields survive.
                            lote.Autenticacao = InicializarLinhaGn03(splitLinha);   /* Linha GN03: identifica a autenticação*/
                            break;
                        case "GN04":
                            lote = InicializarLinhaGn04(lote, splitLinha);    /* Linha GN04: identifica o código da operação*/
                            break;
                        case "GN05":
                            lote = InicializarLinhaGn05(lote, splitLinha);    /* Linha GN05: identifica o enquadramento tributário */
                            break;
                    }
                }
                // Removing the header chunk keeps it from being parsed as an RPS. The remaining
                // chunks then get their "GN10 |" prefix back, so the first line of each reads as a
                // GN10 record.
                grupos.RemoveAt(0);
            }

            //Adiciona novamente o GN10 em cada grupo para realizar o parse dos campos.
            grupos = grupos.Select(g => "GN10 |" + g).ToList();

            //Percorre os RPSs existentes no arquivo
            foreach (var grupo in grupos)
            {
                // A fresh Rps for each chunk keeps values from leaking between RPSs.
                var rps = new Entidades.Generico.Rps();

                // Tag of the previous line. It is used to attach untagged continuation lines to
                // GN30 or GN31.
                var registroAnterior = string.Empty;

                //Seleciona as linhas internas de cada RPS
                var linhasGrupo = grupo.Split("\n".ToCharArray());

                Log.Debug("Processando Grupos de Linhas:");

                //Percorre cada linha do RPS
                foreach (var linha in linhasGrupo)
                {
                    //Separa os títulos das linhas pelo caracter |
                    var splitLinha = linha.Split(new[] { '|' });
                    //Pega o primeiro caracter que identifica o tipo de registro para gravar os itens na hash table
                    var registro = splitLinha[0].Trim().ToUpper();

                    Log.Debug(string.Format("{0}:", registro));

                    // Tags are compared after Trim and ToUpper, so "gn30 " matches GN30. Each line
                    // either sets fields on the Rps directly or creates or updates one of its
                    // child objects.
                    switch (registro)
                    {
                        case "GN10": /* Linha GN10: identifica o RPS*/
                            rps = InicializarLinhaGn10(rps, splitLinha);
                            break;
                        case "GN11":
                            rps = InicializarLinhaGn11(rps, splitLinha);
                            break;
                        case "GN12":
                            rps = InicializarLinhaGn12(rps, splitLinha);
                            break;
                        case "GN13":
                            rps = InicializarLinhaGn13(rps, splitLinha);
                            break;
                        case "GN20":
                            rps = InicializarLinhaGn20(rps, splitLinha);
                            break;
                        case "GN21":
                            rps = InicializarLinhaGn21(rps, splitLinha);
                            break;
                        case "GN22":
                            rps = InicializarLinhaGn22(rps, splitLinha);
                            break;
                        case "GN23":
                            // GN23 to GN25 read position 1 only when the line has at least three
                            // parts, which means the value is followed by a pipe.
                            // "GN24|Consultoria|" sets the text, while "GN24|Consultoria" yields
                            // an empty string.
                            rps.DescricaoNaturezaOperacaoExigibilidadeIss = (splitLinha.Length - 1) > 1 ? splitLinha[1].Trim() : string.Empty;
                            break;
                        case "GN24":
                            rps.DescricaoItemListaServico = (splitLinha.Length - 1) > 1 ? splitLinha[1].Trim() : string.Empty;
                            break;
                        case "GN25":
                            rps.DescricaoCnae = (splitLinha.Length - 1) > 1 ? splitLinha[1].Trim() : string.Empty;
                            break;
                        case "GN29":
                            // GN29 and GN30 need only two parts, so a value with no trailing pipe
                            // is still read.
                            rps.DiscriminacaoDeducao = splitLinha.Length > 1 ? splitLinha[1].Trim() : string.Empty;
                            break;
                        case "GN30":
                            // Only position 1 is kept, so description text that contains a pipe is
                            // cut there. "GN30|a|b|" stores "a".
                            rps.Discriminacao = splitLinha.Length > 1 ? splitLinha[1].Trim() : string.Empty;
                            break;
                        case "GN31":
                            // Each GN31 appends one service item, so an RPS may list several.
                            rps.ItensServico.Add(InicializarLinhaGn31(splitLinha));
                            break;
                        case "GN32":
                            // GN32 completes the most recent service item with its location and
                            // tax fields, or starts a new item if there is none. The item is
                            // removed and added back so it ends up last either way. Remove on an
                            // item not yet in the list does nothing.
                            var itemServico = rps.ItensServico.LastOrDefault() ?? new Entidades.Generico.ItemServico();
                            rps.ItensServico.Remove(itemServico);
                            itemServico = InicializarLinhaGn32(itemServico, splitLinha);
                            rps.ItensServico.Add(itemServico);
                            break;
                        case "GN40":
                            // GN40 creates a new Valores and discards values set earlier, so GN41,
                            // GN42 or GN43 placed before GN40 are lost. GN41 and GN42 update the
                            // instance that GN40 creates.
                            rps.Valores = InicializarLinhaGn40(splitLinha);
                            break;
                        case "GN41":
                            rps.Valores = InicializarLinhaGn41(rps.Valores, splitLinha);
                            break;
                        case "GN42":
                            rps.Valores = InicializarLinhaGn42(rps.Valores, splitLinha);
                            break;
                        case "GN43":
                            // Deductions accumulate, one per GN43 line, on the current Valores.
                            rps.Valores.Deducoes.Add(InicializarLinhaGn43(splitLinha));
                            break;
                        case "GN50":
                            rps = InicializarLinhaGn50(rps, splitLinha);
                            break;
                        case "GN51":
                            // Each GN51 adds one parcel, in file order.
                            rps.Parcelas.Add(InicializarLinhaGn51(splitLinha));
                            break;
                        case "GN60":
                            // GN60 creates the provider, and GN61 to GN63 fill in the object it
                            // made. A GN60 placed after them discards their values.
                            rps.Prestador = InicializarLinhaGn60(splitLinha);
                            break;
                        case "GN61":
                            rps.Prestador = InicializarLinhaGn61(rps.Prestador, splitLinha);
                            break;
                        case "GN62":
                            rps.Prestador = InicializarLinhaGn62(rps.Prestador, splitLinha);
                            break;
                        case "GN63":
                            rps.Prestador = InicializarLinhaGn63(rps.Prestador, splitLinha);
                            break;
                        case "GN64":
                            rps.Prestacao = InicializarLinhaGn64(splitLinha);
                            break;
                        case "GN65":
                            // GN65 is the only update tag that creates its parent when it is
                            // missing. Without a prior GN64 it starts from an empty Prestacao.
                            rps.Prestacao = InicializarLinhaGn65(rps.Prestacao ?? new Entidades.Generico.Prestacao(), splitLinha);
                            break;
                        case "GN70":
                            // GN70 creates the taker, and GN71 to GN73 then add address, location
                            // and contact data to it.
                            rps.Tomador = InicializarLinhaGn70(splitLinha);
                            break;
                        case "GN71":
                            rps.Tomador = InicializarLinhaGn71(rps.Tomador, splitLinha);
                            break;
                        case "GN72":
                            rps.Tomador = InicializarLinhaGn72(rps.Tomador, splitLinha);
                            break;
                        case "GN73":
                            rps.Tomador = InicializarLinhaGn73(rps.Tomador, splitLinha);
                            break;
                        case "GN74":
                            // A single GN74 line describes the whole intermediary. A second GN74
                            // replaces the first one.
                            rps.Intermediario = InicializarLinhaGn74(splitLinha);
                            break;
                        case "GN80":
                            rps = InicializarLinhaGn80(rps, splitLinha);
                            break;
                        case "GN100":
                            // GN100 creates the PDF info, and GN101 and GN102 add to it. A GN100
                            // after them discards their values.
                            rps.InfoPdf = InicializarLinhaGn100(splitLinha);
                            break;
                        case "GN101":
                            rps.InfoPdf = InicializarLinhaGn101(rps.InfoPdf, splitLinha);
                            break;
                        case "GN102":
                            rps.InfoPdf = InicializarLinhaGn102(rps.InfoPdf, splitLinha);
                            break;
                        default:
                            // Lines with no known tag end up here. After GN30, the first piece of
                            // the line is appended to the description on a new line. Setting
                            // registro back to GN30 keeps later lines in the same run. Example:
                            // "GN30|Linha 1|" followed by "Linha 2" gives "Linha 1", a line break,
                            // then "Linha 2".
                            if (registroAnterior == "GN30")
                            {
                                registro = "GN30";
                                Log.Info(registro);
                                rps.Discriminacao = rps.Discriminacao + Environment.NewLine + splitLinha[0].Trim();
                            }
                            // After GN31, a continuation line extends the latest service item.
                            // Last() finds an item because the previous line was a GN31, which
                            // always adds one. The item is rebuilt and put back at the end of the
                            // list. Untagged lines after any other tag are ignored.
                            if (registroAnterior == "GN31")
                            {
                                registro = "GN31";
                                Log.Info(registro);
                                itemServico = rps.ItensServico.Last();
                                rps.ItensServico.Remove(rps.ItensServico.Last());
                                itemServico = InicializarContinuacaoLinhaGn31(itemServico, splitLinha);
                                rps.ItensServico.Add(itemServico);
                            }
                            break;
                    }

                    // Stores the effective tag, so a run of continuation lines keeps pointing at
                    // the same GN30 or GN31.
                    registroAnterior = registro;
                }

                // Every chunk adds an Rps, even one whose lines were all unrecognised.
                lote.ListaRps.Add(rps);
            }

            return lote;
        }

        /// <summary>
        ///     Inicializa os dados que serão usados do Lote.
        /// </summary>
        /// <param name="valores">Valores da linha</param>
        private static Entidades.Generico.Lote InicializarLinhaGn01(Entidades.Generico.Lote lote, string[] valores)
        {
            // The same pattern holds in every GN reader. The index counts positions from 0, the
            // tag, and is matched against PosicaoInformacoes constants. Values are trimmed. Blank
            // values are skipped while the index still advances, so an empty field never
            // overwrites a value set earlier and never shifts the positions of later fields.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.IdLote:
                            long id;
                            // A numeric id gets the "Lote" prefix, so "7" becomes "Lote7". A
                            // non-numeric or overflowing id is kept unprefixed.
                            lote.Id = (long.TryParse(valor, out id) ? "Lote" : string.Empty) + valor;
                            break;
                        case PosicaoInformacoes.NumeroLote:
                            lote.Numero = valor;
                            break;
                        case PosicaoInformacoes.CpfCnpjRemetente:
                            lote.CpfCnpjRemetente = valor;
                            break;
                        case PosicaoInformacoes.InscriaoMunicipalRemetente:
                            lote.InscriaoMunicipalRemetente = valor;
                            break;
                        case PosicaoInformacoes.QuantidadeRps:
                            lote.QuantidadeRps = valor;
                            break;
                    }
                }
                ++i;
            }

            return lote;
        }

        /// <summary>
        /// Adds city, sender name, period dates and totals from a GN02 line to the same batch
        /// object.
        /// </summary>
        private static Entidades.Generico.Lote InicializarLinhaGn02(Entidades.Generico.Lote lote, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.CodigoCidade:
                            lote.CodigoCidade = valor;
                            break;
                        case PosicaoInformacoes.RazaoSocialRemetente:
                            lote.RazaoSocialRemetente = valor;
                            break;
                        case PosicaoInformacoes.DtInicio:
                            lote.DtInicio = valor;
                            break;
                        case PosicaoInformacoes.DtFim:
                            lote.DtFim = valor;
                            break;
                        case PosicaoInformacoes.ValorTotalServicos:
                            lote.ValorTotalServicos = valor;
                            break;
                        case PosicaoInformacoes.ValorTotalDeducoes:
                            lote.ValorTotalDeducoes = valor;
                            break;
                    }
                }
                ++i;
            }

            return lote;
        }

        /// <summary>
        /// Builds a new authentication object from a GN03 line. Fields left blank in the line are
        /// never assigned.
        /// </summary>
        private static Entidades.Generico.Autenticacao InicializarLinhaGn03(string[] valores)
        {
            var aut = new Entidades.Generico.Autenticacao();
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.Token:
                            aut.Token = valor;
                            break;
                        case PosicaoInformacoes.Usuario:
                            aut.Usuario = valor;
                            break;
                        case PosicaoInformacoes.Senha:
                            aut.Senha = valor;
                            break;
                        case PosicaoInformacoes.EhSenhaCriptografada:
                            // True when the value begins with T or V in any case, such as "true"
                            // or "v". Values such as "false" or "N" give false.
                            aut.EhSenhaCriptografada = (valor.ToUpper().StartsWith("T") || valor.ToUpper().StartsWith("V"));
                            break;
                        case PosicaoInformacoes.CodigoContribuinte:
                            aut.CodigoContribuinte = valor;
                            break;
                    }
                }
                ++i;
            }

            return aut;
        }

        /// <summary>
        /// Takes only the operation field from a GN04 line.
        /// </summary>
        private static Entidades.Generico.Lote InicializarLinhaGn04(Entidades.Generico.Lote lote, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.OperacaoWs:
                            lote.Operacao = valor;
                            break;
                    }
                }
                ++i;
            }

            return lote;
        }

        /// <summary>
        /// Takes the provider's tax regime, Simples adhesion date and ISS rate from a GN05 line.
        /// </summary>
        private static Entidades.Generico.Lote InicializarLinhaGn05(Entidades.Generico.Lote lote, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.TipoTributacaoPrestador:
                            lote.TipoTributacaoPrestador = valor;
                            break;
                        case PosicaoInformacoes.DtAdesaoSimplesNacional:
                            lote.DtAdesaoSimplesNacional = valor;
                            break;
                        case PosicaoInformacoes.AliquotaIssIp:
                            lote.AliquotaIssIp = valor;
                            break;
                    }
                }
                ++i;
            }

            return lote;
        }

        /// <summary>
        /// Fills the identity fields of the chunk's RPS. Each chunk begins with its GN10 line, so
        /// these are normally the first values set on the new Rps.
        /// </summary>
        private static Entidades.Generico.Rps InicializarLinhaGn10(Entidades.Generico.Rps rps, string[] valores)
        {
            //Inicializa o Rps com os dados passados.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.IdRps:
                            long id;
                            // Numeric RPS ids in the generic layout get the prefix "Rps". For
                            // example, "15" becomes "Rps15".
                            rps.Id = (long.TryParse(valor, out id) ? "Rps" : string.Empty) + valor;
                            break;
                        case PosicaoInformacoes.NumeroRps:
                            rps.Numero = valor;
                            break;
                        case PosicaoInformacoes.SerieRps:
                            rps.Serie = valor;
                            break;
                        case PosicaoInformacoes.TipoRps:
                            rps.Tipo = valor;
                            break;
                        case PosicaoInformacoes.DataEmissao:
                            rps.DataEmissao = valor;
                            break;
                        case PosicaoInformacoes.Status:
                            rps.Status = valor;
                            break;
                        case PosicaoInformacoes.SituacaoRps:
                            rps.Situacao = valor;
                            break;
                    }
                }
                ++i;
            }

            return rps;
        }

        /// <summary>
        /// Adds the service series, collection type and cancellation reason from a GN11 line.
        /// </summary>
        private static Entidades.Generico.Rps InicializarLinhaGn11(Entidades.Generico.Rps rps, string[] valores)
        {
            //Inicializa o Rps com os dados passados.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.SeriePrestacao:
                            rps.SeriePrestacao = valor;
                            break;
                        case PosicaoInformacoes.TipoRecolhimento:
                            rps.TipoRecolhimento = valor;
                            break;
                        case PosicaoInformacoes.MotCancelamento:
                            rps.MotCancelamento = valor;
                            break;
                    }
                }
                ++i;
            }

            return rps;
        }

        /// <summary>
        /// Adds the data of the replaced RPS and NFS-e from a GN12 line.
        /// </summary>
        private static Entidades.Generico.Rps InicializarLinhaGn12(Entidades.Generico.Rps rps, string[] valores)
        {
            //Inicializa o Rps com os dados passados.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.NumRpsSubstituido:
                            rps.NumSubstituido = valor;
                            break;
                        case PosicaoInformacoes.SerieRpsSubstituido:
                            rps.SerieSubstituido = valor;
                            break;
                        case PosicaoInformacoes.TipoRpsSubstituido:
                            rps.TipoSubstituido = valor;
                            break;
                        case PosicaoInformacoes.NumNfseSubstituido:
                            rps.NumNfseSubstituido = valor;
                            break;
                        case PosicaoInformacoes.DataEmissaoNfseSubstituida:
                            rps.DataEmissaoNfseSubstituida = valor;
                            break;
                    }
                }
                ++i;
            }

            return rps;
        }

        /// <summary>
        /// Adds the document number and series from a GN13 line.
        /// </summary>
        private static Entidades.Generico.Rps InicializarLinhaGn13(Entidades.Generico.Rps rps, string[] valores)
        {
            //Inicializa o Rps com os dados passados.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.NumeroNfd:
                            rps.NumeroNfd = valor;
                            break;
                        case PosicaoInformacoes.SerieDocumento:
                            rps.SerieDocumento = valor;
                            break;
                    }
                }
                ++i;
            }

            return rps;
        }

        /// <summary>
        /// Adds competence date, special regime, Simples flag and cultural incentive from a GN20
        /// line.
        /// </summary>
        private static Entidades.Generico.Rps InicializarLinhaGn20(Entidades.Generico.Rps rps, string[] valores)
        {
            //Inicializa o Rps com os dados passados.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.DataCompetencia:
                            rps.DataCompetencia = valor;
                            break;
                        case PosicaoInformacoes.RegimeEspecialTributacao:
                            rps.RegimeEspecialTributacao = valor;
                            break;
                        case PosicaoInformacoes.OptanteSimplesNacional:
                            rps.OptanteSimplesNacional = valor;
                            break;
                        case PosicaoInformacoes.IncentivadorCulturalFiscal:
                            rps.IncentivadorCulturalFiscal = valor;
                            break;
                    }
                }
                ++i;
            }

            return rps;
        }

        /// <summary>
        /// Adds retention and service classification codes, municipality and country from a GN21
        /// line.
        /// </summary>
        private static Entidades.Generico.Rps InicializarLinhaGn21(Entidades.Generico.Rps rps, string[] valores)
        {
            //Inicializa o Rps com os dados passados.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.IssRetido:
                            rps.IssRetido = valor;
                            break;
                        case PosicaoInformacoes.ResponsavelRetencao:
                            rps.ResponsavelRetencao = valor;
                            break;
                        case PosicaoInformacoes.ItemListaServico:
                            rps.ItemListaServico = valor;
                            break;
                        case PosicaoInformacoes.CodigoCnae:
                            rps.CodigoCnae = valor;
                            break;
                        case PosicaoInformacoes.CodigoTributacaoMunicipio:
                            rps.CodigoTributacaoMunicipio = valor;
                            break;
                        case PosicaoInformacoes.CodigoMunicipo:
                            rps.CodigoMunicipio = valor;
                            break;
                        case PosicaoInformacoes.CodigoPais:
                            rps.CodigoPais = valor;
                            break;
                    }
                }
                ++i;
            }

            return rps;
        }

        /// <summary>
        /// Adds operation nature or ISS enforceability, incidence municipality, process number,
        /// operation and taxation from a GN22 line.
        /// </summary>
        private static Entidades.Generico.Rps InicializarLinhaGn22(Entidades.Generico.Rps rps, string[] valores)
        {
            //Inicializa o Rps com os dados passados.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.NaturezaOperacaoExigibilidadeIss:
                            rps.NaturezaOperacaoExigibilidadeIss = valor;
                            break;
                        case PosicaoInformacoes.MunicipioIncidencia:
                            rps.MunicipioIncidencia = valor;
                            break;
                        case PosicaoInformacoes.NumeroProcesso:
                            rps.NumeroProcesso = valor;
                            break;
                        case PosicaoInformacoes.Operacao:
                            rps.Operacao = valor;
                            break;
                        case PosicaoInformacoes.Tributacao:
                            rps.Tributacao = valor;
                            break;
                    }
                }
                ++i;
            }

            return rps;
        }

        /// <summary>
        /// Builds a new service item from one GN31 line. A GN32 line or untagged continuation lines
        /// may complete it later.
        /// </summary>
        private static Entidades.Generico.ItemServico InicializarLinhaGn31(string[] valores)
        {
            var itemServico = new Entidades.Generico.ItemServico();

            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.DiscriminacaoServico:
                            itemServico.DiscriminacaoServico = valor;
                            break;
                        case PosicaoInformacoes.Quantidade:
                            itemServico.Quantidade = valor;
                            break;
                        case PosicaoInformacoes.ValorUnitario:
                            itemServico.ValorUnitario = valor;
                            break;
                        case PosicaoInformacoes.ValorTotal:
                            itemServico.ValorTotal = valor;
                            break;
                        case PosicaoInformacoes.Tributavel:
                            itemServico.Tributavel = valor;
                            break;
                        case PosicaoInformacoes.CodigoAtividade:
                            itemServico.CodigoAtividade = valor;
                            break;
                        case PosicaoInformacoes.AliquotaAtividade:
                            itemServico.Aliquota = valor;
                            break;
                        case PosicaoInformacoes.ImpostoRetido:
                            itemServico.ImpostoRetido = valor;
                            break;
                        case PosicaoInformacoes.Unidade:
                            itemServico.Unidade = valor;
                            break;
                        case PosicaoInformacoes.Desconto:
                            itemServico.Desconto = valor;
                            break;
                    }
                }
                ++i;
            }

            return itemServico;
        }

        /// <summary>
        /// A continuation line has no tag, so "GN31" is put in front to shift its pieces by one and
        /// line them up with GN31 positions. Its first piece therefore sits at position 1. At the
        /// description position the value is appended after a line break instead of replacing the
        /// text. Other non-blank positions overwrite the item's fields.
        /// </summary>
        private static Entidades.Generico.ItemServico InicializarContinuacaoLinhaGn31(Entidades.Generico.ItemServico itemServico, string[] valores)
        {
            var l = new List<string> { "GN31" };
            l.AddRange(valores);
            var i = 0;
            l = l.Select(v => v.Trim()).ToList();
            foreach (var valor in l)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.DiscriminacaoServico:
                            itemServico.DiscriminacaoServico = itemServico.DiscriminacaoServico + Environment.NewLine + valor;
                            break;
                        case PosicaoInformacoes.Quantidade:
                            itemServico.Quantidade = valor;
                            break;
                        case PosicaoInformacoes.ValorUnitario:
                            itemServico.ValorUnitario = valor;
                            break;
                        case PosicaoInformacoes.ValorTotal:
                            itemServico.ValorTotal = valor;
                            break;
                        case PosicaoInformacoes.Tributavel:
                            itemServico.Tributavel = valor;
                            break;
                        case PosicaoInformacoes.CodigoAtividade:
                            itemServico.CodigoAtividade = valor;
                            break;
                        case PosicaoInformacoes.AliquotaAtividade:
                            itemServico.Aliquota = valor;
                            break;
                        case PosicaoInformacoes.ImpostoRetido:
                            itemServico.ImpostoRetido = valor;
                            break;
                        case PosicaoInformacoes.Unidade:
                            itemServico.Unidade = valor;
                            break;
                        case PosicaoInformacoes.Desconto:
                            itemServico.Desconto = valor;
                            break;
                    }
                }
                ++i;
            }

            return itemServico;
        }

        /// <summary>
        /// Adds the service location, tax situation, deduction and ISS value from a GN32 line onto
        /// an existing item.
        /// </summary>
        private static Entidades.Generico.ItemServico InicializarLinhaGn32(Entidades.Generico.ItemServico itemServico, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.CodigoMunicipioPrestacaoAtividade:
                            itemServico.CodigoMunicipioPrestacao = valor;
                            break;
                        case PosicaoInformacoes.NomeMunicipioPrestacaoAtividade:
                            itemServico.NomeMunicipioPrestacao = valor;
                            break;
                        case PosicaoInformacoes.SituacaoTributaria:
                            itemServico.SituacaoTributaria = valor;
                            break;
                        case PosicaoInformacoes.Deducao:
                            itemServico.Deducao = valor;
                            break;
                        case PosicaoInformacoes.ValorIssAtividade:
                            itemServico.ValorIss = valor;
                            break;
                    }
                }
                ++i;
            }

            return itemServico;
        }

        /// <summary>
        /// Builds a new Valores from a GN40 line with the service amount and the retained tax
        /// amounts, all kept as raw strings.
        /// </summary>
        private static Entidades.Generico.Valores InicializarLinhaGn40(string[] valores)
        {
            var valor = new Entidades.Generico.Valores();

            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valorCampo in valores)
            {
                if (!string.IsNullOrWhiteSpace(valorCampo))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.ValorServicos:
                            valor.ValorServicos = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorDeducoes:
                            valor.ValorDeducoes = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorPis:
                            valor.ValorPis = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorCofins:
                            valor.ValorCofins = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorInss:
                            valor.ValorInss = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorIr:
                            valor.ValorIr = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorCsll:
                            valor.ValorCsll = valorCampo;
                            break;
                        case PosicaoInformacoes.OutrasRetencoes:
                            valor.OutrasRetencoes = valorCampo;
                            break;
                    }
                }
                ++i;
            }

            return valor;
        }

        /// <summary>
        /// Adds ISS, rate, discounts, retained ISS, calculation base and net amount from a GN41
        /// line to the object GN40 created.
        /// </summary>
        private static Entidades.Generico.Valores InicializarLinhaGn41(Entidades.Generico.Valores valor, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valorCampo in valores)
            {
                if (!string.IsNullOrWhiteSpace(valorCampo))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.ValorIss:
                            valor.ValorIss = valorCampo;
                            break;
                        case PosicaoInformacoes.Aliquota:
                            valor.Aliquota = valorCampo;
                            break;
                        case PosicaoInformacoes.DescontoIncondiconado:
                            valor.DescontoIncondicionado = valorCampo;
                            break;
                        case PosicaoInformacoes.DescontoCondicionado:
                            valor.DescontoCondicionado = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorIssRetido:
                            valor.ValorIssRetido = valorCampo;
                            break;
                        case PosicaoInformacoes.BaseCalculo:
                            valor.BaseCalculo = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorLiquidoNfse:
                            valor.ValorLiquidoNfse = valorCampo;
                            break;
                    }
                }
                ++i;
            }

            return valor;
        }

        /// <summary>
        /// Adds the PIS, COFINS, INSS, IR and CSLL rates from a GN42 line.
        /// </summary>
        private static Entidades.Generico.Valores InicializarLinhaGn42(Entidades.Generico.Valores valor, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valorCampo in valores)
            {
                if (!string.IsNullOrWhiteSpace(valorCampo))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.AliquotaPis:
                            valor.AliquotaPis = valorCampo;
                            break;
                        case PosicaoInformacoes.AliquotaCofins:
                            valor.AliquotaCofins = valorCampo;
                            break;
                        case PosicaoInformacoes.AliquotaInss:
                            valor.AliquotaInss = valorCampo;
                            break;
                        case PosicaoInformacoes.AliquotaIr:
                            valor.AliquotaIr = valorCampo;
                            break;
                        case PosicaoInformacoes.AliquotaCsll:
                            valor.AliquotaCsll = valorCampo;
                            break;
                    }
                }
                ++i;
            }

            return valor;
        }

        /// <summary>
        /// Builds one deduction from a GN43 line. The caller appends it to the Valores deduction
        /// list.
        /// </summary>
        private static Entidades.Generico.Deducao InicializarLinhaGn43(string[] valores)
        {
            var valor = new Entidades.Generico.Deducao();

            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valorCampo in valores)
            {
                if (!string.IsNullOrWhiteSpace(valorCampo))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.DeducaoPor:
                            valor.DeducaoPor = valorCampo;
                            break;
                        case PosicaoInformacoes.TipoDeducao:
                            valor.TipoDeducao = valorCampo;
                            break;
                        case PosicaoInformacoes.CpfCnpjReferencia:
                            valor.CpfCnpjReferencia = valorCampo;
                            break;
                        case PosicaoInformacoes.NumeroReferencia:
                            valor.NumeroReferencia = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorTotalReferencia:
                            valor.ValorTotalReferencia = valorCampo;
                            break;
                        case PosicaoInformacoes.PercentualDeduzir:
                            valor.PercentualDeduzir = valorCampo;
                            break;
                        case PosicaoInformacoes.ValorDeduzir:
                            valor.ValorDeduzir = valorCampo;
                            break;
                    }
                }
                ++i;
            }

            return valor;
        }

        /// <summary>
        /// Adds the payment condition and parcel count from a GN50 line. The count is not compared
        /// with the number of GN51 lines.
        /// </summary>
        private static Entidades.Generico.Rps InicializarLinhaGn50(Entidades.Generico.Rps rps, string[] valores)
        {
            //Inicializa o Rps com os dados passados.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.Condicao:
                            rps.Condicao = valor;
                            break;
                        case PosicaoInformacoes.QtdParcelas:
                            rps.QtdeParcelas = valor;
                            break;
                    }
                }
                ++i;
            }

            return rps;
        }

        /// <summary>
        /// Builds one parcel from a GN51 line: number, due date and value.
        /// </summary>
        private static Entidades.Generico.Parcela InicializarLinhaGn51(string[] valores)
        {
            var p = new Entidades.Generico.Parcela();

            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.NumeroParcela:
                            p.NumeroParcela = valor;
                            break;
                        case PosicaoInformacoes.DataVencimento:
                            p.DataVencimento = valor;
                            break;
                        case PosicaoInformacoes.Valor:
                            p.Valor = valor;
                            break;
                    }
                }
                ++i;
            }

            return p;
        }

        /// <summary>
        /// Builds a new provider from a GN60 line with identification and registration fields.
        /// </summary>
        private static Entidades.Generico.Prestador InicializarLinhaGn60(string[] valores)
        {
            var p = new Entidades.Generico.Prestador();

            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.CpfCnpjPrestador:
                            p.CpfCnpjPrestador = valor;
                            break;
                        case PosicaoInformacoes.InscricaoMunicipalPrestador:
                            p.InscricaoMunicipalPrestador = valor;
                            break;
                        case PosicaoInformacoes.RazaoSocialPrestador:
                            p.RazaoSocialPrestador = valor;
                            break;
                        case PosicaoInformacoes.NomeFantasiaPrestador:
                            p.NomeFantasiaPrestador = valor;
                            break;
                        case PosicaoInformacoes.InscricaoEstadualPrestador:
                            p.InscricaoEstadualPrestador = valor;
                            break;
                    }
                }
                ++i;
            }

            return p;
        }

        /// <summary>
        /// Adds the provider's street address, number, complement and district from a GN61 line.
        /// </summary>
        private static Entidades.Generico.Prestador InicializarLinhaGn61(Entidades.Generico.Prestador prestador, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.EnderecoPrestador:
                            prestador.EnderecoPrestador = valor;
                            break;
                        case PosicaoInformacoes.NumeroEnderecoPrestador:
                            prestador.NumeroEnderecoPrestador = valor;
                            break;
                        case PosicaoInformacoes.ComplementoPrestador:
                            prestador.ComplementoPrestador = valor;
                            break;
                        case PosicaoInformacoes.BairroPrestador:
                            prestador.BairroPrestador = valor;
                            break;
                    }
                }
                ++i;
            }

            return prestador;
        }

        /// <summary>
        /// Adds the provider's municipality code and name, state and postal code from a GN62 line.
        /// </summary>
        private static Entidades.Generico.Prestador InicializarLinhaGn62(Entidades.Generico.Prestador prestador, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.CodigoMunicipioPrestador:
                            prestador.CodigoMunicipioPrestador = valor;
                            break;
                        case PosicaoInformacoes.NomeMunicipioPrestador:
                            prestador.NomeMunicipioPrestador = valor;
                            break;
                        case PosicaoInformacoes.UfPrestador:
                            prestador.UfPrestador = valor;
                            break;
                        case PosicaoInformacoes.CepPrestador:
                            prestador.CepPrestador = valor;
                            break;
                    }
                }
                ++i;
            }

            return prestador;
        }

        private static Entidades.Generico.Prestador InicializarLinhaGn63(Entidades.Generico.Prestador prestador, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.DddPrestador:
                            // Parentheses are removed from the area code, so "(11)" is stored as
                            // "11".
                            prestador.DddPrestador = valor.Replace("(", "").Replace(")", "");
                            break;
                        case PosicaoInformacoes.TelefonePrestador:
                            // Hyphens are removed from the number, so "3333-4444" is stored as
                            // "33334444".
                            prestador.TelefonePrestador = valor.Replace("-", "");
                            break;
                        case PosicaoInformacoes.RamalPrestador:
                            prestador.Ramal = valor;
                            break;
                        case PosicaoInformacoes.Fax:
                            prestador.Fax = valor;
                            break;
                        case PosicaoInformacoes.EmailPrestador:
                            prestador.EmailPrestador = valor;
                            break;
                    }
                }
                ++i;
            }

            // The combined phone is rebuilt after every GN63 from the area code and number the
            // provider holds at that point. With the examples above it is "1133334444", and a null
            // part adds nothing to the concatenation.
            prestador.TelefoneCompletoPrestador = prestador.DddPrestador + prestador.TelefonePrestador;

            return prestador;
        }

        /// <summary>
        /// Builds a new service-location object from a GN64 line: municipality code and name,
        /// country and state.
        /// </summary>
        private static Entidades.Generico.Prestacao InicializarLinhaGn64(string[] valores)
        {
            var p = new Entidades.Generico.Prestacao();

            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.CodigoMunicipioPrestacao:
                            p.CodigoMunicipioPrestacao = valor;
                            break;
                        case PosicaoInformacoes.NomeMunicipioPrestacao:
                            p.NomeMunicipioPrestacao = valor;
                            break;
                        case PosicaoInformacoes.CodigoPaisPrestacao:
                            p.CodigoPaisPrestacao = valor;
                            break;
                        case PosicaoInformacoes.UfPrestacao:
                            p.UfPrestacao = valor;
                            break;
                    }
                }
                ++i;
            }

            return p;
        }

        /// <summary>
        /// Adds the street-level address of the service location from a GN65 line. A later GN64
        /// would replace these values.
        /// </summary>
        private static Entidades.Generico.Prestacao InicializarLinhaGn65(Entidades.Generico.Prestacao prestacao, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.TipoLogradouroPrestacao:
                            prestacao.TipoLogradouroPrestacao = valor;
                            break;
                        case PosicaoInformacoes.EnderecoPrestacao:
                            prestacao.EnderecoPrestacao = valor;
                            break;
                        case PosicaoInformacoes.NumeroEnderecoPrestacao:
                            prestacao.NumeroEnderecoPrestacao = valor;
                            break;
                        case PosicaoInformacoes.ComplementoPrestacao:
                            prestacao.ComplementoPrestacao = valor;
                            break;
                        case PosicaoInformacoes.TipoBairroPrestacao:
                            prestacao.TipoBairroPrestacao = valor;
                            break;
                        case PosicaoInformacoes.BairroPrestacao:
                            prestacao.BairroPrestacao = valor;
                            break;
                        case PosicaoInformacoes.CepPrestacao:
                            prestacao.CepPrestacao = valor;
                            break;
                    }
                }
                ++i;
            }

            return prestacao;
        }

        /// <summary>
        /// Builds a new taker from a GN70 line with identification, registration, foreign document
        /// and taker type.
        /// </summary>
        private static Entidades.Generico.Tomador InicializarLinhaGn70(string[] valores)
        {
            var t = new Entidades.Generico.Tomador();

            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.CpfCnpjTomador:
                            t.CpfCnpjTomador = valor;
                            break;
                        case PosicaoInformacoes.InscricaoMunicipalTomador:
                            t.InscricaoMunicipalTomador = valor;
                            break;
                        case PosicaoInformacoes.RazaoSocialTomador:
                            t.RazaoSocialTomador = valor;
                            break;
                        case PosicaoInformacoes.NomeFantasiaTomador:
                            t.NomeFantasiaTomador = valor;
                            break;
                        case PosicaoInformacoes.InscricaoEstadualTomador:
                            t.InscricaoEstadualTomador = valor;
                            break;
                        case PosicaoInformacoes.DocTomadorEstrangeiro:
                            t.DocTomadorEstrangeiro = valor;
                            break;
                        case PosicaoInformacoes.TipoTomador:
                            t.TipoTomador = valor;
                            break;
                    }
                }
                ++i;
            }

            return t;
        }

        /// <summary>
        /// Adds the taker's street, number, complement and district fields from a GN71 line.
        /// </summary>
        private static Entidades.Generico.Tomador InicializarLinhaGn71(Entidades.Generico.Tomador tomador, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.TipoLogradouroTomador:
                            tomador.TipoLogradouroTomador = valor;
                            break;
                        case PosicaoInformacoes.EnderecoTomador:
                            tomador.EnderecoTomador = valor;
                            break;
                        case PosicaoInformacoes.NumeroTomador:
                            tomador.NumeroEnderecoTomador = valor;
                            break;
                        case PosicaoInformacoes.ComplementoTomador:
                            tomador.ComplementoTomador = valor;
                            break;
                        case PosicaoInformacoes.TipoBairroTomador:
                            tomador.TipoBairroTomador = valor;
                            break;
                        case PosicaoInformacoes.BairroTomador:
                            tomador.BairroTomador = valor;
                            break;
                    }
                }
                ++i;
            }

            return tomador;
        }

        /// <summary>
        /// Adds the taker's municipality, state, postal code and country from a GN72 line.
        /// </summary>
        private static Entidades.Generico.Tomador InicializarLinhaGn72(Entidades.Generico.Tomador tomador, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.CodigoMunicipioTomador:
                            tomador.CodigoMunicipioTomador = valor;
                            break;
                        case PosicaoInformacoes.NomeMunicipioTomador:
                            tomador.NomeMunicipioTomador = valor;
                            break;
                        case PosicaoInformacoes.UfTomador:
                            tomador.UfTomador = valor;
                            break;
                        case PosicaoInformacoes.CepTomador:
                            tomador.CepTomador = valor;
                            break;
                        case PosicaoInformacoes.CodigoPaisTomador:
                            tomador.CodigoPaisTomador = valor;
                            break;
                        case PosicaoInformacoes.NomePaisTomador:
                            tomador.NomePaisTomador = valor;
                            break;
                    }
                }
                ++i;
            }

            return tomador;
        }

        private static Entidades.Generico.Tomador InicializarLinhaGn73(Entidades.Generico.Tomador tomador, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.DddTomador:
                            // Like the provider's area code, parentheses are removed, and the
                            // number below loses its hyphens.
                            tomador.DddTomador = valor.Replace("(", "").Replace(")", "");
                            break;
                        case PosicaoInformacoes.TelefoneTomador:
                            tomador.TelefoneTomador = valor.Replace("-", "");
                            break;
                        case PosicaoInformacoes.RamalTomador:
                            tomador.Ramal = valor;
                            break;
                        case PosicaoInformacoes.FaxTomador:
                            tomador.Fax = valor;
                            break;
                        case PosicaoInformacoes.EmailTomador:
                            tomador.EmailTomador = valor;
                            break;
                    }
                }
                ++i;
            }
            // The combined phone is rebuilt from the stored area code and number after every GN73,
            // in the same way as for the provider.
            tomador.TelefoneCompletoTomador = tomador.DddTomador + tomador.TelefoneTomador;

            return tomador;
        }

        /// <summary>
        /// Builds the intermediary from a GN74 line. Here the variable i is the new object and j is
        /// the position counter.
        /// </summary>
        private static Entidades.Generico.Intermediario InicializarLinhaGn74(string[] valores)
        {
            var i = new Entidades.Generico.Intermediario();

            var j = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (j)
                    {
                        case PosicaoInformacoes.CpfCnpjIntermediario:
                            i.CpfCnpj = valor;
                            break;
                        case PosicaoInformacoes.InscricaoIntermediario:
                            i.Inscricao = valor;
                            break;
                        case PosicaoInformacoes.RazaoSocialIntermediario:
                            i.RazaoSocial = valor;
                            break;
                    }
                }
                ++j;
            }

            return i;
        }

        /// <summary>
        /// Adds the construction fields and the work type from a GN80 line onto the Rps.
        /// </summary>
        private static Entidades.Generico.Rps InicializarLinhaGn80(Entidades.Generico.Rps rps, string[] valores)
        {
            //Inicializa o Rps com os dados passados.
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.CcCodigoObra:
                            rps.CcCodigoObra = valor;
                            break;
                        case PosicaoInformacoes.CcArt:
                            rps.CcArt = valor;
                            break;
                        case PosicaoInformacoes.TipoObra:
                            rps.TipoObra = valor;
                            break;
                    }
                }
                ++i;
            }

            return rps;
        }

        /// <summary>
        /// Builds a new PDF info object from a GN100 line with the logo path and the footer text.
        /// </summary>
        private static Entidades.Generico.InfoPdf InicializarLinhaGn100(string[] valores)
        {
            var i = new Entidades.Generico.InfoPdf();

            var j = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (j)
                    {
                        case PosicaoInformacoes.CaminhoLogoPdf:
                            i.CaminhoLogoPdf = valor;
                            break;
                        case PosicaoInformacoes.RodapeTextoLivre:
                            i.RodapeTextoLivre = valor;
                            break;
                    }
                }
                ++j;
            }

            return i;
        }

        /// <summary>
        /// Adds data of an already issued NFS-e from a GN101 line: number, verification code, dates
        /// and the replaced number.
        /// </summary>
        private static Entidades.Generico.InfoPdf InicializarLinhaGn101(Entidades.Generico.InfoPdf infoPdf, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.NumNfse:
                            infoPdf.NumNfse = valor;
                            break;
                        case PosicaoInformacoes.CodVerificacao:
                            infoPdf.CodVerificacao = valor;
                            break;
                        case PosicaoInformacoes.DataEmissaoNfse:
                            infoPdf.DataEmissaoNfse = valor;
                            break;
                        case PosicaoInformacoes.DataCancelamento:
                            infoPdf.DataCancelamento = valor;
                            break;
                        case PosicaoInformacoes.NumNfseSubstituida:
                            infoPdf.NumNfseSubstituida = valor;
                            break;
                    }
                }
                ++i;
            }

            return infoPdf;
        }

        /// <summary>
        /// Adds up to four name/description pairs from a GN102 line. Pairs left blank keep whatever
        /// they held before.
        /// </summary>
        private static Entidades.Generico.InfoPdf InicializarLinhaGn102(Entidades.Generico.InfoPdf infoPdf, string[] valores)
        {
            var i = 0;
            valores = valores.Select(v => v.Trim()).ToArray();
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    switch (i)
                    {
                        case PosicaoInformacoes.NomeCampo1:
                            infoPdf.NomeCampo1 = valor;
                            break;
                        case PosicaoInformacoes.DescricaoCampo1:
                            infoPdf.DescricaoCampo1 = valor;
                            break;
                        case PosicaoInformacoes.NomeCampo2:
                            infoPdf.NomeCampo2 = valor;
                            break;
                        case PosicaoInformacoes.DescricaoCampo2:
                            infoPdf.DescricaoCampo2 = valor;
                            break;
                        case PosicaoInformacoes.NomeCampo3:
                            infoPdf.NomeCampo3 = valor;
                            break;
                        case PosicaoInformacoes.DescricaoCampo3:
                            infoPdf.DescricaoCampo3 = valor;
                            break;
                        case PosicaoInformacoes.NomeCampo4:
                            infoPdf.NomeCampo4 = valor;
                            break;
                        case PosicaoInformacoes.DescricaoCampo4:
                            infoPdf.DescricaoCampo4 = valor;
                            break;
                    }
                }
                ++i;
            }

            return infoPdf;
        }

        #region Logger

        /// <summary>
        /// One static logger named "TabelaDados", used by every method. Its output carries whatever
        /// NDC context the calling method pushed.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("TabelaDados");

        #endregion
    }
}
