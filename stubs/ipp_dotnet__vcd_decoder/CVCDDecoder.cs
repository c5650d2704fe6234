// Stand-in for ipp_dotnet__vcd_decoder.CVCDDecoder, the decoder of a camera's binary VCD rule configuration, which
// cannot be had here. It reads a plain layout of its own: records of rule id, rule type, name length, name (UTF-8),
// type name length, type name (UTF-8); anything else does not decode.
using System;
using System.Collections.Generic;
using System.Text;

namespace ipp_dotnet__vcd_decoder
{
    public class VCDRuleSetup
    {
        public int m_ruleType;
        public string m_ruleName;
        public string m_ruleTypeName;
    }

    public class CVCDDecoder : IDisposable
    {
        private readonly Dictionary<byte, VCDRuleSetup> _rules = new Dictionary<byte, VCDRuleSetup>();

        public bool decodeRuleConfig(byte[] config)
        {
            _rules.Clear();
            if (config == null || config.Length == 0)
                return false;
            try
            {
                int pos = 0;
                while (pos < config.Length)
                {
                    byte id = config[pos++];
                    var rule = new VCDRuleSetup { m_ruleType = config[pos++] };
                    rule.m_ruleName = ReadText(config, ref pos);
                    rule.m_ruleTypeName = ReadText(config, ref pos);
                    _rules[id] = rule;
                }
                return true;
            }
            catch (ArgumentException)
            {
                _rules.Clear();
                return false;
            }
            catch (IndexOutOfRangeException)
            {
                _rules.Clear();
                return false;
            }
        }

        public IEnumerable<KeyValuePair<byte, VCDRuleSetup>> getRules()
        {
            return _rules;
        }

        private static string ReadText(byte[] config, ref int pos)
        {
            int length = config[pos++];
            string text = Encoding.UTF8.GetString(config, pos, length);
            pos += length;
            return text;
        }

        public void Dispose()
        {
            _rules.Clear();
        }
    }
}
