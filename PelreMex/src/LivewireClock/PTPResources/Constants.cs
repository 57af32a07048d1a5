/*
 * Numeric constants for the PTP clock code. LivewireClock.CheckMaster compares
 * PTPMasterAnnounceTimeout against differences of timer clock time.
 */
namespace LivewireClock.PTPResources
{
    internal class Constants
    {
        public const long PTPMasterAnnounceTimeout = (50 * 1000000);
        public const long NS_2_REF_UNIT = (100000);
        public const byte PTP_LOCK_HYSTERESIS = 4;
        /// <summary>
        /// NS_2_REF_UNIT times 1000, which is 100,000,000.
        /// </summary>
        public const long PS_2_REF_UNIT = (NS_2_REF_UNIT * 1000);
        public const byte TIC_LOCK_HYSTERESIS = 5;
        public const long PTP_WATCHDOG_ELAPSE = (20 * 1000000);
        public const uint DEFAULT_SAMPLERATE = 48000;
        public const uint DEFAULT_NADAC_TICFRAMESIZE = 48;
        public const uint MAX_HORUS_SUPPORTED_FRAMESIZE_IN_SAMPLES = 1024;
        public const uint REF_UNIT_2_MS = 10;
    }
}
