/*
 * Carries a result code, message, error detail and PDF name from the license checks to their
 * callers. Constructors and CarregarMensagem parse the pipe form 'MensagemNfseEasy|code|message|'.
 * MsgErrToStringTxt writes it back with Erro and PdfNome appended, and SerializeToXml writes it as
 * XML under the RetNfseEasy root.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace RenriDex.FrameWork
{
    [Serializable]
    [XmlRoot("RetNfseEasy")]
    public class RetNfseEasy
    {
        private int codigofield;
        private string mensagemfield;
        private string errofield;
        private string pdfNomefield;

        public int Codigo
        {
            get { return codigofield; }
            set { codigofield = value; }
        }
        public string Mensagem
        {
            get { return mensagemfield; }
            set { mensagemfield = value; }
        }
        public string Erro
        {
            get { return errofield; }
            set { errofield = value; }
        }
        public string PdfNome
        {
            get { return pdfNomefield; }
            set { pdfNomefield = value; }
        }

        public RetNfseEasy() { }

        public RetNfseEasy(string _msg) {
            CarregarMensagem(_msg, string.Empty);
        }

        public RetNfseEasy(string _msg, string _erro)
        {
            CarregarMensagem(_msg, _erro);
        }

        private void CarregarMensagem(string _msg, string _erro)
        {
            // Field [1] must be an integer or Int32.Parse throws. Field [2] is the message, so
            // 'MensagemNfseEasy|-1007|Texto|' gives Codigo -1007 and Mensagem 'Texto'. Text with
            // fewer than three fields throws IndexOutOfRangeException.
            string[] campos = _msg.Split('|');
            this.codigofield = Int32.Parse(campos[1]);
            this.mensagemfield = campos[2];
            this.errofield = _erro;
        }


        public void CarregarMensagem(string _msg)
        {
            // Erro comes from field [3] here, so the input needs four fields, as MsgErrToStringTxt
            // output has.
            string[] campos = _msg.Split('|');
            this.codigofield = Int32.Parse(campos[1]);
            this.mensagemfield = campos[2];
            this.errofield = campos[3];
        }

        public string SerializeToXml()
        {
            // The writer is flushed and disposed before the stream is rewound to 0, so ReadToEnd
            // returns the whole indented UTF-8 document.
            XmlSerializer xmlSerializer = new XmlSerializer(this.GetType());
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.Encoding = Encoding.UTF8;

            MemoryStream memoryStream = new MemoryStream();
            
            using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream, xmlWriterSettings))
            {
                xmlSerializer.Serialize(xmlWriter, this);
                xmlWriter.Flush();
            }

            memoryStream.Position = 0;
            StreamReader sr = new StreamReader(memoryStream);


            return sr.ReadToEnd();
        }

        public string MsgErrToStringTxt()
        {
            // The field order matches what CarregarMensagem(string) reads: code, message, error,
            // then PdfNome.
            return 
                "MensagemNfseEasy|" + this.codigofield.ToString() + "|" +
                this.mensagemfield + "|" + this.errofield + "|" +
                this.pdfNomefield + "|" + Environment.NewLine;
        }

        public static RetNfseEasy GetRetNfeSec(string msg)
        {
            // Erro is left empty.
            return new RetNfseEasy(msg);
        }

    }
}
