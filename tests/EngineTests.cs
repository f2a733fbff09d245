/*
 * Exercises the networking engine through its static helpers and through pairs of live instances.
 * It covers length-prefixed frame reading and writing, the signed offline notice and the
 * announcements that feed the peer list, the timed expiry of silent peers, and the refusal of
 * malformed or repeated chat messages. Engines are built from test options and fixed certificates
 * in Support. Peers are driven by handing Observe raw announcement bytes with a sender address,
 * instead of real broadcasts. Tests that start listeners call Support.NewRoot first, so each gets
 * a fresh data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace VelvoRo.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Builds a raw frame whose 4-byte big-endian length header may disagree with the body, so
        /// Read can be fed headers that do not match; for example, a length of 1 becomes the header
        /// bytes 00 00 00 01.
        /// </summary>
        static byte[] Frame(int length, byte[] body)
        {
            var frame = new MemoryStream();
            frame.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(length)), 0, 4);
            frame.Write(body, 0, body.Length);
            frame.Position = 0;
            return frame.ToArray();
        }

        [Fact]
        public void FramesRefuseBadLengthsAndInvalidText()
        {
            var written = new MemoryStream();
            // A round trip through Write and Read must give back the same JSON object.
            Engine.Write(written, new { type = "ack", id = "1" });
            written.Position = 0;
            Assert.Equal("ack", Engine.Read(written)["type"]);
            // Even with a matching length, a one-byte body that is not a complete object is
            // refused as invalid data.
            Assert.Throws<InvalidDataException>(() => Engine.Read(new MemoryStream(Frame(1, new byte[] { 0x7b }))));
            // A header one above MaximumFrame is refused before any body is read; the body here is
            // empty.
            Assert.Throws<InvalidDataException>(() => Engine.Read(new MemoryStream(Frame(Engine.MaximumFrame + 1, new byte[0]))));
            // The bytes 0xFF 0xFE are not valid UTF-8, so decoding fails with an ArgumentException
            // or one of its subclasses.
            Assert.ThrowsAny<ArgumentException>(() => Engine.Read(new MemoryStream(Frame(4, new byte[] { 0x7b, 0xff, 0xfe, 0x7d }))));
            // A text field of MaximumFrame characters makes the encoded frame exceed the limit,
            // and Write refuses it with a plain Exception, the exact type Assert.Throws demands.
            Assert.Throws<Exception>(() => Engine.Write(new MemoryStream(), new { text = new string('x', Engine.MaximumFrame) }));
        }

        [Fact]
        public void OfflineNoticeMustBeSignedFreshAndNewerThanTheLastOne()
        {
            using (var own = new Engine(Support.Options("Anna"), Support.First, false))
            using (var other = new Engine(Support.Options("Bernd"), Support.Second, false))
            {
                // Builds an online announcement for the other engine with any timestamp in ticks,
                // so the test controls the order of events.
                Func<long, byte[]> announce = time => Encoding.UTF8.GetBytes(Store.Json(new { protocol = "VelvoRo1", id = other.Id, name = "Bernd", port = 4000, time = time }));
                byte[] older = other.OfflineAnnouncement();
                // The pause makes the notice made later strictly newer than older, with the
                // announcement below falling between the two.
                System.Threading.Thread.Sleep(20);
                own.Observe(announce(DateTime.UtcNow.Ticks), IPAddress.Loopback);
                var notice = Store.Parse<Dictionary<string, object>>(Encoding.UTF8.GetString(other.OfflineAnnouncement()));
                Assert.True(Engine.ValidOffline(notice));
                // Changing the time by one tick no longer matches the signature, so the copy is
                // refused.
                var forged = new Dictionary<string, object>(notice) { ["time"] = Convert.ToInt64(notice["time"]) + 1 };
                Assert.False(Engine.ValidOffline(forged));
                var stale = Store.Parse<Dictionary<string, object>>(Encoding.UTF8.GetString(older));
                // Backdated five minutes, the notice is refused as no longer fresh.
                stale["time"] = DateTime.UtcNow.AddMinutes(-5).Ticks;
                Assert.False(Engine.ValidOffline(stale));
                // Putting another engine's id under the same signature also fails.
                var foreign = new Dictionary<string, object>(notice) { ["id"] = own.Id };
                Assert.False(Engine.ValidOffline(foreign));
                // A valid notice removes the peer from the list.
                own.Observe(Encoding.UTF8.GetBytes(Store.Json(notice)), IPAddress.Loopback);
                Assert.Empty(own.Peers());
                // A delayed announcement and an older notice cannot bring the peer back or count twice.
                own.Observe(announce(Convert.ToInt64(notice["time"]) - 1), IPAddress.Loopback);
                Assert.Empty(own.Peers());
                // A fresh announcement restores the peer, and the notice made before it is older,
                // so replaying it cannot remove the peer again.
                own.Observe(announce(DateTime.UtcNow.Ticks), IPAddress.Loopback);
                own.Observe(older, IPAddress.Loopback);
                Assert.Single(own.Peers());
                // Announcements from outside the local networks are ignored.
                using (var third = new Engine(Support.Options("Carla"), Support.MakeCertificate("Carla"), false))
                    own.Observe(Encoding.UTF8.GetBytes(Store.Json(new { protocol = "VelvoRo1", id = third.Id, name = "Carla", port = 4000, time = DateTime.UtcNow.Ticks })), IPAddress.Parse("203.0.113.7"));
                Assert.Single(own.Peers());
            }
        }

        [Fact]
        public void PeerExpiresAfterTwentySecondsWithoutAnnouncement()
        {
            Support.NewRoot();
            using (var own = new Engine(Support.Options("Anna"), Support.First, false))
            using (var other = new Engine(Support.Options("Bernd"), Support.Second, false))
            {
                own.Observe(Encoding.UTF8.GetBytes(Store.Json(new { protocol = "VelvoRo1", id = other.Id, name = "Bernd", port = 4000, time = DateTime.UtcNow.Ticks })), IPAddress.Loopback);
                // Ages the peer to two seconds inside the timeout, so it must survive the first
                // checks after Start.
                own.Peers()[0].Seen = DateTime.UtcNow.AddSeconds(-(Engine.PeerTimeoutSeconds - 2));
                own.Start();
                System.Threading.Thread.Sleep(500);
                Assert.Single(own.Peers());
                // Now one second past the timeout, the engine must drop the peer within eight
                // seconds.
                own.Peers()[0].Seen = DateTime.UtcNow.AddSeconds(-(Engine.PeerTimeoutSeconds + 1));
                Support.WaitFor(() => own.Peers().Length == 0, 8000);
            }
        }

        [Fact]
        public void MessageWithoutAGuidOrWithoutTextIsRefused()
        {
            Support.NewRoot();
            var received = new List<Entry>();
            using (var receiver = new Engine(Support.Options("Bernd"), Support.Second, false))
            using (var sender = new Engine(Support.Options("Anna"), Support.First, false))
            {
                receiver.Message += entry => received.Add(entry);
                receiver.Start(); sender.Start();
                // The receiver is reached directly on loopback by its port, without discovery.
                var peer = new Peer { Address = "127.0.0.1", Port = receiver.Port };
                // An Id that is not a GUID fails the send, and Wait wraps the fault in an
                // AggregateException.
                Assert.Throws<AggregateException>(() => sender.Send(peer, new Entry { Id = "keine-kennung", Text = "Hallo" }).Wait());
                // Text of only whitespace is refused the same way.
                Assert.Throws<AggregateException>(() => sender.Send(peer, new Entry { Id = Guid.NewGuid().ToString(), Text = " " }).Wait());
                var entry = new Entry { Id = Guid.NewGuid().ToString(), Text = "Hallo" };
                // Sending the same entry twice raises Message only once, so the receiver drops the
                // repeat.
                sender.Send(peer, entry).Wait();
                sender.Send(peer, entry).Wait();
                Assert.Single(received);
            }
        }
    }
}
