// Stand-in for the native WebRTC_VoiceEngine.dll that src/WebRTC_VoiceEngine.cs loads: it exports the
// functions of its DllImports and hands each on to webrtc::AudioProcessing from Debian's
// webrtc-audio-processing, which does the real work. A frame is 10 ms of mono audio: rate / 100 samples.
#include <algorithm>
#include <webrtc/modules/audio_processing/include/audio_processing.h>
#include <webrtc/modules/interface/module_common_types.h>

using namespace webrtc;

static const AudioProcessing::ChannelLayout mono = AudioProcessing::kMono;

struct Engine {
    AudioProcessing* apm;
    int input_hz, output_hz, reverse_hz;
};

static AudioFrame* Fill(AudioFrame* frame, const int16_t* data, int hz) {
    frame->UpdateFrame(0, 0, data, hz / 100, hz, AudioFrame::kNormalSpeech, AudioFrame::kVadUnknown);
    return frame;
}

extern "C" {

int webrtc_audioprocessing_get_handlesize() { return sizeof(Engine); }

int webrtc_audioprocessing_create(Engine** handle) {
    *handle = new Engine{AudioProcessing::Create()};
    return (*handle)->apm ? 0 : -1;
}

// Returns the first nonzero status that the engine gives, else 0.
int webrtc_audioprocessing_init(Engine* e, int input_sample_rate_hz, int output_sample_rate_hz,
                                int reverse_sample_rate_hz, int delayCorrectionActive, int echoSuppressionLevel,
                                int noiseSuppressionActive, int noiseSuppressionLevel) {
    Config config;
    config.Set<ExtendedFilter>(new ExtendedFilter(delayCorrectionActive != 0));
    e->apm->SetExtraOptions(config);
    *e = {e->apm, input_sample_rate_hz, output_sample_rate_hz, reverse_sample_rate_hz};
    EchoCancellation* ec = e->apm->echo_cancellation();
    NoiseSuppression* ns = e->apm->noise_suppression();
    int status[] = {
        e->apm->Initialize(input_sample_rate_hz, output_sample_rate_hz, reverse_sample_rate_hz, mono, mono, mono),
        ec->Enable(true),
        ec->set_suppression_level(static_cast<EchoCancellation::SuppressionLevel>(echoSuppressionLevel)),
        ec->enable_delay_logging(true),
        ns->set_level(static_cast<NoiseSuppression::Level>(noiseSuppressionLevel)),
        ns->Enable(noiseSuppressionActive != 0)};
    for (int s : status)
        if (s != 0) return s;
    return 0;
}

int webrtc_audioprocessing_set_noise_suppression(Engine* e, int noiseSuppressionActive) {
    return e->apm->noise_suppression()->Enable(noiseSuppressionActive != 0);
}

int webrtc_audioprocessing_play(Engine* e, float* play_frm) {
    return e->apm->AnalyzeReverseStream(&play_frm, e->reverse_hz / 100, e->reverse_hz, mono);
}

int webrtc_audioprocessing_play_int(Engine* e, int16_t* play_frm) {
    AudioFrame frame;
    return e->apm->AnalyzeReverseStream(Fill(&frame, play_frm, e->reverse_hz));
}

int webrtc_audioprocessing_record(Engine* e, float* rec_frm, float* out_frm, int delay_ms) {
    e->apm->set_stream_delay_ms(delay_ms);
    return e->apm->ProcessStream(&rec_frm, e->input_hz / 100, e->input_hz, mono, e->output_hz, mono, &out_frm);
}

int webrtc_audioprocessing_record_int(Engine* e, int16_t* rec_frm, int16_t* out_frm, int delay_ms) {
    AudioFrame frame;
    e->apm->set_stream_delay_ms(delay_ms);
    int ret = e->apm->ProcessStream(Fill(&frame, rec_frm, e->input_hz));
    std::copy(frame.data_, frame.data_ + frame.samples_per_channel_, out_frm);
    return ret;
}

int webrtc_get_delay_metrics(Engine* e, int* median, int* std, float* fraction_poor_delays) {
    return e->apm->echo_cancellation()->GetDelayMetrics(median, std, fraction_poor_delays);
}

int testCopyArray(const float* inArray, float* outArray) {
    std::copy(inArray, inArray + 7, outArray);
    return 0;
}

}
