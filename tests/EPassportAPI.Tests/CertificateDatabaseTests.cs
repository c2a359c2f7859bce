/*
 * Checks the certificate database's bookkeeping for X.509 certificates and revocation lists.
 * Adding the same bytes twice fails with ItemExists. A returned reference can be removed once, and
 * a second removal fails with InvalidReference. Once removed, the same bytes can be added again.
 * Bytes that cannot be decoded as the requested kind fail with DecodingFailed.
 */
using Xunit;

namespace EPassportAPI.Tests
{
    public class CertificateDatabaseTests
    {
        [Fact]
        public void AddedItemsAreRemovedOnceAndCanBeAddedAgain()
        {
            // The two inputs differ only in their last byte, so they are separate items.
            byte[] certificate = { 0x30, 0x03, 0x02, 0x01, 0x01 };
            byte[] revocationList = { 0x30, 0x03, 0x02, 0x01, 0x02 };
            using (Framework framework = new Framework(LoggingFlags.LogNothing, null))
            {
                CertificateDatabase database = framework.GetCertificateDatabase();
                CertificateReference added = database.AddX509Certificate(certificate);
                Assert.Equal(ErrorCode.ItemExists, Expect.ErrorOf(() => database.AddX509Certificate(certificate)));
                database.Remove(added);
                Assert.Equal(ErrorCode.InvalidReference, Expect.ErrorOf(() => database.Remove(added)));
                // Adding again proves removal freed the item, and removing it at once leaves the
                // database as it was for the next part.
                database.Remove(database.AddX509Certificate(certificate));

                RevocationListReference list = database.AddRevocationList(revocationList);
                Assert.Equal(ErrorCode.ItemExists, Expect.ErrorOf(() => database.AddRevocationList(revocationList)));
                database.Remove(list);
                Assert.Equal(ErrorCode.InvalidReference, Expect.ErrorOf(() => database.Remove(list)));
                database.Remove(database.AddRevocationList(revocationList));

                Assert.Equal(ErrorCode.DecodingFailed, Expect.ErrorOf(() => database.AddX509Certificate(new byte[] { 0x7F, 0x21, 0x00 })));
                // The same bytes that were accepted as X.509 are refused as a CV certificate.
                Assert.Equal(ErrorCode.DecodingFailed, Expect.ErrorOf(() => database.AddCVCertificate(certificate)));
            }
        }
    }
}
