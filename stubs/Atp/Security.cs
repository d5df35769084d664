// Replacement for the Atp FTP component (namespaces Atp.Security and Atp.Security.Certificates),
// built on FluentFTP: only the members that the console client uses.
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Atp.Security.Certificates;

namespace Atp.Security
{
    public enum SecurityMode
    {
        Unsecured,
        ExplicitFtpsSecurity,
        ImplicitFtpsSecurity
    }

    /// <summary>
    /// Raised once per connection for a server certificate that .NET's validation finds problems
    /// with. Accept takes it for this connection; AddToTrustedRoot also adds it to the current
    /// user's trusted root store.
    /// </summary>
    public class CertificateReceivedEventArgs : EventArgs
    {
        internal CertificateReceivedEventArgs(X509Certificate2 certificate, SslPolicyErrors errors, X509Chain chain)
        {
            ServerCertificate = certificate;

            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                Status |= CertificateVerificationStatus.HostNameMismatch;

            if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                Status |= CertificateVerificationStatus.GeneralError;
                ErrorCode = (int)errors;
            }

            foreach (X509ChainStatus chainStatus in chain.ChainStatus)
            {
                switch (chainStatus.Status)
                {
                    case X509ChainStatusFlags.NotTimeValid:
                    case X509ChainStatusFlags.NotTimeNested:
                        Status |= CertificateVerificationStatus.Expired;
                        break;

                    case X509ChainStatusFlags.Revoked:
                        Status |= CertificateVerificationStatus.Revoked;
                        break;

                    case X509ChainStatusFlags.UntrustedRoot:
                        Status |= CertificateVerificationStatus.UntrustedAuthority;
                        break;

                    case X509ChainStatusFlags.PartialChain:
                        Status |= CertificateVerificationStatus.SignerNotFound;
                        break;

                    case X509ChainStatusFlags.NotSignatureValid:
                    case X509ChainStatusFlags.InvalidExtension:
                    case X509ChainStatusFlags.InvalidBasicConstraints:
                        Status |= CertificateVerificationStatus.Malformed;
                        break;

                    case X509ChainStatusFlags.NoError:
                        break;

                    default:
                        Status |= CertificateVerificationStatus.GeneralError;
                        ErrorCode = (int)chainStatus.Status;
                        break;
                }
            }
        }

        public X509Certificate2 ServerCertificate { get; }
        public CertificateVerificationStatus Status { get; }
        public int ErrorCode { get; }
        public bool Accept { get; set; }
        public bool AddToTrustedRoot { get; set; }
    }

    /// <summary>
    /// Raised when a secured connection is set up; the Certificate chosen is sent to the server.
    /// </summary>
    public class CertificateRequiredEventArgs : EventArgs
    {
        public X509Certificate2 Certificate { get; set; }
    }
}

namespace Atp.Security.Certificates
{
    [Flags]
    public enum CertificateVerificationStatus
    {
        Expired = 0x1,
        Revoked = 0x2,
        UnknownAuthority = 0x4,
        UntrustedAuthority = 0x8,
        SignerNotFound = 0x10,
        Malformed = 0x20,
        HostNameMismatch = 0x40,
        GeneralError = 0x80
    }
}
