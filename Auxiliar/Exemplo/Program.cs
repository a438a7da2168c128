/*
 * Shows a window over a four-row in-memory table. Each keystroke in the top box passes the grid,
 * the typed text, the column "Nome", the type "String" and the message label to Filtrar.DataGrid.
 * Each change in the bottom box builds a new ChaveNFe and shows its result, and the button passes
 * a file path to Abrir.HTML.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Auxiliar;

namespace AuxiliarExemplo
{
    // Exemplo da biblioteca Auxiliar: filtra a grade enquanto se digita, confere uma chave de NF-e e abre um HTML.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            DataTable tabela = new DataTable();
            tabela.Columns.Add("Nome", typeof(string));
            tabela.Columns.Add("Valor", typeof(decimal));
            tabela.Rows.Add("Parafuso sextavado", 1.5m);
            tabela.Rows.Add("Porca sextavada", 0.75m);
            tabela.Rows.Add("Arruela lisa", 0.2m);
            tabela.Rows.Add("Parafuso allen", 2.3m);

            Form form = new Form { Text = "Auxiliar", Width = 640, Height = 420 };
            TextBox filtro = new TextBox { Dock = DockStyle.Top };
            Label mensagem = new Label { Dock = DockStyle.Top, Text = "Digite para filtrar a coluna Nome" };
            DataGridView grade = new DataGridView { Dock = DockStyle.Fill, DataSource = tabela, ReadOnly = true, AllowUserToAddRows = false };
            TextBox chave = new TextBox { Dock = DockStyle.Bottom };
            Label situacaoChave = new Label { Dock = DockStyle.Bottom, Text = "Chave da NF-e:" };
            Button abrir = new Button { Dock = DockStyle.Bottom, Text = "Abrir HTML" };

            filtro.TextChanged += (s, e) => Filtrar.DataGrid(grade, filtro.Text, "Nome", "String", mensagem);
            chave.TextChanged += (s, e) =>
            {
                ChaveNFe nfe = new ChaveNFe(chave.Text);
                situacaoChave.Text = nfe.Valida ? "Chave válida: CNPJ " + nfe.CNPJ + ", número " + nfe.Numero : "Chave inválida";
            };
            // The HTML path is built from the application's base directory, so it does not depend
            // on the current working directory.
            abrir.Click += (s, e) => Abrir.HTML(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplo.html"));

            // Docking is laid out from the last control to the first, so the grid, first in the
            // list, fills only the space the boxes and labels leave.
            form.Controls.AddRange(new Control[] { grade, filtro, mensagem, situacaoChave, chave, abrir });
            Application.Run(form);
        }
    }
}
