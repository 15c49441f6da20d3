// Stand-in for iText 7 (kernel), which no registry here serves: only the members that
// src/PdfPadesSigner.cs calls. PDFsharp reads, changes and writes the PDF.
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        internal readonly float X, Y, Width, Height;

        public Rectangle(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }
    }

    public class PageSize : Rectangle
    {
        public static readonly PageSize A4 = new PageSize(595, 842);

        PageSize(float width, float height) : base(0, 0, width, height) { }
    }
}

namespace iText.Kernel.Pdf
{
    using iText.Kernel.Geom;

    public class PdfReader
    {
        internal readonly Stream Stream;
        public PdfReader(Stream stream) => Stream = stream;
    }

    public class PdfWriter
    {
        internal readonly Stream Stream;
        public PdfWriter(Stream stream) => Stream = stream;
    }

    public class StampingProperties
    {
        internal bool AppendMode;
        public StampingProperties UseAppendMode() { AppendMode = true; return this; }
    }

    public class PdfDocument
    {
        internal readonly PdfSharp.Pdf.PdfDocument Document;
        readonly PdfWriter _writer;
        readonly byte[] _original;

        public PdfDocument(PdfReader reader, PdfWriter writer) : this(reader, writer, new StampingProperties()) { }

        public PdfDocument(PdfReader reader, PdfWriter writer, StampingProperties properties)
        {
            if (properties.AppendMode)
            {
                var original = new MemoryStream();
                reader.Stream.CopyTo(original);
                _original = original.ToArray();
                reader.Stream.Position = 0;
            }
            Document = PdfSharp.Pdf.IO.PdfReader.Open(reader.Stream, PdfDocumentOpenMode.Modify);
            _writer = writer;
        }

        public PdfPage AddNewPage(PageSize pageSize)
        {
            var page = Document.AddPage();
            page.Width = XUnit.FromPoint(pageSize.Width);
            page.Height = XUnit.FromPoint(pageSize.Height);
            return new PdfPage(page);
        }

        public int GetNumberOfPages() => Document.PageCount;

        /// <summary>
        /// Close writes the document but leaves the writer's stream open, because Save passes false
        /// for closing; iText's Close also closes the writer and, by default, its underlying
        /// stream.
        /// </summary>
        public void Close() => Save(_writer.Stream);

        // In append mode the original bytes stay as they are and a whole new revision follows them,
        // so the signatures over those bytes stay valid.
        internal void Save(Stream stream)
        {
            if (_original != null)
                stream.Write(_original, 0, _original.Length);
            Document.Save(stream, false);
        }
    }

    public class PdfPage
    {
        internal readonly PdfSharp.Pdf.PdfPage Page;
        internal PdfPage(PdfSharp.Pdf.PdfPage page) => Page = page;

        public Rectangle GetPageSize() => new Rectangle(0, 0, (float)Page.Width.Point, (float)Page.Height.Point);
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfFormXObject
    {
        internal readonly XForm Form;
        internal PdfFormXObject(XForm form) => Form = form;
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas
    {
        internal readonly XGraphics Graphics;
        internal readonly double PageHeight;

        public PdfCanvas(PdfPage page)
        {
            Graphics = XGraphics.FromPdfPage(page.Page);
            PageHeight = page.Page.Height.Point;
        }
    }
}
