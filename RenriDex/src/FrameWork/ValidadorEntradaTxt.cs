/*
 * Checks that a pipe-delimited batch text follows a fixed line order, where the first field of
 * each line is a group tag and each group has a fixed field count. ValidarLote opens a
 * StringReader over the text and starts a recursive chain of Grupo methods that share the reader
 * and the current line held in _linha. Each method checks its line with the matching Validar
 * method, reads ahead through LerLinha and calls the method for whichever tag comes next. After
 * the K, L or M groups and their optional trailers, a D line starts the chain again, so each
 * further record nests deeper in the same call chain. Detected mismatches are thrown as
 * exceptions, which ValidarLote catches, logs and turns into a false result with the error text.
 * ContarRps is a separate static count of record lines that does not touch this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenriDex.Entidades;
using System.ComponentModel;
using SharedUtils;

namespace RenriDex.FrameWork
{
    internal class ValidadorEntradaTxt
    {
        #region Parte 3 do Arquivo.

        /// <summary>
        /// Static logger for this class; ValidarLote writes caught failures to it at fatal level.
        /// </summary>
        public static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Reader over the whole batch text, created anew by each ValidarLote call; every group
        /// method advances through it only via LerLinha.
        /// </summary>
        private StringReader _sr1 = null;
        private string _linha = "";

        LoteRpsAbrasf _loteRpsAbrasf = new LoteRpsAbrasf();
        RpsAbrasf _rpsAbrasf = new RpsAbrasf();

        /// <summary>
        /// Label of the group being processed; each group method sets it on entry and ValidarLote
        /// resets it to Grupo A at the start.
        /// </summary>
        string _posicaoAtual;

        string LerLinha()
        {
            // ReadLine returns null at end of input, so callers test for null or empty to detect
            // the end. Non-empty lines are trimmed so tag comparisons and trailing-pipe checks see
            // no padding. The value is stored in _linha and also returned.
            _linha = _sr1.ReadLine();

            if (_linha != null)
                if (!string.IsNullOrEmpty(_linha))
                    _linha = _linha.Trim();

            return _linha;
        }

        public bool ValidarLote(string loteRpsTxt, out string erro)
        {
            // Entry point: returns true only if the recursive chain returns without throwing, and
            // false with erro filled when an exception is caught.
            _posicaoAtual = ("Grupo A");
            erro = string.Empty;

            try
            {
                // A null text makes the StringReader constructor throw ArgumentNullException
                // inside the try, so it is reported through erro instead of escaping.
                _sr1 = new StringReader(loteRpsTxt);

                // Only the first non-blank character picks the entry point; the A line itself is
                // read and checked by GrupoA.
                if (loteRpsTxt.Trim().StartsWith("A"))
                {
                    GrupoA();
                }
                else if (loteRpsTxt.Trim().StartsWith("D"))
                {
                    // Text that starts with D has no header, so the first line is loaded here
                    // because GrupoD checks _linha without reading.
                    _linha = LerLinha();
                    GrupoD();
                }
                else
                {
                    // Any other start returns false with erro left empty, so false with an empty
                    // erro means the text began with neither tag.
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Both WarningException from failed field-count checks and plain Exception from a
                // wrong sequence land here; message and stack trace are logged and handed back in
                // erro.
                erro = MessageUtils.ExtractMessageAndStackTrace(ex);
                Log.Fatal(erro);
                return false;
            }
        }

        public static int ContarRps(string conteudoLoteTxt)
        {
            // Counts records by line prefix alone, without checking order or field counts, using
            // its own reader so it needs no instance.
            int vQtdRpsTotal = 0;
            StringReader vSr = new StringReader(conteudoLoteTxt);

            bool vContinua = true;
            while (vContinua)
            {
                string vLinha = vSr.ReadLine();

                if (vLinha == null)
                {
                    vContinua = false;
                    continue;
                }

                // Only space characters are removed, not tabs: " D | 5" becomes "D|5" and counts,
                // while a line starting with a tab before D does not match.
                vLinha = vLinha.Replace(" ", string.Empty);

                // Each D line and each GN10 line counts once; a bare "D" without the pipe is not
                // counted.
                if (vLinha.StartsWith("D|") || vLinha.StartsWith("GN10|"))
                {
                    vQtdRpsTotal++;
                }

            }

            return vQtdRpsTotal;
        }
        #endregion

        #region Grupos

        //VALIDANDO GRUPO A

        private void GrupoA()
        {
            // Entry for text beginning with A: reads the header line, requires six fields, then
            // hands over to GrupoB, which reads the next line itself.
            this._posicaoAtual = "Grupo A";

            _linha = LerLinha();
            // An empty line skips the check instead of failing it.
            if (!string.IsNullOrEmpty(_linha) && !ValidarA(_linha))
            {
                throw new WarningException(string.Format("GrupoA com Erro. Recebido [{0}]...", _linha));
            }

            GrupoB();
        }

        #region Parte 2 do arquivo.
        //VALIDANDO GRUPO B

        private void GrupoB()
        {
            this._posicaoAtual = "Grupo B";

            // Reads the line after the header. If the input ends here, nothing matches and the
            // method returns, so the text is accepted with only the header checked.
            _linha = LerLinha();

            if (!string.IsNullOrEmpty(_linha))
            {
                // The B line is recognised by its tag only, not by a field count; it is skipped
                // and the following line is loaded for GrupoC.
                if (_linha.Split("|".ToCharArray())[0].Trim() == "B")
                {
                    _linha = LerLinha();
                    GrupoC();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "C")
                {
                    // A C or D tag means B was left out; the current line is passed on without
                    // reading so the next group checks it.
                    GrupoC();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "D")
                {
                    GrupoD();
                }
                else
                {
                    throw new Exception(string.Format("Após o GrupoA, não encontrou GrupoB, GrupoC ou GrupoD na sequência, corrija! Recebido [{0}]...", _linha));
                }
            }
        }

        //VALIDANDO GRUPO C

        private void GrupoC()
        {
            this._posicaoAtual = "Grupo C";

            // A C line with exactly two fields is consumed and the next line is loaded for GrupoD.
            // Example: "C|x" splits into two fields and passes, while "C|x|" splits into three, is
            // not a D tag either, and reaches the error below.
            if (!string.IsNullOrEmpty(_linha) && ValidarC(_linha)) // Existe Grupo C?
            {
                _linha = LerLinha();
                GrupoD();
            }
            else if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "D")
            {
                // C was left out; GrupoD checks the line already loaded.
                GrupoD();
            }
            else if (!string.IsNullOrEmpty(_linha))
            {
                throw new Exception(string.Format("Após o GrupoB, não encontrou GrupoC ou GrupoD válido na sequência, corrija! Recebido [{0}]...", _linha));
            }
        }

        //VALIDANDO GRUPO D

        private void GrupoD()
        {
            // Checks the D line the caller loaded, which opens each record, then moves on to
            // GrupoE, which reads the next line. An empty line skips the check.
            this._posicaoAtual = "Grupo D";

            if (!string.IsNullOrEmpty(_linha) && !ValidarD(_linha))
            {
                throw new WarningException(string.Format("Grupo D com erro. Recebido [{0}]...", _linha));
            }

            GrupoE();
        }

        //VALIDANDO GRUPO E

        private void GrupoE()
        {
            this._posicaoAtual = "Grupo E";

            // E must come right after D and have four fields; the check is skipped for an empty
            // line.
            _linha = LerLinha();
            if (!string.IsNullOrEmpty(_linha) && !ValidarE(_linha))
            {
                throw new WarningException(string.Format("Grupo E com erro. Recebido [{0}]...", _linha));
            }

            // Loads the line after E, which must be tagged F or G.
            _linha = LerLinha();


            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "F")
            {
                GrupoF();
            }
            else if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "G")
            {
                GrupoG();
            }
            else
            {
                // Unlike after the header, end of input here is an error: a record cut off after E
                // throws, and a null line shows as empty in the message.
                throw new Exception(string.Format("Após o GrupoE, não encontrou GrupoF ou GrupoG na sequência, corrija! Recebido [{0}]...", _linha));
            }
        }
        #endregion

        #region Parte 3 do arquivo.
        //VALIDANDO GRUPO F

        private void GrupoF()
        {
            this._posicaoAtual = "Grupo F";

            // Reached only for an F-tagged line, so the check is the field count: four after
            // dropping a trailing pipe.
            if (!ValidarF(_linha))
            {
                throw new WarningException(string.Format("Grupo F com erro. Recebido [{0}]...", _linha));
            }

            // Loads the line GrupoG inspects.
            _linha = LerLinha();
            GrupoG();
        }

        #region Grupo G

        //VALIDANDO GRUPO G

        private void GrupoG()
        {
            this._posicaoAtual = "Grupo G";

            // Splits the raw line without removing a trailing pipe, so the counts below include an
            // empty last element when the line ends with a pipe.
            string[] vCampos = _linha.Split("|".ToCharArray());
            if (vCampos[0].Trim() == "G")
            {
                // Ten elements is a complete G line, e.g. "G|1|2|3|4|5|6|7|8|" gives G, eight
                // values and an empty last element; the next line is then loaded for GrupoG01.
                // Five elements means the description broke the line, and any other count is
                // rejected.
                if (vCampos.Length == 10)
                {
                    _linha = LerLinha();
                    GrupoG01();
                }
                else if (vCampos.Length == 5) //Linha de descrição mal formatada. 
                {
                    //Lendo dados da descrição...
                    while (_linha != null)
                    {
                        // Skips the description's continuation lines, starting with the G line
                        // itself, until a line tagged G01 is current; at end of input the loop
                        // stops with _linha null and GrupoG01 is called with null.
                        vCampos = _linha.Split("|".ToCharArray());
                        if (vCampos[0].Trim() == "G01") //Chegamos na linha G01?!?!
                        {
                            break;
                        }
                        _linha = LerLinha(); //Continua lendo os dados da descrição...
                    }

                    GrupoG01();
                }
                else
                {
                    // A G line that splits into neither ten nor five elements is rejected.
                    throw new Exception("Grupo G com erro. A linha do Grupo G foi quebrada antes dos dados da DESCRIÇÃO. Corrija!");
                }
            }
            else
            {
                throw new Exception(string.Format("Após o GrupoF, não encontrou GrupoG na sequência, corrija! Recebido [{0}]...", _linha));
            }
        }

        //VALIDANDO GRUPO G01

        private void GrupoG01()
        {
            this._posicaoAtual = "Grupo G01";

            // The G01 line was loaded by GrupoG and needs 19 fields after dropping a trailing
            // pipe; GrupoH then reads the next line itself.
            if (!string.IsNullOrEmpty(_linha) && !ValidarG01(_linha))
            {
                throw new WarningException(string.Format("Grupo G01 com erro. Recebido [{0}]...", _linha));
            }

            GrupoH();
        }

        #endregion
        //VALIDANDO GRUPO H

        private void GrupoH()
        {
            this._posicaoAtual = "Grupo H";

            // H must come right after G01 and have three fields.
            _linha = LerLinha();

            if (!string.IsNullOrEmpty(_linha) && !ValidarH(_linha))
            {
                throw new WarningException(string.Format("Grupo H com erro. Recebido [{0}]...", _linha));
            }

            GrupoI();
        }

        //VALIDANDO GRUPO I
        private void GrupoI()
        {
            this._posicaoAtual = "Grupo I";

            _linha = LerLinha();

            if (!string.IsNullOrEmpty(_linha) && !ValidarI(_linha))
            {
                throw new WarningException(string.Format("Grupo I com erro. Recebido [{0}]...", _linha));
            }

            // Loads the line after I: I01, J, K, L or M continue the record, and end of input
            // returns, finishing the whole validation.
            _linha = LerLinha();

            if (!string.IsNullOrEmpty(_linha))
            {
                if (_linha.Split("|".ToCharArray())[0].Trim() == "I01")
                {
                    GrupoI01();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "J")
                {
                    GrupoJ();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "K")
                {
                    GrupoK();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "L")
                {
                    GrupoL();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "M")
                {
                    GrupoM();
                }
                else
                {
                    throw new Exception(string.Format("Após o GrupoI, não encontrou Grupos (I01, J, K L ou M) na sequência, corrija! Recebido [{0}]...", _linha));
                }
            }
        }

        //VALIDANDO GRUPO I01

        private void GrupoI01()
        {
            this._posicaoAtual = "Grupo I01";

            // I01 holds two fields: "I01|x|" loses its trailing pipe, becomes "I01|x" and splits
            // into two.
            if (!string.IsNullOrEmpty(_linha) && !ValidarI01(_linha))
            {
                throw new WarningException(string.Format("Grupo I01 com erro. Recebido [{0}]", _linha));
            }

            _linha = LerLinha();

            if (!string.IsNullOrEmpty(_linha))
            {
                if (_linha.Split("|".ToCharArray())[0].Trim() == "J")
                {
                    GrupoJ();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "K")
                {
                    GrupoK();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "L")
                {
                    GrupoL();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "M")
                {
                    GrupoM();
                }
                else
                {
                    throw new Exception(string.Format("Após o GrupoI01, não encontrou Grupos (J, K L ou M) na sequência, corrija! Recebido [{0}]...", _linha));
                }
            }
        }

        //VALIDANDO GRUPO J

        private void GrupoJ()
        {
            this._posicaoAtual = "Grupo J";

            // Called only for a J-tagged line; J needs nine fields after dropping a trailing pipe.
            if (!ValidarJ(_linha))
            {
                throw new WarningException(string.Format("Grupo J com erro. Recebido [{0}]", _linha));
            }

            // After J, the next line may be K, L or M.
            _linha = LerLinha();

            if (!string.IsNullOrEmpty(_linha))
            {
                if (_linha.Split("|".ToCharArray())[0].Trim() == "K")
                {
                    GrupoK();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "L")
                {
                    GrupoL();
                }
                else if (_linha.Split("|".ToCharArray())[0].Trim() == "M")
                {
                    GrupoM();
                }
                else if (_linha == null && !string.IsNullOrEmpty(_linha)) //Necessário para as linhas de descrição do GrupoG
                {
                    throw new Exception(string.Format("Após o GrupoJ, não encontrou Grupos (K, L ou M) na sequência, corrija! Recebido [{0}]...", _linha));
                }
            }
        }

        //VALIDANDO GRUPO K

        private void GrupoK()
        {
            this._posicaoAtual = "Grupo K";

            // Called only for a K-tagged line; K needs three fields after dropping a trailing
            // pipe.
            if (!ValidarK(_linha))
            {
                throw new WarningException(string.Format("Grupo K com erro. Recebido [{0}]...", _linha));
            }

            
            // After K an L or M may follow; when those calls return, _linha holds whatever line
            // they stopped on, and the trailer checks below run against that line.
            _linha = LerLinha();

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "L")
            {
                GrupoL();
            }
            else if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "M")
            {
                GrupoM();
            }

            #region Grupos opcionais

            // Optional trailer lines are matched by tag only, with no field check. Each tag is
            // consumed at most once and only in the order PP, X, Y, Y01, Z, W, so a tag out of
            // that order stays as the current line.
            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "PP")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "X")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "Y")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "Y01")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "Z")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "W")
            {
                _linha = LerLinha();
            }
            #endregion

            // A D line after the trailers starts the next record through a recursive call.
            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "D")
            {
                GrupoD();
            }
            else if (_linha == null && !string.IsNullOrEmpty(_linha)) //Necessário para as linhas de descrição do GrupoG
            {
                throw new Exception(string.Format("Após o GrupoK, não encontrou Grupos (L ou M ou grupos opcionai) na sequência, corrija! Recebido [{0}]...", _linha));
            }
        }

        //VALIDANDO GRUPO L

        private void GrupoL()
        {
            this._posicaoAtual = "Grupo L";

            if (!ValidarL(_linha))
            {
                throw new WarningException(string.Format("Grupo L com erro. Recebido [{0}]...", _linha));
            }

            // After L only M may follow before the trailers.
            _linha = LerLinha();

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "M")
            {
                GrupoM();
            }

            #region Grupos opcionais

            // Same trailer sequence as in GrupoK, matched by tag only and in fixed order.
            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "PP")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "X")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "Y")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "Y01")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "Z")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "W")
            {
                _linha = LerLinha();
            }

            #endregion

            // A D line starts the next record recursively.
            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "D")
            {
                GrupoD();
            }
            else if (_linha == null && !string.IsNullOrEmpty(_linha)) //Necessário para as linhas de descrição do GrupoG
            {
                throw new Exception(string.Format("Após o GrupoL, não encontrou Grupos (L ou M ou grupos opcionai) na sequência, corrija! Recebido [{0}]...", _linha));
            }
        }

        //VALIDANDO GRUPO M

        private void GrupoM()
        {
            this._posicaoAtual = "Grupo M";

            if (!ValidarM(_linha))
            {
                throw new WarningException(string.Format("Grupo M com erro. Recebido [{0}]...", _linha));
            }

            // Loads the line after M; no further K, L or M group is looked for after M.
            _linha = LerLinha();

            #region Grupos opcionais

            // M's trailers add P ahead of the PP to W sequence used by GrupoK and GrupoL.
            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "P")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "PP")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "X")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "Y")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "Y01")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "Z")
            {
                _linha = LerLinha();
            }

            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "W")
            {
                _linha = LerLinha();
            }

            #endregion

            // A D line starts the next record recursively.
            if (!string.IsNullOrEmpty(_linha) && _linha.Split("|".ToCharArray())[0].Trim() == "D")
            {
                GrupoD();
            }
            else if (_linha == null && !string.IsNullOrEmpty(_linha)) //Necessário para as linhas de descrição do GrupoG
            {
                throw new Exception(string.Format("Após o GrupoK, não encontrou Grupos (L ou M ou grupos opcionais P..W) na sequência, corrija! Recebido [{0}]...", _linha));
            }
        }
        #endregion
        #endregion

        #region Validações de cada grupo.
        //Validância dos grupos.

        #region GrupoA

        /// <summary>
        /// Valida o grupo A.
        /// </summary>
        private bool ValidarA(string linha)
        {
            // Drops one trailing pipe before splitting: when the line ends with a pipe,
            // LastIndexOf finds that last character, so Remove cuts only it. Example:
            // "A|1|2|3|4|5|" becomes "A|1|2|3|4|5", which splits into six fields and passes;
            // "A|1|2|3|4|5||" still ends with a pipe after one removal and gives seven.
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            // The tag is compared after trimming, so padding around the A does not matter.
            return vCampos.Length == 6 && vCampos[0].Trim() == "A";
        }
        #endregion

        #region GrupoB
        /// <summary>
        /// Valida o grupo B.
        /// </summary>
        private bool ValidarB(string linha)
        {
            if (string.IsNullOrEmpty(linha)) return false;

            // B and C do not drop a trailing pipe: "B|x" passes with two fields, while "B|x|"
            // gives three and fails.
            string[] vCampos = linha.Split("|".ToCharArray());
            return vCampos.Length == 2 && vCampos[0].Trim() == "B";
        }
        #endregion

        #region GrupoC
        /// <summary>
        /// Valida o grupo C.
        /// </summary>
        private bool ValidarC(string linha)
        {
            if (string.IsNullOrEmpty(linha))
                return false;

            // Same rule as for B: exactly two raw fields with tag C.
            string[] vCampos = linha.Split("|".ToCharArray());
            return vCampos.Length == 2 && vCampos[0].Trim() == "C";
        }
        #endregion

        #region GrupoD
        /// <summary>
        /// Valida o grupo D.
        /// </summary>
        private bool ValidarD(string linha)
        {
            if (string.IsNullOrEmpty(linha))
            {
                return false;
            }
            else
            {
                // Nine fields after dropping a trailing pipe; an empty line returns false here
                // before any splitting.
                linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
                string[] vCampos = linha.Split("|".ToCharArray());
                return vCampos.Length == 9 && vCampos[0].Trim() == "D";
            }
        }
        #endregion

        #region GrupoE
        /// <summary>
        /// Valida o grupo E.
        /// </summary>
        private bool ValidarE(string linha)
        {
            // Expects a non-null line, which GrupoE guarantees by checking for empty first; four
            // fields are required.
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            return vCampos.Length == 4 && vCampos[0].Trim() == "E";
        }
        #endregion

        #region GrupoF
        /// <summary>
        /// Valida o grupo F.
        /// </summary>
        private bool ValidarF(string linha)
        {
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            return vCampos.Length == 4 && vCampos[0].Trim() == "F";
        }
        #endregion

        #region GrupoG
        /// <summary>
        /// Valida o grupo G.
        /// </summary>
        private bool ValidarG(string linha)
        {
            // Nine fields after dropping the trailing pipe corresponds to the ten raw elements
            // GrupoG accepts for a complete G line.
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            return vCampos.Length == 9 && vCampos[0].Trim() == "G";
        }

        /// <summary>
        /// Valida o grupo G01.
        /// </summary>
        private bool ValidarG01(string linha)
        {
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            // Nineteen fields after dropping a trailing pipe, with tag G01.
            return vCampos.Length == 19 && vCampos[0].Trim() == "G01";
        }
        #endregion

        #region GrupoH
        /// <summary>
        /// Valida o grupo H.
        /// </summary>
        private bool ValidarH(string linha)
        {
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            // Three fields after dropping a trailing pipe, with tag H.
            return vCampos.Length == 3 && vCampos[0].Trim() == "H";
        }
        #endregion

        #region GrupoI
        /// <summary>
        /// Valida o grupo I.
        /// </summary>
        private bool ValidarI(string linha)
        {
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            return vCampos.Length == 4 && vCampos[0].Trim() == "I";
        }
        #endregion

        #region GrupoI01
        /// <summary>
        /// Valida o grupo I01.
        /// </summary>
        private bool ValidarI01(string linha)
        {
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            // Two fields after dropping a trailing pipe, with tag I01.
            return vCampos.Length == 2 && vCampos[0].Trim() == "I01";
        }
        #endregion

        #region GrupoJ
        /// <summary>
        /// Valida o grupo J.
        /// </summary>
        private bool ValidarJ(string linha)
        {
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            // Nine fields after dropping a trailing pipe, with tag J.
            return vCampos.Length == 9 && vCampos[0].Trim() == "J";
        }
        #endregion

        #region GrupoK
        /// <summary>
        /// Valida o grupo K.
        /// </summary>
        private bool ValidarK(string linha)
        {
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            return vCampos.Length == 3 && vCampos[0].Trim() == "K";
        }
        #endregion

        #region GrupoL
        /// <summary>
        /// Valida o grupo L.
        /// </summary>
        private bool ValidarL(string linha)
        {
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            return vCampos.Length == 4 && vCampos[0].Trim() == "L";
        }
        #endregion

        #region GrupoM
        /// <summary>
        /// Valida o grupo M.
        /// </summary>
        private bool ValidarM(string linha)
        {
            linha = linha.EndsWith("|") ? linha.Remove(linha.LastIndexOf("|")) : linha;
            string[] vCampos = linha.Split("|".ToCharArray());
            // Three fields after dropping a trailing pipe, with tag M.
            return vCampos.Length == 3 && vCampos[0].Trim() == "M";
        }
        #endregion
        #endregion
    }

}
