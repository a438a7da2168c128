namespace RenriDex.FrameWork
{
    /// <summary>
    /// Gap between the bars and the printed text of a barcode.
    /// </summary>
    public class TextGap
    {
    }

    /// <summary>
    /// Margins around a barcode image.
    /// </summary>
    public class MarginBound
    {
    }
}
