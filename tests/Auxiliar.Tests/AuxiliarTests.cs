/*
 * Tests the Auxiliar helpers with xUnit facts: checking a 44-digit ChaveNFe key, filtering a bound
 * DataGridView or an object list by typed text, and the Brazilian-format checks and conversions
 * used along the way. Each grid fact builds its own three-row table, so no state is shared between
 * facts. The expected strings also fix the singular and plural wording of the result message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Auxiliar;
using Xunit;

namespace Auxiliar.Tests
{
    public class ChaveNFeTests
    {
        /// <summary>
        /// The assertions below read UF 35 from the first two digits, the CNPJ from digits 7 to 20
        /// and the number 000000123 from digits 26 to 34.
        /// </summary>
        const string ChaveValida = "35230111222333000181550010000001231123456789";

        [Fact]
        public void ChaveValidaTemSuasPartesEDigitoCorreto()
        {
            ChaveNFe chave = new ChaveNFe(ChaveValida);
            Assert.True(chave.Valida);
            Assert.Equal(35, chave.UF);
            Assert.Equal("11222333000181", chave.CNPJ);
            Assert.Equal("000000123", chave.Numero);
        }

        [Fact]
        public void ChaveComDigitoErradoOuCnpjInvalidoNaoEValida()
        {
            // Keeps the first 43 characters and swaps the final 9 for 1, so only the last digit
            // differs from the valid key.
            Assert.False(new ChaveNFe(ChaveValida.Substring(0, 43) + "1").Valida);
            Assert.False(new ChaveNFe(ChaveValida.Replace("11222333000181", "11222333000182")).Valida);
            // A four-character key must report invalid rather than throw while its parts are cut
            // out.
            Assert.False(new ChaveNFe("3523").Valida);
        }
    }

    public class FiltrarTests
    {
        static DataGridView Grade()
        {
            DataTable tabela = new DataTable();
            tabela.Columns.Add("Nome", typeof(string));
            tabela.Columns.Add("Codigo", typeof(int));
            tabela.Columns.Add("Valor", typeof(decimal));
            tabela.Rows.Add("Parafuso sextavado", 10, 1234.56m);
            tabela.Rows.Add("Porca sextavada", 20, 0.75m);
            tabela.Rows.Add("Arruela do parafuso", 30, 0.2m);
            // The table has no form to give it one, so a BindingContext is set here; without it
            // the grid may create no rows. AllowUserToAddRows is off so the blank new-row line is
            // not counted.
            return new DataGridView { BindingContext = new BindingContext(), AllowUserToAddRows = false, DataSource = tabela };
        }

        [Fact]
        public void ExecutarFiltroNasFormasDeTexto()
        {
            DataGridView grade = Grade();
            Assert.Equal("2 registros encontrados.", Filtrar.ExecutarFiltro(grade, "parafuso", "Nome", "String"));
            // A leading ';' gives 1 rather than 2: only "Parafuso sextavado" starts with the word,
            // while "Arruela do parafuso" only contains it.
            Assert.Equal("1 registro encontrado.", Filtrar.ExecutarFiltro(grade, ";parafuso", "Nome", "String"));
            // With '%', every word must appear in the same row: only "Parafuso sextavado" has both
            // "sextavad" and "parafuso".
            Assert.Equal("1 registro encontrado.", Filtrar.ExecutarFiltro(grade, "%sextavad parafuso", "Nome", "String"));
            // The apostrophe and brackets must give a plain empty result, not an error in the
            // filter expression.
            Assert.Equal("0 registros encontrados.", Filtrar.ExecutarFiltro(grade, "d'água [x]", "Nome", "String"));
            // Blank text matches every row, giving 3.
            Assert.Equal("3 registros encontrados.", Filtrar.ExecutarFiltro(grade, " ", "Nome", "String"));
        }

        [Fact]
        public void ExecutarFiltroEmColunasNumericas()
        {
            DataGridView grade = Grade();
            // "1.234,56" is read in the Brazilian format, so it matches the Decimal value 1234.56
            // in exactly one row.
            Assert.Equal("1 registro encontrado.", Filtrar.ExecutarFiltro(grade, "1.234,56", "Valor", "Decimal"));
            Filtrar.DataGridAtendItens(grade, "20", "Codigo", "Int32");
            // The grid itself is filtered, so Code 20 leaves a single visible row.
            Assert.Equal("Porca sextavada", grade.Rows.Cast<DataGridViewRow>().Single().Cells["Nome"].Value);
        }

        [Fact]
        public void DataGridFiltraAposAPausaEMostraAMensagem()
        {
            DataGridView grade = Grade();
            Label mensagem = new Label();
            bool totais = false;
            // The result comes later: the label is written and the callback runs only after a
            // pause. The loop below waits for that.
            Filtrar.DataGrid(grade, "porca", "Nome", "String", mensagem, () => totais = true);
            DateTime limite = DateTime.Now.AddSeconds(5);
            // DoEvents pumps the message loop so the delayed work can run on this thread, and the
            // 5-second limit stops the test from hanging if the callback never fires.
            while (!totais && DateTime.Now < limite)
                Application.DoEvents();
            Assert.Equal("1 registro encontrado.", mensagem.Text);
        }

        [Fact]
        public void DataListProcuraEmTodasAsPropriedades()
        {
            var lista = new[] { new { Nome = "Parafuso", Codigo = 10 }, new { Nome = "Porca", Codigo = 210 }, new { Nome = "Arruela", Codigo = 30 } };
            Assert.Equal(new[] { "Porca" }, Filtrar.DataList(lista, "PORC").Select(x => x.Nome));
            // Every property is matched as text, so "10" finds Code 10 and also 210.
            Assert.Equal(new[] { "Parafuso", "Porca" }, Filtrar.DataList(lista, "10").Select(x => x.Nome));
        }
    }

    public class VerificarConverterTests
    {
        [Fact]
        public void CnpjConfereOsDoisDigitos()
        {
            Assert.True(Verificar.isCNPJ("11.222.333/0001-81", false));
            Assert.False(Verificar.isCNPJ("11.222.333/0001-80", false));
            Assert.False(Verificar.isCNPJ("11111111111111", false));
            Assert.False(Verificar.isCNPJ("", false));
            // The second argument decides what an empty CNPJ returns: false when it is false, true
            // when it is true.
            Assert.True(Verificar.isCNPJ("", true));
        }

        [Fact]
        public void NumerosEDatasNoFormatoBrasileiro()
        {
            Assert.True(Verificar.isNumero("1.234,56"));
            Assert.False(Verificar.isNumero("12a"));
            Assert.True(Verificar.isDate("31/12/2024"));
            Assert.False(Verificar.isDate("31/13/2024"));
            Assert.Equal("1234.56", Converter.formatAmericaNumber("1.234,56"));
            Assert.Equal("1234", Converter.toNumeros("1.2-3/4"));
            Assert.Equal("AB12", Converter.toSoLetrasNumeros("A.B-1/2"));
            // Single quotes are doubled, and *, [, ] and % are removed.
            Assert.Equal("d''agua x", Converter.toLimpoFiltrarGrid("d'agua* [x%]"));
        }
    }
}
