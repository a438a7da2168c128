using System;
using System.Text;

namespace SharedUtils
{
    public static class MessageUtils
    {
        /// <summary>Mensagem e pilha da exceção e de cada exceção interna, para o log e os retornos de erro.</summary>
        public static string ExtractMessageAndStackTrace(this Exception ex)
        {
            var sb = new StringBuilder();
            for (var atual = ex; atual != null; atual = atual.InnerException)
            {
                if (atual != ex)
                    sb.Append(" ---> ");
                sb.AppendFormat("[{0}] {1}", atual.GetType().FullName, atual.Message);
                if (!string.IsNullOrEmpty(atual.StackTrace))
                    sb.Append(Environment.NewLine).Append(atual.StackTrace);
                sb.Append(Environment.NewLine);
            }
            return sb.ToString();
        }
    }
}
