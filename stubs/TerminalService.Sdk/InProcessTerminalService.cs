// Stand-in for the remote terminal service: an in-process service where a caller (a test, a try) creates tasks and reads the completions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk
{
    /// <summary>
    /// In-process terminal service. <see cref="CreateTask"/> hands a task to the subscribers on a
    /// background thread; <see cref="TaskCompleteAsync"/> records the completion, which
    /// <see cref="WaitForCompletionAsync"/> returns.
    /// </summary>
    public sealed class InProcessTerminalService : ITerminalService
    {
        private static readonly JsonSerializerSettings PayloadSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<string, List<Action<Guid, string>>> _subscriptions =
            new ConcurrentDictionary<string, List<Action<Guid, string>>>();
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<TerminalTaskCompletion>> _completions =
            new ConcurrentDictionary<Guid, TaskCompletionSource<TerminalTaskCompletion>>();

        public InProcessTerminalService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Task names that have at least one subscriber.
        /// </summary>
        public IReadOnlyCollection<string> SubscribedTaskNames => _subscriptions.Keys.ToList();

        /// <inheritdoc />
        public void SubscribeTaskCreated<T>(string taskName, Action<TerminalTask<T>> handler)
        {
            var handlers = _subscriptions.GetOrAdd(taskName, _ => new List<Action<Guid, string>>());
            lock (handlers)
            {
                handlers.Add((id, payloadJson) =>
                {
                    var task = new TerminalTask<T>
                    {
                        Id = id,
                        Payload = string.IsNullOrWhiteSpace(payloadJson)
                            ? default
                            : JsonConvert.DeserializeObject<T>(payloadJson)
                    };
                    RunInBackground(taskName, id, () => handler(task));
                });
            }

            _logger.Information("TerminalService: подписка на задачу {TaskName}", taskName);
        }

        /// <summary>
        /// Creates a task and hands it to the subscribers of <paramref name="taskName"/>; the payload
        /// is read into each subscriber's type (malformed JSON throws here). Throws when nobody is
        /// subscribed.
        /// </summary>
        public Guid CreateTask(string taskName, string payloadJson = null)
        {
            if (!_subscriptions.TryGetValue(taskName, out var handlers))
            {
                throw new InvalidOperationException($"No subscriber for task '{taskName}'");
            }

            var id = Guid.NewGuid();
            _completions.GetOrAdd(id, _ => NewCompletionSource());
            _logger.Information("TerminalService: создана задача {TaskName} {TaskId}", taskName, id);

            List<Action<Guid, string>> snapshot;
            lock (handlers)
            {
                snapshot = handlers.ToList();
            }

            foreach (var dispatch in snapshot)
            {
                dispatch(id, payloadJson);
            }

            return id;
        }

        /// <inheritdoc />
        public Task TaskCompleteAsync(Guid taskId, TerminalTaskStatus status, object payload = null, string attachment = null)
        {
            try
            {
                // The attachment is read before the returned task completes: callers delete the
                // file right after waiting.
                var completion = new TerminalTaskCompletion
                {
                    TaskId = taskId,
                    Status = status,
                    PayloadJson = JsonConvert.SerializeObject(payload, PayloadSettings),
                    AttachmentBytes = attachment == null ? null : File.ReadAllBytes(attachment),
                    AttachmentName = attachment == null ? null : Path.GetFileName(attachment)
                };

                if (!_completions.GetOrAdd(taskId, _ => NewCompletionSource()).TrySetResult(completion))
                {
                    _logger.Warning("TerminalService: задача {TaskId} уже завершена, повтор пропущен", taskId);
                }

                _logger.Information("TerminalService: задача {TaskId} завершена со статусом {Status}", taskId, status);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "TerminalService: не удалось отправить завершение задачи {TaskId}", taskId);
                var failed = new TaskCompletionSource<object>();
                failed.SetException(ex);
                return failed.Task;
            }
        }

        /// <summary>
        /// The first completion of <paramref name="taskId"/>; throws <see cref="TimeoutException"/>
        /// when none arrives within <paramref name="timeout"/>.
        /// </summary>
        public async Task<TerminalTaskCompletion> WaitForCompletionAsync(Guid taskId, TimeSpan timeout)
        {
            var completion = _completions.GetOrAdd(taskId, _ => NewCompletionSource()).Task;
            if (await Task.WhenAny(completion, Task.Delay(timeout)).ConfigureAwait(false) != completion)
            {
                throw new TimeoutException($"Task {taskId} was not completed within {timeout}");
            }

            return await completion.ConfigureAwait(false);
        }

        private void RunInBackground(string taskName, Guid id, Action action)
        {
            // A thread of its own: handlers block with Wait().
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "TerminalService: обработчик задачи {TaskName} {TaskId} завершился с ошибкой", taskName, id);
                }
            })
            {
                IsBackground = true,
                Name = "TerminalTask " + taskName
            };
            thread.Start();
        }

        private static TaskCompletionSource<TerminalTaskCompletion> NewCompletionSource()
        {
            return new TaskCompletionSource<TerminalTaskCompletion>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// A recorded task completion.
    /// </summary>
    public sealed class TerminalTaskCompletion
    {
        public Guid TaskId { get; set; }
        public TerminalTaskStatus Status { get; set; }

        /// <summary>The payload as Newtonsoft JSON ("null" when none was given).</summary>
        public string PayloadJson { get; set; }

        /// <summary>The attachment file's bytes, or null without an attachment.</summary>
        public byte[] AttachmentBytes { get; set; }

        /// <summary>The attachment's file name, or null.</summary>
        public string AttachmentName { get; set; }
    }
}
