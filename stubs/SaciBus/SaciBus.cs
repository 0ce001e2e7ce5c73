// Stand-in for the application server's SaciBus (not part of this project): instead of MSMQ,
// an in-process queue. A message sent to a queue gets a guid and runs on the thread pool through
// the worker that a [SaciQueue] attribute of a loaded assembly names for that queue; the worker's
// return value is kept as the result of the message.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SaciBus
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SaciQueueAttribute : Attribute
    {
        public string AssemblyName { get; }
        public string TypeName { get; }
        public string QueueName { get; }
        public string WorkerMethod { get; }

        public SaciQueueAttribute(string assemblyName, string typeName, string queueName, string workerMethod)
        {
            AssemblyName = assemblyName;
            TypeName = typeName;
            QueueName = queueName;
            WorkerMethod = workerMethod;
        }
    }

    public class Result
    {
        public string body { get; set; }
    }
}

namespace SaciBus.Implement.Msmq
{
    public class Queue
    {
        private static readonly ConcurrentDictionary<string, Task<Result>> messages = new ConcurrentDictionary<string, Task<Result>>();
        private readonly string queueName;

        public Queue(string queueName)
        {
            this.queueName = queueName;
        }

        /// <summary>Queues the message for the queue's worker and returns the message guid.</summary>
        public object Send(Dictionary<string, object> message)
        {
            SaciQueueAttribute queue = FindQueue();
            Assembly assembly = Assembly.Load(Path.GetFileNameWithoutExtension(queue.AssemblyName));
            Type type = assembly.GetType(queue.TypeName, true);
            MethodInfo worker = type.GetMethod(queue.WorkerMethod, new[] { typeof(Dictionary<string, object>) });
            string guid = Guid.NewGuid().ToString();
            message["guid"] = guid;
            messages[guid] = Task.Run(() => new Result { body = (string)worker.Invoke(Activator.CreateInstance(type), new object[] { message }) });
            return guid;
        }

        /// <summary>The result of the message once its worker has finished.</summary>
        public Result GetResultMessage(string guid)
        {
            return messages[guid].Result;
        }

        private SaciQueueAttribute FindQueue()
        {
            SaciQueueAttribute queue = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException) { return new Type[0]; } })
                .SelectMany(t => t.GetMethods())
                .SelectMany(m => m.GetCustomAttributes<SaciQueueAttribute>())
                .FirstOrDefault(q => q.QueueName == queueName);
            if (queue == null)
                throw new InvalidOperationException("No worker is declared for queue " + queueName);
            return queue;
        }
    }
}
