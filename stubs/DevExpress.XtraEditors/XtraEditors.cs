// Stand-in for the DevExpress XtraEditors controls that ctrTitulo uses (the vendor's library is not served):
// SimpleButton is a Windows Forms Button; LabelControl a Label that draws its divider line.
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public enum LabelAutoSizeMode { Default, None, Horizontal, Vertical }

    public enum LineLocation { Default, Top, Bottom, Left, Right, Center }

    public enum LabelLineOrientation { Default, Horizontal, Vertical }

    public class SimpleButton : Button
    {
        public SimpleButton()
        {
            ImageAlign = ContentAlignment.MiddleLeft;
            TextImageRelation = TextImageRelation.ImageBeforeText;
        }
    }

    public class LabelControl : Label
    {
        /// <summary>
        /// In this stub, AutoSizeMode is only stored and nothing reads it. In DevExpress,
        /// LabelControl uses it to decide how the label resizes itself to its text.
        /// </summary>
        public LabelAutoSizeMode AutoSizeMode { get; set; }
        public LineLocation LineLocation { get; set; }
        public LabelLineOrientation LineOrientation { get; set; }
        public bool LineVisible { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!LineVisible)
                return;

            Rectangle r = ClientRectangle;
            bool vertical = LineOrientation == LabelLineOrientation.Vertical;
            int x, y;
            switch (LineLocation)
            {
                case LineLocation.Left: x = 0; y = 0; break;
                case LineLocation.Top: x = 0; y = 0; break;
                case LineLocation.Right: x = r.Width - 1; y = r.Height - 1; break;
                case LineLocation.Bottom: x = r.Width - 1; y = r.Height - 1; break;
                default: x = r.Width / 2; y = r.Height / 2; break;
            }
            if (vertical)
                e.Graphics.DrawLine(SystemPens.ControlDark, x, 0, x, r.Height);
            else
                e.Graphics.DrawLine(SystemPens.ControlDark, 0, y, r.Width, y);
        }
    }
}
