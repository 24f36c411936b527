/*
 * Tests the configuration round trip in two ways. Over the /ImageScanner socket, setAppConfig
 * values come back from getAppConfig. Directly, ConfigFileHelper keeps the values already in the
 * file when it is created again, adds missing keys, gives an empty string for unknown keys and
 * updates every element of a repeated key. Each test restores what it changes.
 */
using Bradetor.Didgah.ClientTools;
using Bradetor.Didgah.ClientTools.SocketServices;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ClientTools5.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests never change the
    /// shared config file at the same time.
    /// </summary>
    [Collection("server")]
    public class AppConfigTests
    {
        [Fact]
        public void SetAppConfigIsReadBackByGetAppConfig()
        {
            // The current LoggingEnabled value is sent back unchanged, so the test leaves logging
            // as it was.
            var loggingEnabled = ConfigFileHelper.GetValueFromConfig("LoggingEnabled");
            using (var client = new Client("/ImageScanner"))
            {
                Assert.True((bool)client.Json("1;setAppConfig;{\"useSaraff\":\"true\",\"inMemoryScan\":\"false\",\"imageQuality\":\"80\",\"loggingEnabled\":\"" + loggingEnabled + "\"}")["response"]);
                // getSettings runs on the main window's thread after setAppConfig's saving.
                client.Json("2;getSettings");
                var config = client.Json("3;getAppConfig")["response"];
                Assert.Equal("true", (string)config["useSaraff"]);
                Assert.Equal("false", (string)config["inMemoryScan"]);
                Assert.Equal("80", (string)config["imageQuality"]);
                Assert.Equal(loggingEnabled, (string)config["loggingEnabled"]);
            }
            // setAppConfig stored imageQuality 80; this puts Image_Quality back to 100.
            ConfigFileHelper.SetValueToConfig("Image_Quality", "100");
        }

        [Fact]
        public void ConfigFileKeepsSetValuesAndUpdatesEveryElementOfAKey()
        {
            var path = Path.Combine(ConfigFileHelper.GetTempDirectory(), "ClientTools5.exe.Config");
            var saved = File.ReadAllText(path);
            try
            {
                File.WriteAllText(path, "<configuration><appSettings><add key=\"Image_Quality\" value=\"50\" /><add key=\"Twice\" value=\"1\" /><add key=\"Twice\" value=\"2\" /></appSettings></configuration>");
                ConfigFileHelper.CreateConfigFile(typeof(Program).Assembly.Location);
                Assert.Equal("50", ConfigFileHelper.GetValueFromConfig("Image_Quality"));
                // Scanner_UseSaraff was not in the file written above, so the expected "false"
                // shows that CreateConfigFile added the missing key.
                Assert.Equal("false", ConfigFileHelper.GetValueFromConfig("Scanner_UseSaraff"));
                Assert.Equal(string.Empty, ConfigFileHelper.GetValueFromConfig("NoSuchKey"));

                ConfigFileHelper.SetValueToConfig("Twice", "3");
                ConfigFileHelper.SetValueToConfig("NewKey", "new");
                var elements = XDocument.Load(path).Root.Element("appSettings").Elements().ToList();
                // The new key is expected first, so SetValueToConfig is expected to put a missing
                // key at the start of appSettings.
                Assert.Equal("NewKey", (string)elements[0].Attribute("key"));
                // Both "Twice" elements are expected to hold 3, not just the first one found.
                Assert.Equal(new[] { "3", "3" }, elements.Where(x => (string)x.Attribute("key") == "Twice").Select(x => (string)x.Attribute("value")));
            }
            finally
            {
                File.WriteAllText(path, saved);
            }
        }
    }
}
