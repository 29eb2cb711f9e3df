/*
 * Keeps the plugin registered with the UserPanel process over a named pipe. Start queues a
 * registration request on the thread pool and starts a 30-second timer. Each tick either retries
 * registration or sends a heartbeat, registering again if the panel no longer knows this instance.
 * Every request goes through Send, which runs Exchange in a task, gives up after the exchange
 * budget and maps timeouts and errors to NoAnswer. Stop removes the timer and, if registered,
 * sends an unregister within a two-second budget. Sync guards only the started flag and the timer.
 */
namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Text;
    using System.Threading;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using System.Threading.Tasks;
    using T = System.Threading.Tasks;
    using System.Diagnostics;
    using System.Timers;
    using IxveLor.AutoCAD.Plugin.Diagnostics;

/// <summary>
    /// Связь AutoCAD-плагина с UserPanel по pipe (протокол v4).
    ///
    /// Плагин регистрирует себя, разговаривает биениями и снимает регистрацию перед выходом.
    /// Погас ответ — панель погасит отработавший сеанс по таймауту биения.
    /// </summary>
    internal static class UserPanelPresenceNet48
    {
        /// <summary>
        /// Sent in every request as protocolVersion.
        /// </summary>
        private const int ProtocolVersion = 4;
        /// <summary>
        /// These request type codes are written as requestType, and Send is called only with these
        /// three.
        /// </summary>
        private const int RequestTypeRegisterPlugin = 80;
        private const int RequestTypeUnregisterPlugin = 81;
        private const int RequestTypeHeartbeat = 82;
        /// <summary>
        /// A tick can make two Sends (heartbeat, then re-register), each capped by the 8-second
        /// budget, so about 16 seconds against this 30-second interval.
        /// </summary>
        private const int HeartbeatIntervalMs = 30000;
        /// <summary>
        /// The connect timeout falls inside the exchange budget, which leaves about 3 seconds for
        /// writing and reading the reply.
        /// </summary>
        private const int ConnectTimeoutMs = 5000;
        private const int ExchangeBudgetMs = 8000;
        private const int ShutdownBudgetMs = 2000;

        private static readonly object Sync = new object();
        /// <summary>
        /// Fixed for the life of the loaded plugin in 32-hex-digit "N" form; it is sent as
        /// pluginInstanceId and written in log lines.
        /// </summary>
        private static readonly string PluginInstanceId = Guid.NewGuid().ToString("N");
        private static System.Timers.Timer? _heartbeatTimer;
        private static bool _started;
        private static bool _registered;
        private static string _pluginVersion = "unknown";
        /// <summary>
        /// Counts registration retries that failed in a row; it resets to zero on success.
        /// </summary>
        private static int _registerMisses;
        private static bool _registerFailureReported;
        /// <summary>
        /// Counts heartbeats answered with NoAnswer in a row; it resets when any other reply
        /// arrives.
        /// </summary>
        private static int _heartbeatNoAnswerStreak;
        private static bool _heartbeatLossReported;

        internal static void Start(string pluginVersion)
        {
            lock (Sync)
            {
                // A second Start is ignored, so only one timer and one initial registration exist
                // until Stop.
                if (_started) return;
                _started = true;
                // A null or empty version becomes "unknown", and the same value is also sent as
                // sdkVersion.
                _pluginVersion = string.IsNullOrEmpty(pluginVersion) ? "unknown" : pluginVersion;
            }
            PluginStartupLog.Write("PANEL register queued");
            // Регистрацию — на пул, не в Initialize: pipe с панелью может не отзваться сразу
            // (панель ещё не поднята), и ждать этого у Autodesk Initialize нельзя.
            bool queued = ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    PluginStartupLog.Write("PANEL register begin");
                    var reply = Send(RequestTypeRegisterPlugin);
                    // Set from the pool thread; if it stays false, the first timer tick retries
                    // registration.
                    _registered = reply == PanelReply.Ok;
                    PluginStartupLog.Write($"PANEL register reply={reply} instance={PluginInstanceId}");
                }
                catch (Exception ex) { ReportPresenceOutcome("PanelPresence(register)", ex); }
            });
            // Even if queueing fails, the timer below still runs and takes up registration on its
            // first tick.
            if (!queued) PluginStartupLog.Write("PANEL register НЕ поставлен в очередь — тела не будет");
            lock (Sync)
            {
                // AutoReset makes the timer fire every interval, and Elapsed runs on a pool
                // thread, not on AutoCAD's main thread.
                _heartbeatTimer = new System.Timers.Timer(HeartbeatIntervalMs) { AutoReset = true };
                _heartbeatTimer.Elapsed += OnHeartbeat;
                _heartbeatTimer.Start();
            }
        }

        internal static void Stop()
        {
            lock (Sync)
            {
                if (_heartbeatTimer != null)
                {
                    try { _heartbeatTimer.Stop(); _heartbeatTimer.Elapsed -= OnHeartbeat; _heartbeatTimer.Dispose(); }
                    catch (Exception) { }
                    _heartbeatTimer = null;
                }
                // Clearing the flag lets a later Start begin again.
                _started = false;
            }
            if (_registered)
            {
                // Unregister runs in its own task so shutdown waits at most two seconds; Send's
                // own budget is longer, so a slow panel hits this limit first.
                var stopTask = T::Task.Factory.StartNew(() => Send(RequestTypeUnregisterPlugin));
                if (stopTask.Wait(ShutdownBudgetMs))
                    PluginStartupLog.Write($"PANEL unregister reply={stopTask.Result}");
                else
                    PluginStartupLog.Write("PANEL unregister не уложился в срок — панель узнает по таймауту биения");
                // Cleared whether or not the panel answered in time.
                _registered = false;
            }
        }

        private static void OnHeartbeat(object? sender, ElapsedEventArgs e)
        {
            // While not registered, a tick only retries registration and sends no heartbeat.
            if (!_registered)
            {
                _registered = Send(RequestTypeRegisterPlugin) == PanelReply.Ok;
                if (_registered)
                {
                    PluginStartupLog.Write($"PANEL register (retry) ok instance={PluginInstanceId}");
                    _registerMisses = 0;
                }
                else
                {
                    _registerMisses++;
                    // Passes the miss count and whether a report was already written; the flag is
                    // set once the failure line is logged.
                    if (PanelPresencePolicy.ShouldReportRegisterFailure(_registerMisses, _registerFailureReported))
                    {
                        _registerFailureReported = true;
                        PluginStartupLog.WriteFailure($"PanelPresence(register) не отвечает: попыток {_registerMisses}", null);
                    }
                }
                return;
            }

            var reply = Send(RequestTypeHeartbeat);
            // Worked example: three ticks answered with NoAnswer raise the streak to 1, 2 and 3,
            // and on each the policy decides whether to log the break.
            if (reply == PanelReply.NoAnswer)
            {
                _heartbeatNoAnswerStreak++;
                var noAnswerAction = HeartbeatLossPolicy.Decide(reply, _heartbeatNoAnswerStreak, _heartbeatLossReported);
                if (noAnswerAction == PanelLossAction.ReportBreak)
                {
                    _heartbeatLossReported = true;
                    PluginStartupLog.WriteFailure(
                        $"PanelPresence(heartbeat) канал оборван после регистрации: биений без ответа {_heartbeatNoAnswerStreak} подряд", null);
                }
                return;
            }
            // When an answer arrives after such a streak (say 3), the policy may call for a
            // recovery line naming 3; the streak and the reported flag are then reset so a new
            // loss can be logged again.
            if (_heartbeatNoAnswerStreak > 0)
            {
                if (HeartbeatLossPolicy.Decide(reply, _heartbeatNoAnswerStreak, _heartbeatLossReported)
                    == PanelLossAction.ReportRecovery)
                    PluginStartupLog.Write($"PANEL heartbeat восстановился после {_heartbeatNoAnswerStreak} биений без ответа");
                _heartbeatNoAnswerStreak = 0;
                _heartbeatLossReported = false;
            }
            // The panel no longer knows this instance, so the plugin registers again within the
            // same tick.
            if (reply == PanelReply.NotRegistered)
            {
                PluginStartupLog.Write("PANEL heartbeat -> PLUGIN_NOT_REGISTERED, панель перезапущена, регистрируемся заново");
                _registered = Send(RequestTypeRegisterPlugin) == PanelReply.Ok;
                PluginStartupLog.Write($"PANEL re-register ok={_registered} instance={PluginInstanceId}");
            }
        }

        /// <summary>Панель ещё не поднята: штатный режим, пишем обычную строку в лог;
        /// настоящий сбой остаётся ERROR.</summary>
        private static void ReportPresenceOutcome(string stage, Exception ex)
        {
            // A panel that isn't listening yet is logged as a normal line; any other exception is
            // logged as a failure.
            if (PanelPresencePolicy.IsPanelNotListening(ex))
            {
                PluginStartupLog.Write(
                    $"PANEL not listening stage={stage} — панель ещё не поднялась, повторим биением");
                return;
            }
            PluginStartupLog.WriteFailure(stage, ex);
        }

        private static PanelReply Send(int requestType)
        {
            // Весь диалог — в Task с таймаутом Task.Wait(ms): если панель зависла,
            // Send всё равно вернёт управление (NoAnswer).
            NamedPipeClientStream pipe;
            // Kept apart so the finally block disposes the stream on every path, including when
            // construction or the task start throws.
            NamedPipeClientStream? lease = null;
            try
            {
                lease = new NamedPipeClientStream(".", PipeName(), PipeDirection.InOut, PipeOptions.None);
                pipe = lease;
                var exchange = T::Task.Factory.StartNew(() => Exchange(pipe, requestType));
                // If Wait times out, the task may still be running; its result is then ignored and
                // NoAnswer is returned.
                if (!exchange.Wait(ExchangeBudgetMs))
                {
                    // Зависшую попытку рвём закрытием канала.
                    try { pipe.Dispose(); } catch (Exception) { }
                    PluginStartupLog.Write($"PANEL exchange timeout requestType={requestType}");
                    return PanelReply.NoAnswer;
                }
                return exchange.Result;
            }
            catch (AggregateException ae)
            {
                // Unwraps the task's exception so the not-listening check sees the real cause.
                ReportPresenceOutcome($"PanelPresence({requestType})", ae.InnerException ?? ae);
                return PanelReply.NoAnswer;
            }
            catch (Exception ex)
            {
                ReportPresenceOutcome($"PanelPresence({requestType})", ex);
                return PanelReply.NoAnswer;
            }
            finally
            {
                try { lease?.Dispose(); } catch (Exception) { }
            }
        }

        private static PanelReply Exchange(NamedPipeClientStream pipe, int requestType)
        {
            try
            {
                string requestJson = BuildRequest(requestType);
                byte[] requestBytes = Encoding.UTF8.GetBytes(requestJson);
                // Connect waits up to 5 seconds for the panel's pipe server; if there is no
                // server, the exception is caught below.
                pipe.Connect(ConnectTimeoutMs);
                pipe.Write(requestBytes, 0, requestBytes.Length);
                pipe.Flush();
                byte[] buf = new byte[4096];
                using (var memory = new MemoryStream())
                {
                    int read;
                    // Reads in 4096-byte chunks until a read returns less than a full buffer; for
                    // example, a 5000-byte reply arrives as 4096 then 904 bytes and the loop ends.
                    do
                    {
                        read = pipe.Read(buf, 0, buf.Length);
                        if (read > 0) memory.Write(buf, 0, read);
                    } while (read == buf.Length);
                    // An empty reply, such as the server closing without writing, counts as
                    // NoAnswer.
                    if (memory.Length == 0) return PanelReply.NoAnswer;
                    // The reply is decoded as UTF-8 text and classified into a PanelReply.
                    return PanelReplyReader.Classify(Encoding.UTF8.GetString(memory.ToArray()));
                }
            }
            catch (Exception ex)
            {
                ReportPresenceOutcome($"PanelPresence({requestType})", ex);
                return PanelReply.NoAnswer;
            }
        }

        private static string BuildRequest(int requestType) => JsonRequestWriter.Build(w =>
        {
            // A fresh requestId goes with every request, while pluginInstanceId stays the same
            // across all requests of this load.
            w.Add("requestId", Guid.NewGuid().ToString("N"));
            w.Add("requestType", requestType);
            w.Add("protocolVersion", ProtocolVersion);
            w.Add("pluginVersion", _pluginVersion);
            w.Add("pluginInstanceId", PluginInstanceId);
            w.Add("hostApplicationName", HostApplicationName());
            w.Add("hostProcessId", CurrentProcessId());
            // sdkVersion repeats the plugin version.
            w.Add("sdkVersion", _pluginVersion);
        });

        private static string PipeName() => UserPanelPipe.Name();

        private static string HostApplicationName()
        {
            try
            {
                var ver = Application.Version;
                // For example, version 24.1 gives "AutoCAD R24.1"; if reading the version fails,
                // the name falls back to plain "AutoCAD".
                return $"AutoCAD R{ver.Major}.{ver.Minor}";
            }
            catch (Exception) { return "AutoCAD"; }
        }

        private static int CurrentProcessId()
        {
            // The Process object is disposed after its Id is read, and 0 is sent if that fails.
            try { using var self = Process.GetCurrentProcess(); return self.Id; }
            catch (Exception) { return 0; }
        }
    }
}
