// Stand-in for the video surveillance host's client SDK (its core services, session and log): the
// host cannot be had here. It declares only what the bridge calls and does the plainest work that
// lets the bridge run; there is no server behind it.
using System;
using System.Collections.Generic;
using System.Threading;
using Gardalor.Config;
using Gardalor.RealTimeFrameProviding;

namespace Gardalor
{
    public interface IService
    {
        void Start();
        void Stop();
        void Restart();
    }

    public interface IClientCore
    {
    }

    public static class ClientCoreRegistry
    {
        public static IClientCore Current { get; private set; }

        public static void Register(IClientCore core)
        {
            Current = core;
        }
    }

    public interface IArchiveFramesReceiverFabric
    {
    }

    public interface IArchiveIntervalsProvider
    {
    }

    public interface IFrameDecodingService
    {
    }

    public interface IConnectionServersUrlsStorage
    {
    }

    /// <summary>
    /// The host's archive access; the stand-in has no archive.
    /// </summary>
    public class ArchiveFramesReceiverFabric : IArchiveFramesReceiverFabric, IArchiveIntervalsProvider
    {
    }

    /// <summary>
    /// A queue between threads: Dequeue waits up to the given time and gives null when nothing came.
    /// The stand-in keeps at most capacity items, dropping the oldest, and ignores the two options.
    /// </summary>
    public class DataQueue<T> where T : class
    {
        private readonly Queue<T> _items = new Queue<T>();
        private readonly int _capacity;

        public DataQueue(int capacity, bool blockWhenFull, bool notifyOnEnqueue)
        {
            _capacity = capacity;
        }

        public void Enqueue(T item)
        {
            lock (_items)
            {
                if (_items.Count == _capacity)
                    _items.Dequeue();
                _items.Enqueue(item);
                Monitor.Pulse(_items);
            }
        }

        public T Dequeue(int timeoutMs)
        {
            lock (_items)
            {
                if (_items.Count == 0)
                    Monitor.Wait(_items, timeoutMs);
                return _items.Count == 0 ? null : _items.Dequeue();
            }
        }

        public void Clear()
        {
            lock (_items)
                _items.Clear();
        }
    }

    public interface IExecutionContext
    {
        void Start();
        SynchronizationContext GetSynchronizationContext();
    }

    public interface IExecutionContextFactory
    {
        IExecutionContext CreateContext();
    }

    public class ExecutionContextServices : IExecutionContextFactory
    {
        private static readonly ExecutionContextServices _instance = new ExecutionContextServices();

        public static ExecutionContextServices GetInstance()
        {
            return _instance;
        }

        public IExecutionContextFactory GetContextFactory()
        {
            return this;
        }

        public IExecutionContext CreateContext()
        {
            return new ThreadExecutionContext();
        }

        /// <summary>
        /// Runs the callbacks posted to it one after another on a thread of its own.
        /// </summary>
        private class ThreadExecutionContext : SynchronizationContext, IExecutionContext
        {
            private readonly DataQueue<Action> _callbacks = new DataQueue<Action>(int.MaxValue, false, false);

            public void Start()
            {
                new Thread(Run) { IsBackground = true, Name = "ExecutionContext" }.Start();
            }

            public SynchronizationContext GetSynchronizationContext()
            {
                return this;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _callbacks.Enqueue(() => d(state));
            }

            private void Run()
            {
                SetSynchronizationContext(this);
                while (true)
                {
                    Action callback = _callbacks.Dequeue(Timeout.Infinite);
                    if (callback != null)
                        callback();
                }
            }
        }
    }

    public interface IClientRealTimeSystemEventsChannel : IRealTimeSystemEventsChannel
    {
        void GenerateSystemEventOnServer(CoreEvent coreEvent);
    }

    /// <summary>
    /// The host server's system events; the stand-in has no server, so nothing is sent or received.
    /// </summary>
    public class ClientRealTimeSystemEventsChannel : IClientRealTimeSystemEventsChannel
    {
        public ClientRealTimeSystemEventsChannel(IConnectionServersUrlsStorage connectionServersUrlsStorage)
        {
        }

        public void GenerateSystemEventOnServer(CoreEvent coreEvent)
        {
        }

        public void SubscribeEvents(Guid subscriberId, SystemEventsSubscriber subscriber)
        {
        }

        public void UnsubscribeEvents(Guid subscriberId)
        {
        }
    }

    public class SelectedItems<T>
    {
        private SelectedItems(T[] items)
        {
            Items = items;
        }

        public T[] Items { get; private set; }

        public static SelectedItems<T> CreateSelective(params T[] items)
        {
            return new SelectedItems<T>(items);
        }
    }

    public static class Log
    {
        public static void Info(string message)
        {
            Console.WriteLine(message);
        }

        public static void Error(Exception e, string message)
        {
            Console.Error.WriteLine(message + " " + e);
        }

        public static void LogToDebugConsoleAndToExceptionFile(Exception e, string message)
        {
            Error(e, message);
        }
    }

    public static class ClientContext
    {
        public static CommonConfig ClientCmnConfig { get; set; }

        public static void CreateWcfClient(AuthInfo authInfo)
        {
        }
    }

    public class AuthInfo
    {
        public static AuthInfo CreateFromStrings(string userName, string passwordHash)
        {
            return new AuthInfo();
        }
    }

    public enum UserType
    {
        User
    }

    public class ServerAuthInfo
    {
        public ServerAuthInfo(string host, int port, string userName, string passwordHash, UserType userType)
        {
        }
    }

    public static class UserSession
    {
        public static User CurrentUser { get; private set; }

        public static void Login(ServerAuthInfo authInfo)
        {
            CurrentUser = new User { Group = new UserGroup() };
        }
    }

    /// <summary>
    /// The main client's alarm monitor, which is not here: a request is only logged.
    /// </summary>
    public static class AlarmMonitor
    {
        public static void Show(Guid channelId)
        {
            Log.Info("Alarm monitor request for channel " + channelId);
        }
    }
}

namespace Gardalor.Util
{
    public class ThreadArgs
    {
        public volatile bool IsCanceled;

        public bool IsNotCanceled
        {
            get { return !IsCanceled; }
        }
    }

    public class ThreadWrapper
    {
        private readonly Thread _thread;
        private readonly ThreadArgs _args = new ThreadArgs();

        private ThreadWrapper(Action<ThreadArgs> func, string name)
        {
            _thread = new Thread(() => func(_args)) { IsBackground = true, Name = name };
        }

        public static ThreadWrapper Run(Action<ThreadArgs> func, string name)
        {
            ThreadWrapper wrapper = new ThreadWrapper(func, name);
            wrapper._thread.Start();
            return wrapper;
        }

        /// <summary>
        /// Cancels the thread, wakes it from a wait and waits for it to end.
        /// </summary>
        public void InterruptAndStop()
        {
            _args.IsCanceled = true;
            _thread.Interrupt();
            _thread.Join();
        }
    }

    public static class ThreadUtils
    {
        public static void SleepSmart(int ms)
        {
            Thread.Sleep(ms);
        }
    }
}
