using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RenriDexExemplo
{
    // Exemplo de chamador da RenriDex: chama o método público de RenriDex.Main cujo nome vem na linha de comando,
    // com os argumentos que o seguem (um lote ou XML dado pelo caminho de um arquivo é lido dele), e imprime o retorno.
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: RenriDexExemplo.exe Metodo [argumento|arquivo ...]");
                return 2;
            }

            MethodInfo metodo = typeof(RenriDex.Main).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == args[0] && m.GetParameters().Length == args.Length - 1);
            if (metodo == null)
            {
                Console.Error.WriteLine("RenriDex.Main não tem o método público {0} com {1} argumento(s).", args[0], args.Length - 1);
                return 2;
            }

            // Só os conteúdos (lote, RPS, XML) são lidos do arquivo; certificado, PDF e licença seguem como caminho.
            object[] argumentos = metodo.GetParameters()
                .Select((p, i) => (object)((p.Name.StartsWith("conteudo") || p.Name == "xml") && File.Exists(args[i + 1]) ? File.ReadAllText(args[i + 1]) : args[i + 1]))
                .ToArray();
            Console.WriteLine(metodo.Invoke(null, argumentos));
            return 0;
        }
    }
}
