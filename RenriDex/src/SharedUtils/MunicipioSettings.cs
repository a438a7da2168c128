using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace SharedUtils
{
    /// <summary>
    /// Nomes dos atributos do elemento do município no arquivo Municipio.config.
    /// Os nomes de uma mesma configuração compartilham o mesmo valor; o atributo lido é sempre
    /// o nome canônico (ver MunicipioSettings.NomeAtributo).
    /// </summary>
    public enum MunicipioKeyValues
    {
        NomeClasseMunicipio = 0,
        Classe = 1,
        ClasseTxt = 2,
        Versao = 3,
        Tag = 4,
        WsSaatriWsdlHomologacao = 5,
        WsSaatriWsdlProducao = 6,
        Expect100Continue = 7,
        Cidade = 8,
        ALayout = 9,

        webservice_url_hom = WsSaatriWsdlHomologacao,
        webservice_url_prod = WsSaatriWsdlProducao,

        SetExpect100Continue = Expect100Continue,
        expect100 = Expect100Continue,
        Expect100 = Expect100Continue,
        expect100Continue = Expect100Continue,
        expect100continue = Expect100Continue,
        Http100Continue = Expect100Continue,
        Expects100Continue = Expect100Continue,
        MunicipioTrafficExpect100Continue = Expect100Continue,
        NeAV201_Expect100Continue = Expect100Continue,
        ACEITA_INICIAR_OPERACAO_CONTINUE100 = Expect100Continue,

        cidade = Cidade,
        Municipio = Cidade,
        NOME = Cidade
    }

    /// <summary>
    /// Lê o arquivo Municipio.config que fica na pasta da RenriDex.dll:
    /// &lt;Municipios&gt;&lt;Municipio CodigoIbge="..." NomeClasseMunicipio="..." ... /&gt;&lt;/Municipios&gt;
    /// </summary>
    public static class MunicipioSettings
    {
        public const string ArquivoConfig = "Municipio.config";
        public const string ElementoMunicipio = "Municipio";
        public const string AtributoCodigoIbge = "CodigoIbge";

        private static readonly Dictionary<MunicipioKeyValues, string> NomesAtributos = new Dictionary<MunicipioKeyValues, string>
        {
            { MunicipioKeyValues.NomeClasseMunicipio, "NomeClasseMunicipio" },
            { MunicipioKeyValues.Classe, "Classe" },
            { MunicipioKeyValues.ClasseTxt, "ClasseTxt" },
            { MunicipioKeyValues.Versao, "Versao" },
            { MunicipioKeyValues.Tag, "Tag" },
            { MunicipioKeyValues.WsSaatriWsdlHomologacao, "WsSaatriWsdlHomologacao" },
            { MunicipioKeyValues.WsSaatriWsdlProducao, "WsSaatriWsdlProducao" },
            { MunicipioKeyValues.Expect100Continue, "Expect100Continue" },
            { MunicipioKeyValues.Cidade, "Cidade" },
            { MunicipioKeyValues.ALayout, "ALayout" }
        };

        /// <summary>Nome canônico do atributo de uma configuração (o mesmo para todos os seus apelidos).</summary>
        public static string NomeAtributo(MunicipioKeyValues key)
        {
            string nome;
            if (!NomesAtributos.TryGetValue(key, out nome))
                throw new ArgumentOutOfRangeException(nameof(key), key, "Configuração de município desconhecida.");
            return nome;
        }

        public static string GetArquivoConfig()
        {
            var path = RenriDex.Main.DllPath;
            if (string.IsNullOrEmpty(path))
                path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(path, ArquivoConfig);
        }

        /// <summary>
        /// Retorna o XML do elemento do município; lança exceção se o arquivo ou o município não existir.
        /// </summary>
        public static string GetElementoMunicipioConfig(string codIbgeMunicipio)
        {
            return GetElementoMunicipio(codIbgeMunicipio).OuterXml;
        }

        /// <summary>
        /// Retorna o valor do atributo do município; lança exceção se o município ou o atributo não existir.
        /// </summary>
        public static string GetAtributoXmConfig(string codIbgeMunicipio, MunicipioKeyValues key)
        {
            var nome = NomeAtributo(key);
            var elemento = GetElementoMunicipio(codIbgeMunicipio);
            var atributo = elemento.GetAttributeNode(nome);
            if (atributo == null)
                throw new Exception(string.Format("Atributo [{0}] não encontrado para o município [{1}] no arquivo {2}.", nome, codIbgeMunicipio, ArquivoConfig));
            return atributo.Value;
        }

        private static XmlElement GetElementoMunicipio(string codIbgeMunicipio)
        {
            var arquivo = GetArquivoConfig();
            if (!File.Exists(arquivo))
                throw new FileNotFoundException(string.Format("Arquivo {0} não encontrado.", arquivo), arquivo);

            var doc = new XmlDocument();
            doc.Load(arquivo);

            var codigo = (codIbgeMunicipio ?? string.Empty).Trim();
            foreach (XmlElement elemento in doc.GetElementsByTagName(ElementoMunicipio))
            {
                if (elemento.GetAttribute(AtributoCodigoIbge).Trim() == codigo)
                    return elemento;
            }

            throw new Exception(string.Format("Município [{0}] não encontrado no arquivo {1}.", codIbgeMunicipio, arquivo));
        }
    }
}
