/*
 * Shows the license state read through Situacao and the open installments of one client read
 * through PendenciaFinanceira. The client's CNPJ comes from the first argument or a fixed default.
 * The label shows the first case that holds: site error, unregistered client, inactive client, or
 * else the installment count. Each Parcela becomes a ctrTitulo in a scrolling top-down list.
 */
using System;
using System.Windows.Forms;
using GENOMA.Licenca;

namespace LicencaExemplo
{
    // Exemplo do módulo de licença: mostra a situação da licença e lista as parcelas vencidas do cliente.
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string cnpj = args.Length > 0 ? args[0] : "11.222.333/0001-81";
            Situacao situacao = new Situacao();
            PendenciaFinanceira pendencia = new PendenciaFinanceira(cnpj);

            Form form = new Form { Text = "Licença", Width = 720, Height = 300 };
            FlowLayoutPanel lista = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            Label estado = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Text = string.Format("Licença {0} (última leitura {1:d}); cliente {2}: {3}",
                    situacao.DadosLicenca.Inativo ? "inativa" : "ativa", situacao.DadosLicenca.LastRead, cnpj,
                    pendencia.Erro_Site ? "erro no site" : !pendencia.ClienteCadastrado ? "não cadastrado"
                        : pendencia.ClienteInativo ? "inativo" : pendencia.Parcelas.Count + " parcela(s) em aberto")
            };
            foreach (Parcela parcela in pendencia.Parcelas)
                lista.Controls.Add(new ctrTitulo(parcela));

            form.Controls.Add(lista);
            // The label is added after the list, so it is docked first and the list fills what
            // remains.
            form.Controls.Add(estado);
            Application.Run(form);
        }
    }
}
