/*
 * Records a screen rectangle with gdigrab into a WMV2 file at the given frame rate, keeping the
 * output path in the inherited field.
 */
using SnapToolsWPF.settings;

namespace SnapToolsWPF.overlay.video.ffmpeg {
    class FFmpegProcessCaptureVideo : FFmpegCaptureProcess {

        public FFmpegProcessCaptureVideo(int x, int y, int width, int height, string filePath, int fps) : base($"-f gdigrab -offset_x {x} -offset_y {y} -video_size {width}x{height} -i desktop -c:v wmv2 -q:v 3 -r {fps} -y \"{filePath}\"") {
            this.filePath = filePath;
        }
    }
}
