// Stand-in for the Windows certificate selection dialog, which Mono does not implement
// (it throws NotImplementedException). Compiled in only when not building on Windows.
// It does what a user who accepts the preselected entry does: takes the first certificate.
namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var selected = new X509Certificate2Collection();
            if (certificates.Count > 0)
                selected.Add(certificates[0]);
            return selected;
        }
    }
}
