/*
 * Talks a line-based ASCII protocol to a TCP service on the local machine. On connect it logs in
 * and asks for GPO state, GPI state and GPO configuration. ParseData then turns each received line
 * into a ResponseObject, using GPIO for state lines and GPOSubscription for CFG GPO lines. The
 * dictionaries keep the latest entry per port, and each parsed line overwrites the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LuaEngine
{
    public class GPOSubscription
    {
        public int LocalPort;
        public bool isMulticast;
        public string address;
    }

    public class GPIO
    {
        public int PORT;
        public char[] PinChars;
        public Boolean[] Pins;
        public Boolean isGPI;
        /// <summary>
        /// Expects exactly "port pins", e.g. "2 hhl" gives PORT 2 and Pins [true, true, false],
        /// since only 'h' or 'H' counts as high. Any other field count leaves Pins null, which
        /// ParseData skips. A non-numeric port makes int.Parse throw.
        /// </summary>
        public GPIO(Boolean isGPI, string line)
        {
            const int PORT_INDEX = 0;
            const int PIN_INDEX = 1;
            this.isGPI = isGPI;

            string[] fields = line.Split(' ');

            if (fields.Length == 2)
            {
                this.PORT = int.Parse(fields[PORT_INDEX]);
                this.PinChars = fields[PIN_INDEX].ToArray();
                this.Pins = this.PinChars.Select(ch => ch == 'h' || ch == 'H').ToArray();
            }


    }
}

    public class AxiaRxDataChannel : TcpRxClientDataChannel
    {

        /// <summary>
        /// Group 1 is the whole quoted value, group 2 matches a single digit, and group 3 matches a
        /// dotted four-part address with optional slash and digits.
        /// </summary>
        const string CFGGPOSTR = "SRCA:\"((\\d)|(\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}[/\\d]*))\"";

        public Dictionary<int, GPIO> GPIs { get; private set; } = new Dictionary<int, GPIO>();
        public Dictionary<int, GPIO> GPOs { get; private set; } = new Dictionary<int, GPIO>();
        public Dictionary<int, GPOSubscription> GPOSubscriptions { get; private set; } = new Dictionary<int, GPOSubscription>();

        public override string Type { get { return "axia"; } }
        /// <summary>
        /// A failed base connect schedules a retry that calls this override again, so the port, the
        /// address and the four commands are reapplied on each attempt. The commands go out only
        /// once connected.
        /// </summary>
        public override void Connect()
        {
            Port = 93;
            IPAddress = System.Net.IPAddress.Loopback;
            Name = "Axia";
            base.Connect();

            if(IsConnected)
            {
                Send("LOGIN");

                Send("ADD GPO");
                Send("ADD GPI");
                Send("CFG GPO");
            }
        }

        /// <summary>
        /// Appends CR LF and encodes as ASCII. It hides the base Send(string), so calls made
        /// through a TcpRxClientDataChannel reference send UTF-8 with no line ending.
        /// </summary>
        public void Send(string message)
        {
            var buffer = Encoding.ASCII.GetBytes(message += "\r\n");
            this.Send(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// One receive can hold several lines. Lines with no space, unknown keywords or malformed
        /// content add nothing, so the returned list may be empty but is never null.
        /// </summary>
        protected override object ParseData(byte[] buffer, int offset, int length)
        {
            var str = Encoding.ASCII.GetString(buffer, offset, length);

            List<ResponseObject> list = new List<ResponseObject>();
            foreach (string line in str.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ResponseObject response = new ResponseObject();

                string[] fields = line.Split(new[] { ' ' }, 2);
                if (fields.Length < 2)
                    continue;
                switch (fields[0])
                {
                    case "GPO":
                        response.TypeEnum = ResponseType.GPO;
                        var gpo = new GPIO(false, fields[1]);
                        // This break leaves the switch, so an unparsable line is neither stored
                        // nor reported.
                        if (gpo.Pins == null)
                            break;
                        GPOs[gpo.PORT] = gpo;
                        response.Response = gpo;
                        list.Add(response);
                        break;

                    case "GPI":
                        response.TypeEnum = ResponseType.GPI;
                        var gpi = new GPIO(true, fields[1]);
                        if (gpi.Pins == null)
                            break;
                        response.Response = gpi;
                        GPIs[gpi.PORT] = gpi;
                        list.Add(response);
                        break;
                    case "CFG":
                        // Splits on space or '#' into at most three parts, e.g. GPO 5 SRCA:"3"
                        // gives "GPO", "5" and the SRCA text.
                        fields = fields[1].Split(new[] { ' ', '#' }, 3);

                        if (fields.Length >= 3)
                        {
                            if (fields[0] == "GPO")
                            {
                                var gpoSub = new GPOSubscription()
                                {
                                    LocalPort = int.Parse(fields[1]),
                                };

                                Match m = new Regex(CFGGPOSTR).Match(fields[2]);

                                if (m.Success)
                                {
                                    // SRCA:"3" gives address "3" with isMulticast true; a dotted
                                    // address gives false.
                                    gpoSub.isMulticast = m.Groups[2].Success;
                                    gpoSub.address = m.Groups[1].Value;

                                    GPOSubscriptions[gpoSub.LocalPort] = gpoSub;

                                    response.TypeEnum = ResponseType.CFGGPO;
                                    response.Response = gpoSub;

                                    list.Add(response);
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            return list;
        }
    }
}
