/*
 * Resolves where a generated PDF is written and which logo image is used.
 * InicializarCaminhoImpressao checks that a path was given. ObterCaminhoNomeArquivo then splits it
 * into folder and file name, treating anything without a .pdf extension as a folder, and
 * ValidarOuCriarDiretorio creates the folder when it is absent. Each of these returns false with a
 * RetNfseEasy message on failure. GetImgLogoPath looks for the logo in a fixed order of locations.
 */
namespace RenriDex.FrameWork {
    using System;
    using System.Diagnostics;
    using System.IO;

    using iTextSharp.text.pdf;

    using log4net;

    using SharedUtils;

    using ImageDrawing = System.Drawing.Image;

    internal class ManipularArquivo :ProjetoBase
    {
        
        /// <summary>
        /// Returns the text before the last backslash, so "C:\saida\nota.pdf" gives "C:\saida".
        /// With no backslash, Substring receives length -1 and throws, and null input also throws;
        /// both cases return empty, which the caller treats as an error.
        /// </summary>
        internal static string ObterNomeDiretorio(string dir)
        {
            try
            {
                return dir.Substring(0, dir.LastIndexOf('\\'));
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns true when the folder exists or was created; a newly created folder also leaves a
        /// success message in retNfseEasy. Denied access gives -1045 and any other failure gives
        /// -1044.
        /// </summary>
        private static bool ValidarOuCriarDiretorio(string dir,out RetNfseEasy retNfseEasy)
        {
            using (log4net.NDC.Push("ValidarOuCriarDiretorio"))
            {
                retNfseEasy = null;

                if (!Directory.Exists(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|1|Criado Diretório com Sucesso.|");
                        Log.Debug("Criado Diretório:" + dir + Environment.NewLine + retNfseEasy.SerializeToXml());
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Log.Debug(ex.Message);
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1045| Falha de acesso para criar ou acessar diretório para gerar PDF.|", ex.Message);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex.Message);
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1044| Falha ao criar ou acessar diretório para gerar PDF.|", ex.Message);
                        return false;
                    }
                }

                return true;
            }
        }

        internal static bool InicializarCaminhoImpressao(string fullPath,out string pathToSave ,out string fileNameToSave,out RetNfseEasy retNfseEasy)
        {
            using (log4net.NDC.Push("InicializarCaminhoImpressao"))
            {
                pathToSave = string.Empty;
                fileNameToSave = string.Empty;
                
                if (string.IsNullOrWhiteSpace(fullPath))
                {
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1048|Caminho (diretório) para gravar documento não fornecido, não pode gerar PDF. Forneça o caminho e com direita de escrita.|");
                    return false;
                }

                if (!ObterCaminhoNomeArquivo(fullPath, out pathToSave, out fileNameToSave,out retNfseEasy))
                    return false;

                return true;
            }
        }
        
        /// <summary>
        /// Example: "C:\saida" has no .pdf extension, so it becomes "C:\saida\", which gives folder
        /// "C:\saida" and an empty file name. "C:\saida\nota.pdf" gives folder "C:\saida" and file
        /// "nota.pdf". The extension test ignores case.
        /// </summary>
        private static bool ObterCaminhoNomeArquivo(string fullPath,out string pathToSave, out string fileNameToSave,out RetNfseEasy retNfseEasy)
        {
            retNfseEasy = null;
            fileNameToSave = string.Empty;
            pathToSave = string.Empty;

            try
            {
                FileInfo f = new FileInfo(fullPath);
                bool fileInExistence = f.Exists;
                string fileName = f.Name;
                string fullName = f.FullName;
                string extension = f.Extension;
                if (string.IsNullOrWhiteSpace(extension) || !extension.ToUpper().Equals(".PDF"))
                {
                    fullPath = fullName.Insert(fullName.Length, "\\");
                }
            }
            catch (ArgumentException ex)
            {
                Log.Error(ex.Message);
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
                return false;
            }

            pathToSave = ObterNomeDiretorio(fullPath);
            // A blank folder is reported as -1999 with both the given and the processed path in
            // the detail.
            if (string.IsNullOrWhiteSpace(pathToSave))
            {
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", string.Format("ERRO NO PATH ==> Caminho Informado[{0}], Caminho Processado [{1}].", fullPath, pathToSave));
                return false;
            }
            else if (!ValidarOuCriarDiretorio(pathToSave,out retNfseEasy))
                return false; 

            fileNameToSave = Path.GetFileName(fullPath);

            return true;
        } 
        

        /// <summary>
        /// Tries the given path, then a file of the same name in the Forms folder next to the DLL,
        /// then LogoNFSeEasy.jpg in that folder, and returns empty when none of them exists.
        /// </summary>
        internal static string GetImgLogoPath(string caminhoLogoPdf)
        {
            using (log4net.NDC.Push("GetImgLogoPath"))
            {
                string path = caminhoLogoPdf;
                if (File.Exists(path)) return path;

                if (caminhoLogoPdf != null && File.Exists(Path.Combine(Main.DllPath, "Forms", Path.GetFileName(caminhoLogoPdf))))
				{
					return Path.Combine(Main.DllPath, "Forms", Path.GetFileName(caminhoLogoPdf));
				}

				if (File.Exists(Path.Combine(Main.DllPath, "Forms\\LogoNFSeEasy.jpg")))
				{
					return Path.Combine(Main.DllPath, "Forms\\LogoNFSeEasy.jpg");
				}
                

                return string.Empty;
            }
        }

    }
}
