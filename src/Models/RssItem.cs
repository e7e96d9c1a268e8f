/*
 * One feed entry: title, link, description, publication time, and whether it was marked read.
 */
using System;

namespace CyvaRo.Models
{
    public class RssItem
    {
        public string Title { get; set; }
        public string Link { get; set; }
        public string Description { get; set; }
        public DateTime PubDate { get; set; }
        public bool Read { get; set; }
    }
}
