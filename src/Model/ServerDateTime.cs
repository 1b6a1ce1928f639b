/*
 * Records a server clock reading with the local time it arrived, and keeps the difference as a
 * TimeSpan and in seconds. JSON conversion goes through ServerDateTimeConverter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TimeTracking.Model.Converter;

namespace TimeTracking.Model
{
    [JsonConverter(typeof(ServerDateTimeConverter))]
    public class ServerDateTime
    {
        public DateTime? ServerLastDateTime { get; private set; }
        public DateTime? DownloadedAt { get; private set; }
        public TimeSpan TimeOffset { get; private set; }
        public double TimeDiff { get; private set; }

        public ServerDateTime(DateTime _serverDateTime)
        {
            ServerLastDateTime = _serverDateTime;
            DownloadedAt = DateTime.Now;
            // Server minus local. For example, server 12:00:30 received at local 12:00:00 gives
            // +30 seconds; the value is negative when the server is behind.
            TimeOffset = ServerLastDateTime.Value - DownloadedAt.Value;
            TimeDiff = TimeOffset.TotalSeconds; 
        }

        public ServerDateTime(string _serverDateTime)
        {
            // DateTime.Parse uses the current culture and throws FormatException on text it can't
            // read.
            ServerLastDateTime = DateTime.Parse(_serverDateTime);
            DownloadedAt = DateTime.Now;
            TimeOffset = ServerLastDateTime.Value - DownloadedAt.Value;
            TimeDiff = TimeOffset.TotalSeconds;
        }

        public static ServerDateTime Parse(string input)
        {
            return new ServerDateTime(input);
        }

        /// <summary>
        /// A missing time and DateTime.MinValue both count as empty.
        /// </summary>
        public bool IsEmpty => ServerLastDateTime == null || ServerLastDateTime.GetValueOrDefault() == DateTime.MinValue;

        public override string ToString()
        {
            // Missing values print as DateTime.MinValue in the same pattern.
            return $"Server time: {ServerLastDateTime.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm:ss")}, " +
                $"download at {DownloadedAt.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm:ss")}, " +
                $"offset [sec]: {TimeDiff}";
        }
    }
}
