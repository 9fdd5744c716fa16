using System;
using System.Globalization;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Common.Client;
using VGRecoveryServer.Common.Server;
using Xunit;

namespace VGRecoveryServer.Common.Tests
{
    /// <summary>
    /// Sharing the "RecoveryServer" collection keeps these tests from running alongside
    /// ConnectorTests. ChangeCulture below switches texts that those tests compare in English.
    /// </summary>
    [Collection("RecoveryServer")]
    public class CommonTests
    {
        /// <summary>
        /// This connector is never started. IsValidID and ChangeCulture need no server.
        /// </summary>
        private readonly Connector connector = new Connector(new TestClient(), TaskScheduler.Default);

        /// <summary>
        /// "0" and "3" map by number and "NOK" by name. Lowercase "ok", a blank and a missing value
        /// all give ERROR.
        /// </summary>
        [Theory]
        [InlineData("0", ResponseState.OK)]
        [InlineData("NOK", ResponseState.NOK)]
        [InlineData("3", ResponseState.RETRY)]
        [InlineData("ok", ResponseState.ERROR)]
        [InlineData(" ", ResponseState.ERROR)]
        [InlineData(null, ResponseState.ERROR)]
        public void ServerResponse_State_ByNumberOrName_ElseError(string st, ResponseState expected)
        {
            JObject reply = new JObject();
            // For null the property is left out altogether rather than set to a JSON null.
            if (st != null)
                reply["st"] = st;

            Assert.Equal(expected, new ServerResponse(reply).State);
        }

        [Fact]
        public void ServerResponse_BlankProperty_DoesNotExist()
        {
            // A blank value counts as absent, the same as "guid", which is not there at all.
            ServerResponse response = new ServerResponse(new JObject { { "st", "0" }, { "si", " " }, { "cid", "X" } });

            Assert.False(response.PropertyExists("si"));
            Assert.False(response.PropertyExists("guid"));
            Assert.True(response.PropertyExists("cid"));
        }

        /// <summary>
        /// Surrounding whitespace, a newline included, is trimmed first. Exactly 14 characters must
        /// remain, so 13 and 15 fail.
        /// </summary>
        [Theory]
        [InlineData("ABCDEFGHIJKLMN", true)]
        [InlineData(" ABCDEFGHIJKLMN\n", true)]
        [InlineData("ABCDEFGHIJKLM", false)]
        [InlineData("ABCDEFGHIJKLMNO", false)]
        [InlineData("   ", false)]
        [InlineData(null, false)]
        public void IsValidID_Takes14CharactersAfterTrimming(string id, bool valid)
        {
            Assert.Equal(valid, connector.IsValidID(id));
        }

        [Fact]
        public void ChangeCulture_SwitchesTheLibrarysTexts()
        {
            try
            {
                connector.ChangeCulture(new CultureInfo("de"));
                Assert.Equal("Herunterladen 3", new DownloadLink("G", 3).Label);

                connector.ChangeCulture(new CultureInfo("en"));
                Assert.Equal("Download 3", new DownloadLink("G", 3).Label);
            }
            finally
            {
                // Restoring the invariant culture keeps the English texts that later tests in the
                // collection expect.
                connector.ChangeCulture(CultureInfo.InvariantCulture);
            }
        }

        [Fact]
        public void VGJRMutex_SecondOfSameName_IsRefusedUntilFirstIsDisposed()
        {
            // A fresh name per run means a mutex left by another process cannot make the first one
            // fail.
            string name = "VGJRMutexTest" + Guid.NewGuid().ToString("N");
            // The first mutex is disposed by hand, between the check on the second and the
            // creation of the third.
            VGJRMutex first = new VGJRMutex(null, name);
            using (VGJRMutex second = new VGJRMutex(null, name))
            {
                Assert.True(first.Successfull);
                Assert.False(second.Successfull);
            }
            first.Dispose();

            // Once the first is disposed, the name can be taken again.
            using (VGJRMutex third = new VGJRMutex(null, name))
                Assert.True(third.Successfull);
        }
    }
}
