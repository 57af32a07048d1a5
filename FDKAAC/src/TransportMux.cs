/*
 * Lists transport formats whose numbers go straight to the encoder's AACENC_TRANSMUX parameter.
 */
namespace FDKAAC
{
    public enum TransportMux
    {
        RAW = 0,
        ADIF = 1,
        ADTS = 2,
        LATM = 6,
        LATMoob = 7,
        LOAS = 10
    }
}
