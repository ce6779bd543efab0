using System;
using System.IO;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The start as the game host does it, through the host stand-in: the script's constructor,
    /// 600 frames, the menu key, and the shutdown.
    /// </summary>
    public class HostStartTests
    {
        [Fact]
        public void TheHostStartsTheScriptRunsItsFramesOpensTheMenuAndShutsItDown()
        {
            string storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Documents", "Config All My Life", "InteractV", "Config", "Base", "Storage", "FactionState.xml");
            File.Delete(storage);
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output);
            Assert.Contains(host.Scripts, s => s is InteractVScript);

            host.Execute("tick 600");
            host.Execute("key F5");
            host.Execute("tick");
            Assert.DoesNotContain("!! exception", output.ToString());
            int screenStart = output.ToString().Length;
            host.Execute("screen");
            Assert.Contains("[Menu]", output.ToString().Substring(screenStart));

            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
            Assert.True(File.Exists(storage));
        }
    }
}
