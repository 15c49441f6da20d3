// Stand-in for iText 7 (sign), which no registry here serves: only the members that
// src/PdfPadesSigner.cs calls. PDFsharp writes the signature field, its widget and the signature
// dictionary; BouncyCastle builds the detached CMS over the /ByteRange.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using iText.Kernel.Geom;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using PdfDocument = iText.Kernel.Pdf.PdfDocument;
using PdfReader = iText.Kernel.Pdf.PdfReader;
using StampingProperties = iText.Kernel.Pdf.StampingProperties;

namespace iText.Signatures
{
    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    public class PdfSignatureAppearance
    {
        internal string Reason = "", Location = "";
        internal int PageNumber = 1;
        internal Rectangle PageRect = new Rectangle(0, 0, 0, 0);
        internal float Layer2FontSize = 12;

        public PdfSignatureAppearance SetReason(string reason) { Reason = reason; return this; }
        public PdfSignatureAppearance SetLocation(string location) { Location = location; return this; }
        public PdfSignatureAppearance SetPageNumber(int pageNumber) { PageNumber = pageNumber; return this; }
        public PdfSignatureAppearance SetPageRect(Rectangle pageRect) { PageRect = pageRect; return this; }
        public PdfSignatureAppearance SetLayer2FontSize(float fontSize) { Layer2FontSize = fontSize; return this; }
        // The appearance is always drawn anew: there is none to reuse.
        public PdfSignatureAppearance SetReuseAppearance(bool reuse) => this;
    }

    public class PdfSigner
    {
        public enum CryptoStandard { CMS, CADES }

        const string ByteRangeHolder = "[0000000000 0000000000 0000000000 0000000000]";

        readonly PdfDocument _document;
        readonly Stream _output;
        readonly PdfSignatureAppearance _appearance = new PdfSignatureAppearance();
        string _fieldName = "Signature1";

        public PdfSigner(PdfReader reader, Stream outputStream, StampingProperties properties)
        {
            _document = new PdfDocument(reader, null, properties);
            _output = outputStream;
        }

        public void SetFieldName(string fieldName) => _fieldName = fieldName;

        public PdfSignatureAppearance GetSignatureAppearance() => _appearance;

        public PdfDocument GetDocument() => _document;

        /// <summary>
        /// crlList, ocspClient and tsaClient are ignored, so no revocation data or timestamp goes
        /// into the signature. iText embeds CRLs, OCSP responses and a timestamp token when these
        /// are given.
        /// </summary>
        public void SignDetached(IExternalSignature externalSignature, X509Certificate[] chain, object crlList,
            object ocspClient, object tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            var document = _document.Document;
            var page = document.Pages[_appearance.PageNumber - 1];
            var rect = _appearance.PageRect;
            var now = DateTime.Now;
            string contentsHolder = "<" + new string('0', 2 * (estimatedSize == 0 ? 8192 : estimatedSize)) + ">";

            var signature = new PdfDictionary(document);
            signature.Elements.SetName("/Type", "/Sig");
            signature.Elements.SetName("/Filter", "/Adobe.PPKLite");
            signature.Elements.SetName("/SubFilter", sigtype == CryptoStandard.CADES ? "/ETSI.CAdES.detached" : "/adbe.pkcs7.detached");
            signature.Elements.SetString("/Reason", _appearance.Reason);
            signature.Elements.SetString("/Location", _appearance.Location);
            signature.Elements.SetDateTime("/M", now);
            signature.Elements["/ByteRange"] = new PdfLiteral(ByteRangeHolder);
            signature.Elements["/Contents"] = new PdfLiteral(contentsHolder);
            document.Internals.AddObject(signature);

            // Layer 2: who signed, when, why and where, in Helvetica at the layer-2 font size.
            float size = _appearance.Layer2FontSize;
            string[] lines =
            {
                "Digitally signed by " + chain[0].SubjectDN.GetValueList(X509Name.CN)[0],
                "Date: " + now.ToString("yyyy.MM.dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
                "Reason: " + _appearance.Reason,
                "Location: " + _appearance.Location
            };
            string text = string.Join(" Tj T* ", lines.Select(l => "(" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")"));
            var appearance = new PdfDictionary(document);
            appearance.Elements.SetName("/Type", "/XObject");
            appearance.Elements.SetName("/Subtype", "/Form");
            appearance.Elements.SetRectangle("/BBox", new PdfRectangle(new XRect(0, 0, rect.Width, rect.Height)));
            appearance.Elements["/Resources"] = new PdfLiteral("<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>>>>>");
            appearance.CreateStream(Encoding.GetEncoding(1252).GetBytes(string.Format(CultureInfo.InvariantCulture,
                "BT /F1 {0} Tf {1} TL 2 {2} Td {3} Tj ET", size, size * 1.2, rect.Height - size - 2, text)));
            document.Internals.AddObject(appearance);

            var field = new PdfDictionary(document);
            field.Elements.SetName("/FT", "/Sig");
            field.Elements.SetString("/T", _fieldName);
            field.Elements.SetReference("/V", signature);
            field.Elements.SetName("/Type", "/Annot");
            field.Elements.SetName("/Subtype", "/Widget");
            field.Elements.SetInteger("/F", 4);
            field.Elements.SetRectangle("/Rect", new PdfRectangle(new XRect(rect.X, rect.Y, rect.Width, rect.Height)));
            field.Elements.SetReference("/P", page);
            var normal = new PdfDictionary(document);
            normal.Elements.SetReference("/N", appearance);
            field.Elements["/AP"] = normal;
            document.Internals.AddObject(field);
            page.Annotations.Elements.Add(field);

            var acroForm = (PdfDictionary)document.Internals.Catalog.Elements.GetValue("/AcroForm", VCF.Create);
            acroForm.Elements.SetInteger("/SigFlags", 3);
            var fields = acroForm.Elements.GetArray("/Fields");
            if (fields == null)
                acroForm.Elements["/Fields"] = fields = new PdfArray(document);
            fields.Elements.Add(field);

            byte[] pdf;
            using (var saved = new MemoryStream())
            {
                _document.Save(saved);
                pdf = saved.ToArray();
            }
            string latin1 = Encoding.GetEncoding(28591).GetString(pdf);
            int start = latin1.IndexOf(contentsHolder, StringComparison.Ordinal), end = start + contentsHolder.Length;
            string byteRange = $"[0 {start} {end} {pdf.Length - end}]".PadRight(ByteRangeHolder.Length);
            Encoding.ASCII.GetBytes(byteRange, 0, byteRange.Length, pdf, latin1.IndexOf(ByteRangeHolder, StringComparison.Ordinal));

            string hashAlgorithm = externalSignature.GetHashAlgorithm();
            var digest = DigestUtilities.GetDigest(hashAlgorithm);
            digest.BlockUpdate(pdf, 0, start);
            digest.BlockUpdate(pdf, end, pdf.Length - end);
            byte[] cms = BuildCms(externalSignature, chain, DigestUtilities.DoFinal(digest), hashAlgorithm, sigtype);

            string hex = Hex.ToHexString(cms);
            if (hex.Length > contentsHolder.Length - 2)
                throw new IOException("Not enough space for the signature: estimatedSize is too small.");
            Encoding.ASCII.GetBytes(hex, 0, hex.Length, pdf, start + 1);
            _output.Write(pdf, 0, pdf.Length);
        }

        static byte[] BuildCms(IExternalSignature externalSignature, X509Certificate[] chain, byte[] hash, string hashAlgorithm, CryptoStandard sigtype)
        {
            var digestAlgorithm = new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(hashAlgorithm), DerNull.Instance);
            var attributes = new Asn1EncodableVector(
                new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(hash))));
            if (sigtype == CryptoStandard.CADES)
            {
                var certHash = DigestUtilities.CalculateDigest(hashAlgorithm, chain[0].GetEncoded());
                attributes.Add(new Attribute(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2,
                    new DerSet(new SigningCertificateV2(new[] { new EssCertIDv2(new AlgorithmIdentifier(digestAlgorithm.Algorithm), certHash) }))));
            }
            var signedAttributes = new DerSet(attributes);
            byte[] signatureValue = externalSignature.Sign(signedAttributes.GetDerEncoded());

            var signatureAlgorithm = new AlgorithmIdentifier(SignerUtilities.GetObjectIdentifier(
                hashAlgorithm.Replace("-", "") + "with" + externalSignature.GetEncryptionAlgorithm()));
            var signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(chain[0].IssuerDN, chain[0].SerialNumber)),
                digestAlgorithm, signedAttributes, signatureAlgorithm, new DerOctetString(signatureValue), null);
            var signedData = new SignedData(new DerSet(digestAlgorithm), new ContentInfo(CmsObjectIdentifiers.Data, null),
                new DerSet(chain.Select(c => (Asn1Encodable)c.CertificateStructure).ToArray()), null, new DerSet(signerInfo));
            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetDerEncoded();
        }
    }
}
