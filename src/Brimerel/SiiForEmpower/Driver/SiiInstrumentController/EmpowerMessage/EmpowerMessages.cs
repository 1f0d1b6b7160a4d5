/*
 * Queues instrument messages for later collection, cutting each text into pieces of at most 250
 * characters. AddMessage splits the text and enqueues one entry per piece, each carrying the
 * original id and level. It then logs the full text at a log level mapped from the alarm level.
 * GetAndClearAllEmpowerMessages drains the queue in insertion order and returns the entries as an
 * array. A warning is logged whenever more than 10 entries are waiting.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brimerel.SiiForEmpower.Common.Utils;
using log4net.Core;
using INSTRUMENTIFCLib;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerMessage
{
    using System.Reflection;
    using log4net;
    public class EmpowerMessages
    {
        /// <summary>
        /// A ConcurrentQueue, so adding and draining can happen on different threads without a
        /// lock.
        /// </summary>
        private readonly ConcurrentQueue<_InstrErrorInfo> _empowerMessage = new ConcurrentQueue<_InstrErrorInfo>();

        public const int MaximumEmpowerMessageCenterLineLength = 250;
        /// <summary>
        /// This is only a logging threshold; the queue itself has no size limit.
        /// </summary>
        protected const int QueueEntriesWarningLevel = 10;
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool IsEmpty
        {
            get { return _empowerMessage.IsEmpty; }
        }

        public void AddMessage(_InstrErrorInfo message)
        {
            var messages = CheckMessageLengthAndSplitIfNecessary(message, MaximumEmpowerMessageCenterLineLength);
            foreach (string item in messages)
            {
                _InstrErrorInfo instrErrorInfoToWrite = new _InstrErrorInfo()
                {
                    errorId = message.errorId,
                    level = message.level,
                    text = item
                };

                this._empowerMessage.Enqueue(instrErrorInfoToWrite);
            }

            string logMessage = $"Add EmpowerMessage: ErrorId = {message.errorId} , Level = {message.level} , Msg = {message.text}";
            Level logLevel = MapInstrAlarmLevelToLoggingLevel(message.level);
            DebuggingMessagingUtils.LogAndTrace(logMessage, Logger, logLevel);
            // Count is read after the pieces are enqueued, so the warning repeats on every add
            // while more than 10 entries remain.
            if (this._empowerMessage.Count > QueueEntriesWarningLevel)
            {
                var warningMessage = $"Empower message queue contains = {this._empowerMessage.Count} stati. Exceeding warning limit of {QueueEntriesWarningLevel}";
                DebuggingMessagingUtils.LogAndTrace(warningMessage, Logger, Level.Warn);
            }
        }

        /// <summary>
        /// Splits a single long message into pieces.
        /// The length of a single message line is limited, while messages to and from Empower tend to get lot longer.
        /// </summary>
        /// <param name="error">The original full message</param>
        /// <param name="maximumSingleLineLength">The maximum Length of a single line</param>
        /// <returns>The message the original message was split into</returns>
        private static IEnumerable<string> CheckMessageLengthAndSplitIfNecessary(_InstrErrorInfo error, int maximumSingleLineLength)
        {
            // Splits on single spaces, so consecutive spaces yield empty words that each add one
            // space. text must not be null, since Split is called on it directly.
            string[] words = error.text.Split(' ');
            string line = string.Empty;

            List<string> messages = new List<string>();

            foreach (var word in words)
            {
                // line already ends with a space, so a fitting word can make line one character
                // longer than the limit. For example, a 249-character line plus a 1-character word
                // passes 250 <= 250 and becomes 251 characters, and the later Trim brings it back
                // to 250.
                if ( (word.Length + line.Length) <= maximumSingleLineLength)
                {
                    line += word + ' ';
                }
                else
                {
                    if(!string.IsNullOrEmpty(line))
                    {
                        messages.Add(line.Trim());
                    }

                    line = string.Empty;
                    // An overlong word is added in chunks of its own, and line stays empty, so the
                    // following word starts a new piece. For a 600-character word, i = 0 and 250
                    // take 250 characters each, and i = 500 takes the remaining 100.
                    if (word.Length > maximumSingleLineLength)
                    {
                        // the single word would not fit into maximumSingleLineLength, so we split it up.
                        for (int i = 0; i < word.Length; i = i + maximumSingleLineLength)
                        {
                            int numberOfCharactersToSubstring = i + maximumSingleLineLength < word.Length ? maximumSingleLineLength : word.Length - i;
                            messages.Add(word.Substring(i, numberOfCharactersToSubstring));
                        }
                    }
                    else
                    {
                        line = word + ' ';
                    }
                }
            }

            // Flushes the last partial line. For empty text, Split returns one empty word, line
            // becomes a single space, and one empty piece is returned.
            if (!string.IsNullOrEmpty(line))
            {
                messages.Add(line.Trim());
            }
            return messages;
        }

        public _InstrErrorInfo[] GetAndClearAllEmpowerMessages()
        {
            List<_InstrErrorInfo> returnValues = new List<_InstrErrorInfo>();
            _InstrErrorInfo empowerMessage;
            // Dequeues until the queue is empty, so entries added while draining may be included
            // in this result.
            while (_empowerMessage.TryDequeue(out empowerMessage))
            {
                returnValues.Add(empowerMessage);
                string logMessage = $"GetAndClearAllEmpowerMessages: Msg= {empowerMessage.text}";
                DebuggingMessagingUtils.LogAndTrace(logMessage, Logger, Level.Info);
            }

            if (returnValues.Count > 0)
            {
                string logMessage = $"GetAndClearAllEmpowerMessages: Number of messages returned = {returnValues.Count}";
                DebuggingMessagingUtils.LogAndTrace(logMessage, Logger, Level.Info);
            }

            return returnValues.ToArray();
        }

        /// <summary>
        /// Any alarm level not listed in the switch falls back to Info.
        /// </summary>
        private Level MapInstrAlarmLevelToLoggingLevel(_eInstrAlarmLevel instrAlarmLevel)
        {
            Level logLevel = Level.Info;
            switch (instrAlarmLevel)
            {
                case _eInstrAlarmLevel.InstrAlarm_NoError:
                case _eInstrAlarmLevel.InstrAlarm_Information:
                    logLevel = Level.Info;
                    break;
                case _eInstrAlarmLevel.InstrAlarm_Warning:
                    logLevel = Level.Warn;
                    break;
                case _eInstrAlarmLevel.InstrAlarm_Fatal:
                    logLevel = Level.Fatal;
                    break;
            }

            return logLevel;
        }
    }
}
