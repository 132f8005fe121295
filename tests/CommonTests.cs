/*
 * Tests two shared helpers. RcpCommand turns a command name and an argument into the parameter
 * string for a driver command. Loging.SendLog appends lines to a log file whose name it picks on
 * the first call and hands back through the ref argument.
 */
using System.Collections.Generic;
using System.IO;
using Ixdalin_CommonPluginFiles;
using Ixdalin_MIP_Plugins;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        [Fact]
        public void RcpCommandGivesTheDriverParameter()
        {
            // GetRcpCommand looks up a command by name, and the result's getCmd builds the query
            // string from the command's fixed code, type, direction and count.
            var rcp = new RcpCommand();

            Assert.Equal("command=0x0b86&type=T_OCTET&direction=READ&num=1", rcp.GetRcpCommand("GET.STATUS").getCmd(""));
            // MICWIPER_ON has a fixed one-byte payload, so its argument is ignored: "ignored"
            // still gives payload=0x01.
            Assert.Equal("command=0x0b88&type=T_OCTET&direction=WRITE&num=1&payload=0x01", rcp.GetRcpCommand("MICWIPER_ON").getCmd("ignored"));
            // For a T_DWORD command the argument becomes an eight-digit hex payload, so 42 gives
            // 0x0000002a.
            Assert.Equal("command=0x0b87&type=T_DWORD&direction=WRITE&num=1&payload=0x0000002a", rcp.GetRcpCommand("SET.OBJECT").getCmd("42"));
            // An unknown name throws KeyNotFoundException rather than giving null.
            Assert.Throws<KeyNotFoundException>(() => rcp.GetRcpCommand("NO.SUCH"));
        }

        [Fact]
        public void SendLogChoosesAFileOnceAndAppendsToIt()
        {
            // The name starts empty, and the first SendLog call must fill it in.
            string fileName = "";

            Loging.SendLog(false, "first", ref fileName, "Test");
            string chosen = fileName;
            // The second call gets the name chosen by the first and must keep it, so both lines
            // land in one file.
            Loging.SendLog(true, "second", ref fileName, "Test");

            Assert.Equal(chosen, fileName);
            string[] lines = File.ReadAllLines(fileName);
            // The file is deleted before the assertions, so a failing assertion still leaves no
            // file behind.
            File.Delete(fileName);
            Assert.Equal(2, lines.Length);
            // The first argument chooses the level word: false writes INFO and true writes ERROR,
            // each followed by the source and the text.
            Assert.EndsWith("INFO Test: first", lines[0]);
            Assert.EndsWith("ERROR Test: second", lines[1]);
        }
    }
}
