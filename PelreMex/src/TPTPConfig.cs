namespace PelreMex;

public struct TPTPConfig
{
    public byte Domain; // PTP DOMAIN
    /// <summary>
    /// DSCP is a 6-bit IP header field, so 0–63 fits.
    /// </summary>
    public byte DSCP;
}
