using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace TcpWorks;

/// <summary>
/// Event args for data received events
/// </summary>
public class TcpDataEventArgs : EventArgs
{
    /// <summary>
    /// The raw data as bytes
    /// </summary>
    public byte[] Data { get; }
    
    /// <summary>
    /// Convenience property - data as a string using the given encoding (UTF-8 by default)
    /// </summary>
    public string Text { get; }
    
    /// <summary>
    /// True if the data ended with a line-end delimiter
    /// </summary>
    public bool EOL { get; }
    
    public TcpDataEventArgs(byte[] data, bool eol = true) : this(data, Encoding.UTF8, eol) { }
    
    public TcpDataEventArgs(byte[] data, Encoding encoding, bool eol = true)
    {
        Data = data;
        // The whole buffer is decoded at once, so a multi-byte character split across two receives
        // decodes as replacement characters.
        Text = encoding.GetString(data);
        EOL = eol;
    }
}

/// <summary>
/// Event args for server certificate checks - allows the client to decide whether to accept the server certificate
/// </summary>
public class TcpSSLServerAuthEventArgs : EventArgs
{
    /// <summary>
    /// The certificate encoded in Base64
    /// </summary>
    public string CertEncoded { get; }
    
    /// <summary>
    /// The certificate subject (distinguished name)
    /// </summary>
    public string CertSubject { get; }
    
    /// <summary>
    /// The certificate issuer
    /// </summary>
    public string CertIssuer { get; }
    
    /// <summary>
    /// Status of the certificate ("OK" when there are no policy errors)
    /// </summary>
    public string Status { get; }
    
    /// <summary>
    /// Set to true to accept the certificate, false to reject
    /// </summary>
    public bool Accept { get; set; }
    
    /// <summary>
    /// The actual certificate object (for detailed inspection)
    /// </summary>
    public X509Certificate Certificate { get; }
    
    /// <summary>
    /// The certificate chain
    /// </summary>
    public X509Chain Chain { get; }
    
    /// <summary>
    /// The SSL policy errors
    /// </summary>
    public SslPolicyErrors SslPolicyErrors { get; }
    
    public TcpSSLServerAuthEventArgs(X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        Certificate = certificate;
        Chain = chain;
        SslPolicyErrors = errors;
        // A null certificate gives empty text fields rather than throwing.
        CertEncoded = certificate != null ? Convert.ToBase64String(certificate.GetRawCertData()) : string.Empty;
        CertSubject = certificate?.Subject ?? string.Empty;
        CertIssuer = certificate?.Issuer ?? string.Empty;
        // Flag combinations appear as the enum's comma-separated names, for example
        // "RemoteCertificateNameMismatch, RemoteCertificateChainErrors".
        Status = errors == SslPolicyErrors.None ? "OK" : errors.ToString();
        // Defaults to accepting only error-free certificates; handlers may set Accept to override
        // either way.
        Accept = errors == SslPolicyErrors.None;
    }
}
