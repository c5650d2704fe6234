using System;
using VideoOS.Platform.Search;

namespace RenviLor.SearchAgent
{
    /// <summary>
    /// A match of a rule in a camera's recording.
    /// </summary>
    public class IxdalinFSAResultData : SearchResultData
    {
        public IxdalinFSAResultData(Guid id) : base(id)
        {
        }

        /// <summary>The rule number, 1-based.</summary>
        public uint RNumber { get; set; }

        /// <summary>The rule's type name.</summary>
        public string RType { get; set; }
    }
}
