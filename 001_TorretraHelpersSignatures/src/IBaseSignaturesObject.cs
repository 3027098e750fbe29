namespace Torretra.Helpers.Signatures.Interfaces
{
    /// <summary>
    /// A signer handed out by SignaturesProvider. CreateSignature fills the four result fields, or
    /// sets Error and returns false.
    /// </summary>
    public interface IBaseSignaturesObject
    {
        bool CreateSignature(string stringToSign);

        string Signature { get; }

        string PrintChars { get; }

        string PrintText { get; }

        string KeyVersion { get; }

        string Error { get; }
    }
}
