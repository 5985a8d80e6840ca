using System.Collections.Generic;
using System.IO;
using Xunit;

namespace IP_CAM_TUNNING.Tests
{
    // The rules and error paths that the jobs of Form1 rest on.
    public class RuleTests
    {
        [Theory]
        [InlineData("192.168.0.10", true)]
        [InlineData("0.168.0.10", false)]
        [InlineData("192.168.0.0", false)]
        [InlineData("192.168.0.255", false)]
        [InlineData("camera", false)]
        public void IsIpV4AddressValid(string address, bool valid)
        {
            Assert.Equal(valid, Utillity.IsIpV4AddressValid(address));
        }

        [Theory]
        [InlineData("00:11:22:33:44:0a", true)]
        [InlineData("00-11-22-33-44-0a", false)]
        [InlineData("00:11:22:33:44", false)]
        public void IsValidMacAddress(string address, bool valid)
        {
            Assert.Equal(valid, Utillity.IsValidMacAddress(address));
        }

        [Fact]
        public void ReadFileToStringListSkipsBlankLinesAndFailsOnAFileItCantRead()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "127.0.0.1\r\n\r\nsecond\r\n");
            List<string> list = new List<string>();
            Assert.True(Utillity.readFileToStringList(file, list));
            Assert.Equal(new string[] { "127.0.0.1", "second" }, list);
            File.Delete(file);
            Assert.False(Utillity.readFileToStringList(file, list));
        }

        [Fact]
        public void WebInterfaceAnswersFalseWhenNoCameraAnswers()
        {
            Assert.False(WebInterface.getIni("127.0.0.9", "8089", new Dictionary<string, string>()));
            Assert.False(WebInterface.getNetcamVersion("127.0.0.9", "8089", new string[3]));
        }
    }
}
