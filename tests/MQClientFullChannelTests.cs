/*
 * Integration tests that drive MQClientFullChannel against a broker on localhost. Each test makes
 * a new queue with a GUID name, so tests never share messages. WaitFor polls for results that
 * arrive on the client's own threads. Broker opens a separate client-library channel to count or
 * alter queues, and Consumer builds a client whose handler records each message as
 * "content|routingKey". The tests cover send order and acknowledgement, delayed sends,
 * configuration, rejection, error logging, connect retries and reconnecting after the broker drops
 * the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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

        /// <summary>
        /// Checks every 50 ms and returns the condition checked once more at the deadline, so one
        /// that turns true just then still counts as met.
        /// </summary>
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
        /// Runs work on a channel of the client library's own, beside the client under test.
        /// </summary>
        private static T Broker<T>(Func<IModel, T> work)
        {
            // Uses the same host and credentials that SettingsAreReadFromConfiguration expects
            // from configuration item 0.
            var factory = new ConnectionFactory { HostName = "localhost", UserName = "guest", Password = "guest" };
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // Connection and channel are disposed when work returns, so work must finish with
                // the channel before returning.
                return work(channel);
            }
        }

        /// <summary>
        /// A client whose handler records each message and settles it with Confirm or Fail, or
        /// throws for the message "throw".
        /// </summary>
        private static MQClientFullChannel Consumer(string queue, List<string> received, bool confirm = true)
        {
            var client = new MQClientFullChannel(queue);
            client.OnMessage += m =>
            {
                // Locked because messages are added on the client's threads while the test thread
                // reads the list.
                lock (received)
                {
                    received.Add(m.Content + "|" + m.RoutingKey);
                }
                if (m.Content == "throw")
                {
                    // Thrown after the message is recorded but before Confirm or Fail, so the
                    // handler itself never settles this message.
                    throw new InvalidOperationException(m.Content);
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
            // The parameters for item 0 are kept so that the static send below goes to the same
            // broker.
            Assert.Equal("ok", client.GetParam(0, out param));
            // Both sends happen before Connect, so the messages wait in the queue and the order
            // check below tests the order in which the queue delivers them.
            Assert.Equal("ok", client.SendMessage(0, "one"));
            Assert.Equal("ok", MQClientFullChannel.SendMessageStatic(param, queue, "two"));

            Assert.Equal("ok", client.Connect(0));
            Assert.True(WaitFor(() => received.Count == 2));
            client.Close();

            // The routing key recorded for each message equals the queue name.
            Assert.Equal(new[] { "one|" + queue, "two|" + queue }, received);
            // Unacknowledged messages would be back in the queue once the consumer closed.
            Assert.Equal(0u, Broker(c => c.MessageCount(queue)));
        }

        [Fact]
        public void DelayedMessageArrivesAtItsSendTime()
        {
            var queue = NewQueue();
            var received = new List<string>();
            var client = Consumer(queue, received);
            var connected = false;
            client.OnConnected += p => connected = true;
            // Nothing was sent to the queue yet, so Connect has to declare it.
            Assert.Equal("ok", client.Connect(0));
            // OnConnected is awaited on its own before sending, apart from Connect's return value.
            Assert.True(WaitFor(() => connected));
            // A send time already past is sent at once.
            Assert.Equal("ok", client.SendDelayMessage(0, "past", DateTime.Now.AddSeconds(-1)));
            Assert.True(WaitFor(() => received.Count == 1, 2000));

            // With a send time two seconds ahead, the check at 1.5 s must still see only "past",
            // and the following 3 s window expects "later" between 1.5 and 4.5 seconds after
            // sending.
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
            // The tuple compares all six fields of configuration item 0 in one assertion.
            Assert.Equal(("localhost", 5672, "guest", "guest", "/", 3),
                (param.HostName, param.Port, param.UserName, param.Password, param.VirtualHost, param.RetryCount));

            List<MQClientFullChannel.MQClientParam> all;
            Assert.Equal("ok", client.GetParam(out all));
            // The configuration holds these two items, in this order.
            Assert.Equal(new[] { "localhost", "127.0.0.1" }, all.Select(p => p.HostName));

            // An index with no item in Items is reported as returned text, not as an exception.
            Assert.Equal("Items下没有第[3]条记录", client.Connect(3));
        }

        [Fact]
        public void FailedMessageIsRejectedWithoutRequeue()
        {
            var queue = NewQueue();
            var received = new List<string>();
            // With confirm false, the handler calls Fail for every message except "throw".
            var client = Consumer(queue, received, false);
            // A handler that throws must not hold up the next message.
            Assert.Equal("ok", client.SendMessage(0, "throw"));
            Assert.Equal("ok", client.SendMessage(0, "bad"));
            Assert.Equal("ok", client.Connect(0));
            Assert.True(WaitFor(() => received.Count == 2));
            // The extra half second gives time for any message put back in the queue to be
            // delivered again. A count still at 2 and an empty queue show neither message
            // returned.
            Thread.Sleep(500);
            client.Close();

            Assert.Equal(2, received.Count);
            Assert.Equal(0u, Broker(c => c.MessageCount(queue)));
        }

        [Fact]
        public void BadQueueNameAndUnreachableBrokerAreReported()
        {
            // An empty queue name is rejected with the same text by both send methods.
            var unnamed = new MQClientFullChannel("");
            Assert.Equal("传入的参数不正确!", unnamed.SendMessage(0, "x"));
            Assert.Equal("传入的参数不正确!", unnamed.SendDelayMessage(0, "x", DateTime.Now.AddSeconds(5)));

            var logName = NewQueue();
            // The second argument names the log file; a fresh name means a match can only come
            // from this test.
            var client = new MQClientFullChannel(NewQueue(), logName);
            // Port 1 has no broker, so the send fails and its error text is checked in the log.
            var nowhere = new MQClientFullChannel.MQClientParam { HostName = "localhost", Port = 1, UserName = "guest", Password = "guest", VirtualHost = "/" };
            var result = client.SendMessage(nowhere, "x");
            Assert.NotEqual("ok", result);
            var log = Path.Combine(AppContext.BaseDirectory, "logs", logName + ".log");
            Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(result)));
        }

        [Fact]
        public void FailedConnectIsRetriedOneAttemptAtATime()
        {
            var queue = NewQueue();
            // The same name declared non-durable makes Connect fail after its connection opened.
            Broker(c => c.QueueDeclare(queue, false, false, false, null));
            var connected = 0;
            var disconnected = 0;
            var client = new MQClientFullChannel(queue);
            // A short reconnect interval lets several failed attempts fit into the five-second
            // wait.
            client.reConnectTime = 200;
            client.OnConnected += p => Interlocked.Increment(ref connected);
            client.OnDisConnected += p => Interlocked.Increment(ref disconnected);
            MQClientFullChannel.MQClientParam param;
            Assert.Equal("ok", client.GetParam(0, out param));

            // A failed attempt returns; the retries don't nest inside it.
            Assert.True(Task.Run(() => client.ConnectInit(param)).Wait(5000));
            // Every failed attempt raises OnDisConnected, so four events mean at least four
            // attempts.
            Assert.True(WaitFor(() => disconnected >= 4));
            // Once the conflicting non-durable queue is gone, the next attempt can declare the
            // queue and succeed.
            Broker(c => c.QueueDelete(queue));
            Assert.True(WaitFor(() => connected == 1));
            // A further second with connected still at 1 shows the retries stop after the first
            // success.
            Thread.Sleep(1000);
            Assert.Equal(1, connected);

            client.reConnectTime = 0;
            client.Close();
        }

        [Fact]
        public void BrokerCloseReconnectsAndCloseStops()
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

            // Closing the dead channel takes the client library about 10 s before the reconnect.
            Process.Start("rabbitmqctl", new[] { "close_all_connections", "--global", "test" }).WaitForExit();
            // The 20 s limit covers the delay of about 10 s noted above.
            Assert.True(WaitFor(() => connected == 2, 20000));
            // Exactly one OnDisConnected is expected for this single drop.
            Assert.Equal(1, disconnected);
            // Sending and consuming after the reconnect show that the new channel works.
            Assert.Equal("ok", client.SendMessage(0, "after"));
            Assert.True(WaitFor(() => received.Count == 2));
            Assert.Equal("after|" + queue, received[1]);

            client.Close();
            // One more OnDisConnected comes from Close. After a second there is still no third
            // connect, which shows Close ends the reconnect loop.
            Thread.Sleep(1000);
            Assert.Equal((2, 2), (disconnected, connected));
        }
    }
}
