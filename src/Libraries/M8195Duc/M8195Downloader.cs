/*
 * Upconverts a baseband waveform to a real carrier in software and downloads it to trace 1 of the
 * instrument's arbitrary waveform memory as signed 8-bit samples, each followed by a marker byte.
 * Run first configures the instrument from the DUC model and snaps the carrier so that a whole
 * number of cycles fits the looped waveform. Short waveforms are then oversampled in one piece and
 * repeated until their length is a multiple of 256. Long ones are partly oversampled up front and
 * finished block by block through an interpolator. Both paths run a measuring pass through
 * GetMaxAbs to find the peak, then a writing pass that scales the peak to ±127. The writing pass
 * restarts the carrier phase at zero, so it reproduces exactly the samples that were measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SignalStudio.Engine;

namespace SignalStudio.Hardware.Playback {
    public class M8195Downloader : IQDownloader
    {
        // Constructor
        public M8195Downloader(ExportServiceBase exportService, M8195PlaybackModel playbackModel)
            : base(exportService)
        {
            this.playbackModel = playbackModel;
            // The flag is a bool copied once here, so a later change on the model does not reach a
            // downloader that already exists.
            this.MirrorSpectrumEnabled = playbackModel.MirrorSpectrumEnabled;
        }

        // Methods
        public override void Run(Connection connection = null)
        {
            // Checked before any command is sent, so a rejected run leaves the instrument
            // untouched.
            if (this.MirrorSpectrumEnabled)
            {
                throw new NotSupportedException("Mirror spectrum is not supported.");
            }

            M8195DucModel model = this.playbackModel.M8195DucModel;
            int osr = model.OversamplingRatio;
            // Length of the waveform as played by the DAC: each input sample becomes osr output
            // samples, so 10,000 samples at osr 4 give 40,000.
            long arbsize = this.Waveform.Length * osr;

            // The connection must carry an M8195Duc service, such as the one
            // M8195PlaybackModel.Build adds.
            M8195Duc connectionService = connection.Get<M8195Duc>();
            connectionService.HardwareResource.UpdateConnection(connectionService);
            connectionService.CheckInstalledLicensesReadyorNot(base.Waveform.Feature);
            // Playback is stopped and trace 1 is cleared before new data goes in; output is
            // switched and playback started only after the download at the end of each path.
            connectionService.Send(":ABORt");
            connectionService.Send(":INST:DACM MARK");
            connectionService.SampleRate = model.SampleRate;
            connectionService.SampleRateDivider = model.SampleRateDivider;
            // Rate at which the carrier is generated after the divider; for example, 60e9 with
            // divider 2 gives 30e9.
            double samplerate = model.SampleRate / model.SampleRateDivider;
            connectionService.FirScale = model.FirScale;
            connectionService.ReferenceSource = model.ReferenceSource;
            connectionService.Voltage = model.Voltage;
            connectionService.Send(":FUNC:MODE ARB");
            connectionService.Send(":TRACe1:SEL 1");
            connectionService.Send(":TRACe1:MMOD EXT");
            connectionService.Send(":TRACe1:DEL:ALL");

            // Phase step per output sample, with the carrier rounded down to a whole number of
            // cycles over arbsize. For example, frequency 10.3e6, arbsize 1000 and samplerate 1e9
            // give 10.3 cycles, floored to 10, so delta is 2π·10/1000. The loop therefore ends
            // exactly where it started.
            double delta = 2 * Math.PI * Math.Floor(this.playbackModel.Frequency * arbsize / samplerate) / arbsize;
            // Longest arb, in output samples, that is built by oversampling in one piece
            // (5*1024*1024*4 = 20,971,520); anything longer takes the block path.
            long maxsize = 5 * 1024 * 1024 * 4;
            if (arbsize <= maxsize) {
                // One short waveform download
                SmallWaveform64 input = OversampleWaveform(this.Waveform, osr);
                double phase = 0;
                Complex[] iq = input.IQArray();
                double maxabs = 0;
                // Measuring pass: it runs the same upconversion as the loop below and returns the
                // peak magnitude, and gain maps that peak to 127, the largest positive signed
                // byte.
                GetMaxAbs(iq, delta, ref phase, ref maxabs);
                double gain = 127 / maxabs;
                byte[] data = new byte[iq.Length * 2];
                byte[] marker = input.MarkerArray();
                // Reset so the writing pass sees the same phases as the measuring pass, which
                // keeps every scaled value within ±127.
                phase = 0;
                for (int i = 0; i < iq.Length; i++)
                {
                    // Real upconversion: Re((I + jQ)·e^{jφ}) = I·cosφ − Q·sinφ.
                    double value = iq[i].Real * Math.Cos(phase) - iq[i].Imaginary * Math.Sin(phase);
                    phase += delta;
                    // Keeps the angle within one turn instead of letting it grow over millions of
                    // samples.
                    if (phase > 2 * Math.PI) {
                        phase -= 2 * Math.PI;
                    }

                    // Rounds half away from zero, so a scaled 12.6 becomes 13 and −12.6 becomes
                    // −13, then stores the two's-complement byte; even bytes hold samples and odd
                    // bytes hold that sample's marker.
                    data[i * 2] = value > 0 ? ((byte)(sbyte)(value * gain + 0.5)) : ((byte)(sbyte)(value * gain - 0.5));
                    data[i * 2 + 1] = marker[i];
                }

                Console.WriteLine("Phase = " + phase);
                // Download
                int cnt = 1;
                // Doubles the repeat count until the total length is a multiple of 256. For
                // arbsize 1000 this tries 1000, 2000, 4000 and so on up to 32000 = 125·256, so cnt
                // is 32. Because delta fits whole cycles into arbsize, the copies join without a
                // phase jump.
                while (arbsize * cnt % 256 != 0)
                {
                    cnt *= 2;
                }

                // The segment is defined with the repeated length, not with arbsize.
                connectionService.Send(string.Format(":TRACe1:DEFine:WONL 1, {0}", arbsize * cnt));
                for (int i = 0; i < cnt; i++)
                {
                    // Each copy of the same data goes to offset i*arbsize, filling the segment end
                    // to end.
                    connectionService.SendBlock(string.Format(":TRACe1:DATA 1, {0}, ", i * arbsize), data, 81920);
                }

                // Channels 1, 3 and 4 follow the model's output state together, and playback
                // starts only when output is on.
                string onOff = model.OutputState ? "1" : "0";
                connectionService.Send(":OUTP1 " + onOff);
                connectionService.Send(":OUTP3 " + onOff);
                connectionService.Send(":OUTP4 " + onOff);
                if (model.OutputState)
                {
                    connectionService.Send(":INIT:IMM");
                }
            } else {
                // This path does not repeat the waveform, so the length itself must already be a
                // multiple of 256.
                if (arbsize % 256 != 0) {
                    throw new InvalidOperationException(string.Format("The AWG waveform length is {0}. Please change the oversampling ratio to make the AWG waveform length a multiple of 256.", arbsize));
                }

                // One long waveform download
                IEnumerable<int> factors = Function.Factorize(osr);
                // Divides the factors of osr out one at a time until the waveform, oversampled by
                // what is left, is under maxsize; the rest, osr / factor, is done by the block
                // interpolator. For length 8,000,000 and osr 4, with factors 2 and 2: factor
                // becomes 2 and 16,000,000 fits, so interpolationFactor is 2.
                int factor = osr;
                foreach (int each in factors)
                {
                    factor /= each;
                    if (this.Waveform.Length * factor < maxsize)
                    {
                        break;
                    }
                }

                SmallWaveform64 input = OversampleWaveform(this.Waveform, factor);
                Complex[] iq = input.IQArray();
                byte[] marker = input.MarkerArray();

                int interpolationFactor = osr / factor;
                double[] brickFilter = DspMethods.GetBrickFilter(0.5 / interpolationFactor, interpolationFactor * 8, interpolationFactor, true);

                int blockLength = 1024;
                // Picks the smallest power of two from 1024 up whose interpolated block exceeds
                // 65536 samples. With factor 4 this is 32768, which gives 131072 outputs per
                // block.
                while (blockLength * interpolationFactor <= 65536)
                {
                    blockLength *= 2;
                }

                ComplexF[] block = new ComplexF[blockLength];
                BlockInterpolator interpolator = new BlockInterpolator(brickFilter, interpolationFactor, block.Length, false);
                int blockCount = iq.Length / block.Length;
                // Input samples left over after the whole blocks; they go through one zero-padded
                // final block.
                int remainder = iq.Length % block.Length;

                // Primes the interpolator with the waveform's last block, so its filter history at
                // the first block comes from the waveform's end, as it does when the waveform
                // loops.
                for (int i = 0; i < block.Length; i++)
                {
                    block[i] = iq[iq.Length - block.Length + i].ToComplexF();
                }

                interpolator.Input = block;
                interpolator.Run();

                // The first pass only measures: phase and maxAmplitude carry across blocks through
                // the ref parameters.
                double phase = 0;
                double maxAmplitude = 0;
                int index = 0;
                for (int i = 0; i < blockCount; i++)
                {
                    for (int j = 0; j < block.Length; j++)
                    {
                        block[j] = iq[index].ToComplexF();
                        index++;
                    }

                    interpolator.Input = block;
                    interpolator.Run();
                    ComplexF[] result = interpolator.Output;
                    GetMaxAbs(result, delta, ref phase, ref maxAmplitude);
                }

                if (remainder > 0)
                {
                    // Zeros pad the block past the remainder, so stale samples from the previous
                    // block are not interpolated.
                    System.Array.Clear(block, 0, block.Length);

                    for (int i = 0; i < remainder; i++)
                    {
                        block[i] = iq[index].ToComplexF();
                        index++;
                    }

                    interpolator.Input = block;
                    interpolator.Run();
                    ComplexF[] result = interpolator.Output;
                    GetMaxAbs(result, delta, ref phase, ref maxAmplitude);
                }

                Console.WriteLine("Phase = " + phase);

                // Download
                double gain = 127 / maxAmplitude;

                // Primes again with the same last block, so the interpolator state, and every
                // output, match the measuring pass.
                for (int i = 0; i < block.Length; i++)
                {
                    block[i] = iq[iq.Length - block.Length + i].ToComplexF();
                }

                interpolator.Input = block;
                interpolator.Run();

                // The segment is exactly arbsize long here, which was checked above to be a
                // multiple of 256.
                connectionService.Send(string.Format(":TRACe1:DEFine:WONL 1, {0}", arbsize));

                phase = 0;
                index = 0;
                // One buffer is reused for every whole block; each pass overwrites both its sample
                // bytes and its marker bytes.
                byte[] data = new byte[block.Length * interpolationFactor * 2];
                
                for (int i = 0; i < blockCount; i++)
                {
                    for (int j = 0; j < block.Length; j++)
                    {
                        block[j] = iq[index].ToComplexF();
                        // Each input marker is repeated for the interpolationFactor output samples
                        // made from that input sample.
                        for (int k = 0; k < interpolationFactor; k++)
                        {
                            data[(j * interpolationFactor + k) * 2 + 1] = marker[index];
                        }

                        index++;
                    }

                    interpolator.Input = block;
                    interpolator.Run();
                    ComplexF[] result = interpolator.Output;

                    for (int j = 0; j < result.Length; j++)
                    {
                        double value = result[j].Real * Math.Cos(phase) - result[j].Imaginary * Math.Sin(phase);
                        phase += delta;
                        if (phase > 2 * Math.PI)
                        {
                            phase -= 2 * Math.PI;
                        }

                        data[j * 2] = value > 0 ? ((byte)(sbyte)(value * gain + 0.5)) : ((byte)(sbyte)(value * gain - 0.5));
                    }

                    // Offsets count output samples, so whole blocks land back to back.
                    connectionService.SendBlock(string.Format(":TRACe1:DATA 1, {0}, ", i * result.Length), data, 81920);
                }

                if (remainder > 0)
                {
                    System.Array.Clear(block, 0, block.Length);
                    // Sized for only the outputs that the remaining input samples produce; the
                    // outputs of the zero padding are not sent.
                    data = new byte[remainder * interpolationFactor * 2];

                    for (int i = 0; i < remainder; i++)
                    {
                        block[i] = iq[index].ToComplexF();
                        for (int j = 0; j < interpolationFactor; j++)
                        {
                            data[(i * interpolationFactor + j) * 2 + 1] = marker[index];
                        }

                        index++;
                    }

                    interpolator.Input = block;
                    interpolator.Run();
                    ComplexF[] result = interpolator.Output;

                    for (int i = 0; i < remainder * interpolationFactor; i++)
                    {
                        double value = result[i].Real * Math.Cos(phase) - result[i].Imaginary * Math.Sin(phase);
                        phase += delta;
                        if (phase > 2 * Math.PI)
                        {
                            phase -= 2 * Math.PI;
                        }

                        data[i * 2] = (byte)(sbyte)(value * gain);
                    }

                    // The final partial block goes right after all the whole blocks.
                    connectionService.SendBlock(string.Format(":TRACe1:DATA 1, {0}, ", blockCount * result.Length), data, 81920);
                }

                string onOff = model.OutputState ? "1" : "0";
                connectionService.Send(":OUTP1 " + onOff);
                connectionService.Send(":OUTP3 " + onOff);
                connectionService.Send(":OUTP4 " + onOff);
                if (model.OutputState)
                {
                    connectionService.Send(":INIT:IMM");
                }
            }
        }

        /// <summary>
        /// Returns the larger of the positive and negative extremes of the upconverted signal; max
        /// 0.8 with min −0.9 gives 0.9. It starts from ±maxAbs so the peak accumulates across
        /// calls, and it advances phase exactly as the writing loops do, so the peak found is the
        /// peak written.
        /// </summary>
        private static void GetMaxAbs(Complex[] data, double delta, ref double phase, ref double maxAbs)
        {
            double max = maxAbs, min = -maxAbs;
            for (int i = 0; i < data.Length; i++)
            {
                double value = data[i].Real * Math.Cos(phase) - data[i].Imaginary * Math.Sin(phase);
                phase += delta;
                if (phase > 2 * Math.PI)
                {
                    phase -= 2 * Math.PI;
                }

                if (value > max)
                {
                    max = value;
                }

                if (value < min)
                {
                    min = value;
                }
            }

            maxAbs = Math.Max(max, -min);
        }

        /// <summary>
        /// Same as the Complex overload, applied to the interpolator's single-precision output.
        /// </summary>
        private static void GetMaxAbs(ComplexF[] data, double delta, ref double phase, ref double maxAbs)
        {
            double max = maxAbs, min = -maxAbs;
            for (int i = 0; i < data.Length; i++)
            {
                double value = data[i].Real * Math.Cos(phase) - data[i].Imaginary * Math.Sin(phase);
                phase += delta;
                if (phase > 2 * Math.PI)
                {
                    phase -= 2 * Math.PI;
                }

                if (value > max)
                {
                    max = value;
                }

                if (value < min)
                {
                    min = value;
                }
            }

            maxAbs = Math.Max(max, -min);
        }

        /// <summary>
        /// Resamples the whole waveform by osr in one piece; used by the short path and for the
        /// up-front part of the long path.
        /// </summary>
        private static SmallWaveform64 OversampleWaveform(SmallWaveform64 input, int osr)
        {
            Resampler resampler = new Resampler(osr, -1);
            resampler.Input = input;
            resampler.Run();
            return resampler.Output;
        }

        // Fields
        private M8195PlaybackModel playbackModel;
    }
}
