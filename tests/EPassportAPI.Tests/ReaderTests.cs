/*
 * Checks how errors from a custom reader reach the caller and how reader names are registered. For
 * every ErrorCode value, an EPassportAPIException thrown on connect comes out of the Passport
 * constructor with that same code. Any other exception type becomes FunctionFailed, and an error
 * set as TransmitError is passed through the same way. Registering a name that is taken fails with
 * ItemExists and keeps the first reader, and unregistering frees the name for reuse.
 */
using System;
using Xunit;

namespace EPassportAPI.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void ReaderErrorsReachTheCallerWithTheirCode()
        {
            ChipReader chip = new ChipReader();
            using (Framework framework = new Framework(LoggingFlags.LogEverything, null))
            {
                framework.RegisterCustomReader("chip", chip);
                foreach (ErrorCode code in Enum.GetValues(typeof(ErrorCode)))
                {
                    chip.ConnectError = new EPassportAPIException(code, "from the reader");
                    // An exception that carries Ok is expected to leave the open working, so the
                    // passport is simply closed and the loop moves on.
                    if (code == ErrorCode.Ok)
                    {
                        new Passport("chip", new ReaderOptions()).Dispose();
                        continue;
                    }
                    Assert.Equal(code, Expect.ErrorOf(() => new Passport("chip", new ReaderOptions())));
                }

                chip.ConnectError = new InvalidOperationException();
                Assert.Equal(ErrorCode.FunctionFailed, Expect.ErrorOf(() => new Passport("chip", new ReaderOptions())));

                // ConnectError is cleared so the connect succeeds, and the failure then comes from
                // the first command sent, the SELECT made on connect.
                chip.ConnectError = null;
                chip.TransmitError = new EPassportAPIException(ErrorCode.CardErrorCommunicationFailure, "no card");
                Assert.Equal(ErrorCode.CardErrorCommunicationFailure, Expect.ErrorOf(() => new Passport("chip", new ReaderOptions())));
            }
        }

        [Fact]
        public void RegistrationKeepsTheFirstReaderAndUnregisterFreesTheName()
        {
            ChipReader first = new ChipReader();
            ChipReader second = new ChipReader();
            using (Framework framework = new Framework(LoggingFlags.LogNothing, null))
            {
                framework.RegisterCustomReader("chip", first);
                Assert.Equal(ErrorCode.ItemExists, Expect.ErrorOf(() => framework.RegisterCustomReader("chip", second)));
                new Passport("chip", new ReaderOptions()).Dispose();
                // first.Connects is 1, which shows the refused registration did not replace the
                // first reader.
                Assert.Equal(1, first.Connects);

                framework.UnregisterCustomReader("chip");
                Assert.Equal(ErrorCode.InvalidReference, Expect.ErrorOf(() => framework.UnregisterCustomReader("chip")));
                // Once the name is unregistered, opening a passport on it fails with
                // InvalidParameter rather than InvalidReference.
                Assert.Equal(ErrorCode.InvalidParameter, Expect.ErrorOf(() => new Passport("chip", new ReaderOptions())));

                framework.RegisterCustomReader("chip", second);
                new Passport("chip", new ReaderOptions()).Dispose();
                // second.Connects is 1 because second was never used while first held the name.
                Assert.Equal(1, second.Connects);
            }
        }
    }
}
