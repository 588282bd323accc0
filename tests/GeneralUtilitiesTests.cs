/*
 * Unit tests for the general utilities: compression and Base64 round trips, command-line flag
 * parsing and usage text, and UNC and drive path parsing with the Windows-only helpers off
 * Windows. They also cover file helpers and the Config folder locator in a temporary tree, a key
 * handshake with an encrypted stream round trip, and host and URL recognition. Each test stands
 * alone; the ones that redirect the console or write to disk restore or delete what they changed
 * in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.GeneralUtilities.Encryption;
using Melmedex.Rsm.GeneralUtilities.FileSystem;
using Melmedex.Rsm.GeneralUtilities.Strings;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class GeneralUtilitiesTests
    {
        [Fact]
        public void CompressorAndEncoderRoundTrip()
        {
            // 500 repeated characters compress well, so the packed form must be shorter than the
            // 503-character input.
            string text = new string('a', 500) + "xyz";
            string packed = BasicCompressor.Compress(text);
            Assert.True(packed.Length < text.Length);
            Assert.Equal(text, BasicCompressor.Decompress(packed));
            // The é checks that non-ASCII text survives the Base64 round trip.
            Assert.Equal("héllo", BasicEncoder.DecodeFromBase64(BasicEncoder.EncodeToBase64("héllo")));
        }

        /// <summary>
        /// A fresh list per call, since CheckArgs stores parsed values in the flag objects. -file
        /// takes a required path, -count an int defaulting to 3, and -verbose is a plain switch.
        /// </summary>
        private static List<CommandLineFlag> Flags() => new List<CommandLineFlag>
        {
            new CommandLineFlag("-file", "path", true, "input file", null, typeof(string), null, null),
            new CommandLineFlag("-count", "n", false, "repeat count", null, typeof(int), null, 3),
            new CommandLineFlag("-verbose", "more output"),
        };

        [Fact]
        public void CheckArgsParsesFlagsAndPrintsUsageOnError()
        {
            var flags = Flags();
            // Short forms match their flags: -f sets -file, and -count keeps its default because
            // it is not given.
            Assert.True(CommandLineUtilities.CheckArgs(new[] { "-f", "a.txt", "-verbose" }, flags, () => { }));
            Assert.Equal("a.txt", flags[0].GetValueOfType<string>());
            Assert.Equal(3, flags[1].GetValueOfType<int>());
            Assert.True(flags[2].Set);
            // The expected usage shows the required -f with its value name, the optional flags as
            // [Options], and the switches -help and -verbose.
            Assert.Equal("prog -f path [Options] [-help | -verbose]", CommandLineUtilities.GetUsageString("prog", true, flags));

            // The console is captured because PrintUsageGeneric writes the usage there; the
            // finally block puts the original writer back.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                var missing = Flags();
                // Leaving out the required -file fails, yet -c 5 is still stored.
                Assert.False(CommandLineUtilities.CheckArgs(new[] { "-c", "5" }, missing,
                    () => CommandLineUtilities.PrintUsageGeneric("Test tool", "prog", missing)));
                Assert.Equal(5, missing[1].GetValueOfType<int>());
                int helps = 0;
                // --help and an unknown flag both fail and call the usage callback once each,
                // giving 2.
                Assert.False(CommandLineUtilities.CheckArgs(new[] { "--help" }, Flags(), () => helps++));
                Assert.False(CommandLineUtilities.CheckArgs(new[] { "-f", "x", "-bogus" }, Flags(), () => helps++));
                Assert.Equal(2, helps);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Usage:", output.ToString());
            Assert.Contains("  -c|-count   : repeat count (Default=3)", output.ToString());
        }

        [Fact]
        public void PathUtilitiesParseUncAndWindowsOnlyCallsRefuseOffWindows()
        {
            Assert.True(PathUtilities.IsUncPath(@"\\srv\data\x\y"));
            Assert.Equal("srv", PathUtilities.ParseHostNameFromUncPath(@"\\srv\data\x"));
            // A doubled backslash between host and share is accepted, and the result keeps only
            // host and share.
            Assert.Equal(@"\\srv\data", PathUtilities.ParseBaseUncPath(@"\\srv\\data\x\y"));
            // A path with a host but no share throws.
            Assert.Throws<ArgumentException>(() => PathUtilities.ParseShareNameFromUncPath(@"\\srv"));
            Assert.True(PathUtilities.TryParseDriveLetter(@"Z:\jobs", out string drive));
            Assert.Equal("Z", drive);
            // Both the NUL and the slash are replaced with the given character.
            Assert.Equal("a_b_c", PathUtilities.ReplaceIllegalCharactersInFileOrDirectoryName("a\0b/c", '_'));

            string dir = Path.GetTempPath();
            // Off Windows, a local directory maps only to itself, and the Windows-only helpers
            // return nothing or throw.
            Assert.Equal(new[] { dir }, PathUtilities.GetNetworkPathsForDirectory(dir));
            Assert.Empty(WindowsPathUtilities.GetUncPathsForPath(Path.Combine(dir, Guid.NewGuid().ToString())));
            Assert.Throws<PlatformNotSupportedException>(() => WindowsPathUtilities.GetLocalPathFromUnc(@"\\srv\data"));
            Assert.Throws<InvalidOperationException>(() => WindowsPathUtilities.ParseShareNameFromUncPath(@"\\srv\data"));
            Assert.Throws<InvalidOperationException>(() => WindowsPathUtilities.GetMappedDrives());
        }

        [Fact]
        public void FileUtilitiesAndDirectoryLocatorWorkInTempTree()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                string work = Path.Combine(root, "a", "b");
                // The writability test creates the missing a/b folders, which the later file
                // writes rely on.
                Assert.True(FileUtilities.TryWritabilityTest(work));
                Assert.False(FileUtilities.IsReadOnly(work));
                // The expected text shows whole lines are added until at least 10 characters are
                // written: two "abc\n" lines make 8, three make 12.
                FileUtilities.CreateTestFile(Path.Combine(work, "t.txt"), "abc", 10);
                Assert.Equal("abc\nabc\nabc\n", File.ReadAllText(Path.Combine(work, "t.txt")));
                FileUtilities.CreateEmptyFile(Path.Combine(work, "e.log"));
                // Only t.txt matches. On a missing folder the Try variant gives an empty result
                // instead of throwing.
                Assert.Equal(new[] { Path.Combine(work, "t.txt") }, work.TryDirectoryGetFiles("*.txt"));
                Assert.Empty(Path.Combine(root, "none").TryDirectoryGetFiles("*"));

                Assert.True(FileUtilities.TryCreateDirectory(Path.Combine(root, "Config")));
                // Config sits two folders above work, and the locator finds it only when allowed
                // two levels.
                Assert.Null(DirectoryLocator.LocateConfigFolder(work, 1));
                Assert.Equal(Path.Combine(root, "Config"), DirectoryLocator.LocateConfigFolder(work, 2));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void HandshakeWrapsSymmetricKeyAndStreamsRoundTrip()
        {
            using (AsymmetricEncryptor rsa = EncryptionAlgorithmFactory.CreateAsymmetric())
            using (var sender = EncryptionAlgorithmFactory.CreateSymmetric(false))
            using (var receiver = EncryptionAlgorithmFactory.CreateSymmetric(true))
            {
                // The sender's key and IV are wrapped with the asymmetric key into a block of
                // exactly the maximum encrypted size. The receiver unwraps them with the same
                // asymmetric object.
                byte[] handshake = EncryptionHelper.EncryptSymmetricDataForHandshakeBytes(sender, rsa, false, false);
                Assert.Equal(AsymmetricEncryptor.MaximumEncryptedDataSize, handshake.Length);
                EncryptionHelper.SetKeyAndIVFromHandshakeData(handshake, receiver, rsa, true);
                Assert.Equal(sender.Key, receiver.Key);

                byte[] plain = Encoding.UTF8.GetBytes("job secret");
                // A copy is passed so plain stays intact for the comparison after decryption.
                byte[] cipher = EncryptionHelper.PerformCryptoStreamTransform(sender.CreateEncryptor(), (byte[])plain.Clone(), true);
                Assert.Equal(plain, EncryptionHelper.PerformSecureDecryptionStreamTransform(receiver.CreateDecryptor(), cipher, false));
            }
            // Only the length of the Base64 hash is pinned, not its value.
            Assert.Equal(28, EncryptionHelper.HashStringToBase64("container").Length);
        }

        [Fact]
        public void NetworkUtilitiesRecogniseLocalNamesAddressesAndUrls()
        {
            Assert.True(NetworkUtilities.IsLocalhost("LocalHost"));
            // IsLocalhost matches the name regardless of case, but not the loopback address.
            Assert.False(NetworkUtilities.IsLocalhost("127.0.0.1"));
            Assert.True(NetworkUtilities.IsIPAddress("127.0.0.1"));
            Assert.False(NetworkUtilities.IsIPAddress("localhost"));
            Assert.True(NetworkUtilities.IsUrl("http://127.0.0.1:8080/rsm"));
            Assert.Equal("127.0.0.1", NetworkUtilities.GetHostNameFromUrl("http://127.0.0.1:8080/rsm"));
        }
    }
}
