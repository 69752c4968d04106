/*
 * Checks WebRTC_VoiceEngine against synthetic signals. Run plays seeded noise and records a
 * delayed half-amplitude copy plus separate near noise. It returns output energy over recorded
 * energy, and most tests assert that this ratio falls within a range. Other tests cover Init
 * rejecting an argument, the delay metrics and TestCopyArray.
 */
using System;
using System.Linq;
using Xunit;

namespace WebRTC_CSWrapper.Tests
{
    public class WebRTC_VoiceEngineTests
    {
        static WebRTC_VoiceEngine Engine(int delayCorrectionActive, int noiseSuppressionActive)
        {
            var engine = new WebRTC_VoiceEngine();
            Assert.Equal(0, engine.Create());
            Assert.Equal(0, engine.Init(delayCorrectionActive, 1, noiseSuppressionActive, 2));
            return engine;
        }

        // Plays noise of amplitude far and records it echo_ms later at half amplitude, plus noise of amplitude
        // near. Returns output over recorded energy from frame `from` on.
        static double Run(WebRTC_VoiceEngine engine, bool int16, int frames, int from, float far, float near,
                          int echo_ms, int delay_ms)
        {
            // The fixed seed makes every run produce the same signals.
            var random = new Random(1);
            var played = new float[frames * 160];
            double recorded = 0, processed = 0;
            for (int f = 0; f < frames; f++)
            {
                var play = new float[160];
                var rec = new float[160];
                var output = new float[160];
                for (int i = 0, n = f * 160; i < 160; i++, n++)
                {
                    play[i] = played[n] = far * (2 * random.NextSingle() - 1);
                    // At 16 samples per millisecond, echo_ms = 40 delays the echo by 640 samples,
                    // and samples before that hold near noise only.
                    rec[i] = (n >= echo_ms * 16 ? played[n - echo_ms * 16] / 2 : 0) + near * (2 * random.NextSingle() - 1);
                }
                if (int16)
                {
                    var output16 = new short[160];
                    // Floats are scaled to short by 32767, so an amplitude of 0.3 peaks near 9830.
                    Assert.Equal(0, engine.Play_int(play.Select(v => (short)(v * 32767)).ToArray()));
                    Assert.Equal(0, engine.Record_int(rec.Select(v => (short)(v * 32767)).ToArray(), output16, delay_ms));
                    output = output16.Select(v => v / 32767f).ToArray();
                }
                else
                {
                    Assert.Equal(0, engine.Play(play));
                    Assert.Equal(0, engine.Record(rec, output, delay_ms));
                }
                // Frames before from still pass through the engine but are not counted.
                if (f >= from)
                {
                    recorded += rec.Sum(v => (double)v * v);
                    processed += output.Sum(v => (double)v * v);
                }
            }
            return processed / recorded;
        }

        [Fact]
        public void CreateAndInit_ReportBadEchoSuppressionLevel()
        {
            // A valid engine is built first, so the failing call differs from a passing Init only
            // in its second argument.
            Engine(1, 1);
            var engine = new WebRTC_VoiceEngine();
            Assert.Equal(0, engine.Create());
            Assert.NotEqual(0, engine.Init(1, 3, 1, 2));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Record_RemovesEchoOfPlayedFrames(bool int16)
        {
            // The echo is 100 times the near noise amplitude, and over frames 300 to 499 the
            // output energy must be at most 5% of the recorded energy.
            Assert.InRange(Run(Engine(1, 0), int16, 500, 300, 0.3f, 0.003f, 40, 40), 0, 0.05);
        }

        [Fact]
        public void NoiseSuppression_SetAtInit_SwitchedOff()
        {
            // With no far signal the input is pure noise. With the third Init argument at 0 it
            // passes almost unchanged, and with 1 it loses at least 80% of its energy.
            Assert.InRange(Run(Engine(1, 0), false, 200, 100, 0, 0.1f, 0, 0), 0.8, 1.2);
            var engine = Engine(1, 1);
            Assert.InRange(Run(engine, false, 200, 100, 0, 0.1f, 0, 0), 0, 0.2);
            Assert.Equal(0, engine.SetNoiseSuppression(0));
            // Counting starts from the first frame after switching off, so the change must take
            // effect at once.
            Assert.InRange(Run(engine, false, 100, 0, 0, 0.1f, 0, 0), 0.8, 1.2);
        }

        [Fact]
        public void Get_delay_metrics_ShowsEchoLaterThanDelayPassed()
        {
            // Without delay correction the engine takes delay_ms as given.
            var engine = Engine(0, 0);
            int median = 0, std = 0;
            float fraction = 0;
            Assert.Equal(0, engine.Get_delay_metrics(ref median, ref std, ref fraction));
            // Before any frame is processed, all three metrics read -1.
            Assert.Equal((-1, -1, -1f), (median, std, fraction));
            // The echo arrives 100 ms after playback while 40 ms is passed in, and the median must
            // lie between 40 and 80 ms.
            Run(engine, false, 600, 0, 0.3f, 0.003f, 100, 40);
            Assert.Equal(0, engine.Get_delay_metrics(ref median, ref std, ref fraction));
            Assert.InRange(median, 40, 80);
        }

        [Fact]
        public void TestCopyArray_CopiesSevenValues()
        {
            float[] values = { 1, -2, 3.5f, 4, 5, 6, 7 };
            var copy = new float[7];
            Assert.Equal(0, new WebRTC_VoiceEngine().TestCopyArray(values, copy));
            Assert.Equal(values, copy);
        }
    }
}
