/*
 * Keeps a list of items parsed from an RSS feed and records which item links have been read in a
 * CSV file. Assigning a new RssUrl or CSV_FILENAME reloads the feed, rebuilding RssItems and
 * flagging each item whose link appears in the CSV. SetRead adds a link with the current time by
 * reading every stored row, adding one and rewriting the file. The constructor creates the CSV
 * context and description that all reads and writes share.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.ComponentModel;
using System.Windows.Documents;
using System.Xml.Linq;
using LINQtoCSV;
using System.IO;

namespace CyvaRo.Models
{
    public class RssModel
    {
        public ObservableCollectionEx<RssItem> RssItems { get; set; }

        private string _RssUrl;
        public string RssUrl 
        {
            get { return _RssUrl; }
            set 
            {
                // Reassigning the same URL is ignored, so the feed is not fetched again.
                if (value != _RssUrl)
                {
                    _RssUrl = value;
                    // The load runs synchronously inside the setter.
                    LoadRss(value);
                }
            }
        } 

        // CSV database
        CsvContext CsvContext;
        CsvFileDescription CsvFileDescription;

        private string _CSV_FILENAME;
        public string CSV_FILENAME 
        {
            get
            {
                return _CSV_FILENAME;
            }
            set 
            {
                if (value != _CSV_FILENAME)
                {
                    _CSV_FILENAME = value;
                    // Reloading recomputes each item's Read flag against the new file.
                    LoadRss(RssUrl);
                }
            }
        }

        public RssModel()
        {
            _CSV_FILENAME = AppDomain.CurrentDomain.BaseDirectory + "CyvaRo.log";

            CsvContext = new CsvContext();
            // The first line is a header row, so both reading and writing treat it as column
            // names.
            CsvFileDescription = new CsvFileDescription { FirstLineHasColumnNames = true };
            
            RssItems = new ObservableCollectionEx<RssItem>();
        }

        /// <summary>
        /// DateTime of readed link
        /// null = not readed
        /// </summary>
        /// <param name="link"></param>
        /// <returns></returns>
        public DateTime? GetRead(string link)
        {
            DateTime? res = null;
            // With no file yet, every link counts as unread and nothing is created.
            if (!System.IO.File.Exists(_CSV_FILENAME))
                return res;
            // Links are matched by exact string equality, and the first matching row supplies the
            // time.
            NewsLinkCSV readedLink = CsvContext.Read<NewsLinkCSV>(_CSV_FILENAME, CsvFileDescription).FirstOrDefault(r => r.Link == link);
            if (readedLink != null)
            {
                res = readedLink.Read;
            }
            return res;
        }
        /// <summary>
        /// set link to readed
        /// </summary>
        /// <param name="link"></param>
        public void SetRead(string link)
        {
            // A link already stored is left alone, so its first read time is kept and no duplicate
            // row is added.
            if (!GetRead(link).HasValue)
            {
                var all = System.IO.File.Exists(_CSV_FILENAME) ?
                    CsvContext.Read<NewsLinkCSV>(_CSV_FILENAME, CsvFileDescription).ToList()
                    :
                    new List<NewsLinkCSV>(); // read all readed links
                all.Add(new NewsLinkCSV()
                {
                    Link = link,
                    Read = DateTime.Now
                });
                CsvContext.Write(all, _CSV_FILENAME); // append
            }
        }
        // Load Rss from url address
        private void LoadRss(string url)
        {
            try
            {
                var rss = from x in XDocument.Load(url).Element("rss").Element("channel").Elements("item")
                          select x;

                // Clearing comes after the document is loaded and navigated, so a failure there
                // keeps the previous items, while a failure inside the loop leaves only the items
                // added so far.
                RssItems.Clear();
                foreach (var rssItem in rss)
                {
                    var item = new RssItem()
                    {
                        Read = GetRead(rssItem.Element("link").Value)==null ? false : true,
                        Link = rssItem.Element("link").Value,
                        Description = rssItem.Element("description").Value,
                        PubDate = Convert.ToDateTime(rssItem.Element("pubDate").Value),
                        Title = rssItem.Element("title").Value
                    };
                    RssItems.Add(item);
                }
            }
            catch { }
        }
    }

    public class NewsLinkCSV
    {
        /// <summary>
        /// FieldIndex fixes the column order as Link, then Read.
        /// </summary>
        [CsvColumn(FieldIndex = 1)]
        public string Link { get; set; }
        [CsvColumn(FieldIndex = 2)]
        public DateTime Read { get; set; }
    }
}
