/*
 * Starts one host process and checks that the mod reports its initialization, draws its
 * information window and writes its config and a log file into the host's folder.
 */
using System.IO;
using Xunit;

namespace Valrara.Tests
{
    public class JobStartTests
    {
        [Fact]
        public void StartLoadsTheModAndDrawsItsWindows()
        {
            string master = Path.Combine(Path.GetTempPath(), "valrara-master-" + System.Guid.NewGuid().ToString("N"));
            using (var host = new GameHostProcess(master))
            {
                Assert.True(host.WaitFor("[LOG][valrara]: ValraraMaestroInitialize. Done!"));
                string gui = host.GuiWith("//Valrara informations.");
                Assert.Contains("== //Valrara informations. ==", gui);
                Assert.True(File.Exists(Path.Combine(host.Folder, "valrara", "cfg.json")));
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.Folder, "valrara", "_logs"), "log-*.txt"));
            }
        }
    }
}
