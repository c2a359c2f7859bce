/*
 * Tests terminal authentication with the certificate chain coming from three places: a callback,
 * local storage and a TCC web service configuration. Callback records the certificate authority
 * references it is offered, and the holder and challenge it is asked to sign. It can be made to
 * throw at either step. Chip() gives a reader whose EF.CVCA names DECVCA00001, and Domestic and
 * Terminal link that authority to the terminal. The tests check what reaches the chip and the
 * callback, how errors map to codes, and that settings appear in the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace EPassportAPI.Tests
{
    public class TerminalAuthenticationTests
    {
        /// <summary>
        /// Terminal's first name equals Domestic's second, which links the chain from DECVCA00001
        /// to DETERM00001. The callback test checks DETERM00001 as the holder that signs.
        /// </summary>
        static readonly byte[] Domestic = ChipReader.CVCertificate("DECVCA00001", "DEDV000001");
        static readonly byte[] Terminal = ChipReader.CVCertificate("DEDV000001", "DETERM00001");

        class Callback : TerminalAuthenticationCallback
        {
            public byte[][] Chain = { Domestic, Terminal };
            public byte[] Signature = { 0x51, 0x52, 0x53 };
            public byte[][] References;
            public byte[] Holder;
            public byte[] Challenge;
            public Exception ChainError;
            public Exception SignError;

            /// <summary>
            /// The offered references are stored before any throw, so a test can inspect them even
            /// when the call fails. Index 0 is always reported as the selected one.
            /// </summary>
            public byte[][] GetCertificateChain(byte[][] certificateAuthorityReferences, out int selectedCertificateAuthorityReference)
            {
                References = certificateAuthorityReferences;
                selectedCertificateAuthorityReference = 0;
                if (ChainError != null)
                    throw ChainError;
                return Chain;
            }

            public byte[] SignChallenge(byte[] certificateHolderReference, byte[] challenge)
            {
                Holder = certificateHolderReference;
                Challenge = challenge;
                if (SignError != null)
                    throw SignError;
                return Signature;
            }
        }

        /// <summary>
        /// A chip whose EF.CVCA names one certificate authority, padded with zeros.
        /// </summary>
        static ChipReader Chip()
        {
            ChipReader chip = new ChipReader();
            // EF.CVCA is stored under file identifier 011C as a tag 42 TLV holding the reference.
            chip.Files[0x011C] = ChipReader.Tlv(0x42, Encoding.ASCII.GetBytes("DECVCA00001")).Concat(new byte[23]).ToArray();
            return chip;
        }

        [Fact]
        public void CallbackGivesTheChainAndSignsTheChallenge()
        {
            ChipReader chip = Chip();
            Callback callback = new Callback();
            List<string> log = new List<string>();
            using (Framework framework = new Framework(LoggingFlags.LogOperations, log.Add))
            {
                framework.RegisterCustomReader("chip", chip);
                framework.InitTerminalAuthenticationCallbackInterface(callback);
                using (Passport passport = new Passport("chip", new ReaderOptions()))
                {
                    // The two true arguments are expected to show in the LogOperations log as
                    // flags 0x6, which is checked below.
                    passport.PerformTerminalAuthentication(true, true);
                }
            }

            Assert.Equal("DECVCA00001", Encoding.ASCII.GetString(callback.References.Single()));
            // Both chain certificates go to the chip as instruction 2A commands, in chain order,
            // and each command's data equals the certificate bytes.
            Assert.Equal(new[] { Domestic, Terminal }, chip.Sent(0x2A).Select(ChipReader.Data));
            Assert.Equal("DETERM00001", Encoding.ASCII.GetString(callback.Holder));
            // The callback signs exactly the challenge the chip handed out.
            Assert.Equal(chip.Challenge, callback.Challenge);
            // The signature is sent unchanged as the data of EXTERNAL AUTHENTICATE (82).
            Assert.Equal(callback.Signature, ChipReader.Data(chip.Sent(0x82).Single()));
            Assert.Contains(log, message => message.Contains("flags 0x6"));
        }

        [Fact]
        public void CallbackErrorsReachTheCaller()
        {
            Callback callback = new Callback();
            using (Framework framework = new Framework(LoggingFlags.LogNothing, null))
            {
                framework.RegisterCustomReader("chip", Chip());
                framework.InitTerminalAuthenticationCallbackInterface(callback);
                using (Passport passport = new Passport("chip", new ReaderOptions()))
                {
                    callback.ChainError = new InvalidOperationException();
                    // An exception that is not an EPassportAPIException becomes FunctionFailed.
                    Assert.Equal(ErrorCode.FunctionFailed, Expect.ErrorOf(passport.PerformTerminalAuthentication));

                    callback.ChainError = null;
                    callback.SignError = new EPassportAPIException(ErrorCode.InvalidKeyReference, "no key");
                    // An EPassportAPIException from signing keeps its own code, here
                    // InvalidKeyReference.
                    Assert.Equal(ErrorCode.InvalidKeyReference, Expect.ErrorOf(passport.PerformTerminalAuthentication));
                }
            }
        }

        [Fact]
        public void SettingsDecideWhereTheChainComesFrom()
        {
            ChipReader chip = Chip();
            Callback callback = new Callback();
            using (Framework framework = new Framework(LoggingFlags.LogNothing, null))
            {
                framework.RegisterCustomReader("chip", chip);
                using (Passport passport = new Passport("chip", new ReaderOptions()))
                {
                    // Until some terminal authentication interface has been set, the call fails
                    // with NotInitialized.
                    Assert.Equal(ErrorCode.NotInitialized, Expect.ErrorOf(passport.PerformTerminalAuthentication));
                    framework.InitTerminalAuthenticationLocalStorage();
                    // Local storage with no matching certificates cannot build a chain and fails
                    // with BuildCertificateChainFailed.
                    Assert.Equal(ErrorCode.BuildCertificateChainFailed, Expect.ErrorOf(passport.PerformTerminalAuthentication));

                    framework.GetCertificateDatabase().AddCVCertificate(Terminal);
                    // With Terminal in the database and the callback set up with true,
                    // GetCertificateChain is never called, since References stays null. Only
                    // Terminal is sent to the chip, and signing still goes to the callback.
                    framework.InitTerminalAuthenticationCallbackInterface(callback, true);
                    passport.PerformTerminalAuthentication();
                    Assert.Null(callback.References);
                    Assert.Equal(Terminal, ChipReader.Data(chip.Sent(0x2A).Single()));
                    Assert.Equal("DETERM00001", Encoding.ASCII.GetString(callback.Holder));

                    // Clearing the interface returns the call to NotInitialized.
                    framework.ClearTerminalAuthenticationInterface();
                    Assert.Equal(ErrorCode.NotInitialized, Expect.ErrorOf(passport.PerformTerminalAuthentication));
                }
            }
        }

        [Fact]
        public void TccConfigurationFromEachFactoryReachesTheLibrary()
        {
            WebserviceConfiguration[] configurations =
            {
                WebserviceConfiguration.CreateHttpConfiguration("http://localhost/tcc-http", 5),
                WebserviceConfiguration.CreateOpenSSLConfiguration("https://localhost/tcc-openssl", "client.pem", "secret", "server.pem", true, 5),
                WebserviceConfiguration.CreateWindowsINetAPIConfiguration("https://localhost/tcc-inet", "CN=terminal", "CN=issuer", 5),
            };
            List<string> log = new List<string>();
            using (Framework framework = new Framework(LoggingFlags.LogConfig, log.Add))
            {
                framework.RegisterCustomReader("chip", Chip());
                using (Passport passport = new Passport("chip", new ReaderOptions()))
                {
                    // The loop index serves as both the array position and the SSL implementation
                    // number expected in the log. The order of the array therefore matters: HTTP
                    // is 0, OpenSSL 1 and the Windows INet API 2.
                    for (int ssl = 0; ssl < configurations.Length; ssl++)
                    {
                        framework.InitTerminalAuthenticationTCCInterface(configurations[ssl]);
                        Assert.Contains(log, message => message.Contains(configurations[ssl].Url) && message.Contains("SSL implementation " + ssl));
                        // Each configuration is expected to end in RemoteServiceNoResponse from
                        // its localhost URL.
                        Assert.Equal(ErrorCode.RemoteServiceNoResponse, Expect.ErrorOf(passport.PerformTerminalAuthentication));
                    }
                }
            }
        }

        [Fact]
        public void PassiveAuthenticationSettingsReachTheLibrary()
        {
            List<string> log = new List<string>();
            using (Framework framework = new Framework(LoggingFlags.LogConfig, log.Add))
            {
                framework.InitPassiveAuthenticationLocalStorage();
                framework.InitPassiveAuthenticationTCCInterface(WebserviceConfiguration.CreateHttpConfiguration("http://localhost/pa", 5));
                framework.ClearPassiveAuthenticationInterface();
            }

            // Each logged configuration call starts with the name of the library function, so
            // StartsWith matches the init, TCC and clear calls in turn.
            Assert.Contains(log, message => message.StartsWith("ePassportAPIInitPassiveAuthenticationLocalStorage"));
            Assert.Contains(log, message => message.StartsWith("ePassportAPIInitPassiveAuthenticationTCCInterface") && message.Contains("http://localhost/pa"));
            Assert.Contains(log, message => message.StartsWith("ePassportAPIClearPassiveAuthenticationInterface"));
        }
    }
}
