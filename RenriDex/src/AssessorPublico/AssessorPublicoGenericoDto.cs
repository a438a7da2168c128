/*
 * Plain data classes that XmlSerializer maps to and from the service's XML, with property names
 * becoming element names as written. NFSE serves both as the request AssessorPublico sends and as
 * the reply ProtocoloAssessorPublico reads. Protocolo and NfseCancelamento describe the local
 * reply documents AssessorPublico builds, which are later turned into TXT. Properties left null
 * are omitted when serializing.
 */
using System.Xml.Serialization;

namespace RenriDex.AssessorPublico
{
    /// <summary>
    /// Classe apenas para mapear o xml de envio de nota do assessor público
    /// </summary>
    [XmlRoot("NFSE")]
    public class NFSE
    {
        public IDENTIFICACAO IDENTIFICACAO { get; set; }
        /// <summary>
        /// Serialized as a NOTAS element holding one NOTA element per entry.
        /// </summary>
        public NOTA[] NOTAS { get; set; }
        /// <summary>
        /// Only read from replies; when present, RetNfse reports its content instead of any notes.
        /// </summary>
        public INCONSISTENCIA INCONSISTENCIA { get; set; }
    }

    [XmlRoot("IDENTIFICACAO")]
    public class IDENTIFICACAO
    {
        public string MESCOMP { get; set; }
        public string ANOCOMP { get; set; }
        public string INSCRICAO { get; set; }
        public string VERSAO { get; set; }
        /// <summary>
        /// Set for consult and cancel requests but not when sending a batch.
        /// </summary>
        public string LOTE { get; set; }

        // Opcional
        public string SEQUENCIA { get; set; }
    }

    /// <summary>
    /// XmlRoot applies when a single NOTA element is deserialized on its own, as RetNfse does for
    /// each note.
    /// </summary>
    [XmlRoot("NOTA")]
    public class NOTA
    {
        public string COD { get; set; }
        public string RPS { get; set; }
        public string LOTE { get; set; }
        public string SEQUENCIA { get; set; }

        /// <summary>
        /// DATAEMISSAO and HORAEMISSAO are written when sending. DATA and HORA are what RetNfse
        /// reads from replies, in dd/MM/yyyy and HH:mm:ss form.
        /// </summary>
        [XmlElement("DATAEMISSAO")]
        public string DATAEMISSAO { get; set; }
        [XmlElement("DATA")]
        public string DATA { get; set; }
        [XmlElement("HORAEMISSAO")]
        public string HORAEMISSAO { get; set; }
        [XmlElement("HORA")]
        public string HORA { get; set; }
        
        /// <summary>
        /// SERIECOD, like COD, is only read from replies.
        /// </summary>
        public string SERIECOD { get; set; }
        public string LOCAL { get; set; }
        public string SITUACAO { get; set; }
        public string RETIDO { get; set; }
        public string ATIVIDADE { get; set; }
        public string ALIQUOTAAPLICADA { get; set; }
        public string DEDUCAO { get; set; }
        public string IMPOSTO { get; set; }
        public string RETENCAO { get; set; }
        public string OBSERVACAO { get; set; }
        public string CPFCNPJ { get; set; }
        public string NOMERAZAO { get; set; }
        public string NOMEFANTASIA { get; set; }
        public string MUNICIPIO { get; set; }
        public string BAIRRO { get; set; }
        public string CEP { get; set; }
        public string PREFIXO { get; set; }
        public string LOGRADOURO { get; set; }
        public string COMPLEMENTO { get; set; }
        public string NUMERO { get; set; }
        public string DENTROPAIS { get; set; }
        public string PIS { get; set; }
        public string COFINS { get; set; }
        public string INSS { get; set; }
        public string IR { get; set; }
        public string CSLL { get; set; }
        public string OUTRASRETENCOES { get; set; }

        public SERVICO[] SERVICOS { get; set; }
    }

    [XmlRoot("SERVICO")]
    public class SERVICO
    {
        public string DESCRICAO { get; set; }
        public string VALORUNIT { get; set; }
        public string QUANTIDADE { get; set; }
        public string DESCONTO { get; set; }
    }

    /// <summary>
    /// RetNfse uses only the ERRO, CHAVE and NOTA fields of this class.
    /// </summary>
    [XmlRoot("INCONSISTENCIA")]
    public class INCONSISTENCIA
    {
        public string LINK { get; set; }
        public string CODIMPORTACAO { get; set; }
        public string LOTE { get; set; }
        public string SEQUENCIA { get; set; }
        public string STATUS { get; set; }
        public string LINHA { get; set; }
        public string CHAVE { get; set; }
        public string ERRO { get; set; }
        public string NOTA { get; set; }
    }

    [XmlRoot("Protocolo")]
    public class Protocolo
    {
        public string NumeroLote { get; set; }
        public string DataRecebimento { get; set; }
        public string ProtocoloAssessorPublico { get; set; }
    }

    /// <summary>
    /// Nota is filled when this document is built but left out of the TXT line RetNfseCancelamento
    /// produces.
    /// </summary>
    [XmlRoot("NfseCancelamento")]
    public class NfseCancelamento
    {
        public string Nota { get; set; }
        public string DataRecebimento { get; set; }
        public string Cnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
        public string SequenciaIdRps { get; set; }
        public string CodMunicipio { get; set; }
    }
}
