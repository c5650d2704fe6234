// Stand-in for the host SDK's recorded data sources (VideoOS.Platform.Data), which cannot be had here.
// The host's part hands in what is recorded: metadata records of a metadata device, and the spans a camera has
// video for. A video frame is a blank bitmap of the asked size.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace VideoOS.Platform.Data
{
    public class MetadataPlaybackData
    {
        public MetadataPlaybackData(DateTime dateTime, string content)
        {
            DateTime = dateTime;
            Content = content;
        }

        public DateTime DateTime { get; }

        /// <summary>The recorded metadata document (XML).</summary>
        public string Content { get; }
    }

    /// <summary>Reads the recorded metadata of a metadata device in time order.</summary>
    public class MetadataPlaybackSource
    {
        private static readonly Dictionary<Guid, List<MetadataPlaybackData>> Recorded = new Dictionary<Guid, List<MetadataPlaybackData>>();
        private readonly Item _item;
        private List<MetadataPlaybackData> _records;
        private int _position = -1;

        public MetadataPlaybackSource(Item metadataItem)
        {
            _item = metadataItem;
        }

        /// <summary>Host side: a record of the metadata device's recording.</summary>
        public static void AddRecord(Item metadataItem, DateTime dateTime, string content)
        {
            lock (Recorded)
            {
                if (!Recorded.ContainsKey(metadataItem.FQID.ObjectId))
                    Recorded[metadataItem.FQID.ObjectId] = new List<MetadataPlaybackData>();
                Recorded[metadataItem.FQID.ObjectId].Add(new MetadataPlaybackData(dateTime, content));
            }
        }

        public void Init()
        {
            lock (Recorded)
            {
                Recorded.TryGetValue(_item.FQID.ObjectId, out List<MetadataPlaybackData> records);
                _records = (records ?? new List<MetadataPlaybackData>()).OrderBy(r => r.DateTime).ToList();
            }
        }

        /// <summary>The record nearest to the time, or null when nothing is recorded.</summary>
        public MetadataPlaybackData GetNearest(DateTime dateTime)
        {
            if (_records.Count == 0)
                return null;
            _position = Enumerable.Range(0, _records.Count).OrderBy(i => Math.Abs((_records[i].DateTime - dateTime).Ticks)).First();
            return _records[_position];
        }

        /// <summary>The record after the last one returned, or null at the end.</summary>
        public MetadataPlaybackData GetNext()
        {
            if (_position + 1 >= _records.Count)
                return null;
            return _records[++_position];
        }

        public void Close()
        {
            _records = null;
        }
    }

    public class BitmapData : IDisposable
    {
        private readonly Bitmap _bitmap;

        public BitmapData(Bitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public Bitmap GetBitmap()
        {
            return _bitmap;
        }

        public void Dispose()
        {
            _bitmap.Dispose();
        }
    }

    public class BitmapDataResult
    {
        public BitmapDataResult(BitmapData bitmapData)
        {
            BitmapData = bitmapData;
        }

        public BitmapData BitmapData { get; }
    }

    /// <summary>Reads frames of a camera's recording.</summary>
    public class BitmapVideoSource
    {
        private static readonly List<KeyValuePair<Guid, Tuple<DateTime, DateTime>>> Recorded = new List<KeyValuePair<Guid, Tuple<DateTime, DateTime>>>();
        private readonly Item _item;

        public BitmapVideoSource(Item camera)
        {
            _item = camera;
        }

        public int Width { get; set; } = 320;
        public int Height { get; set; } = 240;

        /// <summary>Host side: the camera has video recorded from begin to end.</summary>
        public static void AddRecording(Item camera, DateTime begin, DateTime end)
        {
            lock (Recorded)
                Recorded.Add(new KeyValuePair<Guid, Tuple<DateTime, DateTime>>(camera.FQID.ObjectId, Tuple.Create(begin, end)));
        }

        public void SetKeepAspectRatio(bool keepAspectRatio, bool fillDestination)
        {
        }

        public void Init()
        {
        }

        /// <summary>The frame at the time (a blank bitmap of Width x Height), or null when no video is recorded then.</summary>
        public object GetNearest(DateTime dateTime)
        {
            lock (Recorded)
            {
                if (!Recorded.Any(r => r.Key == _item.FQID.ObjectId && r.Value.Item1 <= dateTime && dateTime <= r.Value.Item2))
                    return null;
            }
            return new BitmapData(new Bitmap(Width, Height));
        }

        public void Close()
        {
        }
    }
}
