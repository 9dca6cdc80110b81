/*
 * A dose's Audio text, a sequence in the SBaGen style, and its renderer. The text holds tone-set
 * definitions and time points, one a line; blank lines and lines starting with # are skipped:
 *
 *     # a comment
 *     alpha: 200+10/40 pink/20
 *     off: -
 *     NOW alpha
 *     +00:15:00 off
 *
 * "name: tone ..." defines a tone-set whose tones add up. A tone is C+B/A (left ear C+B/2 Hz,
 * right ear C-B/2 Hz), C-B/A (left C-B/2, right C+B/2), C/A (C in both ears), pink/A (pink noise)
 * or - (silence), with A the amplitude in percent of full scale. "NOW name" starts a set at 0 and
 * "+HH:MM[:SS] name" at that offset from the start. Times strictly increase, the first point is
 * NOW, and the last point ends the sequence, so its time is the duration. Anything else throws
 * FormatException naming the line.
 *
 * The renderer gives 44.1 kHz stereo IEEE float. The n-th tone of every set shares one phase
 * accumulator per ear, so the phase runs on across reads and across set changes. A set starts at
 * sample FrameAt(time) exactly, and Read returns 0 once the duration is reached.
 *
 * This file needs only the base library and NAudio.Core: the test project compiles it by link.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using NAudio.Wave;

namespace ZalveLix
{
    public class SbaSequence
    {
        /// <summary>
        /// Samples per second in each channel of the rendered audio.
        /// </summary>
        public const int SampleRate = 44100;

        private static readonly Regex _definitionRegex = new Regex(@"^([\w-]+)\s*:(.*)$");
        private static readonly Regex _toneRegex = new Regex(@"^(\d+(?:\.\d+)?)(?:([+-])(\d+(?:\.\d+)?))?/(\d+(?:\.\d+)?)$");
        private static readonly Regex _noiseRegex = new Regex(@"^pink/(\d+(?:\.\d+)?)$");
        private static readonly Regex _timeRegex = new Regex(@"^\+(\d+):([0-5]\d)(?::([0-5]\d))?$");

        /// <summary>
        /// Time of each time point in milliseconds, and the set it starts; the last point only
        /// ends the sequence.
        /// </summary>
        private readonly List<long> _times = new List<long>();
        private readonly List<SbaTone[]> _sets = new List<SbaTone[]>();

        private SbaSequence()
        {
        }

        /// <summary>
        /// The time of the last time point.
        /// </summary>
        public long DurationMilliseconds
        {
            get { return _times[_times.Count - 1]; }
        }

        /// <summary>
        /// Index of the stereo sample at which a time in milliseconds starts.
        /// </summary>
        public static long FrameAt(long milliseconds)
        {
            return milliseconds * SampleRate / 1000;
        }

        /// <summary>
        /// Reads a sequence text; throws FormatException naming the first line it refuses.
        /// </summary>
        public static SbaSequence Parse(string text)
        {
            SbaSequence sequence = new SbaSequence();
            Dictionary<string, SbaTone[]> definitions = new Dictionary<string, SbaTone[]>();

            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "NOW" || words[0].StartsWith("+"))
                {
                    if (words.Length != 2)
                    {
                        throw LineError(i, line, "expected a time and a tone-set name");
                    }

                    long time = 0;
                    if (words[0] != "NOW")
                    {
                        Match match = _timeRegex.Match(words[0]);
                        if (!match.Success)
                        {
                            throw LineError(i, line, "unreadable time");
                        }
                        if (sequence._times.Count == 0)
                        {
                            throw LineError(i, line, "the first time point must be NOW");
                        }

                        long hours = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                        long minutes = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                        long seconds = match.Groups[3].Success ? long.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
                        time = ((hours * 60 + minutes) * 60 + seconds) * 1000;
                    }

                    if (sequence._times.Count > 0 && time <= sequence._times[sequence._times.Count - 1])
                    {
                        throw LineError(i, line, "time is not after the one before");
                    }

                    SbaTone[] set;
                    if (!definitions.TryGetValue(words[1], out set))
                    {
                        throw LineError(i, line, "undefined tone-set '" + words[1] + "'");
                    }

                    sequence._times.Add(time);
                    sequence._sets.Add(set);
                }
                else
                {
                    Match match = _definitionRegex.Match(line);
                    if (!match.Success)
                    {
                        throw LineError(i, line, "unreadable line");
                    }

                    string[] tones = match.Groups[2].Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (tones.Length == 0)
                    {
                        throw LineError(i, line, "tone-set without tones");
                    }

                    SbaTone[] set = new SbaTone[tones.Length];
                    for (int t = 0; t < tones.Length; t++)
                    {
                        set[t] = ParseTone(tones[t]);
                        if (set[t] == null)
                        {
                            throw LineError(i, line, "unreadable tone '" + tones[t] + "'");
                        }
                    }

                    definitions[match.Groups[1].Value] = set;
                }
            }

            if (sequence._times.Count < 2)
            {
                throw new FormatException("A sequence needs at least two time points, NOW first.");
            }

            return sequence;
        }

        /// <summary>
        /// A renderer that starts at the beginning of the sequence.
        /// </summary>
        public SbaSampleProvider CreateSampleProvider()
        {
            return new SbaSampleProvider(_times, _sets);
        }

        /// <summary>
        /// Null when the text is no tone. Silence is a tone of amplitude 0, so it still holds its
        /// place among the set's tones.
        /// </summary>
        private static SbaTone ParseTone(string text)
        {
            if (text == "-")
            {
                return new SbaTone(0, 0, 0, false);
            }

            Match match = _noiseRegex.Match(text);
            if (match.Success)
            {
                return new SbaTone(0, 0, ParseNumber(match.Groups[1].Value) / 100, true);
            }

            match = _toneRegex.Match(text);
            if (!match.Success)
            {
                return null;
            }

            double carrier = ParseNumber(match.Groups[1].Value);
            double amplitude = ParseNumber(match.Groups[4].Value) / 100;
            if (!match.Groups[2].Success)
            {
                return new SbaTone(carrier, carrier, amplitude, false);
            }

            double halfBeat = ParseNumber(match.Groups[3].Value) / 2;
            if (match.Groups[2].Value == "+")
            {
                return new SbaTone(carrier + halfBeat, carrier - halfBeat, amplitude, false);
            }
            return new SbaTone(carrier - halfBeat, carrier + halfBeat, amplitude, false);
        }

        private static double ParseNumber(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static FormatException LineError(int index, string line, string reason)
        {
            return new FormatException("Sequence line " + (index + 1) + " (" + line + "): " + reason + ".");
        }
    }

    /// <summary>
    /// One tone of a set: a frequency for each ear and an amplitude from 0 to 1, or pink noise.
    /// </summary>
    internal class SbaTone
    {
        public readonly double LeftFrequency;
        public readonly double RightFrequency;
        public readonly double Amplitude;
        public readonly bool IsNoise;

        public SbaTone(double leftFrequency, double rightFrequency, double amplitude, bool isNoise)
        {
            LeftFrequency = leftFrequency;
            RightFrequency = rightFrequency;
            Amplitude = amplitude;
            IsNoise = isNoise;
        }
    }

    /// <summary>
    /// Renders a sequence once, from its start to its duration, as 44.1 kHz stereo IEEE float.
    /// </summary>
    public class SbaSampleProvider : ISampleProvider
    {
        private readonly WaveFormat _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SbaSequence.SampleRate, 2);
        /// <summary>
        /// First sample of each time point; the last one is the end of the stream.
        /// </summary>
        private readonly long[] _startFrames;
        private readonly SbaTone[][] _sets;
        /// <summary>
        /// Phase of the n-th tone of the playing set, in cycles from 0 to 1, one array per ear.
        /// </summary>
        private readonly double[] _leftPhases;
        private readonly double[] _rightPhases;
        private readonly Random _random = new Random(1);
        /// <summary>
        /// State of the pink-noise filter over white noise from _random.
        /// </summary>
        private double _pink0;
        private double _pink1;
        private double _pink2;
        private int _segment;
        private long _position;

        internal SbaSampleProvider(List<long> times, List<SbaTone[]> sets)
        {
            _startFrames = new long[times.Count];
            int maxTones = 0;
            for (int i = 0; i < times.Count; i++)
            {
                _startFrames[i] = SbaSequence.FrameAt(times[i]);
                maxTones = Math.Max(maxTones, sets[i].Length);
            }

            _sets = sets.ToArray();
            _leftPhases = new double[maxTones];
            _rightPhases = new double[maxTones];
        }

        public WaveFormat WaveFormat
        {
            get { return _waveFormat; }
        }

        /// <summary>
        /// Milliseconds of audio given out by Read so far.
        /// </summary>
        public double RenderedMilliseconds
        {
            get { return _position * 1000.0 / SbaSequence.SampleRate; }
        }

        public int Read(Span<float> buffer)
        {
            long frames = Math.Min(buffer.Length / 2, _startFrames[_startFrames.Length - 1] - _position);

            for (int n = 0; n < frames; n++)
            {
                while (_position >= _startFrames[_segment + 1])
                {
                    _segment++;
                }

                SbaTone[] set = _sets[_segment];
                double left = 0;
                double right = 0;
                for (int t = 0; t < set.Length; t++)
                {
                    SbaTone tone = set[t];
                    if (tone.IsNoise)
                    {
                        double pink = NextPink() * tone.Amplitude;
                        left += pink;
                        right += pink;
                    }
                    else
                    {
                        left += tone.Amplitude * Math.Sin(2 * Math.PI * _leftPhases[t]);
                        right += tone.Amplitude * Math.Sin(2 * Math.PI * _rightPhases[t]);

                        _leftPhases[t] += tone.LeftFrequency / SbaSequence.SampleRate;
                        _leftPhases[t] -= Math.Floor(_leftPhases[t]);
                        _rightPhases[t] += tone.RightFrequency / SbaSequence.SampleRate;
                        _rightPhases[t] -= Math.Floor(_rightPhases[t]);
                    }
                }

                buffer[2 * n] = (float)left;
                buffer[2 * n + 1] = (float)right;
                _position++;
            }

            return (int)frames * 2;
        }

        /// <summary>
        /// Paul Kellet's economy pink-noise filter, scaled so that peaks stay near full scale.
        /// </summary>
        private double NextPink()
        {
            double white = _random.NextDouble() * 2 - 1;
            _pink0 = 0.99765 * _pink0 + white * 0.0990460;
            _pink1 = 0.96300 * _pink1 + white * 0.2965164;
            _pink2 = 0.57000 * _pink2 + white * 1.0526913;
            return (_pink0 + _pink1 + _pink2 + white * 0.1848) * 0.11;
        }
    }
}
