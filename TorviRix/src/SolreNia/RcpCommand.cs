/*
 * Builds a set of fixed RCP command objects and looks them up by name; each one returns a query
 * string with command code, data type, direction, count and payload. The RcpCommand constructor
 * fills an ArrayList with one instance of every command class. GetRcpCommand walks that list in
 * insertion order and returns the first object whose Name matches, or null. Most commands ignore
 * their argument and return a constant string; only iTrackObject puts the caller's value into the
 * payload. The list belongs to each RcpCommand instance and is not changed after construction.
 */
using System;
using System.Collections;
using VideoOS.Platform;



namespace SolreNia
{
    public class RcpCommand
    {
        public RcpCommand()
        {
            AddAvailableCommands();
        }

        /// <summary>
        /// The order of these Add calls is the search order in GetRcpCommand. All names here
        /// differ, so order would matter only if a duplicate name were added, and then the earlier
        /// entry would win.
        /// </summary>
        private void AddAvailableCommands()
        {
            _listOfRcpCmds.Add(new iTrackOff());
            _listOfRcpCmds.Add(new iTrackAuto());
            _listOfRcpCmds.Add(new iTrackClick());
            _listOfRcpCmds.Add(new iTrackObject());
            _listOfRcpCmds.Add(new iTrackMode());
            _listOfRcpCmds.Add(new iTrackStatus());
            _listOfRcpCmds.Add(new MicWiperOFF());
            _listOfRcpCmds.Add(new MicWiperON());
            _listOfRcpCmds.Add(new MicWiperIntermittent());
             _listOfRcpCmds.Add(new MicWiperONESHOT());
            _listOfRcpCmds.Add(new MicWiperWasherOFF());
            _listOfRcpCmds.Add(new MicWiperWasherON());
            _listOfRcpCmds.Add(new MicWasherOFF());
            _listOfRcpCmds.Add(new MicWasherON());
            _listOfRcpCmds.Add(new MicWhiteLightOFF());
            _listOfRcpCmds.Add(new MicWhiteLightON());
            _listOfRcpCmds.Add(new MicIROFF());
            _listOfRcpCmds.Add(new MicIRON());
            _listOfRcpCmds.Add(new MicIRAuto());
            _listOfRcpCmds.Add(new  MicIRAutoCovert());
            _listOfRcpCmds.Add(new GetMicIlluminCapabilities());
            _listOfRcpCmds.Add(new GetCameraType());

        }


        /// <summary>
        /// Linear search using string ==, which is an exact, case-sensitive ordinal comparison. For
        /// example, "SET.AUTO" returns the iTrackAuto instance, while "set.auto" or an unknown name
        /// returns null, so callers must check the result.
        /// </summary>
        public iRcpCommand GetRcpCommand(string name)
        {
            // foreach casts each ArrayList element to iRcpCommand; AddAvailableCommands adds only
            // such objects, so the cast holds.
            foreach (iRcpCommand rcp in _listOfRcpCmds)
            {
                if (rcp.Name == name)
                {
                    return rcp;
                }
            }

            return null;
        }

        /// <summary>
        /// Static, so one value is shared by every RcpCommand instance and by code that has no
        /// instance.
        /// </summary>
        public static string IxdalinGetCommand = "GET:rcp.xml";

        /// <summary>
        /// Untyped list filled once by the constructor; every later read goes through
        /// GetRcpCommand.
        /// </summary>
        ArrayList _listOfRcpCmds = new ArrayList();

    }

    /// <summary>
    /// iTrackOff, iTrackAuto and iTrackClick each write one octet to the same command code, with
    /// payloads 0, 1 and 2. iTrackMode reads that same code back.
    /// </summary>
    class iTrackOff : iRcpCommand
    {
        public string Name { get { return "SET.OFF"; } }

        /// <summary>
        /// The argument is ignored; the returned string is fixed.
        /// </summary>
        public string getCmd(string cmd)
        {
            return "command=0x0b40&type=T_OCTET&direction=WRITE&num=1&payload=0";
        }
    }

    class iTrackMode : iRcpCommand
    {
        public string Name { get { return "GET.MODE"; } }

        public string getCmd(string cmd)
        {
            return "command=0x0b40&type=T_OCTET&direction=READ&num=1";
        }

    }

    class iTrackAuto : iRcpCommand
    {
        public string Name { get { return "SET.AUTO"; } }

        public string getCmd(string cmd)
        {
            return "command=0x0b40&type=T_OCTET&direction=WRITE&num=1&payload=1";
        }
    }

    class iTrackClick : iRcpCommand
    {
        public string Name { get { return "SET.CLICK"; } }

        public string getCmd(string cmd)
        {
            return "command=0x0b40&type=T_OCTET&direction=WRITE&num=1&payload=2";
        }
    }
    class iTrackObject : iRcpCommand
    {
        public string Name { get { return "SET.OBJECT"; } }

        /// <summary>
        /// The only command built from its argument. A null value becomes an empty payload, and the
        /// value is percent-escaped, so "12 3" gives payload=12%203.
        /// </summary>
        public string getCmd(string object_id)
        {
            return "command=0x0b2d&type=T_DWORD&direction=WRITE&payload=" + Uri.EscapeDataString(object_id ?? "");
        }
    }
    /// <summary>
    /// Reads one octet from a different command code than the tracking-mode commands.
    /// </summary>
    class iTrackStatus : iRcpCommand
    {
        public string Name { get { return "GET.STATUS"; } }

        public string getCmd(string cmd)
        {
            return "command=0x0b86&type=T_OCTET&direction=READ&num=1";
        }
    }

    /// <summary>
    /// This class and every later one write to the same command code with type P_OCTET. They differ
    /// only in the payload hex string, which is passed through exactly as written.
    /// </summary>
    class MicWiperOFF : iRcpCommand
    {
        public string Name { get { return "MICWIPER_OFF"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040241030000";
        }
    }

    class MicWiperON : iRcpCommand
    {
        public string Name { get { return "MICWIPER_ON"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040241030001";
        }
    }

    class MicWiperIntermittent : iRcpCommand
    {
        public string Name { get { return "MICWIPER_INTERMITTENT"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040241020002";
        }
    }
    class MicWiperONESHOT : iRcpCommand
    {
        public string Name { get { return "MICWIPER_ONESHOT"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040241030003";
        }
    }

    class MicWhiteLightOFF : iRcpCommand
    {
        public string Name { get { return "MICWHITE_LIGHT_OFF"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040415020000";
        }
    }

    class MicWhiteLightON : iRcpCommand
    {
        public string Name { get { return "MICWHITE_LIGHT_ON"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040415020001";
        }
    }
    class MicIROFF : iRcpCommand
    {
        public string Name { get { return "MIC_IR_OFF"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040410020000";
        }
    }

    class MicIRON : iRcpCommand
    {
        public string Name { get { return "MIC_IR_ON"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040410020001";
        }
    }

    class MicIRAuto : iRcpCommand
    {
        public string Name { get { return "MIC_IR_AUTO"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040410020002";
        }
    }

    class MicIRAutoCovert : iRcpCommand
    {
        public string Name { get { return "MIC_IR_AUTOCOVERT"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040410020003";
        }
    }

    class MicWiperWasherOFF : iRcpCommand
    {
        public string Name { get { return "MICWIPER_WASHER_OFF"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040240020000";
        }
    }

    class MicWiperWasherON : iRcpCommand
    {
        public string Name { get { return "MICWIPER_WASHER_ON"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040240020001";
        }
    }

    class MicWasherOFF : iRcpCommand
    {
        public string Name { get { return "MIC_WASHER_OFF"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040242020000";
        }
    }

    class MicWasherON : iRcpCommand
    {
        public string Name { get { return "MIC_WASHER_ON"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x8100040242020001";
        }
    }


    /// <summary>
    /// Also a WRITE, but with a shorter six-byte payload than the eight-byte setters. getCmd only
    /// builds the request and never returns data from the device.
    /// </summary>
    class GetMicIlluminCapabilities : iRcpCommand
    {
        public string Name { get { return "MIC_ILLUMIN_CAPA"; } }


        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x810004041201";
        }
    }

    class GetCameraType : iRcpCommand
    {
        public string Name { get { return "GET_CAMERA_TYPE"; } }

        /// <summary>
        /// Same shape as the capability request: a six-byte payload sent with direction=WRITE.
        /// </summary>
        public string getCmd(string cmd)
        {
            return "command=0x09a5&type=P_OCTET&direction=WRITE&num=1&payload=0x810004022001";
        
        }
    }



}
