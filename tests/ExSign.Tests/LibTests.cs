/*
 * Checks two helpers that need no install folder: CryptoHelper round-tripping text under a salt,
 * and Logging writing one CSV line per call.
 */
using System;
using System.IO;
using ExSignLib;
using Xunit;

namespace ExSign.Tests
{
    public class LibTests
    {
        [Fact]
        public void CryptoHelperDecryptsWithTheSameSaltOnly()
        {
            string cipher = CryptoHelper.Encrypt("Pa55word!", "administrator");
            Assert.NotEqual("Pa55word!", cipher);
            Assert.Equal("Pa55word!", CryptoHelper.Decrypt(cipher, "administrator"));
            // Decrypting with another salt may throw CryptographicException, which becomes null,
            // or may return another string; either way it must not match.
            string other;
            try { other = CryptoHelper.Decrypt(cipher, "someoneelse"); }
            catch (System.Security.Cryptography.CryptographicException) { other = null; }
            Assert.NotEqual("Pa55word!", other);
        }

        [Fact]
        public void LoggingAppendsALinePerCall()
        {
            string file = Path.GetTempFileName();
            Logging l = new Logging(file, Logging.logType.strm_FILE);
            // The message contains a comma, and the expected line keeps it inside quotes before
            // the unquoted result name.
            l.Log(Logging.actType.log_VERBOSE, "SignatureEx", "rules.db, not found", Logging.resType.log_MAJOR);
            l.Close();
            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Single(lines);
            Assert.Contains("\"SignatureEx\",\"rules.db, not found\",log_MAJOR", lines[0]);
        }
    }
}
