/*
 * Joins the arguments with single spaces, asks SignaturesProvider for its type-1 signer and calls
 * CreateSignature once. The exit code is 2 without arguments, 1 when signing fails (with Error on
 * standard error), and 0 once the fields are printed.
 */
using System;

namespace Torretra.Helpers.Signatures.Example
{
    /// <summary>
    /// Signs the text given on the command line and prints the four result fields, or the error.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Torretra.Helpers.Signatures.Example.exe <text to sign>");
                return 2;
            }

            // The tests show that type 1 gives a signer and type 2 gives null.
            Interfaces.IBaseSignaturesObject signer = new SignaturesProvider(1).GetSignatureOblect();

            if (!signer.CreateSignature(string.Join(" ", args)))
            {
                Console.Error.WriteLine("Error: " + signer.Error);
                return 1;
            }

            Console.WriteLine("Signature:  " + signer.Signature);
            Console.WriteLine("PrintChars: " + signer.PrintChars);
            Console.WriteLine("PrintText:  " + signer.PrintText);
            Console.WriteLine("KeyVersion: " + signer.KeyVersion);
            return 0;
        }
    }
}
