/*
 * Encodes an even-length string of digits as Code 128 set C bars and can draw them into a bitmap.
 * The string may also hold the control tokens (&FN1), (&COA), (&COB), (&STA), (&STB) and (&STC).
 * getBars checks the length, and CalcularSequenciaDeLinhas checks barcodeText against a regex and
 * swaps each token for one character. It then walks the text, reading digits in pairs. Each pair
 * or control character is looked up in column 2 of ArrayFactory.ArrayCode128c, and the column 3
 * pattern of that row goes to the BarCollection. The same row index is the value that is weighted
 * in the checksum.
 */
using System;
using System.Collections;
using System.Text;
using System.Data;
using System.Drawing;

namespace RenriDex.FrameWork
{
	public class BarCode128c : BarcodeGraphicEngine, BaseClassForBarCodeGeneration
	{
		public string defaultBarcodeText;
		public string defaultSupplementalText;
		/// <summary>
		/// Text read by getBars, VerificaSeStringPodeSerCodificado and CalcularCheckSum(); it must
		/// be set before getBars is called.
		/// </summary>
		public string barcodeText;

		public BarCode128c()
		{
			defaultBarcodeText = "00000000";
			defaultSupplementalText = "";
		}
    
		///-----------------------------------------------------------------------------
		///	Method: getBars
		/// <summary>
		/// Build all the bars based upon the given properties.
		///	</summary>
		///-----------------------------------------------------------------------------
		public virtual BarCollection getBars()
		{ 
			// The length includes token characters, so "(&FN1)12" (8 characters) passes. An odd
			// length would leave a digit with no partner and make the pairing loops read past the
			// end.
			if (barcodeText.Length % 2 > 0)
				throw new System.Exception("O número a ser codificado em Code128c deve ter um número de dígitos par.");

			return CalcularSequenciaDeLinhas(barcodeText);
		}
    
		public string CalcularCheckSum(string valor)
		{
			// Calcula o Check Digital para ser utilizado ao final da codificação do código de barras

			int Soma = 105; // O número a ser somado pelos dígitos na tabela de código de barras (START C)
			int Cont = 0;
			int Peso = 1;

			// Only slot 2 (the lookup keys) is used here; patterns are read straight from
			// ArrayFactory.ArrayCode128c by row.
			ArrayList[] Tabela = GetArrayForCode128c();
			 
			while (Cont < valor.Length)
			{
				char DigitoLido = valor[Cont];
				if (EhDigito(DigitoLido.ToString()))
				{
					DigitoLido = valor[Cont];
					// A digit needs a following character, otherwise indexing past the end throws
					// IndexOutOfRangeException.
					char Digito2Lido = valor[Cont + 1];
					// The row where the two-digit key is found is the symbol value; a key missing
					// from column 2 gives -1.
					Soma += Tabela[2].IndexOf(DigitoLido.ToString().Trim() + Digito2Lido.ToString().Trim()) * Peso;
					Cont += 2;
				}
				else
				{
					DigitoLido = valor[Cont];
					// Control characters (192–201 after ReplaceControlCode) are looked up by their
					// numeric code as text, such as "201".
					Soma += Tabela[2].IndexOf(((int)DigitoLido).ToString()) * Peso;
					Cont += 1;
				}
    
				Peso += 1;
			}

			// For example, with "12" and "34" found at rows 12 and 34, Soma = 105 + 12*1 + 34*2 =
			// 185, and row 185 % 103 = 82 gives the check pattern.
			return (string)ArrayFactory.ArrayCode128c.GetValue(Soma % 103, 3);
		}

		public virtual string CalcularCheckSum()
		{
			return CalcularCheckSum(barcodeText);
		}

		/// <summary>
		/// Returns the six substituted control characters, to be placed inside the regex character
		/// class.
		/// </summary>
		private string montaStringStrControl()
		{
			StringBuilder Pat = new StringBuilder();
    
			Pat.Append(ReplaceControlCode("(&FN1)"));
			Pat.Append(((("" + ReplaceControlCode("(&COA)")) + ReplaceControlCode("(&COB)")) + ReplaceControlCode("(&STA)")) + ReplaceControlCode("(&STB)"));
			Pat.Append(ReplaceControlCode("(&STC)"));
			return Pat.ToString();
		}

		///-----------------------------------------------------------------------------
		///	Method: VerificaSeStringPodeSerCodificado
		/// <summary>
		/// Verifica se a string pode ser codificada, usando Regex
		///	</summary>
		///-----------------------------------------------------------------------------
		public virtual bool VerificaSeStringPodeSerCodificado()
		{
			System.Text.RegularExpressions.Regex Pat = new System.Text.RegularExpressions.Regex("");

			// Each match unit is a digit pair, a literal token, or an already substituted control
			// character. An empty text also matches because of the trailing *.
			Pat = new System.Text.RegularExpressions.Regex("^(([0-9]{2})|(\\(&FN1\\))|(\\(&COA\\))|(\\(&COB\\))|(\\(&STA\\))|(\\(&STB\\))|(\\(&STC\\))|[" + montaStringStrControl() + "])*$");
			return Pat.IsMatch(barcodeText);
		}

		public virtual ArrayList[] GetArrayForCode128c()
		{
			ArrayList[] _v = new ArrayList[4];

			_v[0] = new ArrayList();
			_v[1] = new ArrayList();
			_v[2] = new ArrayList();
			
			int Len = ArrayFactory.ArrayCode128c.GetLength(0);
			for (int X = 0; X < Len; X++)
			{
				_v[0].Add(ArrayFactory.ArrayCode128c.GetValue(X, 0));
				_v[1].Add(ArrayFactory.ArrayCode128c.GetValue(X, 1));
				_v[2].Add(ArrayFactory.ArrayCode128c.GetValue(X, 2));
			}

			return _v;
		}

		public BarCollection CalcularSequenciaDeLinhas(string valor)
		{
			// Calcula a seqüência de linhas a partir do valor passado como parâmetro

			BarCollection Chaves = new BarCollection();

			// This checks the barcodeText field, not valor. On failure it returns null, which
			// DesenhaCodigoBarrasCode128c turns into an exception.
			if (!VerificaSeStringPodeSerCodificado())
				return null;

			// The human-readable text keeps only the digits, with both literal and substituted
			// tokens removed.
			Chaves.BarcodeText = ReplaceString(valor, "");

			// Each token becomes one character, so the loop below treats it as a single symbol.
			valor = ReplaceControlCode(valor);

			ArrayList[] Tabela = GetArrayForCode128c();

			Chaves.String2BarCollection((string)ArrayFactory.ArrayCode128c.GetValue(Tabela[2].IndexOf(201.ToString()), 3), false); // código de início da tabela C

			for (int X = 0; X < valor.Length; X++)
			{
				char DigitoLido = valor[X];
				if (EhDigito(DigitoLido.ToString()))
				{
					DigitoLido = valor[X];
					char Digito2Lido = valor[X + 1];
					Chaves.String2BarCollection((string)ArrayFactory.ArrayCode128c.GetValue(Tabela[2].IndexOf(DigitoLido.ToString().Trim() + Digito2Lido.ToString().Trim()), 3), false);
					// Skips the partner digit already encoded in this step.
					X += 1;
				}
				else
				{
					DigitoLido = valor[X];
					Chaves.String2BarCollection((string)ArrayFactory.ArrayCode128c.GetValue(Tabela[2].IndexOf(((int)DigitoLido).ToString()), 3), false);
				}
			}

			// The checksum runs on the substituted valor, so tokens count as one weighted symbol
			// each, matching the loop above.
			if (includeChecksumDigit)
				Chaves.String2BarCollection(CalcularCheckSum(valor), false);

			Chaves.String2BarCollection("11000111010", false); // stop
			Chaves.String2BarCollection("11", false); // end bar

			return Chaves;
		}

		/// <summary>
		/// Replaces every control token, in both its substituted and literal form, with param2.
		/// </summary>
		private string ReplaceString(string param1, string param2)
		{
    
			string Value = param1;
			Value = Value.Replace(ReplaceControlCode("(&FN1)"), param2);
			Value = Value.Replace(ReplaceControlCode("(&COA)"), param2);
			Value = Value.Replace(ReplaceControlCode("(&COB)"), param2);
			Value = Value.Replace(ReplaceControlCode("(&STA)"), param2);
			Value = Value.Replace(ReplaceControlCode("(&STB)"), param2);
			Value = Value.Replace(ReplaceControlCode("(&STC)"), param2);
			Value = Value.Replace("(&FN1)", param2);
			Value = Value.Replace("(&COA)", param2);
			Value = Value.Replace("(&COB)", param2);
			Value = Value.Replace("(&STA)", param2);
			Value = Value.Replace("(&STB)", param2);
			Value = Value.Replace("(&STC)", param2);
			return Value;
		}

		/// <summary>
		/// Maps each literal token to a single character (192, 196, 197, 199, 200, 201). The row
		/// lookups then use these codes as text.
		/// </summary>
		private string ReplaceControlCode(string valor)
		{
			string _v = valor;
			_v = _v.Replace("(&FN1)", ((char)192).ToString());
			_v = _v.Replace("(&COA)", ((char)196).ToString());
			_v = _v.Replace("(&COB)", ((char)197).ToString());
			_v = _v.Replace("(&STA)", ((char)199).ToString());
			_v = _v.Replace("(&STB)", ((char)200).ToString());
			_v = _v.Replace("(&STC)", ((char)201).ToString());
			return _v;
		}

		///-----------------------------------------------------------------------------
		///	Method: EhDigito
		/// <summary>
		/// Verifica se o dígito é um número
		///	</summary>
		///-----------------------------------------------------------------------------
		private bool EhDigito(string valor)
		{
			// Matches exactly one character; .NET \d also accepts non-ASCII Unicode digits.
			System.Text.RegularExpressions.Regex Pat = new System.Text.RegularExpressions.Regex(@"^\d{1}$");
			return Pat.IsMatch(valor);

		}


		/// <summary>
		/// Always turns on the check digit and throws if the text fails validation. Each module in
		/// the '0'/'1' string takes larguraBarraEmPontos pixels, so 90 modules at 2 px give a 180
		/// px wide bitmap.
		/// </summary>
		public static System.Drawing.Bitmap DesenhaCodigoBarrasCode128c(string aCodificar, int alturaBitmap, int larguraBarraEmPontos)
		{
			BarCode128c barcode128c = new BarCode128c();
			barcode128c.barcodeText = aCodificar;
			barcode128c.includeChecksumDigit = true; //coloca o check digit
			BarCollection Chaves = barcode128c.getBars();
			if (Chaves == null)
				throw new System.Exception("O texto não pode ser codificado em Code128c.");
			string ChavesBitMap = Chaves.GetBitMap();
			System.Drawing.Bitmap objBitmap = new Bitmap(ChavesBitMap.Length * larguraBarraEmPontos, alturaBitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			System.Drawing.Graphics objGraphics = System.Drawing.Graphics.FromImage(objBitmap);
			objGraphics.FillRectangle(new SolidBrush(Color.White), 0, 0, ChavesBitMap.Length * larguraBarraEmPontos, alturaBitmap);
			System.Drawing.Pen Barra = new Pen(new SolidBrush(Color.Black), larguraBarraEmPontos);
			int PosicaoX = 0;
			for (int i = 0; i < ChavesBitMap.Length; i++)
			{
				// A vertical line is drawn only for '1' modules; '0' modules stay white, but the x
				// position still advances.
				if (ChavesBitMap[i] == '1') objGraphics.DrawLine(Barra, PosicaoX, 0, PosicaoX, alturaBitmap);
				PosicaoX += larguraBarraEmPontos;
			}
			return objBitmap;
		}
	}
}
