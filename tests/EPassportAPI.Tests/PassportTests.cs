/*
 * Drives Passport against ChipReader, a scripted reader that records each command APDU, counts
 * connects, disconnects and resets, and answers according to the instruction byte. Each test
 * registers the reader on a fresh Framework, opens passports on that name, and checks either the
 * exact bytes sent or the ErrorCode reported. The tests cover application selection and share
 * modes, disconnect behaviour, reading EF.COM by two routes, and active and chip authentication
 * with their refusals.
 */
using System.Linq;
using Xunit;

namespace EPassportAPI.Tests
{
    public class PassportTests
    {
        /// <summary>
        /// These are the EF.COM tags of the datagroups given to ChipReader, and
        /// GetAvailableDatagroups turns them back into the numbers 1, 2, 14 and 15.
        /// </summary>
        const byte DG1 = 0x61, DG2 = 0x75, DG14 = 0x6E, DG15 = 0x6F;

        [Fact]
        public void ConnectSelectsTheApplicationAndHonoursTheShareMode()
        {
            ChipReader chip = new ChipReader();
            using (Framework framework = new Framework(LoggingFlags.LogNothing, null))
            {
                framework.RegisterCustomReader("chip", chip);
                using (Passport first = new Passport("chip", new ReaderOptions()))
                using (Passport second = new Passport("chip", new ReaderOptions()))
                {
                    // The first command after connect is SELECT by name (A4, P1 04) with P2 0C and
                    // a seven-byte application identifier.
                    Assert.Equal(new byte[] { 0x00, 0xA4, 0x04, 0x0C, 0x07, 0xA0, 0x00, 0x00, 0x02, 0x47, 0x10, 0x01 }, chip.Commands[0]);
                    ReaderOptions exclusive = new ReaderOptions { ShareMode = PassportReaderShareMode.Exclusive };
                    // Two shared passports can be open together, but an exclusive open is refused
                    // with CardError while they are open.
                    Assert.Equal(ErrorCode.CardError, Expect.ErrorOf(() => new Passport("chip", exclusive)));
                }
                using (Passport exclusive = new Passport("chip", new ReaderOptions { ShareMode = PassportReaderShareMode.Exclusive }))
                {
                    // The reverse also holds: while an exclusive passport is open, even a shared
                    // open is refused.
                    Assert.Equal(ErrorCode.CardError, Expect.ErrorOf(() => new Passport("chip", new ReaderOptions())));
                }
            }
        }

        [Fact]
        public void DisconnectModeDecidesWhetherTheCardIsReset()
        {
            ChipReader chip = new ChipReader();
            using (Framework framework = new Framework(LoggingFlags.LogNothing, null))
            {
                framework.RegisterCustomReader("chip", chip);
                // The default DisconnectMode disconnects without resetting.
                new Passport("chip", new ReaderOptions()).Dispose();
                Assert.Equal(0, chip.Resets);
                Assert.Equal(1, chip.Disconnects);

                Passport passport = new Passport("chip", new ReaderOptions());
                passport.DisconnectMode = DisconnectMode.ResetCard;
                passport.Dispose();
                // The second Dispose adds nothing, so the counts stay at one reset and two
                // disconnects.
                passport.Dispose();
                Assert.Equal(1, chip.Resets);
                Assert.Equal(2, chip.Disconnects);
            }
        }

        [Fact]
        public void DatagroupsComeFromEFCOMByShortIdentifierOrBySelect()
        {
            ChipReader chip = new ChipReader(DG1, DG2, DG14, DG15);
            using (Framework framework = new Framework(LoggingFlags.LogNothing, null))
            {
                framework.RegisterCustomReader("chip", chip);
                using (Passport passport = new Passport("chip", new ReaderOptions()))
                {
                    Assert.Equal(new[] { 1, 2, 14, 15 }, passport.GetAvailableDatagroups());
                    // With short file identifiers, EF.COM is read with one READ BINARY. P1 9E is
                    // bit 8 set plus short identifier 1E, the offset is 0 and Le is 00.
                    Assert.Equal(new byte[] { 0x00, 0xB0, 0x9E, 0x00, 0x00 }, chip.Commands.Last());
                }
                using (Passport passport = new Passport("chip", new ReaderOptions { UseShortFileIdentifiers = false }))
                {
                    Assert.Equal(new[] { 1, 2, 14, 15 }, passport.GetAvailableDatagroups(FileType.COM));
                    // Without short file identifiers, EF.COM is first selected by file identifier
                    // 011E (P1 02, P2 0C).
                    Assert.Contains(new byte[] { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0x01, 0x1E }, chip.Commands);
                }
            }
        }

        [Fact]
        public void ActiveAuthenticationNeedsDG15AndSendsInternalAuthenticate()
        {
            ChipReader chip = new ChipReader(DG1, DG15);
            ChipReader plain = new ChipReader(DG1);
            using (Framework framework = new Framework(LoggingFlags.LogNothing, null))
            {
                framework.RegisterCustomReader("chip", chip);
                framework.RegisterCustomReader("plain", plain);
                using (Passport passport = new Passport("chip", new ReaderOptions()))
                {
                    passport.PerformActiveAuthentication();
                    // Active authentication sends an INTERNAL AUTHENTICATE carrying eight bytes of
                    // challenge data.
                    Assert.Equal(8, ChipReader.Data(chip.Sent(0x88).Single()).Length);

                    // Status 69 82 on INTERNAL AUTHENTICATE must surface as CardErrorAccessDenied.
                    chip.Answers[0x88] = new byte[] { 0x69, 0x82 };
                    Assert.Equal(ErrorCode.CardErrorAccessDenied, Expect.ErrorOf(() => passport.PerformActiveAuthentication()));
                }
                using (Passport passport = new Passport("plain", new ReaderOptions()))
                {
                    // When EF.COM does not list DG15, active authentication is refused with
                    // NotSupported.
                    Assert.Equal(ErrorCode.NotSupported, Expect.ErrorOf(() => passport.PerformActiveAuthentication()));
                }
            }
        }

        [Fact]
        public void ChipAuthenticationSendsMseSetKatAndReportsARefusal()
        {
            ChipReader chip = new ChipReader(DG1, DG14);
            using (Framework framework = new Framework(LoggingFlags.LogNothing, null))
            {
                framework.RegisterCustomReader("chip", chip);
                using (Passport passport = new Passport("chip", new ReaderOptions()))
                {
                    passport.PerformChipAuthentication();
                    // Only the header is compared: MSE (22) with P1 41 and P2 A6, the data left
                    // unchecked.
                    Assert.Equal(new byte[] { 0x00, 0x22, 0x41, 0xA6 }, chip.Commands.Last().Take(4));

                    // Status 69 82 on the MSE command is reported as CardErrorAccessDenied.
                    chip.Answers[0x22] = new byte[] { 0x69, 0x82 };
                    Assert.Equal(ErrorCode.CardErrorAccessDenied, Expect.ErrorOf(() => passport.PerformChipAuthentication()));
                }
            }
        }
    }
}
