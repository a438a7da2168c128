namespace RenriDex.FrameWork
{
    using iTextSharp.text.pdf;

    /// <summary>
    /// The template's form fields as the printers fill them. A null value is written as an empty
    /// field, as the iTextSharp these printers were written for did; iTextSharp.LGPLv2.Core throws
    /// ArgumentNullException on it, and optional data (GN102, a W line, ...) is often null.
    /// </summary>
    internal class CamposPdf
    {
        private readonly AcroFields _campos;

        internal CamposPdf(AcroFields campos)
        {
            _campos = campos;
        }

        public bool SetField(string name, string value)
        {
            return _campos.SetField(name, value ?? string.Empty);
        }

        public PushbuttonField GetNewPushbuttonFromField(string field)
        {
            return _campos.GetNewPushbuttonFromField(field);
        }

        public bool ReplacePushbuttonField(string field, PdfFormField button)
        {
            return _campos.ReplacePushbuttonField(field, button);
        }
    }
}
