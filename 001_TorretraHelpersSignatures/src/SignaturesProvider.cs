/*
 * Picks a signing implementation from an integer type code and wraps a native library call that
 * signs a message. GetSignatureOblect maps type 1 to the nested class and returns null for any
 * other value, including the default 0. The nested class calls the native export, retries once on
 * a negative result, and copies the fixed-size output buffer into string fields. Its read-only
 * properties expose those fields, which stay empty until CreateSignature succeeds.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Torretra.Helpers.Signatures
{
    public class SignaturesProvider
    {
        /// <summary>
        /// Defaults to 0, which GetSignatureOblect does not map, so a provider built with the
        /// parameterless constructor returns null until SignatureType is set.
        /// </summary>
        private int signatureType = 0;

        public SignaturesProvider()
        {

        }

        public SignaturesProvider(int signatureType)
        {
            this.SignatureType = signatureType;
        }

        public int SignatureType
        {
            get { return signatureType; }
            set { signatureType = value; }
        }

        /// <summary>
        /// Builds a new instance on every call. For example, SignatureType 2 matches no case, so
        /// the method returns null.
        /// </summary>
        public Interfaces.IBaseSignaturesObject GetSignatureOblect()
        {
            Interfaces.IBaseSignaturesObject signatureObject = null;

            switch (SignatureType)
            {
                case 1:
                    signatureObject = new CSignaturePortugal();
                    break;
            }

            return signatureObject;

        }

        private class CSignaturePortugal : Interfaces.IBaseSignaturesObject
        {
            #region Constants


            #endregion

            #region Variables

            private string signature = string.Empty;
            private string printChars = string.Empty;
            private string printText = string.Empty;
            private string keyVersion = string.Empty;
            private string error = string.Empty;

            #endregion

            #region Structures

            /// <summary>
            /// Layout of the native output buffer: fields sit in declared order, with 172 signature
            /// bytes followed by 8, 64 and 8 ANSI characters. The DLL writes into it through the
            /// ref parameter, so these sizes must match what it expects.
            /// </summary>
            struct WNLegalPT_OUT
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 172)]
                public byte[] Signature;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
                public string PrintChars;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
                public string PrintText;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
                public string KeyVersion;
            }

            #endregion

            #region External Methods

            /// <summary>
            /// With Cdecl and ANSI marshalling, the message goes in as a null-terminated ANSI
            /// string, and a negative int result is treated as failure.
            /// </summary>
            [DllImport("WNLegalPT.dll", EntryPoint="WNLegalPTSignMsg", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
            [return: MarshalAs(UnmanagedType.I4)]
            private static extern int SignMsgLib([MarshalAs(UnmanagedType.LPStr)] string stringToSign, ref WNLegalPT_OUT Result);

            #endregion

            #region Public Methods

            public bool CreateSignature(string stringToSign)
            {
                // Stays true unless the catch block runs, because the negative-return path returns
                // false directly.
                bool retValue = true;
                
                //Create Buffer
                WNLegalPT_OUT Result = new WNLegalPT_OUT();

                // A negative return from both attempts, like a thrown exception (missing DLL, bad
                // entry point, marshalling failure), sets the error and makes this return false.
                try
                {
                    //Sign with library - first attempt
                    long Retorno = SignMsgLib(stringToSign, ref Result);

                    //Sign with library - second attempt
                    if (Retorno < 0)
                        Retorno = SignMsgLib(stringToSign, ref Result);

                    // For example, if both calls return -3, Error becomes "The signing library
                    // failed with code -3." and the signature fields keep their earlier values.
                    if (Retorno < 0)
                    {
                        error = "The signing library failed with code " + Retorno + ".";
                        return false;
                    }

                    #region Convert result

                    //Convert the signature to a ASCII string
                    // The whole 172-byte buffer is decoded, so any unused trailing bytes come
                    // through as NUL characters in the string. Non-ASCII bytes become '?'.
                    signature = new ASCIIEncoding().GetString(Result.Signature);
                    // ByValTStr strings are cut at the first NUL, so these fields hold only the
                    // text before any padding, unlike the signature.
                    printChars = Result.PrintChars;
                    printText = Result.PrintText;
                    keyVersion = Result.KeyVersion;

                    #endregion
                }
                catch (Exception e)
                {
                    error = e.Message;
                    retValue = false;
                }
                    
                return retValue;
            }

            #endregion

            #region Public Properties

            public string Signature
            {
                get { return signature; }
            }

            public string PrintChars
            {
                get { return printChars; }
            }

            public string PrintText
            {
                get { return printText; }
            }

            public string KeyVersion
            {
                get { return keyVersion; }
            }

            /// <summary>
            /// Set only on failure paths and not reset by a later successful call, so it can still
            /// describe an earlier failure.
            /// </summary>
            public string Error
            {
                get { return error; }
            }

            #endregion
        }
    }

   
}
