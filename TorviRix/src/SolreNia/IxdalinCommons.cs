/*
 * Holds shared identifiers and text constants for the plugins. It also declares the interface that
 * every RCP command object implements, which pairs a lookup name with a request string.
 */
using System;

using SolreNia;
using VideoOS.Platform;

namespace SolreNia
{
    public class IxdalinCommons
    {


        public static Guid IxdalinTopNode = new Guid("5d08e4d2-dd84-4c72-bb10-22059e5420af");

        public static Guid AdminTabPluginTabPlugin
            = new Guid("A831B969-6940-4488-B10C-D12026B44CF8");

        /// <summary>
        /// The private constructor blocks instances, so members are reached only through the type.
        /// </summary>
        private IxdalinCommons()
        {
        }

        public const string IxdalinNodeName = "Ixdalin MIP Plugins";
        public const string CompanyName = "Ixdalin Security Systems B.V.";
    }

    /// <summary>
    /// Basic Ixdalin RCP Command interface
    /// </summary>
    public interface iRcpCommand
    {
        string Name { get; }
        string getCmd(string cmd = "");
    }


}
