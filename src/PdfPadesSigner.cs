/*
 * Signs PDFs for the local HTTP service. SignPdf checks the input and asks the current user to
 * pick a certificate from the Windows personal store. It can derive a unique stored file name and
 * a URL from the folder and client file name, and it appends an A4 info page that shows that URL
 * as a QR code. It then applies one visible detached CAdES signature on that last page, and the
 * page is added first so that the signature covers it. Signing goes through a nested
 * IExternalSignature that uses the certificate's RSA or ECDSA key through .NET, while the chain is
 * converted to BouncyCastle certificates for iText.
 */
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Kernel.Pdf;
using iText.Signatures;
using iText.Kernel.Geom;
using System.Collections.Generic;

using iText.Layout;
using iText.Layout.Element;
using iText.Barcodes;      
using iText.Kernel.Pdf.Canvas;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace PdfSignerService
{
    public static class PdfPadesSigner
    {
        /// <summary>
        /// Returns the signed bytes and the stored file name. The name is null when pdfFolder is
        /// blank, and then no QR code is drawn. Throws on empty input, when no certificate is
        /// chosen, and with a user-facing message when the key rejects SHA-256.
        /// </summary>
        public static (byte[] pdfBytes, string storedFileName) SignPdf(byte[] inputPdf, string pdfFolder, string fileName)
        {
            if (inputPdf == null || inputPdf.Length == 0)
                throw new Exception("Ulazni PDF je prazan.");
        
            // Opens a selection dialog and blocks until the user picks a certificate or cancels; a
            // null result is only checked after the name and URL are built.
            var serverCert = GetCertificate();
            
            // === QR URL: napravi ciljni URL ===
            string finalUrl = null, storedFileName = null;
            // The QR target is only built when a folder base is given. TrimEnd makes a base with
            // or without a trailing '/' give exactly one slash before the name.
            if (!string.IsNullOrWhiteSpace(pdfFolder))
            {
                // uzmi samo ime datoteke
                var baseName = fileName;
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "dokument.pdf";
                // GetFileName strips any directory part the client sent, e.g. "C:\docs\Ponuda"
                // becomes "Ponuda", then ".pdf" is appended to give "Ponuda.pdf".
                baseName = System.IO.Path.GetFileName(baseName);                  // bez foldera
                if (!baseName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    baseName += ".pdf";

                // dodaj _signed
                string fileNameNoExt = System.IO.Path.GetFileNameWithoutExtension(baseName);
                // "Ponuda.pdf" becomes "Ponuda_signed", while a name already ending in "_signed"
                // in any case is not suffixed twice.
                if (!fileNameNoExt.EndsWith("_signed", StringComparison.OrdinalIgnoreCase))
                    fileNameNoExt += "_signed";

                // GUID za unikatni storedName
                string rand = Guid.NewGuid().ToString("N");
                // The "N" format gives 32 hex digits without hyphens, so each call yields a new
                // name even for identical input, e.g. "Ponuda_signed_<32 hex>.pdf".
                storedFileName = fileNameNoExt + "_" + rand + ".pdf";              // npr. Ponuda_signed_f36cfa23...

                // sastavi konačni URL (slash normalizuj)
                finalUrl = pdfFolder.TrimEnd('/') + "/" + storedFileName;
            }

            // === Iskoristi serverCert ===
            if (serverCert == null)
                throw new Exception("Certifikat nije odabran.");

            //Prvo dodamo stranicu sa info i QR kodom, pa potom cijeli pdf potpisujemo

            inputPdf = AddSignatureInfoPage(inputPdf, serverCert, finalUrl);
            
            // Converted once here; X509Chain lists the signing certificate first, then its
            // issuers.
            var chain = BuildBouncyCastleChain(serverCert);
            using (var inStream = new MemoryStream(inputPdf))
            using (var outStream = new MemoryStream())
            {
                var reader     = new PdfReader(inStream);
                // Append mode keeps the bytes produced by AddSignatureInfoPage intact and adds the
                // signature as an incremental update.
                var stampProps = new StampingProperties().UseAppendMode();   // dodaj novi potpis

                var signer  = new PdfSigner(reader, outStream, stampProps);

                signer.SetFieldName("Signature1");

                // izgled (vidljiv)
                var app = signer.GetSignatureAppearance();
                // The last page is the info page just appended, so the visible signature box is
                // drawn there.
                int lastPage = signer.GetDocument().GetNumberOfPages();

                // The rectangle is x 36, y 700, width 400, height 120 in points, so it spans x
                // 36–436 and y 700–820 near the top of an A4 page (842 pt tall), left of the QR
                // code at x 450–550.
                app.SetReason("Digitalni potpis")
                .SetLocation("Hrvatska")
                .SetPageNumber(lastPage)
                .SetPageRect(new Rectangle(36, 700, 400, 120))
                .SetLayer2FontSize(8)
                .SetReuseAppearance(false);

                IExternalSignature externalSignature = new X509CertificateExternalSignature(serverCert);

                try
                {
                    // No CRL, OCSP or timestamp clients are passed, and an estimated size of 0
                    // lets iText choose the reserved signature size; CADES selects a CAdES-style
                    // container.
                    signer.SignDetached(externalSignature, chain, null, null, null, 0, PdfSigner.CryptoStandard.CADES);
                }
                catch (Exception ex)
                {
                    // Key provider errors can arrive wrapped by iText, so the inner exceptions are
                    // searched to give the same message that Sign throws.
                    if (IsInvalidAlgorithmError(ex))
                    {
                        throw new Exception("Vaša kartica ne podržava moderni digitalni potpis (SHA-256). " +
                                            "Molimo koristite osobnu iskaznicu ili novu FINA/Certilia karticu.");
                    }
                    // A bare throw keeps the original stack trace for the caller's log.
                    throw;
                }

                return (outStream.ToArray(), storedFileName);
            }
        }
        
        private static X509Certificate2 _cachedCert = null;
        /// <summary>
        /// Serializes certificate selection so that concurrent callers cannot open several dialogs
        /// at once.
        /// </summary>
        private static readonly object _certLock = new object();

        /* ==== pomoćne metode ==== */
        private static X509Certificate2 GetCertificate()
        {
            // Keeps only certificates that are valid now, have digital-signature key usage and
            // report a private key, then lets the user pick one. Returns null when none qualify or
            // the dialog is cancelled.
            lock (_certLock)
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // With validOnly set to false, certificates are not filtered on chain trust,
                    // only on validity time and key usage.
                    var validCerts = store.Certificates
                        .Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                        .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false);
                    var filteredCerts = new X509Certificate2Collection();
                    foreach (var item in validCerts)
                    {
                        if (item.HasPrivateKey)
                            filteredCerts.Add(item);
                    }

                    LogError("CERT", "Broj certifikata nakon filtera: " + validCerts.Count);
                    LogError("CERT", "Broj certifikata s private key: " + filteredCerts.Count);

                    if (filteredCerts.Count == 0)
                    {
                        LogError("CERT", "Nema certifikata s privatnim ključem.");
                        return null;
                    }

                    // Opens a modal Windows dialog that lists only the filtered certificates and
                    // allows a single choice.
                    var selected = X509Certificate2UI.SelectFromCollection(
                        filteredCerts, // Sada smo sigurni da su svi ispravni!
                        "Odabir certifikata",
                        "Odaberite certifikat za potpisivanje PDF dokumenta",
                        X509SelectionFlag.SingleSelection
                    );

                    // Cancelling the dialog returns an empty collection.
                    if (selected.Count == 0)
                    {
                        LogError("CERT", "Korisnik nije odabrao certifikat.");
                        LogError("CERT", "Broj certifikata nakon filtera: " + validCerts.Count);
                        LogError("CERT", "Broj certifikata s private key: " + filteredCerts.Count);
                        return null;
                    }

                    var cert = selected[0];
                    LogError("CERT", $"Odabran certifikat: Subject={cert.Subject} | Issuer={cert.Issuer} | HasPrivateKey={cert.HasPrivateKey}");
                    return cert;
                }
            }
        }

        /// <summary>
        /// The boolean result of Build is not checked; whatever elements the chain engine assembled
        /// are converted.
        /// </summary>
        private static X509Certificate[] BuildBouncyCastleChain(X509Certificate2 cert)
        {
            using (var chain = new X509Chain())
            {
                chain.Build(cert);

                var bcChain = new List<X509Certificate>();
                foreach (var elem in chain.ChainElements)
                {
                    // DotNetUtilities converts each element to a BouncyCastle certificate, the
                    // type iText expects for the CMS certificate list.
                    bcChain.Add(DotNetUtilities.FromX509Certificate(elem.Certificate));
                }
                return bcChain.ToArray();
            }
        }

        /// <summary>
        /// Adapter that lets iText sign through the .NET key APIs, so keys held by Windows
        /// providers are used in place without being exported.
        /// </summary>
        private sealed class X509CertificateExternalSignature : IExternalSignature
        {
            private readonly X509Certificate2 _cert;
            public X509CertificateExternalSignature(X509Certificate2 cert) => _cert = cert;

            /// <summary>
            /// Must name the same hash that Sign uses (SHA256), because iText records this
            /// algorithm in the signature.
            /// </summary>
            public string GetHashAlgorithm() => "SHA-256";

            public string GetEncryptionAlgorithm()
            {
                // RSA is checked before ECDSA, the same order Sign uses.
                if (_cert.GetRSAPrivateKey() != null) return "RSA";
                if (_cert.GetECDsaPrivateKey() != null) return "ECDSA";
                throw new CryptographicException("Nepodržani tip privatnog ključa.");
            }

            /// <summary>
            /// SignData hashes the message itself, so iText passes the data to be signed rather
            /// than a digest.
            /// </summary>
            public byte[] Sign(byte[] message)
            {
                using (var rsa = _cert.GetRSAPrivateKey())
                {
                    if (rsa != null)
                    {
                        try
                        {
                            // PKCS#1 v1.5 padding over a SHA-256 hash.
                            return rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        }
                        catch (CryptographicException ex)
                        {
                            // This check is case-sensitive, while IsInvalidAlgorithmError ignores
                            // case.
                            if (ex.Message.Contains("Invalid algorithm specified"))
                            {
                                throw new Exception("Vaša kartica ne podržava moderni digitalni potpis (SHA-256). " +
                                                    "Molimo koristite osobnu iskaznicu ili novu FINA/Certilia karticu.");
                            }
                            throw;
                        }
                    }
                }

                // Reached only when the certificate has no RSA private key.
                using (var ecdsa = _cert.GetECDsaPrivateKey())
                {
                    if (ecdsa != null)
                        return ecdsa.SignData(message, HashAlgorithmName.SHA256);
                }

                throw new CryptographicException("Certifikat nema RSA/ECDSA privatni ključ.");
            }
        }
        /// <summary>
        /// Walks the exception and each InnerException and returns true on the first message that
        /// contains the provider text, ignoring case.
        /// </summary>
        private static bool IsInvalidAlgorithmError(Exception ex)
        {
            // Provjeri poruku i sve inner exceptione
            while (ex != null)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("Invalid algorithm specified", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                ex = ex.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Opens the PDF in append mode and adds a blank A4 page at the end. It draws the QR code
        /// only when finalUrl is set, always adds a centered note, and returns the new bytes.
        /// </summary>
        private static byte[] AddSignatureInfoPage(byte[] inputPdf, X509Certificate2 cert, string finalUrl)
        {
            using (var inStream = new MemoryStream(inputPdf))
            using (var outStream = new MemoryStream())
            {
                var reader = new PdfReader(inStream);
                var writer = new PdfWriter(outStream);
                var pdfDoc = new PdfDocument(reader, writer, new StampingProperties().UseAppendMode());

                // 1. Dodaj novu info/QR stranicu na sam kraj
                var newPage = pdfDoc.AddNewPage(PageSize.A4);
                // The canvas covers the whole new page; the elements below use fixed positions
                // rather than flowing text.
                var canvas = new Canvas(new PdfCanvas(newPage), newPage.GetPageSize());

                // 2. QR kod (ako je URL definisan)
                if (!string.IsNullOrWhiteSpace(finalUrl))
                {
                    Barcode2D qr = new BarcodeQRCode(finalUrl);
                    // The QR code becomes a vector form XObject, so scaling it to 100 by 100
                    // points keeps it sharp.
                    var barcodeObject = qr.CreateFormXObject(pdfDoc);
                    // Placed on the new last page at x 450, y 700, covering 450–550 by 700–800 on
                    // a 595 pt wide A4 page.
                    var qrImage = new Image(barcodeObject)
                        .SetWidth(100)
                        .SetHeight(100)
                        .SetFixedPosition(pdfDoc.GetNumberOfPages(), 450, 700); // gore desno, malo ispod ruba
                    canvas.Add(qrImage);
                }

                // The note sits at x 36, y 650 with width 500, below the QR code and the signature
                // box; it is added even without a QR code.
                var info = new Paragraph("Vjerodostojnost potpisanog dokumenta može se provjeriti QR kodom.")
                    .SetFontSize(9)
                    .SetTextAlignment(iText.Layout.Properties.TextAlignment.CENTER)
                    .SetFixedPosition(pdfDoc.GetNumberOfPages(), 36, 650, 500);
                canvas.Add(info);

                // Closing the document writes the incremental update into outStream, so the bytes
                // are read only after both closes.
                canvas.Close();
                pdfDoc.Close();

                return outStream.ToArray();
            }
        }

        /// <summary>
        /// Appends a timestamped line to a log file beside the executable; any failure is swallowed
        /// so logging never stops signing.
        /// </summary>
        private static void LogError(string src, string msg)
        {
            try
            {
                string txt = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{src}] {msg}{Environment.NewLine}";
                string logFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zenverio_log.txt");
                File.AppendAllText(logFile, txt);
            }
            catch { }
        }
    }
}
