/*
 * Splits a 44-character key into fixed-width fields and validates it with a weighted modulo-11
 * check digit. The constructor fills the properties only when the trimmed key is exactly 44
 * characters. Otherwise they keep their defaults and Valida returns false.
 */
namespace Auxiliar
{
    public class ChaveNFe
    {
        public string chave = string.Empty;

        #region Construtor
        public ChaveNFe(string Chave)
        {
            chave = Chave;
            // Field widths 2+4+14+2+3+9+1+8+1 add up to 44, so each Substring reads a contiguous
            // slice and the last one reads index 43.
            if (Chave.Trim().Length == 44)
            {
                UF = System.Convert.ToInt16(Chave.Substring(0, 2));
                Emissao = Chave.Substring(2, 4);
                CNPJ = Chave.Substring(6, 14);
                Modelo = Chave.Substring(20, 2);
                Serie = Chave.Substring(22, 3);
                Numero = Chave.Substring(25, 9);
                TipoEmissao = Chave.Substring(34, 1);
                Sequencia = Chave.Substring(35, 8);
                Digito = Chave.Substring(43, 1);
            }
        }
        #endregion

        #region Propriedades
        public short UF { get; set; }
        public string Emissao { get; set; }
        public string CNPJ { get; set; }
        public string Modelo { get; set; }
        public string Serie { get; set; }
        public string Numero { get; set; }
        public string TipoEmissao { get; set; }
        public string Sequencia { get; set; }
        public string Digito { get; set; }
        public bool Valida
        {
            get
            {
                if (chave.Trim().Length != 44)
                    return false;
                else if (!Verificar.isCNPJ(CNPJ, false))
                    return false;
                else
                {
                    int soma = 0;
                    string voDigitosTemp = chave.Trim().Substring(0, 43);
                    // The weights are 4, 3, 2 and then cycle from 9 down to 2, one weight for each
                    // of the first 43 characters. Convert.ToInt32 throws if any of those
                    // characters is not a digit.
                    string voPesoTemp = @"4329876543298765432987654329876543298765432";

                    for (int vnI = 0; vnI < voDigitosTemp.Length; vnI++)
                        soma += (System.Convert.ToInt32(voDigitosTemp[vnI].ToString()) * System.Convert.ToInt32(voPesoTemp[vnI].ToString()));

                    // Example: a weighted sum of 5 gives 50 % 11 = 6, so the last character must
                    // be "6". A sum of 23 gives 230 % 11 = 10, which maps to 0.
                    soma = (soma * 10) % 11;
                    if (soma == 10)
                        soma = 0;

                    //Valida Digito
                    return soma.ToString() == Digito;
                }
            }
        }
        #endregion
    }
}
