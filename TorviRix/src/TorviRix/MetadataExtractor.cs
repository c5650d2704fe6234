/*
 * Pulls Base64 payloads out of XML text and cuts binary configuration records into parts.
 * GetVCData scans for OriginalData elements, falling back to tt:data, and decodes each one. It
 * appends the bytes to one growing array and reports through raw which element matched.
 * GetRuleConfig reads big-endian length fields from such an array to cut out one block. Both
 * methods return null on any failure instead of throwing.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;





using VideoOS.Platform;


namespace TorviRix
{
    public class MetadataExtractor
    {


        /// <summary>
        /// Each pass searches from searchStart. When an element is found, its text is
        /// Base64-decoded and appended without its first endLength bytes. When none is found, the
        /// method returns the bytes gathered so far, or null if there are none. Any exception is
        /// logged to the platform log and gives null.
        /// </summary>
        public static byte[] GetVCData(string origData, ref bool raw)
        {
            byte[] metaConfig = null;
            int posStart, posEnd = 0;
            int searchStart = 0;
            int endLength = 0;

            string target;
            int cutLength;
            try
            {
                while (true)
                {
                    target = "OriginalData";
                    posStart = origData.IndexOf("<" + target + ">", searchStart);
                    posEnd = origData.IndexOf("</" + target + ">", posStart + 1);
                    cutLength = target.Length + 2;
                    if (posStart == -1 || posEnd == -1)
                    {
                        target = "tt:data";
                        posStart = origData.IndexOf("<" + target + ">", searchStart);
                        posEnd = origData.IndexOf("</" + target + ">", posStart + 1);
                        cutLength = target.Length + 2;

                        // Set only on the tt:data path and never reset, so later passes also drop
                        // 12 bytes.
                        endLength = 12;

                    }

                    if (posStart != -1 && posEnd != -1)
                    {
                        // Only the last element that matched decides raw.
                        raw = target == "OriginalData";

                        byte[] raw_tt_data = Convert.FromBase64String(origData.Substring(posStart + cutLength, posEnd - (posStart + cutLength)));
                        int oldLen = 0;

                        if (metaConfig == null)
                        {
                            metaConfig = new byte[raw_tt_data.Length - endLength];
                        }
                        else
                        {
                            oldLen = metaConfig.Length;
                            Array.Resize(ref metaConfig, metaConfig.Length + (raw_tt_data.Length - endLength));
                        }


                        Buffer.BlockCopy(raw_tt_data, endLength, metaConfig, oldLen, raw_tt_data.Length - endLength);
                    }
                    else
                        if (metaConfig == null)
                    {

                        return null;
                    }
                    else return metaConfig;
                    // The next search starts at the closing tag just read, so each element is read
                    // once.
                    searchStart = posEnd;
                }
            }
            catch (Exception ex)
            {
                VideoOS.Platform.EnvironmentManager.Instance.Log(true, "Ixdalin metadata", "Cannot extract metadata " + ex.ToString());
                return null;
            }
        }

        public static byte[] GetRuleConfig(byte[] vcaConfig)
        {
            try
            {

                // BitConverter reads bytes 6–7 in machine order; on a little-endian machine the
                // swap below yields the big-endian value, so bytes 00 05 give 0x0500 and then 5.
                ushort nameLength = System.BitConverter.ToUInt16(vcaConfig, 6);

                ushort messageLength = (ushort)(((nameLength & 0xff) << 8) | ((nameLength & 0xff00) >> 8));
                ushort lengthData = System.BitConverter.ToUInt16(vcaConfig, 8 + messageLength + 2);
                ushort actualLength = (ushort)(((lengthData & 0xff) << 8) | ((lengthData & 0xff00) >> 8));
                // The stored length counts one byte more than is copied. The copy begins after the
                // 2-byte length field and that extra byte: with messageLength 5 the field sits at
                // offsets 15–16 and the copy starts at 18. An out-of-range copy throws and is
                // caught, giving null.
                actualLength -= 1;

                byte[] configPart = new byte[actualLength];
                Array.ConstrainedCopy(vcaConfig, 8 + messageLength + 2 + 2 + 1, configPart, 0, actualLength);
                return configPart;
            }
            catch (Exception)
            {
                return null;
            }
        }


    }


}
