/*
 * Exposes a certificate's host, plus its hash and public key as bytes and as strings.
 */
namespace ElvaDex.Mobile.Patient.Cores {
    public interface ICertificate {
        string Host { get; }
        byte[] Hash { get; }
        string HashString { get; }
        byte[] PublicKey { get; }
        string PublicKeyString { get; }
    }
}
