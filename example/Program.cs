/*
 * Sends each command-line message to a queue as a delayed message, then connects a consumer that
 * prints, confirms and counts each arrival, and waits until every message has arrived or the wait
 * runs out. All sends happen before Connect, so the messages reach the consumer through the queue.
 * The handler's counter is shared with the wait loop through Interlocked.
 */
using System;
using System.Linq;
using System.Threading;
using CommonUtil.RabbitMQ;

namespace Example
{
    /// <summary>
    /// 用法: dotnet run --project example -- 模式 队列 延迟秒数 消息...
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Arguments are read by position without checks, so fewer than three arguments or a
            // non-numeric mode or delay throws before any client is made.
            var mode = int.Parse(args[0]);
            var queue = args[1];
            var delay = int.Parse(args[2]);
            var messages = args.Skip(3).ToArray();
            var received = 0;

            var client = new MQClientFullChannel(queue);
            client.OnConnected += p => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} connected {p.HostName}");
            client.OnDisConnected += p => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} disconnected {p.HostName}");
            client.OnMessage += m =>
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} received {m.Content} ({m.RoutingKey})");
                m.Confirm();
                // Counted only after Confirm, so the wait loop ends once each message has been
                // settled, not just printed.
                Interlocked.Increment(ref received);
            };

            foreach (var message in messages)
            {
                var result = client.SendDelayMessage(mode, message, DateTime.Now.AddSeconds(delay));
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} send {message}: {result}");
            }
            Console.WriteLine("connect: " + client.Connect(mode));

            // The wait allows ten seconds past the delay, e.g. a delay of 5 gives up 15 seconds
            // after this line.
            var until = DateTime.Now.AddSeconds(delay + 10);
            while (received < messages.Length && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine($"received {received} of {messages.Length}");
            client.Close();
        }
    }
}
