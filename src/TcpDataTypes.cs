/*
 * Option enums for the TCP components. Every value is given explicitly and some enums skip numbers
 * (HttpAuthSchemes, CertStoreTypes' neighbour CertMgrStoreType), so a cast from an int in a gap,
 * such as 2 to HttpAuthSchemes, yields an unnamed value rather than an error.
 */
using System.Security.Cryptography.X509Certificates;

namespace TcpWorks
{
    // ============================================================
    //                  ENUMERATIONS
    // ============================================================

    public enum HttpAuthSchemes { Basic = 0, Digest = 1, None = 3, OAuth = 6 }
    public enum HttpFollowRedirects { Never = 0, Always = 1, SameScheme = 2 }

    public enum CertExportFormat { PFX = 0, PEM = 1, DER = 2, Base64 = 3 }
    public enum FirewallTypes { None = 0, TunnelProxy = 1, Socks4 = 2, Socks5 = 3, Socks4A = 4, Socks5Hostname = 5 }

    public enum CertStoreTypes
    {
        User = 0, Machine = 1, PFXFile = 2, PFXBlob = 3, PEMFile = 4,
        PublicKeyFile = 5, PublicKeyBlob = 6, PrivateKeyFile = 7, PrivateKeyBlob = 8
    }

    public enum CertMgrStoreType { User = 0, Machine = 1, PFXFile = 2, PEMFile = 6, Auto = 99 }
}
