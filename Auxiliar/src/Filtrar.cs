/*
 * Filters a DataGridView bound to a DataTable by writing a RowFilter expression built from the
 * search text, a column name and a type name, then reports how many rows remain. DataGrid stores
 * its arguments in static fields and restarts a 200 ms timer, so a burst of calls runs only one
 * filter. The tick handler calls ExecutarFiltro with those fields, writes the message to the
 * optional control and runs the optional totals callback. DataList is a separate in-memory search
 * over object properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Auxiliar
{
    public class Filtrar
    {
        /// <summary>
        /// These fields are shared between DataGrid and SearchTimer_Tick. Because they are static,
        /// only one pending search exists at a time, and a later call from any grid overwrites the
        /// values of the earlier one.
        /// </summary>
        static string texto = string.Empty,
            campo = string.Empty,
            tipo = string.Empty;

        static bool allstring = false;

        /// <summary>
        /// Runs the filter at once, with no timer, status control, totals callback or allString
        /// search.
        /// </summary>
        public static void DataGridAtendItens(DataGridView dgv, string texto, string campo, string tipo)
        {
            ExecutarFiltro(dgv, texto, campo, tipo);
        }

        static Timer searchTimer;
        static DataGridView dgv;

        static Control controle = null;
        static Action calculaTotais = null;

        public static void DataGrid(DataGridView dgv, string texto, string campo, string tipo, Control controle = null, Action calculaTotais = null, bool allString = false)
        {
            Filtrar.dgv = dgv;
            Filtrar.texto = texto;
            Filtrar.campo = campo;
            Filtrar.tipo = tipo;
            Filtrar.controle = controle;
            Filtrar.calculaTotais = calculaTotais;
            allstring = allString;

            // Disposing the previous timer before creating a new one restarts the 200 ms wait on
            // every call, so only the last call inside that window reaches the tick.
            searchTimer?.Stop();
            searchTimer?.Dispose();
            searchTimer = new Timer();
            searchTimer.Tick += SearchTimer_Tick;
            searchTimer.Interval = 200;
            searchTimer.Enabled = true;
        }

        /// <summary>
        /// Keeps an object when the ToString of any public property contains termo, ignoring case.
        /// A null property value gives a null comparison, which is false, so that property never
        /// matches.
        /// </summary>
        public static IEnumerable<T> DataList<T>(IEnumerable<T> lista, string termo)
        {
            //# Retornar somente os objetos da lista que contém o termo(buscar) no nome do objeto e em suas propriedades;
            return lista.Where(obj => obj.GetType().GetProperties().Any(prop => prop.GetValue(obj)?.ToString().IndexOf(termo, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private static void SearchTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire only once per DataGrid call.
            searchTimer.Stop();
            string mensagem = ExecutarFiltro(dgv, texto, campo, tipo, allstring);
            if (controle != null)
                controle.Text = mensagem;
            calculaTotais?.Invoke();
        }

        /// <summary>
        /// Assumes dgv.DataSource is a DataTable. Empty text clears the filter outside the try, so
        /// errors there are not caught. Text that fits no type branch leaves the previous RowFilter
        /// in place, so the count returned reflects the older filter.
        /// </summary>
        public static string ExecutarFiltro(DataGridView dgv, string texto, string campo, string tipo, bool allString = false)
        {
            if (dgv.DataSource == null || dgv.Rows.Count < 0)
            {
                return "0 registros encontrados.";
            }
            else if (string.IsNullOrEmpty(texto.Trim()))
            {
                ((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = string.Empty;
                if (dgv.Rows.Count != 1)
                    return dgv.Rows.Count.ToString() + " registros encontrados.";
                else
                    return "1 registro encontrado.";
            }
            else
            {
                try
                {
                    // tipo is matched by substring, so a name such as System.Int32 falls into the
                    // Int branch. String is tested first, and Boolean accepts only "1" or "0".
                    if (tipo.IndexOf("String") >= 0)
                    {
                        // A leading ; means starts-with: ";abc" becomes "campo like 'abc%'".
                        if((texto.Length > 0) && (texto.Substring(0,1).Equals(";")))
                            ((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = string.Format("{0} like '{1}%'", campo, Converter.toLimpoFiltrarGrid(texto.Substring(1, texto.Length - 1).Trim()));
                        else if ((texto.Length > 0) && (texto.Substring(0, 1).Equals("%")))
                        {
                            texto = Converter.toLimpoFiltrarGrid(texto);

                            // Each space-separated piece becomes its own like '%piece%' term, and
                            // the terms are joined with and, so every piece must occur in the
                            // column, in any order.
                            string[] txt = texto.Trim().Split(new char[] { ' ' });
                            string filtro = string.Empty;
                            foreach (string item in txt)
                                if (string.IsNullOrEmpty(filtro))
                                    filtro = string.Format("{0} like '%{1}%'", campo, item);
                                else
                                    filtro += string.Format(" and {0} like '%{1}%'", campo, item);
                            ((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = filtro;
                        }
                        else
                        {
                            // With allString, the term is searched in every column whose value
                            // type is String, with the terms joined by or. If there is no such
                            // column, the filter becomes empty and all rows show.
                            if (!allString)
                            {
                                ((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = string.Format("{0} like '%{1}%'", campo, Converter.toLimpoFiltrarGrid(texto.Trim()));
                            }
                            else
                            {
                                string filtro = string.Empty;
                                texto = Converter.toLimpoFiltrarGrid(texto.Trim());

                                foreach (DataGridViewColumn column in dgv.Columns)
                                {
                                    if (column.ValueType.Name == "String")
                                    {
                                        if (string.IsNullOrEmpty(filtro))
                                            filtro = filtro + column.DataPropertyName + " like '%" + texto +"%'";
                                        else
                                            filtro = filtro + " or " + column.DataPropertyName + " like '%" + texto + "%'";
                                    }
                                }

                                ((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = filtro;
                            }
                        }
                    }
                    else if (tipo.IndexOf("DateTime") >= 0 && Verificar.isDate(texto))
                        ((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = string.Format("{0} = '{1}'", campo, texto.Trim());
                    else if (tipo.IndexOf("Decimal") >= 0 && Verificar.isNumero(texto))
                        ((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = string.Format("{0} = {1}", campo, Converter.formatAmericaNumber(texto));
                    else if (tipo.IndexOf("Int") >= 0 && Verificar.isNumero(texto))
                        ((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = string.Format("{0} = {1}", campo, Converter.toNumeros(texto));
                    else if(tipo.IndexOf("Boolean") >= 0 && (texto == "1" || texto == "0"))
                        ((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = string.Format("{0} = {1}", campo, Converter.toNumeros(texto));

                    // Counts the grid rows after the filter applies, and uses the singular message
                    // for exactly one row.
                    if (dgv.Rows.Count != 1)
                        return dgv.Rows.Count.ToString() + " registros encontrados.";
                    else
                        return "1 registro encontrado.";
                }
                catch
                {
                    // Any exception, such as a RowFilter expression the DataTable cannot parse,
                    // yields an empty message instead of a count.
                    return string.Empty;
                }
            }
        }
    }
}
