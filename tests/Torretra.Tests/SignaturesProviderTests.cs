/*
 * Signs sample texts with the type-1 signer and checks the form of each result rather than fixed
 * values. It then checks that a failed signature sets Error and that type 2 has no signer.
 */
namespace Torretra.Tests
{
    using System;

    using Torretra.Helpers.Signatures;
    using Torretra.Helpers.Signatures.Interfaces;
    using Xunit;

    public class SignaturesProviderTests
    {
        private static IBaseSignaturesObject Sign(string text)
        {
            IBaseSignaturesObject signer = new SignaturesProvider(1).GetSignatureOblect();
            Assert.True(signer.CreateSignature(text), signer.Error);
            return signer;
        }

        [Fact]
        public void EachTextGetsItsOwnSignature()
        {
            IBaseSignaturesObject first = Sign("2026-12-13;2026-12-13T10:00:00;FT A/1;12.30;");
            // The second text ends with the first signature, so the two are chained.
            IBaseSignaturesObject second = Sign("2026-12-13;2026-12-13T10:05:00;FT A/2;7.00;" + first.Signature);

            Assert.NotEqual(first.Signature, second.Signature);
            foreach (IBaseSignaturesObject signer in new[] { first, second })
            {
                string signature = signer.Signature;
                // 128 bytes are 43 Base64 groups of four characters, 172 in all, and the last
                // group ends with one '='.
                Assert.Equal(128, Convert.FromBase64String(signature).Length);
                Assert.Equal(172, signature.Length);
                // PrintChars is characters 0, 10, 20 and 30 of the signature, in that order.
                Assert.Equal(new string(new[] { signature[0], signature[10], signature[20], signature[30] }), signer.PrintChars);
                Assert.StartsWith(signer.PrintChars, signer.PrintText);
                Assert.NotEmpty(signer.KeyVersion);
            }
        }

        [Fact]
        public void AFailureOfTheLibraryIsReported()
        {
            IBaseSignaturesObject signer = new SignaturesProvider(1).GetSignatureOblect();
            Assert.False(signer.CreateSignature(string.Empty));
            Assert.NotEmpty(signer.Error);
            // After a failure Signature is empty, not null.
            Assert.Empty(signer.Signature);
        }

        [Fact]
        public void OnlyTypeOneHasASigner()
        {
            Assert.Null(new SignaturesProvider(2).GetSignatureOblect());
        }
    }
}
