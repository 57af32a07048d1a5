/*
 * Tests of CalsaNiaPrototypes helpers: the queue timer must not run its tick handler twice at once
 * and must stop cleanly, AsyncResult must complete only once, call back once and rethrow a stored
 * error, and the codec lookup tables must map profiles to encoder modes and reject unsupported
 * cases. The last test builds an Mp3Encoder for every MP3 rate and bitrate the lookup offers, so
 * the lookup and the encoder must agree.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using CalsaNiaPrototypes;
using CCSTimer;
using FDKAAC;
using Xunit;

namespace Tests.CalsaNiaPrototypesTests
{
    public class PrototypesTests
    {
        [Fact]
        public void QueueTimerTicksOneAtATimeAtItsPeriodUntilStopped()
        {
            var timer = new QueueTimer();
            // running counts handlers in progress, so it goes above 1 only if a tick starts while
            // an earlier one is still in its 5 ms sleep; overlaps records each time that happens.
            int ticks = 0, running = 0, overlaps = 0;
            timer.TimerTick += () =>
            {
                if (Interlocked.Increment(ref running) > 1)
                    overlaps++;
                Interlocked.Increment(ref ticks);
                Thread.Sleep(5);
                Interlocked.Decrement(ref running);
            };
            timer.Start(50, 20);
            Thread.Sleep(550);
            timer.Stop();
            // ticks is sampled at Stop and again 100 ms later; the two values must match, so no
            // tick may fire after Stop returns.
            int atStop = ticks;
            Thread.Sleep(100);

            Assert.InRange(atStop, 18, 27);
            Assert.Equal(atStop, ticks);
            Assert.Equal(0, overlaps);
        }

        [Fact]
        public void AsyncResultCompletesOnceCallsBackAndRethrows()
        {
            var called = new BlockingCollection<IAsyncResult>();
            var result = new AsyncResult<string>(ar => called.Add(ar), "state");
            new Thread(() => { Thread.Sleep(50); result.SetAsCompleted("done", null); }).Start();
            Assert.Equal("done", result.EndInvoke());
            // A second completion, even one that carries an exception, must be ignored: EndInvoke
            // still returns the first value and does not throw.
            result.SetAsCompleted("again", new Exception());
            Assert.Equal("done", result.EndInvoke());
            Assert.True(called.TryTake(out IAsyncResult callback, 1000));
            Assert.Same(result, callback);
            // After one callback has been taken, the collection must be empty, so the callback ran
            // exactly once despite the two SetAsCompleted calls.
            Assert.Empty(called);
            Assert.Equal("state", result.AsyncState);

            // With a null callback and null state, completing with an exception must signal the
            // wait handle at once, and EndInvoke must rethrow that same exception object.
            var failed = new AsyncResult<string>(null, null);
            var error = new InvalidOperationException("handshake");
            failed.SetAsCompleted(null, error);
            Assert.True(failed.AsyncWaitHandle.WaitOne(0));
            Assert.Same(error, Assert.Throws<InvalidOperationException>(() => failed.EndInvoke()));
        }

        [Theory]
        [InlineData(CodecProfile.AACHEv1, AACModes.AACHE)]
        [InlineData(CodecProfile.AACHEv2, AACModes.AACHE2)]
        [InlineData(CodecProfile.AACLC, AACModes.AACLC)]
        public void ProfilesMapToEncoderModes(CodecProfile profile, AACModes mode)
        {
            Assert.Equal(mode, CodecProfileLookup.ProfileToFDKMode(profile));
        }

        [Fact]
        public void LookupRejectsUnsupportedRatesAndProfiles()
        {
            // MP3 has no FDK mode, undefined has no rate list, and AACHEv2 at 8000 Hz has no
            // bitrate range. MP3 at 44100 Hz must offer 128000 among its bitrates.
            Assert.Throws<ArgumentOutOfRangeException>(() => CodecProfileLookup.ProfileToFDKMode(CodecProfile.MP3));
            Assert.Throws<ArgumentOutOfRangeException>(() => CodecProfileLookup.GetSupportedSampleRates(CodecProfile.undefined));
            Assert.Throws<ArgumentException>(() => CodecProfileLookup.GetMinMaxBitrates(CodecProfile.AACHEv2, 8000));
            Assert.Contains(128000, CodecProfileLookup.GetMinMaxBitrates(CodecProfile.MP3, 44100));
        }

        [Fact]
        public void EveryMp3RateHasBitratesTheEncoderTakes()
        {
            // This test has no assert. It fails only if Init or the constructor throws for some
            // MP3 rate combined with one of that rate's bitrate bounds.
            foreach (int rate in CodecProfileLookup.GetSupportedSampleRates(CodecProfile.MP3))
                foreach (int bitrate in CodecProfileLookup.GetMinMaxBitrates(CodecProfile.MP3, rate))
                {
                    var encoder = new LameDLLWrap.Mp3Encoder(bitrate, false);
                    encoder.Init(new NAudio.Wave.BufferedWaveProvider(new NAudio.Wave.WaveFormat(rate, 16, 2)));
                    encoder.Dispose();
                }
        }
    }
}
