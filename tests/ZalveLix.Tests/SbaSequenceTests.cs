/*
 * Tests of the dose sequence as the player and the exporter use it: parse, read the duration,
 * render through the sample provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xunit;

namespace ZalveLix.Tests
{
    public class SbaSequenceTests
    {
        /// <summary>
        /// Reads the provider to its end in reads of 1000 floats and returns every sample.
        /// </summary>
        private static float[] RenderAll(SbaSampleProvider provider)
        {
            List<float> samples = new List<float>();
            float[] buffer = new float[1000];
            int read;
            // Read returns how many floats it filled, so only that part of the buffer is kept, and
            // a return of 0 ends the loop.
            while ((read = provider.Read(buffer)) > 0)
            {
                samples.AddRange(new ArraySegment<float>(buffer, 0, read));
            }
            return samples.ToArray();
        }

        /// <summary>
        /// Upward zero crossings of one channel (0 left, 1 right) over the given stereo samples.
        /// </summary>
        private static int CountCycles(float[] samples, int channel)
        {
            int cycles = 0;
            // Samples interleave left and right, so stepping by 2 from the channel index stays on
            // one ear, and i - 2 is the same ear one frame earlier.
            for (int i = channel + 2; i < samples.Length; i += 2)
            {
                if (samples[i - 2] < 0 && samples[i] >= 0)
                {
                    cycles++;
                }
            }
            return cycles;
        }

        [Fact]
        public void DurationIsTheTimeOfTheLastPoint()
        {
            // The test expects comment lines, blank lines and CRLF endings to be accepted. It also
            // expects each time to count from NOW, not from the point before: 01:02:03 is 3600 +
            // 120 + 3 = 3723 seconds, while adding 00:15:00 on top would give 4623.
            SbaSequence sequence = SbaSequence.Parse("# comment\n\nalpha: 200+10/40 pink/20\r\noff: -\nNOW alpha\n+00:15:00 off\n+01:02:03 alpha\n");

            Assert.Equal(3723000, sequence.DurationMilliseconds);
        }

        [Fact]
        public void BinauralToneGivesEachEarItsFrequency()
        {
            // The checks expect 200+10 to put 205 Hz in the left ear and 195 Hz in the right over
            // the one second of tone, and /50 to peak near 0.5.
            SbaSequence sequence = SbaSequence.Parse("beat: 200+10/50\nNOW beat\n+00:00:01 beat");

            float[] samples = RenderAll(sequence.CreateSampleProvider());

            Assert.InRange(CountCycles(samples, 0), 204, 206);
            Assert.InRange(CountCycles(samples, 1), 194, 196);
            Assert.InRange(samples.Max(), 0.49f, 0.5f);
        }

        [Fact]
        public void SetChangesAtItsSampleAndStreamEndsAtDuration()
        {
            SbaSequence sequence = SbaSequence.Parse("tone: 200+10/50\noff: -\nNOW tone\n+00:00:01 off\n+00:00:02 off");
            SbaSampleProvider provider = sequence.CreateSampleProvider();

            float[] samples = RenderAll(provider);

            // Index of the first float at one second: each stereo frame is two floats, so one
            // second spans 2 * SampleRate floats.
            int change = 2 * SbaSequence.SampleRate;
            Assert.Equal(2 * SbaSequence.SampleRate * 2, samples.Length);
            Assert.Equal(2000, provider.RenderedMilliseconds);
            Assert.Equal(0, provider.Read(new float[100]));
            // The last left and right samples before the change still carry the tone, and every
            // float from the change on is silent.
            Assert.True(Math.Abs(samples[change - 2]) > 0.001f && Math.Abs(samples[change - 1]) > 0.001f);
            Assert.All(new ArraySegment<float>(samples, change, samples.Length - change), s => Assert.Equal(0f, s));
        }

        /// <summary>
        /// Each case pairs rejected text with the part of the message that locates it: a line of no
        /// known form, a beat with no value, an undefined name, a repeated time, 75 minutes, no
        /// NOW, a single time point.
        /// </summary>
        [Theory]
        [InlineData("a: 200/10\nhello world\nNOW a\n+00:01:00 a", "line 2")]
        [InlineData("a: 200+/10\nNOW a\n+00:01:00 a", "line 1")]
        [InlineData("a: 200/10\nNOW a\n+00:01:00 b", "line 3")]
        [InlineData("a: 200/10\nNOW a\n+00:01:00 a\n+00:01:00 a", "line 4")]
        [InlineData("a: 200/10\nNOW a\n+00:75:00 a", "line 3")]
        [InlineData("a: 200/10\n+00:01:00 a\n+00:02:00 a", "line 2")]
        [InlineData("a: 200/10\nNOW a", "two time points")]
        public void RefusedFormsThrowFormatException(string text, string expected)
        {
            FormatException ex = Assert.Throws<FormatException>(() => SbaSequence.Parse(text));

            Assert.Contains(expected, ex.Message);
        }
    }
}
