using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommonUtil.RabbitMQ;
using RabbitMQ.Client;
using Xunit;

namespace CommonUtil.Tests
{
    /// <summary>
    /// Runs against the local broker that .ci/run starts, with the settings in src/appsettings.json.
    /// </summary>
    public class MQClientFullChannelTests
    {
        private static string NewQueue()
        {
            return "test-" + Guid.NewGuid().ToString();
        }

        private static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < until)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// Ready messages in the queue, read with the client library directly.
        /// </summary>
        private static uint MessageCount(string queue)
        {
            var factory = new ConnectionFactory { HostName = "localhost", UserName = "guest", Password = "guest" };
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                return channel.MessageCount(queue);
            }
        }

        /// <summary>
        /// A client whose handler records each message and settles it with Confirm or Fail.
        /// </summary>
        private static MQClientFullChannel Consumer(string queue, List<string> received, bool confirm = true)
        {
            var client = new MQClientFullChannel(queue);
            client.OnMessage += m =>
            {
                lock (received)
                {
                    received.Add(m.Content + "|" + m.RoutingKey);
                }
                if (confirm)
                {
                    m.Confirm();
                }
                else
                {
                    m.Fail();
                }
            };
            return client;
        }

        [Fact]
        public void SentMessagesAreConsumedInOrderAndAcknowledged()
        {
            var queue = NewQueue();
            var received = new List<string>();
            var client = Consumer(queue, received);
            MQClientFullChannel.MQClientParam param;
            Assert.Equal("ok", client.GetParam(0, out param));
            Assert.Equal("ok", client.SendMessage(0, "one"));
            Assert.Equal("ok", MQClientFullChannel.SendMessageStatic(param, queue, "two"));

            Assert.Equal("ok", client.Connect(0));
            Assert.True(WaitFor(() => received.Count == 2));
            client.Close();

            Assert.Equal(new[] { "one|" + queue, "two|" + queue }, received);
            // Unacknowledged messages would be back in the queue once the consumer closed.
            Assert.Equal(0u, MessageCount(queue));
        }

        [Fact]
        public void DelayedMessageArrivesAtItsSendTime()
        {
            var queue = NewQueue();
            var received = new List<string>();
            var client = Consumer(queue, received);
            // A send time already past is sent at once, which also declares the queue for Connect.
            Assert.Equal("ok", client.SendDelayMessage(0, "past", DateTime.Now.AddSeconds(-1)));
            Assert.Equal("ok", client.Connect(0));
            Assert.True(WaitFor(() => received.Count == 1, 2000));

            Assert.Equal("ok", client.SendDelayMessage(0, "later", DateTime.Now.AddSeconds(2)));
            Thread.Sleep(1500);
            Assert.Single(received);
            Assert.True(WaitFor(() => received.Count == 2, 3000));
            client.Close();
            Assert.Equal(new[] { "past|" + queue, "later|" + queue }, received);
        }

        [Fact]
        public void SettingsAreReadFromConfiguration()
        {
            var client = new MQClientFullChannel(NewQueue());
            MQClientFullChannel.MQClientParam param;
            Assert.Equal("ok", client.GetParam(0, out param));
            Assert.Equal(("localhost", 5672, "guest", "guest", "/", 3),
                (param.HostName, param.Port, param.UserName, param.Password, param.VirtualHost, param.RetryCount));

            List<MQClientFullChannel.MQClientParam> all;
            Assert.Equal("ok", client.GetParam(out all));
            Assert.Equal(new[] { "localhost", "127.0.0.1" }, all.Select(p => p.HostName));

            Assert.Equal("Items下没有第[3]条记录", client.Connect(3));
        }

        [Fact]
        public void FailedMessageIsRejectedWithoutRequeue()
        {
            var queue = NewQueue();
            var received = new List<string>();
            var client = Consumer(queue, received, false);
            Assert.Equal("ok", client.SendMessage(0, "bad"));
            Assert.Equal("ok", client.Connect(0));
            Assert.True(WaitFor(() => received.Count == 1));
            Thread.Sleep(500);
            client.Close();

            Assert.Single(received);
            Assert.Equal(0u, MessageCount(queue));
        }

        [Fact]
        public void BadQueueNameAndUnreachableBrokerAreReported()
        {
            var unnamed = new MQClientFullChannel("");
            Assert.Equal("传入的参数不正确!", unnamed.SendMessage(0, "x"));
            Assert.Equal("传入的参数不正确!", unnamed.SendDelayMessage(0, "x", DateTime.Now.AddSeconds(5)));

            var logName = NewQueue();
            var client = new MQClientFullChannel(NewQueue(), logName);
            var nowhere = new MQClientFullChannel.MQClientParam { HostName = "localhost", Port = 1, UserName = "guest", Password = "guest", VirtualHost = "/" };
            var result = client.SendMessage(nowhere, "x");
            Assert.NotEqual("ok", result);
            var log = Path.Combine(AppContext.BaseDirectory, "logs", logName + ".log");
            Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(result)));
        }

        [Fact]
        public void CloseRaisesDisconnectedAndClientReconnects()
        {
            var queue = NewQueue();
            var received = new List<string>();
            var connected = 0;
            var disconnected = 0;
            var client = Consumer(queue, received);
            client.reConnectTime = 200;
            client.OnConnected += p => Interlocked.Increment(ref connected);
            client.OnDisConnected += p => Interlocked.Increment(ref disconnected);
            Assert.Equal("ok", client.SendMessage(0, "before"));
            Assert.Equal("ok", client.Connect(0));
            Assert.True(WaitFor(() => connected == 1 && received.Count == 1));

            client.Close();
            WaitFor(() => connected == 2);
            Assert.Equal((1, 2), (disconnected, connected));
            Assert.Equal("ok", client.SendMessage(0, "after"));
            Assert.True(WaitFor(() => received.Count == 2));
            Assert.Equal("after|" + queue, received[1]);

            client.reConnectTime = 0;
            client.Close();
        }
    }
}
