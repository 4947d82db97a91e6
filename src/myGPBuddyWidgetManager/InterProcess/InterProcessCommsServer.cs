/*
 * Writes text lines through an outbound, single-instance named pipe to whichever client connects.
 * Messages reach one concurrent queue from InterProcessMessagePostEvent and from a heartbeat
 * timer; a background loop started by Start waits for a client, then dequeues and writes each
 * message, pausing 200 ms whenever the queue is empty. A failed write puts that message back at
 * the front of the queue and makes the loop reconnect on a fresh pipe. Stop queues a private kill
 * message that ends a connected loop, and cancels the token that ends a wait for a client.
 */
using talnoVik.Common.Composition;
using talnoVik.Common.Logging;
using talnoVik.Common.Timers;
using myGPBuddyWidgetManager.AggregateEvents;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace myGPBuddyWidgetManager.InterProcess
{
    public class InterProcessCommsServer : IInterProcessCommsServer
    {
        #region Constructor, private fields.
        private readonly IThreadingTimer _heartbeatTimer;
        private const string PipeName = "BuddyPipe_2201200900";
        private const string HeartbeatMessage = "HEARTBEAT";
        private const int MessageLoopWaitTimeInMilliseconds = 200;
        private const int HeartbeatIntervalInMilliseconds = 5000;
        private readonly IBuddyLogger _logger;
        /// <summary>
        /// A new GUID for each instance, so a posted message ends the loop only if it carries that
        /// exact string.
        /// </summary>
        private readonly string _killServerMessage;
        private bool _isRunning;
        /// <summary>
        /// Set only by RestartQueue after a failed write; it keeps the do-while in Start running
        /// for another pass.
        /// </summary>
        private bool _restartRequested;
        private readonly ConcurrentQueue<string> _messageQueue = new ConcurrentQueue<string>();
        private CancellationTokenSource _stopTokenSource = new CancellationTokenSource();

        public InterProcessCommsServer(IThreadingTimer heartbeatTimer, IEventAggregator eventAggregator, IBuddyLoggerFactory loggerFactory)
        {
            _heartbeatTimer = heartbeatTimer;
            _logger = loggerFactory.GetLoggerFor<InterProcessCommsServer>();
            _logger.Trace("Creating.", nameof(InterProcessCommsServer));

            _killServerMessage = Guid.NewGuid().ToString();

            // Subscribed in the constructor, so messages posted before Start or while no client is
            // connected wait in the queue.
            eventAggregator.Subscribe<InterProcessMessagePostEvent>(this, OnPostRequestReceived);
        }

        #endregion // Constructor, private fields.

        #region IInterProcessCommsServer Members

        public void Start()
        {
            _logger.Debug("Start called.", nameof(Start));

            // First heartbeat 5 s after the timer starts, then every 5 s.
            _heartbeatTimer.Set(PumpHeartbeat, HeartbeatIntervalInMilliseconds, HeartbeatIntervalInMilliseconds);
            // A new source for each Start, so a source cancelled by an earlier Stop cannot end the
            // new wait.
            _stopTokenSource = new CancellationTokenSource();

            // Fire and forget task to run the messaging code.
            Task.Run(
                async () =>
                {
                    do
                    {
                        _logger.Debug("Starting message loop.", nameof(Start));
                        await RunMessageLoop();
                        _logger.Debug("Message loop ended.", nameof(Start));
                    } while (_restartRequested);
                });
        }

        public void Stop()
        {
            _logger.Debug("Stop called.", nameof(Stop));

            _heartbeatTimer.Stop();

            _messageQueue.Enqueue(_killServerMessage);
            _stopTokenSource.Cancel(); // a loop that still waits for a client never reads the kill message
        }

        private void PumpHeartbeat(object state)
        {
            _logger.Debug("Heartbeat.", nameof(PumpHeartbeat));

            _messageQueue.Enqueue(HeartbeatMessage);
        }

        private async Task RunMessageLoop()
        {
            _isRunning = true;
            // Cleared at the start of each pass, so another pass follows only if this one asks for
            // it.
            _restartRequested = false;

            _logger.Debug("Message loop running.", nameof(RunMessageLoop));

            try
            {
                using (var pipe = await GetConnectedPipe())
                {
                    using (var writer = new StreamWriter(pipe))
                    {
                        // Heartbeats start only after a client connects and stop in finally, so
                        // none pile up while waiting.
                        _heartbeatTimer.Start();

                        while (_isRunning)
                        {
                            if (_messageQueue.TryDequeue(out string nextMessage))
                            {
                                ProcessMessage(nextMessage, writer);
                            }
                            else
                            {
                                // An empty queue is checked every 200 ms, so a new message can
                                // wait up to about that long.
                                await Task.Delay(MessageLoopWaitTimeInMilliseconds);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || _stopTokenSource.IsCancellationRequested)
            {
                // Handles IOExceptions, and any exception once Stop has cancelled, such as the
                // cancelled or disposed wait, by logging a warning and ending this pass; other
                // exceptions leave the background task.
                _logger.Warn(ex.Message, nameof(RunMessageLoop));
            }
            finally
            {
                _heartbeatTimer.Stop();
            }
        }

        private void ProcessMessage(string message, StreamWriter writer)
        {
            // Null or whitespace messages are dropped, not written.
            if (string.IsNullOrWhiteSpace(message))
            {
                _logger.Warn("Rejecting message because it is empty.", nameof(ProcessMessage));
            }
            else if (message == _killServerMessage)
            {
                // The queue is first in, first out, so messages queued before Stop are written
                // before this point.
                _isRunning = false;
                _logger.Debug("Stopping message queue processing.", nameof(ProcessMessage));
            }
            else
            {
                _logger.Debug($"Writing message to pipe ({message})", nameof(ProcessMessage));
                WriteMessage(message, writer);
            }
        }

        private void WriteMessage(string message, StreamWriter writer)
        {
            try
            {
                writer.WriteLine(message);
                // Flush sends each line at once rather than leaving it in the writer's buffer.
                writer.Flush();
            }
            catch (IOException ex)
            {
                // An IOException keeps the message for the next connection; other exceptions only
                // log, and the message is dropped.
                _logger.Warn(ex, "Attempt to write to pipe failed.", nameof(WriteMessage));
                RestartQueue(message);
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Exception was thrown when trying to write to pipe.", nameof(WriteMessage));
            }
        }

        /// <summary>
        /// Example: writing "A" fails while "B" and "C" are queued, so the queue is rebuilt as "A",
        /// "B", "C" and the next client receives them in that order.
        /// </summary>
        private void RestartQueue(string message)
        {
            _logger.Debug("Requesting restart.", nameof(RestartQueue));

            // Ends the write loop; the pipe is then disposed and the do-while in Start builds a
            // new one and waits for another client.
            _isRunning = false;
            var tempList = new List<string> { message };

            while (_messageQueue.TryDequeue(out var nextMessage))
            {
                tempList.Add(nextMessage);
            }
            foreach (var queuedMessage in tempList)
            {
                _messageQueue.Enqueue(queuedMessage);
            }

            _restartRequested = true;
        }

        private async Task<NamedPipeServerStream> GetConnectedPipe()
        {
            // Outbound only, at most one server instance, byte stream, and asynchronous so the
            // connection wait can be awaited and cancelled.
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            _logger.Debug("Waiting for pipe to connect.", nameof(GetConnectedPipe));

            // Stop ends the wait: the token cancels it, and closing the pipe ends it where a wait ignores the token.
            using (_stopTokenSource.Token.Register(pipe.Dispose))
            {
                // The registration is disposed once connected, so a later Cancel does not close
                // the connected pipe and Stop relies on the kill message instead.
                await pipe.WaitForConnectionAsync(_stopTokenSource.Token);
            }

            _logger.Debug("Pipe connected.", nameof(GetConnectedPipe));

            return pipe;
        }

        #endregion // IInterProcessCommsServer Members

        #region Event Handlers

        private void OnPostRequestReceived(InterProcessMessagePostEvent actionInfo)
        {
            var message = actionInfo.Message;

            _logger.Debug($"Received message ({message}).", nameof(OnPostRequestReceived));
            _messageQueue.Enqueue(message);
        }

        #endregion // Event Handlers
    }
}
