/*
 * Runs echo cancellation over two raw PCM files. It reads the played (far) and recorded (near)
 * signals and sets up a WebRTC_VoiceEngine. It then feeds both signals through the engine 160
 * samples at a time, playing each far frame before recording the matching near frame. The
 * processed frames go to the output file, and the engine's delay metrics are printed at the end.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WebRTC_CSWrapper.Example
{
    /// <summary>
    /// Removes the echo of FAR.raw from NEAR.raw into OUT.raw, all raw 16 kHz mono 16-bit little-endian PCM.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: dotnet run --project example -- FAR.raw NEAR.raw OUT.raw DELAY_MS");
                return 1;
            }
            // Cast reinterprets the bytes in machine byte order and drops an odd trailing byte.
            short[] far = MemoryMarshal.Cast<byte, short>(File.ReadAllBytes(args[0])).ToArray();
            short[] near = MemoryMarshal.Cast<byte, short>(File.ReadAllBytes(args[1])).ToArray();
            int delay_ms = int.Parse(args[3]);

            var engine = new WebRTC_VoiceEngine();
            int status = engine.Create();
            if (status == 0)
                status = engine.Init(1, 1, 1, 1);
            if (status != 0)
            {
                Console.WriteLine($"engine set-up failed with status {status}");
                return 1;
            }

            using var output = File.Create(args[2]);
            var processed = new short[160];
            // The near signal alone sets the length, so far samples past its end are never played.
            for (int start = 0; start < near.Length; start += 160)
            {
                engine.Play_int(Frame(far, start));
                engine.Record_int(Frame(near, start), processed, delay_ms);
                // Only samples that exist in near are written, so with 500 near samples the last
                // frame, starting at 480, writes 20.
                output.Write(MemoryMarshal.AsBytes(processed.AsSpan(0, Math.Min(160, near.Length - start))));
            }

            int median = 0, std = 0;
            float fraction_poor_delays = 0;
            engine.Get_delay_metrics(ref median, ref std, ref fraction_poor_delays);
            Console.WriteLine($"delay median {median} ms, std {std} ms, fraction of poor delays {fraction_poor_delays}");
            return 0;
        }

        // The 10 ms frame of signal from start on, padded with silence.
        static short[] Frame(short[] signal, int start)
        {
            var frame = new short[160];
            if (start < signal.Length)
                Array.Copy(signal, start, frame, 0, Math.Min(160, signal.Length - start));
            return frame;
        }
    }
}
