/*
 * Checks that an ImageScanner websocket session returns the pages of the chosen source and that
 * editImage, setIndex, remove and removeAll change the session's pages. Each test sets the scanner
 * options through ServerFixture.Configure, scans with Client.Scan and reads pages back as binary
 * frames through AssertPage. Tests that change TWAIN_SOURCES put it back in a finally block,
 * because every test in the "server" collection reads the same variable.
 */
using System;
using System.Drawing;
using Xunit;

namespace ClientTools5.Tests
{
    [Collection("server")]
    public class ScannerTests
    {
        /// <summary>
        /// Disposes the page whatever the outcome, checks its exact size, then compares only the
        /// centre pixel with a tolerance under 40 per channel, so a lossy frame still passes: for
        /// Color.Red (255,0,0) a pixel of (230,20,10) is accepted.
        /// </summary>
        internal static void AssertPage(Bitmap page, int width, int height, Color color)
        {
            using (page)
            {
                Assert.Equal(new Size(width, height), page.Size);
                var pixel = page.GetPixel(width / 2, height / 2);
                Assert.True(Math.Abs(pixel.R - color.R) < 40 && Math.Abs(pixel.G - color.G) < 40 && Math.Abs(pixel.B - color.B) < 40, pixel.ToString());
            }
        }

        /// <summary>
        /// Each row leaves one of the three options off in turn, apart from the first, which leaves
        /// only useSaraff off.
        /// </summary>
        [Theory]
        [InlineData(false, true, true)]
        [InlineData(true, true, true)]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]
        public void ScanGivesThePagesOfTheSource(bool useSaraff, bool inMemoryScan, bool setCapabilities)
        {
            ServerFixture.Configure(useSaraff, inMemoryScan, setCapabilities);
            using (var client = Client.Scan(0))
            {
                // Source A holds two pages: a 40x30 red one and a 450x400 blue one.
                Assert.Equal(2, client.ImageCount);
                AssertPage(client.Page("4;setIndex;0"), 40, 30, Color.Red);
                AssertPage(client.Page("5;setIndex;1"), 450, 400, Color.Blue);
            }
        }

        [Fact]
        public void SourceIndexPicksTheSecondSource()
        {
            ServerFixture.Configure(false);
            // Index 1 selects source B, which holds one 20x20 green page.
            using (var client = Client.Scan(1))
            {
                Assert.Equal(1, client.ImageCount);
                AssertPage(client.Page("4;setIndex;0"), 20, 20, Color.Lime);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetSettingsWithoutTwainAnswersScannerNotInstalled(bool useSaraff)
        {
            ServerFixture.Configure(useSaraff);
            var sources = Environment.GetEnvironmentVariable("TWAIN_SOURCES");
            // The appended suffix points TWAIN_SOURCES at a folder that does not exist, so no
            // source is found.
            Environment.SetEnvironmentVariable("TWAIN_SOURCES", sources + "-missing");
            try
            {
                using (var client = new Client("/ImageScanner"))
                    Assert.Equal("ScannerNotInstalledException", (string)client.Json("1;getSettings")["error"]["type"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TWAIN_SOURCES", sources);
            }
        }

        [Fact]
        public void EditSetIndexAndRemoveWorkOnTheSessionsPages()
        {
            ServerFixture.Configure(false);
            using (var client = Client.Scan(0))
            {
                // rotateRight swaps the blue page's sides, 450x400 becoming 400x450.
                AssertPage(client.Page("4;editImage;\"rotateRight\""), 400, 450, Color.Blue);
                // With two pages, index 2 is out of range.
                Assert.Equal("InvalidCommandArgumentException", (string)client.Json("5;setIndex;2")["error"]["type"]);
                // The reply to remove is the page left in the session, here the red one.
                AssertPage(client.Page("6;remove"), 40, 30, Color.Red);
                Assert.Equal(1, client.ImageCount);
                // removeAll answers with an empty frame rather than a page.
                Assert.Empty(client.Send("7;removeAll").RawData);
                Assert.Equal(0, client.ImageCount);
            }
        }
    }
}
