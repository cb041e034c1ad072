/*
 * News items are passed to subscribers of the application-wide news event. Send copies the item,
 * wraps the copy in a NewsMessageToken and hands it to the D4Application instance. That instance
 * raises OnNews for each handler. Because NewsMessageToken derives from MarshalByRefObject, other
 * application domains reach it by reference. Its null lifetime lease keeps such proxies from
 * expiring. News also converts to and from a SyndicationItem, so it can travel in a syndication
 * feed.
 */
using System;
using System.Windows;
using System.ServiceModel.Syndication;
using System.Xml;
using System.Xml.Serialization;

namespace EVDEZA.Connection
{
    [Serializable]
    public class NewsMessageToken : MarshalByRefObject
    {
        private News newsItem = null;
        public News NewsItem
        {
            get { return newsItem; }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public NewsMessageToken(News newsItem)
        {
            this.newsItem = newsItem;
        }
    }

    [Serializable]
    public class News
    {
        private DateTime date = DateTime.Now;
        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }

        private string id = string.Empty;
        public string Id
        {
            get { return id; }
            set { id = value; }
        }
        
        private string summary = string.Empty;
        public string Summary
        {
            get { return summary; }
            set { summary = value; }
        }

        private string content = string.Empty;
        public string Content
        {
            get { return content; }
            set { content = value; }
        }

        private bool status = true;
        public bool Status
        {
            get { return status; }
            set { status = value; }
        }

        private string statusInfos = string.Empty;
        public string StatusInfos
        {
            get { return statusInfos; }
            set { statusInfos = value; }
        }

        private int majCount = 0;
        public int MajCount
        {
            get { return majCount; }
            set { majCount = value; }
        }

        public bool openOnTaskFlow = false;
        public bool OpenOnTaskFlow
        {
            get { return openOnTaskFlow; }
            set { openOnTaskFlow = value; }
        }
        public News()
        {
        }

        /// <summary>
        /// A null item leaves every field at its default, with Date set to the time of
        /// construction.
        /// </summary>
        public News(SyndicationItem item)
        {
            SetSyndicationItem(item);
        }

        /// <summary>
        /// Only Date, Id, Summary, Content and Status are copied. StatusInfos, MajCount and
        /// OpenOnTaskFlow keep their defaults (empty, 0, false).
        /// </summary>
        public News(News clone)
        {
            date = clone.Date;
            id = clone.Id;
            summary = clone.Summary;
            Content = clone.Content;
            Status = clone.Status;
        }

        /// <summary>
        /// Constructing through this overload also publishes the item at once, as a copy made by
        /// the clone constructor.
        /// </summary>
        public News(string id, string summary, string content, bool status)
        {
            date = DateTime.Now;
            this.id = id;
            this.summary = summary;
            Content = content;
            Status = status;

            Send(new News(this));
        }

        public void Send()
        {
            Send(new News(this));
        }

        /// <summary>
        /// Nothing is sent when news is null or when no D4Application has been constructed yet.
        /// Instance is set by the first D4Application constructor.
        /// </summary>
        public void Send(News news)
        {
            if (news != null && D4Application.Instance != null)
            {
                NewsMessageToken messageToken = new NewsMessageToken(news);
                D4Application.Instance.SendNews(messageToken);
            }
        }

        public SyndicationItem GetSyndicationItem()
        {
            SyndicationItem item = new SyndicationItem();
            item.Id = Id;
            item.Summary = new TextSyndicationContent(Summary, TextSyndicationContentKind.Plaintext);
            item.Content = new TextSyndicationContent(Content, TextSyndicationContentKind.Plaintext);
            // The four fields with no syndication equivalent travel as attribute extensions. Their
            // text comes from ToString, for example true becomes "True" and 3 becomes "3".
            // SetSyndicationItem parses these strings back.
            item.AttributeExtensions.Add(new XmlQualifiedName("status"), Status.ToString());
            item.AttributeExtensions.Add(new XmlQualifiedName("statusInfos"), StatusInfos.ToString());
            item.PublishDate = Date;
            item.AttributeExtensions.Add(new XmlQualifiedName("MajCount"), MajCount.ToString());
            item.AttributeExtensions.Add(new XmlQualifiedName("OpenOnTaskFlow"), OpenOnTaskFlow.ToString());
            return item;
        }

        /// <summary>
        /// Attributes that are absent leave the current values unchanged. A malformed value makes
        /// bool.Parse or int.Parse throw, after the earlier fields have already been assigned.
        /// Summary must be non-null here.
        /// </summary>
        public void SetSyndicationItem(SyndicationItem item)
        {
            if (item != null)
            {
                // Only the DateTime part of the publish date is kept, so its UTC offset is
                // dropped.
                Date = item.PublishDate.DateTime;
                Id = item.Id;
                Summary = item.Summary.Text;
                // Content of any other kind, such as XML or URL content, leaves the current
                // Content as it is.
                if (item.Content is TextSyndicationContent)
                    Content = ((TextSyndicationContent)item.Content).Text;
                if (item.AttributeExtensions.ContainsKey(new XmlQualifiedName("status")))
                    Status = bool.Parse(item.AttributeExtensions[new XmlQualifiedName("status")]);
                if (item.AttributeExtensions.ContainsKey(new XmlQualifiedName("statusInfos")))
                    StatusInfos = item.AttributeExtensions[new XmlQualifiedName("statusInfos")];
                if (item.AttributeExtensions.ContainsKey(new XmlQualifiedName("MajCount")))
                    MajCount = int.Parse(item.AttributeExtensions[new XmlQualifiedName("MajCount")]);
                if (item.AttributeExtensions.ContainsKey(new XmlQualifiedName("OpenOnTaskFlow")))
                    OpenOnTaskFlow = bool.Parse(item.AttributeExtensions[new XmlQualifiedName("OpenOnTaskFlow")]);
            }
        }
    }
}
