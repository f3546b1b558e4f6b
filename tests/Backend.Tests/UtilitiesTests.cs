/*
 * Checks that RijndaelImpl encryption and scrambling reverse cleanly, that bad constructor
 * arguments are refused, and that a failed IO_Result raises an S3Exception carrying the server's
 * text.
 */
using System;
using System.Net;
using Utilities;
using Xunit;

namespace Backend.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void EncryptedTextDecryptsToItself()
        {
            // A long input ending in a non-ASCII character tests length handling and text encoding
            // in one round trip.
            string text = new string('x', 1000) + " é";
            RijndaelImpl standard = new RijndaelImpl();
            RijndaelImpl own = new RijndaelImpl("secret", "pepper", RijndaelImpl.HashType.HT_SHA1, "0123456789abcdef", 256, 3);
            Assert.Equal(text, standard.Decrypt(standard.Encrypt(text)));
            Assert.Equal(text, own.Decrypt(own.Encrypt(text)));
            // Different settings must give different ciphertext for the same text.
            Assert.NotEqual(standard.Encrypt(text), own.Encrypt(text));
        }

        [Fact]
        public void BadInitializationVectorOrKeyLengthIsRefused()
        {
            // Each call breaks one argument: first a five-character vector, then a length of 100.
            Assert.Throws<ApplicationException>(() => new RijndaelImpl("p", "s", RijndaelImpl.HashType.HT_MD5, "short", 128, 1));
            Assert.Throws<ApplicationException>(() => new RijndaelImpl("p", "s", RijndaelImpl.HashType.HT_MD5, "0123456789abcdef", 100, 1));
        }

        [Fact]
        public void ScrambledTextUnscramblesToItself()
        {
            ushort[] scrambled = RijndaelImpl.Scramble("hello!");
            // The first value is the last character XORed with 129.
            Assert.Equal((ushort)('!' ^ 129), scrambled[0]);
            Assert.Equal("hello!", RijndaelImpl.Unscramble(scrambled));
        }

        [Fact]
        public void FailureThrowsWithTheServersTextAndASummary()
        {
            // A SUCCESS result must not throw.
            new IO_Result(IO_Result.IO_ResultState.SUCCESS, "body").TestFailure();
            IO_Result failure = new IO_Result(IO_Result.IO_ResultState.FAILURE, "bucket gone", new WebException("404"));
            S3Exception e = Assert.Throws<S3Exception>(() => failure.TestFailure());
            Assert.Equal("bucket gone", e.Message);
            Assert.Contains("Failure", e.ToString(true));
            // ToString(true) gives a summary without the server's text, while ToString(false)
            // includes it.
            Assert.DoesNotContain("bucket gone", e.ToString(true));
            Assert.Contains("bucket gone", e.ToString(false));
        }
    }
}
