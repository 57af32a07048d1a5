/*
 * Defines the message base class; an unoverridden Serialize returns an empty payload.
 */
namespace RTMP
{
    class RTMPHelpers
    {
        /*
         * RTMP Message helpers
         */
    }

    class RTMPMessage
    {
        internal virtual byte[] Serialize() { return new byte[0]; }
    }
}
