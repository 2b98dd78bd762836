/*
 * Shows a remote client's video and audio and sends local mouse, keyboard and touch input back to
 * it. Other threads push frames into two locked queues. A video thread and an audio thread wait on
 * those queues, decode through one native decoder handle guarded by ffmpegLock, and pass pixels to
 * the UI dispatcher and samples to an NAudio output. Input events are packed into TLV byte buffers
 * and handed to the SendTLV delegate; touches are collected in a dictionary and flushed by a 16 ms
 * timer. Close must let both threads exit before it frees the decoder handle and clears the
 * queues.
 */
using System;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using NAudio;
using NAudio.Wave;
using Gma.UserActivityMonitor;
using System.Windows.Interop;
using Vlc.DotNet.Wpf;

using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Medias;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// Interaction logic for ClientViewer.xaml
    /// </summary>
    public partial class ClientViewer : UserControl
    {
        /// <summary>
        /// Receives a finished TLV buffer and the number of its bytes to send. Every send path
        /// checks it for null, so input is dropped until a handler is assigned.
        /// </summary>
        public delegate void SendTLVDelegate(byte[] buffer, int len);
        public SendTLVDelegate SendTLV = null;

        /// <summary>
        /// Upper limit on queued frames. The Push methods drop a frame without notice once the
        /// queue already holds this many.
        /// </summary>
        private const int VideoQueueSize = 2000000;
        private const int AudioQueueSize = 2000000;
        private Client client;
        /// <summary>
        /// Filled by producer threads and drained by the worker threads. Each queue object is also
        /// the monitor for its own lock, Wait and Pulse calls.
        /// </summary>
        private Queue<VideoFrame> videoQueue;
        private Queue<AudioFrame> audioQueue;
        /// <summary>
        /// Decode size for frames that are neither AirPlay nor Android. Client_SizeChanged sets it
        /// from the control size, capped at 1920×1080; it starts at 1×1.
        /// </summary>
        private int containerWidth;
        private int containerHeight;
        private WriteableBitmap containerBitmap;
        private BufferedWaveProvider audioProvider;
        private NAudio.Wave.WaveFormat audioFormat;
        private WaveOut audioOut;
        /// <summary>
        /// Format of the current audio output. PlayAudioFrame rebuilds the output when any of these
        /// differs from an incoming frame. Zero means no output exists yet, so the first valid
        /// frame always builds one.
        /// </summary>
        private int audioRate;
        private int audioBits;
        private int audioChannels;
        /// <summary>
        /// Loop condition for both worker threads. Close clears it, and each loop sees the change
        /// within about one one-second Wait timeout.
        /// </summary>
        private bool isAlive;
        private bool isKeyTouchHooked;
        
        /// <summary>
        /// Native decoder handle shared by both threads and replaced by TLVActionH264ExtraData.
        /// Every use happens under ffmpegLock, so the handle is never swapped or freed during a
        /// decode.
        /// </summary>
        private IntPtr ffmpegPtr;
        private object ffmpegLock = new object();
        /// <summary>
        /// Last codec extra data applied to the decoder. The initial one-byte array is only matched
        /// by one-byte extra data with the same content, so later extra data normally triggers a
        /// rebuild.
        /// </summary>
        byte[] lastExtraData = new byte[1];
        /// <summary>
        /// Reused send buffers, rewritten on each call. Key messages use all 13 bytes; mouse
        /// messages use at most 18 of the 20.
        /// </summary>
        private byte[] keyTLV = new byte[13];
        private byte[] mouseTLV = new byte[20];
        private byte[] configTLV = new byte[12];
        /// <summary>
        /// One-second tick that counts clientMouseRecoveryTime down.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Ticks every 16 ms at Send priority and flushes pending touch points.
        /// </summary>
        private DispatcherTimer touchTimer;

        private Thread videoDrawingThread;
        private Thread audioPlayingThread;

        /// <summary>
        /// Counts dequeued frames so a log entry is written on every 100th frame.
        /// </summary>
        private int decodeIndex;
        /// <summary>
        /// Largest queue backlog seen since the last log entry.
        /// </summary>
        private int maxDelayedFrameCount;
        private int totalFrameToDisplay;
        private int totalFrameDiscarded;
        /// <summary>
        /// Top-left corner of ClientImage in this control's coordinates, recomputed after each
        /// layout pass.
        /// </summary>
        private Point operationLocation;
        /// <summary>
        /// Width and height of ClientImage on screen, kept in a Point's X and Y.
        /// </summary>
        private Point operationSize;
        /// <summary>
        /// True between a local mouse down and mouse up; Android clients only receive moves while
        /// it is set.
        /// </summary>
        private bool serverMouseDown;
        /// <summary>
        /// Set to 2 by every mouse move and lowered by one on each one-second timer tick.
        /// </summary>
        private int clientMouseRecoveryTime;
        private bool isDowned;
        private int capturedTouchCount;
        private int sendTouchCount;


        /// <summary>
        /// Creates the queues, a 1×1 placeholder bitmap and a decoder handle. It then starts both
        /// worker threads and both timers at once.
        /// </summary>
        public ClientViewer()
        {
            InitializeComponent();
            this.isAlive = true;
            this.isKeyTouchHooked = false;
            this.audioProvider = null;
            this.audioFormat = null;
            this.audioOut = null;
            this.audioRate = 0;
            this.audioBits = 0;
            this.audioChannels = 0;
            this.videoQueue = new Queue<VideoFrame>();
            this.audioQueue = new Queue<AudioFrame>();
            this.containerWidth = 1;
            this.containerHeight = 1;
            this.containerBitmap = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Bgr24, null);
            // This decoder has no codec extra data. TLVActionH264ExtraData replaces it with one
            // built by Init2 when extra data arrives.
            this.ffmpegPtr = FFMPEGWrapper.FFMpegDecoder_Init();


            // These are foreground threads, the default, so the process keeps running until Close
            // clears isAlive and they return.
            this.videoDrawingThread = new Thread(VideoDrawingThreadProc);
            this.videoDrawingThread.Name = "[AS] Video Drawing Thread";
            this.videoDrawingThread.Start();
            this.audioPlayingThread = new Thread(AudioPlayingThreadProc);
            this.audioPlayingThread.Name = "[AS] Audio Playing Thread";
            this.audioPlayingThread.Start();

            this.timer = new DispatcherTimer();
            this.timer.Tick += new EventHandler(Timer_Tick);
            this.timer.Interval = TimeSpan.FromSeconds(1);
            this.timer.Start();

            this.touchTimer = new DispatcherTimer(DispatcherPriority.Send);
            this.touchTimer.Tick += new EventHandler(this.Timer_SendTouchTLV);
            this.touchTimer.Interval = TimeSpan.FromMilliseconds(16);
            this.touchTimer.Start();
        }

        /// <summary>
        /// Write-only. The client's type selects the decode path, stretch mode and mouse handling,
        /// and its shareId goes with every drawn frame.
        /// </summary>
        public Client Client
        {
            set { this.client = value; }
        }

        /// <summary>
        /// Handles a TLV whose payload after the 8-byte header is codec extra data. Data equal to
        /// the last applied copy is ignored. Otherwise it waits for the video queue to empty,
        /// polling every 200 ms, waits another 200 ms, then under ffmpegLock frees the old decoder
        /// and creates one from the new data. For example, size 40 copies the 32 bytes buf[8..39].
        /// The calling thread blocks at least 200 ms whenever the data changes.
        /// </summary>
        internal void TLVActionH264ExtraData(byte[] buf, int size)
        {
            int extraLen = size - 8;
            // Writes the whole TLV, header included, to the console as decimal byte values
            // separated by spaces.
            for (int i = 0; i < size; i++) {
                Console.Write(buf[i] + " ");
            }


            byte[] extra = new byte[extraLen];
            Array.Copy(buf, 8, extra, 0, extraLen);
            // Compares byte by byte. j reaches extraLen only when every byte matched, and in that
            // case nothing else is done.
            if (extraLen == this.lastExtraData.Length) {
                int j = 0;
                for (; j < extraLen; ++j) {
                    if (extra[j] != this.lastExtraData[j]) {
                        break;
                    }
                }

                if (j == extraLen) {
                    return;
                }
            }

            this.lastExtraData = new byte[extraLen];
            Array.Copy(extra, this.lastExtraData, extraLen);
            // Frames queued under the old decoder are dequeued before the swap. A count of zero
            // only means the last frame was dequeued; it may still be decoding, and the lock below
            // waits until that decode releases ffmpegLock.
            while (true) {
                lock (this.videoQueue) {
                    if (this.videoQueue.Count == 0) {
                        break;
                    }
                }
                Thread.Sleep(200);
            }

            Thread.Sleep(200);
            lock (this.ffmpegLock) {
                FFMPEGWrapper.FFMpegDecoder_Deinit(this.ffmpegPtr);
                this.ffmpegPtr = FFMPEGWrapper.FFMpegDecoder_Init2(extra, extraLen);
            }
        }

        /// <summary>
        /// Producer side, called from other threads. Pulse wakes the drawing thread if it is
        /// waiting.
        /// </summary>
        public void PushVideoFrame(VideoFrame vf)
        {
            lock (this.videoQueue)
            {
                if (this.videoQueue.Count < VideoQueueSize)
                {
                    this.videoQueue.Enqueue(vf);
                    Monitor.Pulse(this.videoQueue);
                }
            }
        }

        /// <summary>
        /// Same as PushVideoFrame, for the audio thread.
        /// </summary>
        public void PushAudioFrame(AudioFrame af)
        {
            lock (this.audioQueue)
            {
                if (this.audioQueue.Count < AudioQueueSize)
                {
                    this.audioQueue.Enqueue(af);
                    Monitor.Pulse(this.audioQueue);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread at Send priority and blocks the caller until it finishes. The
        /// cursor is applied only while the pointer is over the control, so a shape that arrives
        /// while the pointer is outside is discarded.
        /// </summary>
        public void DrawCursor(System.Windows.Input.Cursor c)
        {
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                if (IsMouseOver)
                    this.Cursor = c;
            }));
        }

        /// <summary>
        /// Reads 32-bit integers at offsets 8, 12 and 16, after the header. x and y use a 0..32768
        /// scale mapped onto the control's size; for example, x = 16384 on an 800-wide control puts
        /// the cursor image at left 400.
        /// </summary>
        public void ClientUdpCursorPosition(byte[] buf)
        {
            int x = BitConverter.ToInt32(buf, 8);
            int y = BitConverter.ToInt32(buf, 12);
            int type = BitConverter.ToInt32(buf, 16);
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                Canvas.SetLeft(cursorImage, (double)x / 32768 * ActualWidth);
                Canvas.SetTop(cursorImage, (double)y / 32768 * ActualHeight);
              
            }));
        }

        public void ReleaseViewer()
        {
            Close();
        }

        /// <summary>
        /// Subscribes to the global keyboard hook events. The flag prevents a second subscription,
        /// which would send every key twice.
        /// </summary>
        public void ActiveKeyTouchHook()
        {
            if (!this.isKeyTouchHooked)
            {
                HookManager.KeyDown += new System.Windows.Forms.KeyEventHandler(HookManager_KeyDown);
                HookManager.KeyPress += new System.Windows.Forms.KeyPressEventHandler(HookManager_KeyPress);
                HookManager.KeyUp += new System.Windows.Forms.KeyEventHandler(HookManager_KeyUp);
                this.isKeyTouchHooked = true;
            }
        }

        public void DeactiveKeyTouchHook()
        {
            if (this.isKeyTouchHooked)
            {
                // Removing through new delegate instances works because C# delegate equality
                // compares the target object and the method.
                HookManager.KeyDown -= new System.Windows.Forms.KeyEventHandler(HookManager_KeyDown);
                HookManager.KeyPress -= new System.Windows.Forms.KeyPressEventHandler(HookManager_KeyPress);
                HookManager.KeyUp -= new System.Windows.Forms.KeyEventHandler(HookManager_KeyUp);
                this.isKeyTouchHooked = false;
            }
        }


        /// <summary>
        /// Called on the video thread. Frames with both dimensions zero are skipped.
        /// Dispatcher.Invoke blocks until the UI thread has copied the pixels into the bitmap, so
        /// the decode buffer is not refilled while it is being read. data must hold stride × height
        /// bytes in Bgr24 order.
        /// </summary>
        private void DrawVideoFrame(int width, int height, int stride, byte[] data)
        {
            if (width == 0 && height == 0)
            {
                return;
            }

            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The bitmap is recreated only when the frame size changes; frames of the same
                // size write into the existing bitmap.
                if (width != containerBitmap.PixelWidth || height != containerBitmap.PixelHeight)
                {
                    containerBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr24, null);
                    ClientImage.Source = containerBitmap;
                    // Uniform stretch keeps the aspect ratio for these two client types. Other
                    // types keep the Stretch set on ClientImage.
                    if (client.clientType == Client.ClientType.AppleMac || client.clientType == Client.ClientType.AppleIPhone)
                        ClientImage.Stretch = System.Windows.Media.Stretch.Uniform;
                }

                containerBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), data, stride, 0);
            }));
            // Runs after the UI copy has completed, with a byte count of stride × height.
            UnityShareWrapper.PutClientImage(client.shareId, width, height, stride * height, data);
        }

        private void GetNewCursorPosition(int x, int y)
        {

        }

        /// <summary>
        /// True when the free space left in the buffer is less than a quarter second of audio.
        /// Example: 44100 Hz, 16-bit stereo gives 176400 bytes per second and a quarter of 44100
        /// bytes, so with the one-second buffer set in PlayAudioFrame it turns true once more than
        /// 132300 bytes are buffered.
        /// </summary>
        private bool IsAudioBufferNearlyFull
        {
            get
            {
                return this.audioProvider != null && (this.audioProvider.BufferLength - this.audioProvider.BufferedBytes)
                    < (this.audioProvider.WaveFormat.AverageBytesPerSecond / 4);
            }
        }

        /// <summary>
        /// Plays the raw PCM that follows the 8-byte header at a fixed 44100 Hz, 2 channels, 16
        /// bits. length counts payload bytes only, so buf must hold length + 8 bytes.
        /// </summary>
        internal void PlayAirPlayPCMSound(byte[] buf, int length)
        {
            byte[] pcm = new byte[length];
            Array.Copy(buf, 8, pcm, 0, length);
            PlayAudioFrame(44100, 2, 16, pcm, length);
        }

        /// <summary>
        /// Any sample field of zero or less drops the frame, for example when the decoder has not
        /// reported a format. A format change stops and disposes the old WaveOut, builds a new
        /// output and a one-second buffered provider, queues this frame and starts playback. With
        /// an unchanged format, samples are appended unless the buffer is nearly full, in which
        /// case the frame is dropped.
        /// </summary>
        private void PlayAudioFrame(int sampleRate, int sampleChannels, int sampleBits, byte[] data, int size)
        {
            if (sampleBits <= 0 || sampleChannels <= 0 || sampleRate <= 0)
            {
                Console.WriteLine("sample format argument error!");
                return;
            }

            if (sampleRate != this.audioRate || sampleChannels != this.audioChannels || sampleBits != this.audioBits)
            {
                this.audioRate = sampleRate;
                this.audioChannels = sampleChannels;
                this.audioBits = sampleBits;
                try
                {
                    if (this.audioOut != null)
                    {
                        this.audioOut.Stop();
                        this.audioOut.Dispose();
                        this.audioOut = null;
                    }

                    if (this.audioOut == null)
                    {
                        this.audioOut = new WaveOut();
                    }

                    this.audioFormat = new NAudio.Wave.WaveFormat(this.audioRate, this.audioBits, this.audioChannels);
                    this.audioProvider = new BufferedWaveProvider(this.audioFormat);
                    // One second of buffering limits audio latency, and IsAudioBufferNearlyFull
                    // measures free space against this size.
                    this.audioProvider.BufferDuration = TimeSpan.FromSeconds(1);
                    if (this.audioOut != null)
                    {
                        this.audioOut.Init(this.audioProvider);
                    }

                    this.audioProvider.AddSamples(data, 0, size);
                    if (this.audioOut.PlaybackState != PlaybackState.Playing)
                    {
                        this.audioOut.Play();
                    }
                }
                catch (Exception error)
                {
            		Console.WriteLine(error.ToString());
                    // no output for this format yet, so the next frame tries again
                    this.audioRate = 0;
                }
            }
            else
            {
                if (!this.IsAudioBufferNearlyFull)
                {
                    this.audioProvider.AddSamples(data, 0, size);
                }
                else
                {
                    Console.WriteLine("Buffer nearly full, Taking a break!");
                }
            }

        }
        /// <summary>
        /// Audio consumer. Waiting at most one second lets it recheck isAlive at least once a
        /// second. A wait that ends empty-handed processes no frame, and the loop tries again.
        /// Frames decode into one reused 8192-byte pcm buffer.
        /// </summary>
        private void AudioPlayingThreadProc()
        {
            byte[] pcm = new byte[8192];

            while (this.isAlive)
            {
                AudioFrame af = null;
                lock (this.audioQueue)
                {
                    if (this.audioQueue.Count != 0)
                    {
                        af = this.audioQueue.Dequeue();
                    }
                    else
                    {
                        Monitor.Wait(this.audioQueue, 1000);
                    }
                }

                if (af != null)
                {
                    int pcmSize = 0;
                    int sampleRate = 0;
                    int sampleBits = 0;
                    int sampleChannels = 0;
                    lock (this.ffmpegLock)
                    {
                        // The decode and the format query share one locked block, so the reported
                        // format belongs to this frame and the handle cannot be swapped between
                        // the two calls.
                        FFMPEGWrapper.FFMpegDecoder_DecodeAudioFrame2(this.ffmpegPtr, af.AudioData, 0, af.AudioData.Length, pcm, ref pcmSize);
                        FFMPEGWrapper.FFMpegDecoder_GetAudioFormat(this.ffmpegPtr, ref sampleRate, ref sampleBits, ref sampleChannels);
                    }

                    // Runs outside the lock, so playback setup does not hold up video decoding.
                    this.PlayAudioFrame(sampleRate, sampleChannels, sampleBits, pcm, pcmSize);
                }
            }
        }

        /**************Video******************/
        private void VideoDrawingThreadProc()
        {
            // One reused RGB buffer for every decoded frame at 3 bytes per pixel. Android frames
            // whose width × height × 3 exceeds its length are discarded.
            byte[] rgb = new byte[24883200];
            while (this.isAlive)
            {
                VideoFrame vf = null;
                int videoQueueCount = 0;
                lock (this.videoQueue)
                {
                    // Wait releases the lock and returns on Pulse or after one second. The second
                    // check covers the timeout, and continue leaves the lock and retests isAlive.
                    if (this.videoQueue.Count == 0)
                    {
                        Monitor.Wait(this.videoQueue, 1000);
                    }

                    if (this.videoQueue.Count == 0)
                    {
                        continue; // retry
                    }

                    vf = this.videoQueue.Dequeue();

                    this.totalFrameToDisplay++;
                    // Every 100th frame logs the largest backlog seen since the previous log and
                    // resets it; other frames only raise the maximum. Example: backlogs 0, 3, 1
                    // produce a logged value of 3.
                    if (++this.decodeIndex % 100 == 0)
                    {
                        App.Curr.debugCenter.LogData("[Draw Frame Queue]", "video in Queue = " + this.maxDelayedFrameCount);
                        App.Curr.debugCenter.LogData("[Draw Frame Queue]", "Frame Received " + this.totalFrameToDisplay + " Discard " + this.totalFrameDiscarded);
                        this.maxDelayedFrameCount = 0;
                    }
                    else
                    {
                        this.maxDelayedFrameCount = Math.Max(this.videoQueue.Count, this.maxDelayedFrameCount);
                    }
                    // Remaining backlog, saved so that drawing can be skipped below while more
                    // frames wait.
                    videoQueueCount = videoQueue.Count;
                }

                if (vf != null)
                {
                    // Frames that arrive already decoded are always drawn, even with a backlog,
                    // using a stride of width × 3.
                    if (vf.IsDecoded)
                    {
                        DrawVideoFrame(vf.Width, vf.Height, vf.Width * 3, vf.VideoData);
                    }
                    else
                    {
                        int width;
                        int height;
                        // AirPlay frames take their size from the decoder. Android frames carry
                        // their own size, which is checked first. All other types decode at the
                        // current container size.
                        if (vf.Type == VideoFrame.FrameType.AirPlay)
                        {
                            lock (this.ffmpegLock)
                            {
                                FFMPEGWrapper.FFMpegDecoder_DecodeImageFrameNoParam(this.ffmpegPtr,
                                    vf.VideoData, 0, vf.VideoData.Length, out width, out height, 3, rgb);
                            }
                        }
                        else if (vf.Type == VideoFrame.FrameType.Android)
                        {
                            width = vf.Width;
                            height = vf.Height;
                            // The long multiplication prevents int overflow on huge sizes. For
                            // example, 1920 × 1080 × 3 = 6220800 passes the check.
                            if (width <= 0 || height <= 0 || (long)width * height * 3 > rgb.Length)
                            {
                                ++this.totalFrameDiscarded;
                                continue;
                            }

                            lock (this.ffmpegLock)
                            {
                                FFMPEGWrapper.FFMpegDecoder_DecodeImageFrame2(this.ffmpegPtr,
                                    vf.VideoData, 0, vf.VideoData.Length, width, height, 3, rgb);
                            }
                        }
                        else
                        {
                            width = this.containerWidth;
                            height = this.containerHeight;
                            lock (this.ffmpegLock)
                            {
                                FFMPEGWrapper.FFMpegDecoder_DecodeImageFrame2(this.ffmpegPtr,
                                    vf.VideoData, 0, vf.VideoData.Length, width, height, 3, rgb);
                            }
                        }

                        // Every frame is decoded, but it is drawn only if no frame was waiting
                        // behind it; otherwise it counts as discarded. Dropping frames this way
                        // lets the display catch up with a backlog.
                        if (videoQueueCount == 0)
                        {
                            DrawVideoFrame(width, height, width * 3, rgb);
                        }
                        else
                        {
                            ++this.totalFrameDiscarded;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Truncates the control size and caps it at 1920×1080; a 2560×1440 control decodes at
        /// 1920×1080.
        /// </summary>
        private void Client_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.containerWidth = Math.Min(1920, (int)ActualWidth);
            this.containerHeight = Math.Min(1080, (int)ActualHeight);
        }
        /**************Video******************/



        /**************Mouse******************/
        enum MouseButtonType
        {
            /// <summary>
            /// Bit values ORed into byte 9 of the mouse-down message. Each event sends a single
            /// value.
            /// </summary>
            AllReleased = 0x0,
            LeftPressed = 0x01,
            RightPressed = 0x02,
            MiddlePressed = 0x04,
            LeftDoublePressed = 0x08,
        }

        /// <summary>
        /// Recomputes the image's on-screen rectangle after each layout pass, so mouse mapping
        /// follows letterboxing from Uniform stretch. The size is the translated bottom-right
        /// corner minus the top-left corner.
        /// </summary>
        private void OperationCanvas_LayoutUpdated(object sender, EventArgs e)
        {
            operationLocation = ClientImage.TranslatePoint(new Point(), this);
            operationSize = ClientImage.TranslatePoint(new Point(ClientImage.ActualWidth, ClientImage.ActualHeight), this);
            operationSize.X -= operationLocation.X;
            operationSize.Y -= operationLocation.Y;
        }

        /// <summary>
        /// Maps a control-space point to 0..65536 across the displayed image. Points outside the
        /// image give values below 0 or above 65536. Example: image left 100, width 800, mouse x
        /// 500 gives (400 / 800) × 65536 = 32768.
        /// </summary>
        private Point MouseXYToImagePercent(double x, double y)
        {
            var p = new Point();
            {
                p.X = ((x - operationLocation.X) / operationSize.X) * 65536;
                p.Y = ((y - operationLocation.Y) / operationSize.Y) * 65536;
            };
            return p;
        }

        /// <summary>
        /// Mouse events promoted from a stylus are skipped, because touch has its own handlers. The
        /// first pressed button in the order left, middle, right is sent, and serverMouseDown is
        /// set.
        /// </summary>
        private void OperationCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var mousePosition = e.GetPosition(this);
            var imagePoint = MouseXYToImagePercent(mousePosition.X, mousePosition.Y);
            if (e.StylusDevice == null)
            {
                Console.WriteLine("Mouse Down");
                if (e.LeftButton == MouseButtonState.Pressed)
                    SendMouseDownEvent(MouseButtonType.LeftPressed, imagePoint);
                else if (e.MiddleButton == MouseButtonState.Pressed)
                    SendMouseDownEvent(MouseButtonType.MiddlePressed, imagePoint);
                else if (e.RightButton == MouseButtonState.Pressed)
                    SendMouseDownEvent(MouseButtonType.RightPressed, imagePoint);
                else
                    SendMouseDownEvent(MouseButtonType.AllReleased, imagePoint);
                serverMouseDown = true;
            }
        }

        private void OperationCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice == null && client != null)
            {
                // Android clients get moves only during a drag, while serverMouseDown is set.
                // AppleMac clients get every move. Other client types get no move messages.
                if (client.clientType == Client.ClientType.Android && serverMouseDown)
                {
                    SendMouseMoveEvent(MouseXYToImagePercent(e.GetPosition(this).X, e.GetPosition(this).Y));
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                else if (client.clientType == Client.ClientType.AppleMac)
                {
                    SendMouseMoveEvent(MouseXYToImagePercent(e.GetPosition(this).X, e.GetPosition(this).Y));
                    this.Cursor = System.Windows.Input.Cursors.Arrow; // Recover client cursor in case of Client's mouse move out of window
                }

                clientMouseRecoveryTime = 2;
            }
        }

        /// <summary>
        /// Mouse release uses the same mouse-down message and carries whichever buttons are still
        /// pressed; with none left it sends AllReleased.
        /// </summary>
        private void OperationCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var mousePosition = e.GetPosition(this);
            var imagePoint = MouseXYToImagePercent(mousePosition.X, mousePosition.Y);
            if (e.StylusDevice == null && client != null)
            {
                Console.WriteLine("Mouse Up");
                if (e.LeftButton == MouseButtonState.Pressed)
                    SendMouseDownEvent(MouseButtonType.LeftPressed, imagePoint);
                else if (e.MiddleButton == MouseButtonState.Pressed)
                    SendMouseDownEvent(MouseButtonType.MiddlePressed, imagePoint);
                else if (e.RightButton == MouseButtonState.Pressed)
                    SendMouseDownEvent(MouseButtonType.RightPressed, imagePoint);
                else
                    SendMouseDownEvent(MouseButtonType.AllReleased, imagePoint);
                this.Cursor = System.Windows.Input.Cursors.Arrow; // Recover client cursor in case of Client's mouse move out of window
                this.serverMouseDown = false;
            }
        }

        private void OperationCanvas_MouseEnter(object sender, MouseEventArgs e)
        {
        }
        private void OperationCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Only the direction of Delta is sent; its size is not.
        /// </summary>
        private void OperationCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.StylusDevice == null)
            {
                SendMouseWheelEvent(e.Delta);
            }
        }
        /**************Mouse******************/

        /**************Key******************/
        void HookManager_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Key message of 13 bytes: the header, the key code as an integer at byte 8, and a
            // state byte at 12 that is 0 for up. KeyDown sends the same layout with 1.
            e.Handled = true;
            AirScreenGlobalParameters.MarshalTLVHeader((int)AirScreenTlvType.RemoteKey, 13, this.keyTLV);
            this.keyTLV[12] = 0x0;
            AirScreenGlobalParameters.MarshalIntegerToByte((int)e.KeyCode, this.keyTLV, 8);
            if (SendTLV != null)
            {
                SendTLV(this.keyTLV, 13);
            }
        }

        /// <summary>
        /// Key presses send nothing, so the client receives keys only as key codes from KeyDown and
        /// KeyUp.
        /// </summary>
        void HookManager_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        void HookManager_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            e.Handled = true;
            AirScreenGlobalParameters.MarshalTLVHeader((int)AirScreenTlvType.RemoteKey, 13, this.keyTLV);
            this.keyTLV[12] = 0x01;
            AirScreenGlobalParameters.MarshalIntegerToByte((int)e.KeyCode, this.keyTLV, 8);
            if (SendTLV != null)
            {
                SendTLV(this.keyTLV, 13);
            }
        }
        /**************Key******************/

        /**************Mouse******************/
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Lowers the counter once per second and stops at zero.
            if (clientMouseRecoveryTime == 0)
                return;
            clientMouseRecoveryTime--;
        }

        /// <summary>
        /// Builds an 18-byte message: the header, the subtype at byte 8, a zero integer at byte 9
        /// with the button flags ORed into byte 9, x at byte 10 and y at byte 14. Adding 0.5 before
        /// truncation rounds positive coordinates to the nearest integer; 32767.6 becomes 32768.
        /// </summary>
        private void SendMouseDownEvent(MouseButtonType mbt, Point p)
        {
            AirScreenGlobalParameters.MarshalTLVHeader((int)AirScreenTlvType.RemoteMouse, 18, mouseTLV);
            mouseTLV[8] = (byte)TLV.RemoteMouseTlv.RemoteMouseTlvType.MouseDown;
            AirScreenGlobalParameters.MarshalIntegerToByte(0, mouseTLV, 9);
            mouseTLV[9] |= (byte)mbt;

            Int32 ix = (Int32)(p.X + 0.5);
            Int32 iy = (Int32)(p.Y + 0.5);
            AirScreenGlobalParameters.MarshalIntegerToByte(ix, mouseTLV, 10);
            AirScreenGlobalParameters.MarshalIntegerToByte(iy, mouseTLV, 14);
            if (SendTLV != null)
            {
                SendTLV(mouseTLV, 18);
            }
        }

        /// <summary>
        /// Builds a 17-byte message: the subtype at byte 8, x at byte 9 and y at byte 13, with no
        /// button state.
        /// </summary>
        private void SendMouseMoveEvent(Point p)
        {
            AirScreenGlobalParameters.MarshalTLVHeader((int)AirScreenTlvType.RemoteMouse, 17, mouseTLV);
            mouseTLV[8] = (byte)TLV.RemoteMouseTlv.RemoteMouseTlvType.MouseMove;

            Int32 ix = (Int32)(p.X + 0.5);
            Int32 iy = (Int32)(p.Y + 0.5);
            AirScreenGlobalParameters.MarshalIntegerToByte(ix, mouseTLV, 9);
            AirScreenGlobalParameters.MarshalIntegerToByte(iy, mouseTLV, 13);
            if (SendTLV != null)
            {
                SendTLV(mouseTLV, 17);
            }
        }

        /// <summary>
        /// Builds a 10-byte message whose byte 9 holds the direction: 0 for a positive delta, 1 for
        /// zero or negative.
        /// </summary>
        private void SendMouseWheelEvent(int delta)
        {
            AirScreenGlobalParameters.MarshalTLVHeader((int)AirScreenTlvType.RemoteMouse, 10, mouseTLV);
            mouseTLV[8] = (byte)TLV.RemoteMouseTlv.RemoteMouseTlvType.MouseWheel;

            if (delta > 0)
                mouseTLV[9] = 0x00;
            else
                mouseTLV[9] = 0x01;

            if (SendTLV != null)
            {
                SendTLV(mouseTLV, 10);
            }
        }
        /**************Mouse******************/


        /**************Touch******************/
        private void AdjustXYForiPhone(ref int x, ref int y)
        {
            if (client.clientType == Client.ClientType.AppleIPhone && (ClientImage.ActualWidth / ClientImage.ActualHeight > 1))
            {
                int tmpX = x;
                x = y;
                y = 32768 - tmpX;
            }
        }

        /// <summary>
        /// Converts the touch to 0..32768 across ClientImage. A new device id gets a Down entry
        /// marked for sending, and the touch is captured so its TouchUp returns to this element.
        /// For a known id, pending state is flushed first and the entry is then overwritten as a
        /// Move that is not marked for sending.
        /// </summary>
        private void OperationCanvas_TouchDown(object sender, TouchEventArgs e)
        {
            if (sender is FrameworkElement)
            {
                capturedTouchCount++;
                if (!isDowned)
                {
                    isDowned = true;
                }

                var element = sender as FrameworkElement;
                int id = e.TouchDevice.Id;
                var touchPoint = e.GetTouchPoint(ClientImage);
                int x = (int)(touchPoint.Position.X / ClientImage.ActualWidth * 32768);
                int y = (int)(touchPoint.Position.Y / ClientImage.ActualHeight * 32768);
                this.AdjustXYForiPhone(ref x, ref y);
                if (capturedTouchDictionary.ContainsKey(e.TouchDevice.Id))
                {
                    if (capturedTouchDictionary[e.TouchDevice.Id].needSend)
                    {
                        Timer_SendTouchTLV(null, null);
                    }
                    // Checked again because the flush above removes entries whose pending type was
                    // Up. In that case the device is added again as a new Down and captured again.
                    if (capturedTouchDictionary.ContainsKey(e.TouchDevice.Id))
                    {
                        capturedTouchDictionary[e.TouchDevice.Id].x = x;
                        capturedTouchDictionary[e.TouchDevice.Id].y = y;
                        capturedTouchDictionary[e.TouchDevice.Id].type = SimpleTouchType.Move;
                        capturedTouchDictionary[e.TouchDevice.Id].needSend = false;
                    }
                    else
                    {
                        capturedTouchDictionary.Add(e.TouchDevice.Id, new ReportTouchPoint(id, x, y, SimpleTouchType.Down, true));
                        element.CaptureTouch(e.TouchDevice);
                    }
                }
                else
                {
                    capturedTouchDictionary.Add(e.TouchDevice.Id, new ReportTouchPoint(id, x, y, SimpleTouchType.Down, true));
                    element.CaptureTouch(e.TouchDevice);
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Releases the capture and flushes any pending state, so a queued Down reaches the client
        /// before the Up. The entry is then marked Up; the next flush sends it and removes it. Ids
        /// without an entry are ignored.
        /// </summary>
        private void OperationCanvas_TouchUp(object sender, TouchEventArgs e)
        {
            if (sender is FrameworkElement)
            {
                isDowned = false;
                capturedTouchCount++;
                var element = sender as FrameworkElement;
                element.ReleaseTouchCapture(e.TouchDevice);
                var touchPoint = e.GetTouchPoint(ClientImage);
                int x = (int)(touchPoint.Position.X / ClientImage.ActualWidth * 32768);
                int y = (int)(touchPoint.Position.Y / ClientImage.ActualHeight * 32768);
                this.AdjustXYForiPhone(ref x, ref y);
                if (capturedTouchDictionary.ContainsKey(e.TouchDevice.Id))
                {
                    if (capturedTouchDictionary[e.TouchDevice.Id].needSend)
                    {
                        Timer_SendTouchTLV(null, null);
                    }
                    capturedTouchDictionary[e.TouchDevice.Id].x = x;
                    capturedTouchDictionary[e.TouchDevice.Id].y = y;
                    capturedTouchDictionary[e.TouchDevice.Id].type = SimpleTouchType.Up;
                    capturedTouchDictionary[e.TouchDevice.Id].needSend = true;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Message layout: the header, an int16 point count at byte 8, then 6 bytes per point
        /// holding the id modulo 100, the type byte and x and y as int16. Example: 2 points make 10
        /// + 12 = 22 bytes. The message is built every time but sent only while isPQDeviceConnected
        /// is true.
        /// </summary>
        private void SendTouchPointsEvent(List<ReportTouchPoint> rtp)
        {
            int length = 10 + rtp.Count * 6;
            byte[] touchTLV = new byte[length];
            AirScreenGlobalParameters.MarshalTLVHeader((int)AirScreenTlvType.RemoteMultiTouch, length, touchTLV);
            AirScreenGlobalParameters.MarshalInt16ToByte((short)rtp.Count, touchTLV, 8);
            for (int i = 0; i < rtp.Count; i++)
            {
                touchTLV[10 + i * 6] = (byte)(rtp[i].id % 100);
                touchTLV[11 + i * 6] = (byte)rtp[i].type;
                if (rtp[i].type == SimpleTouchType.Up)
                {
                    Console.WriteLine("send touch up, id = " + rtp[i].id % 100 + ", x = " + rtp[i].x + ", y = " + rtp[i].y);
                }
                else if (rtp[i].type == SimpleTouchType.Down)
                {
                    Console.WriteLine("send touch down, id = " + rtp[i].id % 100 + ", x = " + rtp[i].x + ", y = " + rtp[i].y);
                }

                AirScreenGlobalParameters.MarshalInt16ToByte((short)rtp[i].x, touchTLV, 12 + i * 6);
                AirScreenGlobalParameters.MarshalInt16ToByte((short)rtp[i].y, touchTLV, 14 + i * 6);
            }

            if (SendTLV != null && AirScreenGlobalParameters.isPQDeviceConnected)
            {
                sendTouchCount += rtp.Count;

                SendTLV(touchTLV, length);
            }
        }

        /// <summary>
        /// Latest state of each active touch, keyed by TouchDevice.Id. Only touch handlers and the
        /// DispatcherTimer use it, all on the UI thread. rtp and toRemove are scratch lists reused
        /// by every flush.
        /// </summary>
        private Dictionary<int, ReportTouchPoint> capturedTouchDictionary = new Dictionary<int, ReportTouchPoint>();
        List<ReportTouchPoint> rtp = new List<ReportTouchPoint>();
        List<int> toRemove = new List<int>();

        // 定时器
        private void Timer_SendTouchTLV(object sender, EventArgs e)
        {
            // While any touch is tracked, every tracked point is sent on each tick, including
            // unchanged Moves, so a resting finger is reported again every 16 ms. After sending,
            // Up entries are removed, Down entries become Move, and needSend is cleared.
            if (capturedTouchDictionary.Count == 0)
            {
                return;
            }

            this.toRemove.Clear();
            foreach (ReportTouchPoint p in this.capturedTouchDictionary.Values)
            {
                rtp.Add(p);
                if (p.type == SimpleTouchType.Up)
                {
                    this.toRemove.Add(p.id);
                }
            }

            if (rtp.Count != 0)
            {
                this.SendTouchPointsEvent(rtp);
                rtp.Clear();
            }

            foreach (int i in toRemove)
            {
                this.capturedTouchDictionary.Remove(i);
            }

            foreach (ReportTouchPoint p in this.capturedTouchDictionary.Values)
            {
                if (p.type == SimpleTouchType.Down)
                {
                    p.type = SimpleTouchType.Move;
                }
                p.needSend = false;
            }
        }

        /// <summary>
        /// Runs on the application dispatcher and shows or collapses the drawn cursor image.
        /// </summary>
        public void ShowNativeCursor(bool toggle)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (toggle)
                    this.cursorImage.Visibility = Visibility.Visible;
                else
                    this.cursorImage.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Shuts down in order: clears the loop flag, stops both timers, removes the key hooks,
        /// waits 200 ms and joins both threads, each of which rechecks isAlive within about a
        /// second. The decoder is freed only after the joins, so no thread still holds the handle.
        /// The audio objects, bitmap and both queues are released last.
        /// </summary>
        public void Close()
        {
            this.isAlive = false;

            if (this.timer != null)
            {
                this.timer.Stop();
            }

            if (this.touchTimer != null)
            {
                this.touchTimer.Stop();
            }

            this.DeactiveKeyTouchHook();
            System.Threading.Thread.Sleep(200);
            try
            {
                if (this.videoDrawingThread != null && this.videoDrawingThread.IsAlive)
                {
                    this.videoDrawingThread.Join();
                }

                if (this.audioPlayingThread != null && this.audioPlayingThread.IsAlive)
                {
                    this.audioPlayingThread.Join();
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message);
            }

            FFMPEGWrapper.FFMpegDecoder_Deinit(this.ffmpegPtr);
            this.timer.Stop();
            this.audioProvider = null;
            this.audioFormat = null;
            if (this.audioOut != null)
            {
                this.audioOut.Dispose();
            }
            this.audioOut = null;
            containerBitmap = null;
            lock (this.videoQueue)
            {
                this.videoQueue.Clear();
                this.videoQueue = null;
            }

            lock (this.audioQueue)
            {
                this.audioQueue.Clear();
                this.audioQueue = null;
            }
        }
    }
    /**************Touch******************/
}
