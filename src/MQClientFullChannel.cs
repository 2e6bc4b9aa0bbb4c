/*
 * Wraps a RabbitMQ client that publishes plain and delayed durable messages and runs one consumer
 * on a named queue, with broker settings either passed in or read from the MQConfig configuration
 * section. Each send opens its own connection and channel, declares its queue, publishes, and
 * closes both again, returning "ok" or an error text instead of throwing. Delayed sends park the
 * message in a temporary queue whose TTL expires into the shared direct exchange, and ConnectInit
 * binds the consumer queue to that exchange so both paths end in the same queue. The receiving
 * side keeps one long-lived connection and channel in shared properties, hands each delivery to a
 * single OnMessage handler, and acks or rejects it from the flag that handler sets. When the
 * connection is lost it raises OnDisConnected and, if reConnectTime is positive, rebuilds the
 * consumer after that delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CommonUtil.RabbitMQ
{
    public class MQClientFullChannel : IDisposable
    {
        /// <summary>
        /// Settings for one broker, filled either by GetParam from configuration or by the caller;
        /// every send and ConnectInit copies HostName, Port, UserName, Password and VirtualHost
        /// into a new ConnectionFactory.
        /// </summary>
        public class MQClientParam
        {
            public string HostName { get; set; }
            public Int32 Port { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            /// <summary>
            /// 虚拟主机
            /// </summary>
            public string VirtualHost { get; set; }
            /// <summary>
            /// 重试链接次数
            /// </summary>
            public Int32 RetryCount { get; set; }
        }

        /// <summary>
        /// RabbitMQ集群配置
        /// </summary>
        public class RabbitMQSetCluster
        {
            /// <summary>
            /// Fixed connection values exposed only through the getters below; HostNameList hands
            /// out the list instance itself, so a caller that changes it changes it for this object
            /// as well.
            /// </summary>
            private string hostname = "203.0.113.10";

            private List<string> listhostname = new List<string>() { "203.0.113.10", "203.0.113.11", "203.0.113.12" };

            private int port = 8102;

            private string username = "mq_user";
            private string password = "<password>";
            public string HostName
            {
                get { return this.hostname; }
            }
            public List<string> HostNameList
            {
                get { return this.listhostname; }
            }

            public int Port
            {
                get { return this.port; }
            }
            public string UserName
            {
                get { return this.username; }
            }
            public string Password
            {
                get { return this.password; }
            }
        }
        /// <summary>
        /// Passed to the OnMessage handler for one delivery. IsOperationOk starts false, so unless
        /// the handler calls Confirm, consumer_Received rejects the message without requeue.
        /// consumer_Received always sets Topic to an empty string.
        /// </summary>
        public class EventMessageResultCluster
        {
            public string Topic { get; set; }

            public string Content { get; set; }

            public bool IsOperationOk { get; set; }
            /// <summary>
            /// 确认处理成功，从队列中移除
            /// </summary>
            public void Confirm()
            {
                this.IsOperationOk = true;
            }
            /// <summary>
            /// 处理失败，消息被拒绝
            /// </summary>
            public void Fail()
            {
                this.IsOperationOk = false;
            }

            public string ConsumerTag { get; set; }
            public string RoutingKey { get; set; }
        }
        public delegate void ActionEvent(EventMessageResultCluster result);

        /// <summary>
        /// 添加消息事件
        /// </summary>
        private ActionEvent _onMessage;
        /// <summary>
        /// 添加已链接事件
        /// </summary>
        private Action<MQClientParam> _onConnected;
        /// <summary>
        /// 添加断开链接事件
        /// </summary>
        private Action<MQClientParam> _onDisConnected;
        /// <summary>
        /// 消息通道
        /// </summary>
        public IModel channelReceive { get; internal set; }
        /// <summary>
        /// 消息连接
        /// </summary>
        public IConnection connectionReceive { get; internal set; }
        /// <summary>
        /// mq名称
        /// </summary>
        public string queueName { get; set; }
        /// <summary>
        /// log标识名称
        /// </summary>
        public string logName { get; set; }
        /// <summary>
        /// 断开重连间隔时间
        /// </summary>
        public int reConnectTime { get; set; }
        /// <summary>
        /// None of the constructors sets reConnectTime, so it stays 0 and the manual reconnect in
        /// ConnectInit stays off until a caller sets a positive value.
        /// </summary>
        public MQClientFullChannel()
        {
            this.queueName = "";
            this.logName = "MQ日志";
        }
        public MQClientFullChannel(string qname)
        {
            this.queueName = qname;
            this.logName = "MQ日志";
        }
        public MQClientFullChannel(string qname,string lname)
        {
            this.queueName = qname;
            this.logName = lname;
        }
        /// <summary>
        /// Releases only the receive connection and channel opened by ConnectInit. The send methods
        /// open and close their own, so for a client used only to send, both are null and nothing
        /// happens.
        /// </summary>
        public void Dispose()
        {
            if (this.connectionReceive != null)
            {
                this.connectionReceive.Dispose();
            }
            if (this.channelReceive != null)
            {
                this.channelReceive.Dispose();
            }
        }
        /// <summary>
        /// 发送消息(静态)
        /// </summary>
        /// <param name="param">MQ参数</param>
        /// <param name="mqname"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string SendMessageStatic(MQClientParam param,string mqname,string message)
        {
            // The queue name goes in through the constructor because the two-argument SendMessage
            // reads it from queueName; the using block then disposes a client that holds no
            // receive connection.
            using (var mqclient = new MQClientFullChannel(mqname))
            {
                return mqclient.SendMessage(param, message);
            }
        }
        /// <summary>
        /// 发送消息(静态)
        /// </summary>
        /// <param name="mode">模式</param>
        /// <param name="mqname"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string SendMessageStatic(int mode, string mqname, string message)
        {
            using (var mqclient = new MQClientFullChannel(mqname))
            {
                return mqclient.SendMessage(mode, message);
            }
        }
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="param">MQ参数</param>
        /// <param name="message"></param>
        /// <returns></returns>
        public string SendMessage(MQClientParam param,string mqname,string message)
        {
            try
            {
                // A new connection is opened and closed for every message, so each call pays the
                // full connect cost and keeps no state on the instance.
                var factory = new ConnectionFactory();
                factory.HostName = param.HostName;
                factory.UserName = param.UserName;
                factory.Password = param.Password;
                factory.Port = param.Port;
                factory.VirtualHost = param.VirtualHost;
                using (var connection = factory.CreateConnection())
                {
                    using (var channel = connection.CreateModel())
                    {
                        // Declares the queue durable, non-exclusive and not auto-deleted with no
                        // arguments, so a send also creates a missing queue. The broker refuses
                        // the declaration if the queue already exists with other settings, and
                        // that error comes back as the return text.
                        channel.QueueDeclare(mqname, true, false, false, null);
                        var properties = channel.CreateBasicProperties();
                        properties.DeliveryMode = 2; // 2：持久化消息，1非持久；
                        // Persistent = true sets the same delivery mode 2 as the line above.
                        properties.Persistent = true;
                        var value = System.Text.Encoding.UTF8.GetBytes(message);
                        // Publishing to the default exchange with the queue name as routing key
                        // delivers straight to that queue.
                        channel.BasicPublish("", mqname, properties, value);
                    }
                }
                return "ok";
            }
            catch (Exception ex)
            {
                // Logging runs on a background task, so the caller gets the error text without
                // waiting for the log write.
                Task.Run(() =>
                {
                    LogUtil.Error(ex.Message, this.logName);
                });
                return ex.Message;
            }
        }
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="param">MQ参数</param>
        /// <param name="message"></param>
        /// <returns></returns>
        public string SendMessage(MQClientParam param, string message)
        {
            // Both wrappers without a queue argument need a non-blank queueName from the
            // constructor and return an error text rather than publish to an empty name.
            var mqname = this.queueName;
            if (string.IsNullOrWhiteSpace(mqname))
            {
                return "传入的参数不正确!";
            }
            return SendMessage(param, mqname, message);
        }
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="mode">模式</param>
        /// <param name="mqname"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public string SendMessage(int mode, string mqname, string message)
        {
            MQClientParam param;
            // GetParam returns "ok" on success and any other text is its error message, passed
            // back unchanged; every public send and connect method here uses the same string
            // convention.
            var getparam = GetParam(mode, out param);
            if (getparam != "ok")
            {
                return getparam;
            }
            return SendMessage(param,mqname, message);
        }
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="mode">模式</param>
        /// <param name="message"></param>
        /// <returns></returns>
        public string SendMessage(int mode, string message)
        {
            var mqname = this.queueName;
            if (string.IsNullOrWhiteSpace(mqname))
            {
                return "传入的参数不正确!";
            }
            return SendMessage(mode,mqname, message);
        }
        /// <summary>
        /// 发送延迟消息(精确到毫秒)
        /// </summary>
        /// <param name="param">MQ参数</param>
        /// <param name="message"></param>
        /// <param name="sendtime">发送时间(该时间大于当前时间才生效，否则直接发送)</param>
        /// <returns></returns>
        public string SendDelayMessage(MQClientParam param,string mqname, string message, DateTime sendtime)
        {
            try
            {
                // A send time that is not in the future goes out as a normal message through
                // SendMessage, with no temporary queue.
                if (sendtime <= DateTime.Now)
                {
                    return this.SendMessage(param,mqname, message);
                }
                var totalMilliseconds = (sendtime - DateTime.Now).TotalMilliseconds;
                // Rounds the remaining time to whole milliseconds: a send time 30.4004 seconds
                // away gives 30400.4, which is formatted as "30400" and parsed to 30400.
                var milliseconds = Int64.Parse(totalMilliseconds.ToString("f0"));
                var factory = new ConnectionFactory();
                factory.HostName = param.HostName;
                factory.UserName = param.UserName;
                factory.Password = param.Password;
                factory.Port = param.Port;
                factory.VirtualHost = param.VirtualHost;
                using (var connection = factory.CreateConnection())
                {
                    using (var channel = connection.CreateModel())
                    {
                        Dictionary<string, object> args = new Dictionary<string, object>();
                        // x-expires deletes the temporary queue once it has gone unused for the
                        // delay plus five minutes. With a 30400 ms delay that is 330400 ms, which
                        // leaves time for the message to expire and be dead-lettered before the
                        // queue is removed.
                        args.Add("x-expires", milliseconds+5*60*1000);//5分钟
                        args.Add("x-message-ttl", milliseconds);//从发送消息的时间开始计算
                        args.Add("x-dead-letter-exchange", "exchange-direct");//当消息的过期后把消息发送到 DIRECT这个交换机上。 
                        // Nothing consumes the temporary queue, so the message expires there and
                        // the broker republishes it to exchange-direct with routing key mqname. It
                        // reaches mqname only if a binding for that key exists, and ConnectInit
                        // creates that binding.
                        args.Add("x-dead-letter-routing-key", mqname);
                        // x-message-ttl is a queue argument that applies to every message in the
                        // queue, so each delay gets its own queue, named with a new GUID.
                        string queue_name = "duomaitime" + Guid.NewGuid().ToString();
                        channel.ExchangeDeclare("exchange-direct", "direct"); //声明死信交换机 （死信是在rabbitmq中叫法 姑且这样叫）
                        channel.QueueDeclare(queue_name, true, false, false, args); //声明死信队列用来 缓存消息
                        var properties = channel.CreateBasicProperties();
                        properties.DeliveryMode = 2; // 2：持久化消息，1非持久；
                        properties.Persistent = true;
                        var value = System.Text.Encoding.UTF8.GetBytes(message);
//发送带延迟时间 并设置过期属性的消息// 
                        channel.BasicPublish("", queue_name, properties, value);
                    }
                }
                return "ok";
            }
            catch (Exception ex)
            {
                // Unlike SendMessage, a failure here returns the full exception text including the
                // stack trace, and nothing is logged.
                return ex.ToString();
            }
        }
        /// <summary>
        /// 发送延迟消息(精确到毫秒)
        /// </summary>
        /// <param name="param">MQ参数</param>
        /// <param name="message"></param>
        /// <param name="sendtime">发送时间(该时间大于当前时间才生效，否则直接发送)</param>
        /// <returns></returns>
        public string SendDelayMessage(MQClientParam param,  string message, DateTime sendtime)
        {
            string mqname = this.queueName;
            if (string.IsNullOrWhiteSpace(mqname))
            {
                return "传入的参数不正确!";
            }
            return SendDelayMessage(param, mqname, message, sendtime);
        }
        /// <summary>
        /// 发送延迟消息(精确到毫秒)
        /// </summary>
        /// <param name="mode">模式</param>
        /// <param name="mqname"></param>
        /// <param name="message"></param>
        /// <param name="sendtime">发送时间(该时间大于当前时间才生效，否则直接发送)</param>
        /// <returns></returns>
        public string SendDelayMessage(int mode, string mqname, string message, DateTime sendtime)
        {
            MQClientParam param;
            var getparam = GetParam(mode, out param);
            if (getparam != "ok")
            {
                return getparam;
            }
            return SendDelayMessage(param, mqname, message, sendtime);
        }
        /// <summary>
        /// 发送延迟消息(精确到毫秒)
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="message"></param>
        /// <param name="sendtime">发送时间(该时间大于当前时间才生效，否则直接发送)</param>
        /// <returns></returns>
        public string SendDelayMessage(int mode, string message, DateTime sendtime)
        {
            // queueName is checked before configuration is read, so a blank name fails without
            // touching configuration.
            string mqname = this.queueName;
            if (string.IsNullOrWhiteSpace(mqname))
            {
                return "传入的参数不正确!";
            }
            MQClientParam param;
            var getparam = GetParam(mode, out param);
            if (getparam != "ok")
            {
                return getparam;
            }
            return SendDelayMessage(param, mqname, message, sendtime);
        }

        /// <summary>
        /// 添加消息事件
        /// </summary>
        public event ActionEvent OnMessage
        {
            add
            {
                // Only the first handler is stored. An add while a handler is already set is
                // ignored, so a second subscriber must remove the first before it can take over.
                if (_onMessage == null)
                {
                    _onMessage += value;
                }
            }
            remove
            {
                // Removing a handler other than the stored one leaves the stored handler in place.
                if (_onMessage != null)
                {
                    _onMessage -= value;
                }
            }
        }
        /// <summary>
        /// 添加连接成功事件
        /// </summary>
        public event Action<MQClientParam> OnConnected
        {
            add
            {
                // Same single-handler rule as OnMessage: later adds are ignored while one handler
                // is set.
                if (_onConnected == null)
                {
                    _onConnected += value;
                }
            }
            remove
            {
                if (_onConnected != null)
                {
                    _onConnected -= value;
                }
            }
        }
        /// <summary>
        /// 建立连接
        /// </summary>
        public void Connected(MQClientParam param)
        {
            // ConnectInit calls this once consuming has started; with no handler set it does
            // nothing.
            if (_onConnected != null)
            {
                _onConnected.Invoke(param);
            }
        }
        /// <summary>
        /// 添加连接失败事件
        /// </summary>
        public event Action<MQClientParam> OnDisConnected
        {
            add
            {
                // Same single-handler rule as OnMessage.
                if (_onDisConnected == null)
                {
                    _onDisConnected += value;
                }
            }
            remove
            {
                if (_onDisConnected != null)
                {
                    _onDisConnected -= value;
                }
            }
        }
        /// <summary>
        /// 连接失败
        /// </summary>
        public void DisConnected(MQClientParam param)
        {
            // Raised from both the shutdown handler and the failure path of ConnectInit, so each
            // failed reconnect attempt raises it again.
            if (_onDisConnected != null)
            {
                _onDisConnected.Invoke(param);
            }
        }
        /// <summary>
        /// 连接初始化
        /// </summary>
        /// <param name="param"></param>
        public void ConnectInit(MQClientParam param)
        {
            try
            {
                // queueName is read again on every call, so a reconnect consumes whatever name is
                // set at that moment.
                var mqname = this.queueName;
                var factory = new ConnectionFactory();
                factory.HostName = param.HostName;
                factory.UserName = param.UserName;
                factory.Password = param.Password;
                factory.Port = param.Port;
                factory.VirtualHost = param.VirtualHost;
                // The library's own recovery retries every 10 seconds after network failures. The
                // ConnectionShutdown handler below adds a separate reconnect when reConnectTime is
                // positive.
                factory.AutomaticRecoveryEnabled = true;//自动重连
                factory.NetworkRecoveryInterval = TimeSpan.FromSeconds(10);//10秒尝试重连一次
                // The new connection replaces connectionReceive without closing any earlier one,
                // so a repeat call has to go through Close first, as both reconnect paths in this
                // method do.
                this.connectionReceive = factory.CreateConnection();
                // On shutdown the order is fixed: report DisConnected, close and dispose the old
                // channel and connection, wait reConnectTime milliseconds, then build everything
                // again. A reConnectTime of 0 or less means no manual reconnect. A close that this
                // client made itself (Close, Dispose, or the catch below) is not reconnected here.
                this.connectionReceive.ConnectionShutdown += (o, e) =>
                {
                    Task.Run(() => {
                        // The copy leaves out Password, so the logged JSON carries only the host,
                        // port, user, virtual host and retry count.
                        var logparam = new MQClientParam
                        {
                            HostName = param.HostName,
                            Port = param.Port,
                            UserName = param.UserName,
                            VirtualHost = param.VirtualHost,
                            RetryCount = param.RetryCount
                        };
                        LogUtil.Info(JSONUtil.ObjectToJson(logparam) + " --> 链接关闭", this.logName);
                    });
                    DisConnected(param);
                    this.Close();
                    if (this.reConnectTime> 0 && e.Initiator != ShutdownInitiator.Application)
                    {
                        // Task.Delay(...).Wait() blocks the thread that raised the shutdown event
                        // for the whole interval, and the reconnect then runs on that same thread.
                        System.Threading.Tasks.Task.Delay(this.reConnectTime).Wait();
                        this.ConnectInit(param);
                    }
                   
                };
                this.channelReceive = this.connectionReceive.CreateModel();
                // The exchange and binding match the dead-letter settings in SendDelayMessage.
                // Expired delay messages are routed with the key mqname, so they arrive in this
                // queue. A named queue is declared the way SendMessage declares it, so that the bind
                // also works before any message was sent to it.
                this.channelReceive.ExchangeDeclare("exchange-direct", "direct");
                if (!string.IsNullOrWhiteSpace(mqname))
                {
                    this.channelReceive.QueueDeclare(mqname, true, false, false, null);
                }
                this.channelReceive.QueueBind(mqname, "exchange-direct",mqname);
                // Each delivery raises Received, which is handled in consumer_Received using the
                // shared channelReceive.
                var consumer = new EventingBasicConsumer(this.channelReceive);
                consumer.Received += this.consumer_Received;

                //—-将Qos#global设置为false。对channel级别进行的的Qos控制 
                //—-将Qos#global设置为true。在Connection级别进行控制 
                this.channelReceive.BasicQos(0, 1, false);
                // With autoAck false, every message stays unsettled until consumer_Received calls
                // BasicAck or BasicReject.
                this.channelReceive.BasicConsume(mqname, false, consumer);

                // OnConnected fires only if the connection is still open at the end of setup.
                if (this.connectionReceive.IsOpen)
                {
                    Connected(param);
                }
            }
            catch (Exception ex)
            {
                Task.Run(() =>
                {
                    LogUtil.Info("ConnectInit(MQClientParam param)异常:" + ExtendUtil.ToSingular(ex.Message),this.logName);
                });
                // The failure path follows the same close, wait and retry order as the shutdown
                // handler. Retries continue while reConnectTime is positive, and RetryCount is not
                // consulted. Each retry runs on a new task, so failed attempts don't pile up on the
                // stack.
                DisConnected(param);
                this.Close();
                if (this.reConnectTime > 0)
                {
                    System.Threading.Tasks.Task.Delay(this.reConnectTime).Wait();
                    Task.Run(() => this.ConnectInit(param));
                }
            }
        }
        /// <summary>
        /// Mode 0 reads the settings directly under MQConfig. Any other mode is a 1-based position
        /// in the list built by GetParam(out ...), so mode 2 takes listparam[1]. That list skips
        /// unusable items, so positions count only valid items: if the first configured item is
        /// skipped, mode 1 selects the second.
        /// </summary>
        public string Connect(int mode)
        {
            MQClientParam param;
            string getparam;
            if (mode == 0)
            {
                getparam = GetParam(0, out param);
                if (getparam != "ok")
                {
                    return getparam;
                }
            }
            else
            {
                List<MQClientParam> listparam;
                getparam = GetParam(out listparam);
                if (getparam != "ok")
                {
                    return getparam;
                }
                if (listparam == null || mode > listparam.Count())
                {
                    return $"Items下没有第[{mode}]条记录";
                }
                param = listparam[mode - 1];
            }
            if (param == null)
            {
                return "MQ参数获取不正确!";
            }
            try
            {
                // ConnectInit runs on a background task, so "ok" only means the attempt started.
                // ConnectInit catches its own errors, and success or failure is reported later
                // through OnConnected and OnDisConnected.
                Task.Factory.StartNew(() => {
                    this.ConnectInit(param);
                });
            }
            catch (Exception ex)
            {
                Task.Run(() =>
                {
                    LogUtil.Error("Connect(int mode):" + ex.Message,"MQClientFullChannel");
                });
                return ex.Message;
            }
            return "ok";
        }
        /// <summary>
        /// MQ数据接收
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void consumer_Received(object sender, BasicDeliverEventArgs e)
        {
            try
            {
                var result = new EventMessageResultCluster();
                // The body is decoded as UTF-8 text with no other format check.
                var message = Encoding.UTF8.GetString(e.Body);
                result.ConsumerTag = e?.ConsumerTag;
                result.RoutingKey = e?.RoutingKey;
                result.Topic = "";
                result.Content = message;
                // With no handler set, IsOperationOk stays false and the message is rejected
                // below.
                if (this._onMessage != null)
                {
                    this._onMessage.Invoke(result);
                }
                if (!result.IsOperationOk)
                {
                    // requeue is false, so a failed message is not put back on this queue; the
                    // queue's broker-side settings decide whether it is dropped or dead-lettered.
                    this.channelReceive.BasicReject(e.DeliveryTag, false);
                }
                else if (!this.channelReceive.IsClosed)
                {
                    // The ack is skipped once the channel has closed, because a delivery tag is
                    // only valid on the channel that delivered it; the broker redelivers unacked
                    // messages after that channel is gone.
                    this.channelReceive.BasicAck(e.DeliveryTag, false);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("接收消息出错:" + ex.ToString(), "MQClientFullChannel");
                // A handler that throws leaves the delivery unsettled, which would stop the
                // consumer at prefetch 1; it is rejected like one that never calls Confirm.
                this.channelReceive.BasicReject(e.DeliveryTag, false);
            }
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            try
            {
                // Errors from Close and Dispose are swallowed so that Close can run on a channel
                // that is already closed, as happens when both the shutdown handler and the
                // failure path call it.
                if (this.channelReceive!=null) { this.channelReceive.Close();this.channelReceive.Dispose(); }
                
            }
            catch
            {
            }
            try
            {
                // Closing raises ConnectionShutdown, whose reconnect may already have set a new
                // connectionReceive; only the connection that was open here is disposed.
                var connection = this.connectionReceive;
                if (connection != null) { connection.Close();connection.Dispose(); }
            }
            catch
            {
            }

        }
        /// <summary>
        /// 获取当前正在运行中的(集群或单点)参数
        /// </summary>
        /// <param name="mode">0 指定单点服务器获取</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public string GetParam(int mode, out MQClientParam param)
        {
            // param is set to null first, so every early return leaves it null.
            param = null;
            JArray listjobj = null;
            if (mode == 0)
            {
                // The configuration children are serialized to JSON and read back as an array of
                // objects with Key and Value fields, which the loop below reads. Fewer than four
                // children is treated as an incomplete setup.
                listjobj = (JArray)JSONUtil.JsonToObject(JSONUtil.ObjectToJson(ConfigUtil.GetChildren("MQConfig"))); //获取当前配置下面的第一级子节点  
                if (listjobj == null || listjobj.Count() < 4)
                {
                    return "MQ集群参数配置不正确,参数过少!";
                } } else
            {
                var items = ConfigUtil.GetChildren("MQConfig:Items");
                if (items.Count() < 1)
                {
                    return "没有配置MQ集群参数";
                }
                // Random.Next(0, n) returns 0 to n-1, so each configured item is equally likely;
                // with three items, index is 0, 1 or 2. The mode value itself only selects this
                // branch.
                var index = new Random().Next(0, items.Count());
                listjobj = (JArray)JSONUtil.JsonToObject(JSONUtil.ObjectToJson(ConfigUtil.GetChildren(string.Format("MQConfig:Items:{0}", index))));//获取当前配置下面的第一级子节点  
                if (listjobj == null || listjobj.Count() < 4)
                {
                    return "MQ集群参数配置不正确,参数过少!";
                }
            }

            param = new MQClientParam();
            try
            {
                foreach (var m in listjobj)
                {
                    // Keys are compared after ToLower, so HostName and hostname both match.
                    // Unknown keys are ignored, and missing ones keep their defaults, such as a
                    // null HostName or Port 0.
                    var key = m["Key"].ToString().ToLower();
                    switch (key)
                    {
                        case "hostname":
                            param.HostName = m["Value"].ToString();
                            break;
                        case "port":
                            // Convert.ToInt32 accepts a numeric string value; a non-numeric one
                            // throws, and the catch below returns its message.
                            param.Port = Convert.ToInt32(m["Value"]);
                            break;
                        case "username":
                            param.UserName = m["Value"].ToString();
                            break;
                        case "password":
                            param.Password = m["Value"].ToString();
                            break;
                        case "retrycount":
                            param.RetryCount = Convert.ToInt32(m["Value"]);
                            break;
                        case "virtualhost":
                            param.VirtualHost = m["Value"].ToString();
                            break;
                        default:
                            break;
                    }
                }
            }catch(Exception ex)
            {
                return "MQ集群参数设置不正确!" + ex.Message;
            }
            if (param == null)
            {
                return "MQ参数获取失败!";
            }
            return "ok";
        }
        /// <summary>
        /// 获取当前正在运行中的集群所有参数
        /// </summary>
        /// <param name="paramAll"></param>
        /// <returns></returns>
        public string GetParam(out List<MQClientParam> paramAll)
        {
            // Unusable items are skipped, so the method returns "ok" even when every item was
            // skipped and paramAll is still null; Connect checks for that case.
            paramAll = null;
            var itemall = ConfigUtil.GetChildren("MQConfig:Items");
            if (itemall.Count() < 1)
            {
                return "没有配置MQ集群参数";
            }
            for (var i=0;i< itemall.Count(); i++)
            {
                // Each item is read by its index. An item with fewer than four settings is skipped
                // without logging, while one that fails to parse is logged and skipped.
                var items = (JArray)JSONUtil.JsonToObject(JSONUtil.ObjectToJson(ConfigUtil.GetChildren(string.Format("MQConfig:Items:{0}", i))));
                if (items == null || items.Count() < 4)
                {
                    continue;
                }
                var param = new MQClientParam();
                try
                {
                    foreach (var m in items)
                    {
                        var key = m["Key"].ToString().ToLower();
                        switch (key)
                        {
                            case "hostname":
                                param.HostName = m["Value"].ToString();
                                break;
                            case "port":
                                param.Port = Convert.ToInt32(m["Value"]);
                                break;
                            case "username":
                                param.UserName = m["Value"].ToString();
                                break;
                            case "password":
                                param.Password = m["Value"].ToString();
                                break;
                            case "retrycount":
                                param.RetryCount = Convert.ToInt32(m["Value"]);
                                break;
                            case "virtualhost":
                                param.VirtualHost = m["Value"].ToString();
                                break;
                            default:
                                break;
                        }
                    }
                }catch(Exception ex)
                {
                    LogUtil.Error("MQ集群参数设置不正确:" + ex.Message, "MQClientFullChannel");
                    continue;
                }
                // The list is created only when the first valid item is found, which keeps
                // paramAll null if none qualify.
                paramAll = paramAll == null ? new List<MQClientParam>() : paramAll;
                paramAll.Add(param);
            }
            return "ok";
        }
    }
}
