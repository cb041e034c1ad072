/*
 * Checks the events D4Application raises to its subscribers (messages, traces and news) and the
 * Atom round trip of News. Player reuses D4Application.Instance when one exists, so tests share
 * one object. Each test removes its handler before asserting, leaving no handler behind for the
 * others.
 */
using System;
using System.IO;
using System.ServiceModel.Syndication;
using System.Xml;
using Xunit;

namespace EVDEZA.Connection.Tests
{
    public class PlayerEventsTests
    {
        private static D4Application Player()
        {
            return D4Application.Instance ?? new D4Application();
        }

        [Fact]
        public void Message_ReachesTheHandlerWhichSetsTheResult()
        {
            D4Application player = Player();
            int calls = 0;
            DotNetPlayerDomainMessage handler = token => { calls++; token.Result = "done " + token.MessageData; };
            player.OnMessage += handler;
            MessageToken message = new MessageToken("job");
            player.SendMessage(message);
            // A null message is expected not to reach the handler, which keeps the call count at
            // one.
            player.SendMessage(null);
            player.OnMessage -= handler;

            Assert.Equal(1, calls);
            Assert.Equal("done job", message.Result);
        }

        [Fact]
        public void Trace_PassesNullsThrough()
        {
            D4Application player = Player();
            string received = "unset";
            // traceName arrives as null, shown here by the "null" text.
            DotNetPlayerDomainTrace handler = (trace, traceName) => received = trace + "|" + (traceName ?? "null");
            player.OnTrace += handler;
            player.SendTrace("text", null);
            player.OnTrace -= handler;

            Assert.Equal("text|null", received);
        }

        [Fact]
        public void News_IsPublishedOnConstructionAsACopy()
        {
            D4Application player = Player();
            News received = null;
            DotNetPlayerDomainNews handler = token => received = token.NewsItem;
            player.OnNews += handler;
            // The constructor publishes the news before the object initializer sets MajCount to 4.
            // The published copy therefore still holds 0, while its other fields match.
            News news = new News("id1", "summary", "content", false) { MajCount = 4 };
            player.OnNews -= handler;

            Assert.NotSame(news, received);
            Assert.Equal("id1", received.Id);
            Assert.Equal("content", received.Content);
            Assert.False(received.Status);
            Assert.Equal(0, received.MajCount);
        }

        [Fact]
        public void News_SyndicationRoundTrip()
        {
            News news = new News { Id = "n2", Summary = "s", Content = "c", Status = false, StatusInfos = "late", MajCount = 3, OpenOnTaskFlow = true };
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                // Writes the item as Atom 1.0 text and loads it back, so every News field checked
                // below crosses real XML.
                news.GetSyndicationItem().GetAtom10Formatter().WriteTo(writer);
            }
            SyndicationItem item = SyndicationItem.Load(XmlReader.Create(new StringReader(text.ToString())));

            News read = new News(item);

            Assert.Equal("n2", read.Id);
            Assert.Equal("s", read.Summary);
            Assert.Equal("c", read.Content);
            Assert.False(read.Status);
            Assert.Equal("late", read.StatusInfos);
            Assert.Equal(3, read.MajCount);
            Assert.True(read.OpenOnTaskFlow);
            // Compared in the sortable "s" format, which stops at whole seconds.
            Assert.Equal(news.Date.ToString("s"), read.Date.ToString("s"));
        }
    }
}
