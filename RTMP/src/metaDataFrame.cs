using System.Collections.Generic;
using System.Text;

namespace RTMP
{
    class metaDataFrame : RTMPMessage
    {
        public Dictionary<string, object> metaData;

        public bool includesetHeader { get; set; }

        internal override byte[] Serialize()
        {
            var bytes = new List<byte>();

            /*SetDataFrame (Encoders have this in the same CPS packet. But the set data frame packet is deprecated at this point.*/
            if (includesetHeader) bytes.AddRange(AMF0Converter.GetBytes("@setDataFrame"));

            // When included, @setDataFrame comes before this; onMetaData and then the metadata map
            // always follow in this order.
            bytes.AddRange(AMF0Converter.GetBytes("onMetaData"));

            /*onMetaData packet*/
            bytes.AddRange(AMF0Converter.SerializeProperty(null, metaData)); //ECMA array type

            return bytes.ToArray();
        }
    }
}
