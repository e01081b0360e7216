/*
 * These tests cover TcpCertMgr: creating self-signed RSA certificates, importing into and deleting
 * from the CurrentUser stores, exporting in each format, and the validity checks. Each test gets
 * its own manager, temp directory and random subject. The cleanup can therefore find and remove
 * this test's certificates from the MY and Root stores by subject name without touching others.
 * Failures are checked through LastErrorCode and a null Cert, never through exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace TcpWorks.Tests;

public class CertMgrTests : IDisposable
{
    /// <summary>
    /// All certificates made here use 1024-bit RSA keys, and CertInfo.KeyLength reports that length
    /// back.
    /// </summary>
    private readonly TcpCertMgr _mgr = new() { CertKeyLength = 1024 };
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tcpworks-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The random subject keeps FindBySubject and the store cleanup limited to certificates this
    /// test created.
    /// </summary>
    private readonly string _subject = "tcpworks-" + Guid.NewGuid().ToString("N");

    public CertMgrTests()
    {
        // This is a static setting on TcpSettings, so it is set again before every test.
        TcpSettings.MarshalEventsToUIThread = false;
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        // Removes whatever a failed test left in the CurrentUser stores.
        foreach (var name in new[] { "MY", "Root" })
        {
            using var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Matching is by subject name and does not include expired entries, so certificates a
            // test left behind are deleted too.
            foreach (var cert in store.Certificates.Find(X509FindType.FindBySubjectName, _subject, false))
                store.Remove(cert);
        }
        Directory.Delete(_dir, true);
        _mgr.Dispose();
    }

    [Fact]
    public void CreateCertificate_MakesSelfSignedCertificateWithKey()
    {
        _mgr.Config("CERTKEYLENGTH", "1024");
        _mgr.Config("CERTVALIDITYDAYS", "10");
        var dn = "CN=" + _subject + ", O=TW, C=DE";
        // The serial number 42 is expected back as the hex string "2A", and the subject doubles as
        // the issuer because the certificate is self-signed.
        _mgr.CreateCertificate(dn, 42);

        Assert.Equal(0, _mgr.LastErrorCode);
        var cert = _mgr.Cert!;
        Assert.Equal((dn, dn, "2A"), (cert.Subject, cert.Issuer, cert.SerialNumber));
        Assert.True(cert.HasPrivateKey);
        Assert.Equal(1024, _mgr.CertInfo!.KeyLength);
        Assert.Equal("sha256RSA", cert.SignatureAlgorithm.FriendlyName);
        // A validity of 10 days reads as 9 whole days left; likewise GenerateCertificate with 3
        // days gives 2.
        Assert.Equal(9, _mgr.DaysUntilExpiration());

        _mgr.GenerateCertificate("CN=" + _subject, 3);
        Assert.Equal(2, _mgr.DaysUntilExpiration());
    }

    [Fact]
    public void CreateCertificate_WithBadSubject_Fails()
    {
        _mgr.CreateCertificate("not a distinguished name");
        Assert.Equal(151, _mgr.LastErrorCode);
        Assert.Null(_mgr.Cert);
    }

    [Fact]
    public void Store_ImportListFindAndDelete()
    {
        _mgr.CreateCertificate("CN=" + _subject);
        var thumbprint = _mgr.Cert!.Thumbprint;
        _mgr.ExportCertificate(Path.Combine(_dir, "c.pfx"), "pw");

        // Importing the exported bytes with the same password puts the certificate into the
        // current store, where the list, get and find calls below must all see the same
        // thumbprint.
        _mgr.ImportCertificate(_mgr.ExportedCert, "pw");
        Assert.Equal(0, _mgr.LastErrorCode);
        var listed = new System.Collections.Generic.List<CertListEventArgs>();
        _mgr.OnCertList += (s, e) => listed.Add(e);
        _mgr.ListStoreCertificates();
        Assert.Contains(listed, e => e.Thumbprint == thumbprint);
        Assert.Contains(_mgr.GetCertificates(), c => c.Thumbprint == thumbprint);
        Assert.Equal(thumbprint, _mgr.FindBySubject(_subject).Single().Thumbprint);
        Assert.Equal(thumbprint, _mgr.FindBySubjectDN("CN=" + _subject).Single().Thumbprint);
        Assert.Equal(thumbprint, _mgr.FindCertificate(thumbprint)!.Thumbprint);

        // Without an argument, the certificate in Cert is removed and Cert is cleared; with a
        // thumbprint, that certificate is removed.
        _mgr.DeleteCertificate();
        Assert.Null(_mgr.Cert);
        Assert.Null(_mgr.FindCertificate(thumbprint));

        // Importing from the PFX file saved earlier also sets Cert again.
        _mgr.ImportCertificate(Path.Combine(_dir, "c.pfx"), "pw");
        Assert.Equal(thumbprint, _mgr.Cert!.Thumbprint);
        _mgr.DeleteCertificate(thumbprint);
        Assert.Empty(_mgr.FindBySubject(_subject));

        var stores = new System.Collections.Generic.List<string>();
        _mgr.OnStoreList += (s, e) => stores.Add(e.StoreName);
        _mgr.ListCertificateStores();
        Assert.Contains("MY", stores);
    }

    [Fact]
    public void Export_InEachFormat_AndReadBack()
    {
        _mgr.CreateCertificate("CN=" + _subject);
        var cert = _mgr.Cert!;

        // The key is not checked: Mono cannot read back the key of a PFX it wrote when an RSA
        // parameter starts with a zero byte (a few keys in a hundred).
        _mgr.ExportCertificate("", "pw");
        // The default export is not the bare certificate but a container that X509Certificate2
        // opens with "pw".
        Assert.NotEqual(cert.RawData, _mgr.ExportedCert);
        Assert.Equal(cert.Thumbprint, new X509Certificate2(_mgr.ExportedCert, "pw").Thumbprint);
        _mgr.ExportPrivateKey = false;
        // With ExportPrivateKey off, the export is exactly the DER bytes of the certificate.
        _mgr.ExportCertificate();
        Assert.Equal(cert.RawData, _mgr.ExportedCert);

        _mgr.ExportFormat = CertExportFormat.DER;
        _mgr.ExportCertificate();
        Assert.Equal(cert.RawData, _mgr.ExportedCert);

        _mgr.ExportFormat = CertExportFormat.Base64;
        _mgr.ExportCertificate();
        // Base64 export is the ASCII text of the DER bytes, with no PEM armour lines.
        Assert.Equal(Convert.ToBase64String(cert.RawData), Encoding.ASCII.GetString(_mgr.ExportedCert));

        _mgr.ExportFormat = CertExportFormat.PEM;
        var pem = Path.Combine(_dir, "c.pem");
        _mgr.SaveCertificate(pem);
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", File.ReadAllText(pem));

        _mgr.ReadCertificate(pem);
        Assert.Equal(cert.Thumbprint, _mgr.Cert!.Thumbprint);
        // A PEM file holds only the certificate, so reading it back gives the same thumbprint but
        // no private key.
        Assert.False(_mgr.Cert.HasPrivateKey);

        _mgr.ReadCertificate(Path.Combine(_dir, "missing.pfx"));
        // The two missing-file calls report different codes, 146 for reading and 149 for
        // importing.
        Assert.Equal(146, _mgr.LastErrorCode);
        _mgr.ImportCertificate(Path.Combine(_dir, "missing.pfx"));
        Assert.Equal(149, _mgr.LastErrorCode);
    }

    [Fact]
    public void Checks_OnValidExpiredAndMissingCertificate()
    {
        _mgr.CreateCertificate("CN=" + _subject);
        Assert.True(_mgr.IsValid());
        Assert.False(_mgr.IsExpired());
        // With the default validity, a fresh certificate reports 364 days left.
        Assert.Equal(364, _mgr.DaysUntilExpiration());
        Assert.Equal("CN=" + _subject, _mgr.CertInfo!.Subject);

        // A self-signed certificate verifies only once it is a trusted root.
        Assert.False(_mgr.VerifyCertificate());
        // Importing into the Root store makes the self-signed certificate its own trust anchor,
        // and DeleteCertificate then takes it out of that store again.
        _mgr.CertStore = "Root";
        _mgr.ImportCertificate(_mgr.Cert!.RawData);
        Assert.True(_mgr.VerifyCertificate());
        _mgr.DeleteCertificate();

        // The EC certificate is built with BouncyCastle and written as DER, so ReadCertificate
        // must handle a non-RSA key and report its 256-bit curve size.
        var keys = GeneratorUtilities.GetKeyPairGenerator("EC");
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 256));
        var keyPair = keys.GenerateKeyPair();
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
        generator.SetIssuerDN(new X509Name("CN=ec"));
        generator.SetSubjectDN(new X509Name("CN=ec"));
        generator.SetNotBefore(DateTime.UtcNow);
        generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
        generator.SetPublicKey(keyPair.Public);
        var ecFile = Path.Combine(_dir, "ec.cer");
        File.WriteAllBytes(ecFile, generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", keyPair.Private)).GetEncoded());
        _mgr.ReadCertificate(ecFile);
        Assert.Equal(256, _mgr.CertInfo!.KeyLength);

        // A negative validity makes a certificate that has already expired, so IsValid must be
        // false.
        _mgr.GenerateCertificate("CN=" + _subject, -2);
        Assert.True(_mgr.IsExpired());
        Assert.False(_mgr.IsValid());

        // After Reset there is no certificate, and both Verify and Delete fail with code 144.
        _mgr.Reset();
        Assert.False(_mgr.VerifyCertificate());
        Assert.Equal(144, _mgr.LastErrorCode);
        _mgr.Reset();
        _mgr.DeleteCertificate();
        Assert.Equal(144, _mgr.LastErrorCode);
        // With no certificate, IsExpired is true while IsValid is false, the day count is 0 and
        // CertInfo is null.
        Assert.True(_mgr.IsExpired());
        Assert.Equal((false, 0, null), (_mgr.IsValid(), _mgr.DaysUntilExpiration(), _mgr.CertInfo));
    }
}
