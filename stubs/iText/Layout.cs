// Stand-in for iText 7 (layout), which no registry here serves: only the members that
// src/PdfPadesSigner.cs calls. PDFsharp draws; positions are iText's, origin bottom left.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using iText.Layout.Element;
using iText.Layout.Properties;

namespace iText.Layout.Properties
{
    public enum TextAlignment { CENTER }
}

namespace iText.Layout.Element
{
    public class Image
    {
        internal readonly PdfFormXObject XObject;
        internal float Width, Height, Left, Bottom;

        public Image(PdfFormXObject xObject) => XObject = xObject;

        public Image SetWidth(float width) { Width = width; return this; }
        public Image SetHeight(float height) { Height = height; return this; }
        public Image SetFixedPosition(int pageNumber, float left, float bottom) { Left = left; Bottom = bottom; return this; }
    }

    public class Paragraph
    {
        internal readonly string Text;
        internal float FontSize = 12, Left, Bottom, Width;
        internal TextAlignment? Alignment;

        public Paragraph(string text) => Text = text;

        public Paragraph SetFontSize(float fontSize) { FontSize = fontSize; return this; }
        public Paragraph SetTextAlignment(TextAlignment alignment) { Alignment = alignment; return this; }
        public Paragraph SetFixedPosition(int pageNumber, float left, float bottom, float width) { Left = left; Bottom = bottom; Width = width; return this; }
    }
}

namespace iText.Layout
{
    public class Canvas
    {
        static Canvas() => GlobalFontSettings.FontResolver = new FailsafeFontResolver();

        readonly PdfCanvas _canvas;

        /// <summary>
        /// rootArea is ignored here. In iText it bounds the area where the canvas lays out
        /// elements.
        /// </summary>
        public Canvas(PdfCanvas canvas, Rectangle rootArea) => _canvas = canvas;

        public Canvas Add(Image image)
        {
            _canvas.Graphics.DrawImage(image.XObject.Form, image.Left, _canvas.PageHeight - image.Bottom - image.Height, image.Width, image.Height);
            return this;
        }

        public Canvas Add(Paragraph paragraph)
        {
            var area = new XRect(paragraph.Left, _canvas.PageHeight - paragraph.Bottom - paragraph.FontSize, paragraph.Width, paragraph.FontSize);
            // The text is drawn as one line of Arial and is never wrapped at Width. iText wraps a
            // paragraph to its width and defaults to Helvetica.
            _canvas.Graphics.DrawString(paragraph.Text, new XFont("Arial", paragraph.FontSize), XBrushes.Black, area,
                paragraph.Alignment == TextAlignment.CENTER ? XStringFormats.BottomCenter : XStringFormats.BottomLeft);
            return this;
        }

        public void Close() => _canvas.Graphics.Dispose();
    }
}
