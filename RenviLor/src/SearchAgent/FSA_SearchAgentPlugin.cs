using System.Collections.Generic;
using RenviLor.Client;
using VideoOS.Platform.Client;
using VideoOS.Platform.Search;

namespace RenviLor.SearchAgent
{
    /// <summary>
    /// The search agent: offers the IVA filter and the rule filter, and creates the search definition with the
    /// plug-in's settings panel.
    /// </summary>
    public class FSA_SearchAgentPlugin : SearchAgentPlugin
    {
        private readonly SettingsPanelPlugin _settingsPanelPlugin;

        public FSA_SearchAgentPlugin(SettingsPanelPlugin settingsPanelPlugin)
        {
            _settingsPanelPlugin = settingsPanelPlugin;
        }

        public override IEnumerable<SearchFilter> SearchFilters
        {
            get { return new SearchFilter[] { FSA_SearchDefinition.IVASearchFilter, FSA_SearchDefinition.ResultsRuleFilter }; }
        }

        public override SearchDefinition CreateSearchDefinition(SearchScope searchScope)
        {
            return new FSA_SearchDefinition((RenviLorSettingsPanelPlugin)_settingsPanelPlugin, searchScope);
        }
    }
}
