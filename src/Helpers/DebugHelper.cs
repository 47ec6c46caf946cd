/*
 * Runs synchronous or asynchronous work under a stopwatch and logs one line per call. The line
 * holds the caller member, source file and line, an optional description, the elapsed time, any
 * result, and the first frame above the helper. All four MeasureExecution overloads follow the
 * same shape. A null delegate logs a warning and returns default; otherwise the overload times the
 * call, records any exception and rethrows it, and in finally passes everything to
 * LogExecutionDetails. That method logs at Error level when an exception was recorded and at Debug
 * level otherwise. GetCallStackInfo separately formats up to five frames of the current stack.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Serilog;

namespace Plugin.App.Helpers
{
    public static class DebugHelper
    {
        public static void MeasureExecution(
            Action action,
            ILogger logger,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int lineNumber = 0,
            string description = null)
        {
            // The logger may be null: the ?. here and the early return in LogExecutionDetails mean
            // a null logger only suppresses output.
            if (action == null)
            {
                logger?.Warning("Попытка измерить выполнение null действия");
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            Exception exception = null;

            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                exception = ex;
                // The bare throw keeps the original stack trace; the finally block still logs the
                // failure with its timing before the exception reaches the caller.
                throw;
            }
            finally
            {
                stopwatch.Stop();
                LogExecutionDetails(logger, memberName, filePath, lineNumber, description, stopwatch.Elapsed, exception);
            }
        }

        public static T MeasureExecution<T>(
            Func<T> func,
            ILogger logger,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int lineNumber = 0,
            string description = null)
        {
            if (func == null)
            {
                logger?.Warning("Попытка измерить выполнение null функции");
                return default;
            }

            var stopwatch = Stopwatch.StartNew();
            Exception exception = null;
            // If func throws, result stays default; a reference type then adds no result to the
            // log, while a value type logs its default, for example "Результат: 0" for int.
            T result = default;

            try
            {
                result = func.Invoke();
                return result;
            }
            catch (Exception ex)
            {
                exception = ex;
                throw;
            }
            finally
            {
                stopwatch.Stop();
                LogExecutionDetails(logger, memberName, filePath, lineNumber, description, stopwatch.Elapsed, exception, result);
            }
        }

        public static async Task MeasureExecutionAsync(
            Func<Task> asyncAction,
            ILogger logger,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int lineNumber = 0,
            string description = null)
        {
            if (asyncAction == null)
            {
                logger?.Warning("Попытка измерить выполнение null асинхронного действия");
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            Exception exception = null;

            try
            {
                // Awaiting inside the try means asynchronous faults are recorded as well, and the
                // elapsed time covers the whole awaited operation.
                await asyncAction.Invoke();
            }
            catch (Exception ex)
            {
                exception = ex;
                throw;
            }
            finally
            {
                stopwatch.Stop();
                LogExecutionDetails(logger, memberName, filePath, lineNumber, description, stopwatch.Elapsed, exception);
            }
        }

        public static async Task<T> MeasureExecutionAsync<T>(
            Func<Task<T>> asyncFunc,
            ILogger logger,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int lineNumber = 0,
            string description = null)
        {
            if (asyncFunc == null)
            {
                logger?.Warning("Попытка измерить выполнение null асинхронной функции");
                return default;
            }

            var stopwatch = Stopwatch.StartNew();
            Exception exception = null;
            T result = default;

            try
            {
                // As in the synchronous version, result is default when the task faults, so only
                // value types log a result on failure.
                result = await asyncFunc.Invoke();
                return result;
            }
            catch (Exception ex)
            {
                exception = ex;
                throw;
            }
            finally
            {
                stopwatch.Stop();
                LogExecutionDetails(logger, memberName, filePath, lineNumber, description, stopwatch.Elapsed, exception, result);
            }
        }

        private static void LogExecutionDetails(
            ILogger logger,
            string memberName,
            string filePath,
            int lineNumber,
            string description,
            TimeSpan elapsed,
            Exception exception = null,
            object result = null)
        {
            if (logger == null)
                return;

            // Only the file name is kept from the full path the compiler supplied.
            var fileName = Path.GetFileName(filePath);
            var message = $"Выполнение метода: {memberName}";
            
            if (!string.IsNullOrWhiteSpace(description))
            {
                message += $" | Описание: {description}";
            }
            
            message += $" | Файл: {fileName}:{lineNumber}";
            // F2 gives two decimals, and a tick is 100 ns, so a call of 1.5 ms appears as "1.50 мс
            // (15000 тиков)".
            message += $" | Время выполнения: {elapsed.TotalMilliseconds:F2} мс ({elapsed.Ticks} тиков)";
            
            // The result is formatted through its ToString, so a complex object may print only its
            // type name.
            if (result != null)
            {
                message += $" | Результат: {result}";
            }

            // Добавляем информацию о стеке вызовов для контекста
            var stackTrace = new StackTrace(2, true);
            // Skipping two frames passes over this method and the MeasureExecution overload, so
            // for the synchronous overloads frame 0 is usually the code that called
            // MeasureExecution; without debug symbols the file name falls back to "Unknown" and
            // the line to 0.
            if (stackTrace.FrameCount > 0)
            {
                var frame = stackTrace.GetFrame(0);
                if (frame != null)
                {
                    var callerInfo = frame.GetMethod()?.Name ?? "Unknown";
                    var callerFile = Path.GetFileName(frame.GetFileName() ?? "Unknown");
                    var callerLine = frame.GetFileLineNumber();
                    message += $" | Вызван из: {callerInfo} ({callerFile}:{callerLine})";
                }
            }

            // Successful timings are written at Debug level, so they only appear when Debug
            // logging is enabled; failures always log at Error level with the exception attached.
            if (exception != null)
            {
                logger.Error(exception, message);
            }
            else
            {
                logger.Debug(message);
            }
        }

        /// <summary>
        /// Возвращает строку с информацией о стеке вызовов (до 5 кадров)
        /// </summary>
        public static string GetCallStackInfo(int skipFrames = 0)
        {
            // The extra frame skips GetCallStackInfo itself, so with skipFrames 0 the first entry
            // is the method that called it.
            var stackTrace = new StackTrace(skipFrames + 1, true);
            var callStack = new System.Text.StringBuilder();
            
            // At most five frames are taken and joined with " -> ", for example "A (X.cs:10) -> B
            // (Y.cs:20)"; a shorter stack gives fewer entries.
            for (int i = 0; i < Math.Min(stackTrace.FrameCount, 5); i++)
            {
                var frame = stackTrace.GetFrame(i);
                if (frame != null)
                {
                    var methodName = frame.GetMethod()?.Name ?? "Unknown";
                    var fileName = Path.GetFileName(frame.GetFileName() ?? "Unknown");
                    var lineNumber = frame.GetFileLineNumber();
                    
                    if (i > 0)
                        callStack.Append(" -> ");
                    
                    callStack.Append($"{methodName} ({fileName}:{lineNumber})");
                }
            }

            return callStack.ToString();
        }
    }
}
