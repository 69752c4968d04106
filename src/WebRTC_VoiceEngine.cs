/*
 * Wraps a native audio-processing library through P/Invoke. Create stores a native handle in
 * _handle, and every later call passes that handle, so Create must run first and Init should
 * follow before any frames are sent. Play hands playback frames to the library. Record hands
 * recorded frames over and copies the processed frame back into a managed array through a
 * temporary unmanaged buffer. Native status codes are returned to the caller unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace WebRTC_CSWrapper
{
    public class WebRTC_VoiceEngine
    {
        
        /// <summary>
        /// Init passes this one rate for the input, output and reverse streams.
        /// </summary>
        private int sample_rate_hz = 16000;  //16kHz
        /// <summary>
        /// Stays zero until Create fills it, and is overwritten if Create is called again.
        /// </summary>
        private IntPtr _handle;
        float[] writePacket = new float[7];

        /// <summary>
        /// Each import uses Cdecl, which has to match how the native library exports these
        /// functions.
        /// </summary>
        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_get_handlesize();

        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_create(out IntPtr p_echo);

        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_init(IntPtr handle, int input_sample_rate_hz, int output_sample_rate_hz, 
                                                    int reverse_sample_rate_hz, int delayCorrectionActive, int echoSuppressionLevel,  
                                                    int noiseSuppressionActive, int noiseSuppressionLevel);
        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_set_noise_suppression(IntPtr handle, int noiseSuppressionActive);
        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_play(IntPtr handle, float[] play_frm);
        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_play_int(IntPtr handle, Int16[] play_frm);
        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_record(IntPtr handle, float[] rec_frm, IntPtr out_frm, int delay_ms);
        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_record_int(IntPtr handle, Int16[] rec_frm, IntPtr out_frm, int delay_ms);
        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_get_delay_metrics(IntPtr handle, ref int median, ref int std, ref float fraction_poor_delays);
      
        [DllImport("WebRTC_VoiceEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int testCopyArray(float[] inArray, IntPtr outArray);



        public WebRTC_VoiceEngine()
        {
        }

        /// <summary>
        /// Returns the native create call's status code, whatever it is.
        /// </summary>
        public int Create()
        {
            int size = webrtc_audioprocessing_get_handlesize();
            IntPtr block = Marshal.AllocHGlobal(size);
            int ret = webrtc_audioprocessing_create(out _handle);
            Marshal.FreeHGlobal(block);
            return ret;
        }

        /// <summary>
        /// The four settings go to the native init unchanged, with no range checks on the managed
        /// side.
        /// </summary>
        public int Init(int delayCorrectionActive, int echoSuppressionLevel, int noiseSuppressionActive, int noiseSuppressionLevel)
        {
            return webrtc_audioprocessing_init(_handle, sample_rate_hz, sample_rate_hz, sample_rate_hz, delayCorrectionActive, echoSuppressionLevel, noiseSuppressionActive, noiseSuppressionLevel);
        }

        public int SetNoiseSuppression(int active)
        {
            return webrtc_audioprocessing_set_noise_suppression(_handle, active);
        }

        /// <summary>
        /// The array is pinned and passed as a pointer only for the duration of the call, so the
        /// native side must not keep it.
        /// </summary>
        public int Play(float[] playbuffer)
        {
            return webrtc_audioprocessing_play(_handle, playbuffer);
        }

        public int Play_int(Int16[] playbuffer)
        {
            return webrtc_audioprocessing_play_int(_handle, playbuffer);
        }

        /// <summary>
        /// The processed frame is written into unmanaged memory sized for outbuffer.Length floats.
        /// After the call, exactly that many values are copied back and the memory is freed. The
        /// copy happens even if the native call reports a failure.
        /// </summary>
        public int Record(float[] recbuffer, float[] outbuffer, int delay_ms)
        {
            IntPtr outPtrs = Marshal.AllocHGlobal(outbuffer.Length * sizeof(float));
            // delay_ms goes to the native side unchanged.
            int ret = webrtc_audioprocessing_record(_handle, recbuffer, outPtrs, delay_ms);
            Marshal.Copy(outPtrs, outbuffer, 0, outbuffer.Length);
            Marshal.FreeHGlobal(outPtrs);
            return ret;
        }

        /// <summary>
        /// Uses the same pattern as Record, but with 16-bit samples and Marshal.Copy's short
        /// overload.
        /// </summary>
        public int Record_int(short[] recbuffer, short[] outbuffer, int delay_ms)
        {
            IntPtr outPtrs = Marshal.AllocHGlobal(outbuffer.Length * sizeof(float));            
            int ret = webrtc_audioprocessing_record_int(_handle, recbuffer, outPtrs, delay_ms);
            Marshal.Copy(outPtrs, outbuffer, 0, outbuffer.Length);
            Marshal.FreeHGlobal(outPtrs);
            return ret;
        }

        /// <summary>
        /// The native call writes all three outputs through the refs.
        /// </summary>
        public int Get_delay_metrics(ref int median, ref int std, ref float fraction_poor_delays)
        {
            return webrtc_get_delay_metrics(_handle, ref median, ref std, ref fraction_poor_delays);
        }

        /// <summary>
        /// Sends inArray to the native copy routine and reads seven floats back into outArray. It
        /// always returns 0 and discards the native result.
        /// </summary>
        public int TestCopyArray(float[] inArray, float[] outArray)
        {
            IntPtr outPtrs = Marshal.AllocHGlobal(outArray.Length * sizeof(float));            
            testCopyArray(inArray, outPtrs);

            Marshal.Copy(outPtrs, outArray, 0, 7);
            Marshal.FreeHGlobal(outPtrs);
            return 0;
        }
    }
    
}
