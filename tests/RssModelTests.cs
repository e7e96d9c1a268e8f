/*
 * Checks that RssModel turns a feed file into items and keeps read marks in the log named by
 * CSV_FILENAME. Each test gets its own temp directory.
 */
using System;
using System.IO;
using System.Linq;
using CyvaRo.Models;
using Xunit;

namespace CyvaRo.Tests
{
    public class RssModelTests
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Shared with HostTests: two items with RFC 822 GMT dates, and the returned path serves as
        /// RssUrl.
        /// </summary>
        internal static string WriteFeed(string dir)
        {
            string feed = Path.Combine(dir, "feed.xml");
            File.WriteAllText(feed, "<rss><channel>" +
                "<item><title>First</title><link>http://a/1</link><description>One</description><pubDate>Mon, 07 Dec 2026 10:00:00 GMT</pubDate></item>" +
                "<item><title>Second</title><link>http://a/2</link><description>Two</description><pubDate>Tue, 08 Dec 2026 11:30:00 GMT</pubDate></item>" +
                "</channel></rss>");
            return feed;
        }

        private RssModel Load(string log)
        {
            var model = new RssModel { CSV_FILENAME = Path.Combine(dir, log) };
            model.RssUrl = WriteFeed(dir);
            return model;
        }

        [Fact]
        public void FeedLoadsIntoItemsAndAFailedLoadKeepsThem()
        {
            var model = Load("read.log");
            var items = model.RssItems;
            Assert.Equal(new[] { "First", "Second" }, items.Select(i => i.Title));
            Assert.Equal(new[] { "http://a/1", "http://a/2" }, items.Select(i => i.Link));
            Assert.Equal(new[] { "One", "Two" }, items.Select(i => i.Description));
            // Converted to UTC so the check holds in any local time zone.
            Assert.Equal(new DateTime(2026, 12, 8, 11, 30, 0, DateTimeKind.Utc), items[1].PubDate.ToUniversalTime());

            // A missing feed must not throw, and the list taken earlier still holds both items.
            model.RssUrl = Path.Combine(dir, "missing.xml");
            Assert.Equal(2, items.Count);
        }

        [Fact]
        public void SetReadLogsALinkOnce()
        {
            var model = Load("read.log");
            model.SetRead("http://a/2");
            DateTime? first = model.GetRead("http://a/2");
            Assert.NotNull(first);
            Assert.Null(model.GetRead("http://a/1"));

            // Marking again keeps the first time and adds no line, so the log stays at the two
            // lines one marked link leaves.
            model.SetRead("http://a/2");
            Assert.Equal(first, model.GetRead("http://a/2"));
            Assert.Equal(2, File.ReadAllLines(model.CSV_FILENAME).Length);

            // A new model on the same log sees the mark, so marks outlive the instance.
            Assert.Equal(new[] { false, true }, Load("read.log").RssItems.Select(i => i.Read));
        }

        [Fact]
        public void ChangingTheLogReloadsReadFlags()
        {
            var model = Load("read.log");
            model.SetRead("http://a/1");
            // Switching logs reloads flags without a new RssUrl: the unused other.log leaves both
            // unread, and going back restores the first item's mark.
            model.CSV_FILENAME = Path.Combine(dir, "other.log");
            Assert.Equal(new[] { false, false }, model.RssItems.Select(i => i.Read));
            model.CSV_FILENAME = Path.Combine(dir, "read.log");
            Assert.Equal(new[] { true, false }, model.RssItems.Select(i => i.Read));
        }
    }
}
