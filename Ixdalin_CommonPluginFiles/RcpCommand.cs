using System;
using System.Collections.Generic;

namespace Ixdalin_MIP_Plugins
{
    /// <summary>
    /// The camera commands by name, each sent as the parameter of a driver command whose Command
    /// is IxdalinGetCommand: "command=0x....&amp;type=...&amp;direction=...&amp;num=1", with a
    /// payload where the command carries one.
    /// </summary>
    public class RcpCommand
    {
        public const string IxdalinGetCommand = "GET:rcp.xml";

        private static readonly Dictionary<string, RcpCommand> _commands = new Dictionary<string, RcpCommand>()
        {
            { "SET.OFF", new RcpCommand("0x0b85", "T_OCTET", "WRITE", "0x00") },
            { "SET.AUTO", new RcpCommand("0x0b85", "T_OCTET", "WRITE", "0x01") },
            { "SET.CLICK", new RcpCommand("0x0b85", "T_OCTET", "WRITE", "0x02") },
            { "GET.STATUS", new RcpCommand("0x0b86", "T_OCTET", "READ", null) },
            // The object id is the payload, given to getCmd.
            { "SET.OBJECT", new RcpCommand("0x0b87", "T_DWORD", "WRITE", null) },
            { "MICWIPER_OFF", new RcpCommand("0x0b88", "T_OCTET", "WRITE", "0x00") },
            { "MICWIPER_ON", new RcpCommand("0x0b88", "T_OCTET", "WRITE", "0x01") },
            { "MICWIPER_INTERMITTENT", new RcpCommand("0x0b88", "T_OCTET", "WRITE", "0x02") },
            { "MICWIPER_ONESHOT", new RcpCommand("0x0b88", "T_OCTET", "WRITE", "0x03") },
            { "MICWIPER_WASHER_OFF", new RcpCommand("0x0b88", "T_OCTET", "WRITE", "0x04") },
            { "MICWIPER_WASHER_ON", new RcpCommand("0x0b88", "T_OCTET", "WRITE", "0x05") },
            { "MIC_WASHER_OFF", new RcpCommand("0x0b88", "T_OCTET", "WRITE", "0x06") },
            { "MIC_WASHER_ON", new RcpCommand("0x0b88", "T_OCTET", "WRITE", "0x07") },
            { "MICWHITE_LIGHT_OFF", new RcpCommand("0x0b89", "T_OCTET", "WRITE", "0x00") },
            { "MICWHITE_LIGHT_ON", new RcpCommand("0x0b89", "T_OCTET", "WRITE", "0x01") },
            { "MIC_IR_OFF", new RcpCommand("0x0b8a", "T_OCTET", "WRITE", "0x00") },
            { "MIC_IR_ON", new RcpCommand("0x0b8a", "T_OCTET", "WRITE", "0x01") },
            { "MIC_IR_AUTO", new RcpCommand("0x0b8a", "T_OCTET", "WRITE", "0x02") },
            { "MIC_IR_AUTOCOVERT", new RcpCommand("0x0b8a", "T_OCTET", "WRITE", "0x03") },
            // The camera answers these two with a string that starts with the payload's digits.
            { "GET_CAMERA_TYPE", new RcpCommand("0x0b8b", "P_OCTET", "READ", "0x022001") },
            { "MIC_ILLUMIN_CAPA", new RcpCommand("0x0b8b", "P_OCTET", "READ", "0x041201") },
        };

        private readonly string _code;
        private readonly string _type;
        private readonly string _direction;
        private readonly string _payload;

        public RcpCommand()
        {
        }

        private RcpCommand(string code, string type, string direction, string payload)
        {
            _code = code;
            _type = type;
            _direction = direction;
            _payload = payload;
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException.
        /// </summary>
        public RcpCommand GetRcpCommand(string name)
        {
            return _commands[name];
        }

        /// <summary>
        /// The parameter is read only by SET.OBJECT, as the object id in decimal; the other
        /// commands carry a fixed payload or none.
        /// </summary>
        public string getCmd(string parameter)
        {
            string cmd = "command=" + _code + "&type=" + _type + "&direction=" + _direction + "&num=1";
            if (_type == "T_DWORD")
            {
                return cmd + "&payload=0x" + Convert.ToUInt32(parameter).ToString("x8");
            }
            return _payload == null ? cmd : cmd + "&payload=" + _payload;
        }
    }
}
