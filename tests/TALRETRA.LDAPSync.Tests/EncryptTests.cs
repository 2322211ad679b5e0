/*
 * Encrypts a value with the openssl command line, using the same cipher, PBKDF2 rounds and digest
 * that DecryptString assumes, and decrypts it again, so openssl must be on the path. The non-ASCII
 * character checks the UTF-8 decoding.
 */
using System.Diagnostics;
using TALRETRA.LDAPSync.Helpers;
using Xunit;

namespace TALRETRA.LDAPSync.Tests
{
    public class EncryptTests
    {
        [Fact]
        public void DecryptsASettingThatTheReadmesOpensslCommandWrote()
        {
            var openssl = Process.Start(new ProcessStartInfo("openssl", "enc -aes-256-cbc -pbkdf2 -iter 10000 -md sha1 -a -A -pass pass:phrase")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            openssl.StandardInput.Write("s3cret pässword");
            // Closing stdin ends the input; without it, openssl keeps waiting and ReadToEnd hangs.
            openssl.StandardInput.Close();
            string cipherText = openssl.StandardOutput.ReadToEnd().Trim();
            openssl.WaitForExit();

            Assert.Equal("s3cret pässword", Encrypt.DecryptString(cipherText, "phrase"));
        }
    }
}
