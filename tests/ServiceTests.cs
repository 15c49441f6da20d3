/*
 * Drives the running program over HTTP and checks its answers. xUnit builds a new ServiceTests for
 * each test, and each constructor asks the shared fixture for the certificate HOME, which restarts
 * the program only if a test switched away from it. Sign posts raw PDF bytes to /sign with
 * optional folder and file-name headers. Signed output is reopened with PDFsharp, and its CMS is
 * checked with BouncyCastle against the test certificate file.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace ZenveRio.Tests
{
    public class ServiceTests : IClassFixture<ProgramFixture>
    {
        readonly ProgramFixture _program;

        public ServiceTests(ProgramFixture program)
        {
            _program = program;
            // Because xUnit makes a new instance per test, this undoes the switch to EmptyHome
            // that ErrorPaths makes, before the next test runs.
            _program.Use(program.CertHome);
        }

        static byte[] TwoPagePdf()
        {
            var document = new PdfDocument();
            document.AddPage();
            document.AddPage();
            using (var stream = new MemoryStream())
            {
                document.Save(stream);
                return stream.ToArray();
            }
        }

        HttpResponseMessage Sign(byte[] pdf, string folder, string fileName)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "sign") { Content = new ByteArrayContent(pdf) };
            // A null folder or file name leaves its header out, which StoredNameRules uses to test
            // the defaults.
            if (folder != null) request.Headers.Add("X-Pdf-Folder", folder);
            if (fileName != null) request.Headers.Add("X-File-Name", fileName);
            return _program.Http.SendAsync(request).Result;
        }

        static string SignedName(HttpResponseMessage response) => response.Headers.GetValues("X-Signed-File-Name").Single();

        [Fact]
        public void PingOptionsAndUnknownPath()
        {
            var ping = _program.Http.GetAsync("ping").Result;
            Assert.Equal(HttpStatusCode.OK, ping.StatusCode);
            Assert.Equal("OK", ping.Content.ReadAsStringAsync().Result);

            var options = _program.Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "sign")).Result;
            Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
            Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("GET, POST, OPTIONS", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Contains("X-Pdf-Folder", options.Headers.GetValues("Access-Control-Allow-Headers").Single());

            var unknown = _program.Http.GetAsync("nope").Result;
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal("Not found", unknown.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SignAddsPageAndValidCadesSignature()
        {
            var response = Sign(TwoPagePdf(), "https://example.test/docs", "Ponuda.pdf");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
            Assert.Matches("^Ponuda_signed_[0-9a-f]{32}\\.pdf$", SignedName(response));

            byte[] signed = response.Content.ReadAsByteArrayAsync().Result;
            // The input has two pages, so a count of three means signing added one.
            Assert.Equal(3, PdfReader.Open(new MemoryStream(signed), PdfDocumentOpenMode.Import).PageCount);
            Assert.Matches(@"/SubFilter\s*/ETSI\.CAdES\.detached", Encoding.GetEncoding(28591).GetString(signed));
            var range = AssertFirstSignatureValid(signed);
            // The second range must end at the file's last byte, so no bytes follow unsigned. For
            // example, a 20000-byte file whose second range starts at 16486 needs a length of
            // 3514.
            Assert.Equal(signed.Length, range[2] + range[3]);
            Assert.Contains("Odabran certifikat: Subject=CN=Test Potpisnik", File.ReadAllText("zenverio_log.txt"));

            // Signing the signed PDF again keeps its first signature valid.
            var again = Sign(signed, "https://example.test/docs", SignedName(response));
            Assert.Equal(HttpStatusCode.OK, again.StatusCode);
            AssertFirstSignatureValid(again.Content.ReadAsByteArrayAsync().Result);
        }

        // Checks the signature whose /ByteRange stands first in the file against the test certificate.
        int[] AssertFirstSignatureValid(byte[] signed)
        {
            string text = Encoding.GetEncoding(28591).GetString(signed);
            // The regex takes only the first /ByteRange, which is the earlier signature when a
            // file has been signed twice. Skip(1) drops group 0, the whole match, leaving the four
            // numbers.
            var range = Regex.Match(text, @"/ByteRange\s*\[(\d+) (\d+) (\d+) (\d+)").Groups.Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
            byte[] content = signed.Take(range[1]).Concat(signed.Skip(range[2]).Take(range[3])).ToArray();
            // range[1] is the offset of '<' and range[2] the offset just past '>', so skipping one
            // character and dropping two leaves only the hex digits. With ranges starting 0 100
            // 16486, that is 16384 digits from offset 101.
            var cms = new CmsSignedData(new CmsProcessableByteArray(content), Hex.Decode(text.Substring(range[1] + 1, range[2] - range[1] - 2)));
            var certificate = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(_program.CertFile));
            // Verify checks the signature over the signed attributes and their message digest
            // against content, using the certificate that openssl made.
            Assert.True(cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single().Verify(certificate));
            return range;
        }

        [Fact]
        public void StoredNameRules()
        {
            byte[] pdf = TwoPagePdf();
            Assert.Matches("^dokument_signed_[0-9a-f]{32}\\.pdf$", SignedName(Sign(pdf, "https://example.test/docs", null)));
            // A directory part and a trailing _signed are dropped before the suffix is added. So
            // dir\Ponuda_signed.pdf gives Ponuda_signed_ plus 32 hex digits, not
            // Ponuda_signed_signed_.
            Assert.Matches("^Ponuda_signed_[0-9a-f]{32}\\.pdf$", SignedName(Sign(pdf, "https://example.test/docs", "dir\\Ponuda_signed.pdf")));

            var noFolder = Sign(pdf, null, "Ponuda.pdf");
            Assert.Equal(HttpStatusCode.OK, noFolder.StatusCode);
            // Without a folder, the request still succeeds but the name header is empty.
            Assert.Equal("", SignedName(noFolder));
        }

        [Fact]
        public void ErrorPaths()
        {
            var empty = Sign(new byte[0], "https://example.test/docs", "Ponuda.pdf");
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Equal("Nema PDF sadržaja.", empty.Content.ReadAsStringAsync().Result);

            // This restarts the program with a HOME whose store has no certificate, so there is
            // nothing to choose and the program answers with 500.
            _program.Use(_program.EmptyHome);
            var noCertificate = Sign(TwoPagePdf(), "https://example.test/docs", "Ponuda.pdf");
            Assert.Equal(HttpStatusCode.InternalServerError, noCertificate.StatusCode);
            Assert.Equal("Certifikat nije odabran.", noCertificate.Content.ReadAsStringAsync().Result);
        }
    }
}
