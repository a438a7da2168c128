/*
 * Holds the fixed return messages for the Easy layer as public string constants. Most follow a
 * pipe-delimited layout of a source tag, a numeric code and a readable text, each field closed by
 * a bar. Success messages use code 1, and errors use negative codes from -1000 downward, with
 * -1999 kept for errors not otherwise listed. The class has no methods or state. Callers pick a
 * constant and pass it on as it is. A second region holds one message in a tagged
 * Codigo/Mensagem/Correcao layout for empty municipal replies.
 */
namespace RenriDex.FrameWork
{
    /// <summary>
    /// Every member is a C# const. The compiler copies const values into each assembly that uses
    /// them. If a text or code here changes, every dependent assembly must be rebuilt, or it keeps
    /// returning the old value.
    /// </summary>
    public class Mensagens
    {
        #region Mensagens de Retorno da Camada Easy
        /// <summary>
        /// Splitting on the bar gives the fields in order. For example,
        /// "MensagemNfseEasy|1|Processado com Sucesso.|".Split('|') yields "MensagemNfseEasy", "1",
        /// "Processado com Sucesso." and an empty last element, because of the closing bar.
        /// </summary>
        public const string PROCESSADO_COM_SUCESSO = "MensagemNfseEasy|1|Processado com Sucesso.|";
        /// <summary>
        /// All four success messages share code 1, so only the text field tells which success was
        /// reported.
        /// </summary>
        public const string CRIADO_DIR_COM_SUCESSO = "MensagemNfseEasy|1|Criado Diretório com Sucesso.|";
        public const string CARREGADO_TXTABRASF_COM_SUCESSO = "MensagemNfseEasy|1|Carregado dados Texto modelo ABRASF com Sucesso.|";
        public const string CARREGADO_TXTDSF_COM_SUCESSO = "MensagemNfseEasy|1|Carregado dados Texto modelo DSF com Sucesso.|";


        /// <summary>
        /// The error codes in this region run without gaps from -1000 to -1061. This
        /// deserialization failure takes the first code in the range.
        /// </summary>
        public const string ERRO_DESERIALIZACAO_TIPLANSP = "MensagemNfseEasy|-1000|Protocolo não deserializado. Verifique o log e encaminhe ao suporte.|";

        //#Códigos de Erro rejeições Licença  
        public const string LICENCA_NAO_VERIFICADA = "MensagemNfseEasy|-1001|Licença não pode ser validade. Verifique os parâmetos e se ainda persistir, acione o suporte.|";
        /// <summary>
        /// Codes -1001 through -1007 cover license rejections: validation not possible, trial
        /// expired, bad decoded format, license expired, CNPJ not authorized, validation failure
        /// and license file missing.
        /// </summary>
        public const string LICENCA_TESTES_EXPIRADA = "MensagemNfseEasy|-1002|Licença da versão de testes expirada. Acione o suporte da Mivilia.|";
        public const string ERRO_FORMATO_LICENCA = "MensagemNfseEasy|-1003|Informe um código de licença válido. Valor decifrado está com formato errado.|";
        public const string ERRO_LICENCA_EXPIRADA = "MensagemNfseEasy|-1004|Licença expirada. Acione o suporte da Mivilia e renove seu licenciamento.|";
        public const string ERRO_CNPJ_NAO_AUTORIZADO = "MensagemNfseEasy|-1005|CNPJ utilizado não está autorizado ou licenciado. Adicione seu licenciamento.|";
        public const string ERRO_FALHA_VALIDACAO_LICENCA = "MensagemNfseEasy|-1006|Ocorreu uma falha na validação da licença. Certifique-se de que o RPS e a Licença estão corretos ou acione o suporte.|";
        public const string ERRO_ARQUIVO_LICENCA_NAO_ENCONTRADO = "MensagemNfseEasy|-1007|Arquivo de licença não encontrado para o CNPJ utilizado no arquivo.|";

        //Erros Genéricos
        public const string ERRO_VALIDACAO_XML = "MensagemNfseEasy|-1008|O documento XML contem erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|";
        /// <summary>
        /// The generic errors continue the sequence from -1008. Codes -1009 to -1012 cover
        /// credential, permission and certificate checks on the user or issuer.
        /// </summary>
        public const string USUARIO_SENHA_INVALIDO = "MensagemNfseEasy|-1009|Nome de Usuário ou senha inválido.|";
        public const string USUARIO_SEM_PERMISSAO_DE_ACESSO = "MensagemNfseEasy|-1010|Usuário sem permissão de acesso as informações do emitente.|";
        public const string CERT_INVALID_OR_EXPIRED = "MensagemNfseEasy|-1011|Certificado inválido ou fora da validade.|";
        public const string USUARIO_NAO_AUTORIZADO = "MensagemNfseEasy|-1012|Usuário não autorizado para enviar arquivo de lote para o emitente. Cadastre um usuário com direitos de uso de administrador para habilitar os WebServices.|";
        /// <summary>
        /// The text says a disk log was written with more detail. That log is produced wherever
        /// this message is raised, not by this constant.
        /// </summary>
        public const string ERRO_EXCECAO_BANCO_DE_DADOS = "MensagemNfseEasy|-1013|Erro: Ocorreu uma falha ao salvar registros no Banco de Dados. Gerado Log de Erro em disco com mais informações.|";
        public const string ERRO_PARAMETROS_WS = "MensagemNfseEasy|-1014|Erro: Servidor não pode executar requerimento. Favor verificar os parâmetros informados no WebService.|";
        public const string ERRO_EXCECAO_CHAMADA_WS = "MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |";
        /// <summary>
        /// This is the web-service-side counterpart of the XML parsing error at -1008. Its text
        /// adds guidance about invalid characters in customer records.
        /// </summary>
        public const string ERRO_STREAM_XML_INVALIDA = "MensagemNfseEasy|-1016|Erro: Servidor não pode executar requerimento. O documento XML contem erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Verifique o cadastro do cliente ou campos de informações e remova caracteres não válidos. Chame o administrador caso persista a condição. |";
        public const string ERRO_CAMPO_NATUREZA_OPERACAO = "MensagemNfseEasy|-1017|Erro:Campo Natureza de Operação é obrigatório|";
        public const string ERRO_CODIGO_MUNICIPIO_NAO_IMPLEMENTADO = "MensagemNfseEasy|-1018|Codigo de Município não implementado. Gerado registro no Log.|";
        public const string ERRO_BIBLIOTECA_MUNICIPIO = "MensagemNfseEasy|-1019|Erro retornado pela Biblioteca da classe.|";
        public const string ERRO_FORMATO_ARQUIVO_TXT = "MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|";
        /// <summary>
        /// Codes -1021 and -1023 separate the two certificate sources: loading from a file and
        /// finding a certificate in the personal or machine store by thumbprint.
        /// </summary>
        public const string ERRO_CARREGAR_CERTIFICADO_DE_ARQUIVO = "MensagemNfseEasy|-1021|Erro ao tentar carregar certificado do arquivo.|";
        public const string ERRO_CERTIFICADO_SEM_CHAVE_PRIVADA = "MensagemNfseEasyWs|-1022|Certificado recebido sem chave privada, encaminhe um certificado válido (pfx) com chave privada.|";
        public const string ERRO_CARREGAR_CERTIFICADO_DE_REPOSITORIO = "MensagemNfseEasy|-1023|Erro ao tentar carregar certificado do Repositório Pessoal ou do Computador. Não encontrado pelo Thumbprint.|";
        /// <summary>
        /// Codes -1024 to -1027 separate the web-call failure kinds: a SOAP exception, an invalid
        /// operation for the object's state, network access and general communication.
        /// </summary>
        public const string ERRO_WEB_SERVICE_OVER_SOAP = "MensagemNfseEasy|-1024|Método XML Web service chamado sobre SOAP e ocorreu uma exceção.|";
        public const string ERRO_WEB_SERVICE_INVALID_OPERATION = "MensagemNfseEasy|-1025|A chamada do método é inválida para o estado atual do objeto, causada por razões diferentes de argumentos inválidos, consulte o LOG.|";
        public const string ERRO_WEB_NETWORK_ACCESS = "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|";
        public const string ERRO_WEB_COMMUNICATION = "MensagemNfseEasy|-1027|Ocorreu um problema de comunicação, verifique as conexões de Rede ou o acesso ao Município, tente novamente em alguns instantes.|";
        /// <summary>
        /// Cryptographic failures have two codes. -1028 covers any cryptographic operation, and
        /// -1029 covers failures while signing documents.
        /// </summary>
        public const string ERRO_CRYPTOGRAPHIC_OPERATION = "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|";
        public const string ERRO_CRYPTOGRAPHIC_SIGN_OPERATION = "MensagemNfseEasy|-1029|Ocorreu um erro em uma operação criptográfica na assinatura dos documentos, consulte o log para maiores detalhes.|";
        /// <summary>
        /// The message names the only two accepted values of the 'Ambiente' tag: Homologacao and
        /// Producao.
        /// </summary>
        public const string ERRO_CONFIGURACAO_AMBIENTE = "MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|";
        public const string ERRO_CONVERSAO_XML2TXT = "MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|";
        /// <summary>
        /// Codes -1032 to -1037 each name the municipal operation that failed. Each one-to-one
        /// pairing of code and operation lets the code alone identify the failing operation.
        /// </summary>
        public const string ERRO_CONSULTAR_SITUACAO_LOTE_RPS = "MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|";
        public const string ERRO_CONSULTAR_NFSE_POR_RPS = "MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|";
        public const string ERRO_CONSULTAR_LOTE_RPS = "MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|";
        public const string ERRO_CONSULTAR_NFSE = "MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|";
        public const string ERRO_CANCELAR_NFSE = "MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|";
        public const string ERRO_RECEPCIONAR_LOTES = "MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|";
        public const string ERRO_CLASSE_NAO_IMPLEMENTADA = "MensagemNfseEasy|-1038|Classe não implementada.|";
        /// <summary>
        /// Codes -1039 and -1044 to -1049 relate to PDF generation from text: conversion failure,
        /// directory creation, access permission, empty content, missing output path and missing
        /// template path.
        /// </summary>
        public const string ERRO_PROCESSAMENTO_PDF = "MensagemNfseEasy|-1039|Ocorreu um erro na conversão do TXT para PDF.|";
        public const string ERRO_DIRETORIO_NAO_ENCONTRADO = "MensagemNfseEasy|-1040|Diretório não encontrado, verifique o nome do caminho e se existe direito de escrita no diretório.|";
        public const string ERRO_PROCESSAMENTO_IO = "MensagemNfseEasy|-1041|Ocorreu um erro de processamento de I/O, verifique o direito de escrita no diretório.|";
        /// <summary>
        /// This code is for calls the ABRASF layout does not define, as opposed to -1051, where the
        /// municipality has not implemented the web service method.
        /// </summary>
        public const string ERRO_METODO_NAO_USADAO_ABRASF = "MensagemNfseEasy|-1042|Método não utilizado na definição do modelo ABRASF, consulte o Manual do Município.|";
        public const string ERRO_CARGA_TXT = "MensagemNfseEasy|-1043| Falha na carga do arquivo TXT para processamento.|";
        public const string ERRO_CRIAR_DIRETORIO = "MensagemNfseEasy|-1044| Falha ao criar ou acessar diretório para gerar PDF.|";
        public const string ERRO_PERMISSAO_CRIAR_DIRETORIO = "MensagemNfseEasy|-1045| Falha de acesso para criar ou acessar diretório para gerar PDF.|";
        public const string CHAMADA_NAO_IMPLEMENTADA = "MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |";
        /// <summary>
        /// Empty RPS or NFS-e text and an empty output path get separate codes, -1047 and -1048.
        /// Each missing input can be reported on its own.
        /// </summary>
        public const string ERRO_PARAMETRO_VAZIO = "MensagemNfseEasy|-1047|Conteúdo texto de RPS ou NFSe vazio, não pode gerar PDF, verifique sua chamada.|";
        public const string ERRO_PATH_VAZIO = "MensagemNfseEasy|-1048|Caminho (diretório) para gravar documento não fornecido, não pode gerar PDF. Forneça o caminho e com direita de escrita.|";
        public const string ERRO_PATH_TEMPLATE_VAZIO = "MensagemNfseEasy|-1049|Caminho (diretório) dos modelos PDF (Rps e Nfse) não localizado. Forneça o caminho correto e com direita de acesso.|";
        public const string ERRO_MUNICIPIO_NAO_CATALOGADO = "MensagemNfseEasy|-1050|Municipio não localizado. Verifique o Código IBGE ou o nome do município no arquivo Municpio.config. Consulte o LOG para maiores detalhes. Acione o suporte da Mivilia e envie o LOG.|";
        public const string METODO_WEB_SERVICE_INEXISTENTE = "MensagemNfseEasy|-1051|Método WS não implementado na prefeitura, checar documentação dos métodos implementados para o município e ambiente em questão .|";
        /// <summary>
        /// The text states that TipoRps must be an SByte.
        /// </summary>
        public const string ERRO_TIPO_SIGNED_BYTE_ESPERADO = "MensagemNfseEasy|-1052|TipoRps deve ser um tipo SByte (Signed Byte).|";
        public const string ERRO_GERAR_NFSE = "MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|";
        /// <summary>
        /// Codes -1054 to -1056 each name the structure whose conversion to text failed:
        /// EnviarLoteRpsEnvio, ConsultarLoteRpsEnvio and CancelarNfse.
        /// </summary>
        public const string ERRO_CONVERTER_ENVIAR_LOTE_RPS_TXT = "MensagemNfseEasy|-1054|Ocorreu um erro da conversão do EnviarLoteRpsEnvio para TXT.|";
        public const string ERRO_CONVERTER_CONSULTAR_LOTE_RPS_TXT = "MensagemNfseEasy|-1055|Ocorreu um erro de conversão ConsultarLoteRpsEnvio para TXT.|";
        public const string ERRO_CONVERTER_CANCELAR_NFSE_TXT = "MensagemNfseEasy|-1056|Ocorreu um erro de conversão CancelarNfse para TXT.|";
        /// <summary>
        /// This message is the error for a batch that contains no RPS entries.
        /// </summary>
        public const string ERRO_CONTAR_NUMERO_RPS = "MensagemRetorno|-1057|Estrura recebida sem RPS, corriga o Lote conforme laioute vigente. Valide o arquivo Texto antes de encaminhar!";
        /// <summary>
        /// Certificate problems at the end of the range are split by cause: -1058 for an incomplete
        /// chain, -1059 for an expired certificate and -1060 for a null certificate or one that
        /// failed to load from PFX, thumbprint or Base64.
        /// </summary>
        public const string ERRO_CERTIFICADO_CADEIA_INCOMPLETA = "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|";
        public const string ERRO_CERTIFICADO_EXPIRADO = "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|";
        public const string ERRO_CARREGAR_CERTIFICADO = "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|";
        /// <summary>
        /// The text names the configuration tag CaminhoWsGerenciamentoLicencas and the file
        /// UserRenriDex.config as literal strings. Renaming either elsewhere leaves this message
        /// pointing at the old names.
        /// </summary>
        public const string ERRO_GERENCIAMENTO_LICENCA = "MensagemNfseEasy|-1061|Erro no gerenciamento de licenças. Verifique a configuração da TAG [CaminhoWsGerenciamentoLicencas] no arquivo [UserRenriDex.config] ou bloqueio de firewall.|";

        //Outros Erros não catalogados
        public const string ERRO_NAO_CATALOGADO = "MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|";
        #endregion

        #region Mensagens do Retorno da Camada Easy
        //
        // Resumo:
        //     Conteúdo destinado a criar meta-dados (string) padrão da camada Easy para que a camada de conversão referente
        //     ao ERP, possam criar o XML correto ou Exception remontada e entregue ao
        //     chamador...
        public const string ERRO_MENSAGEM_VAZIA_MUNICIPIO = "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|";
        #endregion
    }
}
