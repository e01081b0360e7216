/*
 * Manages X.509 certificates in the operating system's stores and creates self-signed ones with
 * BouncyCastle, keeping one selected certificate in Cert. Find, import, read and create calls set
 * Cert, and export, delete, verify and the expiry checks act on it, so a selecting call has to
 * come first. Each store call opens the store named by CertStore, under the current user or the
 * local machine as CertStoreType says, and closes it again before returning. Store, import,
 * export, create and verify calls catch their exceptions and instead set LastErrorCode and
 * LastError and raise OnError, which, like the list events, may be posted to a captured
 * synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
namespace TcpWorks;
/// <summary>
/// Carries a TcpErrorCodes value, a message and the causing exception, if any, to OnError handlers.
/// </summary>
public class TcpErrorEventArgs : EventArgs
{
    public int ErrorCode { get; }
    public string Description { get; }
    public Exception? Exception { get; }
    public TcpErrorEventArgs(int errorCode, string description, Exception? exception = null)
    {
        ErrorCode = errorCode;
        Description = description;
        Exception = exception;
    }
}
/// <summary>
/// Copies one certificate's fields when OnCertList is raised, so handlers can read them even after
/// the store is closed; Certificate is the enumerated object itself, and CertEncoded is its DER
/// encoding.
/// </summary>
public class CertListEventArgs : EventArgs
{
    public string Subject { get; }
    public string Issuer { get; }
    public string Thumbprint { get; }
    public string SerialNumber { get; }
    public DateTime EffectiveDate { get; }
    public DateTime ExpirationDate { get; }
    public bool HasPrivateKey { get; }
    public byte[] CertEncoded { get; }
    public X509Certificate2 Certificate { get; }
    public CertListEventArgs(X509Certificate2 cert)
    {
        Certificate = cert;
        Subject = cert.Subject;
        Issuer = cert.Issuer;
        Thumbprint = cert.Thumbprint;
        SerialNumber = cert.SerialNumber;
        EffectiveDate = cert.NotBefore;
        ExpirationDate = cert.NotAfter;
        HasPrivateKey = cert.HasPrivateKey;
        CertEncoded = cert.RawData;
    }
}
/// <summary>
/// Carries one store name from ListCertificateStores.
/// </summary>
public class StoreListEventArgs : EventArgs
{
    public string StoreName { get; }
    public StoreListEventArgs(string storeName)
    {
        StoreName = storeName;
    }
}
/// <summary>
/// Plain data copy of a certificate's fields. TcpCertMgr.CertInfo builds a new instance on every
/// read, so changing it has no effect on the certificate.
/// </summary>
public class CertInfo
{
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public DateTime EffectiveDate { get; set; }
    public DateTime ExpirationDate { get; set; }
    public bool HasPrivateKey { get; set; }
    public string PublicKeyAlgorithm { get; set; } = string.Empty;
    public int KeyLength { get; set; }
    /// <summary>
    /// PublicKeyAlgorithm falls back to "Unknown" when the key's OID has no friendly name, and
    /// KeyLength falls back to 0 when the legacy accessor returns no key.
    /// </summary>
    public static CertInfo FromCertificate(X509Certificate2 cert)
    {
        return new CertInfo
        {
            Subject = cert.Subject,
            Issuer = cert.Issuer,
            Thumbprint = cert.Thumbprint,
            SerialNumber = cert.SerialNumber,
            EffectiveDate = cert.NotBefore,
            ExpirationDate = cert.NotAfter,
            HasPrivateKey = cert.HasPrivateKey,
            PublicKeyAlgorithm = cert.PublicKey.Oid.FriendlyName ?? "Unknown",
            // The legacy Key accessor decodes only RSA and DSA keys; an elliptic-curve key's size
            // is the bit length of its curve's order.
            KeyLength = cert.PublicKey.Oid.Value == "1.2.840.10045.2.1"
                ? ((ECPublicKeyParameters)DotNetUtilities.FromX509Certificate(cert).GetPublicKey()).Parameters.N.BitLength
                : cert.PublicKey.Key?.KeySize ?? 0
        };
    }
}
public class TcpCertMgr : ITcpComponent, IDisposable
{
    private bool _disposed;
    private readonly SynchronizationContext? _syncContext;
    /// <summary>
    /// Holds every non-empty value passed to Config, including names it does not recognise, so that
    /// Config can return them later. Keys are case-insensitive.
    /// </summary>
    private readonly Dictionary<string, string> _configSettings = new(StringComparer.OrdinalIgnoreCase);
    public CertMgrStoreType CertStoreType { get; set; }
    /// <summary>
    /// "MY" is the personal certificate store, and the name Reset restores.
    /// </summary>
    public string CertStore { get; set; } = "MY";
    public X509Certificate2? Cert { get; private set; }
    public string CertStorePassword { get; set; } = string.Empty;
    /// <summary>
    /// Recomputed on each access from the selected certificate; null while nothing is selected.
    /// </summary>
    public CertInfo? CertInfo => Cert is not null ? TcpWorks.CertInfo.FromCertificate(Cert) : null;
    public CertExportFormat ExportFormat { get; set; }
    public bool ExportPrivateKey { get; set; } = true;
    /// <summary>
    /// Result of the last successful ExportCertificate. It is set even when the bytes are also
    /// written to a file, and it keeps its old value when an export fails.
    /// </summary>
    public byte[] ExportedCert { get; private set; } = Array.Empty<byte>();
    public int CertValidityDays { get; set; } = 365;
    public int CertKeyLength { get; set; } = 2048;
    public string LastError { get; private set; } = string.Empty;
    public int LastErrorCode { get; private set; }
    public event EventHandler<TcpErrorEventArgs>? OnError;
    /// <summary>
    /// An empty or null value makes this a read: it returns the stored string, or empty if the name
    /// was never set. A non-empty value is stored, returned, and for the two known names parsed
    /// into the property. Example: Config("certkeylength", "4096") sets CertKeyLength to 4096, and
    /// Config("CertKeyLength", "") then returns "4096". A value that is not an integer is still
    /// stored and returned but leaves the property unchanged.
    /// </summary>
    public string Config(string setting, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return _configSettings.TryGetValue(setting, out var currentValue) ? currentValue : string.Empty;
        }
        _configSettings[setting] = value;

        // Upper-casing lets any spelling of a known name match, in line with the case-insensitive
        // dictionary.
        switch (setting.ToUpperInvariant())
        {
            case "CERTVALIDITYDAYS":
                if (int.TryParse(value, out var validityDays))
                    CertValidityDays = validityDays;
                break;
            case "CERTKEYLENGTH":
                if (int.TryParse(value, out var keyLength))
                    CertKeyLength = keyLength;
                break;
        }

        return value;
    }
    /// <summary>
    /// Restores the defaults of every public setting and clears the selection and the last error.
    /// _configSettings is left as it is, so Config still returns values set earlier.
    /// </summary>
    public void Reset()
    {
        CertStore = "MY";
        CertStoreType = CertMgrStoreType.User;
        CertStorePassword = string.Empty;
        Cert = null;
        ExportFormat = CertExportFormat.PFX;
        ExportPrivateKey = true;
        ExportedCert = Array.Empty<byte>();
        CertValidityDays = 365;
        CertKeyLength = 2048;
        LastErrorCode = 0;
        LastError = string.Empty;
    }
    public event EventHandler<CertListEventArgs>? OnCertList;
    public event EventHandler<StoreListEventArgs>? OnStoreList;
    public TcpCertMgr()
    {
        // Captured once here, so events are marshalled to the context current when the component
        // was built, unless TcpSettings supplies one.
        _syncContext = TcpSettings.SynchronizationContext ?? SynchronizationContext.Current;
    }
    /// <summary>
    /// Raises OnCertList once for each certificate in the configured store. When events are
    /// marshalled they are posted, so handlers may run after this method has returned.
    /// </summary>
    public void ListStoreCertificates()
    {
        ThrowIfDisposed();
        try
        {
            // Any CertStoreType other than Machine maps to the current user's stores.
            var location = CertStoreType == CertMgrStoreType.Machine
                ? StoreLocation.LocalMachine
                : StoreLocation.CurrentUser;

            using var store = new X509Store(CertStore, location);
            store.Open(OpenFlags.ReadOnly);

            foreach (var cert in store.Certificates)
            {
                FireEvent(OnCertList, new CertListEventArgs(cert));
            }
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertStoreError, $"Failed to list certificates: {ex.Message}", ex);
        }
    }
    /// <summary>
    /// Raises OnStoreList for a fixed list of seven common store names. No store is opened, so the
    /// names are reported whether or not those stores exist.
    /// </summary>
    public void ListCertificateStores()
    {
        ThrowIfDisposed();
        var storeNames = new[] { "MY", "ROOT", "CA", "Trust", "TrustedPeople", "TrustedPublisher", "Disallowed" };

        foreach (var storeName in storeNames)
        {
            FireEvent(OnStoreList, new StoreListEventArgs(storeName));
        }
    }
    /// <summary>
    /// Returns every certificate in the configured store without changing Cert. After a failure the
    /// list is empty or partial, and the error is recorded.
    /// </summary>
    public List<X509Certificate2> GetCertificates()
    {
        ThrowIfDisposed();
        var certs = new List<X509Certificate2>();

        try
        {
            var location = CertStoreType == CertMgrStoreType.Machine
                ? StoreLocation.LocalMachine
                : StoreLocation.CurrentUser;

            using var store = new X509Store(CertStore, location);
            store.Open(OpenFlags.ReadOnly);

            foreach (var cert in store.Certificates)
            {
                certs.Add(cert);
            }
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertStoreError, $"Failed to get certificates: {ex.Message}", ex);
        }

        return certs;
    }
    /// <summary>
    /// Passing false for validOnly lets expired and untrusted certificates match too. The first
    /// match becomes Cert. When nothing matches it returns null without recording an error, and
    /// only an exception records CertNotFound.
    /// </summary>
    public X509Certificate2? FindCertificate(string thumbprint)
    {
        ThrowIfDisposed();
        try
        {
            var location = CertStoreType == CertMgrStoreType.Machine
                ? StoreLocation.LocalMachine
                : StoreLocation.CurrentUser;

            using var store = new X509Store(CertStore, location);
            store.Open(OpenFlags.ReadOnly);

            var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            if (found.Count > 0)
            {
                Cert = found[0];
                return Cert;
            }
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertNotFound, $"Failed to find certificate: {ex.Message}", ex);
        }

        return null;
    }
    /// <summary>
    /// Returns every certificate that X509FindType.FindBySubjectName matches and selects the first
    /// one. With no match the list is empty and Cert keeps its previous value.
    /// </summary>
    public List<X509Certificate2> FindBySubject(string subject)
    {
        ThrowIfDisposed();
        var certs = new List<X509Certificate2>();

        try
        {
            var location = CertStoreType == CertMgrStoreType.Machine
                ? StoreLocation.LocalMachine
                : StoreLocation.CurrentUser;

            using var store = new X509Store(CertStore, location);
            store.Open(OpenFlags.ReadOnly);

            var found = store.Certificates.Find(X509FindType.FindBySubjectName, subject, false);
            foreach (var cert in found)
            {
                certs.Add(cert);
            }

            if (found.Count > 0)
                Cert = found[0];
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertNotFound, $"Failed to find by subject: {ex.Message}", ex);
        }

        return certs;
    }
    /// <summary>
    /// Same as FindBySubject, but matches on the subject distinguished name through
    /// X509FindType.FindBySubjectDistinguishedName.
    /// </summary>
    public List<X509Certificate2> FindBySubjectDN(string subjectDN)
    {
        ThrowIfDisposed();
        var certs = new List<X509Certificate2>();

        try
        {
            var location = CertStoreType == CertMgrStoreType.Machine
                ? StoreLocation.LocalMachine
                : StoreLocation.CurrentUser;

            using var store = new X509Store(CertStore, location);
            store.Open(OpenFlags.ReadOnly);

            var found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectDN, false);
            foreach (var cert in found)
            {
                certs.Add(cert);
            }

            if (found.Count > 0)
                Cert = found[0];
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertNotFound, $"Failed to find by subject DN: {ex.Message}", ex);
        }

        return certs;
    }
    /// <summary>
    /// Exportable lets a later PFX export include the private key, and PersistKeySet keeps the key
    /// in its key container rather than dropping it when the object is disposed. Cert is assigned
    /// only after the store add succeeds, so a failed import leaves the selection unchanged.
    /// </summary>
    public void ImportCertificate(string fileName, string password = "")
    {
        ThrowIfDisposed();
        try
        {
            var cert = new X509Certificate2(
                fileName,
                password,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
            );

            var location = CertStoreType == CertMgrStoreType.Machine
                ? StoreLocation.LocalMachine
                : StoreLocation.CurrentUser;

            using var store = new X509Store(CertStore, location);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);

            Cert = cert;
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertImportFailed, $"Failed to import certificate: {ex.Message}", ex);
        }
    }
    /// <summary>
    /// Same as the file overload, but loads the certificate from bytes in memory.
    /// </summary>
    public void ImportCertificate(byte[] data, string password = "")
    {
        ThrowIfDisposed();
        try
        {
            var cert = new X509Certificate2(
                data,
                password,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
            );

            var location = CertStoreType == CertMgrStoreType.Machine
                ? StoreLocation.LocalMachine
                : StoreLocation.CurrentUser;

            using var store = new X509Store(CertStore, location);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);

            Cert = cert;
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertImportFailed, $"Failed to import certificate: {ex.Message}", ex);
        }
    }
    /// <summary>
    /// Builds bytes from Cert in the format ExportFormat names, stores them in ExportedCert, and
    /// writes them to fileName when one is given. With no selection it records
    /// NoCertificateSelected and exports nothing.
    /// </summary>
    public void ExportCertificate(string fileName = "", string password = "")
    {
        ThrowIfDisposed();
        if (Cert is null)
        {
            SetError(TcpErrorCodes.NoCertificateSelected, "No certificate selected", null);
            return;
        }

        try
        {
            byte[] exportedData;

            switch (ExportFormat)
            {
                case CertExportFormat.PFX:
                    // Falls back to plain DER when the key is not wanted or Cert has none, so the
                    // output then holds no key and the password goes unused. Example:
                    // ExportPrivateKey true but HasPrivateKey false gives DER bytes.
                    exportedData = ExportPrivateKey && Cert.HasPrivateKey
                        ? Cert.Export(X509ContentType.Pfx, password)
                        : Cert.Export(X509ContentType.Cert);
                    break;
                case CertExportFormat.DER:
                    exportedData = Cert.Export(X509ContentType.Cert);
                    break;
                case CertExportFormat.PEM:
                    exportedData = ExportAsPem(Cert, ExportPrivateKey, password);
                    break;
                case CertExportFormat.Base64:
                    // One unbroken base64 line of the DER bytes, with no PEM header or footer.
                    var base64 = Convert.ToBase64String(Cert.RawData);
                    exportedData = System.Text.Encoding.ASCII.GetBytes(base64);
                    break;
                default:
                    // Any other ExportFormat value gets the raw DER bytes.
                    exportedData = Cert.RawData;
                    break;
            }

            ExportedCert = exportedData;

            if (!string.IsNullOrEmpty(fileName))
            {
                System.IO.File.WriteAllBytes(fileName, exportedData);
            }
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertExportFailed, $"Failed to export certificate: {ex.Message}", ex);
        }
    }
    /// <summary>
    /// Produces a single CERTIFICATE block holding the certificate's DER bytes in base64, as ASCII.
    /// </summary>
    private static byte[] ExportAsPem(X509Certificate2 cert, bool includePrivateKey, string password)
    {
        // Export as PEM (base64 encoded with headers)
        var sb = new System.Text.StringBuilder();

        // Certificate
        sb.AppendLine("-----BEGIN CERTIFICATE-----");
        // InsertLineBreaks wraps the base64 text every 76 characters.
        sb.AppendLine(Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks));
        sb.AppendLine("-----END CERTIFICATE-----");

        return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
    }
    /// <summary>
    /// Selects a certificate from a file without adding it to any store. Unlike ImportCertificate
    /// it passes no key storage flags. A failure records InvalidCertificate and leaves Cert
    /// unchanged.
    /// </summary>
    public void ReadCertificate(string fileName, string password = "")
    {
        ThrowIfDisposed();
        try
        {
            Cert = new X509Certificate2(fileName, password);
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.InvalidCertificate, $"Failed to read certificate: {ex.Message}", ex);
        }
    }
    /// <summary>
    /// Exports in the current ExportFormat with an empty password.
    /// </summary>
    public void SaveCertificate(string fileName)
    {
        ExportCertificate(fileName);
    }
    /// <summary>
    /// Creates a self-signed certificate for the distinguished name subject (such as "CN=host")
    /// with an RSA key of CertKeyLength bits, valid from now for CertValidityDays days, and selects
    /// it as Cert with its private key, exportable. It is not added to any store.
    /// </summary>
    public void CreateCertificate(string subject, int serialNumber = 1)
    {
        ThrowIfDisposed();
        try
        {
            // The framework's CertificateRequest is missing on Mono, so BouncyCastle builds the
            // certificate and hands it over as a PKCS#12 blob.
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            // CertKeyLength is passed as the RSA modulus size in bits, so a value the generator
            // rejects ends up as CertCreateFailed.
            keyGenerator.Init(new KeyGenerationParameters(random, CertKeyLength));
            var keyPair = keyGenerator.GenerateKeyPair();

            var name = new X509Name(true, subject);
            var generator = new X509V3CertificateGenerator();
            // The serial number comes straight from the int, so certificates created with the
            // default argument all get serial 1.
            generator.SetSerialNumber(BigInteger.ValueOf(serialNumber));
            // Issuer and subject are the same name, and the certificate is signed with its own
            // private key, which makes it self-signed.
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // Both bounds use UTC now, so with CertValidityDays = 365 the certificate expires 365
            // days after creation.
            generator.SetNotBefore(DateTime.UtcNow);
            generator.SetNotAfter(DateTime.UtcNow.AddDays(CertValidityDays));
            generator.SetPublicKey(keyPair.Public);
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

            var pkcs12 = new Pkcs12StoreBuilder().Build();
            // The key and certificate go under one alias, so the X509Certificate2 built from the
            // blob carries its private key.
            pkcs12.SetKeyEntry("cert", new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
            using var blob = new System.IO.MemoryStream();
            // This password only protects the blob in memory, and it must match the literal the
            // X509Certificate2 constructor below is given.
            pkcs12.Save(blob, "TcpWorks".ToCharArray(), random);

            // Uses the same key flags as ImportCertificate, so the new key can be exported as PFX.
            Cert = new X509Certificate2(blob.ToArray(), "TcpWorks",
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertCreateFailed, $"Failed to create certificate: {ex.Message}", ex);
        }
    }
    /// <summary>
    /// Stores validityDays in CertValidityDays, then creates the certificate with serial number 1.
    /// </summary>
    public void GenerateCertificate(string subject, int validityDays = 365)
    {
        CertValidityDays = validityDays;
        CreateCertificate(subject);
    }
    /// <summary>
    /// Removes Cert from the store that CertStore and CertStoreType name now, which need not be the
    /// store it was found in, and then clears the selection. With no selection it records
    /// NoCertificateSelected.
    /// </summary>
    public void DeleteCertificate()
    {
        ThrowIfDisposed();
        if (Cert is null)
        {
            SetError(TcpErrorCodes.NoCertificateSelected, "No certificate selected", null);
            return;
        }

        try
        {
            var location = CertStoreType == CertMgrStoreType.Machine
                ? StoreLocation.LocalMachine
                : StoreLocation.CurrentUser;

            using var store = new X509Store(CertStore, location);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(Cert);

            Cert = null;
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertDeleteFailed, $"Failed to delete certificate: {ex.Message}", ex);
        }
    }
    /// <summary>
    /// Goes through FindCertificate, so a match first becomes Cert and is then removed. When
    /// nothing matches, nothing changes and no error is recorded.
    /// </summary>
    public void DeleteCertificate(string thumbprint)
    {
        var cert = FindCertificate(thumbprint);
        if (cert is not null)
        {
            DeleteCertificate();
        }
    }
    /// <summary>
    /// Returns the result of building the chain. A chain that fails to build returns false without
    /// recording an error; only an exception records CertVerificationFailed.
    /// </summary>
    public bool VerifyCertificate()
    {
        ThrowIfDisposed();
        if (Cert is null)
        {
            SetError(TcpErrorCodes.NoCertificateSelected, "No certificate selected", null);
            return false;
        }
        try
        {
            using var chain = new X509Chain();
            // Revocation is checked and the root must be trusted, so a self-signed certificate
            // passes only once it is in a trusted root store.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            // NoFlag makes every chain error count; none is ignored.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            return chain.Build(Cert);
        }
        catch (Exception ex)
        {
            SetError(TcpErrorCodes.CertVerificationFailed, $"Certificate verification failed: {ex.Message}", ex);
            return false;
        }
    }
    /// <summary>
    /// No selection counts as expired. The check compares local now against NotAfter, which
    /// X509Certificate2 reports in local time.
    /// </summary>
    public bool IsExpired()
    {
        if (Cert is null)
            return true;
        return DateTime.Now > Cert.NotAfter;
    }
    /// <summary>
    /// Both bounds are inclusive. No selection counts as not valid.
    /// </summary>
    public bool IsValid()
    {
        if (Cert is null)
            return false;
        var now = DateTime.Now;
        return now >= Cert.NotBefore && now <= Cert.NotAfter;
    }
    /// <summary>
    /// The cast truncates toward zero: 36 hours left gives 1, and 1.5 days past expiry gives -1. No
    /// selection gives 0.
    /// </summary>
    public int DaysUntilExpiration()
    {
        if (Cert is null)
            return 0;
        return (int)(Cert.NotAfter - DateTime.Now).TotalDays;
    }
    /// <summary>
    /// Records the error before raising OnError, so handlers can read LastError and LastErrorCode.
    /// </summary>
    private void SetError(int code, string message, Exception? ex = null)
    {
        LastErrorCode = code;
        LastError = message;
        FireEvent(OnError, new TcpErrorEventArgs(code, message, ex));
    }
    /// <summary>
    /// When marshalling is on and a context was captured, Post queues the handler and returns at
    /// once. Otherwise the handler runs synchronously on the calling thread.
    /// </summary>
    private void FireEvent<T>(EventHandler<T>? handler, T args) where T : EventArgs
    {
        if (handler is null) return;

        if (TcpSettings.MarshalEventsToUIThread && _syncContext is not null)
        {
            _syncContext.Post(_ => handler(this, args), null);
        }
        else
        {
            handler(this, args);
        }
    }
    /// <summary>
    /// Guards the public operations that call it after Dispose.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(GetType().FullName);
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Disposes the selected certificate only when called from Dispose(); calling it more than once
    /// does nothing further.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;
        if (disposing)
        {
            Cert?.Dispose();
        }
        _disposed = true;
    }
}
