/*
 * Uploads the stored statistics to an HTTP endpoint once its period has elapsed, and keeps the
 * last upload time as a local variable in the storage. GetNextPeriod tells the caller how long to
 * wait. Send compresses the storage's stream with GZip into a POST body. StoreLastSendDate and
 * GetLastSendDate persist and read the timestamp that GetNextPeriod measures from, each opening
 * and closing the storage itself.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Sender
{
    public class PeriodicSender : IStatisticSender
    {
        private const string URL = "http://stats-collector.example/statistics";
        private readonly string _url = "";
        /// <summary>
        /// Seven days unless a constructor gives another period. The constructors without a URL
        /// post to the built-in address.
        /// </summary>
        private readonly TimeSpan _period = TimeSpan.FromDays(7);

        private const int BUFFER_SIZE = 8 * 1024;
        public const string LAST_DATE_VAR = "LastSendTime";

        public bool IsEnabled { get; set; } = true;
        public PeriodicSender(TimeSpan period) : this(period, true)
        { }

        public PeriodicSender(bool enabled) : this(TimeSpan.FromDays(7), enabled)
        { }

        public PeriodicSender(string url, TimeSpan period) : this(url, period, true)
        { }

        public PeriodicSender(string url, TimeSpan period, bool enabled)
        {
            _url = url;
            _period = period;
            IsEnabled = enabled;
        }

        public PeriodicSender(TimeSpan period, bool enabled) : this(URL, period, enabled)
        { }

        /// <summary>
        /// Returns the time left until lastSendTime plus the period, or zero once that moment has
        /// passed. With a 7-day period, a last send 8 days ago gives zero and one 5 days ago gives
        /// 2 days. When disabled it returns TimeSpan.MinValue.
        /// </summary>
        public TimeSpan GetNextPeriod(DateTime lastSendTime)
        {
            if (!IsEnabled)
                return TimeSpan.MinValue;

            var next = lastSendTime + _period;
            var now = DateTime.Now;
            if (next < now) return TimeSpan.Zero;
            return next - now;
        }

        public bool Send(IStatisticStorage storage)
        {

            if (!IsEnabled || string.IsNullOrEmpty(_url) || storage == null) return false;

            var stream = storage.GetStreamToSend();
            if (stream == null) return false;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_url);
                request.Method = "POST";
                HttpWebResponse response;

                using (stream)
                {
                    using (var dataStream = request.GetRequestStream())
                    {
                        // leaveOpen is true, so disposing the GZip stream writes its final block
                        // without closing the request stream, which the outer using closes
                        // afterwards. The loop also writes a last zero-length chunk before it
                        // stops.
                        using (var zip = new GZipStream(dataStream, CompressionMode.Compress, true))
                        {
                            byte[] buffer = new byte[BUFFER_SIZE];
                            int read = 0;
                            do
                            {
                                read = stream.Read(buffer, 0, buffer.Length);
                                zip.Write(buffer, 0, read);
                            } while (read > 0);
                        }
                    }
                }
                // Only an HTTP 200 status counts as success. WebRequest throws for error statuses,
                // and the catch maps that to false as well.
                using (response = (HttpWebResponse)request.GetResponse())
                    if (response.StatusCode != HttpStatusCode.OK) return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }



        public void StoreLastSendDate(IStatisticStorage storage, DateTime date)
        {
            // The storage is closed even when Open fails or StoreLocalVar throws. The date is
            // written in the current culture's default format, which GetLastSendDate parses back.
            if (storage != null)
            {
                try
                {
                    if (storage.Open(false))
                        storage.StoreLocalVar(LAST_DATE_VAR, date.ToString(), true);
                }
                finally
                {
                    storage.Close();
                }
            }
        }


        /// <summary>
        /// Returns now when there is no storage, the storage cannot be opened, no date is stored,
        /// or the stored text does not parse. In the last case now is also written back, so later
        /// reads find a valid date.
        /// </summary>
        public DateTime GetLastSendDate(IStatisticStorage storage)
        {
            if (storage == null) return DateTime.Now;
            try
            {
                if (storage.Open(false))
                {
                    DateTime date;
                    var strDate = storage.GetLoacalVar(LAST_DATE_VAR);
                    if (strDate != null)
                    {
                        if (DateTime.TryParse(strDate, out date)) return date;
                        storage.StoreLocalVar(LAST_DATE_VAR, DateTime.Now.ToString(), false);
                    }
                }
            }
            finally
            {
                storage.Close();
            }
            return DateTime.Now;
        }

    }
}
