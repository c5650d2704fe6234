using System;
using System.Linq;
using TorviRix;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Search;

namespace RenviLor.SearchAgent
{
    public class FSAFilterConfiguration : SearchFilterConfiguration
    {
        public FilterValue_IVA.ERulesetScope RulesetScope { get; set; }
    }

    public class StatusFilterConfiguration : SearchFilterConfiguration
    {
    }

    /// <summary>
    /// The forensic search filter: which cameras to search with which VCD configuration.
    /// </summary>
    public class FSA_SearchFilter_IVA : SearchFilter
    {
        public override string Name { get { return "Forensic search"; } }

        public override SearchFilterConfiguration GetFilterConfiguration()
        {
            return new FSAFilterConfiguration();
        }

        public override FilterValue CreateValue()
        {
            return new FilterValue_IVA();
        }

        /// <summary>
        /// Reads the recorded metadata of the camera's metadata device from 'from' to 'to' and returns the VCD
        /// configuration of the first record that carries one. begin and end are the times of the first and last
        /// record in the range: DateTime.MinValue and DateTime.MaxValue when there is none.
        /// </summary>
        public static byte[] GetMetadataConfig(Item camera, DateTime from, DateTime to, out DateTime begin, out DateTime end, bool raw)
        {
            begin = DateTime.MinValue;
            end = DateTime.MaxValue;
            Item metadataItem = camera.GetRelated().FirstOrDefault(i => i.FQID.Kind == Kind.Metadata);
            if (metadataItem == null)
                return null;

            byte[] config = null;
            var source = new MetadataPlaybackSource(metadataItem);
            source.Init();
            MetadataPlaybackData data = source.GetNearest(from);
            if (data != null && data.DateTime < from)
                data = source.GetNext();
            while (data != null && data.DateTime <= to)
            {
                if (begin == DateTime.MinValue)
                    begin = data.DateTime;
                end = data.DateTime;
                if (config == null)
                    config = MetadataExtractor.GetVCData(data.Content, ref raw);
                data = source.GetNext();
            }
            source.Close();
            return config;
        }
    }

    /// <summary>
    /// The rule filter: shows the rules a search found through its status.
    /// </summary>
    public class FSA_SearchFilter_Rule : SearchFilter
    {
        public override string Name { get { return "Rules"; } }

        public override SearchFilterConfiguration GetFilterConfiguration()
        {
            return new StatusFilterConfiguration();
        }

        public override FilterValue CreateValue()
        {
            return new FilterValue_Rule();
        }
    }
}
