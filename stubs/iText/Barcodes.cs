// Stand-in for iText 7 (barcodes), which no registry here serves: only the members that
// src/PdfPadesSigner.cs calls. QRCoder computes the QR modules, PDFsharp draws them into a form XObject.
using PdfSharp.Drawing;
using QRCoder;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;

namespace iText.Barcodes
{
    public abstract class Barcode2D
    {
        public abstract PdfFormXObject CreateFormXObject(PdfDocument document);
    }

    public class BarcodeQRCode : Barcode2D
    {
        readonly string _code;

        public BarcodeQRCode(string code) => _code = code;

        public override PdfFormXObject CreateFormXObject(PdfDocument document)
        {
            var modules = new QRCodeGenerator().CreateQrCode(_code, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
            var form = new XForm(document.Document, XUnit.FromPoint(modules.Count), XUnit.FromPoint(modules.Count));
            using (var graphics = XGraphics.FromForm(form))
            {
                for (int row = 0; row < modules.Count; row++)
                    for (int column = 0; column < modules.Count; column++)
                        if (modules[row][column])
                            graphics.DrawRectangle(XBrushes.Black, column, row, 1, 1);
            }
            return new PdfFormXObject(form);
        }
    }
}
