// Stand-in for the bidding framework's types, which the client that loads the wrapper supplies:
// the exceptions the wrapper throws and the interface it implements, with only the members it uses.
using System;

namespace jp.or.telredor.ebidfw.common.exception
{
    public class EbEncryptionDeviceException : Exception
    {
        public EbEncryptionDeviceException(string message) : base(message) { }
        public EbEncryptionDeviceException(string message, Exception cause) : base(message, cause) { }
    }

    public class EbEncryptionLoginFailedException : Exception
    {
        public EbEncryptionLoginFailedException(string message) : base(message) { }
        public EbEncryptionLoginFailedException(string message, Exception cause) : base(message, cause) { }
    }

    public class EbEncryptionCRLException : Exception
    {
        public EbEncryptionCRLException(string message) : base(message) { }
    }

    public class EbCertificateIOException : Exception
    {
        public EbCertificateIOException(string message) : base(message) { }
        public EbCertificateIOException(Exception cause) : base(cause.Message, cause) { }
    }

    public class CertificateException : Exception
    {
        public CertificateException(string message) : base(message) { }
        public CertificateException(Exception cause) : base(cause.Message, cause) { }
        public CertificateException(string message, Exception cause) : base(message, cause) { }
    }

    public class CertificateExpiredException : Exception
    {
        public CertificateExpiredException(string message) : base(message) { }
        public CertificateExpiredException(Exception cause) : base(cause.Message, cause) { }
    }

    public class CertificateNotYetValidException : Exception
    {
        public CertificateNotYetValidException(string message) : base(message) { }
        public CertificateNotYetValidException(Exception cause) : base(cause.Message, cause) { }
    }

    public class CRLException : Exception
    {
        public CRLException(string message) : base(message) { }
        public CRLException(Exception cause) : base(cause.Message, cause) { }
    }

    public class SignatureException : Exception
    {
        public SignatureException(string message) : base(message) { }
        public SignatureException(Exception cause) : base(cause.Message, cause) { }
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException() { }
    }

    public class NoSuchAlgorithmException : Exception
    {
        public NoSuchAlgorithmException(string message) : base(message) { }
        public NoSuchAlgorithmException(Exception cause) : base(cause.Message, cause) { }
    }
}

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>The calls the bidding client makes on its encryption engine.</summary>
    public interface EbEncryptionUtils
    {
        byte[] Encrypt(byte[] argDataBytes, byte[] argKey, string argAlgorithm);
        byte[] Encrypt(byte[] argDataBytes, byte[] argKey, byte[] argIv, string argAlgorithm);
        byte[] Decrypt(byte[] argEncryptedBytes, byte[] argKey, string argAlgorithm);
        byte[] Decrypt(byte[] argEncryptedBytes, byte[] argKey, byte[] argIv, string argAlgorithm);
        byte[] GetDigest(byte[] argDataBytes, string argAlgorithm);
        byte[] Sign(byte[] argData, string argPin, int argSlot, string argAlgorithm);
        byte[] GetSymmetricKey(string argAlgorithm);
        byte[] GetSymmetricKey(string argAlgorithm, int argKeySize);
        byte[] GetCertificate(string argPin, int argSlot);
        bool VerifyCert(byte[] argCert, string argUrlPoint);
        int GetVersion();
    }
}
