/*
 * Decodes evenly spaced frames from a video file with FFmpeg and returns them as frozen BGRA
 * bitmaps with their timestamps. Thumbnail sets the folder FFmpeg's native libraries are loaded
 * from. ThumbnailImage.Thumbnail first looks in a small cache keyed by file, width and count. On a
 * miss it runs Decode on the thread pool and stores only results that are non-null and not
 * cancelled. Decode seeks to each target time, reads a frame through ReadFrame, scales it with
 * swscale, and frees every native object in its finally block.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FFmpeg.AutoGen;

namespace VideoLibrary
{
    public static class Thumbnail
    {
        /// <summary>
        /// FFmpeg のライブラリを読み込むフォルダ（"" は実行ファイルと同じ場所）
        /// </summary>
        public static void SetFFmpegPath(string path)
        {
            // A null or empty path falls back to the executable's folder.
            ffmpeg.RootPath = string.IsNullOrEmpty(path) ? AppContext.BaseDirectory : path;
        }
    }
}

/// <summary>
/// 動画のスナップショット（FFmpeg で等間隔のフレームを取り出す）
/// </summary>
public static class FileThumbnail
{
    public class THUMB
    {
        public BitmapSource bitmap = null!;
        /// <summary>
        /// The frame's own timestamp in seconds, or the seek target when the frame has none.
        /// </summary>
        public TimeSpan time;
    }

    /// <summary>
    /// With keep 0, each added entry is removed at once, so nothing stays cached.
    /// </summary>
    public class ThumbnailImage(int keep)
    {
        /// <summary>
        /// 結果を保持するファイル数は keep まで（古いものから捨てる）
        /// </summary>
        private readonly List<(string key, List<THUMB> list)> _cache = [];

        public async Task<List<THUMB>?> Thumbnail(string file, int width, int count, CancellationToken token)
        {
            // Width and count are part of the key, so the same file at another width is decoded
            // again.
            string key = $"{file}|{width}|{count}";
            lock (_cache)
            {
                var hit = _cache.Find(c => c.key == key);
                // A miss yields the default tuple, whose list is null.
                if (hit.list != null) return hit.list;
            }
            List<THUMB>? list;
            try
            {
                // Any exception, including cancellation, is reported as null instead of being
                // thrown to the caller.
                list = await Task.Run(() => Decode(file, width, count, token), token);
            }
            catch (Exception)
            {
                return null;
            }
            // Results finished after a cancel are thrown away and never cached.
            if (list == null || token.IsCancellationRequested) return null;
            lock (_cache)
            {
                _cache.Add((key, list));
                while (keep < _cache.Count) _cache.RemoveAt(0);
            }
            return list;
        }

        private static unsafe List<THUMB>? Decode(string file, int width, int count, CancellationToken token)
        {
            AVFormatContext* format = null;
            AVCodecContext* codec = null;
            AVFrame* frame = null;
            AVPacket* packet = null;
            SwsContext* sws = null;
            try
            {
                // Each early return still runs the finally block, which frees whatever has been
                // allocated so far.
                if (ffmpeg.avformat_open_input(&format, file, null, null) < 0) return null;
                if (ffmpeg.avformat_find_stream_info(format, null) < 0) return null;
                AVCodec* decoder = null;
                // Picks the preferred video stream and its decoder; audio-only files return null.
                int index = ffmpeg.av_find_best_stream(format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &decoder, 0);
                if (index < 0 || decoder == null) return null;
                AVStream* stream = format->streams[index];
                codec = ffmpeg.avcodec_alloc_context3(decoder);
                if (ffmpeg.avcodec_parameters_to_context(codec, stream->codecpar) < 0) return null;
                if (ffmpeg.avcodec_open2(codec, decoder, null) < 0) return null;

                frame = ffmpeg.av_frame_alloc();
                packet = ffmpeg.av_packet_alloc();
                // Multiplying a frame's pts by this gives seconds.
                double timeBase = ffmpeg.av_q2d(stream->time_base);
                // Container duration is in AV_TIME_BASE units; an unknown or negative length
                // becomes 0, so every target lands at the start.
                long duration = 0 < format->duration ? format->duration : 0;
                // Four bytes per BGRA pixel.
                int stride = width * 4;

                var list = new List<THUMB>();
                for (int i = 0; i < count; i++)
                {
                    if (token.IsCancellationRequested) return null;
                    // i 番目のフレームは長さを count 等分した区間の中央
                    long target = duration * (2 * i + 1) / (2 * count);
                    // Stream -1 takes the target in AV_TIME_BASE units, and BACKWARD seeks to a
                    // keyframe at or before it. The flush drops frames buffered from before the
                    // seek.
                    ffmpeg.av_seek_frame(format, -1, target, ffmpeg.AVSEEK_FLAG_BACKWARD);
                    ffmpeg.avcodec_flush_buffers(codec);
                    double seconds = (double)target / ffmpeg.AV_TIME_BASE;
                    // Running out of frames ends the loop but keeps the bitmaps already made.
                    if (!ReadFrame(format, codec, packet, frame, index, timeBase, seconds)) break;

                    // 幅 width、高さは元の縦横比のまま
                    int height = Math.Max(1, (int)((long)frame->height * width / Math.Max(1, frame->width)));
                    // Reuses the previous scaler while the source size and format stay the same.
                    sws = ffmpeg.sws_getCachedContext(sws, frame->width, frame->height, (AVPixelFormat)frame->format,
                        width, height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
                    if (sws == null) return null;
                    var pixels = new byte[stride * height];
                    fixed (byte* dst = pixels)
                    {
                        // BGRA is packed, so only the first plane and stride are used.
                        var dstData = new byte*[] { dst, null, null, null };
                        var dstStride = new int[] { stride, 0, 0, 0 };
                        ffmpeg.sws_scale(sws, frame->data.ToArray(), frame->linesize.ToArray(), 0, frame->height, dstData, dstStride);
                    }
                    var bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
                    // Frozen so the bitmap can leave the Task.Run thread and be used on the UI
                    // thread.
                    bmp.Freeze();
                    long pts = frame->best_effort_timestamp;
                    list.Add(new THUMB { bitmap = bmp, time = TimeSpan.FromSeconds(ffmpeg.AV_NOPTS_VALUE == pts ? seconds : pts * timeBase) });
                    // Releases the frame's buffers before the next seek reuses the frame.
                    ffmpeg.av_frame_unref(frame);
                }
                // An empty result is null, so Thumbnail does not cache it.
                return 0 < list.Count ? list : null;
            }
            finally
            {
                if (sws != null) ffmpeg.sws_freeContext(sws);
                if (packet != null) ffmpeg.av_packet_free(&packet);
                if (frame != null) ffmpeg.av_frame_free(&frame);
                if (codec != null) ffmpeg.avcodec_free_context(&codec);
                if (format != null) ffmpeg.avformat_close_input(&format);
            }
        }

        /// <summary>
        /// シーク後、seconds 以降の最初のフレームを復号する
        /// </summary>
        private static unsafe bool ReadFrame(AVFormatContext* format, AVCodecContext* codec, AVPacket* packet, AVFrame* frame, int index, double timeBase, double seconds)
        {
            // Returns false when the file ends or reading fails before a frame at or after seconds
            // appears.
            while (0 <= ffmpeg.av_read_frame(format, packet))
            {
                try
                {
                    // Continue still runs the finally block, so every packet read is released.
                    if (packet->stream_index != index) continue;
                    if (ffmpeg.avcodec_send_packet(codec, packet) < 0) continue;
                    while (0 == ffmpeg.avcodec_receive_frame(codec, frame))
                    {
                        long pts = frame->best_effort_timestamp;
                        // The 0.001 s slack lets a frame whose time rounds just below the target
                        // count; a frame with no timestamp is accepted.
                        if (ffmpeg.AV_NOPTS_VALUE == pts || seconds <= pts * timeBase + 0.001) return true;
                        // Frames before the target are discarded, and decoding goes on.
                        ffmpeg.av_frame_unref(frame);
                    }
                }
                finally
                {
                    ffmpeg.av_packet_unref(packet);
                }
            }
            return false;
        }
    }
}
