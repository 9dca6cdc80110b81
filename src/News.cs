/*
 * XML-serializable news entries, each with an id, an image source and an image link stored as
 * attributes; the cached variant adds an imageCache attribute. News and CachedNews are list types
 * that carry the XML root names for each kind.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZalveLix
{
    public class NewsItem
    {
        [XmlAttribute("id")]
        public uint ID;

        /// <summary>
        /// Fields start as empty strings, so an entry read without that attribute holds empty text,
        /// not null.
        /// </summary>
        [XmlAttribute("imageSource")]
        public string ImageSource = string.Empty;

        [XmlAttribute("imageLink")]
        public string ImageLink = string.Empty;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create items while reading.
        /// </summary>
        public NewsItem()
        {
        }

        public NewsItem(uint id, string imageSource, string imageLink)
        {
            ID = id;
            ImageSource = imageSource;
            ImageLink = imageLink;
        }
    }

    public class CachedNewsItem : NewsItem
    {
        [XmlAttribute("imageCache")]
        public string ImageCache = string.Empty;

        public CachedNewsItem()
        {
        }

        public CachedNewsItem(uint id, string imageSource, string imageLink, string imageCache) : base(id, imageSource, imageLink)
        {
            ImageCache = imageCache;
        }

        /// <summary>
        /// Copies the three base fields from item and adds the cache value.
        /// </summary>
        public CachedNewsItem(NewsItem item, string imageCache)
            : base(item.ID, item.ImageSource, item.ImageLink)
        {
            ImageCache = imageCache;
        }
    }

    [XmlRoot("News")]
    public class News: List<NewsItem>
    {
        public News()
            : base()
        {
        }
    }

    [XmlRoot("CachedNews")]
    public class CachedNews : List<CachedNewsItem>
    {
        public CachedNews()
            : base()
        {
        }
    }
}
