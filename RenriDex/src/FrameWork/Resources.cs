/*
 * Holds the bars of a barcode as a list of Bar objects, each a shown or hidden module that carries
 * guard, supplemental and vertical placement data. BarCollection turns a string of '1' and '0'
 * characters into Bars and back again. BarcodeGraphicEngine holds drawing settings as protected
 * fields for subclasses. BarCodeEan128 builds its bars from barcodeText after adding a fixed
 * prefix.
 */
using System.Collections;
using System.Drawing;

namespace RenriDex.FrameWork
{
    public class BarCollection : ArrayList
    {
        public string BarcodeText;
        public string SupplementalText;

        /// <summary>
        /// Both texts start empty rather than null.
        /// </summary>
        public BarCollection()
        {
            BarcodeText = "";
            SupplementalText = "";
        }

        /// <summary>
        /// Walks the list in order and writes '1' for each shown bar and '0' for each hidden one.
        /// For example, filling an empty collection from "101" and then calling this returns "101".
        /// Every element must be a Bar, or the cast throws.
        /// </summary>
        public string GetBitMap()
        {
            string bitmapstr = "";

            var num = 0;
            while (num < Count)
            {
                Bar bar = (Bar)this[num];
                if (bar.show)
                    bitmapstr += "1";
                else
                    bitmapstr += "0";

                num++;
            }
            return bitmapstr;
        }

        /// <summary>
        /// Appends one Bar per character, and any character other than '1' gives a hidden bar. An
        /// empty string adds nothing. Existing bars are kept, so repeated calls join their results
        /// end to end.
        /// </summary>
        public void String2BarCollection(string bitmapstr, bool isGuard)
        {
            for (var i = 0; i < bitmapstr.Length; i++)
                Add(new Bar((bitmapstr[i] == '1'), isGuard));
        }

        public void String2BarCollection(string bitmapstr, bool isGuard, bool isSupplemental)
        {
            for (var i = 0; i < bitmapstr.Length; i++)
                Add(new Bar((bitmapstr[i] == '1'), isGuard, isSupplemental));
        }

        /// <summary>
        /// Uses the same character mapping, but each bar also gets the given top position and
        /// height.
        /// </summary>
        public void String2BarCollection(string bitmapstr, bool isGuard, int startPosY, int hieght)
        {
            for (var i = 0; i < bitmapstr.Length; i++)
                Add(new Bar((bitmapstr[i] == '1'), isGuard, startPosY, hieght));
        }
    }

    public class Bar
    {
        public int barHieght;
        public bool show;
        public int startPosY;
        public bool isSupplemental;
        public bool isGuard;

        /// <summary>
        /// Bars built this way are never supplemental.
        /// </summary>
        public Bar(bool show, bool isGuard, int startPosY, int hieght)
        {
            isSupplemental = false;
            this.show = show;
            this.isGuard = isGuard;
            this.startPosY = startPosY;
            barHieght = hieght;
        }

        /// <summary>
        /// Leaves position and height at zero.
        /// </summary>
        public Bar(bool show, bool isGuard)
        {
            isSupplemental = false;
            this.show = show;
            this.isGuard = isGuard;
            startPosY = 0;
            barHieght = 0;
            isSupplemental = false;
        }

        /// <summary>
        /// Position and height stay zero, and only the supplemental flag differs from the two-flag
        /// constructor.
        /// </summary>
        public Bar(bool show, bool isGuard, bool isSupplemental)
        {
            this.isSupplemental = false;
            this.show = show;
            this.isGuard = isGuard;
            startPosY = 0;
            barHieght = 0;
            this.isSupplemental = isSupplemental;
        }
    }

    /// <summary>
    /// Nothing in this class assigns these fields, so each keeps its type's default until a
    /// subclass sets it.
    /// </summary>
    public class BarcodeGraphicEngine
    {
        protected bool antiAlias;
        protected Color barcodeColor;
        protected TextGap barcodeGap;
        protected MarginBound barcodeMargins;
        protected string barcodeText;
        protected BARCODE_TYPE barcodeType;
        protected int barHeight;
        protected string barTitle;
        protected int barWidth;
        protected SolidBrush bgBrush;
        protected Color bgColor;
        protected Pen blackPen;
        protected int bottonFontHeight;
        protected int bottonFontWidth;
        protected int centerGroundWidth;
        protected string customText;
        protected string defaultBarcodeText;
        protected string defaultSupplementalText;
        protected int EAN_WordWidth;
        protected bool eanTextStyle;
        protected EXCEPTION_TYPE exceptionType;
        protected FILE_FORMAT fileFormat;
        protected int gaurdBarHieght;
        protected float imageScale;
        protected bool includeChecksumDigit;
        protected bool isRounded;
        protected bool isWhiteBgColor;
        protected int leftFontHieght;
        protected int leftFontWidth;
        protected int leftGroundWidth;
        protected int rightFontHieght;
        protected int rightFontWidth;
        protected int rightGroundWidth;
        protected ROTATE_ANGLE rotateAngle;
        protected float roundRadius;
        protected bool showBarcodeText;
        protected bool showBorder;
        protected string supplementalText;
        protected SUPPLEMENTAL_TEXT_STYLE supplementalTextStyle;
        protected int suppTextVerticalGap;
        protected Color textColor;
        protected Font textFont;
        protected StringFormat textFormat;
        protected int topFontHeight;
        protected int topFontWidth;
        protected string topText;
    }

    internal class BarCodeEan128 : BarCode128c
    {
        /// <summary>
        /// The supplemental default is empty.
        /// </summary>
        public BarCodeEan128()
        {
            defaultBarcodeText = "000000";
            defaultSupplementalText = "";
        }

        /// <summary>
        /// Prepends the literal "(&amp;FN1)" to barcodeText and passes the combined string to the
        /// inherited sequence builder, then returns its BarCollection unchanged. For example, a
        /// barcodeText of "123" becomes the input "(&amp;FN1)123".
        /// </summary>
        public override BarCollection getBars()
        {
            return CalcularSequenciaDeLinhas("(&FN1)" + barcodeText);
        }
    }
}
