/*
 * Answers codec setup questions for a CodecProfile: which FDKAAC mode an AAC profile maps to,
 * which sample rates a profile accepts, and which bitrates are allowed for a profile at a given
 * rate. All answers come from hard-coded switch tables, and each call allocates a new array, so
 * callers may change the result freely. GetMinMaxBitrates checks the rate against
 * GetSupportedSampleRates first, so the two tables must stay in step. Unsupported input raises an
 * exception rather than returning an empty array.
 */
using FDKAAC;
using System;
using System.Linq;

namespace CalsaNiaPrototypes
{
  public class CodecProfileLookup
  {
    /// <summary>
    /// Only the three AAC profiles have an FDKAAC mode. MP3 and undefined fall to the default
    /// branch and throw, so callers that can hold MP3 must branch before calling this.
    /// </summary>
    public static AACModes ProfileToFDKMode (CodecProfile profile)
    {
      switch (profile) {
      case CodecProfile.AACHEv1:
        return AACModes.AACHE;
      case CodecProfile.AACHEv2:
        return AACModes.AACHE2;
      case CodecProfile.AACLC:
        return AACModes.AACLC;
      default:
        throw new ArgumentOutOfRangeException ("Invalid Profile selected");
      }
    }

    /// <summary>
    /// Returns the rates in ascending order. The undefined profile, or any integer cast to
    /// CodecProfile outside the four named members, throws here.
    /// </summary>
    public static int[] GetSupportedSampleRates (CodecProfile profile)
    {
      switch (profile) {
      case CodecProfile.AACHEv1:
        return new int[] { 32000, 44100, 48000, 96000 };
      case CodecProfile.AACHEv2:
        return new int[] { 22050, 24000, 32000, 44100, 48000 };
      case CodecProfile.AACLC:
        return new int[] { 8000, 12000, 16000, 22050, 24000, 32000, 44100, 48000, 88200, 96000 };
      case CodecProfile.MP3:
        return new int[] { 8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000 };
      default:
        throw new ArgumentOutOfRangeException ("Invalid Profile selected");
      }
    }

    /// <summary>
    /// Returns the full ascending list of allowed bitrates for the pair, not just two bounds. For
    /// example, (AACHEv2, 22050) yields {8000, 12000}, and the lowest and highest are the first and
    /// last elements.
    /// </summary>
    public static int[] GetMinMaxBitrates (CodecProfile profile, int sampleRate)
    {
      // This check runs before the switch, so a rate such as 11025 for AACLC gives
      // ArgumentException. It also makes an undefined profile throw from GetSupportedSampleRates
      // before reaching the switch.
      if (!GetSupportedSampleRates (profile).Contains (sampleRate)) {
        throw new ArgumentException ("Sample rate not supported for profile");
      }

      switch (profile) {
      case CodecProfile.AACHEv1:
        switch (sampleRate) {
        case 32000:
          return new int[] { 16000, 24000, 32000, 40000, 48000, 56000, 64000, 72000, 80000, 88000, 96000, 104000, 112000, 120000, 128000 };
        case 44100:
          return new int[] { 16000, 24000, 32000, 40000, 48000, 56000, 64000, 72000, 80000, 88000, 96000 };
        case 48000:
          return new int[] { 16000, 24000, 32000, 40000, 48000, 56000, 64000, 72000, 80000, 88000, 96000, 104000, 112000, 120000, 128000 };
        case 96000:
          // At 96000 the HE-AAC v1 choices start at 96000, not at 16000 as at the lower rates.
          return new int[] { 96000, 104000, 112000, 120000, 128000 };
        }
        break;
      case CodecProfile.AACHEv2:
        switch (sampleRate) {
        case 22050:
          // The two lowest HE-AAC v2 rates each offer only two choices, 8000 and 12000.
          return new int[] { 8000, 12000 };
        case 24000:
          return new int[] { 8000, 12000 };
        case 32000:
          return new int[] { 12000, 16000, 20000, 24000, 32000, 40000, 48000, 56000, 64000 };
        case 44100:
          return new int[] { 20000, 24000, 32000, 40000, 48000, 56000, 64000 };
        case 48000:
          return new int[] { 20000, 24000, 32000, 40000, 48000, 56000, 64000 };
        }
        break;
      case CodecProfile.AACLC:
        switch (sampleRate) {
        case 8000:
          return new int[] { 16000, 20000 };
        case 12000:
          return new int[] { 16000, 20000 };
        case 16000:
          return new int[] { 16000, 32000 };
        case 22050:
          return new int[] { 32000 };
        case 24000:
          return new int[] { 32000 };
        // From 32000 upward, the AAC-LC lists rise in steps of 8000 from a rate-dependent floor.
        // For example, 32000 runs 40000..384000, which is 44 entries.
        case 32000:
          return new int[]{
                40000, 48000, 56000, 64000, 72000, 80000, 88000, 96000,
                104000, 112000, 120000, 128000, 136000, 144000, 152000, 160000,
                168000, 176000, 184000, 192000, 200000, 208000, 216000, 224000,
                232000, 240000, 248000, 256000, 264000, 272000, 280000, 288000,
                296000, 304000, 312000, 320000, 328000, 336000, 344000, 352000,
                360000, 368000, 376000, 384000 };
        case 44100:
          return new int[]
            {
                96000, 104000, 112000, 120000, 128000, 136000, 144000, 152000,
                160000, 168000, 176000, 184000, 192000, 200000, 208000, 216000,
                224000, 232000, 240000, 248000, 256000, 264000, 272000, 280000,
                288000, 296000, 304000, 312000, 320000, 328000, 336000, 344000,
                352000, 360000, 368000, 376000, 384000, 392000, 400000, 408000,
                416000, 424000, 432000, 440000, 448000, 456000, 464000, 472000,
                480000, 488000, 496000, 504000, 512000 };
        case 48000:
          return new int[]
            {
                64000, 72000, 80000, 88000, 96000, 104000, 112000, 120000,
                128000, 136000, 144000, 152000, 160000, 168000, 176000, 184000,
                192000, 200000, 208000, 216000, 224000, 232000, 240000, 248000,
                256000, 264000, 272000, 280000, 288000, 296000, 304000, 312000,
                320000, 328000, 336000, 344000, 352000, 360000, 368000, 376000,
                384000, 392000, 400000, 408000, 416000, 424000, 432000, 440000,
                448000,456000, 464000, 472000, 480000, 488000, 496000, 504000,
                512000, 520000, 528000, 536000, 544000, 552000, 560000, 568000,
                576000 };
        // 88200 is supported but allows exactly one bitrate, so a min/max pair taken from this
        // array has min equal to max.
        case 88200:
          return new int[]
            {
                576000 };
        case 96000:
          return new int[]
            {
                256000, 264000, 272000, 280000, 288000, 296000, 304000, 312000,
                320000, 328000, 336000, 344000, 352000, 360000, 368000, 376000,
                384000, 392000, 400000, 408000, 416000, 424000, 432000, 440000,
                448000, 456000, 464000, 472000, 480000, 488000, 496000, 504000,
                512000, 520000, 528000, 536000, 544000, 552000, 560000, 568000,
                576000 };
        }
        break;
      case CodecProfile.MP3:
        switch (sampleRate) {
        // The stacked cases share one list, so 8000, 11025 and 12000 all return the same five MP3
        // bitrates.
        case 8000:
        case 11025:
        case 12000:
          return new int[] { 8000, 16000, 24000, 32000, 64000 };
        case 16000:
        case 22050:
        case 24000:
          return new int[] { 8000, 16000, 24000, 32000, 64000, 96000, 128000, 160000 };
        case 32000:
        case 44100:
          return new int[] { 32000, 64000, 96000, 128000, 160000, 192000, 256000, 320000 };
        case 48000:
          return new int[] { 32000, 64000, 96000, 128000, 160000, 192000, 256000, 320000 };
        }
        break;
      }

      // Reached only if a rate in GetSupportedSampleRates has no matching case in the nested
      // switch above.
      throw new ArgumentOutOfRangeException ("wtf");
    }
  }

  /// <summary>
  /// The four named members take the implicit values 0 to 3. undefined is -1 and has no case in any
  /// lookup, so passing it to any method here throws.
  /// </summary>
  public enum CodecProfile
  {
    AACHEv1,
    AACHEv2,
    AACLC,
    MP3,
    undefined = -1
  }
}
