/*
 * Checks the framing of the socket services. A request is "id;command;argument", and the reply
 * carries the id as requestID with either a response or an error type. An argument may itself
 * contain semicolons, and the Init handshake gets its fixed answer. It also checks getVersion and
 * that editDocument turns away a file URL.
 */
using System.Reflection;
using Xunit;

namespace ClientTools5.Tests
{
    [Collection("server")]
    public class FramingTests
    {
        [Fact]
        public void FramesAreSplitAndAnsweredWithTheirRequestId()
        {
            using (var client = new Client("/ImageScanner"))
            {
                Assert.Equal("websocketp.init.succeed", client.Send("WebSocketP.Init").Data);
                var reply = client.Json("42;isready");
                Assert.True((bool)reply["response"]);
                Assert.Equal("42", (string)reply["requestID"]);
                // An unknown command is answered with an error type on the same connection.
                Assert.Equal("InvalidCommandException", (string)client.Json("43;noSuchCommand")["error"]["type"]);
            }
            using (var client = new Client("/VersionInfo"))
                Assert.Equal("7", (string)client.Json("7;getVersion;{\"a\":\"x;y\"}")["requestID"]);
        }

        [Fact]
        public void GetVersionAnswersTheProgramsVersion()
        {
            using (var client = new Client("/VersionInfo"))
                Assert.Equal(Assembly.GetEntryAssembly().GetName().Version.ToString(), (string)client.Json("1;getVersion")["response"]);
        }

        [Fact]
        public void EditDocumentRefusesAUrlThatIsNotHttp()
        {
            using (var client = new Client("/WordService"))
                Assert.Equal("InvalidWordFileUrlException", (string)client.Json("1;editDocument;\"file:///tmp/a.docx\"")["error"]["type"]);
        }
    }
}
