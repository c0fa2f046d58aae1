// Stand-in for the Signal Studio host framework: its waveform types, DSP engine and waveform reader,
// written from their callers in src/ (the host is not available here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SignalStudio.Engine;

namespace SignalStudio
{
    public struct Complex
    {
        public Complex(double real, double imaginary)
        {
            this.Real = real;
            this.Imaginary = imaginary;
        }

        public double Real { get; private set; }

        public double Imaginary { get; private set; }

        public ComplexF ToComplexF()
        {
            return new ComplexF((float)this.Real, (float)this.Imaginary);
        }
    }

    // IQ samples with a marker byte a sample.
    public class SmallWaveform64
    {
        private readonly Complex[] iq;
        private readonly byte[] markers;

        public SmallWaveform64(Complex[] iq)
        {
            this.iq = iq;
            this.markers = new byte[iq.Length];
            this.MarkerBits = Enumerable.Range(0, 8).Select(bit => new MarkerBit(this.markers, bit)).ToArray();
        }

        public int Length
        {
            get { return this.iq.Length; }
        }

        public MarkerBit[] MarkerBits { get; private set; }

        public double SampleRate { get; set; }

        public string WaveformName { get; set; }

        // The licence that the waveform's content needs; empty for plain IQ.
        public string Feature { get; set; } = string.Empty;

        public Complex[] IQArray()
        {
            return this.iq;
        }

        public byte[] MarkerArray()
        {
            return this.markers;
        }

        // The host exports waveforms through this service; no export is made here.
        public void UpdateExportService(ExportServiceBase exportService)
        {
        }
    }

    // One bit of the waveform's marker bytes, a sample an index.
    public class MarkerBit
    {
        private readonly byte[] markers;
        private readonly int mask;

        public MarkerBit(byte[] markers, int bit)
        {
            this.markers = markers;
            this.mask = 1 << bit;
        }

        public int this[int index]
        {
            get { return (this.markers[index] & this.mask) != 0 ? 1 : 0; }
            set { this.markers[index] = (byte)(value != 0 ? this.markers[index] | this.mask : this.markers[index] & ~this.mask); }
        }
    }

    public static class Function
    {
        // Prime factors in ascending order; {1} for 1.
        public static IEnumerable<int> Factorize(int n)
        {
            List<int> factors = new List<int>();
            for (int p = 2; (long)p * p <= n; p++)
            {
                while (n % p == 0)
                {
                    factors.Add(p);
                    n /= p;
                }
            }

            if (n > 1 || factors.Count == 0)
            {
                factors.Add(n);
            }

            return factors;
        }
    }

    // Reads a plain text file of "I,Q" lines.
    public class WaveformReader
    {
        public string FileName { get; set; }

        public SmallWaveform64 Output { get; private set; }

        public void Run()
        {
            Complex[] iq = File.ReadAllLines(this.FileName)
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(','))
                .Select(parts => new Complex(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture)))
                .ToArray();
            this.Output = new SmallWaveform64(iq);
        }
    }
}

namespace SignalStudio.Engine
{
    public struct ComplexF
    {
        public ComplexF(float real, float imaginary)
        {
            this.Real = real;
            this.Imaginary = imaginary;
        }

        public float Real { get; private set; }

        public float Imaginary { get; private set; }
    }

    public static class DspMethods
    {
        // Low-pass FIR taps: a sinc with its cutoff as a fraction of the sample rate, scaled by gain,
        // under a Blackman window when window is set.
        public static double[] GetBrickFilter(double cutoff, int taps, double gain, bool window)
        {
            double[] filter = new double[taps];
            double center = (taps - 1) / 2.0;
            for (int n = 0; n < taps; n++)
            {
                double x = 2 * cutoff * (n - center);
                double sinc = x == 0 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x);
                double w = window && taps > 1
                    ? 0.42 - 0.5 * Math.Cos(2 * Math.PI * n / (taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * n / (taps - 1))
                    : 1;
                filter[n] = gain * 2 * cutoff * sinc * w;
            }

            return filter;
        }
    }

    // Interpolates by L one block at a time: zero-stuffs each block and filters it, keeping the filter's history
    // from one Run to the next unless resetHistory is set.
    public class BlockInterpolator
    {
        private readonly double[] filter;
        private readonly int factor;
        private readonly bool resetHistory;
        private readonly ComplexF[] history;

        public BlockInterpolator(double[] filter, int factor, int blockLength, bool resetHistory)
        {
            this.filter = filter;
            this.factor = factor;
            this.resetHistory = resetHistory;
            this.history = new ComplexF[(filter.Length + factor - 1) / factor];
            this.Output = new ComplexF[blockLength * factor];
        }

        public ComplexF[] Input { get; set; }

        public ComplexF[] Output { get; private set; }

        public void Run()
        {
            if (this.resetHistory)
            {
                Array.Clear(this.history, 0, this.history.Length);
            }

            int h = this.history.Length;
            for (int m = 0; m < this.Output.Length; m++)
            {
                // Output m stands at m + h * factor of the zero-stuffed history and input; tap k meets its sample j.
                int position = m + h * this.factor;
                double real = 0, imaginary = 0;
                for (int j = position / this.factor, k = position % this.factor; k < this.filter.Length && j >= 0; j--, k += this.factor)
                {
                    ComplexF x = j < h ? this.history[j] : this.Input[j - h];
                    real += this.filter[k] * x.Real;
                    imaginary += this.filter[k] * x.Imaginary;
                }

                this.Output[m] = new ComplexF((float)real, (float)imaginary);
            }

            ComplexF[] all = this.history.Concat(this.Input).ToArray();
            Array.Copy(all, all.Length - h, this.history, 0, h);
        }
    }

    // Oversamples a looping waveform by L: its IQ filtered circularly, each marker repeated L times.
    public class Resampler
    {
        private readonly int factor;
        private readonly int tapsPerPhase;

        // tapsPerPhase: the filter's length over L, or -1 for 8.
        public Resampler(int factor, int tapsPerPhase)
        {
            this.factor = factor;
            this.tapsPerPhase = tapsPerPhase < 0 ? 8 : tapsPerPhase;
        }

        public SmallWaveform64 Input { get; set; }

        public SmallWaveform64 Output { get; private set; }

        public void Run()
        {
            Complex[] iq = this.Input.IQArray();
            int n = iq.Length;
            Complex[] output = iq;
            if (this.factor > 1)
            {
                // An odd filter centred on a whole input sample: the input is fed delay samples ahead, and
                // run until the history holds the loop's end.
                int delay = this.tapsPerPhase / 2;
                double[] filter = DspMethods.GetBrickFilter(0.5 / this.factor, 2 * delay * this.factor + 1, this.factor, true);
                BlockInterpolator interpolator = new BlockInterpolator(filter, this.factor, n, false);
                interpolator.Input = Enumerable.Range(0, n).Select(i => iq[(i + delay) % n].ToComplexF()).ToArray();
                for (int done = 0; done <= 2 * delay + 1; done += n)
                {
                    interpolator.Run();
                }

                interpolator.Run();
                output = interpolator.Output.Select(x => new Complex(x.Real, x.Imaginary)).ToArray();
            }

            SmallWaveform64 result = new SmallWaveform64(output);
            byte[] markers = this.Input.MarkerArray();
            byte[] outputMarkers = result.MarkerArray();
            for (int i = 0; i < outputMarkers.Length; i++)
            {
                outputMarkers[i] = markers[i / this.factor];
            }

            result.SampleRate = this.Input.SampleRate * this.factor;
            this.Output = result;
        }
    }
}
