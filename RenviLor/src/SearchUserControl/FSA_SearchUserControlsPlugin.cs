using RenviLor.SearchAgent;
using VideoOS.Platform.Search;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Hands the host the controls of the plug-in: the edit control of each filter configuration, and the control
    /// that shows a result.
    /// </summary>
    public class FSA_SearchUserControlsPlugin : SearchUserControlsPlugin
    {
        public override object GenerateSearchFilterEditControl(SearchFilterConfiguration configuration)
        {
            if (configuration is FSAFilterConfiguration fsaFilterConfiguration)
                return new FSA_VCDInlineEditControl(fsaFilterConfiguration);
            if (configuration is StatusFilterConfiguration statusFilterConfiguration)
                return new FSA_StatusFilterEditControl(statusFilterConfiguration);
            return null;
        }

        public override object GenerateSearchResultUserControl(SearchResultData searchResultData)
        {
            if (searchResultData is IxdalinFSAResultData)
                return new FSA_SearchResultUserControl();
            return null;
        }
    }
}
