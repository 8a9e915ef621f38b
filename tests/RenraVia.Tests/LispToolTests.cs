/*
 * Runs two Lisp-based commands on the test Host and checks its output. Each of renravia.vlx and
 * linout.vlx must be loaded exactly once, by a load call whose path uses forward slashes. Each
 * command then sends a command name the Host reports as unknown.
 */
using System.IO;
using System.Linq;
using AutoCadStandIn;
using CadTools;
using Xunit;

namespace RenraVia.Tests
{
    [Collection("AppData")]
    public class LispToolTests
    {
        public LispToolTests() => TestAppData.Use();

        [Fact]
        public void LispTools_LoadBundlesOnceThenSendTheirCommands()
        {
            var output = new StringWriter();
            var host = new Host(TextReader.Null, output);
            host.LoadPlugin(typeof(BundleLoader).Assembly.Location);
            host.Execute("XN_ARCARRAY");
            host.Execute("XN_TXTLINESP");
            var text = output.ToString();
            foreach (var vlx in new[] { "renravia.vlx", "linout.vlx" })
            {
                var load = "(load \"" + Path.Combine(BundleLoader.LispDir, vlx).Replace('\\', '/') + "\")";
                Assert.Single(text.Split('\n'), l => l.EndsWith(load));
            }
            Assert.Contains("Unknown command \"" + Resources.Strings.Cl().ToUpperInvariant() + "\"", text);
            Assert.Contains("Unknown command \"" + Resources.Strings.Dm().ToUpperInvariant() + "\"", text);
            // The load of renravia.vlx must be printed before the command it provides is sent.
            Assert.True(text.IndexOf("renravia.vlx") < text.IndexOf("\"" + Resources.Strings.Cl().ToUpperInvariant() + "\""));
        }
    }
}
